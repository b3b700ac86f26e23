namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Bounds what one lobby peer can make the server send: pongs and heartbeat acks at most one
    /// per interval, and a few answers to a replayed ClientHello from a seated peer.
    /// </summary>
    public static class OnlineLobbyProducerBudget
    {
        public const int MaximumSeatedHelloReplies = 8;
        public const double MinimumReplyIntervalSeconds = 0.001d;

        public static LobbyProducerDisposition ClassifyHeartbeat(double nowSeconds, double lastServedSeconds)
        {
            return nowSeconds - lastServedSeconds >= MinimumReplyIntervalSeconds
                ? LobbyProducerDisposition.Serve
                : LobbyProducerDisposition.Ignore;
        }

        public static LobbyProducerDisposition ClassifySeatedHelloReplay(
            int repliesServed,
            double nowSeconds,
            double lastServedSeconds)
        {
            if (repliesServed >= MaximumSeatedHelloReplies)
            {
                return LobbyProducerDisposition.Refuse;
            }
            return ClassifyHeartbeat(nowSeconds, lastServedSeconds);
        }
    }
}
