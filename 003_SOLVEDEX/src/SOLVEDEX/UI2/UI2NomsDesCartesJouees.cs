using System;
using System.Text;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Traduit une liste d'ids de cartes jouees en noms du catalogue. Les deux premieres
    /// cartes trouvees sont rendues en toutes lettres, les autres sont comptees. Les ids
    /// sans carte du catalogue s'oublient.
    /// </summary>
    public static class UI2NomsDesCartesJouees
    {
        /// <summary>
        /// Lit le texte sans le rendre. Renvoie true quand le texte n'est pas une liste d'ids,
        /// ou quand au moins un nom a ete trouve.
        /// </summary>
        public static bool Traduire(string mapName, string langue, out string premier, out string second, out int reste)
        {
            premier = string.Empty;
            second = string.Empty;
            reste = 0;
            // Empty or blank text gives no names and false.
            if (string.IsNullOrWhiteSpace(mapName))
            {
                return false;
            }
            if (!EstUneListeDIds(mapName))
            {
                // Pas une liste d'ids : le libelle est repris tel quel.
                premier = mapName;
                return true;
            }

            bool francais = UI2Strings.IsFrenchLanguageCode(langue);
            int trouves = 0;
            int debut = 0;
            // The loop runs one past the end so the last id, with no trailing comma, is still
            // read.
            for (int i = 0; i <= mapName.Length; i++)
            {
                if (i < mapName.Length && mapName[i] != ',')
                {
                    continue;
                }
                int id;
                // Pieces that are empty or do not parse as an int are skipped, as are ids with no
                // catalogue name; repeated ids are counted each time.
                string nom = int.TryParse(mapName.Substring(debut, i - debut).Trim(), out id)
                    ? NomDe(id, francais)
                    : null;
                debut = i + 1;
                if (string.IsNullOrEmpty(nom))
                {
                    continue;
                }
                if (trouves == 0)
                {
                    premier = nom;
                }
                else if (trouves == 1)
                {
                    second = nom;
                }
                else
                {
                    reste++;
                }
                trouves++;
            }
            // Returns false for an id list where no id matched the catalogue, even though the outs
            // are set.
            return trouves > 0;
        }

        /// <summary>
        /// Les cartes trouvees, en phrase, separees par une virgule.
        /// </summary>
        public static string Toutes(string mapName, string langue)
        {
            if (string.IsNullOrWhiteSpace(mapName))
            {
                return string.Empty;
            }
            if (!EstUneListeDIds(mapName))
            {
                // Ordinary text is still passed through sentence casing here, unlike in Traduire.
                return UI2CasseDePhrase.EnPhrase(mapName);
            }

            bool francais = UI2Strings.IsFrenchLanguageCode(langue);
            StringBuilder sb = new StringBuilder(64);
            int debut = 0;
            for (int i = 0; i <= mapName.Length; i++)
            {
                if (i < mapName.Length && mapName[i] != ',')
                {
                    continue;
                }
                int id;
                string nom = int.TryParse(mapName.Substring(debut, i - debut).Trim(), out id)
                    ? NomDe(id, francais)
                    : null;
                debut = i + 1;
                if (string.IsNullOrEmpty(nom))
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(UI2CasseDePhrase.EnPhrase(nom));
            }
            return sb.ToString();
        }

        // Des chiffres, des virgules, de l'espace : une liste d'ids.
        // Tout autre caractere : c'est du texte.
        private static bool EstUneListeDIds(string texte)
        {
            bool aUnChiffre = false;
            for (int i = 0; i < texte.Length; i++)
            {
                char c = texte[i];
                if (c >= '0' && c <= '9')
                {
                    aUnChiffre = true;
                    continue;
                }
                if (c != ',' && c != ' ')
                {
                    return false;
                }
            }
            // Commas and spaces alone do not make a list; at least one digit is needed. A minus
            // sign makes it text.
            return aUnChiffre;
        }

        // Le nom de la carte dans le catalogue, dans la langue demandee.
        private static string NomDe(int id, bool francais)
        {
            Net.Skeleton.CarteDuCatalogue carte = OnlineRandomMapCatalog.FindCarteById(id);
            if (carte == null)
            {
                return null;
            }
            string nom = francais ? carte.NomFrancais : carte.NomAnglais;
            if (!string.IsNullOrEmpty(nom))
            {
                return nom;
            }
            // Repli sur l'autre langue.
            return francais ? carte.NomAnglais : carte.NomFrancais;
        }
    }
}
