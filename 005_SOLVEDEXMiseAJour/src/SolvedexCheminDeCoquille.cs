using System;
using System.IO;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Les chemins de la coquille : un chemin relatif du manifeste (barres obliques) joint à
    /// une racine sans jamais en sortir, sous un plafond de longueur.
    /// </summary>
    public static class SolvedexCheminDeCoquille
    {
        /// <summary>Longueur au plus d'un chemin complet sous Windows (MAX_PATH sans le zéro final).</summary>
        public const int PlafondParDefaut = 259;

        public static string Joindre(string racine, string relatif)
        {
            return Joindre(racine, relatif, PlafondParDefaut);
        }

        /// <summary>
        /// Le chemin complet ; <c>null</c> si le relatif sort de la racine (absolu, segment
        /// vide, « . » ou « .. », lecteur, barre inverse) ou si le tout dépasse le plafond.
        /// </summary>
        public static string Joindre(string racine, string relatif, int plafond)
        {
            string[] segments = Segments(relatif);
            if (string.IsNullOrEmpty(racine) || segments == null)
            {
                return null;
            }
            string complet = Path.Combine(Racine(racine), string.Join(Path.DirectorySeparatorChar.ToString(), segments));
            return complet.Length > plafond ? null : complet;
        }

        /// <summary>
        /// Vrai si aucun élément du relatif, sous la racine, n'est un point d'analyse (lien
        /// symbolique, jonction). La marche s'arrête au premier élément absent : rien au-delà
        /// n'existe.
        /// </summary>
        public static bool SansPointDAnalyse(string racine, string relatif)
        {
            string[] segments = Segments(relatif);
            if (string.IsNullOrEmpty(racine) || segments == null)
            {
                return false;
            }
            string courant = Racine(racine);
            try
            {
                foreach (string segment in segments)
                {
                    courant = Path.Combine(courant, segment);
                    FileAttributes attributs;
                    try
                    {
                        attributs = File.GetAttributes(courant);
                    }
                    catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
                    {
                        return true;
                    }
                    if ((attributs & FileAttributes.ReparsePoint) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
                when (e is IOException || e is UnauthorizedAccessException ||
                      e is ArgumentException || e is NotSupportedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Le dossier en chemin absolu, sans séparateur final (sauf pour une racine de volume) ;
        /// <c>null</c> s'il est vide.
        /// </summary>
        public static string RacineNormalisee(string dossier)
        {
            if (string.IsNullOrEmpty(dossier))
            {
                return null;
            }
            return Racine(Path.GetFullPath(dossier));
        }

        private static string Racine(string racine)
        {
            string sans = racine.TrimEnd('/', '\\');
            // "/" or "C:\" keep their separator: trimmed, they would no longer name the root.
            return sans.Length == 0 || sans.EndsWith(":", StringComparison.Ordinal) ? racine : sans;
        }

        /// <summary>Les segments d'un relatif sûr ; <c>null</c> s'il ne l'est pas.</summary>
        private static string[] Segments(string relatif)
        {
            if (string.IsNullOrEmpty(relatif) || relatif.IndexOf('\\') >= 0 || relatif.IndexOf(':') >= 0 ||
                relatif.IndexOf('\0') >= 0)
            {
                return null;
            }
            string[] segments = relatif.Split('/');
            foreach (string segment in segments)
            {
                if (segment.Length == 0 || segment == "." || segment == "..")
                {
                    return null;
                }
            }
            return segments;
        }
    }
}
