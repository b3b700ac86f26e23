/*
 * Keeps a static registry that maps each menu domain key to a loading state (Etat) and, when the
 * domain is unavailable, a reason, held in two ordinal-keyed dictionaries. Declarer and its
 * shortcuts only write entries. Callers then call SignalerUnChangement, which raises Change, and
 * also raises Complet when no domain in Tous is loading any more after at least one was. A null,
 * empty or never-declared key reads as Inconnu with an empty reason. The aggregate members
 * (InstantaneComplet, DeclarerTous, CloreLesChargements, Resume) walk only the keys in Tous.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>Registre des domaines du menu et de leur résultat de chargement, observable.</summary>
    /// <remarks>
    /// Un écran s'abonne à <see cref="Change" />&#160;; <see cref="SignalerUnChangement" /> réveille
    /// les écrans abonnés après une déclaration.
    /// </remarks>
    public static class UI2EtatsDeDomaine
    {
        public const string Tag = "UI2_DOMAINE_ETAT";

        // Les clefs sont les noms de capacité existants (UI2Capabilities).
        public const string Capacites = "capabilities";
        public const string Compte = "account";
        public const string Portefeuille = "wallet";
        public const string Progression = "progression";
        public const string Statistiques = "profile-stats";
        public const string Historique = "match-history";
        public const string Classement = "leaderboard";
        public const string Cote = "ranked-rating";
        public const string SaisonClassee = "ranked-season";
        public const string Boutique = "shop";
        public const string RotationBoutique = "shop-rotation";
        public const string Catalogue = "catalog";
        public const string Cosmetiques = "cosmetics";
        public const string Inventaire = "inventory";
        public const string Saison = "season";
        public const string Passe = "pass";
        public const string Defis = "quests";
        public const string Courrier = "mailbox";
        public const string ModesClasses = "ranked-modes";
        public const string ResumeCourrier = "mailbox-summary";
        public const string Annonces = "announcements";
        public const string Recus = "match-receipts";
        public const string CalendrierRetour = "return-calendar";

        /// <summary>
        /// Raison d'un budget de hydratation écourté&#160;: la hydratation n'a pas livré tous les
        /// domaines dans le temps imparti.
        /// </summary>
        public const string RaisonBudget = "hydratation-ecourtee";

        /// <summary>Raison d'un domaine sans session.</summary>
        public const string RaisonSansSession = "sans-session";

        /// <summary>
        /// Raised on every SignalerUnChangement, even when no state actually changed.
        /// </summary>
        public static event Action Change;

        /// <summary>Vrai quand aucun domaine n'est encore en attente de réponse.</summary>
        public static bool InstantaneComplet
        {
            // Only domains in Tous count, and Inconnu is not loading, so an empty registry reads
            // as complete.
            get
            {
                for (var i = 0; i < Tous.Length; i++)
                {
                    if (EtatDu(Tous[i]) == Etat.EnChargement) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Émis lors d'un signalement de changement quand l'instantané passe à l'état complet&#160;:
        /// plus aucun domaine n'est en chargement.
        /// </summary>
        public static event Action Complet;

        public static Etat EtatDu(string domaine)
        {
            // Keys are ordinal, so a key that differs only in case reads as Inconnu.
            return !string.IsNullOrEmpty(domaine) && etats.TryGetValue(domaine, out var etat) ? etat : Etat.Inconnu;
        }

        public static string Raison(string domaine)
        {
            // A stored null reason is returned as an empty string.
            return !string.IsNullOrEmpty(domaine) && raisons.TryGetValue(domaine, out var raison) ? raison ?? string.Empty : string.Empty;
        }

        public static bool Servi(string domaine)
        {
            return EtatDu(domaine) == Etat.Servi;
        }

        public static bool Indisponible(string domaine)
        {
            return EtatDu(domaine) == Etat.Indisponible;
        }

        public static bool EnChargement(string domaine)
        {
            return EtatDu(domaine) == Etat.EnChargement;
        }

        public static bool AuMoinsUnIndisponible(params string[] domaines)
        {
            if (domaines == null) return false;
            for (var i = 0; i < domaines.Length; i++)
            {
                if (Indisponible(domaines[i])) return true;
            }
            return false;
        }

        /// <summary>Vrai si au moins un domaine est tombé&#160;; un domaine indisponible faute de session ne compte pas.</summary>
        public static bool AuMoinsUnTombe(params string[] domaines)
        {
            if (domaines == null) return false;
            for (var i = 0; i < domaines.Length; i++)
            {
                // Unavailable for lack of a session is excluded; for example, a domain with reason
                // "sans-session" returns false here while AuMoinsUnIndisponible returns true.
                if (Indisponible(domaines[i]) && !string.Equals(Raison(domaines[i]), RaisonSansSession, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>Vrai si au moins un domaine attend encore.</summary>
        public static bool AuMoinsUnEnChargement(params string[] domaines)
        {
            if (domaines == null) return false;
            for (var i = 0; i < domaines.Length; i++)
            {
                if (EnChargement(domaines[i])) return true;
            }
            return false;
        }

        public static string PremiereRaison(params string[] domaines)
        {
            if (domaines == null) return string.Empty;
            for (var i = 0; i < domaines.Length; i++)
            {
                // Returns the reason of the first unavailable domain that has a non-empty one, in
                // argument order; unavailable domains with an empty reason are passed over.
                if (!Indisponible(domaines[i])) continue;
                var raison = Raison(domaines[i]);
                if (!string.IsNullOrEmpty(raison)) return raison;
            }
            return string.Empty;
        }

        /// <summary>Déclare l'état d'un domaine, sans émettre le changement.</summary>
        public static void Declarer(string domaine, Etat etat, string raison)
        {
            if (string.IsNullOrEmpty(domaine)) return;
            etats[domaine] = etat;
            // A reason is kept only for Indisponible, and any other state clears it.
            raisons[domaine] = etat == Etat.Indisponible ? raison ?? string.Empty : string.Empty;
        }

        public static void DeclarerServi(string domaine, string detail)
        {
            // The detail is passed on as a reason, which Declarer keeps only for Indisponible, so
            // it is not stored for a served domain.
            Declarer(domaine, Etat.Servi, detail);
        }

        public static void DeclarerIndisponible(string domaine, string raison)
        {
            Declarer(domaine, Etat.Indisponible, raison);
        }

        public static void DeclarerEnChargement(string domaine)
        {
            Declarer(domaine, Etat.EnChargement, string.Empty);
        }

        public static void DeclarerTous(Etat etat, string raison)
        {
            // Like Declarer, this neither notifies nor triggers Complet; SignalerUnChangement must
            // follow.
            for (var i = 0; i < Tous.Length; i++) Declarer(Tous[i], etat, raison);
        }

        /// <summary>
        /// Clôt l'état intermédiaire&#160;: un domaine encore au chargement passe indisponible avec la
        /// raison donnée.
        /// </summary>
        public static void CloreLesChargements(string raison)
        {
            for (var i = 0; i < Tous.Length; i++)
            {
                // Served, unavailable and unknown domains are left as they are.
                if (EtatDu(Tous[i]) == Etat.EnChargement) Declarer(Tous[i], Etat.Indisponible, raison);
            }
        }

        public static void SignalerUnChangement()
        {
            var complet = InstantaneComplet;
            // Complet fires only on the switch from incomplete to complete. For example, after
            // loads are declared a signal records false, and the first signal once every load is
            // closed fires Complet once. Later signals that are still complete do not fire it
            // again.
            var basculement = complet && !dernierComplet;
            dernierComplet = complet;
            // The handler is copied to a local before the null check and the call, so an
            // unsubscribe in between cannot leave a null delegate to invoke.
            var change = Change;
            if (change != null) change();
            // Change is always raised before Complet.
            if (!basculement) return;
            var fin = Complet;
            if (fin != null) fin();
        }

        /// <summary>Décompte des états.</summary>
        public static string Resume()
        {
            var servis = 0;
            var indisponibles = 0;
            var enCours = 0;
            for (var i = 0; i < Tous.Length; i++)
            {
                // Inconnu domains are not counted in any bucket but are still in total; for
                // example, with 3 served and nothing else declared, the summary reads servis=3
                // indisponibles=0 en-chargement=0 total=23.
                switch (EtatDu(Tous[i]))
                {
                    case Etat.Servi: servis++; break;
                    case Etat.Indisponible: indisponibles++; break;
                    case Etat.EnChargement: enCours++; break;
                }
            }
            return "servis=" + servis.ToString()
                   + " indisponibles=" + indisponibles.ToString()
                   + " en-chargement=" + enCours.ToString()
                   + " total=" + Tous.Length.ToString();
        }

        /// <summary>Remise à zéro du registre — usage des tests uniquement.</summary>
        public static void ResetForTests()
        {
            etats.Clear();
            raisons.Clear();
            Change = null;
            Complet = null;
            // Back to true, as at startup, so the next switch to complete must follow an
            // incomplete signal.
            dernierComplet = true;
        }

        /// <summary>
        /// The 23 domains that the aggregate members walk; a key declared outside this list is
        /// stored but ignored by them.
        /// </summary>
        public static readonly string[] Tous =
        {
            Capacites, Compte, Portefeuille, Progression, Statistiques, Historique, ModesClasses, Classement, Cote, SaisonClassee,
            Boutique, RotationBoutique, Catalogue, Cosmetiques, Inventaire,
            Courrier, ResumeCourrier, Saison, Passe, Defis, Annonces, Recus, CalendrierRetour,
        };

        private static readonly Dictionary<string, Etat> etats = new Dictionary<string, Etat>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> raisons = new Dictionary<string, string>(StringComparer.Ordinal);
        private static bool dernierComplet = true;

        public enum Etat
        {
            /// <summary>
            /// Inconnu is 0, the default value of the enum.
            /// </summary>
            Inconnu = 0,
            EnChargement = 1,
            Servi = 2,
            Indisponible = 3,
        }
    }
}
