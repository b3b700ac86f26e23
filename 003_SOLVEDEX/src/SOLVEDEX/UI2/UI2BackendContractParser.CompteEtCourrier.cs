using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Les domaines de l'instantané du backend : compte, portefeuille, profil, modes classés,
    // courrier, annonces, quêtes et reçu d'achat.
    public static partial class UI2BackendContractParser
    {
        public static bool ParseAccount(string corps, UI2BackendSnapshot snapshot)
        {
            JObject objet = Objet(corps);
            string id = ChaineOuVide(objet, "solvedex_id").Trim();
            if (objet == null || snapshot == null || id.Length == 0) return false;
            snapshot.AccountId = id;
            snapshot.DisplayName = ChaineOuVide(objet, "display_name");
            snapshot.AccountType = ChaineOuVide(objet, "account_type");
            snapshot.SelectedCreature = ChaineOuVide(objet, "selected_creature");
            snapshot.Handle = ChaineOuVide(objet, "handle");
            snapshot.Tag = ChaineOuVide(objet, "tag");
            snapshot.AccountLoaded = true;
            return true;
        }

        /// <summary>Le portefeuille : trois soldes servis, jamais négatifs.</summary>
        public static bool ParseWallet(string corps, UI2BackendSnapshot snapshot)
        {
            JObject soldes = SousObjet(Objet(corps), "balances");
            if (soldes == null || snapshot == null) return false;
            int soft = Entier(soldes, "soft", -1);
            int premium = Entier(soldes, "premium", -1);
            int jetons = Entier(soldes, "generation_token", -1);
            if (soft < 0 || premium < 0 || jetons < 0) return false;
            snapshot.WalletSoft = soft;
            snapshot.WalletPremium = premium;
            snapshot.WalletGenerationTokens = jetons;
            snapshot.Wallet = new UI2Portefeuille.Donnees { baps = soft, credits = premium, jetonsTotal = jetons };
            snapshot.WalletLoaded = true;
            return true;
        }

        /// <summary>Les statistiques et l'historique, acceptés ensemble seulement.</summary>
        public static bool ParseProfile(string corpsStats, string corpsHistorique, UI2BackendSnapshot snapshot)
        {
            JObject stats = Objet(corpsStats);
            JArray entrees = Tableau(Objet(corpsHistorique), "items");
            if (stats == null || entrees == null || snapshot == null) return false;
            JObject ffa = SousObjet(stats, "free_for_all");
            JObject escouades = SousObjet(stats, "squads");
            if (ffa == null || escouades == null) return false;
            var historique = new List<UI2Profil.EntreeDHistorique>(entrees.Count);
            for (int i = 0; i < entrees.Count; i++)
            {
                JObject e = entrees[i] as JObject;
                string id = ChaineOuVide(e, "history_id");
                if (e == null || id.Length == 0) return false;
                UI2Profil.ModeDePartie mode;
                UI2Profil.ResultatDePartie resultat;
                Enum.TryParse(ChaineOuVide(e, "mode").Replace("_", string.Empty), true, out mode);
                Enum.TryParse(ChaineOuVide(e, "result").Replace("_", string.Empty), true, out resultat);
                historique.Add(new UI2Profil.EntreeDHistorique
                {
                    historyId = id,
                    matchId = ChaineOuVide(e, "match_id"),
                    mode = mode,
                    mapName = ChaineOuVide(e, "map_name"),
                    placement = Entier(e, "placement", 0),
                    resultat = resultat,
                    occurredAt = InstantOuDefaut(Chaine(e, "occurred_at")),
                });
            }
            snapshot.FfaMatches = Math.Max(0, Entier(ffa, "matches", 0));
            snapshot.FfaTop1 = Math.Max(0, Entier(ffa, "top_1", 0));
            snapshot.FfaPodiums = Math.Max(0, Entier(ffa, "podiums", 0));
            snapshot.FfaWinRate = Mathf.Clamp01(Reel(ffa, "win_rate", 0f));
            snapshot.SquadMatches = Math.Max(0, Entier(escouades, "matches", 0));
            snapshot.SquadWins = Math.Max(0, Entier(escouades, "team_wins", 0));
            snapshot.SquadWinRate = Mathf.Clamp01(Reel(escouades, "win_rate", 0f));
            snapshot.StatsLoaded = true;
            snapshot.History.Clear();
            snapshot.History.AddRange(historique);
            snapshot.HistoryCount = historique.Count;
            snapshot.HistoryLoaded = true;
            return true;
        }

        /// <summary>Les modes classés et leur géométrie (équipes, sièges par équipe, joueurs).</summary>
        public static bool ParseRankedModes(string corps, UI2BackendSnapshot snapshot)
        {
            JArray modes = Tableau(Objet(corps), "modes");
            if (modes == null || snapshot == null) return false;
            var lus = new List<UI2GeometrieDesModes.Mode>(modes.Count);
            for (int i = 0; i < modes.Count; i++)
            {
                JObject m = modes[i] as JObject;
                string cle = ChaineOuVide(m, "key");
                int equipes = Entier(m, "teams", 0);
                int sieges = Entier(m, "seats_per_team", 0);
                if (m == null || cle.Length == 0 || equipes <= 0 || sieges <= 0) return false;
                lus.Add(new UI2GeometrieDesModes.Mode
                {
                    cle = cle,
                    equipes = equipes,
                    siegesParEquipe = sieges,
                    joueurs = Entier(m, "players", equipes * sieges),
                });
            }
            snapshot.RankedModes.Clear();
            snapshot.RankedModes.AddRange(lus);
            snapshot.RankedModesLoaded = true;
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Courrier
        // ---------------------------------------------------------------------------------------

        public static bool ParseMailboxSummary(string corps, UI2BackendSnapshot snapshot, out string motif)
        {
            motif = RaisonCorpsIllisible;
            JObject objet = Objet(corps);
            if (objet == null || snapshot == null) return false;
            int total = Entier(objet, "total", -1);
            int nonLus = Entier(objet, "unread", -1);
            int nonReclames = Entier(objet, "unclaimed", -1);
            if (total < 0 || nonLus < 0 || nonReclames < 0) { motif = "mailbox-summary-hors-contrat"; return false; }
            snapshot.MailboxTotal = total;
            snapshot.MailboxUnread = nonLus;
            snapshot.MailboxUnclaimed = nonReclames;
            snapshot.MailboxSummaryLoaded = true;
            motif = string.Empty;
            return true;
        }

        /// <summary>La première page du courrier : elle remplace la liste.</summary>
        public static bool ParseMailbox(string corps, UI2BackendSnapshot snapshot, out string motif)
        {
            return LireUnePageDeCourrier(corps, snapshot, 1, true, out motif);
        }

        /// <summary>Une page suivante du courrier : elle s'ajoute à la liste.</summary>
        public static bool ParseMailboxPage(string corps, UI2BackendSnapshot snapshot, int page, out string motif)
        {
            return LireUnePageDeCourrier(corps, snapshot, page, page <= 1, out motif);
        }

        private static bool LireUnePageDeCourrier(string corps, UI2BackendSnapshot snapshot, int page, bool remplacer, out string motif)
        {
            motif = RaisonCorpsIllisible;
            JObject objet = Objet(corps);
            JArray items = Tableau(objet, "items");
            if (items == null || snapshot == null) return false;
            var lus = new List<UI2BackendMailboxItem>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                JObject c = items[i] as JObject;
                string id = ChaineOuVide(c, "id").Trim();
                if (c == null || id.Length == 0) { motif = "mailbox-item-hors-contrat:" + i; return false; }
                JObject recompense = SousObjet(c, "reward");
                var item = new UI2BackendMailboxItem
                {
                    Id = id,
                    Kind = ChaineOuVide(c, "kind"),
                    Category = ChaineOuVide(c, "category"),
                    TitleKey = ChaineOuVide(c, "title_key"),
                    TitleFallback = ChaineOuVide(c, "title"),
                    BodyKey = ChaineOuVide(c, "body_key"),
                    BodyFallback = ChaineOuVide(c, "body"),
                    Titles = TexteServi(SousObjet(c, "titles")),
                    Bodies = TexteServi(SousObjet(c, "bodies")),
                    RewardKind = ChaineOuVide(recompense, "kind"),
                    RewardReference = ChaineOuVide(recompense, "reference"),
                    RewardAmount = Math.Max(0, Entier(recompense, "amount", 0)),
                    Reference = ChaineOuVide(c, "reference"),
                    Claimed = Booleen(c, "claimed", false),
                };
                if (c["read"] != null && c["read"].Type == JTokenType.Boolean)
                {
                    item.LectureConnue = true;
                    item.Lu = (bool)c["read"];
                }
                lus.Add(item);
            }
            if (remplacer) snapshot.Mailbox.Clear();
            snapshot.Mailbox.AddRange(lus);
            snapshot.MailboxPage = Math.Max(1, page);
            snapshot.MailboxHasNext = Booleen(objet, "has_next", false);
            snapshot.MailboxLoaded = true;
            motif = string.Empty;
            return true;
        }

        private static UI2TexteServi TexteServi(JObject textes)
        {
            if (textes == null) return UI2TexteServi.Lu(null);
            return UI2TexteServi.Lu(new UI2TexteServiWire { fr = Chaine(textes, "fr"), en = Chaine(textes, "en") });
        }

        // ---------------------------------------------------------------------------------------
        // Annonces, quêtes
        // ---------------------------------------------------------------------------------------

        /// <summary>L'annonce servie, publiée dans <see cref="UI2Annonce"/>.</summary>
        public static bool ParseAnnouncements(string corps)
        {
            JObject objet = Objet(corps);
            if (objet == null || objet["active"] == null || objet["active"].Type != JTokenType.Boolean) return false;
            bool active = (bool)objet["active"];
            DateTime expire;
            bool aUneEcheance = Instant(Chaine(objet, "expires_at"), out expire);
            return UI2Annonce.Publier(active, ChaineOuVide(objet, "message"), ChaineOuVide(objet, "severity"),
                aUneEcheance, expire);
        }

        /// <summary>Les quêtes servies et leurs défis, rangés par cadence.</summary>
        public static bool ParseQuests(string corps, UI2BackendSnapshot snapshot)
        {
            JArray items = Tableau(Objet(corps), "items");
            if (items == null || snapshot == null) return false;
            var quetes = new List<UI2BackendQuest>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                JObject q = items[i] as JObject;
                string id = ChaineOuVide(q, "id").Trim();
                if (q == null || id.Length == 0) return false;
                quetes.Add(new UI2BackendQuest
                {
                    Id = id,
                    Title = ChaineOuVide(q, "title"),
                    Titles = TexteServi(SousObjet(q, "titles")),
                    Cadence = ChaineOuVide(q, "cadence"),
                    Target = Math.Max(0, Entier(q, "target", 0)),
                    Progress = Math.Max(0, Entier(q, "progress", 0)),
                    Completed = Booleen(q, "completed", false),
                    Claimed = Booleen(q, "claimed", false),
                    Claimable = Booleen(q, "claimable", false),
                });
            }
            snapshot.Quests.Clear();
            snapshot.Quests.AddRange(quetes);
            snapshot.DailyQuests.Clear();
            snapshot.WeeklyQuests.Clear();
            snapshot.SeasonQuests.Clear();
            snapshot.TitresDesQuetes.Clear();
            for (int i = 0; i < quetes.Count; i++)
            {
                UI2BackendQuest q = quetes[i];
                snapshot.TitresDesQuetes[q.Id] = q.Titles;
                var defi = new UI2Progression.Defi
                {
                    clef = q.Id,
                    periode = q.Cadence,
                    repli = q.Title,
                    courant = q.Progress,
                    cible = q.Target,
                    autoritaire = true,
                    complete = q.Completed,
                    reclame = q.Claimed,
                    reclamable = q.Claimable,
                };
                switch (q.Cadence)
                {
                    case "daily": snapshot.DailyQuests.Add(defi); break;
                    case "weekly": snapshot.WeeklyQuests.Add(defi); break;
                    case "season": snapshot.SeasonQuests.Add(defi); break;
                }
            }
            snapshot.QuestsLoaded = true;
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // Reçu d'achat
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Le reçu d'un achat réussi : son identifiant, s'il rejoue un achat déjà fait, et les
        /// contenus livrés. Un reçu sans identifiant ne donne aucun verdict.
        /// </summary>
        public static bool ParseRecuAchat(string corps, UI2Boutique.Article article, out UI2Boutique.VerdictDAchat recu)
        {
            recu = default(UI2Boutique.VerdictDAchat);
            JObject objet = Objet(corps);
            string id = ChaineOuVide(objet, "purchase_id").Trim();
            if (objet == null || id.Length == 0) return false;
            recu = UI2Boutique.VerdictDAchat.Succes(id, Booleen(objet, "replayed", false));
            JArray livres = Tableau(objet, "delivered");
            var contenus = new List<string>();
            if (livres != null)
                for (int i = 0; i < livres.Count; i++)
                    if (livres[i].Type == JTokenType.String && !string.IsNullOrEmpty((string)livres[i])) contenus.Add((string)livres[i]);
            recu.contenusLivres = contenus.ToArray();
            recu.rembourse = Booleen(objet, "refunded", false);
            return true;
        }
    }
}
