using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>
    /// CJ1, le JSON canonique des témoins : clés triées (ordinal), aucun blanc, ASCII seul
    /// (le reste en \uXXXX), entiers seulement. Le sceau est le SHA-256 hexadécimal de ces octets.
    /// </summary>
    public static class FabCj1
    {
        public static byte[] Octets(FabJsonValeur valeur)
        {
            var sb = new StringBuilder();
            Ecrire(sb, valeur);
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        public static string Sceau(FabJsonValeur valeur)
        {
            return Sha256Hex(Octets(valeur));
        }

        public static string Sha256Hex(byte[] octets)
        {
            return Sha256Hex(octets, 0, octets.Length);
        }

        public static string Sha256Hex(byte[] octets, int debut, int longueur)
        {
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(octets, debut, longueur), 0, 32);
            }
        }

        public static string Hex(byte[] octets, int debut, int longueur)
        {
            var sb = new StringBuilder(longueur * 2);
            for (int i = debut; i < debut + longueur; i++) sb.Append(octets[i].ToString("x2"));
            return sb.ToString();
        }

        private static void Ecrire(StringBuilder sb, FabJsonValeur v)
        {
            if (v == null) throw new InvalidOperationException("cj1 : valeur nulle");
            switch (v.Sorte)
            {
                case FabJsonSorte.Nul: sb.Append("null"); break;
                case FabJsonSorte.Booleen: sb.Append(v.Vrai ? "true" : "false"); break;
                case FabJsonSorte.Entier: sb.Append(v.Entier.ToString(CultureInfo.InvariantCulture)); break;
                // Floats travel as their f32 bits (FabBits.F32); a float number has no canonical form.
                case FabJsonSorte.Flottant: throw new InvalidOperationException("cj1 : nombre flottant");
                case FabJsonSorte.Chaine: Chaine(sb, v.Chaine); break;
                case FabJsonSorte.Tableau:
                {
                    sb.Append('[');
                    for (int i = 0; i < v.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Ecrire(sb, v[i]);
                    }
                    sb.Append(']');
                    break;
                }
                case FabJsonSorte.Objet:
                {
                    var cles = new List<string>();
                    foreach (var paire in v.Paires) cles.Add(paire.Key);
                    cles.Sort(StringComparer.Ordinal);
                    sb.Append('{');
                    for (int i = 0; i < cles.Count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Chaine(sb, cles[i]);
                        sb.Append(':');
                        Ecrire(sb, v[cles[i]]);
                    }
                    sb.Append('}');
                    break;
                }
            }
        }

        internal static void Chaine(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ' || c > '~') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
