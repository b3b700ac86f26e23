using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Corps signé HMAC-SHA256 v2 du dépôt STATE=Closing. La signature porte domain, match_id,
    /// reason et occurred_at.
    /// </summary>
    public static class ServerMatchClosingCanonicalizer
    {
        public const string Domain = "solvedex.server-match-closing.v1";
        public const string AttestationVersion = "hmac-sha256-v2";
        public const string RoutePath = "/server/match-closing";

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly Regex ReasonPattern = new Regex("^[a-z][a-z0-9-]{0,63}$", RegexOptions.CultureInvariant);

        /// <summary>Null when valid, otherwise the code of the first failing check.</summary>
        public static string Valider(string matchId, string reason)
        {
            if (matchId == null || !MatchIdPattern.IsMatch(matchId))
            {
                return "server-match-closing-match-id-invalid";
            }

            if (reason == null || !ReasonPattern.IsMatch(reason))
            {
                return "server-match-closing-reason-invalid";
            }

            return null;
        }

        public static byte[] SerializeCanonical(string matchId, string reason, DateTimeOffset occurredAt)
        {
            string refus = Valider(matchId, reason);
            if (refus != null)
            {
                throw new ArgumentException(refus);
            }
            return SerializeCanonical(Domain, matchId, "reason", reason, occurredAt);
        }

        public static string Sign(byte[] secretUtf8, string matchId, string reason, DateTimeOffset occurredAt)
        {
            return Sign(secretUtf8, SerializeCanonical(matchId, reason, occurredAt));
        }

        public static bool TryCreateBody(
            byte[] secretUtf8,
            string matchId,
            string reason,
            DateTimeOffset occurredAt,
            out byte[] body,
            out string refus)
        {
            return TryCreateBody(secretUtf8, Domain, "reason", "server-match-closing", Valider(matchId, reason),
                matchId, reason, occurredAt, out body, out refus);
        }

        /// <summary>
        /// The signed body of a hosted report that carries one field beside match_id and
        /// occurred_at: canonical form {domain, match_id, field, occurred_at}.
        /// </summary>
        internal static byte[] SerializeCanonical(
            string domain, string matchId, string field, string value, DateTimeOffset occurredAt)
        {
            // Ids and the carried values admit only lowercase letters, digits, underscore and
            // hyphen, so they go in unescaped. The key order is what gets signed.
            string json = "{\"domain\":\"" + domain
                + "\",\"match_id\":\"" + matchId
                + "\",\"" + field + "\":\"" + value
                + "\",\"occurred_at\":\"" + MatchResultCanonicalizer.FormatOccurredAt(occurredAt)
                + "\"}";
            return StrictUtf8.GetBytes(json);
        }

        internal static string Sign(byte[] secretUtf8, byte[] canonical)
        {
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException("attestation-secret-empty", "secretUtf8");
            }

            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
            {
                mac = hmac.ComputeHash(canonical);
            }

            string result = Hex(mac);
            Array.Clear(mac, 0, mac.Length);
            return result;
        }

        internal static bool TryCreateBody(
            byte[] secretUtf8,
            string domain,
            string field,
            string refusalPrefix,
            string validation,
            string matchId,
            string value,
            DateTimeOffset occurredAt,
            out byte[] body,
            out string refus)
        {
            body = null;
            refus = validation;
            if (refus != null)
            {
                return false;
            }
            try
            {
                string signature = Sign(secretUtf8, SerializeCanonical(domain, matchId, field, value, occurredAt));
                string json = "{\"match_id\":\"" + matchId
                    + "\",\"" + field + "\":\"" + value
                    + "\",\"occurred_at\":\"" + MatchResultCanonicalizer.FormatOccurredAt(occurredAt)
                    + "\",\"attestation\":{\"version\":\"" + AttestationVersion
                    + "\",\"signature\":\"" + signature + "\"}}";
                body = StrictUtf8.GetBytes(json);
                return true;
            }
            catch (Exception exception)
            {
                body = null;
                refus = refusalPrefix + "-request-invalid:" + exception.GetType().Name;
                return false;
            }
        }

        internal static string Hex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            for (int index = 0; index < bytes.Length; index += 1)
            {
                hex.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
            }

            return hex.ToString();
        }
    }
}
