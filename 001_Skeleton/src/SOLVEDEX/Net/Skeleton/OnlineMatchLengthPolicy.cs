namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Default length of a deathmatch, in points, until the host picks a score goal.
    /// </summary>
    public static class OnlineMatchLengthPolicy
    {
        /// <summary>
        /// Five points for a duel, one more per extra player: 2 gives 5, 6 gives 9.
        /// </summary>
        public static int DefaultDeathMatchScoreGoal(int playerCount)
        {
            if (playerCount <= OnlineSessionPolicy.MinimumPlayerCount)
            {
                return 5;
            }
            if (playerCount > OnlineSessionPolicy.MaximumPlayerCount)
            {
                playerCount = OnlineSessionPolicy.MaximumPlayerCount;
            }
            return 3 + playerCount;
        }
    }
}
