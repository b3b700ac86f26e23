using System;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// Un corps de partie signé (résultat, résumé réseau), prêt à poster : l'id de partie, la
    /// signature et le corps JSON en UTF-8.
    /// </summary>
    public sealed class AttestedMatchEnvelope
    {
        private readonly byte[] bodyUtf8;

        public AttestedMatchEnvelope(string matchId, string signature, byte[] bodyUtf8)
        {
            MatchId = matchId;
            Signature = signature;
            this.bodyUtf8 = bodyUtf8 ?? throw new ArgumentNullException("bodyUtf8");
        }

        public string MatchId { get; }
        public string Signature { get; }

        public byte[] CopyHttpBodyUtf8()
        {
            return (byte[])bodyUtf8.Clone();
        }

        /// <summary>Les huit premiers chiffres hexadécimaux du SHA-256 de l'id, pour les journaux.</summary>
        public static string HashMatchId(string matchId)
        {
            if (string.IsNullOrEmpty(matchId))
                return "(aucun)";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(matchId));
                var builder = new StringBuilder(8);
                for (int i = 0; i < 4; i++)
                    builder.Append(digest[i].ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
