/*
 * Carries match log checkpoints. AttestedMatchLogData validates and holds the fields of one
 * checkpoint, and AttestedMatchLogEnvelope holds a signed body as UTF-8 bytes that can be copied
 * any number of times but taken out only once.
 */
using System;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    public sealed class AttestedMatchLogData
    {
        /// <summary>
        /// A match id with an optional "#n" suffix where n is 2 or more and has no leading zero:
        /// "#2" and "#10" pass, while "#1" and "#02" fail.
        /// </summary>
        private static readonly Regex MatchIdPattern = new Regex(
            "^mth_[0-9a-f]{32}(?:#(?:[2-9]|[1-9][0-9]+))?$",
            RegexOptions.CultureInvariant);

        public const int MaximumLogCharacters = 524288;

        public AttestedMatchLogData(string matchId, MatchLogCheckpointKind checkpoint, int sequence,
            DateTimeOffset capturedAt, int droppedLines, string logs)
        {
            // The trim comparison matters because $ also matches before a final newline, so the
            // pattern alone would accept an id ending in a newline.
            if (string.IsNullOrEmpty(matchId) || matchId != matchId.Trim() || !MatchIdPattern.IsMatch(matchId) ||
                (checkpoint != MatchLogCheckpointKind.Heartbeat &&
                 checkpoint != MatchLogCheckpointKind.Periodic &&
                 checkpoint != MatchLogCheckpointKind.Result &&
                 checkpoint != MatchLogCheckpointKind.Fatal) ||
                sequence < 1 || droppedLines < 0 || logs == null || logs.Length > MaximumLogCharacters)
            {
                throw new ArgumentException("match-log-invalid", "matchId");
            }
            MatchId = matchId;
            Checkpoint = checkpoint;
            Sequence = sequence;
            // Stored as UTC, so equal instants passed with different offsets give the same stored
            // value.
            CapturedAt = capturedAt.ToUniversalTime();
            DroppedLines = droppedLines;
            Logs = logs;
        }

        public string MatchId { get; }
        public MatchLogCheckpointKind Checkpoint { get; }
        public int Sequence { get; }
        public DateTimeOffset CapturedAt { get; }
        public int DroppedLines { get; }
        public string Logs { get; }
    }

    public sealed class AttestedMatchLogEnvelope
    {
        /// <summary>
        /// Set to null once TakeBodyUtf8 hands the body over; after that both accessors throw.
        /// </summary>
        private byte[] bodyUtf8;

        internal AttestedMatchLogEnvelope(string matchId, MatchLogCheckpointKind checkpoint, int sequence,
            string signature, byte[] bodyUtf8)
        {
            MatchId = matchId;
            Checkpoint = checkpoint;
            Sequence = sequence;
            Signature = signature;
            this.bodyUtf8 = bodyUtf8 ?? throw new ArgumentNullException("bodyUtf8");
        }

        public string MatchId { get; }
        public MatchLogCheckpointKind Checkpoint { get; }
        public int Sequence { get; }
        public string Signature { get; }

        public byte[] CopyBodyUtf8()
        {
            if (bodyUtf8 == null)
            {
                throw new InvalidOperationException("match-log-envelope-consumed");
            }
            return (byte[])bodyUtf8.Clone();
        }

        /// <summary>
        /// Hands the array itself to the caller without copying and empties the envelope, so the
        /// body can leave it only once.
        /// </summary>
        internal byte[] TakeBodyUtf8()
        {
            if (bodyUtf8 == null)
            {
                throw new InvalidOperationException("match-log-envelope-consumed");
            }
            byte[] result = bodyUtf8;
            bodyUtf8 = null;
            return result;
        }
    }
}
