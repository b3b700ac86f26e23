using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Règles de présence d'un siège : budget de pause par manche, offre de victoire au dernier
    /// humain, issue d'une perte de siège, mise en parc du serveur et clôture de manche pour un
    /// revenant.
    /// </summary>
    public static class OnlineSeatPresencePolicy
    {
        public static string Label(OnlineSeatPresence presence)
        {
            switch (presence)
            {
                case OnlineSeatPresence.Present: return "present";
                case OnlineSeatPresence.Paused: return "en-pause";
                case OnlineSeatPresence.Absent: return "absent";
                case OnlineSeatPresence.Left: return "parti";
                case OnlineSeatPresence.Ai: return "ia";
                default: return "inconnu";
            }
        }

        /// <summary>A seat may hide again only while its paused time this round is under the grace.</summary>
        public static bool CanOpenPause(double graceSeconds, double pausedSecondsThisRound)
        {
            return pausedSecondsThisRound < graceSeconds;
        }

        /// <summary>
        /// Victory is offered to the one connected human once every other human seat is lost
        /// (absent or suspended) and the latest loss is older than the delay. It is offered only
        /// while those seats could still come back; otherwise the match has already ended.
        /// </summary>
        public static bool IsVictoryOfferDue(bool rejoinPossible, int connectedHumans,
            int otherHumanSeats, int lostOtherHumanSeats, double losingSeconds,
            double offerDelaySeconds, bool personaRoster)
        {
            return rejoinPossible
                && connectedHumans == 1
                && otherHumanSeats > 0
                && lostOtherHumanSeats == otherHumanSeats
                && !double.IsNaN(losingSeconds)
                && losingSeconds >= offerDelaySeconds;
        }

        /// <summary>
        /// What a lost seat leaves behind: nobody connected waits for a rejoin or the empty
        /// shutdown; in a two-seat match without personas the one left wins unless the absent
        /// player may still come back; otherwise a bot keeps the seat and the match goes on.
        /// </summary>
        public static OnlineDepartureDisposition ResolveSeatLoss(int actorCount,
            OnlineSeatLossKind lossKind, bool rejoinPossible, int remainingConnections,
            int otherAbsentHumanSeats, bool personaRoster)
        {
            if (remainingConnections <= 0) return OnlineDepartureDisposition.WaitForRejoin;
            if (actorCount == 2 && !personaRoster &&
                (lossKind == OnlineSeatLossKind.SelfDepart || !rejoinPossible))
            {
                return OnlineDepartureDisposition.EndMatch;
            }
            return OnlineDepartureDisposition.KeepAndNotify;
        }

        /// <summary>A live match with nobody counted in it is parked: its clock stops.</summary>
        public static bool ShouldPark(bool matchLive, int countedEntries)
        {
            return matchLive && countedEntries <= 0;
        }

        /// <summary>
        /// With no human connected while the host is still in play and a returnee waits, the
        /// round is closed without credit so the returnee enters at the next one.
        /// </summary>
        public static bool ShouldCloseRoundForReturnee(bool matchLive, bool hostSuspended,
            int connectedCount, int admittedWaitingCount)
        {
            return matchLive && hostSuspended && connectedCount == 0 && admittedWaitingCount > 0;
        }
    }
}
