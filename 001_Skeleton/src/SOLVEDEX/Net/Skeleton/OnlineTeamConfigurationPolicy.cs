namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Checks the team commands of a custom lobby. Each check returns null when the command is
    /// accepted, otherwise the rejection code written into the lobby log.
    /// </summary>
    public static class OnlineTeamConfigurationPolicy
    {
        /// <summary>
        /// A seat the peer held before a compaction moved it; its bit stays in the peer's mask
        /// until the peer speaks again from its current seat.
        /// </summary>
        public static bool IsRevokedEmitterSlot(int source, int formerSlotMask)
        {
            return source >= 0 && source < 6 && (formerSlotMask & (1 << source)) != 0;
        }

        public static string ValidateAssignment(int peerSlot, int source, bool matchStarted, int teamCount, int team)
        {
            if (source != peerSlot)
            {
                return "emetteur-non-proprietaire";
            }
            if (matchStarted)
            {
                return "match-deja-lance";
            }
            if (!TeamRosterPolicy.IsTeamMode(teamCount))
            {
                return "mode-sans-equipes";
            }
            if (!PlayableOnlineCustomGameSnapshot.IsTeamAssignmentValid(teamCount, team))
            {
                return "equipe-hors-plage";
            }
            return null;
        }

        public static string ValidateTeamCount(int peerSlot, int source, bool matchStarted, int teamCount)
        {
            if (source != peerSlot)
            {
                return "emetteur-non-proprietaire";
            }
            if (peerSlot != OnlineLobbyLaunchPolicy.LaunchAuthoritySlot)
            {
                return "compte-equipes-reserve-au-siege-0";
            }
            if (!PlayableOnlineCustomGameSnapshot.IsTeamCountWireValueValid(teamCount))
            {
                return "compte-equipes-hors-plage";
            }
            if (matchStarted)
            {
                return "match-deja-lance";
            }
            return null;
        }
    }
}
