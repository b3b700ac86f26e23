using System;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>Lecture d'un fichier sous un plafond d'octets.</summary>
    public static class SolvedexFichierBorne
    {
        /// <summary>
        /// Les octets du fichier ; <c>null</c> s'il est absent, illisible ou plus long que
        /// <paramref name="plafond"/>.
        /// </summary>
        public static byte[] Lire(string chemin, long plafond)
        {
            if (string.IsNullOrEmpty(chemin) || plafond < 0 || plafond > int.MaxValue - 1)
            {
                return null;
            }
            try
            {
                using (FileStream flux = new FileStream(chemin, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (flux.Length > plafond)
                    {
                        return null;
                    }
                    // Reading goes on past the length seen above, so a file that grew since is
                    // still refused rather than cut at the cap.
                    MemoryStream octets = new MemoryStream((int)flux.Length);
                    byte[] tampon = new byte[65536];
                    int n;
                    while ((n = flux.Read(tampon, 0, tampon.Length)) > 0)
                    {
                        octets.Write(tampon, 0, n);
                        if (octets.Length > plafond)
                        {
                            return null;
                        }
                    }
                    return octets.ToArray();
                }
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is ArgumentException || e is NotSupportedException)
            {
                return null;
            }
        }
    }
}
