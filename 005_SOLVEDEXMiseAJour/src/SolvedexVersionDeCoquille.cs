using System;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// L'identifiant d'une version de la coquille : « majeure.mineure.correctif », trois
    /// nombres sans zéro de tête, par exemple 1.4.0. Il entre tel quel dans des noms de
    /// dossiers et de marqueurs.
    /// </summary>
    public static class SolvedexVersionDeCoquille
    {
        /// <summary>Chiffres au plus par nombre : tout nombre tient dans un int.</summary>
        public const int ChiffresAuPlus = 9;

        public static bool EstCanonique(string version)
        {
            return Decouper(version) != null;
        }

        /// <summary>
        /// Ordre des versions, nombre par nombre : négatif si <paramref name="a"/> précède
        /// <paramref name="b"/>, zéro si elles sont égales. Les deux doivent être canoniques.
        /// </summary>
        public static int Comparer(string a, string b)
        {
            int[] gauche = Decouper(a);
            int[] droite = Decouper(b);
            if (gauche == null || droite == null)
            {
                throw new ArgumentException("version-non-canonique");
            }
            for (int i = 0; i < gauche.Length; i++)
            {
                if (gauche[i] != droite[i])
                {
                    return gauche[i] < droite[i] ? -1 : 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Vrai si <paramref name="candidate"/> est strictement plus récente que
        /// <paramref name="reference"/> ; faux dès que l'une n'est pas canonique.
        /// </summary>
        public static bool EstStrictementPlusRecente(string candidate, string reference)
        {
            return EstCanonique(candidate) && EstCanonique(reference) && Comparer(candidate, reference) > 0;
        }

        private static int[] Decouper(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return null;
            }
            string[] parties = version.Split('.');
            if (parties.Length != 3)
            {
                return null;
            }
            int[] nombres = new int[3];
            for (int i = 0; i < 3; i++)
            {
                string partie = parties[i];
                // "01" or "1e3" are not canonical: the same version must always give the same
                // folder name.
                if (partie.Length == 0 || partie.Length > ChiffresAuPlus || (partie.Length > 1 && partie[0] == '0'))
                {
                    return null;
                }
                int nombre = 0;
                foreach (char c in partie)
                {
                    if (c < '0' || c > '9')
                    {
                        return null;
                    }
                    nombre = nombre * 10 + (c - '0');
                }
                nombres[i] = nombre;
            }
            return nombres;
        }
    }
}
