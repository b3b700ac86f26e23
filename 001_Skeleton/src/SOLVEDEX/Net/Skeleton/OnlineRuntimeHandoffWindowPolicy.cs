namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Between MatchStart and the client's handoff to gameplay, the server's runtime may already
    /// acknowledge heartbeats on the lobby connection. The lobby tolerates those, and only those,
    /// once the match has started.
    /// </summary>
    public static class OnlineRuntimeHandoffWindowPolicy
    {
        public const byte RuntimeHeartbeatAckMessage = 30;

        public static bool ShouldTolerateInLobby(byte message, bool matchStarted)
        {
            return matchStarted && message == RuntimeHeartbeatAckMessage;
        }

        /// <summary>
        /// The server sends runtime traffic to a peer only once that peer has shown, by its own
        /// runtime traffic, that it left the lobby loop.
        /// </summary>
        public static bool ServerMayEmitRuntimeTraffic(bool connected, bool runtimeTrafficObserved)
        {
            return connected && runtimeTrafficObserved;
        }
    }
}
