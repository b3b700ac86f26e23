using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Noms des paliers de generation, un par lettre (D a S).
    /// </summary>
    [Serializable]
    public sealed class GenerationTierNames
    {
        public string D;
        public string C;
        public string B;
        public string A;
        public string S;

        public string Pour(string tier)
        {
            // Lookup trims whitespace and is case-sensitive, so " A" finds A but "a" returns an
            // empty string. A null tier or a tier with no name also returns an empty string.
            switch ((tier ?? string.Empty).Trim())
            {
                case "D": return D ?? string.Empty;
                case "C": return C ?? string.Empty;
                case "B": return B ?? string.Empty;
                case "A": return A ?? string.Empty;
                case "S": return S ?? string.Empty;
                default: return string.Empty;
            }
        }
    }

    public sealed class UI2BackendCapabilityMap
    {
        readonly Dictionary<string, bool> values = new Dictionary<string, bool>(StringComparer.Ordinal);
        readonly Dictionary<string, string> raisonsServies = new Dictionary<string, string>(StringComparer.Ordinal);
        // Les clefs des surfaces d'authentification, ouvertes avant toute session.
        readonly HashSet<string> surfaceDAuth = new HashSet<string>(StringComparer.Ordinal);
        // Celles dont l'usage exige une session deja ouverte.
        readonly HashSet<string> sousSession = new HashSet<string>(StringComparer.Ordinal);

        public bool IsOpen(string key)
        {
            bool value;
            // A key that was never set reads as closed, the same as an explicit false. Use Entries
            // to tell the two apart.
            return !string.IsNullOrEmpty(key) && values.TryGetValue(key, out value) && value;
        }

        public IEnumerable<KeyValuePair<string, bool>> Entries
        {
            get { return values; }
        }

        internal void Set(string key, bool open)
        {
            if (!string.IsNullOrEmpty(key))
            {
                values[key] = open;
            }
        }

        /// <summary>
        /// Ferme la surface ET note la raison de la fermeture.
        /// </summary>
        internal void Fermer(string key, string raison)
        {
            Set(key, false);
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(raison))
            {
                // An empty reason still closes the surface but records nothing, and any reason
                // recorded earlier is kept.
                raisonsServies[key] = raison;
            }
        }

        /// <summary>
        /// La raison pour laquelle la surface est close (ex. "queue_mode_unavailable").
        /// null quand la surface n'a ete fermee avec aucune raison.
        /// </summary>
        public string RaisonServie(string key)
        {
            string raison;
            // The reason stays recorded even if the key is later set open by Set, so read it only
            // for keys that IsOpen reports closed.
            return string.IsNullOrEmpty(key) || !raisonsServies.TryGetValue(key, out raison) ? null : raison;
        }

        /// <summary>
        /// Surface d'authentification : elle est listee dans ClefsPubliques.
        /// </summary>
        internal void SetPublique(string key, bool open)
        {
            Set(key, open);
            if (!string.IsNullOrEmpty(key)) { surfaceDAuth.Add(key); }
        }

        /// <summary>
        /// Surface d'authentification qui necessite une session ouverte.
        /// </summary>
        internal void SetSousSession(string key, bool open)
        {
            // Every key that needs a session is also listed in ClefsPubliques, because the session
            // set is filled on top of the public one.
            SetPublique(key, open);
            if (!string.IsNullOrEmpty(key)) { sousSession.Add(key); }
        }

        /// <summary>
        /// Les surfaces d'authentification posees par la traduction des capacites.
        /// </summary>
        public IEnumerable<string> ClefsPubliques
        {
            get { return surfaceDAuth; }
        }

        /// <summary>
        /// Vrai quand utiliser cette surface exige une session deja ouverte.
        /// </summary>
        public bool ExigeUneSession(string key)
        {
            return !string.IsNullOrEmpty(key) && sousSession.Contains(key);
        }
    }

    public static class UI2BackendCapabilityTranslator
    {
        /// <summary>
        /// La file casual d'un mode n'est servie que si la capacite est ouverte et
        /// que son perimetre ouvre ce mode.
        /// </summary>
        static bool FileCasualServie(UI2BackendCapabilities source, string mode)
        {
            if (!source.casual_queue) { return false; }
            // Serveur publie sans perimetre : FFA seulement.
            if (!source.casual_queue_modes_servis) { return mode == "ffa"; }
            return ModeServiOuvert(source.casual_queue_modes, mode);
        }

        /// <summary>
        /// Une entree de perimetre n'ouvre le mode que si elle a exactement la forme
        /// attendue : 6 joueurs, la taille d'equipe du mode et le nombre d'equipes
        /// correspondant (0 en FFA).
        /// </summary>
        static bool ModeServiOuvert(UI2BackendCasualQueueModes modes, string mode)
        {
            // Any mode other than "ffa" or "duos" reads the trios entry. A null scope, or a
            // missing entry for the mode, keeps the mode closed.
            var cible = modes == null ? null : (mode == "ffa" ? modes.ffa : mode == "duos" ? modes.duos : modes.trios);
            int equipe = UI2ModesScreen.TailleDEquipe(mode);

            bool bonneForme = cible != null
                && cible.enabled
                && cible.players == 6
                && cible.team_size == equipe;
            // For example, a duos entry only opens with players 6, team_size equal to
            // TailleDEquipe("duos") and team_count 3. Trios needs team_count 2, and FFA needs
            // team_count 0. Any other shape keeps the mode closed.
            return bonneForme && cible.team_count == (mode == "ffa" ? 0 : mode == "duos" ? 3 : 2);
        }

        /// <summary>
        /// File classee par mode de jeu : la capacite doit etre ouverte et son
        /// perimetre servi doit ouvrir ce mode.
        /// </summary>
        static bool FileClasseeServie(UI2BackendCapabilities source, string mode)
        {
            // Unlike casual queues, ranked has no FFA-only fallback. If the server serves no
            // ranked scope, every ranked queue is closed.
            return source.matchmaking_ranked
                && source.ranked_queue_modes_servis
                && ModeServiOuvert(source.ranked_queue_modes, mode);
        }

        public static bool Sert(string[] servis, string fournisseur)
        {
            if (servis == null || string.IsNullOrEmpty(fournisseur)) { return false; }
            for (int i = 0; i < servis.Length; i++)
            {
                // The match trims both sides and ignores case, so " Steam" and "steam" count as
                // the same provider. Null entries are skipped.
                if (servis[i] != null && string.Equals(servis[i].Trim(), fournisseur.Trim(), StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Journalise chaque fournisseur servi que ce client ne connait pas
        /// (UI2_SOCIAL_FOURNISSEUR_INCONNU) : aucun bouton ne lui est pose.
        /// </summary>
        public static void JournaliserLesFournisseursInconnus(string[] servis)
        {
            if (servis == null) { return; }
            for (int i = 0; i < servis.Length; i++)
            {
                string inconnu = (servis[i] ?? string.Empty).Trim();
                // Blank entries and known providers are skipped. Only unknown names are logged,
                // once per occurrence, so a duplicate unknown name logs twice.
                if (inconnu.Length == 0 || Sert(UI2Auth.FournisseursSociauxConnus, inconnu)) { continue; }
                Debug.LogWarning("[BBBUI2] UI2_SOCIAL_FOURNISSEUR_INCONNU"
                    + " fournisseur=" + inconnu
                    + " connus=" + string.Join(",", UI2Auth.FournisseursSociauxConnus)
                    + " consequence=ignore (aucune plaque inventee)");
            }
        }

        /// <summary>
        /// Un mode demande pose sa surface ; s'il serait ouvert mais que le serveur
        /// a ferme le mode de jeu, la surface est fermee avec la raison "mode_closed".
        /// </summary>
        static void PoserLeMode(UI2BackendCapabilityMap result, string clef, bool drapeau, UI2BackendCapabilities source, string mode)
        {
            // A mode closed by the server wins over an open flag, and the reason is recorded. A
            // flag that is already false sets the surface closed with no reason, leaving callers
            // to add one.
            if (drapeau && UI2ModesDeJeu.EstFermeDans(source.game_modes, mode)) { result.Fermer(clef, "mode_closed"); return; }
            result.Set(clef, drapeau);
        }

        public static UI2BackendCapabilityMap Translate(UI2BackendCapabilities source)
        {
            var result = new UI2BackendCapabilityMap();
            // A null source gives an empty map, where every IsOpen call returns false and no
            // reasons are recorded.
            if (source == null) { return result; }

            PoserLeMode(result, "ranked_queue_ffa", FileClasseeServie(source, "ffa"), source, "ranked");
            PoserLeMode(result, "ranked_queue_duos", FileClasseeServie(source, "duos"), source, "ranked");
            PoserLeMode(result, "ranked_queue_trios", FileClasseeServie(source, "trios"), source, "ranked");
            // The aggregate "ranked" surface opens when any one of the three ranked queues is
            // served, and is still closed with "mode_closed" when the server closes the ranked
            // game mode.
            PoserLeMode(result, "ranked", FileClasseeServie(source, "ffa") || FileClasseeServie(source, "duos") || FileClasseeServie(source, "trios"), source, "ranked");
            // Une surface de file non ouverte doit dire POURQUOI.
            foreach (string clef in new[] { "ranked_queue_ffa", "ranked_queue_duos", "ranked_queue_trios", "ranked" })
            {
                if (!result.IsOpen(clef) && result.RaisonServie(clef) == null) { result.Fermer(clef, "queue_mode_unavailable"); }
            }
            PoserLeMode(result, "casual_queue", FileCasualServie(source, "ffa"), source, "casual");
            PoserLeMode(result, "casual_queue_duos", FileCasualServie(source, "duos"), source, "casual");
            PoserLeMode(result, "casual_queue_trios", FileCasualServie(source, "trios"), source, "casual");
            // Mode non servi : la surface existe fermee, avec une raison.
            foreach (string clef in new[] { "casual_queue_duos", "casual_queue_trios" })
            {
                if (!result.IsOpen(clef) && result.RaisonServie(clef) == null) { result.Fermer(clef, "queue_mode_unavailable"); }
            }
            PoserLeMode(result, "party_queue", source.party_queue, source, "casual");
            PoserLeMode(result, "ranked_party_queue", source.ranked_party_queue, source, "ranked");
            // The ranked party queue gets its own reason, "party_queue_disabled", which only
            // applies when no "mode_closed" reason was already recorded.
            if (!result.IsOpen("ranked_party_queue") && result.RaisonServie("ranked_party_queue") == null) { result.Fermer("ranked_party_queue", "party_queue_disabled"); }
            PoserLeMode(result, "custom_lobby", source.matchmaking_custom && source.session_directory, source, "custom");

            result.Set("shop", source.economy);
            result.Set("shop_gifting", source.shop_gifting);
            result.Set("real_money", source.real_money);
            result.Set("season_pass", source.season);
            result.Set("leaderboard", source.leaderboard);
            result.Set("leaderboard_per_mode", source.leaderboard_per_mode);
            result.Set("profile_stats", source.profile_stats);
            result.Set("match_history", source.match_history);
            result.Set("match_receipts", source.match_receipts);
            result.Set("player_blocks", source.player_blocks);
            result.Set("chat_lobby", source.chat_lobby);
            result.Set("chat", source.chat);
            result.Set("party", source.party);
            result.Set("social_friends", source.social_friends);
            result.Set("presence", source.presence);
            result.Set("social_invitations", source.social_invitations);
            result.Set("dm", source.dm);
            result.Set("loadout_sharing", source.loadout_sharing);
            result.Set("cross_account_character_packages", source.cross_account_character_packages);
            result.Set("cross_account_cosmetic_packages", source.cross_account_cosmetic_packages);
            result.Set("display_name_change", source.display_name_change);
            result.Set("feedback_submit", source.feedback_submit);
            result.Set("social_mailbox", source.social_mailbox);
            result.Set("realtime", source.realtime);
            // La telemetrie suit capabilities.telemetry ; PUBLIQUE, elle ne demande
            // aucune session.
            result.SetPublique("telemetry", source.telemetry);
            result.Set("collection", source.inventory);
            result.Set("creatures", source.inventory);
            result.Set("creation", source.character_generation);
            // Without a served gallery flag, the gallery falls back to the cross-account character
            // package capability.
            result.Set("gallery", source.gallery_servie ? source.gallery : source.cross_account_character_packages);
            // La publication n'est posee que si le serveur sert son drapeau.
            if (source.gallery_publish_servie) { result.Set("gallery_publish", source.gallery_publish); }
            result.SetPublique("password_reset", source.email_service);
            result.SetPublique("social_login", source.social_login);
            // Chaque fournisseur connu a SA surface, ouverte seulement si le serveur
            // le sert.
            for (int i = 0; i < UI2Auth.FournisseursSociauxConnus.Length; i++)
            {
                string fournisseur = UI2Auth.FournisseursSociauxConnus[i];
                // A provider's surface needs both the general social_login flag and the provider
                // in the served list. Every known provider gets a surface, even when it is closed.
                result.SetPublique(UI2Auth.CapaciteSocialeDe(fournisseur), source.social_login && Sert(source.social_providers, fournisseur));
            }
            // This runs after the known surfaces are set, so unknown providers only produce a
            // warning and never a surface.
            JournaliserLesFournisseursInconnus(source.social_providers);
            // Email verification goes through the same email_service flag as password reset, but
            // it is marked as needing an open session.
            result.SetSousSession("email_verification", source.email_service);
            result.SetPublique("email_login_code", source.email_login_code);
            result.SetPublique("account_register", source.email_account_link);
            result.SetPublique("account_link", source.email_account_link);
            return result;
        }
    }



    public sealed class UI2BackendLeaderboardEntry
    {
        public int Position;
        public string AccountId;
        public string DisplayName;
        public int RatingPoints;
        public int GamesPlayed;
        public bool Ranked;
        public string TierKey;
        public string Handle;
    }

    /// <summary>
    /// Le rang d'un compte dans un mode de jeu. ClassementServi = le serveur a servi
    /// un classement pour ce mode ; CoteServie = la cote est connue.
    /// </summary>
    public sealed class UI2BackendRangDeMode
    {
        public string Mode;
        public bool ClassementServi;
        public string PalierCle;
        public bool CoteServie;
        public int Cote;
        public int Parties;
    }

    /// <summary>
    /// Un cosmetique possede tel que le serveur le sert.
    /// </summary>
    public sealed class UI2BackendCosmetic
    {
        public string Id;
        public int Rarete;
        public bool Owned;
        public bool Equipped;
        public bool Retired;
    }

    public sealed class UI2BackendMailboxItem
    {
        public string Id;
        public string Kind;
        public string Category;
        public string TitleKey;
        public string TitleFallback;
        public string BodyKey;
        public string BodyFallback;
        /// <summary>
        /// Le titre et le corps dans les langues servies. null = le serveur n'en a
        /// servi aucune.
        /// </summary>
        public UI2TexteServi Titles;
        public UI2TexteServi Bodies;
        public string RewardKind;
        public string RewardReference;
        public int RewardAmount;
        /// <summary>
        /// La reference du message servie par le serveur.
        /// </summary>
        public string Reference = string.Empty;
        public bool Claimed;
        /// <summary>
        /// Vrai quand l'etat de lecture du message est connu.
        /// </summary>
        public bool LectureConnue;
        /// <summary>
        /// Vrai quand le message a ete lu.
        /// </summary>
        public bool Lu;
    }

    public sealed class UI2BackendQuest
    {
        public string Id;
        public string Title;
        /// <summary>Le titre dans toutes les langues servies.</summary>
        public UI2TexteServi Titles;
        public string Cadence;
        public int Target;
        public int Progress;
        public bool Completed;
        public bool Claimed;
        public bool Claimable;
    }

    /// <summary>
    /// Etat consomme depuis le backend. Chaque champ Loaded separe une
    /// valeur absente d'un vrai zero renvoye par le serveur.
    /// </summary>
    public sealed class UI2BackendSnapshot : IUI2PortefeuilleProvider, IUI2ProfilProvider, IUI2ProgressionProvider, IUI2BoutiqueProvider, IUI2CompteProvider, IUI2SaisonClasseeProvider, IUI2GeometrieDesModesProvider
    {
        public bool IsOnline;
        public string AccountId;
        public string AccountType;
        public string DisplayName;
        public string Handle = string.Empty;
        public string Tag = string.Empty;
        public string SelectedCreature;
        /// <summary>
        /// La poignee de connexion servie par le serveur. Vide quand elle n'est pas servie.
        /// </summary>
        public string PoigneeDeConnexion = string.Empty;
        public UI2BackendCapabilities Capabilities;

        public bool AccountLoaded;
        public UI2CompteAppareil.DonneesCompte Account;
        public UI2CalendrierRetour.Donnees CalendrierRetour;
        /// <summary>
        /// Les fournisseurs sociaux lies au compte. Vide tant que le serveur n'en sert aucun.
        /// </summary>
        public string[] FournisseursLies = new string[0];
        public bool CredentialsLues;
        /// <summary>Le serveur possede un secret de connexion locale.</summary>
        public bool AUnMotDePasse;
        /// <summary>Le serveur a clairement repondu sur la poignee de connexion.</summary>
        public bool PoigneeDeConnexionLue;
        public bool AdresseVerifiee;
        public bool WalletLoaded;
        public int WalletSoft;
        /// <summary>
        /// These flat wallet fields sit alongside Wallet. TryLirePortefeuille only reads Wallet, so
        /// both have to be filled for the views to agree.
        /// </summary>
        public int WalletPremium;
        public int WalletGenerationTokens;
        /// <summary>
        /// Le portefeuille complet ; les trois champs plats ci-dessus en restent la
        /// vue sans dependance.
        /// </summary>
        public UI2Portefeuille.Donnees Wallet;
        public bool ProgressionLoaded;
        public int Xp;
        public int Level;
        public int NextLevelXp;
        public bool StatsLoaded;
        public int FfaMatches;
        public int FfaTop1;
        public int FfaPodiums;
        public float FfaWinRate;
        public int SquadMatches;
        public int SquadWins;
        public float SquadWinRate;
        public bool HistoryLoaded;
        public int HistoryCount;
        public readonly List<UI2Profil.EntreeDHistorique> History = new List<UI2Profil.EntreeDHistorique>();
        public bool RankedModesLoaded;
        public readonly List<UI2GeometrieDesModes.Mode> RankedModes = new List<UI2GeometrieDesModes.Mode>();
        public bool LeaderboardLoaded;
        public readonly List<UI2BackendLeaderboardEntry> Leaderboard = new List<UI2BackendLeaderboardEntry>();
        /// <summary>
        /// Le rang serveur de chaque mode ; un mode absent n'a pas de rang.
        /// </summary>
        public readonly List<UI2BackendRangDeMode> RangsParMode = new List<UI2BackendRangDeMode>();
        public bool RatingLoaded;
        public int RatingPoints;
        public int RatingGames;
        public bool PlacementLoaded;
        public int PlacementMatchesRemaining;
        public int PlacementMatchesRequired;
        public string NextTierKey;
        public int NextMinRating;
        public bool RankedSeasonLoaded;
        public UI2SaisonClassee.Donnees RankedSeason;
        public bool ShopLoaded;
        public int ShopItemCount;
        public bool ShopEndsAtLoaded;
        public DateTime ShopEndsAtUtc;
        /// <summary>
        /// Le debut de l'offre de la boutique ; false tant que le serveur ne le sert pas.
        /// </summary>
        public bool ShopStartsAtLoaded;
        public DateTime ShopStartsAtUtc;
        public readonly List<UI2Boutique.Article> ShopArticles = new List<UI2Boutique.Article>();
        public bool ShopFreebieClaimed;
        /// <summary>false tant que la rotation n'est pas servie.</summary>
        public bool RotationLoaded;
        public bool RotationEndsAtLoaded;
        public DateTime RotationEndsAtUtc;
        public readonly List<UI2Boutique.Article> Rotation = new List<UI2Boutique.Article>();
        /// <summary>Vitrine et etageres du catalogue.</summary>
        public readonly List<UI2Boutique.Article> RewardShowcase = new List<UI2Boutique.Article>();
        public bool RewardShowcaseLoaded;
        public bool RewardShowcaseEndsAtLoaded;
        public DateTime RewardShowcaseEndsAtUtc;
        public readonly List<UI2Boutique.SetDeLEtagere> SetShelf = new List<UI2Boutique.SetDeLEtagere>();
        public bool SetShelfLoaded;
        public readonly List<UI2Boutique.Offre> CreditPacks = new List<UI2Boutique.Offre>();
        public readonly List<UI2Boutique.ProduitDeJeton> TokenProducts = new List<UI2Boutique.ProduitDeJeton>();
        public bool CatalogLoaded;
        /// <summary>L'offre de bienvenue est proposee au compte.</summary>
        public bool StarterOfferEligible;
        /// <summary>Les taux d'affichage servis par le serveur.</summary>
        public UI2TauxDAffichage TauxDAffichage;
        public bool CosmeticsLoaded;
        /// <summary>
        /// Les cosmetiques possedes, tels que le serveur les sert.
        /// </summary>
        public readonly List<UI2BackendCosmetic> Cosmetics = new List<UI2BackendCosmetic>();
        /// <summary>La creature pour laquelle Cosmetics a ete servi ; vide = rien de servi.</summary>
        public string CosmeticsCreature = string.Empty;
        /// <summary>Les reglages du visage servis pour les cosmetiques.</summary>
        public SOLVEDEX.Net.Skeleton.ReglagesDuVisageV30 CosmeticFaceSettings;
        /// <summary>Les placements confirmes par le serveur, par clef.</summary>
        public readonly System.Collections.Generic.Dictionary<string, SOLVEDEX.Net.Skeleton.CosmeticPlacement> CosmeticPlacements
            = new System.Collections.Generic.Dictionary<string, SOLVEDEX.Net.Skeleton.CosmeticPlacement>(System.StringComparer.Ordinal);
        /// <summary>Les creations generees equipees, telles que le serveur les sert.</summary>
        public readonly Dictionary<string, string> CosmeticGeneratedEquipped = new Dictionary<string, string>(StringComparer.Ordinal);
        public readonly List<UI2CreationsServies.Creation> CosmeticGenerated = new List<UI2CreationsServies.Creation>();
        /// <summary>Les creations generees dont la suppression est confirmee.</summary>
        public readonly System.Collections.Generic.HashSet<string> CosmeticGeneratedRevoked
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        public bool InventoryLoaded;
        public int InventoryItemCount;
        public bool MailboxLoaded;
        public bool MailboxHasNext;
        public int MailboxPage;
        public bool MailboxSummaryLoaded;
        public int MailboxTotal;
        public int MailboxUnread;
        public int MailboxUnclaimed;
        public readonly List<UI2BackendMailboxItem> Mailbox = new List<UI2BackendMailboxItem>();
        public bool SeasonLoaded;
        public bool SeasonActive;
        /// <summary>
        /// True = le serveur a explicitement repondu qu'il n'y a pas de saison.
        /// </summary>
        public bool SeasonAbsente;
        /// <summary>
        /// Le titre de la saison courante dans les langues servies.
        /// </summary>
        public UI2TexteServi SeasonTitres;
        public string SeasonTitle;
        public int SeasonReachedTiers;
        public int SeasonTotalTiers;
        public bool PassLoaded;
        public bool PremiumPassOwned;
        public UI2Progression.ResumePasse Pass;
        /// <summary>
        /// Le libelle d'un palier du parcours : le repli et ses libelles dans les
        /// langues servies.
        /// </summary>
        public struct LibelleDePalier
        {
            public string repli;
            public UI2TexteServi libelles;
        }

        public readonly List<LibelleDePalier> LibellesDesPaliers = new List<LibelleDePalier>();
        public bool QuestsLoaded;
        public readonly List<UI2BackendQuest> Quests = new List<UI2BackendQuest>();
        /// <summary>Les titres des defis dans les langues servies, indexes par cle de defi.</summary>
        public readonly Dictionary<string, UI2TexteServi> TitresDesQuetes
            = new Dictionary<string, UI2TexteServi>(StringComparer.Ordinal);

        public readonly List<UI2Progression.Defi> DailyQuests = new List<UI2Progression.Defi>();
        public readonly List<UI2Progression.Defi> WeeklyQuests = new List<UI2Progression.Defi>();
        public readonly List<UI2Progression.Defi> SeasonQuests = new List<UI2Progression.Defi>();
        public readonly List<UI2Progression.Recompense> PassRewards = new List<UI2Progression.Recompense>();
        public readonly List<UI2Progression.PalierDePrestige> Prestige = new List<UI2Progression.PalierDePrestige>();
        public bool PrestigeServi;
        public int PrestigeNiveauCourant;
        public int PrestigeXpParNiveau;
        public UI2EtatDesSucces Succes = UI2EtatDesSucces.NonServi;
        public UI2PisteDesNiveaux PisteDesNiveaux = UI2PisteDesNiveaux.NonServie;

        static readonly List<UI2Progression.Defi> CadenceInconnue = new List<UI2Progression.Defi>();

        public string[] LiaisonsSociales
        {
            // Never returns null, so callers can take Length straight away.
            get { return FournisseursLies ?? new string[0]; }
        }

        /// <summary>Le titre d'un defi dans la langue demandee : le serveur s'il a
        /// parle, le texte local sinon, le repli du defi en dernier recours.</summary>
        public string TitreDuDefi(UI2Progression.Defi defi, string langue, Func<string> local)
        {
            UI2TexteServi servi;
            // A challenge with no key, or one the server gave no title for, resolves with empty
            // served text, so the local text is used, or the challenge fallback when local is
            // null.
            if (string.IsNullOrEmpty(defi.clef) || !TitresDesQuetes.TryGetValue(defi.clef, out servi)) { servi = default(UI2TexteServi); }
            return UI2TextesServis.Resoudre(servi, langue, local ?? (() => defi.repli));
        }

        /// <summary>Le libelle d'un palier du parcours dans la langue demandee.</summary>
        public string LibelleDuPalier(int palier, string terme, string repli, string langue)
        {
            // A tier outside 1..Count, which covers tiers starting at 1 and an empty list,
            // resolves with no served text and falls back to the given default.
            if (palier < 1 || palier > LibellesDesPaliers.Count) { return UI2TextesServis.Resoudre(default(UI2TexteServi), terme, repli, langue); }
            LibelleDePalier entree = LibellesDesPaliers[palier - 1];
            // An entry's own fallback wins over the caller's. The caller's fallback is used only
            // when the entry's is empty.
            return UI2TextesServis.Resoudre(entree.libelles, terme, string.IsNullOrEmpty(entree.repli) ? repli : entree.repli, langue);
        }

        public bool TryLirePortefeuille(out UI2Portefeuille.Donnees donnees)
        {
            donnees = Wallet;
            // A loaded wallet still reads as absent when UI2Portefeuille.Valide rejects it.
            return WalletLoaded && UI2Portefeuille.Valide(donnees);
        }

        public bool TryLirePseudo(out string pseudo)
        {
            pseudo = DisplayName;
            // A loaded account with a blank display name reads as having no nickname.
            return AccountLoaded && !string.IsNullOrWhiteSpace(pseudo);
        }

        public bool TryLireStatistiques(out UI2Profil.StatsFfa ffa, out UI2Profil.StatsSquads squads)
        {
            ffa = new UI2Profil.StatsFfa
            {
                matches = FfaMatches,
                top1 = FfaTop1,
                podiums = FfaPodiums,
                winRate = FfaWinRate,
            };
            squads = new UI2Profil.StatsSquads
            {
                matches = SquadMatches,
                teamWins = SquadWins,
                winRate = SquadWinRate,
            };
            // The stats are always filled in from the flat fields, so when this returns false they
            // hold zeros or leftovers and must not be shown.
            return StatsLoaded;
        }

        public bool TryLireHistorique(out IList<UI2Profil.EntreeDHistorique> historique)
        {
            historique = History;
            return HistoryLoaded;
        }

        public bool TryLirePasse(out UI2Progression.ResumePasse passe)
        {
            passe = Pass;
            // A pass that is loaded but has zero total tiers is treated as absent.
            return PassLoaded && Pass.totalPaliers > 0;
        }

        public bool TryLireLEtatDeSaison(out bool aucuneSaisonEnCours, out string nomDeLaSaison)
        {
            aucuneSaisonEnCours = SeasonAbsente;
            // The season name is resolved with no language, falling back to SeasonTitle, or to an
            // empty string when that is null.
            nomDeLaSaison = UI2TextesServis.Resoudre(SeasonTitres, null, SeasonTitle ?? string.Empty);
            return SeasonLoaded;
        }

        public bool TryLireRecompense(UI2Progression.Piste piste, int palier, out UI2Progression.Recompense recompense)
        {
            for (int i = 0; i < PassRewards.Count; i++)
            {
                if (PassRewards[i].piste == piste && PassRewards[i].palier == palier)
                {
                    recompense = PassRewards[i];
                    // The first matching track and tier wins. A match before the pass is loaded is
                    // still returned through the out value, but the method reports false.
                    return PassLoaded;
                }
            }
            recompense = default(UI2Progression.Recompense);
            return false;
        }

        public bool TryLireDefis(UI2Progression.Cadence cadence, out IList<UI2Progression.Defi> defis)
        {
            switch (cadence)
            {
                case UI2Progression.Cadence.Quotidien:
                    defis = DailyQuests;
                    break;
                case UI2Progression.Cadence.Hebdomadaire:
                    defis = WeeklyQuests;
                    break;
                case UI2Progression.Cadence.Saison:
                    defis = SeasonQuests;
                    break;
                default:
                    // This shared static list is handed to callers. Anything they add to it would
                    // show up for every unknown cadence.
                    defis = CadenceInconnue;
                    // Une cadence inconnue recoit une liste vide, et c'est journalise.
                    Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR cadence=" + cadence + " consequence=liste-vide (cadence non comprise)");
                    break;
            }
            // The loaded flag is returned even for an unknown cadence, so a true result can come
            // with an empty list.
            return QuestsLoaded;
        }

        public bool TryLireArticles(out IList<UI2Boutique.Article> articles)
        {
            articles = ShopArticles;
            return ShopLoaded;
        }

        public bool TryLireRotation(out IList<UI2Boutique.Article> rotation)
        {
            rotation = Rotation;
            return RotationLoaded;
        }

        public bool TryLireOffres(out IList<UI2Boutique.Offre> offres)
        {
            offres = CreditPacks;
            return CatalogLoaded;
        }

        public bool TryLireProduitsDeJeton(out IList<UI2Boutique.ProduitDeJeton> produits)
        {
            produits = TokenProducts;
            return CatalogLoaded;
        }

        public bool TryLireCompte(out UI2CompteAppareil.DonneesCompte compte)
        {
            compte = Account;
            return AccountLoaded;
        }

        /// <summary>La grille des modes servie par le serveur.</summary>
        public bool TryLireLaGeometrieDesModes(out IList<UI2GeometrieDesModes.Mode> modes)
        {
            modes = RankedModes;
            return RankedModesLoaded;
        }

        /// <summary>
        /// Le rang du compte dans un mode (null = mode absent).
        /// </summary>
        public UI2BackendRangDeMode RangDuMode(string mode)
        {
            if (string.IsNullOrEmpty(mode)) { return null; }
            for (int i = 0; i < RangsParMode.Count; i++)
            {
                // The first entry with exactly this mode, compared case-sensitively, wins, and
                // null entries are skipped.
                if (RangsParMode[i] != null && string.Equals(RangsParMode[i].Mode, mode, StringComparison.Ordinal)) { return RangsParMode[i]; }
            }
            return null;
        }

        public bool TryLireSaisonClassee(out UI2SaisonClassee.Donnees donnees)
        {
            donnees = RankedSeason;
            return RankedSeasonLoaded;
        }
    }
}
