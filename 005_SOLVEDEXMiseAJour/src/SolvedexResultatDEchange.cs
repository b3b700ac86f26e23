using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// L'issue d'un échange de coquille, déposée dans resultat.json pour le démarrage suivant :
    /// l'issue, la version visée, celle qu'elle remplaçait, le motif et l'instant.
    /// </summary>
    public sealed class SolvedexResultatDEchange
    {
        public const string Format = "solvedex-resultat-d-echange-v1";

        /// <summary>Les issues qu'un échange peut avoir.</summary>
        public static readonly string[] Issues = { "installee", "non-installee", "restauree", "restauration-incomplete" };

        /// <summary>Longueur au plus d'un code (issue ou motif).</summary>
        public const int LongueurDUnCode = 64;

        public SolvedexResultatDEchange(string issue, string shellId, string ancienShellId, string motifDeLIssue, DateTime instant)
        {
            Issue = issue;
            ShellId = shellId;
            AncienShellId = ancienShellId;
            MotifDeLIssue = motifDeLIssue ?? string.Empty;
            Instant = instant.ToUniversalTime();
        }

        public string Issue { get; private set; }
        public string ShellId { get; private set; }
        public string AncienShellId { get; private set; }
        /// <summary>Le motif ; vide quand l'issue n'en porte pas.</summary>
        public string MotifDeLIssue { get; private set; }
        public DateTime Instant { get; private set; }

        /// <summary>
        /// Le document en UTF-8. Lève <see cref="InvalidOperationException"/> si une version
        /// n'est pas canonique, l'issue inconnue ou le motif hors forme : rien d'inexact n'est
        /// écrit.
        /// </summary>
        public byte[] EnOctets()
        {
            if (!EstCoherent(Issue, ShellId, AncienShellId, MotifDeLIssue))
            {
                throw new InvalidOperationException("resultat-non-canonique");
            }
            StringBuilder texte = new StringBuilder();
            using (JsonTextWriter ecrivain = new JsonTextWriter(new StringWriter(texte, CultureInfo.InvariantCulture)))
            {
                ecrivain.WriteStartObject();
                ecrivain.WritePropertyName("format");
                ecrivain.WriteValue(Format);
                ecrivain.WritePropertyName("issue");
                ecrivain.WriteValue(Issue);
                ecrivain.WritePropertyName("shell_id");
                ecrivain.WriteValue(ShellId);
                ecrivain.WritePropertyName("ancien_shell_id");
                ecrivain.WriteValue(AncienShellId);
                ecrivain.WritePropertyName("motif");
                ecrivain.WriteValue(MotifDeLIssue);
                ecrivain.WritePropertyName("instant");
                ecrivain.WriteValue(Instant.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                ecrivain.WriteEndObject();
            }
            return new UTF8Encoding(false).GetBytes(texte.Append('\n').ToString());
        }

        /// <summary>
        /// Relit un document écrit par <see cref="EnOctets"/> ; faux s'il est tronqué, d'un
        /// autre format, ou si un champ manque ou sort de sa forme.
        /// </summary>
        public static bool TryLire(byte[] octets, out SolvedexResultatDEchange resultat)
        {
            resultat = null;
            if (octets == null)
            {
                return false;
            }
            JObject document;
            try
            {
                string texte = new UTF8Encoding(false, true).GetString(octets);
                using (JsonTextReader lecteur = new JsonTextReader(new StringReader(texte)))
                {
                    lecteur.DateParseHandling = DateParseHandling.None;
                    document = JObject.Load(lecteur, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    });
                    // Nothing but blanks may follow the object.
                    if (lecteur.Read())
                    {
                        return false;
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException || e is JsonException)
            {
                return false;
            }
            string format = Chaine(document, "format");
            string issue = Chaine(document, "issue");
            string shellId = Chaine(document, "shell_id");
            string ancien = Chaine(document, "ancien_shell_id");
            string motif = Chaine(document, "motif");
            string instant = Chaine(document, "instant");
            DateTime quand;
            if (!string.Equals(format, Format, StringComparison.Ordinal) || motif == null
                || !EstCoherent(issue, shellId, ancien, motif)
                || !DateTime.TryParseExact(instant, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                                           DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out quand))
            {
                return false;
            }
            resultat = new SolvedexResultatDEchange(issue, shellId, ancien, motif, DateTime.SpecifyKind(quand, DateTimeKind.Utc));
            return true;
        }

        /// <summary>
        /// Un code des journaux : minuscules, chiffres et traits d'union, sans trait d'union
        /// aux bords ni doublé, <see cref="LongueurDUnCode"/> caractères au plus. Vide
        /// (ou null) seulement si <paramref name="videPermis"/>.
        /// </summary>
        public static bool EstUnCode(string code, bool videPermis)
        {
            if (string.IsNullOrEmpty(code))
            {
                return videPermis;
            }
            if (code.Length > LongueurDUnCode || code[0] == '-' || code[code.Length - 1] == '-')
            {
                return false;
            }
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                bool permis = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (c == '-' && code[i - 1] != '-');
                if (!permis)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool EstCoherent(string issue, string shellId, string ancien, string motif)
        {
            return Array.IndexOf(Issues, issue) >= 0
                   && SolvedexVersionDeCoquille.EstCanonique(shellId)
                   && SolvedexVersionDeCoquille.EstCanonique(ancien)
                   && EstUnCode(motif, true);
        }

        private static string Chaine(JObject document, string nom)
        {
            JToken valeur;
            return document.TryGetValue(nom, StringComparison.Ordinal, out valeur) && valeur.Type == JTokenType.String
                ? (string)valeur
                : null;
        }
    }
}
