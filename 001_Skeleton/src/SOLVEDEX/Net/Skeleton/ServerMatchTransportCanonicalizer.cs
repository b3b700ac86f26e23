using System;
using System.Text.RegularExpressions;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Corps signé HMAC-SHA256 v2 de la preuve de transport : l'empreinte SHA-256 du
    /// certificat servi par cette instance. La signature porte domain, match_id,
    /// transport_sha256 et occurred_at.
    /// </summary>
    public static class ServerMatchTransportCanonicalizer
    {
        public const string Domain = "solvedex.server-match-transport.v1";
        public const string AttestationVersion = ServerMatchClosingCanonicalizer.AttestationVersion;
        public const string RoutePath = "/server/match-transport";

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
            return ServerMatchClosingCanonicalizer.SerializeCanonical(
                Domain, matchId, "transport_sha256", transportSha256, occurredAt);
        }

        public static string Sign(byte[] secretUtf8, string matchId, string transportSha256, DateTimeOffset occurredAt)
        {
            return ServerMatchClosingCanonicalizer.Sign(secretUtf8, SerializeCanonical(matchId, transportSha256, occurredAt));
        }

        public static bool TryCreateBody(
            byte[] secretUtf8,
            string matchId,
            string transportSha256,
            DateTimeOffset occurredAt,
            out byte[] body,
            out string refus)
        {
            return ServerMatchClosingCanonicalizer.TryCreateBody(secretUtf8, Domain, "transport_sha256",
                "server-match-transport", Valider(matchId, transportSha256), matchId, transportSha256, occurredAt,
                out body, out refus);
        }
    }
}
