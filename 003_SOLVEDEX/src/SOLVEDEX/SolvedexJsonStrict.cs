using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX
{
    /// <summary>
    /// Lecture stricte d'un document JSON : un seul document, sans texte après lui, sans clé en
    /// double, avec des nombres entiers seulement et une profondeur bornée. Tout écart est un
    /// refus nommé, jamais une lecture à moitié.
    /// </summary>
    public static class SolvedexJsonStrict
    {
        public const int ProfondeurMaximum = 64;

        /// <summary>Le document lu en <see cref="SolvedexValeurJson"/> ; faux avec l'erreur sinon.</summary>
        public static bool TryLire(string json, out SolvedexValeurJson valeur, out string erreur)
        {
            valeur = null;
            erreur = string.Empty;
            if (json == null) { erreur = "document-absent"; return false; }
            var lecteur = new Lecteur(json);
            try
            {
                lecteur.SauterLesBlancs();
                valeur = lecteur.LireUneValeur(0);
                lecteur.SauterLesBlancs();
                if (!lecteur.Fini) throw new FormatException("texte-apres-le-document@" + lecteur.Position);
                return true;
            }
            catch (FormatException e)
            {
                valeur = null;
                erreur = e.Message;
                return false;
            }
        }

        /// <summary>Le même document lu en <see cref="SolvedexJsonValue"/>.</summary>
        public static bool TryParse(string json, out SolvedexJsonValue value, out string error)
        {
            value = null;
            SolvedexValeurJson lue;
            if (!TryLire(json, out lue, out error)) return false;
            value = Convertir(lue);
            return true;
        }

        private static SolvedexJsonValue Convertir(SolvedexValeurJson lue)
        {
            switch (lue.Genre)
            {
                case SolvedexGenreJson.Booleen: return new SolvedexJsonValue(SolvedexJsonKind.Boolean) { Boolean = lue.Booleen };
                case SolvedexGenreJson.Entier: return new SolvedexJsonValue(SolvedexJsonKind.Integer) { Integer = lue.Entier };
                case SolvedexGenreJson.Texte: return new SolvedexJsonValue(SolvedexJsonKind.String) { String = lue.Texte };
                case SolvedexGenreJson.Tableau:
                {
                    var tableau = new SolvedexJsonValue(SolvedexJsonKind.Array);
                    for (int i = 0; i < lue.Elements.Count; i++) tableau.Elements.Add(Convertir(lue.Elements[i]));
                    return tableau;
                }
                case SolvedexGenreJson.Objet:
                {
                    var objet = new SolvedexJsonValue(SolvedexJsonKind.Object);
                    for (int i = 0; i < lue.Membres.Count; i++)
                        objet.Members.Add(new KeyValuePair<string, SolvedexJsonValue>(lue.Membres[i].Key, Convertir(lue.Membres[i].Value)));
                    return objet;
                }
                default: return new SolvedexJsonValue(SolvedexJsonKind.Null);
            }
        }

        private sealed class Lecteur
        {
            private readonly string texte;
            private int index;

            public Lecteur(string texte) { this.texte = texte; }

            public bool Fini => index >= texte.Length;
            public int Position => index;

            public void SauterLesBlancs()
            {
                while (index < texte.Length && (texte[index] == ' ' || texte[index] == '\t' || texte[index] == '\n' || texte[index] == '\r')) index++;
            }

            private FormatException Refus(string raison) => new FormatException(raison + "@" + index);

            public SolvedexValeurJson LireUneValeur(int profondeur)
            {
                if (profondeur > ProfondeurMaximum) throw Refus("profondeur-excessive");
                if (Fini) throw Refus("fin-inattendue");
                char c = texte[index];
                switch (c)
                {
                    case '{': return LireUnObjet(profondeur);
                    case '[': return LireUnTableau(profondeur);
                    case '"': return SolvedexValeurJson.DeTexte(LireUneChaine());
                    case 't': Attendre("true"); return SolvedexValeurJson.DeBooleen(true);
                    case 'f': Attendre("false"); return SolvedexValeurJson.DeBooleen(false);
                    case 'n': Attendre("null"); return SolvedexValeurJson.Nul();
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return SolvedexValeurJson.DEntier(LireUnEntier());
                        throw Refus("caractere-inattendu");
                }
            }

            private void Attendre(string mot)
            {
                if (string.CompareOrdinal(texte, index, mot, 0, mot.Length) != 0) throw Refus("mot-inconnu");
                index += mot.Length;
            }

            private SolvedexValeurJson LireUnObjet(int profondeur)
            {
                index++;
                var membres = new List<KeyValuePair<string, SolvedexValeurJson>>();
                var noms = new HashSet<string>(StringComparer.Ordinal);
                SauterLesBlancs();
                if (!Fini && texte[index] == '}') { index++; return SolvedexValeurJson.DObjet(membres); }
                while (true)
                {
                    SauterLesBlancs();
                    if (Fini || texte[index] != '"') throw Refus("cle-attendue");
                    string nom = LireUneChaine();
                    if (!noms.Add(nom)) throw Refus("cle-en-double:" + nom);
                    SauterLesBlancs();
                    if (Fini || texte[index] != ':') throw Refus("deux-points-attendus");
                    index++;
                    SauterLesBlancs();
                    membres.Add(new KeyValuePair<string, SolvedexValeurJson>(nom, LireUneValeur(profondeur + 1)));
                    SauterLesBlancs();
                    if (Fini) throw Refus("objet-non-ferme");
                    if (texte[index] == ',') { index++; continue; }
                    if (texte[index] == '}') { index++; return SolvedexValeurJson.DObjet(membres); }
                    throw Refus("virgule-ou-accolade-attendue");
                }
            }

            private SolvedexValeurJson LireUnTableau(int profondeur)
            {
                index++;
                var elements = new List<SolvedexValeurJson>();
                SauterLesBlancs();
                if (!Fini && texte[index] == ']') { index++; return SolvedexValeurJson.DeTableau(elements); }
                while (true)
                {
                    SauterLesBlancs();
                    elements.Add(LireUneValeur(profondeur + 1));
                    SauterLesBlancs();
                    if (Fini) throw Refus("tableau-non-ferme");
                    if (texte[index] == ',') { index++; continue; }
                    if (texte[index] == ']') { index++; return SolvedexValeurJson.DeTableau(elements); }
                    throw Refus("virgule-ou-crochet-attendu");
                }
            }

            private string LireUneChaine()
            {
                index++;
                var sortie = new StringBuilder();
                while (true)
                {
                    if (Fini) throw Refus("chaine-non-fermee");
                    char c = texte[index++];
                    if (c == '"') return sortie.ToString();
                    if (c < 0x20) throw Refus("controle-dans-une-chaine");
                    if (c != '\\') { sortie.Append(c); continue; }
                    if (Fini) throw Refus("echappement-tronque");
                    char e = texte[index++];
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
                            if (index + 4 > texte.Length || !int.TryParse(texte.Substring(index, 4), NumberStyles.AllowHexSpecifier,
                                    CultureInfo.InvariantCulture, out code))
                                throw Refus("echappement-unicode-invalide");
                            sortie.Append((char)code);
                            index += 4;
                            break;
                        default: throw Refus("echappement-inconnu");
                    }
                }
            }

            private long LireUnEntier()
            {
                int debut = index;
                if (texte[index] == '-') index++;
                if (Fini || texte[index] < '0' || texte[index] > '9') throw Refus("nombre-invalide");
                // Un zéro de tête n'est suivi d'aucun chiffre.
                if (texte[index] == '0' && index + 1 < texte.Length && texte[index + 1] >= '0' && texte[index + 1] <= '9')
                    throw Refus("zero-de-tete");
                while (!Fini && texte[index] >= '0' && texte[index] <= '9') index++;
                if (!Fini && (texte[index] == '.' || texte[index] == 'e' || texte[index] == 'E'))
                    throw Refus("nombre-non-entier");
                long valeur;
                if (!long.TryParse(texte.Substring(debut, index - debut), NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out valeur))
                    throw Refus("entier-hors-bornes");
                return valeur;
            }
        }
    }
}
