/*
 * Encodes and validates the SeatHandback message: a type byte followed by a ten-byte payload of
 * seat (1), ack tick (4), anchor (4) and bot mask (1). DescribeViolation holds the only rule set.
 * TryWrite applies it before writing, and both readers apply it after parsing, so a value is
 * accepted on either side only when it returns null. TryRead parses from a DataStreamReader,
 * TryDecode from a byte array through ReadUInt. Failures return false with a short refusal token.
 */
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Codec v28 complet du SeatHandback unique 0x5E.
    /// </summary>
    public static class SeatHandbackWireV28
    {
        public const byte MessageType = 0x5E;
        public const int PayloadBytes = 10;
        /// <summary>
        /// 1 + 4 + 4 + 1 = 10 payload bytes, plus the type byte for 11.
        /// </summary>
        public const int MessageBytes = 11;

        /// <summary>
        /// Checks run in order and the first failing rule's token is returned, so one value reports
        /// a single violation.
        /// </summary>
        public static string DescribeViolation(in SeatHandbackV28 value, int actorCount)
        {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) return "seat_handback_actor_count_invalid";
            if (value.Seat < 0 || value.Seat >= actorCount) return "seat_handback_seat_out_of_range";
            if (value.AckTick == 0) return "seat_handback_ack_zero";
            // Every bit of the bot mask must fall inside the occupied mask for this actor count.
            if ((value.BotMask & ~OnlineSessionPolicy.OccupiedMaskForCount(actorCount)) != 0)
                return "seat_handback_mask_out_of_roster";
            // The seat's own bit must be set: for seat 2, BotMask must include 1 << 2 = 4, so
            // 0b0101 passes and 0b0011 fails.
            if ((value.BotMask & (1 << value.Seat)) == 0) return "seat_handback_own_bit_missing";
            return null;
        }

        public static bool TryWrite(ref DataStreamWriter writer, in SeatHandbackV28 value, int actorCount)
        {
            // An invalid value writes nothing, so the writer never holds half a message.
            if (DescribeViolation(value, actorCount) != null) return false;
            writer.WriteByte(MessageType);
            writer.WriteByte((byte)value.Seat);
            writer.WriteUInt(value.AckTick);
            writer.WriteUInt(value.Anchor);
            writer.WriteByte(value.BotMask);
            return true;
        }

        public static bool TryRead(ref DataStreamReader reader, int actorCount,
            out SeatHandbackV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            try
            {
                int remaining = reader.Length - reader.GetBytesRead();
                // The payload must be exactly ten bytes after the type byte; both short and padded
                // messages are refused before any read.
                if (remaining < PayloadBytes) { refusal = "seat_handback_truncated"; return false; }
                if (remaining > PayloadBytes) { refusal = "seat_handback_trailing_bytes"; return false; }
                SeatHandbackV28 parsed = new SeatHandbackV28
                {
                    Seat = reader.ReadByte(),
                    AckTick = reader.ReadUInt(),
                    Anchor = reader.ReadUInt(),
                    BotMask = reader.ReadByte(),
                };
                // The value is parsed fully and then validated; on refusal the out value stays
                // default rather than partly filled.
                refusal = DescribeViolation(parsed, actorCount);
                if (refusal != null) return false;
                value = parsed;
                return true;
            }
            catch (System.Exception exception)
            {
                value = default; refusal = "seat_handback_unreadable:" + exception.GetType().Name;
                return false;
            }
        }

        public static bool TryDecode(byte[] data, int start, int length, int actorCount,
            out SeatHandbackV28 value, out string refusal)
        {
            value = default;
            refusal = null;
            // Slice bounds are checked first. The exact ten-byte length then keeps every ReadUInt
            // offset, start + 1 through start + 8, inside the array.
            if (data == null || start < 0 || length < 0 || start + length > data.Length)
            { refusal = "seat_handback_truncated:buffer"; return false; }
            if (length < PayloadBytes) { refusal = "seat_handback_truncated"; return false; }
            if (length > PayloadBytes) { refusal = "seat_handback_trailing_bytes"; return false; }
            SeatHandbackV28 parsed = new SeatHandbackV28
            {
                Seat = data[start],
                AckTick = ReadUInt(data, start + 1),
                Anchor = ReadUInt(data, start + 5),
                BotMask = data[start + 9],
            };
            refusal = DescribeViolation(parsed, actorCount);
            if (refusal != null) return false;
            value = parsed;
            return true;
        }

        /// <summary>
        /// Assembles four bytes least significant first, with no bounds check of its own; bytes
        /// 0x01 0x02 0x00 0x00 give 0x0201 = 513.
        /// </summary>
        internal static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)data[offset] | ((uint)data[offset + 1] << 8)
                 | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 3] << 24);
        }
    }
}
