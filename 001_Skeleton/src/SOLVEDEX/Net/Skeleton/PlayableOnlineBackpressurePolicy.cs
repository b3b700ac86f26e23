using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Names the status codes that the transport's send calls return, for the logs.
    /// </summary>
    public static class PlayableOnlineBackpressurePolicy
    {
        /// <summary>Status of a full send queue: backpressure, not a fault.</summary>
        private const int SendQueueFull = -5;

        /// <summary>
        /// The outcome of a begin-send status on a lane: sent, dropped or retried on backpressure
        /// (dropped on the best-effort lanes, retried on the others), a failure of the one peer
        /// whose connection is invalid, unknown or closed, or a fatal fault for any other status.
        /// </summary>
        public static PlayableOnlineSendDisposition ResolveBegin(PlayableOnlineSendLane lane, int status)
        {
            return Resolve(lane, status);
        }

        /// <summary>
        /// The same reading for an end-send status: a message accepted at begin can still be
        /// refused at end.
        /// </summary>
        public static PlayableOnlineSendDisposition ResolveEnd(PlayableOnlineSendLane lane, int status)
        {
            return Resolve(lane, status);
        }

        private static PlayableOnlineSendDisposition Resolve(PlayableOnlineSendLane lane, int status)
        {
            if (status >= 0)
            {
                return PlayableOnlineSendDisposition.Sent;
            }
            if (status == SendQueueFull)
            {
                return IsBestEffort(lane)
                    ? PlayableOnlineSendDisposition.DropBestEffort
                    : PlayableOnlineSendDisposition.RetainAndRetry;
            }
            // The client's command stream has a single peer, the server: losing it is fatal.
            if (status >= -3 && lane != PlayableOnlineSendLane.Command)
            {
                return PlayableOnlineSendDisposition.FailPeer;
            }
            return PlayableOnlineSendDisposition.Fatal;
        }

        private static bool IsBestEffort(PlayableOnlineSendLane lane)
        {
            return lane == PlayableOnlineSendLane.Command
                || lane == PlayableOnlineSendLane.Snapshot
                || lane == PlayableOnlineSendLane.HeartbeatBestEffort
                || lane == PlayableOnlineSendLane.BestEffort;
        }

        public static string DescribeUtpStatus(int status)
        {
            string name;
            switch (status)
            {
                case -1:
                    name = "connexion-invalide";
                    break;
                case -2:
                    name = "connexion-inconnue";
                    break;
                case -3:
                    name = "connexion-fermee";
                    break;
                case -5:
                    name = "file-envoi-pleine";
                    break;
                default:
                    name = status >= 0 ? "ok" : "faute-de-transport";
                    break;
            }
            return name + "(" + status.ToString(CultureInfo.InvariantCulture) + ")";
        }
    }
}
