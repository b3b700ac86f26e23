using System;
using System.IO;
using System.Security.Cryptography;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Preuve de contenu : un fichier correspond à son entrée du manifeste quand sa taille et
    /// son SHA-256 sont ceux annoncés.
    /// </summary>
    public static class SolvedexComparaisonDeFichier
    {
        /// <summary>
        /// Vrai si le fichier existe, a la taille annoncée et le SHA-256 annoncé ; faux s'il
        /// ne se lit pas.
        /// </summary>
        public static bool Correspond(string chemin, SolvedexFichierDeCoquille attendu)
        {
            if (string.IsNullOrEmpty(chemin) || attendu == null)
            {
                return false;
            }
            try
            {
                using (FileStream flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    // The size is compared first, so a file of the wrong length is never hashed.
                    if (flux.Length != attendu.Taille)
                    {
                        return false;
                    }
                    long octets = 0;
                    byte[] tampon = new byte[65536];
                    int lu;
                    using (SHA256 sha = SHA256.Create())
                    {
                        while ((lu = flux.Read(tampon, 0, tampon.Length)) > 0)
                        {
                            sha.TransformBlock(tampon, 0, lu, null, 0);
                            octets += lu;
                        }
                        sha.TransformFinalBlock(tampon, 0, 0);
                        return MemeContenu(octets, SolvedexEmpreinte.Hex(sha.Hash), attendu);
                    }
                }
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is ArgumentException || e is NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Vrai si les octets comptés et l'empreinte mesurée sont ceux de l'entrée.
        /// </summary>
        public static bool MemeContenu(long octets, string empreinte, SolvedexFichierDeCoquille attendu)
        {
            return attendu != null
                   && octets == attendu.Taille
                   && !string.IsNullOrEmpty(empreinte)
                   && string.Equals(empreinte, attendu.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
