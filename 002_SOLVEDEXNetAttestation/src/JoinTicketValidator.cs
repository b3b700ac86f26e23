/*
 * Validates signed join tickets and join proofs. A three-segment compact ticket is checked in
 * order for size and ASCII, canonical base64url, an exact header naming a key id, an RSA SHA-256
 * signature by that environment key, an exact payload layout, the hosted match id, an expiry
 * window and a SHA-256 fingerprint binding the client's public key. Claims are returned with a
 * reason of None only when all of these pass. BuildProofInput fixes the byte layout that clients
 * sign over a server nonce and that TryVerifyProof checks. Each failure maps to one
 * JoinAdmissionReason, and failures return false instead of throwing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Claims from a ticket that passed every check; only code in this assembly can construct them.
    /// </summary>
    public sealed class JoinTicketClaims
    {
        internal JoinTicketClaims(string matchId, string accountId, string ticketId, long expiresAtUnixSeconds)
            : this(matchId, accountId, ticketId, expiresAtUnixSeconds, null, "absent")
        {
        }

        internal JoinTicketClaims(string matchId, string accountId, string ticketId,
            long expiresAtUnixSeconds, string displayName, string displayNameDisposition)
        {
            MatchId = matchId;
            AccountId = accountId;
            TicketId = ticketId;
            ExpiresAtUnixSeconds = expiresAtUnixSeconds;
            DisplayName = displayName;
            // A null disposition is stored as "absent", the same value used when no name claim is
            // present.
            DisplayNameDisposition = displayNameDisposition ?? "absent";
        }

        public string MatchId { get; }
        public string AccountId { get; }
        public string TicketId { get; }
        public long ExpiresAtUnixSeconds { get; }
        public string DisplayName { get; }
        public string DisplayNameDisposition { get; }
    }

    public static class JoinTicketValidator
    {
        /// <summary>
        /// The ticket, the canonical key and the fixed bytes add up to the ceiling: 14 + 294 + 892
        /// = 1200.
        /// </summary>
        public const int ClientHelloApplicationCeiling = 1200;
        public const int ClientHelloFixedBytes = 14;
        public const int CanonicalClientSpkiBytes = 294;
        public const int MaximumTicketAsciiLength = 892;
        public const int MaximumClientSpkiLength = 512;
        /// <summary>
        /// A 2048-bit RSA signature is 256 bytes; both ticket signatures and proofs must have
        /// exactly this length.
        /// </summary>
        public const int ProofSignatureLength = 256;
        /// <summary>
        /// Placed first in every proof input, so these signatures cover a fixed prefix that other
        /// signed data from the same key would not start with.
        /// </summary>
        private const string ProofDomain = "solvedex-game-join-proof-v1";

        /// <summary>
        /// Optional trailing name claim: a JSON string of characters other than a quote, a
        /// backslash or a control character, or of a backslash followed by any one character.
        /// </summary>
        private const string NameClaimPattern =
            @"(?:,""name"":""(?<name>(?:[^""\\\x00-\x1F]|\\.)*)"")?";
        /// <summary>
        /// Throws on invalid UTF-8 instead of substituting characters, and TryValidate's catch
        /// reports that as a format error.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Matches the header text exactly, with fixed member order and no whitespace; the key id
        /// is 1 to 64 characters and starts with a letter or digit.
        /// </summary>
        private static readonly Regex HeaderPattern = new Regex(
            "^\\{\"alg\":\"RS256\",\"kid\":\"(?<kid>[A-Za-z0-9]" +
            "[A-Za-z0-9._-]{0,63})\",\"typ\":\"SOLVEDEX-JOIN\"\\}\\z",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Requires the payload members in exactly this order and spelling with no whitespace, so
        /// JSON serialised any other way fails. jti is 22 base64url characters, and jkt is 43, the
        /// unpadded length of a 32-byte SHA-256 hash.
        /// </summary>
        private static readonly Regex PayloadPattern = new Regex(
            "^\\{\"v\":1,\"aud\":\"solvedex-game-join\",\"mid\":\"(?<mid>mth_[0-9a-f]{32})\"," +
            "\"sub\":\"(?<sub>solvedex_[0-9a-f]{32})\",\"exp\":(?<exp>[0-9]{1,10})," +
            "\"jti\":\"(?<jti>[A-Za-z0-9_-]{22})\",\"cnf\":\\{\"jkt\":" +
            "\"(?<jkt>[A-Za-z0-9_-]{43})\"\\}" + NameClaimPattern + "\\}\\z",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);

        /// <summary>
        /// The signature is verified before the payload text is parsed, so unsigned payload text is
        /// never interpreted.
        /// </summary>
        public static bool TryValidate(HostedAttestationEnvironment environment, string compactTicket,
            byte[] clientPublicKeySpki, long nowUnixSeconds, out JoinTicketClaims claims,
            out JoinAdmissionReason reason)
        {
            claims = null;
            // Starts as internal failure, so the armed check below, which sets no reason of its
            // own, returns that value.
            reason = JoinAdmissionReason.AdmissionInternalFailure;
            try
            {
                if (environment == null || !environment.IsArmed)
                {
                    return false;
                }
                if (string.IsNullOrEmpty(compactTicket))
                {
                    reason = JoinAdmissionReason.TicketRequired;
                    return false;
                }
                if (compactTicket.Length > MaximumTicketAsciiLength || !IsAscii(compactTicket))
                {
                    reason = JoinAdmissionReason.TicketFormatInvalid;
                    return false;
                }

                string[] segments = compactTicket.Split('.');
                if (segments.Length != 3 || segments[0].Length == 0 ||
                    segments[1].Length == 0 || segments[2].Length == 0)
                {
                    reason = JoinAdmissionReason.TicketFormatInvalid;
                    return false;
                }

                byte[] headerBytes;
                byte[] payloadBytes;
                byte[] signature;
                // Each segment must decode in canonical form, and the signature must be exactly
                // 256 bytes before any key is looked up.
                if (!TryDecodeBase64Url(segments[0], out headerBytes) ||
                    !TryDecodeBase64Url(segments[1], out payloadBytes) ||
                    !TryDecodeBase64Url(segments[2], out signature) ||
                    signature.Length != ProofSignatureLength)
                {
                    reason = JoinAdmissionReason.TicketFormatInvalid;
                    return false;
                }

                string header = StrictUtf8.GetString(headerBytes);
                Match headerMatch = HeaderPattern.Match(header);
                if (!headerMatch.Success)
                {
                    reason = JoinAdmissionReason.TicketHeaderInvalid;
                    return false;
                }

                RSAParameters key;
                if (!environment.TryGetJoinKey(headerMatch.Groups["kid"].Value, out key))
                {
                    reason = JoinAdmissionReason.TicketKeyUnknown;
                    return false;
                }
                // The signature covers the ASCII text of the first two segments as sent, not the
                // decoded JSON.
                byte[] signedInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
                if (!VerifyRsa(key, signedInput, signature))
                {
                    reason = JoinAdmissionReason.TicketSignatureInvalid;
                    return false;
                }

                string payload = StrictUtf8.GetString(payloadBytes);
                Match payloadMatch = PayloadPattern.Match(payload);
                if (!payloadMatch.Success)
                {
                    reason = JoinAdmissionReason.TicketPayloadInvalid;
                    return false;
                }
                if (!string.Equals(payloadMatch.Groups["mid"].Value, environment.HostedMatchId, StringComparison.Ordinal))
                {
                    reason = JoinAdmissionReason.TicketMatchMismatch;
                    return false;
                }

                long expiresAtUnixSeconds;
                // NumberStyles.None allows digits only; the regex already limits exp to 10 digits,
                // which always fits in a long.
                if (!long.TryParse(payloadMatch.Groups["exp"].Value,
                        NumberStyles.None, CultureInfo.InvariantCulture, out expiresAtUnixSeconds))
                {
                    reason = JoinAdmissionReason.TicketPayloadInvalid;
                    return false;
                }
                // Accepts exp from 30 seconds in the past to 150 seconds ahead of now. Example:
                // now 1000 and exp 1100 give 100, which passes; exp 965 gives -35 and is reported
                // as expired, and so is exp 1151.
                long lifetime = expiresAtUnixSeconds - nowUnixSeconds;
                if (lifetime < -30 || lifetime > 150)
                {
                    reason = JoinAdmissionReason.TicketExpired;
                    return false;
                }

                RSAParameters clientKey;
                // The client key must be present, at most 512 bytes long and decodable as a
                // canonical RSA SPKI before it is fingerprinted.
                if (clientPublicKeySpki == null || clientPublicKeySpki.Length > MaximumClientSpkiLength ||
                    !RsaSubjectPublicKeyInfo.TryDecodeCanonical(clientPublicKeySpki, out clientKey))
                {
                    reason = JoinAdmissionReason.ClientPublicKeyInvalid;
                    return false;
                }
                byte[] fingerprint;
                using (SHA256 sha256 = SHA256.Create())
                {
                    fingerprint = sha256.ComputeHash(clientPublicKeySpki);
                }
                // The unpadded base64url SHA-256 of the exact SPKI bytes must equal the jkt claim,
                // and the comparison goes through FixedTimeEquals.
                string encodedFingerprint = EncodeBase64Url(fingerprint);
                byte[] expectedBytes = Encoding.ASCII.GetBytes(encodedFingerprint);
                byte[] presentedBytes = Encoding.ASCII.GetBytes(payloadMatch.Groups["jkt"].Value);
                if (!RsaSubjectPublicKeyInfo.FixedTimeEquals(expectedBytes, presentedBytes))
                {
                    reason = JoinAdmissionReason.ConfirmationMismatch;
                    return false;
                }

                // The name group succeeds only when the optional name claim was present; its raw
                // value goes to SeatDisplayName, which also sets the disposition.
                Group nameGroup = payloadMatch.Groups["name"];
                string displayNameDisposition = "absent";
                string displayName = nameGroup.Success
                    ? SeatDisplayName.DepuisLeClaim(nameGroup.Value, out displayNameDisposition)
                    : null;
                claims = new JoinTicketClaims(payloadMatch.Groups["mid"].Value,
                    payloadMatch.Groups["sub"].Value, payloadMatch.Groups["jti"].Value,
                    expiresAtUnixSeconds, displayName, displayNameDisposition);
                reason = JoinAdmissionReason.None;
                return true;
            }
            catch (Exception)
            {
                claims = null;
                // Every check above sets its reason just before returning, so after an exception
                // the reason is still internal failure here; it is reported as a format error, for
                // example when StrictUtf8 meets invalid bytes.
                if (reason == JoinAdmissionReason.AdmissionInternalFailure)
                {
                    reason = JoinAdmissionReason.TicketFormatInvalid;
                }
                return false;
            }
        }

        /// <summary>
        /// Checks a proof signature by the client key over BuildProofInput for this match, account
        /// and nonce; any exception, including BuildProofInput rejecting the ids, becomes
        /// ProofInvalid.
        /// </summary>
        public static bool TryVerifyProof(byte[] clientPublicKeySpki, string matchId, string accountId,
            byte[] nonce, byte[] signature, out JoinAdmissionReason reason)
        {
            reason = JoinAdmissionReason.AdmissionInternalFailure;
            try
            {
                if (signature == null || signature.Length != ProofSignatureLength)
                {
                    reason = JoinAdmissionReason.ProofLengthInvalid;
                    return false;
                }
                // The 32 matches JoinAdmissionRegistry.NonceLength; a nonce of another length is
                // reported as a state error rather than as a client error.
                if (nonce == null || nonce.Length != 32)
                {
                    reason = JoinAdmissionReason.AdmissionStateInvalid;
                    return false;
                }

                RSAParameters key;
                if (!RsaSubjectPublicKeyInfo.TryDecodeCanonical(clientPublicKeySpki, out key))
                {
                    reason = JoinAdmissionReason.ClientPublicKeyInvalid;
                    return false;
                }
                byte[] proofInput = BuildProofInput(matchId, accountId, nonce);
                bool valid;
                try
                {
                    valid = VerifyRsa(key, proofInput, signature);
                }
                finally
                {
                    // The rebuilt input is cleared whether or not verification throws.
                    Array.Clear(proofInput, 0, proofInput.Length);
                }
                if (!valid)
                {
                    reason = JoinAdmissionReason.ProofInvalid;
                    return false;
                }
                reason = JoinAdmissionReason.None;
                return true;
            }
            catch (Exception)
            {
                reason = JoinAdmissionReason.ProofInvalid;
                return false;
            }
        }

        /// <summary>
        /// Reads the match and account ids from a ticket payload without verifying the signature or
        /// any other claim; the ticket must still be ASCII, have three segments and match the full
        /// payload layout.
        /// </summary>
        public static bool TryReadProofContext(string compactTicket, out string matchId, out string accountId)
        {
            matchId = null;
            accountId = null;
            try
            {
                if (string.IsNullOrEmpty(compactTicket) ||
                    compactTicket.Length > MaximumTicketAsciiLength || !IsAscii(compactTicket))
                {
                    return false;
                }
                string[] segments = compactTicket.Split('.');
                if (segments.Length != 3)
                {
                    return false;
                }
                byte[] payloadBytes;
                if (!TryDecodeBase64Url(segments[1], out payloadBytes))
                {
                    return false;
                }
                string payload = StrictUtf8.GetString(payloadBytes);
                Match match = PayloadPattern.Match(payload);
                if (!match.Success)
                {
                    return false;
                }
                matchId = match.Groups["mid"].Value;
                accountId = match.Groups["sub"].Value;
                return true;
            }
            catch (Exception)
            {
                matchId = null;
                accountId = null;
                return false;
            }
        }

        /// <summary>
        /// The proof input is four fields in order: domain, match id, account id and nonce, each
        /// with a 2-byte big-endian length prefix. The total is 8 + 27 + 36 + 41 + 32 = 144 bytes.
        /// </summary>
        public static byte[] BuildProofInput(string matchId, string accountId, byte[] nonce)
        {
            // Accepts only ASCII ids and a 32-byte nonce, so each id's byte count equals its
            // character count.
            if (string.IsNullOrEmpty(matchId) || string.IsNullOrEmpty(accountId) ||
                nonce == null || nonce.Length != 32 || !IsAscii(matchId) || !IsAscii(accountId))
            {
                throw new ArgumentException("join-proof-context-invalid");
            }
            byte[] domain = Encoding.ASCII.GetBytes(ProofDomain);
            byte[] match = Encoding.ASCII.GetBytes(matchId);
            byte[] account = Encoding.ASCII.GetBytes(accountId);
            // The ids are 36 and 41 ASCII bytes: "mth_" or "solvedex_" plus 32 characters.
            if (match.Length != 36 || !matchId.StartsWith("mth_", StringComparison.Ordinal) ||
                account.Length != 41 || !accountId.StartsWith("solvedex_", StringComparison.Ordinal))
            {
                throw new ArgumentException("join-proof-context-invalid");
            }

            // The 8 extra bytes are the four 2-byte length prefixes.
            byte[] result = new byte[8 + domain.Length + match.Length + account.Length + nonce.Length];
            int offset = 0;
            AppendLengthPrefixed(result, ref offset, domain);
            AppendLengthPrefixed(result, ref offset, match);
            AppendLengthPrefixed(result, ref offset, account);
            AppendLengthPrefixed(result, ref offset, nonce);
            return result;
        }

        /// <summary>
        /// Standard base64 with the padding removed and '+' and '/' replaced by '-' and '_'.
        /// Example: 32 bytes give 44 characters ending in one '=', which is trimmed to 43.
        /// </summary>
        public static string EncodeBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Accepts only unpadded base64url. The re-encoding comparison at the end rejects
        /// non-canonical text whose last character carries nonzero unused bits, so each byte array
        /// has exactly one accepted encoding.
        /// </summary>
        public static bool TryDecodeBase64Url(string encoded, out byte[] bytes)
        {
            bytes = null;
            if (string.IsNullOrEmpty(encoded) || encoded.IndexOf('=') >= 0)
            {
                return false;
            }
            for (int characterIndex = 0; characterIndex < encoded.Length; characterIndex++)
            {
                char character = encoded[characterIndex];
                bool allowed = (character >= 'A' && character <= 'Z') ||
                    (character >= 'a' && character <= 'z') ||
                    (character >= '0' && character <= '9') || character == '-' || character == '_';
                if (!allowed)
                {
                    return false;
                }
            }
            // A length with remainder 1 cannot come from any byte count; remainders 2 and 3 are
            // padded to a multiple of 4 with two or one '='.
            int remainder = encoded.Length % 4;
            if (remainder == 1)
            {
                return false;
            }
            string base64 = encoded.Replace('-', '+').Replace('_', '/');
            if (remainder != 0)
            {
                base64 = base64.PadRight(base64.Length + (4 - remainder), '=');
            }
            try
            {
                bytes = Convert.FromBase64String(base64);
                return string.Equals(EncodeBase64Url(bytes), encoded, StringComparison.Ordinal);
            }
            catch (FormatException)
            {
                bytes = null;
                return false;
            }
        }

        private static bool VerifyRsa(RSAParameters key, byte[] payload, byte[] signature)
        {
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(key);
                // The key size is checked after import, so a key of any other size fails even when
                // its signature is valid.
                return rsa.KeySize == 2048 && rsa.VerifyData(payload, signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        /// <summary>
        /// Writes a 2-byte big-endian length and then the bytes, so a prefix can hold lengths up to
        /// 65535. Example: the 27-byte domain is written as 0x00 0x1B followed by its text, which
        /// moves offset forward by 29.
        /// </summary>
        private static void AppendLengthPrefixed(byte[] destination, ref int offset, byte[] value)
        {
            destination[offset++] = (byte)(value.Length >> 8);
            destination[offset++] = (byte)value.Length;
            Buffer.BlockCopy(value, 0, destination, offset, value.Length);
            offset += value.Length;
        }

        /// <summary>
        /// True when every UTF-16 code unit is at most 127; an empty string passes.
        /// </summary>
        private static bool IsAscii(string value)
        {
            for (int characterIndex = 0; characterIndex < value.Length; characterIndex++)
            {
                if (value[characterIndex] > 127)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
