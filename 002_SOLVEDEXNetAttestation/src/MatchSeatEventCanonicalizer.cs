using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    public enum MatchSeatEventKind : byte
    {
        SeatLeft = 1,
        RosterFrozen = 2
    }

    /// <summary>Un siège humain d'une partie hébergée et le compte qui l'occupe.</summary>
    public sealed class MatchSeatEventSeat
    {
        public MatchSeatEventSeat(int slot, string accountId)
        {
            Slot = slot;
            AccountId = accountId;
        }

        public int Slot { get; }
        public string AccountId { get; }
    }

    /// <summary>
    /// Signe un événement de sièges (départ d'un siège, roster figé) par HMAC-SHA256 sur une forme
    /// JSON canonique, dans la forme des points de contrôle du journal de match.
    /// </summary>
    public static class MatchSeatEventCanonicalizer
    {
        public const string Domain = "solvedex.match-seat-event.v1";
        public const string AttestationVersion = "hmac-sha256-v2";
        public const int MaximumSeats = 6;

        private static readonly Regex HostedMatchIdPattern = new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static bool IsHostedMatchId(string matchId)
        {
            return matchId != null && HostedMatchIdPattern.IsMatch(matchId);
        }

        public static bool IsAccountId(string accountId)
        {
            return CustomSeatAppearanceRequestCanonicalizer.IsAccountIdValid(accountId);
        }

        public static string KindName(MatchSeatEventKind kind)
        {
            switch (kind)
            {
                case MatchSeatEventKind.SeatLeft: return "seat_left";
                case MatchSeatEventKind.RosterFrozen: return "roster_frozen";
                default: throw new ArgumentOutOfRangeException("kind");
            }
        }

        /// <summary>Faux avec la raison quand l'événement ne peut pas être signé tel quel.</summary>
        public static bool TryValidate(string matchId, MatchSeatEventKind kind, MatchSeatEventSeat[] seats, out string failure)
        {
            failure = null;
            if (!IsHostedMatchId(matchId)) { failure = "match-id-invalide"; return false; }
            if (kind != MatchSeatEventKind.SeatLeft && kind != MatchSeatEventKind.RosterFrozen) { failure = "genre-invalide"; return false; }
            if (seats == null || seats.Length == 0 || seats.Length > MaximumSeats) { failure = "sieges-hors-borne"; return false; }
            if (kind == MatchSeatEventKind.SeatLeft && seats.Length != 1) { failure = "depart-d-un-seul-siege"; return false; }
            int mask = 0;
            for (int i = 0; i < seats.Length; i++)
            {
                MatchSeatEventSeat seat = seats[i];
                if (seat == null || seat.Slot < 0 || seat.Slot >= MaximumSeats || !IsAccountId(seat.AccountId)) { failure = "siege-invalide-" + i; return false; }
                if ((mask & (1 << seat.Slot)) != 0) { failure = "siege-en-double-" + seat.Slot; return false; }
                mask |= 1 << seat.Slot;
            }
            return true;
        }

        public static int SeatMask(MatchSeatEventSeat[] seats)
        {
            int mask = 0;
            if (seats == null)
                return 0;
            for (int i = 0; i < seats.Length; i++)
                if (seats[i] != null && seats[i].Slot >= 0 && seats[i].Slot < MaximumSeats) mask |= 1 << seats[i].Slot;
            return mask;
        }

        public static byte[] CreateBodyUtf8(string matchId, long sequence, MatchSeatEventKind kind, MatchSeatEventSeat[] seats,
            DateTimeOffset occurredAt, byte[] secretUtf8)
        {
            if (!TryValidate(matchId, kind, seats, out string failure))
                throw new ArgumentException(failure);
            if (secretUtf8 == null || secretUtf8.Length == 0)
                throw new ArgumentException("attestation-secret-empty", "secretUtf8");
            StringBuilder canonical = new StringBuilder(256);
            canonical.Append("{\"domain\":\"").Append(Domain).Append("\",");
            AppendFields(canonical, matchId, sequence, kind, seats, occurredAt);
            canonical.Append('}');
            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
            {
                mac = hmac.ComputeHash(StrictUtf8.GetBytes(canonical.ToString()));
            }
            StringBuilder signature = new StringBuilder(mac.Length * 2);
            for (int i = 0; i < mac.Length; i++)
                signature.Append(mac[i].ToString("x2", CultureInfo.InvariantCulture));
            Array.Clear(mac, 0, mac.Length);
            StringBuilder json = new StringBuilder(320);
            json.Append('{');
            AppendFields(json, matchId, sequence, kind, seats, occurredAt);
            json.Append(",\"attestation\":{\"version\":\"").Append(AttestationVersion)
                .Append("\",\"signature\":\"").Append(signature).Append("\"}}");
            return StrictUtf8.GetBytes(json.ToString());
        }

        private static void AppendFields(StringBuilder json, string matchId, long sequence, MatchSeatEventKind kind,
            MatchSeatEventSeat[] seats, DateTimeOffset occurredAt)
        {
            // The match id and account id patterns admit no character that needs escaping.
            json.Append("\"match_id\":\"").Append(matchId);
            json.Append("\",\"sequence\":").Append(sequence.ToString(CultureInfo.InvariantCulture));
            json.Append(",\"kind\":\"").Append(KindName(kind));
            json.Append("\",\"occurred_at\":\"").Append(MatchResultCanonicalizer.FormatOccurredAt(occurredAt));
            json.Append("\",\"seats\":[");
            for (int i = 0; i < seats.Length; i++)
            {
                if (i > 0) json.Append(',');
                json.Append("{\"slot\":").Append(seats[i].Slot.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"account_id\":\"").Append(seats[i].AccountId).Append("\"}");
            }
            json.Append(']');
        }
    }
}
