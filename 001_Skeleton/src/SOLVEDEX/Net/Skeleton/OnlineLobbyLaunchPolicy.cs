namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Who may launch a custom lobby, and when. Seat 0 holds the launch authority; its Ready on a
    /// frozen roster with every team populated starts the match.
    /// </summary>
    public static class OnlineLobbyLaunchPolicy
    {
        public const int LaunchAuthoritySlot = 0;

        public static bool IsLaunchAuthoritySlot(int slot)
        {
            return slot == LaunchAuthoritySlot;
        }

        public static bool IsLaunchable(PlayableOnlineCustomGameSnapshot snapshot)
        {
            return snapshot != null && snapshot.IsFrozen && snapshot.HasPlayableTeamPopulation;
        }

        public static bool ShouldStartMatch(int slot, bool ready, PlayableOnlineCustomGameSnapshot snapshot)
        {
            return ready && IsLaunchAuthoritySlot(slot) && IsLaunchable(snapshot);
        }

        /// <summary>
        /// A client may send the launch order (its Ready again) when it holds the authority seat,
        /// is already ready, and the roster it last saw is launchable.
        /// </summary>
        public static bool CanOrderLaunch(int slot, PlayableOnlineCustomGameSnapshot snapshot)
        {
            return IsLaunchAuthoritySlot(slot) && snapshot != null && snapshot.IsReady(slot)
                   && IsLaunchable(snapshot);
        }
    }
}
