using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Jeton de pouvoir de création du personnage.
    ///
    /// Ce fichier ne touche AUCUNE surface d'écran. Il dit oui ou non, et il
    /// choisit la colonne à montrer ; la mise en scène est l'affaire de
    /// l'écran d'accueil.
    ///
    /// Tout le jugement tient dans DoitSOuvrir, parce qu'il se juge sur des
    /// valeurs : le compte servi, le portefeuille servi, la permission lue
    /// sur l'instantané du compte.
    /// </summary>
    public static class UI2JetonDeCreation
    {
        /// <summary>
        /// L'étiquette du journal : une ligne `reason=...` par refus.
        /// </summary>
        public const string Tag = "UI2_ONBOARDING_JETON";

        /// <summary>
        /// Decision values feed MotDeLaDecision: CreerMaintenant maps to "create_now", and every
        /// other value maps to "skip".
        /// </summary>
        public enum Decision
        {
            /// <summary>« Créer mon personnage maintenant » — le jeton tombe.</summary>
            CreerMaintenant = 0,

            /// <summary>« Plus tard » — la siglaison est acquittée, pas le jeton.</summary>
            PlusTard = 1,
        }

        /// <summary>
        /// L'ordre de montée des tiers du portefeuille : du moins fort au
        /// plus fort.
        /// </summary>
        public static readonly string[] TiersDuPortefeuille = { "D", "C", "B", "A", "S" };

        /// <summary>
        /// Les colonnes que l'on explique à l'arrivée. Un tier sans colonne
        /// propre remonte sur la première colonne expliquée de rang égal ou
        /// supérieur.
        /// </summary>
        public static readonly string[] ColonnesExpliquees = { "C", "A", "S" };

        /// <summary>
        /// Les tiers qui portent un terme de jeu.
        /// </summary>
        public static readonly string[] TiersJoueur = { "C", "A", "S" };

        /// <summary>
        /// Log tag for a tier that TermeDuTier cannot map to a term; it is separate from Tag so
        /// refusals and unknown tiers can be filtered apart.
        /// </summary>
        public const string TierInconnuTag = "UI2_TIER_INCONNU";

        /// <summary>
        /// Les termes du catalogue qui nomment les lettres du
        /// portefeuille, résolus par UI2Strings.
        /// </summary>
        public const string TermeBeep = "ui2_tier_beep";
        public const string TermeBoop = "ui2_tier_boop";
        public const string TermeBap = "ui2_tier_bap";

        /// <summary>
        /// Les noms POUSSÉS, indexés comme TiersDuPortefeuille (D, C, B, A,
        /// S ; un nom absent à son rang). null tant que la poussée n'a rien
        /// fourni, donc chemin nominal livré intact.
        /// </summary>
        private static string[] nomsServis;

        private static bool dejaPropose;

        public static bool PlusTardAcquitte = true;

        /// <summary>
        /// Publie les noms de tiers servis par les capabilities ;
        /// une source sans noms les oublie tous.
        /// </summary>
        public static void PublierLesNomsServis(UI2BackendCapabilities source)
        {
            var noms = source == null ? null : source.generation_tier_names;
            if (noms == null)
            {
                nomsServis = null;
                return;
            }
            // The array is indexed like TiersDuPortefeuille, so the rank from RangDuTier reads it
            // directly; a tier the source omits is stored as an empty string, not null.
            var tableau = new string[TiersDuPortefeuille.Length];
            var fournis = 0;
            for (var i = 0; i < TiersDuPortefeuille.Length; i++)
            {
                // Each name is trimmed, so a name made only of spaces counts as absent and is not
                // counted in fournis.
                var nom = (noms.Pour(TiersDuPortefeuille[i]) ?? string.Empty).Trim();
                tableau[i] = nom;
                if (nom.Length > 0) fournis++;
            }
            nomsServis = tableau;
            Debug.Log("[BBBUI2] " + Tag + " noms-servis=" + fournis + "/" + TiersDuPortefeuille.Length
                      + " source=capabilities");
        }

        /// <summary>
        /// UN nom de tier servi par les règles de grade. Un nom vide
        /// ou un tier inconnu ne change rien ; ne touche pas aux autres rangs.
        /// </summary>
        public static void PublierUnNomServi(string tier, string nom)
        {
            var propre = (nom ?? string.Empty).Trim();
            var rang = RangDuTier(tier);
            if (rang < 0 || propre.Length == 0) return;
            // A single pushed name with nothing published yet allocates the full array, and the
            // other ranks stay null, which NomServiDuTier reads as empty.
            if (nomsServis == null) nomsServis = new string[TiersDuPortefeuille.Length];
            // An identical name returns before the log, so repeated pushes of the same rule write
            // only one journal line.
            if (string.Equals(nomsServis[rang], propre, StringComparison.Ordinal)) return;
            nomsServis[rang] = propre;
            Debug.Log("[BBBUI2] " + Tag + " nom-servi tier=" + tier + " source=grade_rules");
        }

        /// <summary>
        /// Le nom D'UN tier, NU — chaîne vide tant que la poussée n'a rien
        /// fourni (chemin nominal de secours).
        /// </summary>
        public static string NomServiDuTier(string tier)
        {
            if (nomsServis == null) return string.Empty;
            var rang = RangDuTier(tier);
            // The rank is checked before indexing, so an unknown or wrongly cased tier never
            // reaches the array.
            return rang < 0 ? string.Empty : nomsServis[rang] ?? string.Empty;
        }

        /// <summary>
        /// La deconnexion d'un meme processus ne garde pas de noms servis
        /// perimes.
        /// </summary>
        public static void OublierLesNomsServis()
        {
            nomsServis = null;
        }

        /// <summary>
        /// Le terme du naming gameplay pour un tier du portefeuille, ou
        /// chaîne vide pour un tier non déclaré : l'appelant n'invente PAS de
        /// nom. Tier non déclaré ⇒ UI2_TIER_INCONNU au journal.
        /// </summary>
        public static string TermeDuTier(string tier)
        {
            var terme = TermeConnu(tier);
            if (!string.IsNullOrEmpty(terme)) return terme;
            Debug.LogWarning("[BBBUI2] " + TierInconnuTag + " tier="
                             + (string.IsNullOrEmpty(tier) ? "(vide)" : tier)
                             + " connus=C,A,S consequence=refus-visible (lettre servie affichee)");
            return string.Empty;
        }

        private static string TermeConnu(string tier)
        {
            // The tier is trimmed and compared case-sensitively, so " A " maps to TermeBoop but
            // "a" does not; D and B have no term.
            switch ((tier ?? string.Empty).Trim())
            {
                case "C": return TermeBeep;
                case "A": return TermeBoop;
                case "S": return TermeBap;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Le nom d'un tier de portefeuille, UN seul site pour tous les
        /// écrans : le nom servi d'abord, puis la traduction du terme connu,
        /// puis la lettre servie nue, et « ? » pour un tier vide.
        /// </summary>
        public static string NomDuTier(string tier, string langue)
        {
            var servi = NomServiDuTier(tier);
            if (!string.IsNullOrEmpty(servi)) return servi;
            var terme = TermeDuTier(tier);
            if (string.IsNullOrEmpty(terme))
            {
                // With no served name and no known term, the raw trimmed letter is shown, so "D"
                // displays as "D" and null or blank displays as "?".
                var brut = (tier ?? string.Empty).Trim();
                return brut.Length > 0 ? brut : "?";
            }
            return UI2Strings.Resolve(terme, langue, terme);
        }

        /// <summary>
        /// Unlike NomDuTier, this goes through TermeConnu, so probing a tier never writes
        /// UI2_TIER_INCONNU to the journal.
        /// </summary>
        public static bool TierNommable(string tier)
        {
            return !string.IsNullOrEmpty(NomServiDuTier(tier)) || !string.IsNullOrEmpty(TermeConnu(tier));
        }

        public static string MotDeLaDecision(Decision decision)
        {
            return decision == Decision.CreerMaintenant ? "create_now" : "skip";
        }

        // ——— La session ———

        /// <summary>
        /// Vrai quand cette session a déjà proposé le jeton.
        /// </summary>
        public static bool DejaProposeDansCetteSession
        {
            get { return dejaPropose; }
        }

        /// <summary>
        /// Le jeton a déjà été proposé dans cette session : il ne le sera
        /// pas deux fois.
        /// </summary>
        public static void MarquerPropose()
        {
            dejaPropose = true;
        }

        /// <summary>Remise à zéro des statiques (tests éditeur).</summary>
        public static void ResetForTests()
        {
            // These statics outlive screens within a run; clearing them puts PlusTardAcquitte back
            // to true and names back to the unpublished state.
            dejaPropose = false;
            PlusTardAcquitte = true;
            nomsServis = null;
        }

        /// <summary>Quantité détenue sur une colonne de l'enveloppe — le
        /// portefeuille nommant les lettres.</summary>
        public static int Quantite(UI2Portefeuille.Donnees portefeuille, string tier)
        {
            // The match is exact with no trim, so only the canonical letters D, C, B, A and S
            // return a quantity; anything else counts as 0.
            switch (tier)
            {
                case "D": return portefeuille.legacyD;
                case "C": return portefeuille.beep;
                case "B": return portefeuille.legacyB;
                case "A": return portefeuille.boop;
                case "S": return portefeuille.bap;
                default: return 0;
            }
        }

        /// <summary>Le rang d'un tier sur l'échelle des tiers D/C/B/A/S,
        /// dans sa casse canonique : -1 pour un tier qui n'en est pas un.</summary>
        public static int RangDuTier(string tier)
        {
            for (var i = 0; i < TiersDuPortefeuille.Length; i++)
            {
                if (string.Equals(TiersDuPortefeuille[i], tier, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>La colonne expliquée pour un tier détenu, D remontée en
        /// C et B en A ; null quand le tier est inconnu.</summary>
        public static string ColonneDuTier(string tier)
        {
            var rang = RangDuTier(tier);
            if (rang < 0) return null;
            for (var i = 0; i < ColonnesExpliquees.Length; i++)
            {
                // The scan relies on ColonnesExpliquees being in ascending rank: D (rank 0) stops
                // at C, B (rank 2) stops at A, and S maps to itself.
                if (RangDuTier(ColonnesExpliquees[i]) >= rang) return ColonnesExpliquees[i];
            }
            return null;
        }

        /// <summary>La colonne à montrer pour un portefeuille : celle du plus
        /// fort tier détenu ; null quand tout est à 0.</summary>
        public static string ColonneMarquee(UI2Portefeuille.Donnees portefeuille)
        {
            // The walk runs from S down to D, so the strongest held tier wins: a wallet with D=3
            // and A=1 gives column "A".
            for (var i = TiersDuPortefeuille.Length - 1; i >= 0; i--)
            {
                var tier = TiersDuPortefeuille[i];
                if (Quantite(portefeuille, tier) > 0) return ColonneDuTier(tier);
            }
            return null;
        }

        /// <summary>
        /// La double attente, et le choix de la colonne. Ne mute rien : la
        /// persistance et le retrait du portefeuille sont l'affaire de
        /// l'écran.
        /// </summary>
        public static bool DoitSOuvrir(out string colonne, out string raison)
        {
            colonne = null;
            raison = string.Empty;

            // The gates run in a fixed order and each returns on the first failure, so raison
            // always names the earliest gate that refused.
            if (dejaPropose) { raison = "deja-propose-dans-cette-session"; return false; }

            // Instantané incomplet (pont absent ou lecture vide) : l'absence
            // d'un gate n'est pas un droit, et rien ne se retire sur un
            // portefeuille non lu.
            if (!UI2EtatsDeDomaine.InstantaneComplet) { raison = "instantane-partiel"; return false; }

            if (!UI2EtatsDeDomaine.Servi("account"))
            {
                raison = "compte-non-servi-"
                         + UI2EtatsDeDomaine.EtatDu("account");
                return false;
            }

            if (!UI2EtatsDeDomaine.Servi("wallet"))
            {
                raison = "portefeuille-non-servi-"
                         + UI2EtatsDeDomaine.EtatDu("wallet");
                return false;
            }

            // Even a served wallet is refused unless its contents came from the backend, because
            // the chosen column is read from that wallet.
            if (!UI2Portefeuille.SourceBackend)
            {
                raison = "portefeuille-sans-source-backend";
                return false;
            }

            UI2CompteAppareil.DonneesCompte compte;
            if (!UI2CompteAppareil.TryLireCompte(out compte))
            {
                raison = "compte-illisible";
                return false;
            }

            // has_creation_token est la PERMISSION de créer ; la
            // garde est lue sur l'instantané du compte. « Plus tard »
            // acquitte la siglaison, pas le jeton.
            if (!compte.hasCreationToken) { raison = "has_creation_token=false"; return false; }
            // Both flags must be true: the token is the permission, and the pending flag is what
            // "Plus tard" clears.
            if (!compte.creationOnboardingPending)
            {
                raison = "character_creation_onboarding_pending=false";
                return false;
            }

            // If the token is held but no tier has a positive quantity, the refusal is logged as
            // an inconsistency rather than shown with an empty column.
            var couleur = ColonneMarquee(UI2Portefeuille.Courant);
            if (string.IsNullOrEmpty(couleur))
            {
                raison = "aucun-tier-detenu-alors-que-has_creation_token";
                return false;
            }

            colonne = couleur;
            return true;
        }

        /// <summary>
        /// Same decision without the reason, for callers that do not log refusals.
        /// </summary>
        public static bool DoitSOuvrir(out string colonne)
        {
            string raison;
            return DoitSOuvrir(out colonne, out raison);
        }

        /// <summary>
        /// Le RETOUR d'une épreuve du menu : le jeton est-il encore
        /// là ? Le compte doit être servi et lisible, et has_creation_token
        /// y être relu vrai.
        /// </summary>
        public static bool JetonToujoursLa(out string raison)
        {
            // Only the account gates are re-read here; the session flag, wallet and pending flag
            // are ignored, since the question is only whether the token survived.
            raison = string.Empty;
            if (!UI2EtatsDeDomaine.Servi("account"))
            {
                raison = "compte-non-servi-"
                         + UI2EtatsDeDomaine.EtatDu("account");
                return false;
            }
            UI2CompteAppareil.DonneesCompte compte;
            if (!UI2CompteAppareil.TryLireCompte(out compte))
            {
                raison = "compte-illisible";
                return false;
            }
            if (!compte.hasCreationToken)
            {
                raison = "has_creation_token=false";
                return false;
            }
            return true;
        }

        public static void Journaliser(string geste, string detail)
        {
            Debug.Log("[BBBUI2] " + Tag + " " + geste + " " + detail);
        }
    }
}
