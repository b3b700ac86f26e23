using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Team mode is a match variation over the existing seat contract, not a new roster entry.
    /// Team 0 is the non-teamer; teams are numbered 1..N.
    /// </summary>
    public static class TeamRosterPolicy
    {
        public const int NoTeam = 0;
        public const int FirstTeam = 1;
        public const int LegacyTeamCount = 2;
        public const int MinimumTeamCount = 2;
        public const int MaximumTeamCount = 6;

        /// <summary>
        /// Seats are dealt round-robin. Example: with 3 teams, slots 0..5 go to teams 1,2,3,1,2,3.
        /// A negative slot or no team mode gives team 0.
        /// </summary>
        public static int DefaultTeamForSeat(int slot, int teamCount)
        {
            int teams = EffectiveTeamCount(teamCount);
            if (slot < 0 || teams == 0) return NoTeam;
            return FirstTeam + slot % teams;
        }

        public static int CountPopulatedTeams(int teamCount, IReadOnlyList<int> seatTeams,
            byte occupiedMask)
        {
            int teams = EffectiveTeamCount(teamCount);
            if (teams == 0 || seatTeams == null) return 0;
            int populated = 0;
            for (int team = FirstTeam; team <= teams; team++)
            {
                // Only the first 6 seats are considered, matching the 8-bit occupancy mask in use;
                // bit n marks seat n occupied.
                for (int seat = 0; seat < seatTeams.Count && seat < 6; seat++)
                {
                    if ((occupiedMask & (1 << seat)) != 0 && seatTeams[seat] == team)
                    { populated++; break; }
                }
            }
            return populated;
        }

        public static bool HasEveryTeamPopulated(int teamCount,
            IReadOnlyList<int> seatTeams, byte occupiedMask)
        {
            int teams = EffectiveTeamCount(teamCount);
            // Outside team mode the condition holds vacuously.
            if (teams == 0) return true;
            return CountPopulatedTeams(teamCount, seatTeams, occupiedMask) == teams;
        }

        public static int CountStandingTeams(int teamCount,
            IReadOnlyList<int> standingMembersByTeam)
        {
            int teams = EffectiveTeamCount(teamCount);
            if (teams == 0 || standingMembersByTeam == null) return 0;
            // The list is indexed by team, so teams 1..N need a length of N+1. A shorter list
            // counts only the teams it covers.
            int last = teams + 1;
            if (last > standingMembersByTeam.Count) last = standingMembersByTeam.Count;
            int standing = 0;
            // Index zero is the absent/non-teamer sentinel.
            for (int team = FirstTeam; team < last; team++)
            {
                if (standingMembersByTeam[team] > 0) standing++;
            }
            return standing;
        }

        public static bool IsTeamMode(int teamCount)
        {
            // A count of 0 or 1 means deathmatch.
            return teamCount >= MinimumTeamCount;
        }

        public static int EffectiveTeamCount(int teamCount)
        {
            if (!IsTeamMode(teamCount)) return 0;
            // Counts above 6 are capped. Example: 9 gives 6, 1 gives 0.
            return teamCount > MaximumTeamCount ? MaximumTeamCount : teamCount;
        }

        /// <summary>Indexed-by-team array length (team 0 = non-teamer); 3 in DM.</summary>
        public static int TeamIndexedLength(int teamCount)
        {
            int teams = EffectiveTeamCount(teamCount);
            // Never shorter than 3, so legacy two-team indexing stays valid. Example: 4 teams
            // gives length 5.
            return (teams > LegacyTeamCount ? teams : LegacyTeamCount) + 1;
        }

        /// <summary>Legacy clamp: any team outside [0, length) maps to non-teamer 0.</summary>
        public static int ClampTeamIndex(int team, int length)
        {
            if (length <= 0) return NoTeam;
            if (team < 0) return NoTeam;
            return team < length ? team : NoTeam;
        }

        /// <summary>Number of spatially separated spawn camps (2 in DM / 2-team).</summary>
        public static int SpawnCampCount(int teamCount)
        {
            int teams = EffectiveTeamCount(teamCount);
            return teams <= LegacyTeamCount ? LegacyTeamCount : teams;
        }

        /// <summary>
        /// Ordered row identities for the end-of-match score table: the team ids 1..N first,
        /// followed by every distinct player team above N in ascending order.
        /// </summary>
        public static void CollectScoreRowIds(int teamCount, IReadOnlyList<int> playerTeams,
            List<int> destination)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            destination.Clear();
            int teams = EffectiveTeamCount(teamCount);
            for (int team = FirstTeam; team <= teams; team++) destination.Add(team);
            if (playerTeams == null) return;

            // Each pass picks the smallest team above the last one added, so duplicates collapse
            // and the output is ascending. This is quadratic but the lists are seat-sized.
            int previousExtra = teams;
            bool more = true;
            while (more)
            {
                more = false;
                // int.MaxValue itself can never be picked because the comparison is strict.
                int next = int.MaxValue;
                for (int i = 0; i < playerTeams.Count; i++)
                {
                    int candidate = playerTeams[i];
                    if (candidate > previousExtra && candidate < next)
                    {
                        next = candidate;
                        more = true;
                    }
                }
                if (more) { destination.Add(next); previousExtra = next; }
            }
        }

        /// <summary>
        /// Normalises a simulator winner identity to the supplied competitor roster. In DM
        /// the row is the competitor; in Team it must name one supplied seat-team number.
        /// </summary>
        public static int ResolveWinnerSeat(int winnerRowId, int teamCount,
            IReadOnlyList<int> seatTeams)
        {
            // In deathmatch the row id is passed through unchanged, with no range check.
            if (!IsTeamMode(teamCount)) return winnerRowId;
            if (winnerRowId < FirstTeam || seatTeams == null) return -1;
            for (int seat = 0; seat < seatTeams.Count; seat++)
            {
                // The first seat on the winning team is returned; -1 means no supplied seat is on
                // that team.
                if (seatTeams[seat] == winnerRowId) return seat;
            }
            return -1;
        }
    }
}
