using System.Collections.Generic;
using System;
using System.Reflection;
using SOLVEDEX;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;
using I2.Loc;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2 demo data and navigation destinations.
    ///
    /// The shell must not become an empty husk when the backend is late,
    /// offline, or a scene is opened directly from Unity. Its fixtures are
    /// marked with this class and with the UI2_STUBS_ARMES tag. Capabilities
    /// listed in CapabilitesFermees stay closed even with the arming on.
    /// </summary>
    public static class UI2Stubs
    {
        /// <summary>
        /// Read by ResolveProfile through UI2Dev.ReadGuardedEnvironmentVariable; after trimming and
        /// lowercasing, "off" or "aucun" gives Off, "vide" or "empty" gives Vide, "peuplee",
        /// "peuplée" or "full" gives Peuplee, and anything else logs a warning and falls back to
        /// Vide.
        /// </summary>
        public const string EnvironmentVariable = "SOLVEDEX_UI2_STUB";
        /// <summary>
        /// Prefix of the log line written when ArmerCapabilites arms the map, and of the warning
        /// ResolveProfile writes for an unrecognised profile value.
        /// </summary>
        public const string ArmedTag = "UI2_STUBS_ARMES";

        // Kit capability names, kept in lockstep with UI2Capabilities'
        // Known* constants.
        public const string CapabiliteClasse = "ranked";
        public const string CapabiliteEscouade = "party";
        public const string CapabiliteSocial = "social";
        public const string CapabiliteBoutique = "shop";
        public const string CapabiliteClassement = "leaderboard";
        public const string CapabiliteCreatures = "creatures";
        public const string CapabiliteCollection = "collection";
        /// <summary>
        /// Only the base pass key is listed here; "season_pass_premium" is opened or closed
        /// separately from the served pass data in AppliquerCapabilitesBackend.
        /// </summary>
        public const string CapabilitePasse = "season_pass";
        public const string CapabiliteLobbyCustom = "custom_lobby";

        /// <summary>
        /// Holds a list of capability keys separated by commas, semicolons or spaces;
        /// DecouperLesFermetures splits it, and each key is forced closed as the last layer of
        /// every capability build (arming, public capabilities and backend capabilities).
        /// </summary>
        public const string FermeturesEnvironmentVariable = "SOLVEDEX_UI2_CAPACITES_FERMEES";
        public const string FermeturesTag = "UI2_CAPACITES_FERMEES";
        /// <summary>
        /// Logged by PurgerLeSocialSiLIdentiteChange with the old and new account whenever the
        /// social registries are purged.
        /// </summary>
        public const string TransitionSocialeTag = "UI2_TRANSITION_IDENTITE";
        /// <summary>
        /// Logged by EcritureSocialeObsolete when a social write carries a gesture generation older
        /// than the current session generation and is therefore dropped.
        /// </summary>
        public const string EcritureObsoleteTag = "UI2_ECRITURE_OBSOLETE";
        /// <summary>
        /// Reason attached by AppliquerCapacitesPubliques to any public capability the translator
        /// marks as needing a session, so the UI can say "log in" rather than "disabled".
        /// </summary>
        public const string RaisonSessionRequise = "not_logged_in";
        /// <summary>
        /// Logged by OctroiLocalRefuse whenever a local grant is refused because the account is
        /// authoritative.
        /// </summary>
        public const string OctroiRefuseTag = "UI2_OCTROI_REFUSE";
        public const int TierNeutre = 0;
        public const string CategorieChapeaux = "hats";
        public const string CategorieChaussures = "shoes";
        public const string CategorieLunettes = "glasses";
        public const string CategorieBoomerangs = "boomerangs";
        /// <summary>
        /// Logged by AjouterLesCosmetiquesServisHorsCatalogue, only when the added, unknown or
        /// total counts differ from the last logged values.
        /// </summary>
        public const string CatalogueServiTag = "UI2_COSMETIQUES_SERVIS";
        /// <summary>
        /// Fallback mode key: ModeClasseAffiche returns it when no mode geometry can be read,
        /// ModeSelectionne returns it for populated data, and it is the first populated case of
        /// RangDansLaFile.
        /// </summary>
        public const string ModeClasseDeRepli = "ffa";
        public const int MatchsDePlacementParDefaut = 5;
        public const string NomDeCreationParDefaut = "MIRLO";
        public const int RecompensesMaximumParJoueur = 3;
        /// <summary>
        /// Upper bound of a forced objective (ArmerLObjectifDeMatch turns values above it into 0)
        /// and the clamp ceiling for the settings objective read by PublierResultatDuJeu.
        /// </summary>
        public const int ObjectifMaximum = 30;
        public const string ObjectifEnvironmentVariable = "SOLVEDEX_UI2_OBJECTIF";
        public const string PenalitesEnvironmentVariable = "SOLVEDEX_UI2_PENALITES";
        public const string CastForceTag = "UI2_STUBS_CAST_DE_MATCH";
        public const string CouronneEnvironmentVariable = "SOLVEDEX_UI2_COURONNE";
        public const string CouronneTag = "UI2_STUBS_COURONNE";
        public const string ForcageDeMatchTag = "UI2_MATCH_FORCAGE";
        public const int UnitesParPalierDeDeblocage = 1000;
        public const string ParcoursDeDeblocageTag = "UI2_PARCOURS_DEBLOCAGE";
        public const int SiegeLocal = 0;
        public const string InstantaneTag = "UI2_MATCH_INSTANTANE";

        /// <summary>
        /// Every key here is set open before closures are layered on, both in ArmerCapabilites and
        /// in AppliquerCapabilitesBackend; keys are compared ordinally in the resulting
        /// dictionaries.
        /// </summary>
        public static readonly string[] Capabilites =
        {
            "ranked", "party", "social", "shop", "leaderboard", "creatures", "collection",
            "season_pass", "season_pass_premium", "custom_lobby", "creation", "profile_stats",
            "match_history", "display_name_change", "match_live", "settings_write", "settings_hardware",
        };

        /// <summary>
        /// Forced closed after the open defaults, with a reason from RaisonDeLaCapaciteFermee; in
        /// ArmerCapabilites this list wins over everything, but in AppliquerCapabilitesBackend the
        /// translated backend entries are applied afterwards and can reopen any of these keys.
        /// </summary>
        public static readonly string[] CapabilitesFermees =
        {
            "leaderboard_per_mode", "gallery_publish", "real_money", "social_friends", "social_chat",
            "social_mailbox", "gallery", "controls_screen", "lobby_bot", "replay_playback",
            "replay_favourite", "account_link", "password_reset", "social_login", "account_register",
            "casual_queue",
        };

        /// <summary>
        /// Cached profile: null until Current is first read, set directly by
        /// OverrideProfileForTests and cleared by ResetForTests so the next read consults the
        /// environment again.
        /// </summary>
        static Profile? resolved;
        /// <summary>
        /// Set on the first ArmerCapabilites call even when the profile is Off, so every later call
        /// returns false without rebuilding anything.
        /// </summary>
        static bool armed;
        /// <summary>
        /// Last accepted snapshot; null before any snapshot and after AppliquerEchecBackend, which
        /// is why most readers test BackendEnLigne (non-null and online) before dereferencing it.
        /// </summary>
        static UI2BackendSnapshot backendSnapshot;
        /// <summary>
        /// Reason of the last failure; AppliquerInstantaneBackend sets it to an empty string on
        /// success, and DernierEchecBackend maps null to empty.
        /// </summary>
        static string dernierEchecBackend = null;
        /// <summary>
        /// Canonical join code stored by DeclarerCodeDeLobbyRuntime; null means no online room, in
        /// which case CodeDeLobby shows the demonstration code.
        /// </summary>
        static string codeDeLobbyRuntime = null;

        // Scores as actually played. Null unless the gameplay scene handed
        // over a real match.
        static List<LigneDeMatch> resultatDuJeu;
        /// <summary>
        /// After a successful publish resultatDuJeu points at this very list, so clearing it also
        /// empties the published result; LignesDeMatch hands out copies so callers never hold this
        /// list.
        /// </summary>
        static readonly List<LigneDeMatch> resultatDuJeuReutilisable = new List<LigneDeMatch>();
        /// <summary>
        /// Scratch list of decorated and ranked rows built by PublierResultatDeMatch before they
        /// are copied into resultatDuJeuReutilisable.
        /// </summary>
        static readonly List<LigneDeMatch> lignesDuJeuTampon = new List<LigneDeMatch>();
        /// <summary>
        /// Scratch list of raw score rows that PublierResultatDuJeu builds from
        /// GameManager.matchScores before passing them on.
        /// </summary>
        static readonly List<LigneDeMatch> scoresDuJeuTampon = new List<LigneDeMatch>();
        /// <summary>
        /// Scratch list of seat descriptions (team, served name, creature, bot flag) that
        /// PublierResultatDuJeu builds from GameManager.players.
        /// </summary>
        static readonly List<SiegeDuJeu> siegesDuJeuTampon = new List<SiegeDuJeu>();
        /// <summary>
        /// Limits the missing-score warning to one line until a publish succeeds or the result is
        /// forgotten, which clears this flag.
        /// </summary>
        static bool absenceScoreJournalisee;
        /// <summary>
        /// Non-null once DeclarerLeResultatIndisponible has run; end screens then show the
        /// unavailable text and LignesDeMatch and EquipesDeMatch return empty lists instead of
        /// demonstration data.
        /// </summary>
        static string resultatIndisponible;
        /// <summary>
        /// Local seat of the last published match; -1 means nothing was published, and
        /// SiegeLocalDeLaPartie reads -1 as seat 0.
        /// </summary>
        static int siegeLocalDuJeu = -1;
        /// <summary>
        /// Team count of the last published match (0 for free-for-all); -1 means no published
        /// match, so NombreDEquipes uses the forced value instead.
        /// </summary>
        static int equipesDuJeu = -1;
        /// <summary>
        /// Team of the local seat in a published team match, 0 in free-for-all, -1 before any
        /// publish; EstLaLigneLocale and the telemetry summary match rows against it.
        /// </summary>
        static int equipeLocaleDuJeu = -1;
        /// <summary>
        /// Round number of the last publish; -1 before any, and MemoriserAuChangementDeManche
        /// compares new rounds against it to decide whether to snapshot or reset.
        /// </summary>
        static int mancheDuJeuPubliee = -1;
        /// <summary>
        /// Catalogue names captured at the first publish made while an online custom game exists;
        /// CreatureDuSiegeEnLigne indexes it with the room's cast index. It is not cleared by
        /// OublierLeResultatDeMatch or ResetForTests.
        /// </summary>
        static IList<string> creaturesDuCast;
        public const string ResultatOublieTag = "UI2_MATCH_RESULT_OUBLIE";
        public const string ResultatIndisponibleTag = "UI2_MATCH_RESULT_INDISPONIBLE";
        public const string CauseScoreAbsent = "score-jeu-absent";

        /// <summary>
        /// Account whose social registries are loaded; empty means none, so the first non-empty
        /// account seen counts as an identity change.
        /// </summary>
        static string compteDuSocialCharge = string.Empty;
        /// <summary>
        /// Incremented on each identity change; social writes compare their gesture generation
        /// against it to detect that they belong to a previous account.
        /// </summary>
        static int generationDeSession = 1;
        /// <summary>
        /// Generation stamped on the social gesture in progress; PoserLaGenerationDuGeste sets it
        /// and an identity change realigns it with the new session generation.
        /// </summary>
        static int generationDuGesteEnCours = 1;

        /// <summary>
        /// Demo ledger counters: Or and CristalViolet add the credited totals to the wallet's
        /// initial balance and subtract the spent totals, clamping at zero; ReposerLesOctrois
        /// zeroes all four.
        /// </summary>
        static int orCredite;
        static int orDepense;
        static int cristauxCredites;
        static int cristauxDepenses;

        /// <summary>
        /// Unlock progress before and after the last match, set by PublierLeParcoursDeDeblocage;
        /// apres is kept at or above avant.
        /// </summary>
        static float? deblocageAvant;
        static float? deblocageApres;
        /// <summary>
        /// True means there is nothing to animate: starts true, becomes false on each publish and
        /// true again once TryConsommerLeParcoursDeDeblocage has read the pair.
        /// </summary>
        static bool parcoursDeDeblocageConsomme = true;

        /// <summary>
        /// Empty string when no unavailability was declared, so callers can concatenate it without
        /// a null check.
        /// </summary>
        public static string RaisonDeResultatIndisponible => resultatIndisponible ?? string.Empty;
        public static bool ResultatDeMatchIndisponible => !string.IsNullOrEmpty(resultatIndisponible);

        /// <summary>Efface l'ardoise du match précédent.</summary>
        public static void OublierLeResultatDeMatch(string cause)
        {
            // Captured before anything is cleared, only so the log line can say whether a result
            // or an unavailability existed.
            bool avait = resultatDuJeu != null || resultatIndisponible != null;
            resultatDuJeu = null;
            resultatDuJeuReutilisable.Clear();
            lignesDuJeuTampon.Clear();
            // Dropping the published team blocks makes EquipesDeMatch fall back to demonstration
            // teams again.
            equipesDuJeuPubliees = null;
            equipesDuJeuReutilisable.Clear();
            siegeLocalDuJeu = -1;
            equipesDuJeu = -1;
            equipeLocaleDuJeu = -1;
            objectifDuJeu = 0;
            mancheDuJeuPubliee = -1;
            absenceScoreJournalisee = false;
            resultatIndisponible = null;
            // The round snapshot belongs to the forgotten match, so it is reset here as well;
            // InstantaneDeFinDeManche then serves a zeroed state.
            ReposerLInstantaneDeManche();
            Debug.Log($"[BBBUI2] {ResultatOublieTag} " +
                $"cause={cause ?? "sans-cause"} " +
                $"avait-un-resultat={(avait ? 1 : 0)}");
        }

        /// <summary>Déclare absent un résultat de match. Aucun classement
        /// local n'est alors fabriqué; les états de fin disent
        /// l'indisponibilité au lieu d'afficher le vide.</summary>
        public static void DeclarerLeResultatIndisponible(string cause)
        {
            // Forgetting runs first because it sets resultatIndisponible to null; the reason
            // assigned next is therefore the only state left afterwards.
            OublierLeResultatDeMatch("resultat-indisponible");
            // An empty or null cause becomes CauseScoreAbsent so ResultatDeMatchIndisponible still
            // turns true.
            resultatIndisponible = string.IsNullOrEmpty(cause)
                ? CauseScoreAbsent : cause;
            Debug.LogWarning($"[BBBUI2] {ResultatIndisponibleTag} cause={resultatIndisponible} consequence=les-ecrans-de-fin-le-disent-au-lieu-de-se-taire");
        }

        /// <summary>
        /// Chooses between the "unavailable" and the "nothing to report" string keys depending on
        /// whether an unavailability was declared; the third argument is the text used when the key
        /// cannot be resolved.
        /// </summary>
        public static string TexteDeFinSansPartie(string langue) => ResultatDeMatchIndisponible
            ? UI2Strings.Resolve("ui2_fin_indisponible", langue, "MATCH RESULT UNAVAILABLE")
            : UI2Strings.Resolve("ui2_fin_vide", langue, "NO MATCH TO REPORT");

        /// <summary>
        /// Maps a game seat to its creature: when a room snapshot and the captured cast exist and
        /// the seat (0 to 5) is occupied, the room's cast index selects the name from
        /// creaturesDuCast; an out-of-range index or any other case falls through, giving the
        /// player's own creature for the local seat and an empty string for every other seat.
        /// </summary>
        static string CreatureDuSiegeEnLigne(
            int siege, int siegeLocal,
            PlayableOnlineCustomGameSnapshot salon)
        {
            if (salon != null && creaturesDuCast != null &&
                creaturesDuCast.Count > 0 && siege >= 0 &&
                siege < 6 &&
                salon.IsOccupied(siege))
            {
                int rang = salon.GetCastIndex(siege);
                if (rang >= 0 && rang < creaturesDuCast.Count)
                    return creaturesDuCast[rang];
            }
            return siege == siegeLocal ? CreatureNom : string.Empty;
        }

        public static bool BackendEnLigne
        {
            // Online means a snapshot is installed and reports IsOnline;
            // AppliquerInstantaneBackend only stores snapshots that are online and carry an
            // account id.
            get { return backendSnapshot != null && backendSnapshot.IsOnline; }
        }

        public static string CreatureDesCosmetiquesServis
        {
            // Empty when there is no snapshot or when the snapshot leaves CosmeticsCreature null.
            get { return backendSnapshot == null ? string.Empty : backendSnapshot.CosmeticsCreature ?? string.Empty; }
        }

        /// <summary>Dernière page de courrier servie. La liste peut être vide
        /// en ligne; aucun message de démonstration ne la remplace.</summary>
        public static System.Collections.Generic.IList<UI2BackendMailboxItem> CourrierServi
        {
            get
            {
                // Returns the served page as is, possibly empty; before the mailbox block loads, a
                // new empty list is returned on each read.
                return backendSnapshot != null && backendSnapshot.MailboxLoaded
                    ? backendSnapshot.Mailbox
                    : new System.Collections.Generic.List<UI2BackendMailboxItem>();
            }
        }

        /// <summary>Vrai quand la page servie signale une suite. Il reste faux
        /// tant qu'aucun snapshot n'a été installé.</summary>
        public static bool CourrierAUneSuite
        {
            get
            {
                // False without a snapshot, before the mailbox block loads, and when the served
                // page reports no next page.
                return backendSnapshot != null &&
                    backendSnapshot.MailboxLoaded && backendSnapshot.MailboxHasNext;
            }
        }

        /// <summary>Numéro de page appliqué; zéro avant la réponse initiale.</summary>
        public static int CourrierPageServie
        {
            get
            {
                // Zero until the mailbox block is loaded, otherwise the page number the backend
                // reported.
                return backendSnapshot != null && backendSnapshot.MailboxLoaded
                    ? backendSnapshot.MailboxPage : 0;
            }
        }

        /// <summary>Compteur non réclamé servi; -1 quand le résumé manque.</summary>
        public static int CourrierNonReclameServi
        {
            get
            {
                // The summary block is independent of the page block: this count can be -1 while
                // pages are loaded, and the reverse.
                return backendSnapshot != null && backendSnapshot.MailboxSummaryLoaded
                    ? backendSnapshot.MailboxUnclaimed : -1;
            }
        }

        /// <summary>Compteur non lu servi; -1 quand le résumé manque.</summary>
        public static int CourrierNonLuServi
        {
            get
            {
                // Reads the same summary block as CourrierNonReclameServi, so both counters turn
                // from -1 to served values together.
                return backendSnapshot != null && backendSnapshot.MailboxSummaryLoaded
                    ? backendSnapshot.MailboxUnread : -1;
            }
        }

        public static string DernierEchecBackend
        {
            get { return dernierEchecBackend ?? string.Empty; }
        }

        public static UI2BackendSnapshot BackendSnapshot
        {
            get { return backendSnapshot; }
        }

        /// <summary>
        /// Resolves lazily: the first read runs ResolveProfile and caches it, and later reads reuse
        /// the cache until OverrideProfileForTests or ResetForTests changes it.
        /// </summary>
        public static Profile Current
        {
            get
            {
                if (resolved.HasValue) return resolved.Value;
                resolved = ResolveProfile();
                return resolved.Value;
            }
        }

        /// <summary>
        /// Gate for every demonstration value in this class: false for both Vide and Off.
        /// </summary>
        public static bool DonneesPeuplees => Current == Profile.Peuplee;

        /// <summary>
        /// Unset variable or unrecognised value both end in Vide, so demonstration data appears
        /// only when explicitly requested; "Peuplée" with capitals still matches because the value
        /// is lowercased first.
        /// </summary>
        public static Profile ResolveProfile()
        {
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(EnvironmentVariable);
            if (!string.IsNullOrEmpty(brut))
            {
                switch (brut.Trim().ToLowerInvariant())
                {
                    case "off":
                    case "aucun":
                        return Profile.Off;
                    case "vide":
                    case "empty":
                        return Profile.Vide;
                    case "peuplee":
                    case "peuplée":
                    case "full":
                        return Profile.Peuplee;
                }
                // Warning only; the fallback below still returns Vide.
                Debug.LogWarning($"[BBBUI2] {ArmedTag} valeur={brut} consequence=valeur-ignoree-profil-par-defaut (attendu : off | vide | peuplee)");
            }
            return Profile.Vide;
        }

        /// <summary>
        /// Maps a capability key to the reason code shown when it is closed; dotted keys are
        /// reduced to the part before the last dot and retried, so "social_chat.send" resolves
        /// through "social_chat" and returns "social_chat". A key whose only dot is its first
        /// character is not reduced, and null or unknown keys give "feature_disabled".
        /// </summary>
        public static string RaisonDeLaCapaciteFermee(string capacite)
        {
            int point = (capacite ?? string.Empty).LastIndexOf('.');
            if (point > 0) return RaisonDeLaCapaciteFermee(capacite.Substring(0, point));
            switch (capacite)
            {
                // Used when "season_pass_premium" is closed through the environment list; the
                // backend build sets its own "season_over" or "backend_unreachable" reason
                // instead.
                case "season_pass_premium": return "premium_required";
                case "real_money": return "payment_unavailable";
                // For these keys the key itself serves as the reason code.
                case "social_chat": return capacite;
                case "gallery_publish": return "gallery_publish";
                case "gallery": return "gallery";
                case "social_friends":
                case "social_mailbox": return "social_disabled";
                case "controls_screen": return "controles_ailleurs";
                // The key is returned unchanged as its own reason, letting the UI show a specific
                // message per closed feature.
                case "leaderboard_per_mode":
                case "settings_write":
                case "replay_playback":
                case "replay_favourite":
                case "account_link":
                case "password_reset":
                case "social_login":
                case "account_register":
                case "casual_queue":
                case "player_blocks":
                case "loadout_sharing":
                case "cross_account_character_packages":
                case "cross_account_cosmetic_packages":
                    return capacite;
                // Every key not listed, including the empty string that a null key becomes, shares
                // the generic reason.
                default: return "feature_disabled";
            }
        }

        /// <summary>
        /// Reads the closure list through the guarded environment reader on each call, so it is
        /// recomputed for every capability build rather than cached.
        /// </summary>
        public static string[] FermeturesDemandees()
            => DecouperLesFermetures(UI2Dev.ReadGuardedEnvironmentVariable(FermeturesEnvironmentVariable));

        /// <summary>
        /// Splits on commas, semicolons and spaces, trims, drops empty pieces and keeps the first
        /// occurrence of each key in order; for example "shop, party;shop" gives shop and party.
        /// Null or empty input gives an empty array.
        /// </summary>
        public static string[] DecouperLesFermetures(string brut)
        {
            if (string.IsNullOrEmpty(brut)) return Array.Empty<string>();
            string[] morceaux = brut.Split(new[] { ',', ';', ' ' });
            var clefs = new List<string>();
            for (int i = 0; i < morceaux.Length; i++)
            {
                string clef = morceaux[i].Trim();
                if (clef.Length > 0 && !clefs.Contains(clef)) clefs.Add(clef);
            }
            return clefs.ToArray();
        }

        public static bool CapabilitesArmees => armed;

        /// <summary>
        /// One-shot: the first call sets armed before any other check, so a second call, or a call
        /// after an Off profile, returns false without rebuilding.
        /// </summary>
        public static bool ArmerCapabilites()
        {
            if (armed) return false;
            armed = true;
            // With Off, nothing is published to UI2Capabilities and no forcing or language
            // override is armed, although the flag stays set.
            if (Current == Profile.Off) return false;
            var capacites = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Layering order matters: open defaults first, then closures requested by environment,
            // then the fixed closed list, so a fixed closure's reason overwrites any other for the
            // same key.
            for (int i = 0; i < Capabilites.Length; i++) capacites[Capabilites[i]] = true;
            var raisons = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] fermetures = FermeturesDemandees();
            for (int i = 0; i < fermetures.Length; i++)
            {
                capacites[fermetures[i]] = false;
                raisons[fermetures[i]] = RaisonDeLaCapaciteFermee(fermetures[i]);
            }
            for (int i = 0; i < CapabilitesFermees.Length; i++)
            {
                capacites[CapabilitesFermees[i]] = false;
                raisons[CapabilitesFermees[i]] = RaisonDeLaCapaciteFermee(CapabilitesFermees[i]);
            }
            // SetSource receives the full map and reason table; a later backend snapshot replaces
            // both through AppliquerCapabilitesBackend.
            UI2Capabilities.SetSource(capacites, raisons);
            // Each sibling registry arms its own forcing here; ArmerLeForcageDeMatch runs before
            // SimulerLInstantaneDeCapture so the simulated previous round reflects the forced team
            // count, objective, cast and crown.
            UI2Progression.ArmerLeForcage();
            UI2Boutique.ArmerLeForcage();
            UI2Social.ArmerLeForcage();
            ArmerLeForcageDeMatch();
            SimulerLInstantaneDeCapture();
            UI2Peripherique.ArmerLeForcage();
            UI2Peripherique.ChargerLaPreferenceDuJeu();
            ArmerLaLangue();
            if (fermetures.Length != 0)
                Debug.Log($"[BBBUI2] {FermeturesTag} demandees={string.Join(",", fermetures)} source={FermeturesEnvironmentVariable}");
            // Logged after the whole map is built; capacites.Count counts unique keys, including
            // closures that were not in the default list.
            Debug.Log($"[BBBUI2] {ArmedTag} profil={Current} capacites={capacites.Count} donnees={(DonneesPeuplees ? "peuplees" : "vides")} source-initiale=demo attente-backend=asynchrone");
            return true;
        }

        /// <summary>
        /// Drops the snapshot and uninstalls every sibling registry by installing null, then
        /// declares every domain unavailable with the failure reason (or "backend-unavailable" when
        /// the reason is empty); capabilities and the social identity are left as they were.
        /// </summary>
        public static void AppliquerEchecBackend(string raison)
        {
            backendSnapshot = null;
            dernierEchecBackend = raison ?? string.Empty;
            UI2CalendrierRetour.OublierLeCompte();
            UI2Portefeuille.Installer(null);
            UI2Profil.Installer(null);
            UI2Progression.Installer(null);
            UI2Boutique.Installer(null);
            UI2CompteAppareil.Installer(null);
            UI2SaisonClassee.Installer(null);
            UI2GeometrieDesModes.Installer(null);
            UI2CompteAppareil.DeclareBackendSession(null, false, dernierEchecBackend);
            // Runs after all registries are cleared so any listener woken by the change signal
            // below sees a consistent empty state.
            UI2EtatsDeDomaine.DeclarerTous(UI2EtatsDeDomaine.Etat.Indisponible,
                string.IsNullOrEmpty(dernierEchecBackend) ? "backend-unavailable" : dernierEchecBackend);
            UI2EtatsDeDomaine.SignalerUnChangement();
        }

        public static string CompteDuSocialCharge => compteDuSocialCharge;
        public static int GenerationDeSession => generationDeSession;
        public static int GenerationDuGesteEnCours => generationDuGesteEnCours;

        /// <summary>
        /// Zero or negative means "the current session", so a gesture started without a generation
        /// is never treated as stale.
        /// </summary>
        public static void PoserLaGenerationDuGeste(int generation)
        {
            generationDuGesteEnCours = generation <= 0 ? generationDeSession : generation;
        }

        /// <summary>
        /// Returns true, and logs, when the gesture generation differs from the session generation;
        /// e.g. a gesture stamped 2 whose write arrives after the account changed to generation 3
        /// is dropped.
        /// </summary>
        public static bool EcritureSocialeObsolete(string registre)
        {
            if (generationDuGesteEnCours == generationDeSession) return false;
            Debug.Log($"[BBBUI2] {EcritureObsoleteTag} registre={(string.IsNullOrEmpty(registre) ? "(inconnu)" : registre)} geste={generationDuGesteEnCours} courante={generationDeSession} consequence=ecriture-jetee");
            return true;
        }

        /// <summary>Efface les registres sociaux quand le compte change.</summary>
        public static void PurgerLeSocialSiLIdentiteChange(string compte)
        {
            // Null is treated as the empty account, so a null after an empty account is not a
            // change.
            string nouveau = compte ?? string.Empty;
            if (string.Equals(nouveau, compteDuSocialCharge, StringComparison.Ordinal)) return;
            string ancien = compteDuSocialCharge;
            compteDuSocialCharge = nouveau;
            // Bumping the session generation and realigning the gesture generation makes any
            // in-flight write stamped with the old generation fail EcritureSocialeObsolete.
            generationDeSession++;
            generationDuGesteEnCours = generationDeSession;
            UI2CalendrierRetour.OublierLeCompte();
            UI2Inspect.OublierLeCompte();
            UI2Amis.OublierLeCompte();
            UI2MessagesPrives.OublierLeCompte();
            UI2LoadoutsDAutrui.OublierLeCompte();
            UI2Blocage.OublierLeCompte();
            UI2Invitations.OublierLeCompte();
            UI2Escouade.OublierLeCompte();
            UI2ChatSalon.OublierLaRoom();
            UI2Presence.OublierLeCompte();
            UI2CourrierEnDirect.OublierLeCompte();
            UI2MessagesPrivesEnDirect.OublierLeCompte();
            UI2SocialEnDirect.OublierLeCompte();
            UI2Creation.OublierLeCompte(nouveau);
            UI2CreationEnDirect.OublierLeCompte();
            // Revokes the online session authority, with "deconnexion" when the new account is
            // empty and "changement-de-compte" otherwise.
            SolvedexOnlineSessionAuthority.Revoquer(
                string.IsNullOrEmpty(nouveau) ? "deconnexion" : "changement-de-compte");
            Debug.Log($"[BBBUI2] {TransitionSocialeTag} ancien={(string.IsNullOrEmpty(ancien) ? "(aucun)" : ancien)} nouveau={(string.IsNullOrEmpty(nouveau) ? "(aucun)" : nouveau)} consequence=registres-sociaux-purges");
        }

        public static void AppliquerInstantaneBackend(UI2BackendSnapshot snapshot)
        {
            // A null, offline or account-less snapshot is handled as a backend failure,
            // uninstalling every registry.
            if (snapshot == null || !snapshot.IsOnline || string.IsNullOrEmpty(snapshot.AccountId))
            {
                AppliquerEchecBackend("backend-snapshot-invalid");
                return;
            }
            // Capabilities are applied before anything is stored; a missing capabilities block
            // becomes a failure inside AppliquerCapabilitesBackend and the snapshot is discarded.
            if (!AppliquerCapabilitesBackend(snapshot.Capabilities, snapshot))
                return;
            // Purged before the snapshot is stored so that account-scoped registries are emptied
            // before they receive the new account's data.
            PurgerLeSocialSiLIdentiteChange(snapshot.AccountId);
            backendSnapshot = snapshot;
            dernierEchecBackend = string.Empty;
            // Cosmetic selection and game mode are restored per account before the registries
            // install the snapshot.
            UI2Cosmetiques.AppliquerSelectionDuCompte(snapshot.AccountId, snapshot.SelectedCreature);
            UI2Session.ReprendreLeModeDuCompte(snapshot.AccountId);
            UI2Portefeuille.Installer(snapshot);
            UI2Profil.Installer(snapshot);
            UI2Progression.Installer(snapshot);
            UI2Boutique.Installer(snapshot);
            UI2CompteAppareil.Installer(snapshot);
            UI2SaisonClassee.Installer(snapshot);
            UI2GeometrieDesModes.Installer(snapshot);
            UI2CalendrierRetour.Installer(snapshot.AccountId, snapshot.CalendrierRetour);
            UI2CompteAppareil.DeclareBackendSession(snapshot.AccountId, true, null);
            UI2Creation.SuivreLeCompte(snapshot.AccountId);
            // Only blocks marked loaded are declared served; domains whose block is missing keep
            // whatever state they already had.
            DeriverLesEtatsDeDomaine(snapshot);
            Debug.Log($"[BBBUI2] UI2_BACKEND_SNAPSHOT source=backend account={snapshot.AccountId} display={(string.IsNullOrEmpty(snapshot.DisplayName) ? 0 : 1)} wallet={(snapshot.WalletLoaded ? 1 : 0)} leaderboard={(snapshot.LeaderboardLoaded ? 1 : 0)}");
            // Signalled last, once every registry has installed the snapshot.
            UI2EtatsDeDomaine.SignalerUnChangement();
        }

        /// <summary>
        /// Marks each loaded block of the snapshot as served under its domain name; the
        /// return-calendar domain also needs its calendar object present.
        /// </summary>
        static void DeriverLesEtatsDeDomaine(UI2BackendSnapshot snapshot)
        {
            Servi("capabilities", snapshot.Capabilities != null);
            Servi("account", snapshot.AccountLoaded);
            Servi("wallet", snapshot.WalletLoaded);
            Servi("progression", snapshot.ProgressionLoaded);
            Servi("profile-stats", snapshot.StatsLoaded);
            Servi("match-history", snapshot.HistoryLoaded);
            Servi("ranked-modes", snapshot.RankedModesLoaded);
            Servi("leaderboard", snapshot.LeaderboardLoaded);
            Servi("ranked-rating", snapshot.RatingLoaded);
            Servi("ranked-season", snapshot.RankedSeasonLoaded);
            Servi("shop", snapshot.ShopLoaded);
            Servi("shop-rotation", snapshot.RotationLoaded);
            Servi("catalog", snapshot.CatalogLoaded);
            Servi("cosmetics", snapshot.CosmeticsLoaded);
            Servi("inventory", snapshot.InventoryLoaded);
            Servi("mailbox", snapshot.MailboxLoaded);
            Servi("mailbox-summary", snapshot.MailboxSummaryLoaded);
            Servi("season", snapshot.SeasonLoaded);
            Servi("pass", snapshot.PassLoaded);
            Servi("quests", snapshot.QuestsLoaded);
            Servi("return-calendar", snapshot.CalendrierRetour != null && snapshot.CalendrierRetour.servi);
        }

        static void Servi(string domaine, bool charge)
        {
            // Does nothing when the block is not loaded; it never declares a domain unavailable.
            if (charge) UI2EtatsDeDomaine.DeclarerServi(domaine, "instantane");
        }


        public static string[] CapacitesPubliques
        {
            get
            {
                // Translates a default, empty capabilities object to list the public keys, then
                // sorts them ordinally so the order is stable between calls.
                var liste = new System.Collections.Generic.List<string>(UI2BackendCapabilityTranslator.Translate(new UI2BackendCapabilities()).ClefsPubliques);
                liste.Sort(StringComparer.Ordinal);
                return liste.ToArray();
            }
        }

        /// <summary>
        /// Applies capabilities available before login: a key is open only when the translation
        /// opens it and it needs no session; keys needing a session get RaisonSessionRequise, and
        /// closed keys get a reason from RaisonDeLaCapaciteFermee. Environment closures are layered
        /// last, then MettreAJour merges the result instead of replacing the source.
        /// </summary>
        public static bool AppliquerCapacitesPubliques(UI2BackendCapabilities source)
        {
            if (source == null) return false;
            var translation = UI2BackendCapabilityTranslator.Translate(source);
            // Served creation names are published before the map is built, whatever the outcome of
            // the translation.
            UI2JetonDeCreation.PublierLesNomsServis(source); var capacites = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.Ordinal);
            var raisons = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var cle in translation.ClefsPubliques)
            {
                bool demandeUnCompte = translation.ExigeUneSession(cle);
                bool disponible = translation.IsOpen(cle) && !demandeUnCompte;
                capacites[cle] = disponible;
                if (!disponible)
                    raisons[cle] = demandeUnCompte
                        ? RaisonSessionRequise : RaisonDeLaCapaciteFermee(cle);
            }
            string[] fermetures = FermeturesDemandees();
            for (int i = 0; i < fermetures.Length; i++)
            {
                capacites[fermetures[i]] = false;
                raisons[fermetures[i]] = RaisonDeLaCapaciteFermee(fermetures[i]);
            }
            UI2Capabilities.MettreAJour(capacites, raisons);
            Debug.Log($"[BBBUI2] UI2_BACKEND_CAPACITES_PUBLIQUES clefs={capacites.Count} auth={(source.auth ? 1 : 0)} email_service={(source.email_service ? 1 : 0)} email_account_link={(source.email_account_link ? 1 : 0)} social_login={(source.social_login ? 1 : 0)}");
            return true;
        }

        /// <summary>Recompose les capacités et les domaines dérivés de
        /// l'instantané backend déjà installé.</summary>
        public static bool ReappliquerLesCapacites(string raison)
        {
            UI2BackendSnapshot instantane = backendSnapshot;
            if (!BackendEnLigne || instantane == null || instantane.Capabilities == null)
                return false;
            if (!AppliquerCapabilitesBackend(instantane.Capabilities, instantane))
                return false;
            Debug.Log($"[BBBUI2] UI2_BACKEND_CAPABILITES reappliquees raison={(raison ?? "(aucune)")}");
            UI2EtatsDeDomaine.SignalerUnChangement();
            return true;
        }

        /// <summary>
        /// Layers a capability map in a fixed order: every known key open, the fixed closed list,
        /// the translated backend entries (which override both), the premium pass rule, and finally
        /// environment closures. A null source is turned into a backend failure and returns false.
        /// </summary>
        static bool AppliquerCapabilitesBackend(UI2BackendCapabilities source, UI2BackendSnapshot instantane)
        {
            if (source == null)
            {
                AppliquerEchecBackend("capabilities-unavailable");
                return false;
            }
            var capacites = new Dictionary<string, bool>(StringComparer.Ordinal);
            var raisons = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < Capabilites.Length; i++) capacites[Capabilites[i]] = true;
            for (int i = 0; i < CapabilitesFermees.Length; i++)
            {
                capacites[CapabilitesFermees[i]] = false;
                raisons[CapabilitesFermees[i]] = RaisonDeLaCapaciteFermee(CapabilitesFermees[i]);
            }
            var traduction = UI2BackendCapabilityTranslator.Translate(source);
            UI2JetonDeCreation.PublierLesNomsServis(source);
            // Served game modes are handed to UI2ModesDeJeu before the map is published.
            UI2ModesDeJeu.Poser(source.game_modes, "capacites");
            foreach (var valeur in traduction.Entries)
            {
                capacites[valeur.Key] = valeur.Value;
                // A served reason is preferred; only when the translator gives none is the local
                // reason table used, and an open entry drops any earlier reason for its key.
                if (!valeur.Value) raisons[valeur.Key] = traduction.RaisonServie(valeur.Key) ?? RaisonDeLaCapaciteFermee(valeur.Key);
                else raisons.Remove(valeur.Key);
            }
            // Premium needs a loaded pass with at least one tier, an open purchase and a positive
            // premium price; e.g. 10 tiers, purchase open and price 500 opens it, purchase closed
            // gives "season_over", and no loaded pass gives "backend_unreachable".
            bool premiumPossible = instantane != null && instantane.PassLoaded && instantane.Pass.totalPaliers > 0;
            bool premiumOuvert = premiumPossible && instantane.Pass.achatOuvert && instantane.Pass.prixPassePremium > 0;
            capacites["season_pass_premium"] = premiumOuvert;
            if (premiumOuvert) raisons.Remove("season_pass_premium");
            else raisons["season_pass_premium"] = premiumPossible ? "season_over" : "backend_unreachable";
            string[] fermetures = FermeturesDemandees();
            for (int i = 0; i < fermetures.Length; i++)
            {
                capacites[fermetures[i]] = false;
                raisons[fermetures[i]] = RaisonDeLaCapaciteFermee(fermetures[i]);
            }
            UI2Capabilities.SetSource(capacites, raisons);
            Debug.Log($"[BBBUI2] UI2_BACKEND_CAPABILITES translated={CapabiliteClasse},{CapabiliteLobbyCustom},{CapabiliteBoutique},{CapabilitePasse},{CapabiliteClassement},{CapabiliteCollection},{CapabiliteCreatures}");
            return true;
        }

        /// <summary>
        /// The served display name wins when online and non-empty; otherwise the local profile's
        /// name is used.
        /// </summary>
        public static string Pseudo
        {
            get
            {
                return BackendEnLigne && !string.IsNullOrEmpty(backendSnapshot.DisplayName)
                    ? backendSnapshot.DisplayName : UI2Profil.Pseudo;
            }
        }

        // Level and Xp are served whenever the progression block was loaded.
        public static int Rang
        {
            get
            {
                // The demo level 23 only appears with populated data; Vide gives 0.
                if (BackendEnLigne && backendSnapshot.ProgressionLoaded) return backendSnapshot.Level;
                return DonneesPeuplees ? 23 : 0;
            }
        }
        public static int XpCourant
        {
            get
            {
                // Online with progression loaded, this is the served Xp; otherwise the in-tier Xp
                // of the local progression, or 0 when not populated.
                if (BackendEnLigne && backendSnapshot.ProgressionLoaded) return backendSnapshot.Xp;
                return DonneesPeuplees ? UI2Progression.XpDansLePalier : 0;
            }
        }
        public static int XpPalier
        {
            get
            {
                if (BackendEnLigne && backendSnapshot.ProgressionLoaded)
                    return Mathf.Max(backendSnapshot.Xp, backendSnapshot.NextLevelXp);
                return DonneesPeuplees ? 2400 : 0;
            }
        }

        /// <summary>
        /// Or uses the served balance when the wallet comes from the backend; otherwise, with
        /// populated data, initial plus credited minus spent clamped at zero (500 + 100 − 700 gives
        /// 0), and 0 when not populated. LeCompteFaitFoi is true when online, when the wallet is
        /// served, when the account domain has any known state or when an account file was read
        /// this run.
        /// </summary>
        public static int OrInitial => UI2Portefeuille.Courant.baps;
        // A served balance supersedes the local demo ledger.
        public static int Or => UI2Portefeuille.SourceBackend ? UI2Portefeuille.Courant.baps :
            (DonneesPeuplees ? Mathf.Max(0, OrInitial + orCredite - orDepense) : 0);

        /// <summary>Une balance servie fait foi, jamais le fichier local.</summary>
        public static bool LeCompteFaitFoi =>
            BackendEnLigne ||
            UI2Portefeuille.SourceBackend ||
            UI2EtatsDeDomaine.EtatDu("account") != UI2EtatsDeDomaine.Etat.Inconnu ||
            UI2CompteAppareil.CompteConnuCetteExecution;

        /// <summary>
        /// Returns true, meaning the local grant must be refused, whenever LeCompteFaitFoi holds,
        /// and logs the session, wallet, account state and account-file flag that made it so.
        /// </summary>
        static bool OctroiLocalRefuse(string geste, string detail)
        {
            if (!LeCompteFaitFoi) return false;
            Debug.LogWarning($"[BBBUI2] {OctroiRefuseTag} geste={geste} {detail} session={(BackendEnLigne ? "en-ligne" : "hors-ligne")} portefeuille={(UI2Portefeuille.SourceBackend ? "serveur" : "local")} compte={UI2EtatsDeDomaine.EtatDu("account")} fichier-de-compte-lu={(UI2CompteAppareil.CompteConnuCetteExecution ? 1 : 0)} consequence=aucun-octroi-le-compte-fait-foi");
            return true;
        }

        /// <summary>
        /// Non-positive amounts and authoritative accounts are refused; otherwise the credit is
        /// added to the ledger, although Or still reads 0 unless data is populated.
        /// </summary>
        public static bool CrediterDeLOr(int montant)
        {
            if (montant <= 0) return false;
            if (OctroiLocalRefuse("or", $"montant={montant}")) return false;
            orCredite += montant;
            Debug.Log($"[BBBUI2] UI2_OCTROI or=+{montant} solde={Or}");
            return true;
        }

        /// <summary>Consommation démonstrative du solde local.</summary>
        public static bool DepenserDeLOr(int montant)
        {
            // Spending needs a positive amount, populated data, a local wallet and enough balance;
            // any of these failing returns false without touching the ledger.
            if (montant <= 0 || !DonneesPeuplees || UI2Portefeuille.SourceBackend || Or < montant) return false;
            orDepense += montant;
            Debug.Log($"[BBBUI2] UI2_DEPENSE or=-{montant} solde={Or}");
            return true;
        }
        /// <summary>
        /// CristalViolet follows the same rule as Or: served credits when the wallet is from the
        /// backend, else initial plus credited minus spent clamped at zero when populated, else 0.
        /// </summary>
        public static int CristalVioletInitial => UI2Portefeuille.Courant.credits;
        public static int CristalViolet => UI2Portefeuille.SourceBackend ? UI2Portefeuille.Courant.credits :
            (DonneesPeuplees ? Mathf.Max(0, CristalVioletInitial + cristauxCredites - cristauxDepenses) : 0);

        /// <summary>
        /// Same refusal order as gold: non-positive amount first, then the authoritative-account
        /// check, then the ledger credit.
        /// </summary>
        public static bool CrediterDesCristauxViolets(int montant)
        {
            if (montant <= 0) return false;
            if (OctroiLocalRefuse("cristaux", $"montant={montant}")) return false;
            cristauxCredites += montant;
            Debug.Log($"[BBBUI2] UI2_OCTROI cristaux=+{montant} solde={CristalViolet}");
            return true;
        }

        /// <summary>Consommation démonstrative du solde local.</summary>
        public static bool DepenserDesCristauxViolets(int montant)
        {
            // Same gates as gold spending: positive amount, populated data, local wallet and
            // sufficient balance.
            if (montant <= 0 || !DonneesPeuplees || UI2Portefeuille.SourceBackend || CristalViolet < montant) return false;
            cristauxDepenses += montant;
            Debug.Log($"[BBBUI2] UI2_DEPENSE cristaux=-{montant} solde={CristalViolet}");
            return true;
        }
        /// <summary>
        /// Taken from the wallet's token total in every profile.
        /// </summary>
        public static int CristalBleu => UI2Portefeuille.Courant.jetonsTotal;

        /// <summary>
        /// Demonstration unread count, independent of the served mailbox counters.
        /// </summary>
        public static int CourrierNonLu => DonneesPeuplees ? 1 : 0;

        public static float ProgressionSaison => UI2Progression.ProgressionDeSaison;

        /// <summary>
        /// Each account keeps one chosen creature.
        /// </summary>
        public static string CreatureNom => UI2Cosmetiques.CreatureDuJoueur;

        /// <summary>
        /// UI2CreatureParDefaut picks from the base roster, which already excludes forced-out and
        /// retired creatures.
        /// </summary>
        public static string CreatureParDefaut => UI2CreatureParDefaut.Choisir(CreaturesDeBase);

        /// <summary>
        /// Read through EntreeDuRoster; a creature not owned yields the locked placeholder, whose
        /// null traits become an empty string.
        /// </summary>
        public static string CreatureTraits => TraitsDe(CreatureNom);

        /// <summary>
        /// Picks the French text when the current language is French, the English text otherwise.
        /// </summary>
        static string Selon(string anglais, string francais)
        {
            return UI2Strings.CurrentLanguageIsFrench() ? francais : anglais;
        }


        /// <summary>
        /// Same lookup as CreatureTraits but for the wish field.
        /// </summary>
        public static string CreatureHumeur => VoeuDe(CreatureNom);

        /// <summary>
        /// Tier of a generated body from its content dossier; 0 when no dossier is known for the
        /// identifier.
        /// </summary>
        public static int TierDUnCorpsGenere(string identifiant)
        {
            var dossier = UI2Resultat.DossierDuContenu(identifiant);
            return dossier == null ? 0 : (int)dossier.Palier;
        }

        /// <summary>
        /// Recomputed on each read: the forced list when one is set, otherwise the catalogue names,
        /// minus retired creatures.
        /// </summary>
        public static IList<string> CreaturesDeBase =>
            UI2ContenuRetire.SansLesCreaturesRetirees(
                creaturesDeBaseForcees ?? UI2CreatureCatalog.NomsConnus());

        static IList<string> creaturesDeBaseForcees;

        /// <summary>Test/capture override of the base roster.</summary>
        public static void ForcerLesCreaturesDeBase(IList<string> creatures)
        {
            // Forgets the frozen roster so an open frozen block rebuilds with the new base list on
            // its next read.
            creaturesDeBaseForcees = creatures;
            OublierLeRosterFige();
        }

        /// <summary>
        /// When false, FigerLeRoster hands out a default PasseFigee whose Dispose does nothing and
        /// Roster rebuilds on every read.
        /// </summary>
        public static bool FigeageActif = true;

        /// <summary>Début d'un bloc pendant lequel les lectures servent un seul
        /// roster. Imbriquable, et transparent quand aucun bloc n'est ouvert.
        /// </summary>
        public static PasseFigee FigerLeRoster()
        {
            // The default struct has ouverte false, so disposing it neither decrements the count
            // nor drops the cache.
            if (!FigeageActif) return default;
            // Nested blocks only increment the count; the roster is cached on the first read
            // inside the outermost block.
            passesFigees++;
            return new PasseFigee(true);
        }

        public static bool RosterFige => passesFigees > 0;

        /// <summary>Diagnostic de mise en cache : combien de fois le roster a
        /// été réellement reconstruit.</summary>
        public static int ConstructionsDuRoster { get; private set; }
        /// <summary>
        /// Handed out by FigerLeRoster for a using block; ouverte makes a second Dispose of the
        /// same variable a no-op, so the count drops once per opened block.
        /// </summary>
        public struct PasseFigee : IDisposable
        {
            bool ouverte;
            internal PasseFigee(bool ouverte) { this.ouverte = ouverte; }
            public void Dispose()
            {
                if (!ouverte) return;
                ouverte = false;
                passesFigees--;
                // When the last block closes, the count is clamped at zero and the cached roster
                // dropped so the next read rebuilds.
                if (passesFigees <= 0)
                {
                    passesFigees = 0;
                    OublierLeRosterFige();
                }
            }
        }

        /// <summary>
        /// Number of open frozen blocks; Roster caches only while it is above zero.
        /// </summary>
        static int passesFigees;

        /// <summary>
        /// Read-only cache of the roster served during frozen blocks; null outside them and after
        /// any change that calls OublierLeRosterFige.
        /// </summary>
        static System.Collections.ObjectModel.ReadOnlyCollection<CreatureDuRoster> rosterFige;

        static void OublierLeRosterFige() => rosterFige = null;

        /// <summary>
        /// Locally granted creatures, appended by OctroyerLaCreature and capped at five entries;
        /// ReposerLesOctrois clears it.
        /// </summary>
        static readonly List<string> creaturesOctroyees = new List<string>();

        /// <summary>The roster in display order.</summary>
        public static IList<CreatureDuRoster> Roster
        {
            get
            {
                // Inside a frozen block, the first read builds and caches a read-only roster and
                // later reads return the same instance.
                if (passesFigees > 0)
                {
                    if (rosterFige == null) rosterFige = ConstruireLeRoster().AsReadOnly();
                    return rosterFige;
                }
                // Outside frozen blocks each read builds a new list, so repeated reads in one
                // frame pay for repeated builds.
                return ConstruireLeRoster();
            }
        }

        /// <summary>
        /// Builds the roster in display order: base slots, local grants, studio creations, the
        /// bridge selection, generated bodies, then one Creation tile. Grants, the bridge selection
        /// and generated bodies are skipped when an owned entry with the same identifier, ignoring
        /// case, is already present.
        /// </summary>
        static List<CreatureDuRoster> ConstruireLeRoster()
        {
            ConstructionsDuRoster++;
            var slots = CreaturesDeBase;
            var generees = UI2CreaturesDeStudio.Possedees();
            var corps = CorpsGeneresPossedes;
            // Capacity covers every source plus two slack entries (the bridge selection and the
            // Creation tile), so the list normally does not grow.
            var roster = new List<CreatureDuRoster>(slots.Count + creaturesOctroyees.Count + generees.Count + corps.Count + 2);
            for (int i = 0; i < slots.Count; i++)
            {
                roster.Add(new CreatureDuRoster
                {
                    identifiant = slots[i],
                    etat = EtatDeVignette.Possedee,
                    tier = 0,
                    traits = string.Empty,
                    voeu = string.Empty,
                });
            }

            for (int i = 0; i < creaturesOctroyees.Count; i++)
            {
                // Grants hidden by the retirement rules are skipped even though they stay in
                // creaturesOctroyees.
                if (Contient(roster, creaturesOctroyees[i]) ||
                    UI2ContenuRetire.CreatureMasquee(creaturesOctroyees[i]))
                    continue;
                roster.Add(new CreatureDuRoster
                {
                    identifiant = creaturesOctroyees[i],
                    etat = EtatDeVignette.Possedee,
                    tier = 0,
                    traits = string.Empty,
                    voeu = string.Empty,
                    nouvelle = true,
                });
            }

            if (generees.Count != 0)
            {
                // One timestamp is taken for the whole loop so every studio creation is judged
                // "new" against the same instant.
                var quand = UI2CreaturesDeStudio.MaintenantUtc;
                for (int i = 0; i < generees.Count; i++)
                {
                    if (UI2ContenuRetire.CreatureMasquee(generees[i].id)) continue;
                    roster.Add(new CreatureDuRoster
                    {
                        identifiant = generees[i].id,
                        etat = EtatDeVignette.Possedee,
                        tier = 0,
                        traits = string.Empty,
                        voeu = string.Empty,
                        nouvelle = UI2CreaturesDeStudio.EstNouvelle(generees[i], quand),
                    });
                }
            }

            // The creature selected at the bridge is appended only when non-empty, not hidden and
            // not already listed.
            string choix = UI2CreaturesDeStudio.SelectionAuPont();
            if (choix.Length > 0 && !UI2ContenuRetire.CreatureMasquee(choix) && !Contient(roster, choix))
                roster.Add(new CreatureDuRoster
                {
                    identifiant = choix,
                    etat = EtatDeVignette.Possedee,
                    tier = 0,
                    traits = string.Empty,
                    voeu = string.Empty,
                });

            for (int i = 0; i < corps.Count; i++)
            {
                // Tier comes from the content dossier, and the "new" flag from the creation
                // notifications registry.
                if (Contient(roster, corps[i])) continue;
                roster.Add(new CreatureDuRoster
                {
                    identifiant = corps[i],
                    etat = EtatDeVignette.Possedee,
                    tier = TierDUnCorpsGenere(corps[i]),
                    traits = string.Empty,
                    voeu = string.Empty,
                    nouvelle = UI2NotificationsDeCreation.CreatureCreeeNouvelle(corps[i]),
                });
            }

            // The trailing tile has no identifier and the Creation state; Contient and
            // RosterPossede ignore it because they only match Possedee entries.
            roster.Add(new CreatureDuRoster { etat = EtatDeVignette.Creation });
            return roster;
        }

        /// <summary>Every owned generated body: the finished 3D creations
        /// plus the account snapshot's SelectedCreature.</summary>
        public static IList<string> CorpsGeneresPossedes
        {
            get
            {
                // Collects ready, non-moderated creature creations whose result is a generated
                // identifier, without duplicates.
                var ids = new List<string>();
                var dossiers = UI2Creation.Dossiers;
                for (int i = 0; i < dossiers.Count; i++)
                {
                    var dossier = dossiers[i];
                    // A dossier counts only when its snapshot and result are served, it is a
                    // creature, its state is Prete and moderation has not removed it.
                    if (dossier == null || !dossier.instantane.servi ||
                        dossier.instantane.genre != UI2CreationContrat.Genre.Creature ||
                        !dossier.instantane.resultat.servi ||
                        dossier.Etat != UI2Creation.EtatDeDossier.Prete ||
                        dossier.retireeParLaModeration) continue;
                    string nom = dossier.instantane.resultat.Identifiant;
                    if (EstUnCorpsGenere(nom) && !ids.Contains(nom)) ids.Add(nom);
                }

                // The selected creature is read only from an online snapshot, so offline the
                // selection is never added here.
                string selection = backendSnapshot != null && backendSnapshot.IsOnline
                    ? (backendSnapshot.SelectedCreature ?? string.Empty).Trim()
                    : string.Empty;
                // The selection is added only if it is a generated id, not a studio-form id, not
                // already collected and has no content dossier; creations with a dossier already
                // come from the loop above.
                if (EstUnCorpsGenere(selection) &&
                    !UI2CreaturesDeStudio.EstDeLaFormeStudio(selection) &&
                    !ids.Contains(selection) &&
                    UI2Resultat.DossierDuContenu(selection) == null)
                    ids.Add(selection);
                return ids;
            }
        }

        /// <summary>True for an opaque generated identifier, false for an
        /// authored Unity slot name.</summary>
        public static bool EstUnCorpsGenere(string identifiant)
        {
            // Authored Unity slot names are rejected first, whatever their shape.
            if (SolvedexRosterDeBaseUnity.TrySlug(identifiant, out _)) return false;
            // A generated id is exactly 36 characters: "chr_" followed by 32 lowercase hexadecimal
            // characters; uppercase hex or any other letter fails the loop below.
            if (identifiant == null || identifiant.Length != 36 || !identifiant.StartsWith("chr_", StringComparison.Ordinal)) return false;
            for (int i = 4; i < identifiant.Length; i++)
            {
                char c = identifiant[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Linear, case-insensitive match against owned entries only.
        /// </summary>
        static bool Contient(List<CreatureDuRoster> roster, string identifiant)
        {
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].etat == EtatDeVignette.Possedee &&
                    string.Equals(roster[i].identifiant, identifiant, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>The first catalogued creature not yet owned.</summary>
        public static string CreatureDuPasse
        {
            get
            {
                // Returns the first catalogue name, in catalogue order, that is not owned and not
                // hidden; an empty catalogue or a fully owned one gives an empty string.
                var noms = UI2CreatureCatalog.NomsConnus();
                if (noms.Count == 0) return string.Empty;
                var possedes = IdentifiantsPossedesDuRoster();
                for (int i = 0; i < noms.Count; i++)
                    if (!string.IsNullOrEmpty(noms[i]) && !possedes.Contains(noms[i]) &&
                        !UI2ContenuRetire.CreatureMasquee(noms[i]))
                        return noms[i];
                return string.Empty;
            }
        }

        static HashSet<string> IdentifiantsPossedesDuRoster()
        {
            // Goes through Roster, so outside a frozen block this rebuilds the roster once for the
            // whole lookup.
            var roster = Roster;
            var possedes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].etat == EtatDeVignette.Possedee && !string.IsNullOrEmpty(roster[i].identifiant))
                    possedes.Add(roster[i].identifiant);
            return possedes;
        }

        /// <summary>Adds exactly one catalogued creature the roster does not
        /// already hold.</summary>
        public static bool OctroyerLaCreature(string identifiant)
        {
            // Refuses empty identifiers, any grant while the account is authoritative, creatures
            // the roster already owns, names outside the catalogue (which would have no model),
            // and any grant beyond the fifth. Matching ignores case.
            if (string.IsNullOrEmpty(identifiant)) return false;
            if (OctroiLocalRefuse("creature", $"identifiant={identifiant}")) return false;
            // Ownership is checked against the full roster, including base slots, studio creations
            // and generated bodies, not just earlier grants.
            if (RosterPossede(identifiant)) return false;
            var noms = UI2CreatureCatalog.NomsConnus();
            bool connue = false;
            for (int i = 0; i < noms.Count; i++)
                if (string.Equals(noms[i], identifiant, StringComparison.OrdinalIgnoreCase)) { connue = true; break; }
            if (!connue)
            {
                Debug.LogWarning($"[BBBUI2] UI2_OCTROI_CREATURE_HORS_CAST identifiant={identifiant} consequence=aucun-octroi (elle n'aurait aucun modele a poser)");
                return false;
            }
            // The cap counts list entries, so grants later hidden by retirement still use up a
            // place.
            if (creaturesOctroyees.Count >= 5)
            {
                Debug.LogWarning($"[BBBUI2] UI2_OCTROI_CREATURE_ROSTER_PLEIN identifiant={identifiant} consequence=aucun-octroi");
                return false;
            }
            // Appended last, then the frozen roster is forgotten so the grant shows up even inside
            // an open frozen block; ConstruireLeRoster marks it as new.
            creaturesOctroyees.Add(identifiant);
            OublierLeRosterFige();
            Debug.Log($"[BBBUI2] UI2_OCTROI creature={identifiant} roster={Roster.Count}");
            return true;
        }

        /// <summary>
        /// Case-insensitive match over owned roster entries; empty or null identifiers return false
        /// without building the roster.
        /// </summary>
        public static bool RosterPossede(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant)) return false;
            var roster = Roster;
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].etat == EtatDeVignette.Possedee &&
                    string.Equals(roster[i].identifiant, identifiant, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>The owned roster entry, or a locked placeholder.</summary>
        public static CreatureDuRoster EntreeDuRoster(string identifiant)
        {
            var roster = Roster;
            for (int i = 0; i < roster.Count; i++)
                if (roster[i].etat == EtatDeVignette.Possedee &&
                    string.Equals(roster[i].identifiant, identifiant, StringComparison.OrdinalIgnoreCase))
                    return roster[i];
            return new CreatureDuRoster { etat = EtatDeVignette.Verrouillee };
        }

        public static string TraitsDe(string identifiant) => EntreeDuRoster(identifiant).traits ?? string.Empty;

        public static string VoeuDe(string identifiant) => EntreeDuRoster(identifiant).voeu ?? string.Empty;

        public static int TierDe(string identifiant) => EntreeDuRoster(identifiant).tier;

        public static readonly string[] CategoriesDeCosmetiques =
        {
            "hats", "shoes", "glasses", "boomerangs",
        };

        /// <summary>
        /// One displayed cosmetic: ownership and equipment come from the served inventory when
        /// loaded, otherwise from demo defaults and local acquisitions; chapeau is the head piece
        /// it selects, or None.
        /// </summary>
        public struct Cosmetique
        {
            public string cle;
            public string categorie;
            public string nom;
            public int rarete;
            public bool possede;
            public bool equipe;
            public HatType chapeau;
        }

        /// <summary>
        /// One entry of the fixed mapping between a catalogue key, its category, the head piece it
        /// selects and its rarity.
        /// </summary>
        public struct CorrespondanceDeContenu
        {
            public string cle;
            public string categorie;
            public HatType chapeau;
            public int rarete;
        }

        static CorrespondanceDeContenu Correspondance(string cle, string categorie, HatType chapeau, int rarete)
        {
            return new CorrespondanceDeContenu
            {
                cle = cle,
                categorie = categorie,
                chapeau = chapeau,
                rarete = rarete,
            };
        }

        public static IList<CorrespondanceDeContenu> CorrespondancesDeContenu => correspondancesDeContenu;

        /// <summary>
        /// Nine mapped keys in display order; the Cosmetiques getter rebuilds its catalogue from
        /// this table on each uncached read.
        /// </summary>
        static readonly UI2Stubs.CorrespondanceDeContenu[] correspondancesDeContenu =
        {
            Correspondance("hat_wizard", CategorieChapeaux, HatType.Wizard, 3),
            Correspondance("hat_straw", CategorieChapeaux, HatType.StrawBoater, 2),
            Correspondance("hat_crown", CategorieChapeaux, HatType.Crown, 5),
            Correspondance("hat_beanie", CategorieChapeaux, HatType.Beanie, 1),
            Correspondance("hat_cap", CategorieChapeaux, HatType.BaseballCapBlue, 2),
            Correspondance("hat_viking", CategorieChapeaux, HatType.Viking, 4),
            Correspondance("glasses_round",     CategorieLunettes, HatType.Glasses,   1),
            Correspondance("glasses_aviators",  CategorieLunettes, HatType.Aviators,  3),
            Correspondance("glasses_snorkel",   CategorieLunettes, HatType.Snorkel,   2),
        };

        // Le journal des pièces servies n'écrit qu'au changement de résultat.
        static int dernierJournalServiAjoutes = -1;
        /// <summary>
        /// Last counts logged for served off-table cosmetics; -1 means nothing logged yet, so the
        /// first non-zero result always logs.
        /// </summary>
        static int dernierJournalServiInconnus = -1;
        static int dernierJournalServiTotal = -1;

        /// <summary>
        /// Catalogue cached while at least one grouped read scope is open; null otherwise.
        /// </summary>
        static IList<Cosmetique> cosmetiquesPourLaPose;
        /// <summary>
        /// Depth of open grouped read scopes; the cache is dropped when it returns to zero.
        /// </summary>
        static int lecturesCosmetiquesImbriquees;
        /// <summary>
        /// Counts uncached catalogue builds, as a diagnostic of how often grouping saves work.
        /// </summary>
        public static int RecompositionsDuCatalogue;

        /// <summary>The cosmetic catalogue with ownership from the served
        /// inventory when online, else the demo defaults.</summary>
        public static IList<Cosmetique> Cosmetiques
        {
            get
            {
                // Inside a grouped read scope, the first build is returned unchanged to every
                // later read, even if ownership changed meanwhile.
                if (cosmetiquesPourLaPose != null) return cosmetiquesPourLaPose;

                RecompositionsDuCatalogue++;
                var objets = new List<Cosmetique>();

                for (int i = 0; i < correspondancesDeContenu.Length; i++)
                {
                    var c = correspondancesDeContenu[i];
                    // Ownership starts from the demo default, which owns every mapped key except
                    // three.
                    objets.Add(new Cosmetique
                    {
                        cle = c.cle,
                        categorie = c.categorie,
                        nom = NomDuChapeau(c.chapeau),
                        rarete = c.rarete,
                        possede = PossessionParDefaut(c.cle),
                        chapeau = c.chapeau,
                    });
                }

                // Local acquisitions then mark matching keys owned; this only lasts when the
                // served inventory and the Vide profile do not overwrite it below.
                if (cosmetiquesAcquis.Count > 0)
                {
                    for (int i = 0; i < objets.Count; i++)
                    {
                        if (objets[i].possede || !cosmetiquesAcquis.Contains(objets[i].cle)) continue;
                        var objet = objets[i];
                        objet.possede = true;
                        objets[i] = objet;
                    }
                }

                // Online with the inventory loaded, served ownership and equipment replace local
                // values entirely, including local acquisitions; unmatched items end up neither
                // owned nor equipped.
                if (BackendEnLigne && backendSnapshot.CosmeticsLoaded)
                {
                    for (int i = 0; i < objets.Count; i++)
                    {
                        var objet = objets[i];
                        var service = TrouverLeCosmetiqueServi(objets[i]);
                        objet.possede = service != null && service.Owned;
                        objet.equipe = service != null && service.Equipped;
                        objets[i] = objet;
                    }
                    // Served items missing from the table are appended before retirement
                    // filtering, so retired served items are removed too.
                    AjouterLesCosmetiquesServisHorsCatalogue(objets);
                    return CataloguePourLaPose(SansLesCosmetiquesRetires(objets));
                }

                // Offline and not populated, every item is shown unowned and unequipped, local
                // acquisitions included.
                if (!DonneesPeuplees)
                {
                    for (int i = 0; i < objets.Count; i++)
                    {
                        var objet = objets[i];
                        objet.possede = false;
                        objet.equipe = false;
                        objets[i] = objet;
                    }
                }

                return CataloguePourLaPose(SansLesCosmetiquesRetires(objets));
            }
        }

        /// <summary>Pendant la portée renvoyée, Cosmetiques sert le même
        /// catalogue au lieu de le recomposer à chaque lecture.</summary>
        public static IDisposable GrouperLesLecturesCosmetiques() => new LectureCosmetique();

        /// <summary>
        /// Scope object returned by GrouperLesLecturesCosmetiques; construction opens one nesting
        /// level and Dispose closes it.
        /// </summary>
        sealed class LectureCosmetique : IDisposable
        {
            bool rendue;

            public LectureCosmetique()
            {
                lecturesCosmetiquesImbriquees++;
            }

            public void Dispose()
            {
                // Guards against a second Dispose of the same scope closing an outer level.
                if (rendue) return;
                rendue = true;
                // Only the outermost scope's closing drops the cache, so nested scopes share one
                // catalogue.
                if (--lecturesCosmetiquesImbriquees == 0) cosmetiquesPourLaPose = null;
            }
        }

        static IList<Cosmetique> CataloguePourLaPose(IList<Cosmetique> catalogue)
        {
            // Stores the result only while a scope is open; outside scopes the catalogue is
            // returned without caching.
            if (lecturesCosmetiquesImbriquees > 0) cosmetiquesPourLaPose = catalogue;
            return catalogue;
        }

        static List<Cosmetique> SansLesCosmetiquesRetires(List<Cosmetique> objets)
        {
            // Looks for at least one served item flagged retired, which turns on the per-item
            // served check below.
            bool retraitServi = false;
            if (BackendEnLigne && backendSnapshot != null && backendSnapshot.CosmeticsLoaded && backendSnapshot.Cosmetics != null)
                for (int i = 0; i < backendSnapshot.Cosmetics.Count; i++)
                    if (backendSnapshot.Cosmetics[i] != null && backendSnapshot.Cosmetics[i].Retired)
                    {
                        retraitServi = true;
                        break;
                    }

            // Fast path: without served retirements and with no local retirement, the same list
            // instance is returned.
            if (!retraitServi && SolvedexContenuRetire.AucunRetrait) return objets;
            var conserves = new List<Cosmetique>(objets.Count);
            int retires = 0;
            for (int i = 0; i < objets.Count; i++)
            {
                // Local retirement rules are consulted by server identifier first; the served flag
                // is checked only for items they keep.
                bool masque = UI2ContenuRetire.CosmetiqueMasque(IdentifiantServeurDuCosmetique(objets[i]));
                if (!masque && retraitServi)
                {
                    var service = TrouverLeCosmetiqueServi(objets[i]);
                    masque = service != null && service.Retired;
                }
                if (masque) retires++;
                else conserves.Add(objets[i]);
            }
            // When nothing was removed, the original list is returned instead of the copy.
            return retires == 0 ? objets : conserves;
        }

        /// <summary>
        /// Appends served inventory items absent from the catalogue when their id names a head
        /// piece, with rarity 0 and served ownership; ids that name no piece are only counted.
        /// </summary>
        static void AjouterLesCosmetiquesServisHorsCatalogue(List<Cosmetique> objets)
        {
            if (backendSnapshot == null || backendSnapshot.Cosmetics == null) return;
            int ajoutes = 0;
            int inconnus = 0;
            for (int i = 0; i < backendSnapshot.Cosmetics.Count; i++)
            {
                var service = backendSnapshot.Cosmetics[i];
                // Null items, empty ids and ids already present by key or server identifier are
                // skipped.
                if (service == null || string.IsNullOrEmpty(service.Id) || DejaAuCatalogue(objets, service.Id))
                    continue;
                var piece = PieceServie(service.Id);
                if (piece == HatType.None) { inconnus++; continue; }
                objets.Add(new Cosmetique
                {
                    cle = service.Id,
                    categorie = CategorieDeLaPiece(piece),
                    nom = NomDuChapeau(piece),
                    rarete = 0,
                    possede = service.Owned,
                    equipe = service.Equipped,
                    chapeau = piece,
                });
                ajoutes++;
            }
            if (ajoutes > 0 || inconnus > 0)
            {
                // Une ligne par changement de résultat, pas par lecture.
                if (ajoutes != dernierJournalServiAjoutes || inconnus != dernierJournalServiInconnus
                    || objets.Count != dernierJournalServiTotal)
                {
                    dernierJournalServiAjoutes = ajoutes;
                    dernierJournalServiInconnus = inconnus;
                    dernierJournalServiTotal = objets.Count;
                    Debug.Log($"[BBBUI2] {CatalogueServiTag} ajoutes={ajoutes} inconnus={inconnus} total={objets.Count}");
                }
            }
        }

        static bool DejaAuCatalogue(List<Cosmetique> objets, string identifiantServi)
        {
            for (int i = 0; i < objets.Count; i++)
                if (string.Equals(IdentifiantServeurDuCosmetique(objets[i]), identifiantServi, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(objets[i].cle, identifiantServi, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Memo of id-to-piece results, including HatType.None for unknown ids, keyed ordinally on
        /// the trimmed id.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, HatType> piecesServiesLues =
            new System.Collections.Generic.Dictionary<string, HatType>(System.StringComparer.Ordinal);

        /// <summary>Résout la pièce servie par un identifiant d'inventaire,
        /// mémorisée par identifiant.</summary>
        public static HatType PieceServie(string identifiantServi)
        {
            // Trimmed first, so " Crown " and "Crown" share one memo entry; an empty result
            // short-circuits to None.
            string pieceDemandee = (identifiantServi ?? string.Empty).Trim();
            if (pieceDemandee.Length == 0) return HatType.None;
            HatType piece;
            // The lock covers lookup and store separately while parsing runs outside it, so two
            // threads reading a new id at once may both parse it and store the same value.
            lock (piecesServiesLues)
                if (piecesServiesLues.TryGetValue(pieceDemandee, out piece)) return piece;
            piece = PieceServieSansMemo(pieceDemandee);
            lock (piecesServiesLues)
                piecesServiesLues[pieceDemandee] = piece;
            return piece;
        }

        static HatType PieceServieSansMemo(string valeur)
        {
            // Parsing non lanceur : une clé inconnue rend HatType.None.
            try
            {
                // Enum.Parse ignores case and also accepts numeric text; IsDefined then turns
                // numbers that name no member into None.
                var piece = (HatType)System.Enum.Parse(typeof(HatType), valeur, ignoreCase: true);
                return System.Enum.IsDefined(typeof(HatType), piece) ? piece : HatType.None;
            }
            catch (System.Exception)
            {
                return HatType.None;
            }
        }

        static readonly System.Collections.Generic.Dictionary<HatType, string> nomsDesPieces =
            new System.Collections.Generic.Dictionary<HatType, string>();

        /// <summary>
        /// Caches each piece's member name, which serves as its server identifier, under a lock.
        /// </summary>
        public static string NomDeLaPiece(HatType piece)
        {
            lock (nomsDesPieces)
            {
                if (nomsDesPieces.TryGetValue(piece, out string nom)) return nom;
                nom = piece.ToString();
                nomsDesPieces[piece] = nom;
                return nom;
            }
        }

        /// <summary>
        /// The three eyewear pieces map to the glasses category and every other piece, None
        /// included, to hats.
        /// </summary>
        public static string CategorieDeLaPiece(HatType piece)
        {
            switch (piece)
            {
                case HatType.Glasses:
                case HatType.Aviators:
                case HatType.Snorkel: return CategorieLunettes;
                default: return CategorieChapeaux;
            }
        }

        /// <summary>The canonical service identifier behind a display object.</summary>
        public static string IdentifiantServeurDuCosmetique(Cosmetique objet) =>
            objet.chapeau == HatType.None ? objet.cle ?? string.Empty : NomDeLaPiece(objet.chapeau);

        /// <summary>
        /// Matches a served item by server identifier or by catalogue key, ignoring case; callers
        /// reach it only after checking that the served inventory list exists.
        /// </summary>
        static UI2BackendCosmetic TrouverLeCosmetiqueServi(Cosmetique objet)
        {
            if (backendSnapshot == null) return null;
            string cle = IdentifiantServeurDuCosmetique(objet);
            for (int i = 0; i < backendSnapshot.Cosmetics.Count; i++)
            {
                var service = backendSnapshot.Cosmetics[i];
                if (service == null || string.IsNullOrEmpty(service.Id)) continue;
                if (string.Equals(cle, service.Id, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(objet.cle, service.Id, StringComparison.OrdinalIgnoreCase))
                    return service;
            }
            return null;
        }

        public static bool AcquerirLeCosmetique(string cle)
        {
            // Unknown keys are refused first, with their own log line.
            if (!TryGetCosmetique(cle, out var objet))
            {
                Debug.LogWarning($"[BBBUI2] UI2_OCTROI_COSMETIQUE_INCONNU cle={(string.IsNullOrEmpty(cle) ? "(vide)" : cle)} consequence=aucun-octroi");
                return false;
            }
            // An authoritative account refuses the grant with two warnings: this one and the
            // generic one from OctroiLocalRefuse.
            if (LeCompteFaitFoi)
            {
                // Tant que le compte fait foi, aucune possession n'est écrite localement.
                Debug.LogWarning($"[BBBUI2] UI2_OCTROI_COSMETIQUE_REFUSE cle={objet.cle} raison=octroi-non-branche consequence=aucun-octroi-le-compte-fait-foi");
                OctroiLocalRefuse("cosmetique", $"cle={objet.cle}");
                return false;
            }
            // Already owned items return false, so each key can only be acquired once while
            // ownership holds.
            if (objet.possede) return false;
            // Takes effect on the next catalogue build; an open grouped read scope keeps serving
            // the cached catalogue until it closes.
            cosmetiquesAcquis.Add(objet.cle);
            Debug.Log($"[BBBUI2] UI2_OCTROI cosmetique={objet.cle} categorie={objet.categorie}");
            return true;
        }

        /// <summary>
        /// Case-insensitive set of locally acquired keys; cleared by ReposerLesOctrois.
        /// </summary>
        static readonly HashSet<string> cosmetiquesAcquis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Demo ownership: everything except hat_cap, hat_viking and glasses_snorkel.
        static bool PossessionParDefaut(string cle) =>
            !string.Equals(cle, "hat_cap", StringComparison.Ordinal) &&
            !string.Equals(cle, "hat_viking", StringComparison.Ordinal) &&
            !string.Equals(cle, "glasses_snorkel", StringComparison.Ordinal);

        /// <summary>
        /// Filters the full catalogue by exact, case-sensitive category name into a new list.
        /// </summary>
        public static IList<Cosmetique> CosmetiquesDe(string categorie)
        {
            var sousListe = new List<Cosmetique>();
            var tous = Cosmetiques;
            for (int i = 0; i < tous.Count; i++)
                if (string.Equals(tous[i].categorie, categorie, StringComparison.Ordinal))
                    sousListe.Add(tous[i]);
            return sousListe;
        }

        /// <summary>
        /// Looks up by catalogue key, then by server identifier, both ignoring case, and finally
        /// among served creations converted into a Cosmetique; a null or empty key fails at once.
        /// </summary>
        public static bool TryGetCosmetique(string cle, out Cosmetique objet)
        {
            objet = default;
            if (string.IsNullOrEmpty(cle)) return false;
            var tous = Cosmetiques;
            for (int i = 0; i < tous.Count; i++)
                if (string.Equals(tous[i].cle, cle, StringComparison.OrdinalIgnoreCase))
                {
                    objet = tous[i];
                    return true;
                }
            // Repli par identifiant serveur.
            for (int i = 0; i < tous.Count; i++)
                if (string.Equals(IdentifiantServeurDuCosmetique(tous[i]), cle, StringComparison.OrdinalIgnoreCase))
                {
                    objet = tous[i];
                    return true;
                }
            if (UI2CreationsServies.TryTrouver(cle, out var servi))
            {
                objet = UI2CreationsServies.CommeCosmetique(servi);
                return true;
            }
            return false;
        }

        /// <summary>Résout un identifiant puis renvoie sa clé de catalogue,
        /// ou une chaîne vide.</summary>
        public static string CleDuCatalogue(string identifiant) => TryGetCosmetique(identifiant, out var cosmetic) ? cosmetic.cle ?? string.Empty : string.Empty;

        /// <summary>Chapeau porté par un identifiant du catalogue serveur,
        /// résolu par le nom du membre de l'enum. Inconnu → HatType.None.</summary>
        public static HatType ChapeauDeLIdentifiantServeur(string identifiantServeur)
        {
            // Case-insensitive lookup by enum member name; unlike PieceServie, numeric text finds
            // nothing here.
            if (string.IsNullOrEmpty(identifiantServeur)) return HatType.None;
            return ChapeauxParNomServeur.TryGetValue(identifiantServeur, out var piece)
                ? piece : HatType.None;
        }

        static Dictionary<string, HatType> ChapeauxParNomServeur
        {
            get
            {
                // Built on first use from every HatType member name, with no lock.
                if (chapeauxParNomServeur != null) return chapeauxParNomServeur;
                var table = new Dictionary<string, HatType>(StringComparer.OrdinalIgnoreCase);
                string[] noms = Enum.GetNames(typeof(HatType));
                for (int i = 0; i < noms.Length; i++)
                    table[noms[i]] = (HatType)Enum.Parse(typeof(HatType), noms[i]);
                chapeauxParNomServeur = table;
                return chapeauxParNomServeur;
            }
        }

        static Dictionary<string, HatType> chapeauxParNomServeur;
        // Nom affiché d'une pièce de chapeau, tel que le catalogue le donne.
        public static string NomDuChapeau(HatType piece)
        {
            // None and pieces missing from CosmeticsCatalog give an empty name; otherwise the
            // English or French catalogue name is chosen by the current language.
            if (piece == HatType.None ||
                !CosmeticsCatalog.TryNomDuChapeau(NomDeLaPiece(piece), out string nomEN, out string nomFR))
                return string.Empty;
            return Selon(nomEN, nomFR);
        }

        public static bool CosmetiquePossede(string cle)
        {
            // Resolved items report their computed ownership; unresolved keys fall back to the raw
            // served inventory.
            if (TryGetCosmetique(cle, out var objet)) return objet.possede;
            return PossessionServie(cle);
        }

        /// <summary>Possession interrogée par identifiant serveur, sans dépendre
        /// du catalogue local.</summary>
        public static bool PossessionServie(string identifiantServeur)
        {
            // False without a snapshot or before the served inventory loads; otherwise the first
            // item with the same id, ignoring case, decides.
            if (string.IsNullOrEmpty(identifiantServeur) || backendSnapshot == null || !backendSnapshot.CosmeticsLoaded)
                return false;
            for (int i = 0; i < backendSnapshot.Cosmetics.Count; i++)
            {
                var cosmetique = backendSnapshot.Cosmetics[i];
                if (cosmetique != null && string.Equals(cosmetique.Id, identifiantServeur, StringComparison.OrdinalIgnoreCase))
                    return cosmetique.Owned;
            }
            return false;
        }

        public static string NomDuCosmetique(string cle)
        {
            // Empty when the key cannot be resolved by TryGetCosmetique.
            return TryGetCosmetique(cle, out var objet) ? objet.nom : string.Empty;
        }

        /// <summary>Head child selected by a cosmetic key.</summary>
        public static HatType ChapeauDuCosmetique(string cle)
        {
            // Resolved items give their piece; other keys are tried as an enum member name.
            if (TryGetCosmetique(cle, out var objet)) return objet.chapeau;
            return ChapeauDeLIdentifiantServeur(cle);
        }

        public struct TeinteDeCreature
        {
            public string cle;
            public string nom;
            public Color couleur;
        }

        /// <summary>
        /// The creature tint swatches offered in the appearance screen.
        /// </summary>
        public static IList<TeinteDeCreature> Teintes
        {
            // Built anew on each read so names follow the current language; the index order is
            // what CouleurDeTeinte relies on.
            get
            {
                var teintes = new List<TeinteDeCreature>();
                teintes.Add(Teinte("teal", Selon("TEAL", "SARCELLE"), 0x4FB8A8));
                teintes.Add(Teinte("coral", Selon("CORAL", "CORAIL"), 0xE06B54));
                teintes.Add(Teinte("plum", Selon("PLUM", "PRUNE"), 0x8C6BC8));
                teintes.Add(Teinte("fern", Selon("FERN", "FOUGÈRE"), 0x9BB24A));
                teintes.Add(Teinte("amber", Selon("AMBER", "AMBRE"), 0xD9A845));
                teintes.Add(Teinte("bone", Selon("BONE", "IVOIRE"), 0xEFE3C8));
                return teintes;
            }
        }

        /// <summary>
        /// The int packs red, green and blue components and is converted by UI2Palette.FromHex.
        /// </summary>
        static TeinteDeCreature Teinte(string cle, string nom, int rrggbb)
        {
            return new TeinteDeCreature
            {
                cle = cle,
                nom = nom,
                couleur = UI2Palette.FromHex(rrggbb),
            };
        }

        /// <summary>The swatch colour at an index, or null when the index
        /// names no swatch.</summary>
        public static Color? CouleurDeTeinte(int index)
        {
            // Index 0 to 5 maps to a swatch; negative or larger indices return null.
            var teintes = Teintes;
            return index < 0 || index >= teintes.Count ? (Color?)null : teintes[index].couleur;
        }

        public struct Coequipier
        {
            public string pseudo;
            public int rang;
            public bool chefDEscouade;
            public bool pret;
            public string creature;
        }

        public static IList<Coequipier> Escouade
        {
            get
            {
                // A single member, the local player as leader and not ready, in every profile.
                var escouade = new List<Coequipier>();
                escouade.Add(new Coequipier
                {
                    pseudo = Pseudo,
                    rang = Rang,
                    chefDEscouade = true,
                    pret = false,
                    creature = CreatureNom,
                });
                return escouade;
            }
        }

        public static IList<string[]> Chat
        {
            // A new empty list on each read.
            get { return new List<string[]>(); }
        }

        /// <summary>
        /// Demonstration round indicator: 2 with populated data, 0 otherwise.
        /// </summary>
        public static int MancheEnCours => DonneesPeuplees ? 2 : 0;

        public static string ModeSelectionne => DonneesPeuplees ? ModeClasseDeRepli : string.Empty;

        /// <summary>
        /// The first mode of the served mode geometry, or the fallback mode key.
        /// </summary>
        public static string ModeClasseAffiche
        {
            get
            {
                // Falls back to ModeClasseDeRepli when the geometry cannot be read; otherwise the
                // first mode's key is used.
                IList<UI2GeometrieDesModes.Mode> geometrie;
                if (!UI2GeometrieDesModes.TryLire(out geometrie))
                    return ModeClasseDeRepli;
                return geometrie[0].cle;
            }
        }

        /// <summary>Loaded ranked/casual metadata for demonstration captures.</summary>
        public static IList<UI2GeometrieDesModes.Mode> GeometrieDesModesDeDemonstration =>
            DonneesPeuplees
                ? UI2GeometrieDesModes.CatalogueLocal
                : new List<UI2GeometrieDesModes.Mode>();

        /// <summary>
        /// Resolves the rank shown for a mode: the displayed ranked mode uses the account's
        /// leaderboard data, other modes use a served per-mode rank, and with populated data three
        /// demo modes have fixed ranks; anything else is an unserved empty rank.
        /// </summary>
        public static RangDeMode RangDansLaFile(string cleDeMode)
        {
            if (string.Equals(cleDeMode, ModeClasseAffiche, StringComparison.Ordinal) &&
                UI2EtatsDeDomaine.Servi(CapabiliteClassement))
            {
                // The rating counts as served when the rating domain is served or the account
                // appears in the loaded leaderboard; otherwise rp is shown as 0 with rpServi
                // false.
                bool coteServie = UI2EtatsDeDomaine.Servi("ranked-rating") || MaCoteDeClassement(out _);
                return new RangDeMode
                {
                    palier = MonPalier,
                    rp = coteServie ? MonRp : 0,
                    rpServi = coteServie,
                    palierCle = ClePalierDuCompte(),
                    palierDeRang = PalierCourant,
                    servi = true,
                };
            }

            // A per-mode rank is used only online, when it reports a served ranking, and while the
            // leaderboard domain is served.
            var rangServi = BackendEnLigne && backendSnapshot != null ? backendSnapshot.RangDuMode(cleDeMode) : null;
            if (rangServi != null && rangServi.ClassementServi && UI2EtatsDeDomaine.Servi(CapabiliteClassement))
            {
                return new RangDeMode
                {
                    palier = string.IsNullOrEmpty(rangServi.PalierCle) ? Selon("PLACEMENT", "PLACEMENT") : rangServi.PalierCle.ToUpperInvariant(),
                    rp = rangServi.CoteServie ? rangServi.Cote : 0,
                    rpServi = rangServi.CoteServie,
                    palierCle = rangServi.PalierCle ?? string.Empty,
                    palierDeRang = UI2LeaderboardRow.PalierDeLaCleServeur(rangServi.PalierCle),
                    servi = true,
                };
            }

            // Without populated data no demo rank is invented; servi false lets the UI show an
            // unranked state.
            if (!DonneesPeuplees)
                return new RangDeMode { palier = string.Empty, rp = 0, palierDeRang = 0, servi = false, rpServi = false };

            // The demo rows for the fallback mode, "duos" and "trios" carry fixed tier names,
            // points and tier keys.
            switch (cleDeMode)
            {
                case ModeClasseDeRepli:
                    return new RangDeMode { palier = Selon("CORAL II", "CORAIL II"), rp = 2150, palierCle = "coral", palierDeRang = UI2LeaderboardRow.PalierDeLaCleServeur("coral"), rpServi = true, servi = true };
                case "duos":
                    return new RangDeMode { palier = Selon("EMERALD I", "ÉMERAUDE I"), rp = 3420, palierCle = "emerald", palierDeRang = UI2LeaderboardRow.PalierDeLaCleServeur("emerald"), rpServi = true, servi = true };
                case "trios":
                    return new RangDeMode { palier = Selon("MASTER I", "MAÎTRE I"), rp = 4980, palierCle = "master", palierDeRang = UI2LeaderboardRow.PalierDeLaCleServeur("master"), rpServi = true, servi = true };
                default:
                    return new RangDeMode { palier = string.Empty, rp = 0, palierDeRang = 0, servi = false, rpServi = false };
            }
        }

        /// <summary>
        /// Tier key of the account's own leaderboard row, or empty when offline, not loaded or the
        /// account is absent from the rows.
        /// </summary>
        static string ClePalierDuCompte()
        {
            if (!BackendEnLigne || !backendSnapshot.LeaderboardLoaded) return string.Empty;
            for (int i = 0; i < backendSnapshot.Leaderboard.Count; i++)
            {
                var entry = backendSnapshot.Leaderboard[i];
                if (entry.AccountId == backendSnapshot.AccountId)
                    return entry.TierKey ?? string.Empty;
            }
            return string.Empty;
        }

        public static IList<LigneDeClassement> Classement
        {
            get
            {
                // Online with a leaderboard, rows come straight from the served entries; positions
                // 1 and 2 get palier 0, every other position palier 1, and only the account's own
                // row carries a creature.
                var lignes = new List<LigneDeClassement>();
                if (BackendEnLigne && backendSnapshot.LeaderboardLoaded)
                {
                    for (int i = 0; i < backendSnapshot.Leaderboard.Count; i++)
                    {
                        var entry = backendSnapshot.Leaderboard[i];
                        bool moi = string.Equals(entry.AccountId, backendSnapshot.AccountId, StringComparison.Ordinal);
                        lignes.Add(new LigneDeClassement
                        {
                            rang = entry.Position,
                            pseudo = entry.DisplayName,
                            rp = entry.RatingPoints,
                            accountId = entry.AccountId,
                            palier = entry.Position > 0 && entry.Position <= 2 ? 0 : 1,
                            palierCle = entry.TierKey,
                            palierDeRang = UI2LeaderboardRow.PalierDeLaCleServeur(entry.TierKey),
                            creature = moi ? CreatureNom : string.Empty,
                            moi = moi,
                        });
                    }
                    return lignes;
                }
                // Offline and not populated, the list stays empty.
                if (!DonneesPeuplees) return lignes;

                // The four arrays are parallel, ten entries each, indexed by the same i.
                var pseudos = new[] { "Zephyros", "Nyxling", "CrimsonOath", "Chapo", "Verdant", "Frostbyte", "BORO", "Stonepaw", "Aquaria", "Lumi" };
                var points = new[] { 5120, 5045, 4380, 4275, 4100, 3980, 3420, 3380, 3150, 2950 };
                var paliers = new[] { 0, 0, 1, 1, 1, 1, 1, 1, 2, 2 };
                var clesDePalier = new[] { "legend", "legend", "master", "master", "master", "master", "master", "master", "emerald", "emerald" };
                var noms = UI2CreatureCatalog.NomsConnus();
                for (int i = 0; i < pseudos.Length; i++)
                {
                    string creature;
                    // The row named "BORO" is the local player and shows the player's creature;
                    // other rows use their own name when it is a catalogue creature, else the
                    // catalogue name at i modulo the catalogue size, or empty.
                    if (pseudos[i] == "BORO") creature = CreatureNom;
                    else if (UI2CreatureCatalog.Connait(pseudos[i])) creature = pseudos[i];
                    else creature = noms.Count > 0 ? noms[i % noms.Count] : string.Empty;
                    lignes.Add(new LigneDeClassement
                    {
                        rang = i + 1,
                        pseudo = pseudos[i],
                        rp = points[i],
                        accountId = CompteDeDemonstration(i + 1),
                        palier = paliers[i],
                        palierCle = clesDePalier[i],
                        palierDeRang = UI2LeaderboardRow.PalierDeLaCleServeur(clesDePalier[i]),
                        creature = creature,
                        moi = pseudos[i] == "BORO",
                    });
                }
                return lignes;
            }
        }

        /// <summary>
        /// Pads 1000 + rank to 32 digits, so rank 1 gives "solvedex_" followed by 28 zeros and
        /// 1001.
        /// </summary>
        public static string CompteDeDemonstration(int rang)
        {
            // For example rank 12 gives 1012, which is padded with 28 zeros to 32 digits.
            string numero = (1000 + rang).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "solvedex_" + new string('0', 32 - numero.Length) + numero;
        }

        public static string MonPalier
        {
            get
            {
                // Online with a leaderboard, the account's own tier key is shown uppercase, or
                // PLACEMENT when the row has no tier key.
                if (BackendEnLigne && backendSnapshot.LeaderboardLoaded)
                    for (int i = 0; i < backendSnapshot.Leaderboard.Count; i++)
                    {
                        var entry = backendSnapshot.Leaderboard[i];
                        if (entry.AccountId == backendSnapshot.AccountId)
                            return string.IsNullOrEmpty(entry.TierKey)
                                ? Selon("PLACEMENT", "PLACEMENT") : entry.TierKey.ToUpperInvariant();
                    }
                // Falls back to the demo tier with populated data, or empty when the account has
                // no row or data is not populated.
                return DonneesPeuplees ? Selon("MASTER I", "MAÎTRE I") : string.Empty;
            }
        }

        /// <summary>
        /// True only online with the leaderboard loaded and the account present; cote then holds
        /// that row's rating points.
        /// </summary>
        public static bool MaCoteDeClassement(out int cote)
        {
            cote = 0;
            if (!BackendEnLigne || backendSnapshot == null || !backendSnapshot.LeaderboardLoaded) return false;
            for (int i = 0; i < backendSnapshot.Leaderboard.Count; i++)
            {
                var entry = backendSnapshot.Leaderboard[i];
                if (entry != null && entry.AccountId == backendSnapshot.AccountId)
                {
                    cote = entry.RatingPoints;
                    return true;
                }
            }
            return false;
        }

        public static int MonRp
        {
            get
            {
                // Precedence: the leaderboard row, then the served rating block, then the demo
                // value 3420 with populated data, else 0.
                if (MaCoteDeClassement(out int cote)) return cote;
                if (BackendEnLigne && backendSnapshot.RatingLoaded) return backendSnapshot.RatingPoints;
                return DonneesPeuplees ? 3420 : 0;
            }
        }

        public static int RpDuPalierSuivant
        {
            get
            {
                // Served next-tier rating threshold when placement data is loaded; otherwise a
                // demo value or 0.
                if (BackendEnLigne && backendSnapshot.PlacementLoaded) return backendSnapshot.NextMinRating;
                return DonneesPeuplees ? 4980 : 0;
            }
        }

        public static string PalierSuivant
        {
            get
            {
                // The next tier key is turned into a product name in the current language; without
                // it, the demo text or empty.
                if (BackendEnLigne && backendSnapshot.PlacementLoaded && !string.IsNullOrEmpty(backendSnapshot.NextTierKey))
                    return UI2SaisonClassee.NomProduitDuRang(backendSnapshot.NextTierKey, UI2Strings.CurrentLanguageCode());
                return DonneesPeuplees ? Selon("GRANDMASTER", "GRAND MAÎTRE") : string.Empty;
            }
        }

        /// <summary>
        /// Remaining placement matches, served when placement is loaded; otherwise equal to
        /// MatchsDePlacementRequis.
        /// </summary>
        public static int MatchsDePlacementRestants => BackendEnLigne && backendSnapshot.PlacementLoaded
            ? backendSnapshot.PlacementMatchesRemaining : MatchsDePlacementRequis;

        /// <summary>
        /// Required placement matches, served when placement is loaded; otherwise 5.
        /// </summary>
        public static int MatchsDePlacementRequis => BackendEnLigne && backendSnapshot.PlacementLoaded
            ? backendSnapshot.PlacementMatchesRequired : 5;

        public static int PalierCourant
        {
            get
            {
                // Tier index from the account's own row's tier key; without that row, 4 with
                // populated data or 0.
                if (BackendEnLigne && backendSnapshot.LeaderboardLoaded)
                    for (int i = 0; i < backendSnapshot.Leaderboard.Count; i++)
                    {
                        var entry = backendSnapshot.Leaderboard[i];
                        if (entry.AccountId == backendSnapshot.AccountId)
                            return UI2LeaderboardRow.PalierDeLaCleServeur(entry.TierKey);
                    }
                return DonneesPeuplees ? 4 : 0;
            }
        }
        /// <summary>
        /// Demonstration region name, empty unless populated.
        /// </summary>
        public static string Region => DonneesPeuplees ? Selon("West Europe", "Europe Ouest") : string.Empty;

        public static string CodeDeLobby
        {
            get
            {
                // Off shows no code; Vide and Peuplee show the runtime code when declared,
                // otherwise the demonstration code.
                if (Current == Profile.Off) return string.Empty;
                return string.IsNullOrEmpty(codeDeLobbyRuntime) ? "ABJX42" : codeDeLobbyRuntime;
            }
        }

        // When online authority has created a joinable room, this is its
        // public join code.
        public static string CodeDeLobbyRuntime => codeDeLobbyRuntime ?? string.Empty;
        public static void DeclarerCodeDeLobbyRuntime(string code)
        {
            // Codes the normaliser rejects are ignored and the previous code stays; accepted codes
            // are stored in canonical form.
            if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(code, out string canonique)) return;
            codeDeLobbyRuntime = canonique;
        }

        /// <summary>Efface le code porté par le salon actuel.</summary>
        public static bool OublierLeCodeDeLobbyRuntime()
        {
            // Returns true only when a code was actually cleared.
            if (string.IsNullOrEmpty(codeDeLobbyRuntime)) return false;
            codeDeLobbyRuntime = null;
            return true;
        }

        public static IList<OccupantDeLobby> Lobby
        {
            get
            {
                // Off gives no seats; Vide gives one empty, ready, local seat; Peuplee gives four
                // seats that the creature forcing may then repaint.
                var sieges = new List<OccupantDeLobby>();
                if (Current == Profile.Off) return sieges;
                sieges.Add(new OccupantDeLobby { occupe = true, pseudo = DonneesPeuplees ? "BORO" : string.Empty, pret = true, moi = true, creature = DonneesPeuplees ? CreatureDeSiegeDeDemonstration(0) : string.Empty });
                if (!DonneesPeuplees) return sieges;
                sieges.Add(new OccupantDeLobby { occupe = true, pseudo = SiegeDuTeamKill, pret = true, creature = CreatureDeSiegeDeDemonstration(1) });
                sieges.Add(new OccupantDeLobby { occupe = true, pseudo = "NASHER", pret = true });
                sieges.Add(new OccupantDeLobby { occupe = true, pseudo = "BRUMBLE", pret = true });
                return ForcerDesCreatures(sieges);
            }
        }

        /// <summary>
        /// Returns the catalogue name at the given rank, or empty when the rank is outside the
        /// catalogue.
        /// </summary>
        static string CreatureDeSiegeDeDemonstration(int rang)
        {
            var noms = UI2CreatureCatalog.NomsConnus();
            return rang >= 0 && noms != null && rang < noms.Count ? noms[rang] : string.Empty;
        }

        /// <summary>
        /// Dev tooling: "SOLVEDEX_UI2_FORCE_CREATURES=&lt;n&gt;" (optionally ":&lt;décalage&gt;")
        /// repaints the first n seats (at most six) with the catalogue's
        /// creatures, cycling from the offset. n &lt;= 0 leaves the
        /// demonstration cast as authored.
        /// </summary>
        public const string ForceCreaturesEnvironmentVariable = "SOLVEDEX_UI2_FORCE_CREATURES";

        static IList<OccupantDeLobby> ForcerDesCreatures(List<OccupantDeLobby> sieges)
        {
            // Reads the count and an optional offset after a colon; a colon at index 0 is not
            // treated as a separator, so ":2" fails to parse and leaves the seats unchanged.
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(ForceCreaturesEnvironmentVariable);
            int decalage = 0;
            if (!string.IsNullOrEmpty(brut))
            {
                int separateur = brut.IndexOf(':');
                if (separateur > 0)
                {
                    int.TryParse(brut.Substring(separateur + 1), out decalage);
                    brut = brut.Substring(0, separateur);
                }
            }
            // A missing, non-numeric or non-positive count returns the seats untouched, and so
            // does an empty catalogue.
            if (string.IsNullOrEmpty(brut) || !int.TryParse(brut, out int nombre) || nombre <= 0)
                return sieges;
            var noms = UI2CreatureCatalog.NomsConnus();
            if (noms.Count == 0) return sieges;

            // Normalises the offset into 0 to count−1 so negative values cycle backwards; e.g.
            // offset −1 with 10 names becomes 9.
            decalage = ((decalage % noms.Count) + noms.Count) % noms.Count;
            // At most six seats are painted; missing seats are added as occupied and ready before
            // painting.
            int combien = Mathf.Min(nombre, 6);
            while (sieges.Count < combien)
                sieges.Add(new OccupantDeLobby { occupe = true, pret = true });
            for (int i = 0; i < combien && i < sieges.Count; i++)
            {
                var occupant = sieges[i];
                occupant.occupe = true;
                occupant.pret = true;
                // Seat i takes the name at (i + offset) modulo the catalogue size and uses it as
                // its displayed name too; e.g. "3:-1" with 10 names paints names 9, 0 and 1.
                occupant.creature = noms[(i + decalage) % noms.Count];
                occupant.pseudo = occupant.creature;
                sieges[i] = occupant;
            }
            Debug.Log($"[BBBUI2] UI2_STUBS_CREATURES_FORCEES sieges={combien} decalage={decalage} castDisponible={noms.Count}");
            return sieges;
        }

        /// <summary>
        /// One lobby seat as shown by the lobby screen; unset fields are false or null.
        /// </summary>
        public struct OccupantDeLobby
        {
            public bool occupe;
            public string pseudo;
            public bool bot;
            public bool pret;
            public bool moi;
            public string creature;
        }

        /// <summary>Standard arena keys.</summary>
        public static readonly string[] CatalogueDArenes = new string[]
        {
            "BambooGrove", "BigRaft", "Bridges", "CircleMaze", "CloudSweep",
            "Clouds", "Courtyard", "Crate", "Donut", "Drift", "Enclosed",
            "Falling", "Falling2", "Forest", "FourCogs", "Henge", "Island",
            "IslandPair", "JungleRuins", "Marketplace", "Maze", "Maze2",
            "MiniIsland", "Mist", "Moving", "Onsen", "Pier", "Pinball", "Pincer",
            "Plants", "Pools", "RaftCrusher", "RaftPair", "RaftSwitches",
            "RaftSwitches2", "Ring", "Rivercrossing", "RollerSweep", "Rooms",
            "Shrine", "SlideTraps", "Spin", "Split", "Square", "Teleportals",
            "Temple", "TempleGarden", "Toaster", "Tracks", "Trap", "TrapIslands",
            "TrapMaze2", "TurnTeleportals", "Turnstile", "Washer", "Wheel",
            "Whisk",
        };

        /// <summary>
        /// Returns the same array instance as CatalogueDArenes.
        /// </summary>
        public static string[] ArenesParDefaut => CatalogueDArenes;

        /// <summary>
        /// English or French name of an arena by the current language, real names first, neutral
        /// numbered label otherwise.
        /// </summary>
        public static string NomDArene(string cle)
        {
            var noms = NomsDArene(cle);
            return Selon(noms[0], noms[1]);
        }

        /// <summary>
        /// Two-element array, English then French; never null because the neutral fallback always
        /// returns a pair.
        /// </summary>
        public static string[] NomsDArene(string cle)
            => NomsReelsDArene(cle) ?? ReplisNeutresDArene(cle);

        /// <summary>Vrais noms bilingues, ou null quand la carte n'en a pas.</summary>
        public static string[] NomsReelsDArene(string cle)
            => NomsDeLaCarte(OnlineRandomMapCatalog.FindCarteByKey(cle));

        /// <summary>Noms par chemin de scène.</summary>
        public static string[] NomsReelsDAreneParScene(string cheminDeScene)
            => NomsDeLaCarte(OnlineRandomMapCatalog.FindCarteByScenePath(cheminDeScene));

        /// <summary>
        /// Null when the map is unknown or has no real names, which lets NomsDArene fall through to
        /// the neutral label.
        /// </summary>
        static string[] NomsDeLaCarte(CarteDuCatalogue carte)
        {
            if (carte == null || !carte.ANomsReels) return null;
            return new[] { carte.NomAnglais, carte.NomFrancais };
        }

        /// <summary>Libellé neutre bilingue numéroté d'après le catalogue.
        /// Les clés inconnues restent sans numéro.</summary>
        public static string RepliNeutreDArene(string cle)
        {
            var noms = ReplisNeutresDArene(cle);
            return Selon(noms[0], noms[1]);
        }

        public static string[] ReplisNeutresDArene(string cle)
        {
            // Numbered from the key's position in CatalogueDArenes, counting from 1 with two
            // digits: the third key gives "ARENA 03"; keys not in the catalogue get an unnumbered
            // label.
            int rang = System.Array.IndexOf(CatalogueDArenes, cle);
            if (rang < 0) return new[] { "ARENA", "ARÈNE" };
            string numero = (rang + 1).ToString("00");
            return new[] { "ARENA " + numero, "ARÈNE " + numero };
        }

        /// <summary>Gameplay scene name for a catalogue key.</summary>
        public static string RenduDArene(string cle) => "Level" + cle;

        public static IList<string[]> ChatDuLobby
        {
            get
            {
                // Two demonstration chat lines with populated data, an empty list otherwise.
                var lignes = new List<string[]>();
                if (!DonneesPeuplees) return lignes;
                lignes.Add(new[] { SiegeDuTeamKill, Selon("ready when you are!", "quand tu veux !") });
                lignes.Add(new[] { "NASHER", Selon("one sec", "deux secondes") });
                return lignes;
            }
        }

        // Le solde ajoute les crédits et retire les consommations locales.
        public static int JetonsDeCreation(int palier) => Mathf.Max(0, JetonsInitiauxDeCreation(palier) + JetonsCredites(palier) - JetonsDepenses(palier));

        /// <summary>
        /// JetonsDeCreation adds local credits to this starting balance and removes local spends,
        /// clamped at zero; e.g. tier 0 with populated data: 3 + 2 credited − 4 spent gives 1. With
        /// a served wallet the start is the served grade balance; demo starts are 1 for tier 1, 0
        /// for tier 2 and 3 for every other tier.
        /// </summary>
        public static int JetonsInitiauxDeCreation(int palier)
        {
            if (UI2Portefeuille.SourceBackend) return UI2Portefeuille.JetonsDuGrade(palier);
            if (!DonneesPeuplees) return 0;
            switch (palier)
            {
                case 1: return 1;
                case 2: return 0;
                default: return 3;
            }
        }

        static int JetonsDepenses(int palier)
        {
            // Tiers outside 0 to 2 have no counter and read as zero spent.
            return palier >= 0 && palier < jetonsDepenses.Length ? jetonsDepenses[palier] : 0;
        }

        static int JetonsCredites(int palier)
        {
            // Same range guard for credited tokens.
            return palier >= 0 && palier < jetonsCredites.Length ? jetonsCredites[palier] : 0;
        }

        /// <summary>Part du solde serveur déjà réservée; 0 sans backend.</summary>
        public static int JetonsDeCreationReserves(int palier) => UI2Portefeuille.SourceBackend ? Mathf.Max(0, UI2Portefeuille.JetonsReservesDuGrade(palier)) : 0;

        /// <summary>Solde moins la part serveur déjà réservée.</summary>
        public static int JetonsDeCreationDisponibles(int palier) => Mathf.Max(0, JetonsDeCreation(palier) - JetonsDeCreationReserves(palier));

        public static bool DepenserUnJetonDeCreation(int palier)
        {
            // Spending needs a tier in 0 to 2, a local wallet and a positive balance; the counter
            // is incremented only after all checks pass.
            if (palier < 0 || palier >= jetonsDepenses.Length || UI2Portefeuille.SourceBackend ||
                JetonsDeCreation(palier) <= 0) return false; jetonsDepenses[palier]++;
            Debug.Log($"[BBBUI2] UI2_JETONS depense palier={palier} reste={JetonsDeCreation(palier)}");
            return true;
        }

        /// <summary>
        /// One counter per tier 0 to 2; ReposerLesJetonsDeCreation zeroes both arrays.
        /// </summary>
        static readonly int[] jetonsDepenses = new int[3];
        static readonly int[] jetonsCredites = new int[3];

        /// <summary>
        /// Credits are allowed only when the account is not authoritative, the tier is 0 to 2 and
        /// the count is positive.
        /// </summary>
        public static bool PeutCrediterDesJetonsDeCreation(int palier, int nombre)
            => !LeCompteFaitFoi && palier >= 0 && palier < jetonsCredites.Length && nombre > 0;

        /// <summary>
        /// Uses PeutCrediterDesJetonsDeCreation as the single gate, so its answer and this method's
        /// result agree.
        /// </summary>
        public static bool CrediterDesJetonsDeCreation(int palier, int nombre)
        {
            if (!PeutCrediterDesJetonsDeCreation(palier, nombre)) return false;
            jetonsCredites[palier] += nombre;
            Debug.Log($"[BBBUI2] UI2_OCTROI jeton palier={palier} +{nombre} solde={JetonsDeCreation(palier)}");
            return true;
        }

        /// Remet à zéro les jetons de création démonstratifs.
        public static void ReposerLesJetonsDeCreation()
        {
            // Zeroes spent and credited counters for every tier together.
            for (int i = 0; i < jetonsDepenses.Length; i++)
            {
                jetonsDepenses[i] = 0; jetonsCredites[i] = 0;
            }
        }

        /// <summary>
        /// One community creation entry; CreationsCommunautaires currently returns no entries.
        /// </summary>
        public struct CreationCommunautaire
        {
            public string identifiant;
            public string nom;
            public string auteur;
            public int palier;
            public int coeurs;
            public string voeu;
            public bool enAvant;
        }

        public static string TraitsDeCreationParDefaut => Selon("BRAVE • SNUGGLY • CURIOUS", "BRAVE • CÂLIN • CURIEUX");
        public static string VoeuDeDemonstration => Selon("a small turquoise dragon with tiny wings and a big heart", "un petit dragon turquoise avec de minuscules ailes et un grand cœur");
        public static string CitationDePalier => Selon("a shy little fox", "un petit renard timide");
        public static string VoeuRefuseDeDemonstration => Selon("the famous mouse from the movies", "la fameuse souris des films");

        /// <summary>
        /// Three suggestions per kind with populated data, in the current language; an empty list
        /// otherwise.
        /// </summary>
        public static IList<string> SuggestionsDeVoeu(bool accessoire)
        {
            var suggestions = new List<string>();
            if (!DonneesPeuplees) return suggestions;
            if (accessoire)
            {
                suggestions.Add(Selon("round explorer glasses", "des lunettes rondes d'explorateur"));
                suggestions.Add(Selon("fluffy cloud boots", "des bottes de nuage tout doux"));
                suggestions.Add(Selon("a paper boat hat", "un chapeau en bateau de papier"));
            }
            else
            {
                suggestions.Add(Selon("a knight teapot", "une théière chevalier"));
                suggestions.Add(Selon("a sleepy volcano turtle", "une tortue volcan endormie"));
                suggestions.Add(Selon("a golden pangolin", "un pangolin doré"));
            }
            return suggestions;
        }

        /// <summary>
        /// A new empty list on each read.
        /// </summary>
        public static IList<CreationCommunautaire> CreationsCommunautaires =>
            new List<CreationCommunautaire>();

        /// Remet à zéro les octrois locaux et le roster forcé.
        public static void ReposerLesOctrois()
        {
            orCredite = 0;
            orDepense = 0;
            cristauxCredites = 0;
            cristauxDepenses = 0;
            cosmetiquesAcquis.Clear();
            creaturesOctroyees.Clear();
            creaturesDeBaseForcees = null;
            // Forgets the frozen roster last so an open frozen block sees the cleared grants and
            // forced base list.
            OublierLeRosterFige();
        }

        public static int MancheDeMatch
        {
            get
            {
                // A published round of 1 or more wins; otherwise 3 with populated data, else 0.
                if (resultatDuJeu != null && mancheDuJeuPubliee >= 1) return mancheDuJeuPubliee;
                return DonneesPeuplees ? 3 : 0;
            }
        }
        /// <summary>
        /// Objective of the last published match; 0 means none, and OublierLeResultatDeMatch resets
        /// it.
        /// </summary>
        static int objectifDuJeu;
        public static int ObjectifDeScore
        {
            get
            {
                // Precedence: the published objective, then (only with populated data) the forced
                // objective, then 7 for team matches and 14 for free-for-all.
                if (resultatDuJeu != null && objectifDuJeu > 0) return objectifDuJeu;
                if (!DonneesPeuplees) return 0;
                if (objectifForce > 0) return objectifForce;
                return MatchEnEquipes ? 7 : 14;
            }
        }
        /// <summary>
        /// Forced demonstration objective between 1 and ObjectifMaximum; 0 means none.
        /// </summary>
        static int objectifForce;
        public static void ArmerLObjectifDeMatch(string valeur)
        {
            int demande;
            // "12" forces 12; empty, non-numeric, below 1 or above 30 clears the forcing to 0.
            if (string.IsNullOrEmpty(valeur) || !int.TryParse(valeur, out demande) || demande < 1 || demande > ObjectifMaximum)
                demande = 0;
            // Unchanged values return early; a change resets the round snapshot and simulates a
            // new one with the new objective.
            if (demande == objectifForce) return;
            objectifForce = demande;
            ReposerLInstantaneDeManche();
            SimulerLInstantaneDeCapture();
        }

        // Profil de capture qui fait apparaître des pénalités de team kill
        // sur le siège CHAPO.
        public const string SiegeDuTeamKill = "CHAPO";

        public const string ProfilTeamKill = "teamkill";
        /// <summary>
        /// When set, the SiegeDuTeamKill seat carries two team kills in the demonstration rows.
        /// </summary>
        static bool profilTeamKill;
        public static bool ProfilDeTeamKillArme => profilTeamKill;

        /// <summary>
        /// Only "teamkill", ignoring case, arms the profile; any other value disarms it. A change
        /// re-simulates the previous round snapshot.
        /// </summary>
        public static void ArmerLesPenalitesDeMatch(string profil)
        {
            bool demande = string.Equals(profil, ProfilTeamKill, StringComparison.OrdinalIgnoreCase);
            if (demande == profilTeamKill) return;
            profilTeamKill = demande;
            ReposerLInstantaneDeManche();
            SimulerLInstantaneDeCapture();
        }

        /// <summary>
        /// Two team kills for the SiegeDuTeamKill seat while the profile is armed, zero for every
        /// other seat.
        /// </summary>
        static int TeamKillsDuSiege(string pseudo)
            => profilTeamKill && pseudo == SiegeDuTeamKill ? 2 : 0;
        /// <summary>
        /// Accepts "reel" or "reel:&lt;offset&gt;", ignoring case; any other value keeps the
        /// nominal seat names.
        /// </summary>
        public const string CastEnvironmentVariable = "SOLVEDEX_UI2_CAST";
        public const string ProfilCastReel = "reel";
        static bool profilCastReel;
        /// <summary>
        /// Cycling offset into the catalogue used when building the cast; forced back to 0 when the
        /// profile is not requested.
        /// </summary>
        static int decalageDuCast;

        // Le nom de chaque siège nominal est figé.
        static readonly string[] SiegesNominaux =
        {
            "BORO", SiegeDuTeamKill, "NASHER", "BRUMBLE", "MYRTLE", "PLOOF",
        };

        // Null tant que le profil n'est pas armé.
        static Dictionary<string, string> castParSiege;

        /// <summary>
        /// True only when the profile is requested and a cast was actually built; an empty
        /// catalogue leaves it false.
        /// </summary>
        public static bool ProfilDeCastReelArme => profilCastReel && castParSiege != null;

        public static void ArmerLeCastDeMatch(string profil)
        {
            bool demande = false;
            int decalage = 0;
            if (!string.IsNullOrEmpty(profil))
            {
                // Splits an optional offset after a colon at index 1 or later; an unparsable
                // offset stays 0.
                string nom = profil;
                int separateur = nom.IndexOf(':');
                if (separateur > 0)
                {
                    int.TryParse(nom.Substring(separateur + 1), out decalage);
                    nom = nom.Substring(0, separateur);
                }
                demande = string.Equals(nom, ProfilCastReel, StringComparison.OrdinalIgnoreCase);
            }
            if (!demande) decalage = 0;
            // Nothing is rebuilt when both the profile and the offset are unchanged.
            if (demande == profilCastReel && decalage == decalageDuCast) return;
            profilCastReel = demande;
            decalageDuCast = decalage;
            ReconstruireLeCastDesSieges();
            ReposerLInstantaneDeManche();
            SimulerLInstantaneDeCapture();
        }

        /// <summary>Attribue aux sièges nominaux des créatures du catalogue,
        /// en cyclant depuis le décalage et sans doublon.</summary>
        static void ReconstruireLeCastDesSieges()
        {
            // Cleared first so a disarmed profile or an empty catalogue leaves no earlier cast
            // behind.
            castParSiege = null;
            if (!profilCastReel) return;
            var casting = UI2CreatureCatalog.NomsConnus();
            if (casting == null || casting.Count == 0)
            {
                Debug.LogWarning($"[BBBUI2] {CastForceTag} detail=catalogue-vide consequence=profil-inerte-les-silhouettes-restent");
                return;
            }

            // Seats whose nominal name is already a catalogue creature, and the player's own
            // creature, are reserved so no other seat receives them; matching ignores case.
            var casting_personnels = new Dictionary<string, string>(StringComparer.Ordinal);
            var casting_utilises = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Les sièges nominaux qui sont déjà une créature du catalogue la réservent.
            for (int i = 0; i < SiegesNominaux.Length; i++)
                if (UI2CreatureCatalog.Connait(SiegesNominaux[i])) casting_utilises.Add(SiegesNominaux[i]);
            string sonSiegeAuPont = CreatureNom;
            if (!string.IsNullOrEmpty(sonSiegeAuPont)) casting_utilises.Add(sonSiegeAuPont);
            // Normalises the offset into the catalogue range so negative offsets wrap; e.g. −1
            // with 3 names starts at index 2.
            int quota = (decalageDuCast % casting.Count + casting.Count) % casting.Count;
            for (int i = 0; i < SiegesNominaux.Length; i++)
            {
                string siege = SiegesNominaux[i];
                // A seat whose own name is reserved keeps it and takes no cast.
                if (casting_utilises.Contains(siege)) continue;
                for (int essai = 0; essai < casting.Count; essai++)
                {
                    // Tries names from the cursor onwards and takes the first unused one,
                    // uppercased; the cursor then moves just past it. With names A, B, C, offset 1
                    // and nothing reserved, seats get B, C and A, and the fourth seat finds none
                    // and keeps its nominal name.
                    string candidate = casting[(quota + essai) % casting.Count].ToUpperInvariant();
                    if (!casting_utilises.Add(candidate)) continue;
                    casting_personnels[siege] = candidate;
                    quota = (quota + essai + 1) % casting.Count;
                    break;
                }
            }
            castParSiege = casting_personnels;
            Debug.Log($"[BBBUI2] {CastForceTag} sieges={casting_personnels.Count} decalage={decalageDuCast} castDisponible={casting.Count}");
        }

        /// <summary>
        /// Null when no cast is armed or the seat received none; PseudoDuSiege and CreatureDuSiege
        /// then fall back.
        /// </summary>
        static string CastDuSiege(string siegeNominal)
        {
            return castParSiege != null && castParSiege.TryGetValue(siegeNominal, out var cast) ? cast : null;
        }

        // Le cast attribue pseudo et créature ensemble.
        static string PseudoDuSiege(string siegeNominal)
            => CastDuSiege(siegeNominal) ?? siegeNominal;

        /// <summary>
        /// Cast name when the seat has one, otherwise the given fallback creature.
        /// </summary>
        static string CreatureDuSiege(string siegeNominal, string repli)
            => CastDuSiege(siegeNominal) ?? repli;

        /// <summary>
        /// Maps a demonstration row id (0 to 5) back to its nominal seat name; other ids give an
        /// empty string.
        /// </summary>
        static string SiegeNominalDuRowID(int rowID)
            => rowID >= 0 && rowID < SiegesNominaux.Length ? SiegesNominaux[rowID] : string.Empty;

        public const string ProfilCouronneEgalite = "egalite";
        public const string ProfilCouronneMajorite = "majorite";

        // Profil de capture : "egalite" met le siège 1 à égalité avec le
        // siège 0, "majorite" les sièges 1 à 3.
        static string profilCouronne = string.Empty;

        public static string ProfilDeCouronneArme => profilCouronne;

        /// <summary>
        /// Only "egalite" or "majorite", ignoring case, are kept; anything else clears the profile.
        /// A change re-simulates the previous round snapshot.
        /// </summary>
        public static void ArmerLaCouronneDeMatch(string profil)
        {
            string demande = string.Empty;
            if (string.Equals(profil, ProfilCouronneEgalite, StringComparison.OrdinalIgnoreCase)) demande = ProfilCouronneEgalite;
            else if (string.Equals(profil, ProfilCouronneMajorite, StringComparison.OrdinalIgnoreCase)) demande = ProfilCouronneMajorite;
            if (demande == profilCouronne) return;
            profilCouronne = demande;
            ReposerLInstantaneDeManche();
            SimulerLInstantaneDeCapture();
        }


        /// <summary>
        /// Seat 1 for a tie, seats 1 to 3 for a majority, null without a crown profile.
        /// </summary>
        static int[] SiegesEgalises()
        {
            if (profilCouronne == ProfilCouronneEgalite) return new[] { 1 };
            if (profilCouronne == ProfilCouronneMajorite) return new[] { 1, 2, 3 };
            return null;
        }

        // Ramène les sièges désignés au total du siège 0.
        static void EgaliserPourLaCouronne(List<LigneDeMatch> lignes)
        {
            // Lifts each designated seat whose total is below seat 0's up to that total by adding
            // points; e.g. seat 0 at 14 and seat 1 at 6 gives seat 1 eight more points and a total
            // of 14. Totals above seat 0 are left alone.
            int[] egalises = SiegesEgalises();
            if (egalises == null || lignes == null || lignes.Count == 0) return;
            int premier = int.MinValue;
            for (int i = 0; i < lignes.Count; i++)
                if (lignes[i].rowID == 0) premier = lignes[i].total;
            // Without a row for seat 0 there is nothing to tie against, so nothing changes.
            if (premier == int.MinValue) return;
            for (int i = 0; i < lignes.Count; i++)
            {
                var ligne = lignes[i];
                if (Array.IndexOf(egalises, ligne.rowID) >= 0 && ligne.total < premier)
                {
                    ligne.points += premier - ligne.total;
                    ligne.total = premier;
                    lignes[i] = ligne;
                }
            }
        }

        /// <summary>
        /// Team count forced for demonstrations: 0 (free-for-all), 2 or 3.
        /// </summary>
        static int equipesForcees;

        public static int NombreDEquipes
        {
            get
            {
                // A published match with a known team count wins over the forced value.
                if (resultatDuJeu == null || equipesDuJeu < 0) return equipesForcees;
                return equipesDuJeu;
            }
        }
        /// <summary>
        /// TeamRosterPolicy decides which counts are team modes, so every team/FFA switch in this
        /// class follows that policy.
        /// </summary>
        public static bool MatchEnEquipes => TeamRosterPolicy.IsTeamMode(NombreDEquipes);

        /// <summary>Vrai quand ces équipes viennent de la partie au lieu d'un forçage.</summary>
        public static bool ModeVientDeLaPartie => resultatDuJeu != null && equipesDuJeu >= 0;
        /// <summary>
        /// Team matches are presented as won by survival, free-for-all matches by score.
        /// </summary>
        public static bool VictoireParSurvie => MatchEnEquipes;

        public const string ModeEquipes = "equipes";
        public const string ModeEquipesTrois = "equipes3";

        // Force a capture into the team presentation. Any other value, or no
        // value at all, leaves the demonstration in FFA.
        public const string ModeDeMatchEnvironmentVariable = "SOLVEDEX_UI2_MATCH";
        public const string GesteDeMatchEnvironmentVariable = "SOLVEDEX_UI2_MATCH_GESTE";

        /// <summary>Dev/probe only: any value but "refus" leaves the refusal
        /// gesture off.</summary>
        public static void ArmerLeGesteDeMatch(string geste)
        {
            // Sets the refusal gesture only for "refus", ignoring case; every other value, null
            // included, turns it off.
            GesteDeRefusDeMatch = string.Equals(geste, "refus", StringComparison.OrdinalIgnoreCase);
        }

        public static bool GesteDeRefusDeMatch { get; private set; }

        public static void ArmerLeModeDeMatch(string mode)
        {
            int demande;
            // "equipes3" gives three teams, "equipes" two, anything else free-for-all; a change
            // re-simulates the round snapshot.
            if (string.Equals(mode, ModeEquipesTrois, StringComparison.OrdinalIgnoreCase)) demande = 3;
            else if (string.Equals(mode, ModeEquipes, StringComparison.OrdinalIgnoreCase)) demande = 2;
            else demande = 0;
            if (demande == equipesForcees) return;
            equipesForcees = demande;
            ReposerLInstantaneDeDemonstration();
        }

        /// <summary>
        /// Resets then re-simulates, so a demonstration change always leaves a fresh previous-round
        /// snapshot consistent with the new settings.
        /// </summary>
        public static void ReposerLInstantaneDeDemonstration()
        {
            ReposerLInstantaneDeManche();
            SimulerLInstantaneDeCapture();
        }

        /// <summary>
        /// Award keys used by index in the demonstration rows and team columns; their order is
        /// significant.
        /// </summary>
        public static readonly string[] TermesDeRecompense =
        {
            "matchaward_mostkills", "matchaward_closesecond", "matchaward_accuratethrows",
            "matchaward_mostdeaths", "matchaward_mostdodges", "matchaward_lastplayerstanding",
        };

        public const string LangueEnvironmentVariable = "SOLVEDEX_UI2_LANGUE";
        public const string LangueTag = "UI2_LANGUE_FORCEE";

        static void ArmerLaLangue()
        {
            string brute = UI2Dev.ReadGuardedEnvironmentVariable(LangueEnvironmentVariable);
            if (string.IsNullOrEmpty(brute)) return;
            string i2Demandee = brute;
            // If the localisation manager throws on the requested code the error is ignored and
            // the raw value is logged; the UI2 string override is applied either way.
            try { LocalizationManager.CurrentLanguageCode = brute; i2Demandee = LocalizationManager.CurrentLanguageCode; }
            catch (Exception) { }
            UI2Strings.OverrideLanguageForTests(brute);
            Debug.Log($"[BBBUI2] {LangueTag} demande={brute} i2={i2Demandee} retenu={UI2Strings.CurrentLanguageCode()}");
        }

        static void ArmerLeForcageDeMatch()
        {
            // All six variables are read first and applied in a fixed order (penalties, cast,
            // crown, objective, mode, gesture); each setter that sees a change re-simulates the
            // round snapshot.
            string mode = UI2Dev.ReadGuardedEnvironmentVariable(ModeDeMatchEnvironmentVariable);
            string geste = UI2Dev.ReadGuardedEnvironmentVariable(GesteDeMatchEnvironmentVariable);
            string objectif = UI2Dev.ReadGuardedEnvironmentVariable(ObjectifEnvironmentVariable);
            string penalites = UI2Dev.ReadGuardedEnvironmentVariable(PenalitesEnvironmentVariable);
            string cast = UI2Dev.ReadGuardedEnvironmentVariable(CastEnvironmentVariable);
            string couronne = UI2Dev.ReadGuardedEnvironmentVariable(CouronneEnvironmentVariable);

            ArmerLesPenalitesDeMatch(penalites);
            ArmerLeCastDeMatch(cast);
            ArmerLaCouronneDeMatch(couronne);
            ArmerLObjectifDeMatch(objectif);
            ArmerLeModeDeMatch(mode);
            ArmerLeGesteDeMatch(geste);
            // Logged only when at least one forcing is active; the objective shown goes through
            // ObjectifDeScore, so it reads 0 unless data is populated.
            if (equipesForcees > 0 || GesteDeRefusDeMatch || objectifForce > 0 || profilTeamKill || profilCastReel || !string.IsNullOrEmpty(profilCouronne))
                Debug.Log($"[BBBUI2] {ForcageDeMatchTag} mode={(equipesForcees > 0 ? ModeEquipes : "melee")} equipes={equipesForcees} objectif={ObjectifDeScore} penalites={(profilTeamKill ? ProfilTeamKill : "aucune")} cast={(ProfilDeCastReelArme ? ProfilCastReel : "nominal")} couronne={(string.IsNullOrEmpty(profilCouronne) ? "nominale" : profilCouronne)} geste={(GesteDeRefusDeMatch ? "refus" : "aucun")}");
        }

        /// <summary>Lignes du match publié, ou le classement de démonstration.</summary>
        public static IList<LigneDeMatch> LignesDeMatch
        {
            get
            {
                // A copy is returned so callers cannot alter the published result.
                if (resultatDuJeu != null) return new List<LigneDeMatch>(resultatDuJeu);
                // A declared unavailability yields an empty list instead of the demonstration
                // table.
                if (ResultatDeMatchIndisponible) return new List<LigneDeMatch>();
                // Demonstration rows are crown-adjusted, sorted by total descending and numbered
                // 1, 2, 3 in order, so ties get distinct ranks here, unlike published results.
                var lignes = LignesNominalesDeMatch();
                EgaliserPourLaCouronne(lignes);
                lignes.Sort((a, b) => b.total.CompareTo(a.total));
                for (int i = 0; i < lignes.Count; i++)
                {
                    var ligne = lignes[i]; ligne.rang = i + 1; lignes[i] = ligne;
                }
                return lignes;
            }
        }

        /// <summary>
        /// Six nominal seats with fixed scores; total is points minus suicides minus team kills,
        /// e.g. the second seat has 8 − 2 − 0 = 6, or 4 with the team-kill profile.
        /// </summary>
        static List<LigneDeMatch> LignesNominalesDeMatch()
        {
            var lignes = new List<LigneDeMatch>();
            if (!DonneesPeuplees) return lignes;
            // The first seat uses the player's creature unless the cast profile assigned it one.
            lignes.Add(Ligne(0, PseudoDuSiege("BORO"), CreatureDuSiege("BORO", CreatureNom), 14, 0, 0, false, 0, false,
                TermesDeRecompense[0], TermesDeRecompense[3], TermesDeRecompense[5]));
            lignes.Add(Ligne(1, PseudoDuSiege(SiegeDuTeamKill), CreatureDuSiege(SiegeDuTeamKill, CreatureDeSiegeDeDemonstration(1)), 8, 2, TeamKillsDuSiege(SiegeDuTeamKill), false, 0, false,
                TermesDeRecompense[4]));
            lignes.Add(Ligne(2, PseudoDuSiege("NASHER"), CreatureDuSiege("NASHER", "NASHER"), 5, 1, 0, false, 0, false,
                TermesDeRecompense[2], TermesDeRecompense[1]));
            lignes.Add(Ligne(3, PseudoDuSiege("BRUMBLE"), CreatureDuSiege("BRUMBLE", "BRUMBLE"), 4, 0, 0, true));
            lignes.Add(Ligne(4, PseudoDuSiege("MYRTLE"), CreatureDuSiege("MYRTLE", "MYRTLE"), 2, 2, 0, true, 0, false,
                TermesDeRecompense[1]));
            lignes.Add(Ligne(5, PseudoDuSiege("PLOOF"), CreatureDuSiege("PLOOF", "PLOOF"), 1, 0, 0));
            return lignes;
        }

        /// <summary>
        /// Builds one row with total computed as points − suicides − teamKills; a null award array
        /// becomes an empty list.
        /// </summary>
        static LigneDeMatch Ligne(int rowID, string pseudo, string creature, int points, int suicides, int teamKills,
            bool bot = false, int equipe = 0, bool absent = false, params string[] recompenses)
        {
            return new LigneDeMatch
            {
                rowID = rowID,
                points = points,
                suicides = suicides,
                teamKills = teamKills,
                total = points - suicides - teamKills,
                pseudo = pseudo,
                creature = creature,
                equipe = equipe,
                bot = bot,
                absent = absent,
                recompenses = new List<string>(recompenses ?? new string[0]),
            };
        }

        /// <summary>Publie les scores réels de la partie.</summary>
        public static bool PublierResultatDuJeu(GameManager source, int siegeLocal)
        {
            // A missing manager or empty score table logs the absence once and publishes nothing,
            // leaving any previous result in place.
            if (source == null || source.matchScores == null || source.matchScores.Count == 0)
            {
                JournaliserAbsenceDeScoreUneFois(CauseScoreAbsent);
                return false;
            }
            scoresDuJeuTampon.Clear();
            // Negative points, suicides and team kills are clamped to zero while total is copied
            // as the score reports it, not recomputed.
            foreach (var paire in source.matchScores)
            {
                var score = paire.Value;
                if (score == null) continue;
                scoresDuJeuTampon.Add(new LigneDeMatch
                {
                    rowID = paire.Key,
                    points = Mathf.Max(0, score.Points),
                    suicides = Mathf.Max(0, score.Suicides),
                    teamKills = Mathf.Max(0, score.TeamKills),
                    total = score.Total,
                });
            }

            var runtime = PlayableOnlineRuntime.Instance;
            var salon = runtime != null ? runtime.CustomGame : null;
            // The catalogue is captured once, at the first publish that sees an online custom
            // game, and reused for later publishes.
            if (salon != null && creaturesDuCast == null)
                creaturesDuCast = UI2CreatureCatalog.NomsConnus();

            siegesDuJeuTampon.Clear();
            if (source.players != null)
            {
                for (int i = 0; i < source.players.Count; i++)
                {
                    var joueur = source.players[i];
                    if (joueur == null) continue;
                    // Served in-game names and room creatures are attached per player; non-human
                    // player types count as bots.
                    siegesDuJeuTampon.Add(new SiegeDuJeu
                    {
                        siege = joueur.playerID,
                        equipe = joueur.team,
                        pseudo = UI2GameBridge.NomServiEnPartie(joueur.playerID) ?? string.Empty,
                        creature = CreatureDuSiegeEnLigne(joueur.playerID, siegeLocal, salon),
                        bot = joueur.playerType != PlayerType.Human,
                    });
                }
            }

            int equipes = 0;
            int objectif = 0;
            // Without a settings manager the match counts as free-for-all with objective 0;
            // otherwise team count is used only when team play is on, and the objective is clamped
            // to 1–30.
            if (Singleton<SettingsManager>.InstanceExists)
            {
                var reglages = Singleton<SettingsManager>.Instance;
                equipes = reglages.teamMatch ? reglages.teamCount : 0;
                objectif = Mathf.Clamp(reglages.matchScoreGoal, 1, ObjectifMaximum);
            }
            return PublierResultatDeMatch(scoresDuJeuTampon, siegesDuJeuTampon, equipes, objectif, siegeLocal, source.roundNumber);
        }

        public static bool PublierResultatDeMatch(IList<LigneDeMatch> scores, IList<SiegeDuJeu> sieges,
            int nombreDEquipes, int objectif, int siegeLocal, int manche)
        {
            if (scores == null || scores.Count == 0)
            {
                JournaliserAbsenceDeScoreUneFois(CauseScoreAbsent);
                return false;
            }
            // In team mode each score row stands for a team: its row id becomes its team and
            // names, creatures and bot flags are blanked; in free-for-all each row takes its
            // seat's label, creature and bot flag.
            int equipes = TeamRosterPolicy.EffectiveTeamCount(nombreDEquipes);
            bool enEquipes = TeamRosterPolicy.IsTeamMode(nombreDEquipes);
            string langue = UI2Strings.CurrentLanguageCode();
            lignesDuJeuTampon.Clear();
            for (int i = 0; i < scores.Count; i++)
            {
                var ligne = scores[i];
                if (enEquipes)
                {
                    ligne.equipe = ligne.rowID;
                    ligne.pseudo = string.Empty;
                    ligne.creature = string.Empty;
                    ligne.bot = false;
                }
                else
                {
                    var siege = SiegeDeRowID(sieges, ligne.rowID);
                    ligne.equipe = 0;
                    ligne.pseudo = EtiquetteDeSiege(ligne.rowID, siege, siegeLocal, langue);
                    ligne.creature = siege.creature ?? string.Empty;
                    ligne.bot = siege.bot;
                }
                // Published rows carry no awards, frame or absence flag.
                ligne.absent = false;
                ligne.recompenses = Array.Empty<string>();
                ligne.cadre = string.Empty;
                lignesDuJeuTampon.Add(ligne);
            }
            if (lignesDuJeuTampon.Count == 0)
            {
                JournaliserAbsenceDeScoreUneFois("lignes-jeu-vides");
                return false;
            }
            // A successful publish re-arms the missing-score warning and clears any declared
            // unavailability.
            absenceScoreJournalisee = false;
            resultatIndisponible = null;

            // Les égalités partagent le même rang.
            lignesDuJeuTampon.Sort((a, b) => b.total.CompareTo(a.total));
            // Equal totals share the rank of their first row: totals 10, 7, 7, 3 get ranks 1, 2,
            // 2, 4.
            int rang = 0;
            int totalPrecedent = int.MinValue;
            for (int i = 0; i < lignesDuJeuTampon.Count; i++)
            {
                var ligne = lignesDuJeuTampon[i];
                if (i == 0 || ligne.total != totalPrecedent) rang = i + 1;
                ligne.rang = rang;
                totalPrecedent = ligne.total;
                lignesDuJeuTampon[i] = ligne;
            }

            // The reusable list is refilled and resultatDuJeu repointed at it, so readers of the
            // previous publish see the new contents.
            resultatDuJeuReutilisable.Clear();
            resultatDuJeuReutilisable.AddRange(lignesDuJeuTampon);
            resultatDuJeu = resultatDuJeuReutilisable;
            siegeLocalDuJeu = siegeLocal;
            equipesDuJeu = enEquipes ? equipes : 0;
            objectifDuJeu = objectif;
            // The local team is looked up from the local seat's entry; a seat missing from the
            // list gives team 0.
            equipeLocaleDuJeu = enEquipes ? SiegeDeRowID(sieges, siegeLocal).equipe : 0;
            if (enEquipes) GrouperLesEquipesDuJeu(resultatDuJeuReutilisable, sieges, equipes, langue, siegeLocal);
            else equipesDuJeuPubliees = null;
            // Runs after the result is stored so a round change snapshots the rows just published.
            MemoriserAuChangementDeManche(manche, objectif);
            Debug.Log($"[BBBUI2] UI2_MATCH_RESULT source=jeu lignes={resultatDuJeu.Count} local={siegeLocalDuJeu} equipes={equipesDuJeu} equipeLocale={equipeLocaleDuJeu} manche={manche} blocs={(equipesDuJeuPubliees != null ? equipesDuJeuPubliees.Count : 0)}");
            return true;
        }

        /// <summary>
        /// Reports the local row of the published match: rank, points as kills, suicides as deaths,
        /// total, creature, round count, row count and how many rows share the local rank (itself
        /// included). Returns false with zeros when nothing is published or no local row is found.
        /// </summary>
        public static bool ResumeDeMatchPourTelemetrie(out int rang, out int kills, out int morts, out int total,
            out string creature, out int manches, out int joueurs, out int exAequo)
        {
            rang = 0;
            kills = 0;
            morts = 0;
            total = 0;
            creature = string.Empty;
            manches = mancheDuJeuPubliee > 0 ? mancheDuJeuPubliee : 0;
            joueurs = 0;
            exAequo = 0;
            if (resultatDuJeu == null || resultatDuJeu.Count == 0) return false;
            joueurs = resultatDuJeu.Count;
            // Team matches locate the local team's row, free-for-all the local seat's row.
            int ligneLocale = equipesDuJeu > 0 ? equipeLocaleDuJeu : siegeLocalDuJeu;
            if (ligneLocale < 0) return false;
            for (int i = 0; i < resultatDuJeu.Count; i++)
            {
                var ligne = resultatDuJeu[i];
                if (ligne.rowID != ligneLocale) continue;
                rang = ligne.rang;
                kills = ligne.points;
                morts = ligne.suicides;
                total = ligne.total;
                creature = ligne.creature ?? string.Empty;
                for (int j = 0; j < resultatDuJeu.Count; j++)
                    if (resultatDuJeu[j].rang == ligne.rang) exAequo++;
                return true;
            }
            return false;
        }

        static void MemoriserAuChangementDeManche(int manche, int objectif)
        {
            // The same round changes nothing; a higher round after round 1 or later stores the
            // rows just published as the snapshot of the previous round number; any other change,
            // such as a first publish or a lower round, resets the snapshot.
            int precedente = mancheDuJeuPubliee;
            if (manche == precedente) return;
            mancheDuJeuPubliee = manche;
            if (precedente >= 1 && manche > precedente)
            {
                MemoriserLInstantaneDeManche(precedente, objectif, equipesDuJeu,
                    equipesDuJeuPubliees == null ? resultatDuJeuReutilisable : null, equipesDuJeuPubliees);
                return;
            }
            ReposerLInstantaneDeManche();
        }

        /// <summary>
        /// Builds one block per team from 1 to the team count: members are the seats with that team
        /// number, and the score is the row whose id equals the team, or a zero row when absent.
        /// </summary>
        static void GrouperLesEquipesDuJeu(IList<LigneDeMatch> lignes, IList<SiegeDuJeu> sieges, int equipes, string langue, int siegeLocal)
        {
            equipesDuJeuReutilisable.Clear();
            for (int e = 1; e <= equipes; e++)
            {
                var membres = new List<MembreDEquipe>();
                if (sieges != null)
                {
                    for (int i = 0; i < sieges.Count; i++)
                    {
                        var siege = sieges[i];
                        if (siege.equipe != e) continue;
                        membres.Add(new MembreDEquipe
                        {
                            pseudo = EtiquetteDeSiege(siege.siege, siege, siegeLocal, langue),
                            creature = siege.creature ?? string.Empty,
                            bot = siege.bot,
                            siege = siege.siege,
                            siegeConnu = true,
                            absent = false,
                            recompenses = new List<string>(),
                        });
                    }
                }
                equipesDuJeuReutilisable.Add(new EquipeDeMatch
                {
                    equipe = e,
                    score = LigneDeRowID(lignes, e, e),
                    membres = membres,
                });
            }
            equipesDuJeuPubliees = equipesDuJeuReutilisable;
        }

        /// <summary>
        /// Returns the row with that id, or a fresh zero row tagged with the given team.
        /// </summary>
        static LigneDeMatch LigneDeRowID(IList<LigneDeMatch> lignes, int rowID, int equipe)
        {
            if (lignes != null)
                for (int i = 0; i < lignes.Count; i++)
                    if (lignes[i].rowID == rowID) return lignes[i];
            return Ligne(rowID, string.Empty, string.Empty, 0, 0, 0, equipe: equipe);
        }

        /// <summary>
        /// Returns the seat entry, or a default with team 0 and empty names when the seat is
        /// unknown.
        /// </summary>
        static SiegeDuJeu SiegeDeRowID(IList<SiegeDuJeu> sieges, int siege)
        {
            if (sieges != null)
                for (int i = 0; i < sieges.Count; i++)
                    if (sieges[i].siege == siege) return sieges[i];
            return new SiegeDuJeu { siege = siege, equipe = 0, pseudo = string.Empty, creature = string.Empty, bot = false };
        }

        /// <summary>
        /// Label order: the served in-game name, then, for the local seat, the player's display
        /// name, then the localised player prefix followed by seat + 1, so seat 2 reads as player
        /// 3.
        /// </summary>
        static string EtiquetteDeSiege(int siege, SiegeDuJeu donnee, int siegeLocal, string langue)
        {
            if (!string.IsNullOrEmpty(donnee.pseudo)) return donnee.pseudo;
            if (siege == siegeLocal)
            {
                string pseudo = Pseudo;
                if (!string.IsNullOrEmpty(pseudo)) return pseudo;
            }
            return UI2Strings.Resolve("ui_player_prefix", langue, "JOUEUR ") + (siege + 1);
        }

        static void JournaliserAbsenceDeScoreUneFois(string cause)
        {
            // Only the first absence after a reset or successful publish is logged.
            if (absenceScoreJournalisee) return;
            absenceScoreJournalisee = true;
            Debug.LogWarning($"[BBBUI2] UI2_MATCH_RESULT source=demo cause={cause}");
        }

        public static void PublierLeParcoursDeDeblocage(float avant, float apres)
        {
            // Negative progress is clamped to 0 and the end is raised to at least the start; e.g.
            // −0.5 and 0.3 give 0 and 0.3.
            deblocageAvant = Mathf.Max(0f, avant);
            deblocageApres = Mathf.Max(deblocageAvant.Value, apres);
            parcoursDeDeblocageConsomme = false;
            Debug.Log($"[BBBUI2] {ParcoursDeDeblocageTag} avant={deblocageAvant.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} apres={deblocageApres.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        /// <summary>
        /// One-shot: the first call after a publish consumes the pair even when it returns false
        /// because progress did not increase (e.g. 0.4 to 0.4).
        /// </summary>
        public static bool TryConsommerLeParcoursDeDeblocage(out float de, out float vers)
        {
            de = 0f;
            vers = 0f;
            if (parcoursDeDeblocageConsomme || !deblocageAvant.HasValue || !deblocageApres.HasValue) return false;
            parcoursDeDeblocageConsomme = true;
            de = deblocageAvant.Value;
            vers = deblocageApres.Value;
            return vers > de;
        }

        public static bool TryLireLaProgressionDeDeblocage(out float progression)
        {
            progression = 0f;
            if (!Singleton<SettingsManager>.InstanceExists) return false;
            var deblocages = Singleton<SettingsManager>.Instance.UnlockedItems;
            if (deblocages == null) return false;
            // Divides the settings' total progress by 1000, e.g. 2500 gives 2.5, clamped at zero;
            // false when the settings or unlock data are missing.
            progression = Mathf.Max(0f, deblocages.totalProgress / 1000f);
            return true;
        }

        /// <summary>
        /// Returns the unlock path to its empty, consumed state.
        /// </summary>
        public static void ReinitialiserLeParcoursDeDeblocagePourLesBancs()
        {
            deblocageAvant = null;
            deblocageApres = null;
            parcoursDeDeblocageConsomme = true;
        }

        public static int RangDeLaPartie
        {
            get
            {
                // Rank of the local row in whatever LignesDeMatch serves, published or
                // demonstration; 0 when no row is local.
                var lignes = LignesDeMatch;
                for (int i = 0; i < lignes.Count; i++)
                    if (EstLaLigneLocale(lignes[i])) return lignes[i].rang;
                return 0;
            }
        }

        /// <summary>
        /// Seat 0 before any publish, so the demonstration's first seat counts as local.
        /// </summary>
        public static int SiegeLocalDeLaPartie => siegeLocalDuJeu < 0 ? 0 : siegeLocalDuJeu;

        public static bool EstLaLigneLocale(LigneDeMatch ligne)
        {
            // For a published team match, the local row is the one whose id equals the local team;
            // before any team is known, no row matches.
            if (ModeVientDeLaPartie && MatchEnEquipes)
                return equipeLocaleDuJeu >= 1 && ligne.rowID == equipeLocaleDuJeu;
            return ligne.rowID == SiegeLocalDeLaPartie;
        }

        /// <summary>
        /// One team block; score holds the team's row, whose points in demonstrations are rounds
        /// won.
        /// </summary>
        public struct EquipeDeMatch
        {
            /// <summary>Rang nominal, de 1 à NombreDEquipes. Jamais un score.</summary>
            public int equipe;

            public LigneDeMatch score;

            public IList<MembreDEquipe> membres;
        }

        /// <summary>
        /// Null until a team match is published; it then points at the reusable list below.
        /// </summary>
        static List<EquipeDeMatch> equipesDuJeuPubliees;
        static readonly List<EquipeDeMatch> equipesDuJeuReutilisable = new List<EquipeDeMatch>();

        /// <summary>Équipes publiées par la partie, ou celles de démonstration.</summary>
        public static IList<EquipeDeMatch> EquipesDeMatch
        {
            get
            {
                // Published teams are returned as a copy; otherwise an empty list when
                // unavailable, else demonstration teams.
                if (equipesDuJeuPubliees != null) return new List<EquipeDeMatch>(equipesDuJeuPubliees);
                return ResultatDeMatchIndisponible ? new List<EquipeDeMatch>() : EquipesDeDemonstration();
            }
        }

        static IList<EquipeDeMatch> EquipesDeDemonstration()
        {
            var equipes = new List<EquipeDeMatch>();
            // Demonstration teams exist only with populated data in a team match.
            if (!DonneesPeuplees || !MatchEnEquipes) return equipes;

            var distributions = new[]
            {
                new[] { "BORO", SiegeDuTeamKill, "NASHER" },
                new[] { "MYRTLE", "PLOOF", "BRUMBLE" },
            };
            var distributionsATroisEquipes = new[]
            {
                new[] { "BORO", SiegeDuTeamKill },
                new[] { "NASHER", "MYRTLE" },
                new[] { "PLOOF", "BRUMBLE" },
            };
            // Three teams use the three-pair distribution, otherwise the two trios; e stops at the
            // number of groups available.
            var distribution = NombreDEquipes >= 3 ? distributionsATroisEquipes : distributions;

            for (int e = 1; e <= NombreDEquipes && e <= distribution.Length; e++)
            {
                var membres = new List<MembreDEquipe>();
                var nominaux = distribution[e - 1];
                for (int i = 0; i < nominaux.Length; i++)
                {
                    membres.Add(new MembreDEquipe
                    {
                        pseudo = PseudoDuSiege(nominaux[i]),
                        creature = (e == 1 && i == 0) ? CreatureNom : CreatureDuSiege(nominaux[i], nominaux[i]),
                        recompenses = RecompensesDeColonne(e, i),
                    });
                }
                equipes.Add(new EquipeDeMatch
                {
                    equipe = e,
                    score = Ligne(e, string.Empty, string.Empty, ManchesGagneesDEquipe(e), 0, 0, equipe: e),
                    membres = membres,
                });
            }
            return equipes;
        }

        /// <summary>
        /// L'état mémorisé à la fin de la manche précédente, ou un état à zéro.
        /// </summary>
        public static InstantaneDeManche InstantaneDeFinDeManche
        {
            // Serves the stored previous-round state when one was memorised, otherwise a zeroed
            // state built from the current rows or teams.
            get { return instantaneMemorise ? instantane : EtatZero(); }
        }

        /// <summary>
        /// Zeroes scores but keeps names and teams, so the end-of-round screen can animate from
        /// zero.
        /// </summary>
        static InstantaneDeManche EtatZero()
        {
            var lignes = new List<LigneDeMatch>();
            var equipes = new List<EquipeDeMatch>();
            if (MatchEnEquipes)
            {
                var colonnes = EquipesDeMatch;
                for (int i = 0; i < colonnes.Count; i++)
                {
                    var colonne = colonnes[i];
                    colonne.score = Ligne(colonne.equipe, string.Empty, string.Empty, 0, 0, 0, equipe: colonne.equipe);
                    equipes.Add(colonne);
                }
            }
            else
            {
                var lignesNominales = LignesDeMatch;
                for (int i = 0; i < lignesNominales.Count; i++)
                {
                    var ligne = lignesNominales[i];
                    ligne.points = 0;
                    ligne.suicides = 0;
                    ligne.teamKills = 0;
                    ligne.total = 0;
                    lignes.Add(ligne);
                }
            }

            return new InstantaneDeManche
            {
                manche = 0,
                objectif = ObjectifDeScore,
                nombreDEquipes = NombreDEquipes,
                lignes = lignes,
                equipes = equipes,
            };
        }

        static bool instantaneMemorise;
        static InstantaneDeManche instantane;

        public struct InstantaneDeManche
        {
            public int manche;
            public int objectif;
            public int nombreDEquipes;
            public IList<LigneDeMatch> lignes;
            public IList<EquipeDeMatch> equipes;
            /// <summary>
            /// Round 0 means no real snapshot; the zero state uses it.
            /// </summary>
            public bool Existe => manche > 0;
        }

        /// <summary>
        /// Copies both lists so later changes to the caller's lists, including the reusable
        /// published list, do not alter the snapshot; negative rounds become 0.
        /// </summary>
        public static void MemoriserLInstantaneDeManche(int manche, int objectif, int nombreDEquipes, IList<LigneDeMatch> lignes, IList<EquipeDeMatch> equipes)
        {
            instantane = new InstantaneDeManche
            {
                manche = Mathf.Max(0, manche),
                objectif = objectif,
                nombreDEquipes = nombreDEquipes,
                lignes = lignes == null ? new List<LigneDeMatch>() : new List<LigneDeMatch>(lignes),
                equipes = equipes == null ? new List<EquipeDeMatch>() : new List<EquipeDeMatch>(equipes),
            };
            instantaneMemorise = true;
            Debug.Log($"[BBBUI2] {InstantaneTag} manche={instantane.manche} lignes={instantane.lignes.Count} equipes={instantane.equipes.Count}");
        }

        /// <summary>
        /// Clears the flag and the stored state together, so InstantaneDeFinDeManche falls back to
        /// the zero state.
        /// </summary>
        public static void ReposerLInstantaneDeManche()
        {
            instantaneMemorise = false;
            instantane = default;
        }

        static void SimulerLInstantaneDeCapture()
        {
            // Only with populated data and a current round above 1; the snapshot is stored as the
            // previous round.
            if (!DonneesPeuplees || MancheDeMatch <= 1) return;
            if (MatchEnEquipes)
            {
                var precedentes = new List<EquipeDeMatch>();
                var colonnes = EquipesDeMatch;
                for (int i = 0; i < colonnes.Count; i++)
                {
                    var colonne = colonnes[i];
                    // Team columns store rounds won one round earlier: team 1 drops from 3 to 2,
                    // the others keep 2 and 1.
                    int gagnees = Mathf.Max(0, ManchesGagneesDEquipe(colonne.equipe) - (colonne.equipe == 1 ? 1 : 0));
                    colonne.score = Ligne(colonne.equipe, string.Empty, string.Empty, gagnees, 0, 0, equipe: colonne.equipe); precedentes.Add(colonne);
                }
                MemoriserLInstantaneDeManche(MancheDeMatch - 1, ObjectifDeScore, NombreDEquipes, null, precedentes);
                return;
            }

            var lignes = new List<LigneDeMatch>();
            var dernieres = LignesNominalesDeMatch();
            for (int i = 0; i < dernieres.Count; i++)
            {
                var ligne = dernieres[i];
                // Each seat's previous-round score is its current score minus the fixed gain of
                // the current round, then the crown adjustment is applied and ranks are renumbered
                // 1 onwards.
                string siege = SiegeNominalDuRowID(ligne.rowID);
                int points = PointsDeLaManchePrecedente(siege, ligne.points);
                int suicides = SuicidesDeLaManchePrecedente(siege, ligne.suicides);
                lignes.Add(Ligne(ligne.rowID, ligne.pseudo, ligne.creature, points, suicides, TeamKillsDuSiege(siege), ligne.bot, ligne.equipe, ligne.absent));
            }
            EgaliserPourLaCouronne(lignes);
            lignes.Sort((a, b) => b.total.CompareTo(a.total));
            for (int i = 0; i < lignes.Count; i++)
            {
                var ligne = lignes[i]; ligne.rang = i + 1; lignes[i] = ligne;
            }
            MemoriserLInstantaneDeManche(MancheDeMatch - 1, ObjectifDeScore, NombreDEquipes, lignes, null);
        }

        // Points gagnés pendant la manche en cours par siège nominal.
        static int PointsDeLaManchePrecedente(string pseudo, int courant)
        {
            // Fixed gains of the current round per nominal seat: 3 for the first, 1 for three
            // others, 0 otherwise; results are clamped at zero, e.g. 14 becomes 11.
            int gain;
            switch (pseudo)
            {
                case "BORO": gain = 3; break;
                case SiegeDuTeamKill: gain = 1; break;
                case "BRUMBLE": gain = 1; break;
                case "PLOOF": gain = 1; break;
                default: gain = 0; break;
            }
            return Mathf.Max(0, courant - gain);
        }

        static int SuicidesDeLaManchePrecedente(string pseudo, int courant)
        {
            // The SiegeDuTeamKill seat and "MYRTLE" each lose one suicide; results are clamped at
            // zero.
            int penalite = pseudo == SiegeDuTeamKill || pseudo == "MYRTLE" ? 1 : 0;
            return Mathf.Max(0, courant - penalite);
        }

        /// <summary>
        /// Team 1 or lower has won 3 rounds, team 2 has won 2, any other team 1.
        /// </summary>
        static int ManchesGagneesDEquipe(int equipe) => equipe <= 1 ? 3 : (equipe == 2 ? 2 : 1);

        static IList<string> RecompensesDeColonne(int equipe, int siege)
        {
            // The first member gets two awards, varying by team; the second gets one; others get
            // none.
            if (siege == 0) return new List<string> { TermesDeRecompense[equipe == 1 ? 0 : 3], TermesDeRecompense[5] };
            if (siege == 1) return new List<string> { TermesDeRecompense[equipe == 1 ? 4 : 1] };
            return new List<string>();
        }

        /// <summary>
        /// Populated data shows demonstration volumes; other profiles show 100.
        /// </summary>
        public static int VolumeGeneral => DonneesPeuplees ? 85 : 100;
        public static int VolumeMusique => DonneesPeuplees ? 70 : 100;
        public static int VolumeEffets => DonneesPeuplees ? 90 : 100;
        public static bool VibrationActive => true;

        /// <summary>
        /// Sets the cached profile and clears token counters and local grants so tests start from a
        /// clean ledger.
        /// </summary>
        public static void OverrideProfileForTests(Profile? profile)
        {
            resolved = profile;
            ReposerLesJetonsDeCreation();
            ReposerLesOctrois();
        }

        /// <summary>
        /// Clears backend, match, token, grant and roster-freeze state here, resets the listed
        /// sibling registries and the forced team count and gesture, then clears the round
        /// snapshot.
        /// </summary>
        public static void ResetForTests()
        {
            resolved = null;
            armed = false;
            backendSnapshot = null;
            dernierEchecBackend = null;
            codeDeLobbyRuntime = null;
            resultatDuJeu = null;
            resultatDuJeuReutilisable.Clear();
            lignesDuJeuTampon.Clear();
            absenceScoreJournalisee = false;
            resultatIndisponible = null;
            siegeLocalDuJeu = -1;
            equipesDuJeu = -1;
            objectifDuJeu = 0;
            equipeLocaleDuJeu = -1;
            equipesDuJeuPubliees = null;
            equipesDuJeuReutilisable.Clear();
            scoresDuJeuTampon.Clear();
            siegesDuJeuTampon.Clear();
            mancheDuJeuPubliee = -1;
            ReposerLesJetonsDeCreation();
            ReposerLesOctrois();
            passesFigees = 0;
            rosterFige = null;
            FigeageActif = true;
            UI2CreatureCatalog.ResetForTests();
            UI2Cosmetiques.ResetForTests();
            UI2CreaturesDeStudio.ResetForTests();
            UI2Progression.ResetForTests();
            UI2CalendrierRetour.ResetForTests();
            UI2Replays.ResetForTests();
            UI2Portefeuille.ResetForTests();
            UI2Profil.ResetForTests();
            UI2SaisonClassee.ResetForTests();
            UI2GeometrieDesModes.ResetForTests();
            UI2CompteAppareil.ResetForTests();
            UI2EtatsDeDomaine.ResetForTests();
            UI2Boutique.ResetForTests();
            UI2CourrierEnDirect.ResetForTests();
            UI2CanalTempsReel.ResetForTests();
            UI2MessagesPrivesEnDirect.ResetForTests();
            UI2SocialEnDirect.ResetForTests();
            equipesForcees = 0;
            GesteDeRefusDeMatch = false;
            ReposerLInstantaneDeManche();
        }

        /// <summary>
        /// One roster tile; identifiant is empty for the Creation tile and the locked placeholder.
        /// </summary>
        public struct CreatureDuRoster
        {
            public string identifiant;
            public EtatDeVignette etat;
            public int tier;
            public string traits;
            public string voeu;
            public bool nouvelle;
        }

        /// <summary>
        /// Possedee marks owned tiles; Creation is the trailing create tile; Verrouillee is the
        /// placeholder for unowned lookups.
        /// </summary>
        public enum EtatDeVignette
        {
            Possedee = 0,
            Creation = 1,
            Verrouillee = 2,
        }

        /// <summary>
        /// One leaderboard row; palier is a coarse group, palierDeRang the tier index from
        /// palierCle.
        /// </summary>
        public struct LigneDeClassement
        {
            public int rang;
            public string pseudo;
            public int rp;
            public int palier;
            public int palierDeRang;
            public string palierCle;
            public bool moi;
            public string accountId;
            public string creature;
        }

        /// <summary>
        /// One result row: rowID is a seat, or a team number in published team matches; total
        /// equals points − suicides − teamKills in rows built by Ligne.
        /// </summary>
        public struct LigneDeMatch
        {
            public int rowID;
            public int points;
            public int suicides;
            public int teamKills;
            public int total;
            public int rang;
            public string pseudo;
            public string creature;
            public int equipe;
            public bool bot;
            public bool absent;
            public IList<string> recompenses;
            public string cadre;
        }

        /// <summary>
        /// One member of a team block; siegeConnu is set only for members taken from a published
        /// match.
        /// </summary>
        public struct MembreDEquipe
        {
            public string pseudo;
            public string creature;
            public bool bot;
            public bool absent;
            public int siege;
            public bool siegeConnu;
            public IList<string> recompenses;
        }

        /// <summary>
        /// Off hides demonstration data and the arming, Vide shows empty values, Peuplee shows
        /// demonstration values.
        /// </summary>
        public enum Profile
        {
            Off = 0,
            Vide = 1,
            Peuplee = 2,
        }

        /// <summary>
        /// Rank shown for one mode; servi false means nothing to show, and rpServi false means rp
        /// is not meaningful.
        /// </summary>
        public struct RangDeMode
        {
            public string palier;
            public int rp;
            public int palierDeRang;
            public string palierCle;
            public bool servi;
            public bool rpServi;
        }

        /// <summary>
        /// One gameplay seat as captured at publish time.
        /// </summary>
        public struct SiegeDuJeu
        {
            public int siege;
            public int equipe;
            public string pseudo;
            public string creature;
            public bool bot;
        }
    }
}
