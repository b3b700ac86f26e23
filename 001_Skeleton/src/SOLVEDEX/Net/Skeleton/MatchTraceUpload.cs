/*
 * Builds and interprets the pieces of an authenticated trace upload: the match id format, the
 * canonical text that is signed, its HMAC-SHA256 signature and header value, and the
 * classification of the server's reply. A caller checks the match id, signs the trace's ids,
 * SHA-256 hex and byte length with Sign, wraps the signature with AttestationHeader, and then uses
 * IsRetryable and Classify on the response. All members are stateless.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    public static class MatchTraceUpload
    {
        public const string Route = "/server/match-traces";
        public const string AttestationVersion = "hmac-sha256-trace-v1";
        public const string ContentType = "application/octet-stream";
        public const string HeaderMatchId = "X-SOLVEDEX-Match-Id";
        public const string HeaderTraceId = "X-SOLVEDEX-Trace-Id";
        public const string HeaderSha256 = "X-SOLVEDEX-Trace-Sha256";
        public const string HeaderAttestation = "X-SOLVEDEX-Trace-Attestation";
        public const int RequestTimeoutSeconds = 30;
        public const int MaximumAttempts = 2;
        public const double RetryDelaySeconds = 2;
        public const double TraceDrainMaximumSeconds = 20;

        public static bool IsBaseMatchId(string matchId)
        {
            // Accepts exactly "mth_" followed by 32 lowercase hexadecimal characters; uppercase
            // hex, any other prefix or any other length returns false.
            if (matchId == null || matchId.Length != 36 || !matchId.StartsWith("mth_", StringComparison.Ordinal)) { return false; }
            for (int i = 4; i < 36; i++) { char c = matchId[i]; bool digit = c >= '0' && c <= '9', hex = c >= 'a' && c <= 'f'; if (!digit && !hex) { return false; } }
            return true;
        }
        /// <summary>
        /// Five newline-terminated fields starting with a fixed version tag, so signer and verifier
        /// must build byte-identical text; a null argument concatenates as an empty field, and any
        /// character above 127 throws instead of being silently replaced by the ASCII encoder.
        /// </summary>
        public static byte[] Canonical(string matchId, string traceId, string sha256Hex, long length)
        {
            if (length < 0) { throw new ArgumentOutOfRangeException("length"); }
            string line = "solvedex-match-trace-v1\n" + matchId + "\n" + traceId + "\n" + sha256Hex + "\n" + length.ToString(CultureInfo.InvariantCulture) + "\n";
            for (int i = 0; i < line.Length; i++) { if (line[i] > 127) { throw new ArgumentException("canonique-non-ascii"); } }
            return Encoding.ASCII.GetBytes(line);
        }
        public static string Sign(byte[] secretUtf8, string matchId, string traceId, string sha256Hex, long length)
        {
            // An empty or null key throws before any hashing.
            if (secretUtf8 == null || secretUtf8.Length == 0) { throw new ArgumentException("cle-absente"); }
            using (HMACSHA256 hmac = new HMACSHA256(secretUtf8)) { return MatchTraceCompressor.Hex(hmac.ComputeHash(Canonical(matchId, traceId, sha256Hex, length))); }
        }
        public static string AttestationHeader(string signatureHex) { return AttestationVersion + ":" + signatureHex; }
        public static bool IsRetryable(bool transportFailure, long status)
        {
            // Only transport failures and 502, 503 and 504 are retried; 500, 4xx and every other
            // status are final.
            return transportFailure || status == 502 || status == 503 || status == 504;
        }
        /// <summary>Classe un HTTP 200 sans exiger un espace exact autour du deux-points JSON.</summary>
        public static string Classify(bool transportFailure,long status,string body)
        {
            // Status 0 is reported as transport, the same as an explicit transport failure.
            if(transportFailure || status==0)return "transport";
            if(status!=200)return "refused:"+status.ToString(CultureInfo.InvariantCulture);
            // Only spaces are stripped, so {"stored": true} matches but a tab or newline around
            // the colon would not; the checks below are substring searches, not JSON parsing.
            string normalized=body==null?string.Empty:body.Replace(" ",string.Empty);
            // stored is tested first, so a body with "stored":true wins over any reason, and with
            // "replay":true as well it yields replay; a 200 matching none of the patterns falls
            // through to refused:200.
            if(normalized.Contains("\"stored\":true"))return normalized.Contains("\"replay\":true")?"replay":"stored";
            if(normalized.Contains("\"reason\":\"revoked\""))return "revoked";
            if(normalized.Contains("\"reason\":\"disabled\""))return "disabled";
            if(normalized.Contains("\"reason\":\"store_full\""))return "store_full";
            return "refused:200";
        }
    }
}
