using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Immutable view of a custom-game lobby at one revision: map, score goal, per-seat cast, hat
    /// and team, ready and occupied masks, time effects and the roster regime. The server builds
    /// it from its lobby state; the clients read it from the wire.
    /// </summary>
    public sealed class PlayableOnlineCustomGameSnapshot
    {
        public const int SeatCount = 6;
        public const int NoCast = -1;
        public const int MaximumWireCastIndex = 254;
        public const int MinimumHatIndex = 0;
        public const int MaximumHatIndex = 37;
        public const int MinimumScoreGoal = 1;
        public const int MaximumScoreGoal = 30;
        public const int MaximumMapId = 255;

        private readonly int[] castIndices;
        private readonly int[] hatIndices;
        private readonly int[] teamAssignments;

        public uint Revision { get; }
        public int MapId { get; }
        public int ScoreGoal { get; }
        public byte ReadyMask { get; }
        public byte OccupiedMask { get; }
        public int TimeEffectsWireValue { get; }
        public int TeamCount { get; }
        public int MaximumCastIndex { get; }
        public bool Matchmade { get; }

        public PlayableOnlineCustomGameSnapshot(
            uint revision,
            int mapId,
            int scoreGoal,
            int[] castIndices,
            int[] hatIndices,
            byte readyMask,
            byte occupiedMask,
            int timeEffectsWireValue,
            int teamCount,
            int[] teamAssignments,
            int maximumCastIndex,
            bool matchmade)
        {
            if (castIndices == null || castIndices.Length != SeatCount)
            {
                throw new ArgumentException("Six cast indices are required.", nameof(castIndices));
            }
            if (hatIndices == null || hatIndices.Length != SeatCount)
            {
                throw new ArgumentException("Six hat indices are required.", nameof(hatIndices));
            }
            if (teamAssignments == null || teamAssignments.Length != SeatCount)
            {
                throw new ArgumentException("Six team assignments are required.", nameof(teamAssignments));
            }
            if (!IsMaximumCastIndexValid(maximumCastIndex))
            {
                throw new ArgumentOutOfRangeException(nameof(maximumCastIndex));
            }
            // The arrays are copied so that later edits of the lobby state never reach a snapshot
            // already handed out.
            this.castIndices = (int[])castIndices.Clone();
            this.hatIndices = (int[])hatIndices.Clone();
            this.teamAssignments = (int[])teamAssignments.Clone();
            Revision = revision;
            MapId = mapId;
            ScoreGoal = scoreGoal;
            ReadyMask = readyMask;
            OccupiedMask = occupiedMask;
            TimeEffectsWireValue = timeEffectsWireValue;
            TeamCount = teamCount;
            MaximumCastIndex = maximumCastIndex;
            Matchmade = matchmade;
        }

        /// <summary>The host asked for time effects (wire value 1).</summary>
        public bool TimeEffectsRequested
        {
            get { return TimeEffectsWireValue == 1; }
        }

        /// <summary>Number of occupied seats.</summary>
        public int ActorCount
        {
            get { return OnlineSessionPolicy.CountOccupiedSlots(OccupiedMask); }
        }

        /// <summary>
        /// The roster can be frozen for a launch: a supported number of seats, packed from seat 0,
        /// every occupied seat ready with its own cast, and no ready bit outside the roster.
        /// </summary>
        public bool IsFrozen
        {
            get
            {
                int actorCount = ActorCount;
                if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)
                    || OccupiedMask != OnlineSessionPolicy.OccupiedMaskForCount(actorCount)
                    || ReadyMask != OccupiedMask)
                {
                    return false;
                }
                for (int seat = 0; seat < actorCount; seat++)
                {
                    if (!HasSelection(seat))
                    {
                        return false;
                    }
                    for (int other = seat + 1; other < actorCount; other++)
                    {
                        if (castIndices[other] == castIndices[seat])
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>Number of configured teams that hold at least one occupied seat.</summary>
        public int PopulatedTeamCount
        {
            get { return TeamRosterPolicy.CountPopulatedTeams(TeamCount, teamAssignments, OccupiedMask); }
        }

        /// <summary>
        /// Outside team mode this always holds. In team mode every configured team needs a seat,
        /// or the match would open with an empty side.
        /// </summary>
        public bool HasPlayableTeamPopulation
        {
            get { return TeamRosterPolicy.HasEveryTeamPopulated(TeamCount, teamAssignments, OccupiedMask); }
        }

        public int GetCastIndex(int seat)
        {
            return castIndices[seat];
        }

        public int GetHatIndex(int seat)
        {
            return hatIndices[seat];
        }

        public int GetTeamAssignment(int seat)
        {
            return teamAssignments[seat];
        }

        public bool IsOccupied(int seat)
        {
            return seat >= 0 && seat < SeatCount && (OccupiedMask & (1 << seat)) != 0;
        }

        public bool IsReady(int seat)
        {
            return seat >= 0 && seat < SeatCount && (ReadyMask & (1 << seat)) != 0;
        }

        public bool HasSelection(int seat)
        {
            return seat >= 0 && seat < SeatCount && IsCastIndexSelected(castIndices[seat], MaximumCastIndex);
        }

        /// <summary>
        /// Same seats, masks and settings, whatever the revision.
        /// </summary>
        public bool HasSameContent(PlayableOnlineCustomGameSnapshot other)
        {
            if (other == null)
            {
                return false;
            }
            if (MapId != other.MapId || ScoreGoal != other.ScoreGoal || ReadyMask != other.ReadyMask
                || OccupiedMask != other.OccupiedMask || TimeEffectsWireValue != other.TimeEffectsWireValue
                || TeamCount != other.TeamCount || Matchmade != other.Matchmade)
            {
                return false;
            }
            for (int seat = 0; seat < SeatCount; seat++)
            {
                if (castIndices[seat] != other.castIndices[seat]
                    || hatIndices[seat] != other.hatIndices[seat]
                    || teamAssignments[seat] != other.teamAssignments[seat])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a copy at a new revision with the given hats; everything else is kept.
        /// </summary>
        public PlayableOnlineCustomGameSnapshot AvecLesChapeaux(uint revision, IReadOnlyList<int> chapeaux)
        {
            if (chapeaux == null || chapeaux.Count != SeatCount)
            {
                throw new ArgumentException("Six hats are required.", nameof(chapeaux));
            }
            int[] hats = new int[SeatCount];
            for (int seat = 0; seat < SeatCount; seat++)
            {
                if (!IsHatIndexValid(chapeaux[seat]))
                {
                    throw new ArgumentOutOfRangeException(nameof(chapeaux));
                }
                hats[seat] = chapeaux[seat];
            }
            return new PlayableOnlineCustomGameSnapshot(
                revision, MapId, ScoreGoal, castIndices, hats, ReadyMask, OccupiedMask,
                TimeEffectsWireValue, TeamCount, teamAssignments, MaximumCastIndex, Matchmade);
        }

        /// <summary>
        /// A cast index travels in one byte where 255 means no selection, so the last cast may be
        /// 254 at most.
        /// </summary>
        public static bool IsMaximumCastIndexValid(int maximumCastIndex)
        {
            return maximumCastIndex >= 0 && maximumCastIndex <= MaximumWireCastIndex;
        }

        public static bool IsCastIndexSelected(int castIndex, int maximumCastIndex)
        {
            return IsMaximumCastIndexValid(maximumCastIndex) && castIndex >= 0 && castIndex <= maximumCastIndex;
        }

        public static bool IsHatIndexValid(int hatIndex)
        {
            return hatIndex >= MinimumHatIndex && hatIndex <= MaximumHatIndex;
        }

        public static bool IsMapIdValid(int mapId)
        {
            return mapId >= 0 && mapId <= MaximumMapId;
        }

        public static bool IsScoreGoalValid(int scoreGoal)
        {
            return scoreGoal >= MinimumScoreGoal && scoreGoal <= MaximumScoreGoal;
        }

        /// <summary>Time effects are off (0) or on (1).</summary>
        public static bool IsTimeEffectsWireValueValid(int timeEffectsWireValue)
        {
            return timeEffectsWireValue == 0 || timeEffectsWireValue == 1;
        }

        /// <summary>0 is deathmatch; a custom lobby offers two or three teams.</summary>
        public static bool IsTeamCountWireValueValid(int teamCount)
        {
            return teamCount == 0 || teamCount == 2 || teamCount == 3;
        }

        public static bool IsTeamAssignmentValid(int teamCount, int team)
        {
            if (!TeamRosterPolicy.IsTeamMode(teamCount))
            {
                return team == TeamRosterPolicy.NoTeam;
            }
            return team >= TeamRosterPolicy.FirstTeam && team <= TeamRosterPolicy.EffectiveTeamCount(teamCount);
        }
    }
}
