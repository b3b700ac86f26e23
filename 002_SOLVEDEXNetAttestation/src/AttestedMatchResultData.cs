using System;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// The result of one hosted match as it is signed: the match id, every seat, the duration, the
    /// maps played (at most MaximumMapIds, the rest dropped and counted), the finish time and the
    /// mode.
    /// </summary>
    public sealed class AttestedMatchResultData
    {
        /// <summary>
        /// Accepts a base match id, optionally followed by "#n" where n is 2 or more with no
        /// leading zero.
        /// </summary>
        private static readonly Regex MatchIdPattern = new Regex(
            "^mth_[0-9a-f]{32}(?:#(?:[2-9]|[1-9][0-9]+))?$",
            RegexOptions.CultureInvariant);

        public const int MaximumParticipants = 6;
        public const int MaximumMapIds = 32;
        public const int MaximumDurationSeconds = 86400;

        public AttestedMatchResultData(string matchId, AttestedMatchParticipant[] participants,
            int durationSeconds, int[] mapIds, DateTimeOffset finishedAt, AttestedMatchMode mode)
        {
            if (string.IsNullOrEmpty(matchId) || !MatchIdPattern.IsMatch(matchId) ||
                participants == null || participants.Length < 2 ||
                participants.Length > MaximumParticipants ||
                durationSeconds < 0 || durationSeconds > MaximumDurationSeconds ||
                mapIds == null ||
                (mode != AttestedMatchMode.Completed && mode != AttestedMatchMode.PartyNoHuman))
            {
                throw new ArgumentException("match-result-invalid", "matchId");
            }
            bool winner = false;
            for (int index = 0; index < participants.Length; index++)
            {
                if (participants[index] == null)
                {
                    throw new ArgumentException("match-result-invalid", "participants");
                }
                winner |= participants[index].Placement == 1;
            }
            for (int index = 0; index < mapIds.Length; index++)
            {
                if (mapIds[index] < 0 || mapIds[index] > 255)
                {
                    throw new ArgumentException("match-result-invalid", "mapIds");
                }
            }
            if (!winner)
            {
                throw new ArgumentException("match-result-invalid", "participants");
            }
            MatchId = matchId;
            Participants = (AttestedMatchParticipant[])participants.Clone();
            DurationSeconds = durationSeconds;
            OriginalMapIdCount = mapIds.Length;
            MapIdsTruncated = mapIds.Length > MaximumMapIds;
            int kept = Math.Min(mapIds.Length, MaximumMapIds);
            MapIds = new int[kept];
            Array.Copy(mapIds, MapIds, kept);
            FinishedAt = finishedAt.ToUniversalTime();
            Mode = mode;
        }

        public string MatchId { get; }
        public AttestedMatchParticipant[] Participants { get; }
        public int DurationSeconds { get; }
        public int[] MapIds { get; }
        public int OriginalMapIdCount { get; }
        public bool MapIdsTruncated { get; }
        public DateTimeOffset FinishedAt { get; }
        public AttestedMatchMode Mode { get; }

        /// <summary>
        /// Whole seconds, halves away from zero, bounded to 0..MaximumDurationSeconds; a value that
        /// is not finite counts as 0.
        /// </summary>
        public static int NoHumanClosureDurationSeconds(double matchSeconds)
        {
            if (double.IsNaN(matchSeconds) || double.IsInfinity(matchSeconds) || matchSeconds <= 0d)
            {
                return 0;
            }
            double rounded = Math.Round(matchSeconds, MidpointRounding.AwayFromZero);
            return rounded >= MaximumDurationSeconds ? MaximumDurationSeconds : (int)rounded;
        }
    }
}
