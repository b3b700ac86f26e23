using System;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v15 du retour de qualité, écrit après la séquence du battement : perte(2), gigue
    /// p95(2), trous(2), rafale p95(1), drapeaux(1). Bit 0 des drapeaux : coussin au plancher ;
    /// bits 1 et 2 : redondance des entrées.
    /// </summary>
    public static class PlayableOnlineQualityFeedbackWireV15
    {
        public const int PayloadBytes = 8;
        public const byte CushionAtFloorFlag = 1;
        private const int InputRedundancyShift = 1;
        private const byte InputRedundancyMask = 3 << InputRedundancyShift;
        public const byte KnownFlags = CushionAtFloorFlag | InputRedundancyMask;

        /// <summary>Redundancy outside 0..3 is clamped into it.</summary>
        public static byte EncodeInputRedundancy(byte flags, int redundancy)
        {
            int clamped = Math.Min(Math.Max(redundancy, 0), 3);
            return (byte)((flags & ~InputRedundancyMask) | (clamped << InputRedundancyShift));
        }

        public static int DecodeInputRedundancy(byte flags)
        {
            return (flags & InputRedundancyMask) >> InputRedundancyShift;
        }

        public static void Write(ref DataStreamWriter writer, in PlayableOnlineQualityFeedbackV15 feedback)
        {
            writer.WriteUShort(feedback.SnapshotLossBasisPoints);
            writer.WriteUShort(feedback.ArrivalJitterP95Milliseconds);
            writer.WriteUShort(feedback.UnderrunFrames);
            writer.WriteByte(feedback.BurstLossP95);
            writer.WriteByte(feedback.Flags);
        }

        /// <summary>
        /// Reads the record where the reader stands; the caller has checked the total length. Loss
        /// above 10000 basis points and unknown flags are refused.
        /// </summary>
        public static bool TryRead(ref DataStreamReader reader, out PlayableOnlineQualityFeedbackV15 feedback)
        {
            feedback = default(PlayableOnlineQualityFeedbackV15);
            try
            {
                if (reader.Length - reader.GetBytesRead() < PayloadBytes) return false;
                var parsed = new PlayableOnlineQualityFeedbackV15
                {
                    SnapshotLossBasisPoints = reader.ReadUShort(),
                    ArrivalJitterP95Milliseconds = reader.ReadUShort(),
                    UnderrunFrames = reader.ReadUShort(),
                    BurstLossP95 = reader.ReadByte(),
                    Flags = reader.ReadByte()
                };
                if (parsed.SnapshotLossBasisPoints > 10000 || (parsed.Flags & ~KnownFlags) != 0) return false;
                feedback = parsed;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
