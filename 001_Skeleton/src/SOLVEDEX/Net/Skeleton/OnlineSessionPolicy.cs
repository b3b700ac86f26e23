namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Seat arithmetic shared by the lobby and the match: an online match seats 2 to 6 actors,
    /// packed from seat 0, one bit per seat.
    /// </summary>
    public static class OnlineSessionPolicy
    {
        public const int MinimumPlayerCount = 2;
        public const int MaximumPlayerCount = 6;

        public static bool IsSupportedPlayerCount(int actorCount)
        {
            return actorCount >= MinimumPlayerCount && actorCount <= MaximumPlayerCount;
        }

        /// <summary>Example: 3 gives 0b000111. Counts outside 0..6 give 0.</summary>
        public static byte OccupiedMaskForCount(int actorCount)
        {
            if (actorCount <= 0 || actorCount > MaximumPlayerCount)
            {
                return 0;
            }
            return (byte)((1 << actorCount) - 1);
        }

        public static int CountOccupiedSlots(byte occupiedMask)
        {
            int count = 0;
            for (int slot = 0; slot < MaximumPlayerCount; slot++)
            {
                if ((occupiedMask & (1 << slot)) != 0)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
