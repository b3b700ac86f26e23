using System.Text;
using Unity.Collections;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La présentation d'un salon matchmade lue du fil (MatchmadePresentationWireV25) : l'horloge
    /// du serveur et l'échéance du lancement en millisecondes Unix, puis par siège son cast et son
    /// nom affiché. Immuable.
    /// </summary>
    public sealed class MatchmadePresentationV25
    {
        private MatchmadePresentationV25(long serverNowUnixMilliseconds, long deadlineUnixMilliseconds, MatchmadePresentationSeatV25[] seats)
        {
            ServerNowUnixMilliseconds = serverNowUnixMilliseconds;
            DeadlineUnixMilliseconds = deadlineUnixMilliseconds;
            Seats = seats;
        }

        public long ServerNowUnixMilliseconds { get; }

        public long DeadlineUnixMilliseconds { get; }

        public MatchmadePresentationSeatV25[] Seats { get; }

        /// <summary>Le temps restant avant le lancement à l'instant servi, jamais négatif.</summary>
        public long RemainingMilliseconds
        {
            get
            {
                long remaining = DeadlineUnixMilliseconds - ServerNowUnixMilliseconds;
                return remaining < 0L ? 0L : remaining;
            }
        }

        /// <summary>Lit le corps qui suit l'octet de type, déjà consommé.</summary>
        public static bool TryRead(ref DataStreamReader reader, int maximumCastIndex, out MatchmadePresentationV25 presentation, out string refusal)
        {
            presentation = null;
            refusal = null;
            if (reader.Length - reader.GetBytesRead() < 17)
            {
                refusal = "presentation_truncated";
                return false;
            }
            long serverNow = ReadUnixMilliseconds(ref reader);
            long deadline = ReadUnixMilliseconds(ref reader);
            int count = reader.ReadByte();
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(count))
            {
                refusal = "presentation_seat_count_invalid";
                return false;
            }
            if (deadline < serverNow - 1000L * 3600L)
            {
                refusal = "presentation_deadline_invalid";
                return false;
            }
            var seats = new MatchmadePresentationSeatV25[count];
            for (int seat = 0; seat < count; seat++)
            {
                if (reader.Length - reader.GetBytesRead() < 2)
                {
                    refusal = "presentation_truncated:" + seat;
                    return false;
                }
                int cast = reader.ReadByte();
                int nameLength = reader.ReadByte();
                if (cast != 255 && cast > maximumCastIndex)
                {
                    refusal = "presentation_cast_out_of_range:" + seat;
                    return false;
                }
                if (nameLength > MatchmadePresentationWireV25.MaximumNameBytes
                    || reader.Length - reader.GetBytesRead() < nameLength)
                {
                    refusal = "presentation_name_invalid:" + seat;
                    return false;
                }
                byte[] name = new byte[nameLength];
                for (int b = 0; b < nameLength; b++)
                {
                    name[b] = reader.ReadByte();
                }
                seats[seat] = new MatchmadePresentationSeatV25
                {
                    CastIndex = cast == 255 ? -1 : cast,
                    DisplayName = Encoding.UTF8.GetString(name)
                };
            }
            if (reader.HasFailedReads)
            {
                refusal = "presentation_truncated";
                return false;
            }
            presentation = new MatchmadePresentationV25(serverNow, deadline, seats);
            return true;
        }

        /// <summary>Mot bas d'abord, puis mot haut, comme l'écrit le serveur.</summary>
        private static long ReadUnixMilliseconds(ref DataStreamReader reader)
        {
            ulong low = reader.ReadUInt();
            ulong high = reader.ReadUInt();
            return (long)(low | (high << 32));
        }
    }
}
