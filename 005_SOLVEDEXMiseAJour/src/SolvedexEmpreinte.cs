using System.Text;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>Écriture hexadécimale des empreintes.</summary>
    public static class SolvedexEmpreinte
    {
        /// <summary>Les octets en hexadécimal, deux chiffres minuscules par octet.</summary>
        public static string Hex(byte[] octets)
        {
            if (octets == null)
            {
                return null;
            }
            StringBuilder sortie = new StringBuilder(octets.Length * 2);
            foreach (byte octet in octets)
            {
                sortie.Append("0123456789abcdef"[octet >> 4]).Append("0123456789abcdef"[octet & 15]);
            }
            return sortie.ToString();
        }
    }
}
