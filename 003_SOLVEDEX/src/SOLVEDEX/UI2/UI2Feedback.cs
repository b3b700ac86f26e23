using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Envoi du retour d'un joueur depuis le jeu actif, sans le quitter :
    /// bornes du contrat, ligne de contexte (version, écran, plateforme),
    /// clé d'idempotence et dépôt auprès du service.
    /// </summary>
    public static class UI2Feedback
    {
        /// <summary>
        /// Tag written into the warning log lines, so feedback entries can be filtered out of the
        /// rest of the UI log.
        /// </summary>
        public const string GesteTag = "UI2_FEEDBACK";

        /// <summary>Capacité du catalogue qui ouvre le dépôt.</summary>
        public const string Capabilite = "feedback_submit";

        /// <summary>Route du dépôt : l'espace joueur.</summary>
        public const string Route = "/me/feedback";

        /// <summary>Contrat du support : un message fait 1..2000 caractères,
        /// un contexte 0..128.</summary>
        public const int LongueurMaximaleDuMessage = 2000;
        /// <summary>
        /// Both the version and the platform are cut to this length by Borner, so each fits a
        /// context field on its own.
        /// </summary>
        public const int LongueurMaximaleDeContexte = 128;

        /// <summary>Contrat : `idempotency_key` de 8..128.</summary>
        public const int ClefMinimale = 8;
        /// <summary>
        /// Declared for the key contract; the key itself is built by UI2Amis, so these bounds are
        /// not checked here.
        /// </summary>
        public const int ClefMaximale = 128;

        /// <summary>Valeurs du contrat : bug | suggestion | other.</summary>
        public static readonly string[] Categories = { "bug", "suggestion", "other" };
        /// <summary>
        /// Must stay one of Categories, because the screen starts every opening on this value and
        /// it has to pass CategorieConnue.
        /// </summary>
        public const string CategorieParDefaut = "bug";

        public static bool CategorieConnue(string categorie)
        {
            for (int i = 0; i < Categories.Length; i++)
            {
                // Ordinal and case-sensitive: "Bug" or "BUG" is refused, and a null category never
                // matches.
                if (string.Equals(Categories[i], categorie, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Raisons de refus renvoyées par le support.</summary>
        public const string RaisonCategorieInvalide = "feedback_category_invalid";
        public const string RaisonMessageVide = "feedback_message_empty";
        public const string RaisonMessageTropLong = "feedback_message_too_long";
        public const string RaisonMessageIllisible = "feedback_message_invalid_characters";
        public const string RaisonContexteInvalide = "feedback_context_invalid";
        public const string RaisonClefInvalide = "invalid_idempotency_key";
        public const string RaisonCollision = "idempotency_conflict";
        /// <summary>
        /// The only reason for which TexteDeLaRaison turns the wait in seconds into a "try again in
        /// N min" line.
        /// </summary>
        public const string RaisonPlafond = "feedback_rate_limited";

        /// <summary>
        /// The two codes below are client-side codes, not reasons sent back by the support service.
        /// </summary>
        public const string RaisonCanalFerme = "feedback_disabled";
        /// <summary>
        /// Used when no backend client exists yet; the verdict is marked retryable because the
        /// request never left.
        /// </summary>
        public const string RaisonTransport = "feedback_injoignable";

        /// <summary>Verrou local pour ne pas doubler un envoi en cours.</summary>
        public const string RaisonEnCours = "feedback_en_cours";

        /// <summary>Clé de traduction du libellé d'une catégorie.</summary>
        public static string TermeDeCategorie(string categorie)
        {
            // A null category gives the bare prefix, so the lookup falls back like any other
            // unknown term.
            return "ui2_feedback_categorie_" + (categorie ?? "");
        }

        /// <summary>
        /// Version du client, suivie des 8 premiers caractères du buildGUID
        /// quand il existe.
        /// </summary>
        public static string VersionDuClient()
        {
            // An empty or blank version becomes "0.0.0", so the context line always has a version.
            string version = (Application.version ?? string.Empty).Trim();
            if (version.Length == 0) version = "0.0.0";

            // Le buildGUID nomme le build exact : deux builds de même version
            // restent distincts.
            string build = (Application.buildGUID ?? string.Empty).Trim();
            // Example: version "1.4.2" with a 32-character GUID gives "1.4.2+" followed by 8
            // characters. With no GUID it is just "1.4.2".
            if (build.Length > 8) build = build.Substring(0, 8);

            // Borner caps the result at 128 characters, so a very long version string is cut
            // rather than refused.
            return Borner(build.Length > 0 ? version + "+" + build : version);
        }

        public static string PlateForme()
        {
            // SystemInfo.operatingSystem est plus précis que l'enum
            // Application.platform, qui sert de repli.
            string os = (SystemInfo.operatingSystem ?? string.Empty).Trim();
            // The fallback is an enum name, which is never empty, so "unknown" only applies if
            // that call returns nothing.
            if (os.Length == 0) os = Application.platform.ToString();
            return Borner(os.Length > 0 ? os : "unknown");
        }

        /// <summary>
        /// Trims, maps empty or null to "unknown", and truncates to 128 characters, so a context
        /// field is never empty and never over the contract.
        /// </summary>
        public static string Borner(string valeur)
        {
            string trimmed = (valeur ?? string.Empty).Trim();
            if (trimmed.Length == 0) return "unknown";
            // Truncation keeps the first 128 characters. Nothing is added to show that the value
            // was cut.
            if (trimmed.Length > LongueurMaximaleDeContexte) return trimmed.Substring(0, LongueurMaximaleDeContexte);
            return trimmed;
        }

        /// <summary>Préfixe de contexte placé devant le message envoyé.</summary>
        public static string Prefixe(string ecranDOrigine)
        {
            string nom = (ecranDOrigine ?? string.Empty).Trim();
            // "-" keeps the three-part shape of the prefix when the origin screen is unknown, so
            // the fields stay in fixed positions.
            if (nom.Length == 0) nom = "-";
            // Example: "[v1.4.2+ab12cd34 | Map | Windows 11] ". The trailing space separates it
            // from the player text, and its length counts against the 2000 limit.
            return "[v" + VersionDuClient() + " | " + nom + " | " + PlateForme() + "] ";
        }

        /// <summary>Le même contexte, en ligne affichée à l'écran : le joueur
        /// voit version, emplacement et plateforme avant d'envoyer.</summary>
        public static string Affichage(string ecranDOrigine)
        {
            string nom = (ecranDOrigine ?? string.Empty).Trim();
            // Unlike Prefixe, an empty origin drops the location part entirely instead of showing
            // "-".
            string lieu = nom.Length == 0 ? string.Empty : "[" + nom + "] - ";
            return "[v" + VersionDuClient() + "] - " + lieu + "[" + PlateForme() + "]";
        }

        /// <summary>Le nombre de caractères que le joueur peut taper, le reste
        /// du contrat allant au préfixe.</summary>
        public static int LongueurSaisissable(string ecranDOrigine)
        {
            // Recomputed on every call from the current version, screen and platform, so the input
            // limit follows a change of EcranDOrigine.
            int laLigne = Prefixe(ecranDOrigine).Length;
            // Example: a 60-character prefix leaves 1940 characters. Never below 1, even if the
            // prefix alone reaches 2000.
            return Mathf.Max(1, LongueurMaximaleDuMessage - laLigne);
        }

        /// <summary>Le texte qui part : le message du joueur précédé de la
        /// ligne de contexte, borné à 2000.</summary>
        public static string MessageComplet(string saisie, string ecranDOrigine)
        {
            // Only the player text is trimmed. The prefix keeps its trailing space.
            string brut = (saisie ?? string.Empty).Trim();
            string complet = Prefixe(ecranDOrigine) + brut;
            // Cuts from the end, so an overlong input loses its last characters and the context
            // prefix is always kept whole.
            if (complet.Length > LongueurMaximaleDuMessage) return complet.Substring(0, LongueurMaximaleDuMessage);
            return complet;
        }

        /// <summary>
        /// Règle locale, levée devant le réseau : l'appel ne se lance pas
        /// quand on sait déjà qu'il sera refusé.
        /// </summary>
        public static string JugerLaSaisie(string saisie, string categorie)
        {
            // Category is checked before text, so a bad category is reported even when the message
            // is also empty.
            if (!CategorieConnue(categorie)) return RaisonCategorieInvalide;
            // Blank or whitespace-only input counts as empty. Length is not checked here because
            // MessageComplet truncates.
            if ((saisie ?? string.Empty).Trim().Length == 0) return RaisonMessageVide;
            return string.Empty;
        }

        /// <summary>
        /// Une clé d'idempotence par dépôt : elle dépend de la catégorie et du
        /// texte envoyé.
        /// </summary>
        public static bool TryClefDIdempotence(string categorie, string messageComplet,
                                               out string clef, out string raison)
        {
            // Both out values are set before any return, so callers can read them even on failure.
            clef = string.Empty;
            raison = string.Empty;
            if (!CategorieConnue(categorie)) raison = "categorie-inconnue";
            else if (string.IsNullOrWhiteSpace(messageComplet)) raison = "message-vide";
            if (!string.IsNullOrEmpty(raison))
            {
                // Logged as a warning because reaching this point means the local check in
                // JugerLaSaisie was bypassed.
                Debug.LogWarning("[BBBUI2] " + GesteTag + " raison=" + raison
                    + " consequence=aucune-clef (aucun depot envoye)");
                return false;
            }
            // The key is derived from the category plus the full text, prefix included. Sending
            // the same thing twice gives the same key, so the service can spot the repeat as a
            // replay; changing the category or a single character gives a new key.
            return UI2Amis.TryClefDIdempotence(
                "feedback",
                categorie + "\n" + messageComplet, out clef, out raison);
        }

        /// <summary>Empreinte SHA-256 tronquée à 16 octets, en hexadécimal.</summary>
        public static string Empreinte(string valeur)
        {
            // A null value hashes like the empty string.
            byte[] octets = Encoding.UTF8.GetBytes(valeur ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] condense = sha.ComputeHash(octets);
                StringBuilder sb = new StringBuilder(32);
                // Only the first 16 of the 32 digest bytes are kept: 16 × 2 hex digits = 32
                // lowercase characters.
                for (int i = 0; i < 16; i++) sb.Append(condense[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Le dépôt : contrôle local, capacité, clé, puis envoi au service.
        /// </summary>
        public static void Deposer(string categorie, string saisie, string ecranDOrigine, Action<Verdict> fini)
        {
            // The local check comes first, so an empty or badly categorised message never costs a
            // capability lookup or a network call.
            string aLocal = JugerLaSaisie(saisie, categorie);
            if (!string.IsNullOrEmpty(aLocal))
            {
                Rendre(fini, Verdict.Refus(aLocal, peutRetenter: false));
                return;
            }
            if (!UI2Capabilities.IsAvailable(Capabilite))
            {
                // The capability catalogue supplies the reason code, so the screen shows the same
                // text as for the greyed-out button.
                Rendre(fini, Verdict.Refus(UI2Capabilities.ResolveReasonCode(Capabilite), peutRetenter: false));
                return;
            }
            string complet = MessageComplet(saisie, ecranDOrigine);
            string clef, raisonClef;
            if (!TryClefDIdempotence(categorie, complet, out clef, out raisonClef))
            {
                // Any key failure is reported with the single contract code, whatever the detailed
                // reason returned in raisonClef.
                Rendre(fini, Verdict.Refus(RaisonClefInvalide, peutRetenter: false));
                return;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                Rendre(fini, Verdict.Refus(RaisonTransport, peutRetenter: true));
                return;
            }
            // The callback is passed through untouched. Success, replay and the service's refusals
            // all reach the caller through this one path.
            client.DeposerUnFeedback(categorie, complet, VersionDuClient(),
                                     PlateForme(), clef, fini);
        }

        static void Rendre(Action<Verdict> fini, Verdict verdict)
        {
            // A null callback is allowed: the verdict is simply dropped.
            if (fini != null) fini(verdict);
        }

        /// <summary>Remet à zéro l'état partagé entre deux scénarios de test.</summary>
        public static void ResetForTests()
        {
            // Resets the shared key state held in UI2Amis, which this class uses to build its
            // keys.
            UI2Amis.ResetLesGestesForTests();
        }

        /// <summary>
        /// Un résultat de dépôt, sous une seule forme. `retentable` dit s'il
        /// est utile de réessayer ; `secondesAvantRetour` ne sert que pour la
        /// limite (0 = inconnu) ; `rejeu` dit que le service a rejoué un dépôt
        /// déjà reçu.
        /// </summary>
        public struct Verdict
        {
            public bool reussi;
            public bool rejeu;
            public string raison;
            public bool retentable;
            public int secondesAvantRetour;

            public static Verdict Succes(bool rejoue)
            {
                // A success carries no reason, is not retryable and has a wait of 0.
                return new Verdict { reussi = true, rejeu = rejoue };
            }

            public static Verdict Refus(string code, bool peutRetenter, int secondes = 0)
            {
                // reussi stays false, so any Verdict built here reads as a failure even when the
                // code is empty.
                return new Verdict { raison = code, retentable = peutRetenter, secondesAvantRetour = secondes };
            }
        }
    }
}
