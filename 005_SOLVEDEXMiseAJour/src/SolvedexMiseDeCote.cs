using System;
using System.Globalization;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Met un fichier de côté au lieu de le supprimer : il est renommé dans son dossier, sous un
    /// préfixe et l'instant UTC, et reste lisible pour un diagnostic.
    /// </summary>
    public static class SolvedexMiseDeCote
    {
        /// <summary>
        /// Renomme <paramref name="relatif"/> (sous <paramref name="racine"/>) en
        /// <c>&lt;prefixe&gt;-&lt;aaaammjjThhmmssZ&gt;&lt;extension&gt;</c> dans le même dossier.
        /// Rend le chemin mis de côté, ou null (absent, point d'analyse, nom pris, refus du système).
        /// </summary>
        public static string Renommer(string racine, string relatif, string prefixe, string extension)
        {
            string source = SolvedexCheminDeCoquille.Joindre(racine, relatif);
            if (source == null || !File.Exists(source) || !SolvedexCheminDeCoquille.SansPointDAnalyse(racine, relatif))
            {
                return null;
            }
            int barre = relatif.LastIndexOf('/');
            string dossier = barre < 0 ? string.Empty : relatif.Substring(0, barre + 1);
            string nom = prefixe + "-" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + extension;
            string cible = SolvedexCheminDeCoquille.Joindre(racine, dossier + nom);
            if (cible == null || File.Exists(cible))
            {
                return null;
            }
            try
            {
                File.Move(source, cible);
                return cible;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
