using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// Les valeurs JSON de FAB/2 : constructeurs, analyseur strict (RFC 8259, clés uniques),
    /// profondeur mesurée sur les octets bruts, égalité et ordre des nombres.
    /// </summary>
    public static class FabJson
    {
        private static readonly FabJsonValeur Nulle = new FabJsonValeur(FabJsonSorte.Nul);
        private static readonly FabJsonValeur Vrai = new FabJsonValeur(FabJsonSorte.Booleen, booleen: true);
        private static readonly FabJsonValeur Faux = new FabJsonValeur(FabJsonSorte.Booleen, booleen: false);

        public static FabJsonValeur Objet() { return new FabJsonValeur(FabJsonSorte.Objet); }
        public static FabJsonValeur Tableau() { return new FabJsonValeur(FabJsonSorte.Tableau); }
        public static FabJsonValeur Nul() { return Nulle; }
        public static FabJsonValeur Booleen(bool b) { return b ? Vrai : Faux; }
        public static FabJsonValeur Entier(long n) { return new FabJsonValeur(FabJsonSorte.Entier, entier: n); }
        public static FabJsonValeur Entier(ulong n) { return new FabJsonValeur(FabJsonSorte.Entier, entier: n); }
        public static FabJsonValeur Entier(BigInteger n) { return new FabJsonValeur(FabJsonSorte.Entier, entier: n); }

        public static FabJsonValeur Chaine(string s)
        {
            if (s == null) throw new ArgumentNullException("s");
            return new FabJsonValeur(FabJsonSorte.Chaine, chaine: s);
        }

        /// <summary>L'entier en double (l'infini s'il dépasse).</summary>
        public static double EntierVersDouble(BigInteger n)
        {
            return (double)n;
        }

        /// <summary>Le document entier (UTF-8) : une valeur, des blancs autour, rien d'autre.</summary>
        public static FabJsonValeur AnalyserDocument(byte[] octets)
        {
            if (octets == null) throw new ArgumentNullException("octets");
            return AnalyserCharge(octets, 0, octets.Length);
        }

        public static FabJsonValeur AnalyserDocument(string texte)
        {
            if (texte == null) throw new ArgumentNullException("texte");
            return new Analyseur(texte).Document();
        }

        /// <summary>Une charge : la tranche [debut, debut + longueur) analysée comme un document.</summary>
        public static FabJsonValeur AnalyserCharge(byte[] octets, int debut, int longueur)
        {
            string texte;
            try { texte = new UTF8Encoding(false, true).GetString(octets, debut, longueur); }
            catch (DecoderFallbackException) { throw new FabJsonErreur("utf8_invalide", null); }
            // A leading byte-order mark is not JSON.
            return new Analyseur(texte).Document();
        }

        /// <summary>
        /// La profondeur d'imbrication maximale, comptée sur les octets sans analyser : chaque
        /// [ ou { hors chaîne ouvre un niveau.
        /// </summary>
        public static int Profondeur(byte[] octets, int debut, int longueur)
        {
            int prof = 0, max = 0;
            bool dansChaine = false, echappe = false;
            for (int i = debut; i < debut + longueur; i++)
            {
                byte b = octets[i];
                if (dansChaine)
                {
                    if (echappe) echappe = false;
                    else if (b == (byte)'\\') echappe = true;
                    else if (b == (byte)'"') dansChaine = false;
                    continue;
                }
                if (b == (byte)'"') dansChaine = true;
                else if (b == (byte)'[' || b == (byte)'{') { prof++; if (prof > max) max = prof; }
                else if (b == (byte)']' || b == (byte)'}') prof--;
            }
            return max;
        }

        /// <summary>L'ordre de deux nombres JSON (entiers exacts, flottants en double).</summary>
        public static int Comparer(FabJsonValeur a, FabJsonValeur b)
        {
            if (a.Sorte == FabJsonSorte.Entier && b.Sorte == FabJsonSorte.Entier) return a.Entier.CompareTo(b.Entier);
            if (!EstUnNombre(a) || !EstUnNombre(b)) throw new InvalidOperationException("json : comparaison hors nombres");
            return a.Double.CompareTo(b.Double);
        }

        /// <summary>L'égalité de valeur : les nombres par leur valeur, le reste par structure.</summary>
        public static bool Egal(FabJsonValeur a, FabJsonValeur b)
        {
            if (EstUnNombre(a) && EstUnNombre(b)) return Comparer(a, b) == 0;
            if (a.Sorte != b.Sorte) return false;
            switch (a.Sorte)
            {
                case FabJsonSorte.Nul: return true;
                case FabJsonSorte.Booleen: return a.Vrai == b.Vrai;
                case FabJsonSorte.Chaine: return string.Equals(a.Chaine, b.Chaine, StringComparison.Ordinal);
                case FabJsonSorte.Tableau:
                    if (a.Count != b.Count) return false;
                    for (int i = 0; i < a.Count; i++) if (!Egal(a[i], b[i])) return false;
                    return true;
                default:
                    if (a.Count != b.Count) return false;
                    foreach (var paire in a.Paires)
                    {
                        FabJsonValeur autre;
                        if (!b.Essayer(paire.Key, out autre) || !Egal(paire.Value, autre)) return false;
                    }
                    return true;
            }
        }

        private static bool EstUnNombre(FabJsonValeur v)
        {
            return v.Sorte == FabJsonSorte.Entier || v.Sorte == FabJsonSorte.Flottant;
        }

        private sealed class Analyseur
        {
            private readonly string t;
            private int p;

            public Analyseur(string texte) { t = texte; }

            public FabJsonValeur Document()
            {
                Blancs();
                var v = Valeur();
                Blancs();
                if (p != t.Length) throw Refus("contenu_apres_la_valeur");
                return v;
            }

            private FabJsonErreur Refus(string garde)
            {
                return new FabJsonErreur(garde, "position " + p.ToString(CultureInfo.InvariantCulture));
            }

            private void Blancs()
            {
                while (p < t.Length && (t[p] == ' ' || t[p] == '\t' || t[p] == '\n' || t[p] == '\r')) p++;
            }

            private FabJsonValeur Valeur()
            {
                if (p >= t.Length) throw Refus("fin_inattendue");
                char c = t[p];
                switch (c)
                {
                    case '{': return Objet();
                    case '[': return Tableau();
                    case '"': return FabJson.Chaine(Chaine());
                    case 't': Mot("true"); return Booleen(true);
                    case 'f': Mot("false"); return Booleen(false);
                    case 'n': Mot("null"); return Nul();
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Nombre();
                        throw Refus("caractere_inattendu");
                }
            }

            private void Mot(string mot)
            {
                if (string.CompareOrdinal(t, p, mot, 0, mot.Length) != 0) throw Refus("litteral_invalide");
                p += mot.Length;
            }

            private FabJsonValeur Objet()
            {
                var o = FabJson.Objet();
                p++;
                Blancs();
                if (p < t.Length && t[p] == '}') { p++; return o; }
                while (true)
                {
                    Blancs();
                    if (p >= t.Length || t[p] != '"') throw Refus("cle_attendue");
                    string cle = Chaine();
                    Blancs();
                    if (p >= t.Length || t[p] != ':') throw Refus("deux_points_attendus");
                    p++;
                    Blancs();
                    var v = Valeur();
                    if (!o.PoserSiNouvelle(cle, v)) throw new FabJsonErreur("cle_en_double", cle);
                    Blancs();
                    if (p >= t.Length) throw Refus("fin_inattendue");
                    if (t[p] == ',') { p++; continue; }
                    if (t[p] == '}') { p++; return o; }
                    throw Refus("virgule_ou_accolade_attendue");
                }
            }

            private FabJsonValeur Tableau()
            {
                var a = FabJson.Tableau();
                p++;
                Blancs();
                if (p < t.Length && t[p] == ']') { p++; return a; }
                while (true)
                {
                    Blancs();
                    a.Ajouter(Valeur());
                    Blancs();
                    if (p >= t.Length) throw Refus("fin_inattendue");
                    if (t[p] == ',') { p++; continue; }
                    if (t[p] == ']') { p++; return a; }
                    throw Refus("virgule_ou_crochet_attendu");
                }
            }

            private string Chaine()
            {
                var sb = new StringBuilder();
                p++;
                while (true)
                {
                    if (p >= t.Length) throw Refus("chaine_non_terminee");
                    char c = t[p++];
                    if (c == '"') return sb.ToString();
                    if (c < ' ') throw Refus("caractere_de_controle");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (p >= t.Length) throw Refus("chaine_non_terminee");
                    char e = t[p++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                        {
                            int code;
                            if (p + 4 > t.Length || !int.TryParse(t.Substring(p, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Refus("echappement_invalide");
                            p += 4;
                            sb.Append((char)code);
                            break;
                        }
                        default: throw Refus("echappement_invalide");
                    }
                }
            }

            private FabJsonValeur Nombre()
            {
                int debut = p;
                if (t[p] == '-') p++;
                if (p >= t.Length) throw Refus("nombre_invalide");
                if (t[p] == '0') p++;
                else if (t[p] >= '1' && t[p] <= '9') { while (p < t.Length && t[p] >= '0' && t[p] <= '9') p++; }
                else throw Refus("nombre_invalide");
                bool flottant = false;
                if (p < t.Length && t[p] == '.')
                {
                    flottant = true;
                    p++;
                    int chiffres = p;
                    while (p < t.Length && t[p] >= '0' && t[p] <= '9') p++;
                    if (p == chiffres) throw Refus("nombre_invalide");
                }
                if (p < t.Length && (t[p] == 'e' || t[p] == 'E'))
                {
                    flottant = true;
                    p++;
                    if (p < t.Length && (t[p] == '+' || t[p] == '-')) p++;
                    int chiffres = p;
                    while (p < t.Length && t[p] >= '0' && t[p] <= '9') p++;
                    if (p == chiffres) throw Refus("nombre_invalide");
                }
                string texte = t.Substring(debut, p - debut);
                if (!flottant) return Entier(BigInteger.Parse(texte, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture));
                return new FabJsonValeur(FabJsonSorte.Flottant, flottant: double.Parse(texte, NumberStyles.Float, CultureInfo.InvariantCulture));
            }
        }
    }
}
