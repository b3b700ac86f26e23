using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Lecture d'un document JSON en valeurs simples : objet → Dictionary&lt;string, object&gt;,
    /// tableau → List&lt;object&gt;, texte → string, nombre → double, true/false → bool, null → null.
    /// </summary>
    public static class UI2Json
    {
        /// <summary>
        /// L'objet de premier niveau du document, ou null quand le document n'en est pas un ou est
        /// mal formé ; le défaut est alors noté dans problems.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string json, List<string> problems)
        {
            if (string.IsNullOrEmpty(json))
            {
                problems?.Add("JSON VIDE");
                return null;
            }
            var lecteur = new Lecteur(json);
            object valeur;
            if (!lecteur.LireValeur(out valeur) || !lecteur.Fin())
            {
                problems?.Add("JSON ILLISIBLE position=" + lecteur.position);
                return null;
            }
            var objet = valeur as Dictionary<string, object>;
            if (objet == null) problems?.Add("JSON SANS OBJET RACINE");
            return objet;
        }

        private sealed class Lecteur
        {
            private readonly string texte;
            public int position;

            public Lecteur(string texte) { this.texte = texte; }

            public bool Fin()
            {
                Blancs();
                return position == texte.Length;
            }

            private void Blancs()
            {
                while (position < texte.Length && char.IsWhiteSpace(texte[position])) position++;
            }

            public bool LireValeur(out object valeur)
            {
                valeur = null;
                Blancs();
                if (position >= texte.Length) return false;
                char c = texte[position];
                if (c == '{') return LireObjet(out valeur);
                if (c == '[') return LireTableau(out valeur);
                if (c == '"')
                {
                    string chaine;
                    bool lue = LireChaine(out chaine);
                    valeur = chaine;
                    return lue;
                }
                if (Mot("true")) { valeur = true; return true; }
                if (Mot("false")) { valeur = false; return true; }
                if (Mot("null")) { valeur = null; return true; }
                return LireNombre(out valeur);
            }

            private bool Mot(string mot)
            {
                if (string.CompareOrdinal(texte, position, mot, 0, mot.Length) != 0) return false;
                position += mot.Length;
                return true;
            }

            private bool LireObjet(out object valeur)
            {
                valeur = null;
                var objet = new Dictionary<string, object>();
                position++;
                Blancs();
                if (position < texte.Length && texte[position] == '}') { position++; valeur = objet; return true; }
                while (true)
                {
                    Blancs();
                    string cle;
                    if (position >= texte.Length || texte[position] != '"' || !LireChaine(out cle)) return false;
                    Blancs();
                    if (position >= texte.Length || texte[position] != ':') return false;
                    position++;
                    object membre;
                    if (!LireValeur(out membre)) return false;
                    objet[cle] = membre;
                    Blancs();
                    if (position >= texte.Length) return false;
                    if (texte[position] == ',') { position++; continue; }
                    if (texte[position] == '}') { position++; valeur = objet; return true; }
                    return false;
                }
            }

            private bool LireTableau(out object valeur)
            {
                valeur = null;
                var liste = new List<object>();
                position++;
                Blancs();
                if (position < texte.Length && texte[position] == ']') { position++; valeur = liste; return true; }
                while (true)
                {
                    object element;
                    if (!LireValeur(out element)) return false;
                    liste.Add(element);
                    Blancs();
                    if (position >= texte.Length) return false;
                    if (texte[position] == ',') { position++; continue; }
                    if (texte[position] == ']') { position++; valeur = liste; return true; }
                    return false;
                }
            }

            private bool LireChaine(out string chaine)
            {
                chaine = null;
                var sortie = new StringBuilder();
                position++;
                while (position < texte.Length)
                {
                    char c = texte[position++];
                    if (c == '"') { chaine = sortie.ToString(); return true; }
                    if (c != '\\') { sortie.Append(c); continue; }
                    if (position >= texte.Length) return false;
                    char e = texte[position++];
                    switch (e)
                    {
                        case '"': sortie.Append('"'); break;
                        case '\\': sortie.Append('\\'); break;
                        case '/': sortie.Append('/'); break;
                        case 'b': sortie.Append('\b'); break;
                        case 'f': sortie.Append('\f'); break;
                        case 'n': sortie.Append('\n'); break;
                        case 'r': sortie.Append('\r'); break;
                        case 't': sortie.Append('\t'); break;
                        case 'u':
                            int code;
                            if (position + 4 > texte.Length
                                || !int.TryParse(texte.Substring(position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                return false;
                            sortie.Append((char)code);
                            position += 4;
                            break;
                        default: return false;
                    }
                }
                return false;
            }

            private bool LireNombre(out object valeur)
            {
                valeur = null;
                int debut = position;
                while (position < texte.Length && "+-0123456789.eE".IndexOf(texte[position]) >= 0) position++;
                double nombre;
                if (position == debut
                    || !double.TryParse(texte.Substring(debut, position - debut), NumberStyles.Float, CultureInfo.InvariantCulture, out nombre))
                    return false;
                valeur = nombre;
                return true;
            }
        }
    }
}
