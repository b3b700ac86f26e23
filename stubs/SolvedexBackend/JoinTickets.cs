// Stand-in for the game's backend: its join-ticket key (RSA-2048) and the attestation secret, both made at start and handed to the servers it starts; RS256 join tickets bound to the client's key.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvedexBackend
{
    public sealed partial class Backend
    {
        public const string JoinKeyId = "standin-1";
        /// <summary>A ticket lives 120 s; the server admits it up to 150 s ahead.</summary>
        public const int JoinTicketSeconds = 120;
        public const int ProtocolVersion = 35;
        private static readonly Regex SimpleName = new Regex("^[A-Za-z0-9 _.-]{1,32}$", RegexOptions.CultureInvariant);

        /// <summary>Signs the join tickets; its public half goes to every server as SOLVEDEX_JOIN_PUBKEYS.</summary>
        public readonly RSA JoinKey = RSA.Create(2048);
        /// <summary>SOLVEDEX_MATCH_ATTESTATION_SECRET of every server: its posts back are checked with it.</summary>
        public readonly string AttestationSecret = Hex(64);

        /// <summary>The value of SOLVEDEX_JOIN_PUBKEYS: "kid:base64(SPKI)".</summary>
        public string JoinPublicKeys => JoinKeyId + ":" + Convert.ToBase64String(JoinKey.ExportSubjectPublicKeyInfo());

        /// <summary>The subject of the account's join tickets ("solvedex_" + 32 hex), made once.</summary>
        public static string TicketSubject(Account account) => account.TicketSubject ??= "solvedex_" + Hex(32);

        /// <summary>The client's join_pubkey: canonical base64 of an RSA SubjectPublicKeyInfo.</summary>
        public static byte[] ReadJoinPubkey(string encoded)
        {
            if (string.IsNullOrEmpty(encoded) || encoded.Length > 1024) return null;
            try
            {
                byte[] spki = Convert.FromBase64String(encoded);
                if (Convert.ToBase64String(spki) != encoded) return null;
                using RSA rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(spki, out int read);
                return read == spki.Length && rsa.KeySize == 2048 ? spki : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A compact JWS: {"alg":"RS256","kid","typ":"SOLVEDEX-JOIN"} over
        /// {"v":1,"aud":"solvedex-game-join","mid","sub","exp","jti","cnf":{"jkt"}[,"name"]}, in that exact form.
        /// </summary>
        public string MintJoinTicket(string matchId, string subject, byte[] clientSpki, string name, DateTime now)
        {
            long exp = new DateTimeOffset(now).ToUnixTimeSeconds() + JoinTicketSeconds;
            string header = "{\"alg\":\"RS256\",\"kid\":\"" + JoinKeyId + "\",\"typ\":\"SOLVEDEX-JOIN\"}";
            string payload = "{\"v\":1,\"aud\":\"solvedex-game-join\",\"mid\":\"" + matchId + "\",\"sub\":\"" + subject
                + "\",\"exp\":" + exp + ",\"jti\":\"" + Base64Url(RandomNumberGenerator.GetBytes(16))
                + "\",\"cnf\":{\"jkt\":\"" + Base64Url(SHA256.HashData(clientSpki)) + "\"}"
                + (name != null && SimpleName.IsMatch(name) ? ",\"name\":\"" + name + "\"" : "") + "}";
            string input = Base64Url(Encoding.UTF8.GetBytes(header)) + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
            byte[] signature = JoinKey.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return input + "." + Base64Url(signature);
        }

        public static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>HMAC-SHA256 of the bytes with the attestation secret, lowercase hex.</summary>
        public string Attest(byte[] bytes)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AttestationSecret));
            return Convert.ToHexString(hmac.ComputeHash(bytes)).ToLowerInvariant();
        }

        public bool AttestationMatches(byte[] bytes, string signature) =>
            signature != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Attest(bytes)), Encoding.ASCII.GetBytes(signature));
    }
}
