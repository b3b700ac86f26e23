using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace SOLVEDEX.Online
{
    // Primitives partagees des clients du service online : adresse du backend, codes de
    // session, identifiants generes et lecture des refus du service.
    public static class SolvedexOnlineServicePrimitives
    {
        public const string BaseUrlEnvironment = "SOLVEDEX_ONLINE_URL";
        public const string ConfigFileName = "online-config.json";

        // Champ de l'adresse dans le fichier de configuration.
        public const string ChampAdresse = "base_url";

        public const string SourceEnvironnement = BaseUrlEnvironment;
        public const string SourcePersistante = "persistent";
        public const string SourceEmbarquee = "streaming-assets";

        // Motif d'une fiche lue qui ne porte pas d'adresse exploitable.
        public const string MotifAdresseAbsente = "base-url-absente";

        public const string PrefixeIdentifiant = "solvedex_";
        public const int LongueurIdentifiant = 14;
        public const int LongueurMotDePasse = 32;
        public const int LongueurMinimaleDuCode = 4;
        public const int LongueurMaximaleDuCode = 12;

        // Delai d'une requete sans delai propre.
        public const int DefaultRequestTimeoutSeconds = 5;

        public const string ChampErreur = "detail";
        public const string ChampCodeDErreur = "reason_code";

        private const string AlphabetIdentifiant = "abcdefghijklmnopqrstuvwxyz0123456789";
        private const string AlphabetMotDePasse =
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Adresse du jeu, lue aux memes sources que le client du service : la variable, le
        /// fichier de la racine de donnees, puis celui des donnees embarquees.
        /// </summary>
        public static bool TryResolveBaseUrlDuJeu(
            out string baseUrl,
            out string failingSource,
            out string readException)
        {
            baseUrl = null;
            failingSource = null;
            readException = null;
            string racine;
            try
            {
                racine = SolvedexRacineDeDonnees.Racine;
            }
            catch (InvalidOperationException)
            {
                // Racine refusee : aucune source locale ne se lit.
                return false;
            }
            var streamingAssets = Application.streamingAssetsPath;
            return TryResolveBaseUrlFromConfigFiles(
                Environment.GetEnvironmentVariable(BaseUrlEnvironment),
                Path.Combine(racine, ConfigFileName),
                string.IsNullOrEmpty(streamingAssets) ? null : Path.Combine(streamingAssets, ConfigFileName),
                SolvedexOnlineConfigFileReader.Read,
                out baseUrl,
                out failingSource,
                out readException);
        }

        /// <summary>
        /// Resout l'adresse selon le profil compile (<see cref="SolvedexPolitiqueDeLAdresse"/>).
        /// La variable prime ; sinon le premier fichier present fait foi. Un echec sans source
        /// signifie qu'aucune configuration n'existe ; une source lue mais refusee est nommee.
        /// </summary>
        public static bool TryResolveBaseUrlFromConfigFiles(
            string environment,
            string editorPath,
            string buildPath,
            Func<string, SolvedexOnlineConfigReadResult> reader,
            out string baseUrl,
            out string failingSource,
            out string readException)
        {
            baseUrl = null;
            failingSource = null;
            readException = null;
            var profil = SolvedexPolitiqueDeLAdresse.Courant;
            string adresse = null;
            string source = null;

            if (SolvedexPolitiqueDeLAdresse.LitLaVariable(profil) && !string.IsNullOrWhiteSpace(environment))
            {
                adresse = environment;
                source = SourceEnvironnement;
            }

            if (source == null)
            {
                if (SolvedexPolitiqueDeLAdresse.LitLeFichierPersistant(profil))
                {
                    if (!TryLireUneFiche(editorPath, SourcePersistante, reader, ref adresse, ref source, out failingSource, out readException))
                    {
                        return false;
                    }
                }
                else
                {
                    SolvedexPolitiqueDeLAdresse.SignalerUnFichierIgnore(editorPath, profil);
                }
            }

            if (source == null && SolvedexPolitiqueDeLAdresse.LitStreamingAssets(profil))
            {
                if (!TryLireUneFiche(buildPath, SourceEmbarquee, reader, ref adresse, ref source, out failingSource, out readException))
                {
                    return false;
                }
            }

            if (source == null)
            {
                // Aucune source : silence nominal.
                return false;
            }

            if (!SolvedexPolitiqueDeLAdresse.TransportAdmis(adresse, profil))
            {
                failingSource = SolvedexPolitiqueDeLAdresse.SourceDuRefus;
                readException = SolvedexPolitiqueDeLAdresse.CauseHttpsExige;
                return false;
            }

            // Les routes commencent par '/' : l'adresse se garde sans separateur final.
            baseUrl = adresse.Trim().TrimEnd('/');
            return true;
        }

        // Faux seulement sur une fiche presente mais illisible ou sans adresse ; une fiche
        // absente laisse la main a la source suivante.
        private static bool TryLireUneFiche(
            string chemin,
            string nomDeSource,
            Func<string, SolvedexOnlineConfigReadResult> reader,
            ref string adresse,
            ref string source,
            out string failingSource,
            out string readException)
        {
            failingSource = null;
            readException = null;
            if (string.IsNullOrEmpty(chemin))
            {
                return true;
            }
            var lecture = reader != null
                ? reader(chemin)
                : SolvedexOnlineConfigReadResult.Failed("ConfigPathOrReaderMissing");
            if (lecture.Status == SolvedexOnlineConfigReadStatus.Absent)
            {
                return true;
            }
            if (lecture.Status == SolvedexOnlineConfigReadStatus.Failed)
            {
                failingSource = nomDeSource;
                readException = lecture.FailureType;
                return false;
            }
            var lue = LireLAdresse(lecture.ConfigJson);
            if (string.IsNullOrWhiteSpace(lue))
            {
                failingSource = nomDeSource;
                readException = MotifAdresseAbsente;
                return false;
            }
            adresse = lue;
            source = nomDeSource;
            return true;
        }

        private static string LireLAdresse(string json)
        {
            return LireUnChamp(json, ChampAdresse, false);
        }

        /// <summary>
        /// Code machine d'un refus du service : <c>detail.reason_code</c>. Null quand le corps
        /// n'en porte pas ; le texte libre n'est jamais rendu.
        /// </summary>
        public static string ReadServiceError(string body)
        {
            var detail = LireUnChamp(body, ChampErreur, true);
            if (string.IsNullOrEmpty(detail) || detail[0] != '{')
            {
                return null;
            }
            var code = LireUnChamp(detail, ChampCodeDErreur, false);
            return string.IsNullOrEmpty(code) ? null : code;
        }

        /// <summary>
        /// Valeur du champ de premier niveau nomme quand il est du genre attendu (structure ou
        /// texte) ; null sinon, ou quand le corps n'est pas un objet.
        /// </summary>
        private static string LireUnChamp(string json, string nom, bool structure)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            var objetValide = false;
            string valeur = null;
            foreach (var champ in SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(json, ref objetValide))
            {
                if (champ.Nom == nom)
                {
                    valeur = (structure ? champ.EstUneStructure : champ.EstUnTexte) ? champ.Valeur : null;
                }
            }
            return objetValide ? valeur : null;
        }

        /// <summary>
        /// Code de session canonique : 4 a 12 lettres ou chiffres, en majuscules, sans blanc
        /// autour.
        /// </summary>
        public static bool TryNormalizeSessionCode(string rawCode, out string code)
        {
            code = null;
            if (string.IsNullOrWhiteSpace(rawCode))
            {
                return false;
            }
            var candidat = rawCode.Trim().ToUpperInvariant();
            if (candidat.Length < LongueurMinimaleDuCode || candidat.Length > LongueurMaximaleDuCode)
            {
                return false;
            }
            foreach (var caractere in candidat)
            {
                if ((caractere < 'A' || caractere > 'Z') && (caractere < '0' || caractere > '9'))
                {
                    return false;
                }
            }
            code = candidat;
            return true;
        }

        /// <summary>Identifiant du compte d'appareil : le prefixe puis 5 minuscules ou chiffres.</summary>
        public static string GenerateAccountIdentifier()
        {
            return PrefixeIdentifiant + Tirer(AlphabetIdentifiant, LongueurIdentifiant - PrefixeIdentifiant.Length);
        }

        public static string GenerateAccountPassword()
        {
            return Tirer(AlphabetMotDePasse, LongueurMotDePasse);
        }

        public static string GenerateMatchIdempotencyKey()
        {
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>Un delai propre positif l'emporte ; sinon le delai par defaut.</summary>
        public static int ResolveRequestTimeoutSeconds(int timeoutOverrideSeconds)
        {
            return timeoutOverrideSeconds > 0 ? timeoutOverrideSeconds : DefaultRequestTimeoutSeconds;
        }

        private static string Tirer(string alphabet, int longueur)
        {
            var caracteres = new char[longueur];
            for (var i = 0; i < longueur; i++)
            {
                caracteres[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            }
            return new string(caracteres);
        }
    }
}
