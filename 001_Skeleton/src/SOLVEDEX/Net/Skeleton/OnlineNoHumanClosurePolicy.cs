namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A match that loses its last human: whether the server still waits the all-left delay for
    /// a return, and whether the match needs a result closed without any human.
    /// </summary>
    public static class OnlineNoHumanClosurePolicy
    {
        /// <summary>
        /// The delay applies while a rejoin is possible; with persona seats counted in the roster,
        /// only while an absent human could come back to one of them.
        /// </summary>
        public static bool AllLeftDelayApplies(bool rejoinPossible, bool countedPersonaRoster,
            int absentHumanSeats)
        {
            if (!rejoinPossible) return false;
            return !countedPersonaRoster || absentHumanSeats > 0;
        }

        /// <summary>
        /// A roster with persona seats that empties while its match is live, or after a round
        /// started, gets a result closed without a human, unless one was already decided.
        /// </summary>
        public static bool IsDueAtEmptyShutdown(bool countedPersonaRoster, bool matchLive,
            bool decidedWithoutHuman, bool roundStarted)
        {
            return countedPersonaRoster && !decidedWithoutHuman && (matchLive || roundStarted);
        }
    }
}
