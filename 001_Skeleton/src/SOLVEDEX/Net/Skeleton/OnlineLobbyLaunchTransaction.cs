namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Decides whether a launch ordered on a lobby snapshot may commit now, must wait for an
    /// admission still in flight, or is cancelled because the roster moved under it.
    /// </summary>
    public static class OnlineLobbyLaunchTransaction
    {
        public static OnlineLobbyLaunchDecision Evaluate(
            bool launchable,
            bool rosterMatchesSnapshot,
            int unseatedPeers,
            bool releasePending,
            bool closePending,
            bool rejectionInFlight)
        {
            // A launchable snapshot whose seats no longer match the connected peers cannot be
            // trusted at all.
            if (launchable && !rosterMatchesSnapshot && !releasePending && !closePending)
            {
                return OnlineLobbyLaunchDecision.AbortCorruptRoster;
            }
            if (!launchable || releasePending || closePending)
            {
                return OnlineLobbyLaunchDecision.CancelRosterChanged;
            }
            if (unseatedPeers > 0 || rejectionInFlight)
            {
                return OnlineLobbyLaunchDecision.DeferAdmissionInFlight;
            }
            return OnlineLobbyLaunchDecision.Commit;
        }

        public static string DescribeCancellation(bool launchable, bool releasePending, bool closePending)
        {
            if (!launchable)
            {
                return "roster-not-launchable";
            }
            if (releasePending)
            {
                return "peer-release-pending";
            }
            if (closePending)
            {
                return "peer-close-pending";
            }
            return "none";
        }
    }
}
