namespace SOLVEDEX.Net.Contracts
{
    /// <summary>
    /// Chooses the transports up front: the client's default for the running platform, and the
    /// drivers a server listens with.
    /// </summary>
    public static class TransportSelection
    {
        /// <summary>
        /// A browser player has no UDP socket, so it reaches the server over WebSocket; every other
        /// platform uses native UDP.
        /// </summary>
        public static TransportKind PlatformClientDefault
        {
            get
            {
#if UNITY_WEBGL && !UNITY_EDITOR
                return TransportKind.WebSocket;
#else
                return TransportKind.Udp;
#endif
            }
        }

        /// <summary>
        /// The server always listens on native UDP first; the WebSocket listener is only ever the
        /// second driver.
        /// </summary>
        public static TransportMultiplexerPlan SelectServer(bool enableWebSocketListener)
        {
            return enableWebSocketListener
                ? new TransportMultiplexerPlan(TransportKind.Udp, TransportKind.WebSocket)
                : new TransportMultiplexerPlan(TransportKind.Udp);
        }
    }
}
