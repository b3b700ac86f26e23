/*
 * Encodes and validates the RejoinAccepted message: one type byte followed by a three-byte payload
 * of seat, actor count and regime. TryWrite writes all four bytes. The two readers, TryRead over a
 * DataStreamReader and TryDecode over a byte array, take only the payload after the type byte and
 * require exactly three bytes. Both share TryInterpret for the range checks and report failure by
 * returning false with a short refusal token instead of throwing.
 */
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v28 complet du RejoinAccepted V7 : 0x1A, occupant, roster, regime.
    /// </summary>
    public static class RejoinAcceptedWireV28
    {
        public const byte MessageType = 0x1A;
        public const int PayloadBytes = 3;
        /// <summary>
        /// MessageBytes is PayloadBytes plus the leading type byte: 3 + 1 = 4.
        /// </summary>
        public const int MessageBytes = 4;
        public const byte RegimeCustom = 0;
        public const byte RegimeMatchmade = 1;

        /// <summary>
        /// The actor count must pass the session policy, and the seat must lie in 0..actorCount-1;
        /// with actorCount 4, seat 3 passes and seat 4 fails.
        /// </summary>
        public static bool IsValid(int seat, int actorCount)
        {
            return OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) && seat >= 0 && seat < actorCount;
        }

        public static bool TryWrite(ref DataStreamWriter writer, int seat, int actorCount, bool matchmade)
        {
            if (!IsValid(seat, actorCount))
            {
                return false;
            }
            // Wire order is type, seat, actor count, regime. Nothing is written when validation
            // fails, so a false return leaves the writer untouched.
            writer.WriteByte(MessageType);
            writer.WriteByte((byte)seat);
            writer.WriteByte((byte)actorCount);
            writer.WriteByte(matchmade ? RegimeMatchmade : RegimeCustom);
            return true;
        }

        public static bool TryRead(ref DataStreamReader reader, out RejoinAcceptedV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            try
            {
                // The reader must already be past the type byte. The rest must be exactly three
                // bytes, so a short or padded message is refused before anything is read.
                int remaining = reader.Length - reader.GetBytesRead();
                if (remaining < PayloadBytes)
                {
                    refusal = "rejoin_accepted_truncated";
                    return false;
                }
                if (remaining > PayloadBytes)
                {
                    refusal = "rejoin_accepted_trailing_bytes";
                    return false;
                }
                return TryInterpret(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(),
                    out value, out refusal);
            }
            catch (System.Exception exception)
            {
                value = default;
                refusal = "rejoin_accepted_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] data, int start, int length,
            out RejoinAcceptedV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            // Bounds check on the slice itself, kept separate from the payload-length checks so
            // the refusal tokens tell the two cases apart.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            {
                refusal = "rejoin_accepted_truncated:buffer";
                return false;
            }
            if (length < PayloadBytes)
            {
                refusal = "rejoin_accepted_truncated";
                return false;
            }
            if (length > PayloadBytes)
            {
                refusal = "rejoin_accepted_trailing_bytes";
                return false;
            }
            return TryInterpret(data[start], data[start + 1], data[start + 2],
                out value, out refusal);
        }

        private static bool TryInterpret(byte seat, byte actorCount, byte regime,
            out RejoinAcceptedV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            // A byte seat can never be negative, so only the upper bound is checked after the
            // actor count.
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
            {
                refusal = "rejoin_accepted_actor_count_invalid";
                return false;
            }
            if (seat >= actorCount)
            {
                refusal = "rejoin_accepted_seat_out_of_range";
                return false;
            }
            // Regime values other than 0 and 1 are refused rather than mapped to a default.
            if (regime != RegimeCustom && regime != RegimeMatchmade)
            {
                refusal = "rejoin_accepted_regime_unknown";
                return false;
            }
            value = new RejoinAcceptedV28
            {
                Seat = seat,
                ActorCount = actorCount,
                Matchmade = regime == RegimeMatchmade,
            };
            return true;
        }
    }
}
