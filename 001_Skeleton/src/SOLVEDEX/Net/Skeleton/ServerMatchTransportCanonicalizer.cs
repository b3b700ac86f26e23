using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Corps signé HMAC-SHA256 v2 de la preuve de transport V39 : l'empreinte SHA-256 du
    /// certificat servi par cette instance. La signature porte domain, match_id,
    /// transport_sha256 et occurred_at.
    /// </summary>
    public static class ServerMatchTransportCanonicalizer
    {
        public const string Domain = "solvedex.server-match-transport.v1";
        public const string AttestationVersion = "hmac-sha256-v2";
        public const string RoutePath = "/server/match-transport";

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly Regex MatchIdPattern = new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        private static readonly Regex FingerprintPattern = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

        /// <summary>Null when valid, otherwise the code of the first failing check.</summary>
        public static string Valider(string matchId, string transportSha256)
        {
            if (matchId == null || !MatchIdPattern.IsMatch(matchId))
            {
                return "server-match-transport-match-id-invalid";
            }

            if (transportSha256 == null || !FingerprintPattern.IsMatch(transportSha256))
            {
                return "server-match-transport-fingerprint-invalid";
            }

            return null;
        }

        public static byte[] SerializeCanonical(string matchId, string transportSha256, DateTimeOffset occurredAt)
        {
            string refus = Valider(matchId, transportSha256);
            if (refus != null)
            {
                throw new ArgumentException(refus);
            }

            string json = "{\"domain\":\"" + Domain
                + "\",\"match_id\":\"" + matchId
                + "\",\"transport_sha256\":\"" + transportSha256
                + "\",\"occurred_at\":\"" + MatchResultCanonicalizer.FormatOccurredAt(occurredAt)
                + "\"}";
            return StrictUtf8.GetBytes(json);
        }

        public static string Sign(byte[] secretUtf8, string matchId, string transportSha256, DateTimeOffset occurredAt)
        {
            if (secretUtf8 == null || secretUtf8.Length == 0)
            {
                throw new ArgumentException("attestation-secret-empty", "secretUtf8");
            }

            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8))
            {
                mac = hmac.ComputeHash(SerializeCanonical(matchId, transportSha256, occurredAt));
            }

            string result = ServerMatchClosingCanonicalizer.Hex(mac);
            Array.Clear(mac, 0, mac.Length);
            return result;
        }

        public static bool TryCreateBody(
            byte[] secretUtf8,
            string matchId,
            string transportSha256,
            DateTimeOffset occurredAt,
            out byte[] body,
            out string refus)
        {
            body = null;
            refus = null;
            try
            {
                refus = Valider(matchId, transportSha256);
                if (refus != null)
                {
                    return false;
                }

                string signature = Sign(secretUtf8, matchId, transportSha256, occurredAt);
                string json = "{\"match_id\":\"" + matchId
                    + "\",\"transport_sha256\":\"" + transportSha256
                    + "\",\"occurred_at\":\"" + MatchResultCanonicalizer.FormatOccurredAt(occurredAt)
                    + "\",\"attestation\":{\"version\":\"" + AttestationVersion
                    + "\",\"signature\":\"" + signature + "\"}}";
                body = StrictUtf8.GetBytes(json);
                return true;
            }
            catch (Exception exception)
            {
                body = null;
                refus = "server-match-transport-request-invalid:" + exception.GetType().Name;
                return false;
            }
        }
    }
}
