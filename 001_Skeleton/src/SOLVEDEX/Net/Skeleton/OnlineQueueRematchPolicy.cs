namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La revanche d'une partie de file (Revanche Queue Rapide) : elle ne part qu'avec tous ses
    /// humains d'origine, présents et prêts, et ses sièges de faux profil ou d'IA de file ; un
    /// humain parti ou remplacé par un bot la rend impossible, et le lobby se ferme au départ.
    /// </summary>
    public static class OnlineQueueRematchPolicy
    {
        /// <summary>Le départ d'un faux profil du lobby de revanche, tiré entre ces bornes.</summary>
        public const double PersonaDepartureMinimumSeconds = 15d;
        public const double PersonaDepartureMaximumSeconds = 60d;

        public static bool CanArmQueueRematch(
            int actorCount,
            byte connectedHumanMask,
            byte rematchReadyMask,
            byte personaSeatMask,
            byte botControlledMask,
            byte matchmadeAiSeatMask)
        {
            if (actorCount <= 0 || actorCount > 8 || connectedHumanMask == 0)
            {
                return false;
            }
            for (int seat = 0; seat < actorCount; seat++)
            {
                int bit = 1 << seat;
                bool persona = (personaSeatMask & bit) != 0;
                bool ai = (matchmadeAiSeatMask & bit) != 0;
                if (persona || ai)
                {
                    continue;
                }
                // A human seat must be the connected human itself, ready, and not held by a bot.
                if ((connectedHumanMask & bit) == 0
                    || (rematchReadyMask & bit) == 0
                    || (botControlledMask & bit) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        public static bool ShouldCloseOnDeparture(bool queueRematchRuleApplies, bool inRematchLobby)
        {
            return queueRematchRuleApplies && inRematchLobby;
        }

        /// <summary>Le délai de départ d'un faux profil pour un tirage uniforme dans [0, 1).</summary>
        public static double PersonaDepartureDelaySeconds(double draw)
        {
            if (double.IsNaN(draw) || draw < 0d) draw = 0d;
            if (draw > 1d) draw = 1d;
            return PersonaDepartureMinimumSeconds
                + draw * (PersonaDepartureMaximumSeconds - PersonaDepartureMinimumSeconds);
        }
    }
}
