using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Layout: type, server clock and launch deadline as Unix milliseconds (8 bytes each), the
    /// seat count, then per seat its cast (255 when none) and its display name as a length byte
    /// and UTF-8 bytes.
    /// </summary>
    public static class MatchmadePresentationWireV25
    {
        public const int MaximumNameBytes = 96;

        public static bool TryWrite(
            ref DataStreamWriter writer,
            byte messageType,
            long serverNowUnixMilliseconds,
            long deadlineUnixMilliseconds,
            MatchmadePresentationSeatV25[] seats,
            out string refusal)
        {
            refusal = null;
            if (seats == null || !OnlineSessionPolicy.IsSupportedPlayerCount(seats.Length))
            {
                refusal = "presentation_seat_count_invalid";
                return false;
            }
            if (deadlineUnixMilliseconds < serverNowUnixMilliseconds - 1000L * 3600L)
            {
                refusal = "presentation_deadline_invalid";
                return false;
            }
            byte[][] names = new byte[seats.Length][];
            for (int seat = 0; seat < seats.Length; seat++)
            {
                if (seats[seat].CastIndex < -1 || seats[seat].CastIndex > PlayableOnlineCustomGameSnapshot.MaximumWireCastIndex)
                {
                    refusal = "presentation_cast_out_of_range:" + seat;
                    return false;
                }
                names[seat] = Encoding.UTF8.GetBytes(seats[seat].DisplayName ?? string.Empty);
                if (names[seat].Length > MaximumNameBytes)
                {
                    refusal = "presentation_name_too_long:" + seat;
                    return false;
                }
            }
            writer.WriteByte(messageType);
            WriteUnixMilliseconds(ref writer, serverNowUnixMilliseconds);
            WriteUnixMilliseconds(ref writer, deadlineUnixMilliseconds);
            writer.WriteByte((byte)seats.Length);
            for (int seat = 0; seat < seats.Length; seat++)
            {
                writer.WriteByte(seats[seat].CastIndex < 0 ? (byte)255 : (byte)seats[seat].CastIndex);
                writer.WriteByte((byte)names[seat].Length);
                for (int b = 0; b < names[seat].Length; b++)
                {
                    writer.WriteByte(names[seat][b]);
                }
            }
            return true;
        }

        /// <summary>Low word first, then high word.</summary>
        private static void WriteUnixMilliseconds(ref DataStreamWriter writer, long value)
        {
            writer.WriteUInt((uint)value);
            writer.WriteUInt((uint)((ulong)value >> 32));
        }
    }
}
