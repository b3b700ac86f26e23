using System;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Lecture du manifeste de la coquille : ce que ses chemins ont le droit de désigner.
    /// </summary>
    public static class SolvedexLecteurDeManifesteDeCoquille
    {
        public const string DossierDesExecutablesMac = "Contents/MacOS/";

        /// <summary>
        /// Vrai pour l'exécutable d'un bundle macOS : <c>Contents/MacOS/&lt;nom&gt;</c>, un seul
        /// nom, sans séparateur, ni « . » ni « .. », ni caractère de contrôle, 255 octets au
        /// plus.
        /// </summary>
        public static bool EstUnExecutableDeBundleMac(string relatif)
        {
            if (string.IsNullOrEmpty(relatif) || !relatif.StartsWith(DossierDesExecutablesMac, StringComparison.Ordinal))
            {
                return false;
            }
            string nom = relatif.Substring(DossierDesExecutablesMac.Length);
            if (nom.Length == 0 || nom == "." || nom == ".." ||
                System.Text.Encoding.UTF8.GetByteCount(nom) > 255)
            {
                return false;
            }
            foreach (char c in nom)
            {
                if (c == '/' || c == '\\' || c == ':' || char.IsControl(c))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
