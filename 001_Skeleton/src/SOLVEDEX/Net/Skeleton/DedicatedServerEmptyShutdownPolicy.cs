using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Counts the connections of a dedicated server and asks for its shutdown when nobody came
    /// within 75 s, or when everybody left and stayed away for the all-left timeout.
    /// </summary>
    public sealed class DedicatedServerEmptyShutdownPolicy
    {
        public const double NeverJoinedTimeoutSeconds = 75d;

        private readonly Func<double> clock;
        private bool anyoneJoined;
        private double emptySinceSeconds;

        public DedicatedServerEmptyShutdownPolicy(Func<double> clock, double allLeftTimeoutSeconds)
        {
            if (allLeftTimeoutSeconds < 0d || double.IsNaN(allLeftTimeoutSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(allLeftTimeoutSeconds));
            }
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            AllLeftTimeout = allLeftTimeoutSeconds;
            emptySinceSeconds = clock();
        }

        public double AllLeftTimeout { get; }

        public int ConnectedPeerCount { get; private set; }

        public void PeerJoined()
        {
            anyoneJoined = true;
            ConnectedPeerCount++;
        }

        /// <summary>
        /// Returns false when no connection was counted, so a second release of the same peer
        /// never drives the count below zero.
        /// </summary>
        public bool PeerLeft()
        {
            if (ConnectedPeerCount <= 0)
            {
                return false;
            }
            ConnectedPeerCount--;
            if (ConnectedPeerCount == 0)
            {
                emptySinceSeconds = clock();
            }
            return true;
        }

        public bool TryRequestShutdown(out DedicatedServerEmptyShutdownReason reason, out double uptimeSeconds)
        {
            return TryRequestShutdown(out reason, out uptimeSeconds, true);
        }

        /// <summary>
        /// An emptied server waits the all-left timeout only while that delay applies (the
        /// runtime's rejoin window); otherwise it may close as soon as it is empty.
        /// </summary>
        public bool TryRequestShutdown(
            out DedicatedServerEmptyShutdownReason reason,
            out double uptimeSeconds,
            bool allLeftDelayApplies)
        {
            double now = clock();
            uptimeSeconds = now;
            reason = DedicatedServerEmptyShutdownReason.None;
            if (ConnectedPeerCount > 0)
            {
                return false;
            }
            if (!anyoneJoined)
            {
                if (now < NeverJoinedTimeoutSeconds)
                {
                    return false;
                }
                reason = DedicatedServerEmptyShutdownReason.NeverJoined;
                return true;
            }
            if (now - emptySinceSeconds < (allLeftDelayApplies ? AllLeftTimeout : 0d))
            {
                return false;
            }
            reason = DedicatedServerEmptyShutdownReason.AllLeft;
            return true;
        }
    }
}
