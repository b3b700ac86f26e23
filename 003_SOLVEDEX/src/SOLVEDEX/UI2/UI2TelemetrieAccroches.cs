using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les accroches du client joueur : le fil qui tire chaque geste vers la telemetrie. Chaque pose va par le collecteur, qui lote et expulse.
    /// Chaque geste est pose a sa place : on ouvre les sessions dans l'Awake de l'application, on mesure un cycle de boutique apres le succes
    /// serveur, et jamais a la place de l'API -- le client ne juge pas, il mesure.
    /// </summary>
    public static class UI2TelemetrieAccroches
    {
        /// <summary>
        /// Les types connus de l'API qui n'ont pas de site d'appel dans ce client. L'atelier lit cette liste : un type qui n'y figure pas est
        /// compte comme couvert.
        /// </summary>
        public static readonly string[] TypesSansSite = new string[0];

        /// <summary>
        /// L'identifiant du match en cours. Vide, il n'y a pas de match.
        /// </summary>
        private static string matchCourant = string.Empty;

        /// <summary>Le mode, la scene et la creature du match, memorises pour clore le match sur les memes valeurs que l'ouverture.</summary>
        private static string modeDuMatch = string.Empty;
        private static string creatureDuMatch = string.Empty;
        private static string mapDuMatch = string.Empty;

        /// <summary>L'instant ou le match s'est ouvert : base de la duree.</summary>
        private static DateTime debutDuMatch;

        /// <summary>Le client ecoute les erreurs une seule fois pour la vie du processus.</summary>
        private static bool ecouteBranchee;

        /// <summary>
        /// Pose l'evenement au collecteur courant.
        /// </summary>
        private static void Poser(UI2EvenementTelemetrie e)
        {
            UI2TelemetrieCollecteur.Enregistrer(e);
        }

        /// <summary>
        /// Execute le geste en avalant la panne : une panne de la telemetrie est du bruit, pas un echec de l'achat ou du bouton. Elle est
        /// rapportee en avertissement avec l'accroche, le type et le message de l'exception.
        /// </summary>
        private static void Sous(string accroche, Action geste)
        {
            try { geste(); }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE"
                    + " accroche=" + accroche + " statut=avalee cause=" + e.GetType().Name
                    + " message=" + e.Message);
            }
        }

        // --- 1. Sessions et ecrans ----------------------------------------------------------------------------------------

        /// <summary>
        /// Ouvre la session dans l'Awake de l'application : session_start puis app_open, avec le drapeau de premier lancement.
        /// </summary>
        public static void OuvrirLaSession()
        {
            Sous("app_open", OuvrirLaSessionInterne);
        }

        private static void OuvrirLaSessionInterne()
        {
            // Tant que le collecteur n'existe pas, rien n'est pose.
            UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
            // Without a collector, nothing is posted, not even app_open; calling again later is
            // the only way to open the session.
            if (collecteur == null)
            {
                return;
            }

            // The first-launch flag is read once and handed to both events, so they can never
            // disagree.
            bool premierLancement = UI2TelemetrieContexte.PremierLancement();
            // session_start goes through the collector before app_open is posted, so app_open
            // belongs to the new session.
            collecteur.OuvrirLaSession(UI2TelemetrieContexte.SessionStart(premierLancement));
            Poser(UI2TelemetrieContexte.AppOpen(premierLancement));
        }

        /// <summary>
        /// Pose screen_viewed a l'activation de chaque ecran, accueil compris. L'ecran se lit sur ScreenName, la provenance sur l'ecran precedent.
        /// Un ecran que la fabrique refuse n'est pas pose. L'accueil pose aussi hub_entered, les ecrans marchands shop_viewed.
        /// </summary>
        public static void EcranOuvert(UI2MenuBase ecran, UI2MenuBase precedent)
        {
            Sous("screen_viewed", delegate { EcranOuvertInterne(ecran, precedent); });
        }

        private static void EcranOuvertInterne(UI2MenuBase ecran, UI2MenuBase precedent)
        {
            if (ecran == null)
            {
                return;
            }

            string nom;
            // ScreenName may throw on a screen being torn down; such a screen is skipped instead
            // of dropping the whole hook.
            try { nom = ecran.ScreenName; }
            catch (Exception) { return; }
            if (string.IsNullOrEmpty(nom))
            {
                return;
            }

            string provenance = string.Empty;
            // A failing or missing previous screen only loses the origin; the screen view is still
            // posted.
            try { provenance = precedent != null ? precedent.ScreenName : string.Empty; }
            catch (Exception) { provenance = string.Empty; }

            UI2EvenementTelemetrie evenement = UI2Telemetrie.ScreenViewed(nom, provenance);
            // The factory may refuse a name; then neither hub_entered nor shop_viewed is posted
            // either.
            if (evenement == null)
            {
                return;
            }
            Poser(evenement);

            // L'accueil ramene l'etat de la session au menu.
            UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
            // The home screen returns early, so it never gets tested for a shop section.
            if (string.Equals(nom, "UI2EcrinScreen", StringComparison.Ordinal))
            {
                if (collecteur != null)
                {
                    // The state is set before hub_entered, so the event already carries menu.
                    collecteur.PoserLEtat("menu");
                }
                Poser(UI2Telemetrie.HubEntered());
                return;
            }

            string section = SectionMarchande(nom);
            if (section.Length > 0)
            {
                Poser(UI2Telemetrie.ShopViewed(section));
            }
        }

        /// <summary>Le magasin d'un ecran, ou "" pour un ecran qui n'en est pas un : les trois vues du marchand, rien d'autre.</summary>
        public static string SectionMarchande(string ecran)
        {
            if (string.Equals(ecran, "UI2BoutiqueScreen", StringComparison.Ordinal))
                return "shop";
            if (string.Equals(ecran, "UI2Recharge", StringComparison.Ordinal))
                return "recharge";
            if (string.Equals(ecran, "UI2PassScreen", StringComparison.Ordinal))
                return "pass";
            return string.Empty;
        }

        // --- 2. Offres et identification ----------------------------------------------------------------------------------

        /// <summary>
        /// Le produit affiche par une offre : la cle de l'article, un paquet de jetons ou le passe de saison. Un genre inconnu donne "unknown",
        /// une offre absente "".
        /// </summary>
        public static string ProduitDeLOffre(UI2ShopOffer offre)
        {
            if (offre == null)
                return string.Empty;

            switch (offre.genre)
            {
                case UI2ShopOffer.Genre.Article:
                    return ProduitDeLArticle(offre.article);
                case UI2ShopOffer.Genre.Jeton:
                    return "token_pack";
                case UI2ShopOffer.Genre.Passe:
                    return "season_pass";
            }
            // A value outside the three handled kinds lands here, which keeps the product field
            // from ever being empty for a real offer.
            return "unknown";
        }

        /// <summary>
        /// offer_viewed quand l'offre entre en vue ; un produit vide ne part pas.
        /// </summary>
        public static void OffreVue(string produit, string section)
        {
            Sous("offer_viewed", delegate
            {
                if (string.IsNullOrEmpty(produit))
                {
                    return;
                }
                Poser(UI2Telemetrie.OfferViewed(produit, section));
            });
        }

        /// <summary>
        /// Issue de chaque geste d'identification : login_succeeded ou login_failed. Un geste sans methode connue ne pose rien.
        /// </summary>
        public static void GesteDAuthentification(string geste, bool reussi, string codeServeur, bool compteNeuf)
        {
            Sous("login", delegate { GesteDAuthentificationInterne(geste, reussi, codeServeur, compteNeuf); });
        }

        private static void GesteDAuthentificationInterne(string geste, bool reussi, string codeServeur, bool compteNeuf)
        {
            string methode = MethodeDuGeste(geste);
            // A gesture that maps to no method posts neither success nor failure.
            if (methode.Length == 0)
            {
                return;
            }

            if (reussi)
            {
                Poser(UI2Telemetrie.LoginSucceeded(methode, compteNeuf));
                return;
            }

            // Le code d'erreur du serveur part brut. Un code vide signifie pas de reponse, donc unknown.
            Poser(UI2Telemetrie.LoginFailed(string.IsNullOrEmpty(codeServeur) ? "unknown" : codeServeur));
        }

        /// <summary>
        /// Le geste d'identification vers la methode du serveur. "" pour un geste sans correspondance.
        /// </summary>
        public static string MethodeDuGeste(string geste)
        {
            string g = geste ?? string.Empty;
            switch (g)
            {
                // Sign-in and sign-up both map to password; the new-account flag is what tells
                // them apart on success.
                case "connexion": return "password";
                case "inscription": return "password";
                case "invite": return "guest";
                case "confirmation-de-code": return "email_code";
                case "reprise": return "refresh";
            }
            return string.Empty;
        }

        // --- 3. Navigation dans la file et events de file partages ---------------------------------------------------------

        /// <summary>
        /// Entree en file : l'etat de la session passe a queue et queue_joined part avec le mode.
        /// </summary>
        public static void FileRejointe(string mode)
        {
            Sous("queue_joined", delegate
            {
                UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
                if (collecteur != null)
                {
                    collecteur.PoserLEtat("queue");
                }
                Poser(UI2Telemetrie.QueueJoined(mode));
            });
        }

        /// <summary>Le salon : l'etat de la session passe a lobby. Le match, lui, est clos par MatchTermine.</summary>
        public static void EntreeEnSalon()
        {
            Sous("lobby", delegate
            {
                UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
                if (collecteur != null)
                {
                    collecteur.PoserLEtat("lobby");
                }
            });
        }

        /// <summary>
        /// Sortie de file : l'etat revient au menu et queue_left part avec le motif traduit (RaisonDeSortie) et l'attente.
        /// </summary>
        public static void FileQuittee(string mode, string raison, double attente)
        {
            Sous("queue_left", delegate
            {
                UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
                if (collecteur != null)
                {
                    collecteur.PoserLEtat("menu");
                }
                Poser(UI2Telemetrie.QueueLeft(mode, RaisonDeSortie(raison), attente));
            });
        }

        /// <summary>Le motif du serveur vers le vocabulaire de l'accroche ; "cancel" pour un motif vide, "error" pour un motif inconnu.</summary>
        public static string RaisonDeSortie(string raison)
        {
            // Trimming comes first, so a reason of only spaces is treated as empty and maps to
            // cancel.
            string r = (raison ?? string.Empty).Trim();
            switch (r)
            {
                case "matched": return "matched";
                case "mm_cancelled":
                case "mm_declined": return "cancel";
                case "mm_ready_check_expired": return "timeout";
                // Both null and empty reach this case because of the coalesce above.
                case "": return "cancel";
            }
            // Unlisted reasons are matched on lowercase text: "Ready_TIMEOUT" gives timeout,
            // "server_down" gives error.
            string bas = r.ToLowerInvariant();
            if (bas.Contains("timeout") || bas.Contains("expire"))
            {
                return "timeout";
            }
            return "error";
        }

        // --- 4. Match ------------------------------------------------------------------------------------------------------

        /// <summary>
        /// L'identifiant du match courant : vide en dehors d'un match, sinon celui que match_started a livre.
        /// </summary>
        public static string MatchCourant => matchCourant;

        /// <summary>
        /// match_started a l'entree en match : un nouvel identifiant, l'heure de debut, l'etat match et la mesure du match ouverte.
        /// </summary>
        public static void MatchCommence(string mode, string map, string creature, int joueurs, int equipes, bool classe, bool personnalise, int bots)
        {
            Sous("match_started", delegate { MatchCommenceInterne(mode, map, creature, joueurs, equipes, classe, personnalise, bots); });
        }

        private static void MatchCommenceInterne(string mode, string map, string creature, int joueurs, int equipes, bool classe, bool personnalise, int bots)
        {
            // Each start draws a new id, so a second start without an end replaces the open match,
            // and the first one never gets a match_ended.
            matchCourant = Guid.NewGuid().ToString("D");
            debutDuMatch = UI2Telemetrie.Horloge();
            // Mode, map and creature are stored without null so that match_ended repeats the exact
            // values of match_started.
            modeDuMatch = mode ?? string.Empty;
            creatureDuMatch = creature ?? string.Empty;
            mapDuMatch = map ?? string.Empty;
            UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
            if (collecteur != null)
            {
                // The state must be match before match_started is posted, so the event is tagged
                // with it.
                collecteur.PoserLEtat("match");
                collecteur.CommencerLaMesureDeMatch();
            }
            Poser(UI2Telemetrie.MatchStarted(matchCourant, modeDuMatch, mapDuMatch, creatureDuMatch,
                joueurs, equipes, classe, personnalise, bots));
        }

        /// <summary>
        /// match_ended a la sortie du match, sur l'identifiant de match_started. Sans match ouvert, rien. La duree se compte depuis le debut du
        /// match ; la mesure du match est close par le collecteur, puis l'etat revient au menu.
        /// </summary>
        public static void MatchTermine(string resultat, int placement, double score, int kills, int deaths, int manches)
        {
            Sous("match_ended", delegate { MatchTermineInterne(resultat, placement, score, kills, deaths, manches); });
        }

        private static void MatchTermineInterne(string resultat, int placement, double score, int kills, int deaths, int manches)
        {
            if (matchCourant.Length == 0)
            {
                return;
            }
            // The id is cleared before anything else is posted, so a nested call back into this
            // method finds no open match and returns at once.
            string id = matchCourant;
            matchCourant = string.Empty;
            // Duration in seconds, rounded to one decimal: a match opened at 12:00:00.00 and
            // closed at 12:01:05.46 gives 65.5.
            double duree = Math.Round((UI2Telemetrie.Horloge() - debutDuMatch).TotalSeconds, 1);

            UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
            Poser(UI2Telemetrie.MatchEnded(id, modeDuMatch, mapDuMatch, creatureDuMatch,
                resultat, placement, duree, score, kills, deaths, manches));
            if (collecteur != null)
            {
                // The collector's match measure is closed on the same id that match_ended carries,
                // and only after match_ended has been posted.
                Poser(collecteur.ClorreLaMesureDeMatch(id));
                // The state goes back to menu last, so the events above are still tagged with the
                // match state.
                collecteur.PoserLEtat("menu");
            }
        }

        /// <summary>
        /// Le resultat depuis le classement : gagne au premier rang, perdu sinon, match nul a la premiere place avec au moins deux joueurs a
        /// egalite.
        /// </summary>
        public static string ResultatDeMatch(int rang, int exAequo)
        {
            if (rang != 1) return "loss";
            return exAequo > 1 ? "draw" : "win";
        }

        /// <summary>
        /// Le resume reseau du match (PlayableOnlineClientNetworkSummary) pose en match_network.
        /// </summary>
        public static void ResumeReseauDuMatch(PlayableOnlineClientNetworkSummary resume)
        {
            Sous("match_network", delegate { Poser(UI2Telemetrie.MatchNetwork(resume)); });
        }

        // --- 5. Deconnexion, achats et inventaire --------------------------------------------------------------------------

        /// <summary>
        /// disconnect avec la phase et la cause de la deconnexion. Un match ouvert est clos par match_ended resultat=disconnect.
        /// </summary>
        public static void DeconnexionSubie(string phase, string raison)
        {
            Sous("disconnect", delegate { DeconnexionSubieInterne(phase, CodeDeDeconnexion(raison)); });
        }

        /// <summary>
        /// Le motif de deconnexion vers sa cause : "unknown" pour un motif vide, la source avant un deux-points sinon, bornee a soixante-quatre
        /// caracteres.
        /// </summary>
        public static string CodeDeDeconnexion(string raison)
        {
            string r = (raison ?? string.Empty).Trim();
            if (r.Length == 0)
            {
                return "unknown";
            }
            // Le libelle peut porter un detail derriere un deux-points : seule la source compte ici.
            int deux = r.IndexOf(':');
            if (deux > 0) r = r.Substring(0, deux).Trim();
            // Reasons of at most 64 characters pass as they are; longer ones are bounded to 64 by
            // Borner.
            return r.Length > 0 && r.Length <= 64 ? r : UI2Telemetrie.Borner(r, 64);
        }

        private static void DeconnexionSubieInterne(string phase, string raison)
        {
            // The disconnect is posted with the match id before the match is closed, because
            // MatchTermine empties matchCourant.
            Poser(UI2Telemetrie.Disconnect(PhaseDeDeconnexion(phase), raison, matchCourant));
            // Only an open match is closed here; with no match, MatchTermine would return without
            // posting anything anyway.
            if (matchCourant.Length > 0)
            {
                // This goes through MatchTermine rather than the internal method, so a failure
                // while closing the match is swallowed on its own and the disconnect event already
                // posted stays posted.
                MatchTermine("disconnect", 0, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// La phase du disconnect depuis l'etiquette d'etat du client : match, lobby ou hub. Les etiquettes rejoin-* comptent comme match.
        /// </summary>
        public static string PhaseDeDeconnexion(string etiquette)
        {
            string e = (etiquette ?? string.Empty).Trim();
            switch (e)
            {
                case "playing":
                case "awaiting-round-start":
                case "level-transition":
                case "match-awards":
                    return "match";
                case "rematch-lobby":
                case "peer-departure":
                    return "lobby";
            }
            // Any rejoin-* label counts as match, whether or not a match is open.
            if (e.StartsWith("rejoin-", StringComparison.Ordinal))
            {
                return "match";
            }
            // Une etiquette inconnue retombe sur match si un match est ouvert, sur hub sinon.
            return matchCourant.Length > 0 ? "match" : "hub";
        }

        /// <summary>
        /// La cle de l'article vers le champ produit. Une cle vide devient "unknown".
        /// </summary>
        public static string ProduitDeLArticle(UI2Boutique.Article article)
        {
            // The article is a struct in a value parameter, so there is no null check; only its
            // key may be null.
            string produit = article.clef ?? string.Empty;
            return produit.Length > 0 ? produit : "unknown";
        }

        /// <summary>La monnaie vers les deux valeurs acceptees : premium pour le cristal violet, soft pour le reste.</summary>
        public static string DeviseDeLArticle(UI2Boutique.Article article)
        {
            // Every currency other than the purple crystal, including any added later, is reported
            // as soft.
            return article.monnaie == UI2Boutique.Monnaie.CristalViolet ? "premium" : "soft";
        }

        /// <summary>purchase_started a la demande d'achat.</summary>
        public static void AchatDemande(string produit, string devise, double prix)
        {
            Sous("purchase_started", delegate { Poser(UI2Telemetrie.PurchaseStarted(produit, devise, prix)); });
        }

        /// <summary>purchase_completed apres la reponse de succes du serveur.</summary>
        public static void AchatReussi(string produit, string devise, double prix, string achatId)
        {
            Sous("purchase_completed", delegate { Poser(UI2Telemetrie.PurchaseCompleted(produit, devise, prix, achatId)); });
        }

        /// <summary>purchase_failed apres l'echec serveur de l'achat, avec son motif.</summary>
        public static void AchatRefuse(string produit, string devise, string raison)
        {
            Sous("purchase_failed", delegate { Poser(UI2Telemetrie.PurchaseFailed(produit, devise, raison)); });
        }

        /// <summary>creature_selected a la validation du choix : phase lobby si un match est ouvert, hub sinon.</summary>
        public static void CreatureChoisie(string creature)
        {
            Sous("creature_selected", delegate
            {
                // The phase is read from the open match: with a match open the choice counts as
                // lobby, otherwise hub.
                Poser(UI2Telemetrie.CreatureSelected(creature, matchCourant.Length > 0 ? "lobby" : "hub"));
            });
        }

        /// <summary>
        /// cosmetic_equipped a l'acte d'equipement, avec l'objet et son emplacement.
        /// </summary>
        public static void CosmetiqueEquipe(string item, string emplacement)
        {
            Sous("cosmetic_equipped", delegate { Poser(UI2Telemetrie.CosmeticEquipped(item, emplacement)); });
        }

        // --- Reglages -------------------------------------------------------------------------------------------------------

        /// <summary>settings_changed avec la cle et la valeur du reglage : la valeur passe en culture invariante.</summary>
        public static void ReglageChange(string clef, int valeur)
        {
            // Invariant culture keeps the value free of locale digit grouping: 1500 is always sent
            // as "1500".
            Sous("settings_changed", delegate { Poser(UI2Telemetrie.SettingsChanged(clef, valeur.ToString(System.Globalization.CultureInfo.InvariantCulture))); });
        }

        // --- Feedback -------------------------------------------------------------------------------------------------------

        /// <summary>feedback_submitted a l'envoi du signalement.</summary>
        public static void FeedbackDepose(string categorie)
        {
            Sous("feedback_submitted", delegate { Poser(UI2Telemetrie.FeedbackSubmitted(categorie)); });
        }

        // --- Reseau social --------------------------------------------------------------------------------------------------

        /// <summary>
        /// Le geste social accepte par le serveur, pose en social_action.
        /// </summary>
        public static void ActionSociale(string action)
        {
            Sous("social_action", delegate { Poser(UI2Telemetrie.SocialAction(action)); });
        }

        /// <summary>
        /// Branche la pose derriere le signal de reponse d'un acte social : l'action part seulement sur un verdict reussi, puis le signal
        /// d'origine est appele. L'action vide rend le signal inchange.
        /// </summary>
        public static System.Action<UI2VerdictSocial> TemoinSocial(string action, System.Action<UI2VerdictSocial> fini)
        {
            if (string.IsNullOrEmpty(action))
            {
                return fini;
            }
            // The wrapper posts before it calls the original callback, and the telemetry hook
            // swallows its own failure, so the callback still runs.
            return delegate (UI2VerdictSocial verdict)
            {
                if (verdict.Reussi)
                {
                    ActionSociale(action);
                }
                if (fini != null)
                {
                    fini(verdict);
                }
            };
        }

        /// <summary>
        /// L'action d'escouade d'un acte reseau : "party_joined" pour l'acceptation d'une invitation (POST sur /me/party/invitations.../accept) ;
        /// "" pour tout le reste.
        /// </summary>
        public static string ActionDEscouade(string methode, string route)
        {
            string r = route ?? string.Empty;
            // Match rule: POST ignoring case, a route that starts with /me/party/invitations and
            // ends with /accept. A route with a host or a query string does not match.
            if (string.Equals(methode, "POST", StringComparison.OrdinalIgnoreCase) && r.EndsWith("/accept", StringComparison.OrdinalIgnoreCase)
                && r.IndexOf("/me/party/invitations", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "party_joined";
            }
            return string.Empty;
        }

        // --- Chemin d'erreur ------------------------------------------------------------------------------------------------

        /// <summary>
        /// Branche l'ecoute des erreurs du client, une seule fois : logMessageReceived est global au processus.
        /// </summary>
        public static void BrancherLEcouteDesErreurs()
        {
            // The flag makes repeated calls harmless; without it the handler would be attached
            // twice and each error posted twice.
            if (ecouteBranchee) return;
            ecouteBranchee = true;
            Application.logMessageReceived += SurUnMessage;
        }

        /// <summary>
        /// Debranchement ; le test s'en sert pour reinitialiser l'etat statique entre deux passes.
        /// </summary>
        public static void DebrancherLEcouteDesErreurs()
        {
            // Unhooking only happens when hooking did, so a stray call never removes a handler it
            // did not add.
            if (!ecouteBranchee) return;
            ecouteBranchee = false;
            Application.logMessageReceived -= SurUnMessage;
        }

        private static void SurUnMessage(string message, string pile, LogType type)
        {
            // Seules les erreurs et les exceptions parlent a la telemetrie.
            if (type != LogType.Error && type != LogType.Exception) return;
            // The warning that Sous logs on failure is a warning, so it cannot loop back into this
            // handler.
            Sous("error", delegate { Poser(UI2Telemetrie.Erreur(CodeDErreur(message, pile, type), ContexteDErreur(), message)); });
        }

        /// <summary>
        /// Le symbole derriere l'erreur : pour une exception, le texte avant le premier deux-points s'il tient en soixante-quatre caracteres ;
        /// sinon le premier mot du message, ou "unknown".
        /// </summary>
        public static string CodeDErreur(string message, string pile, LogType type)
        {
            string m = (message ?? string.Empty).Trim();
            if (type == LogType.Exception)
            {
                int deux = m.IndexOf(':');
                // For an exception the text before the first colon is tried first:
                // "NullReferenceException: Object..." gives "NullReferenceException".
                string symbole = deux > 0 ? m.Substring(0, deux) : m;
                symbole = symbole.Trim();
                // A symbol that is empty or longer than 64 falls back to the first word of the
                // message.
                if (symbole.Length > 0 && symbole.Length <= 64)
                {
                    return symbole;
                }
            }
            // Fallback: the first word up to the first space; an empty message gives "unknown".
            int espace = m.IndexOf(' ');
            string mot = espace > 0 ? m.Substring(0, espace) : m;
            mot = mot.Trim();
            return mot.Length > 0 ? mot : "unknown";
        }

        /// <summary>
        /// L'ecran courant pour l'estampage : le dernier ecran pose, a defaut le nom de la scene active, ou "" si elle ne se lit pas.
        /// </summary>
        public static string ContexteDErreur()
        {
            string ecran = UI2Telemetrie.DernierEcran;
            if (!string.IsNullOrEmpty(ecran))
            {
                return ecran;
            }
            try
            {
                // Reading the active scene can throw outside the main thread; an empty context is
                // returned then.
                Scene scene = SceneManager.GetActiveScene();
                return scene.name;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        // --- Reinitialisation pour les tests --------------------------------------------------------------------------------

        /// <summary>
        /// Vide l'etat statique du module : le match ouvert et l'ecoute des erreurs.
        /// </summary>
        public static void ResetForTests()
        {
            // Every match field is emptied so that the next test sees no open match and no
            // leftover start time.
            matchCourant = string.Empty;
            modeDuMatch = string.Empty;
            creatureDuMatch = string.Empty;
            mapDuMatch = string.Empty;
            debutDuMatch = default(DateTime);
            // Unhooking goes through the method so the flag and the subscription change together.
            DebrancherLEcouteDesErreurs();
        }

        // --- 6. Accompagnement : tutoriel et tutoriel optionnel ------------------------------------------------------------

        /// <summary>
        /// tutorial_started / completed / skipped a l'etape donnee. Un autre type ne pose rien.
        /// </summary>
        public static void Accompagnement(string type, int etape)
        {
            // The type is also the hook name in the failure warning. An unknown type posts nothing
            // and raises no warning.
            Sous(type, delegate
            {
                if (type == "tutorial_started") Poser(UI2Telemetrie.TutorialStarted(etape));
                else if (type == "tutorial_completed") Poser(UI2Telemetrie.TutorialCompleted(etape));
                else if (type == "tutorial_skipped") Poser(UI2Telemetrie.TutorialSkipped(etape));
            });
        }

        /// <summary>
        /// Pose l'evenement d'echauffement que livre la fabrique.
        /// </summary>
        public static void Echauffement(string type, System.Func<UI2EvenementTelemetrie> fabrique)
        {
            // A null factory, or one that throws, is caught by Sous and logged as a warning.
            Sous(type, delegate { Poser(fabrique()); });
        }

        /// <summary>
        /// L'etat de session suit l'echauffement : tutorial pendant, menu apres.
        /// </summary>
        public static void EtatDEchauffement(bool enCours)
        {
            Sous("warmup_state", delegate
            {
                UI2TelemetrieCollecteur collecteur = UI2TelemetrieCollecteur.Courant;
                if (collecteur != null)
                {
                    // Leaving warm-up always sets menu, even when a queue or match state was set
                    // in between.
                    collecteur.PoserLEtat(enCours ? "tutorial" : "menu");
                }
            });
        }

        /// <summary>
        /// Les types connus de l'API poses depuis ce client : tous ceux qui ne figurent pas dans TypesSansSite.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> TypesCouverts()
        {
            // A known type counts as covered unless TypesSansSite lists it under an exact ordinal
            // match. With the list empty, every known type is covered.
            List<string> typesPies = new List<string>();
            foreach (string type in UI2Telemetrie.TypesConnus)
            {
                bool pie = false;
                for (int i = 0; i < TypesSansSite.Length; i++)
                {
                    if (string.Equals(TypesSansSite[i], type, StringComparison.Ordinal))
                    {
                        pie = true;
                        break;
                    }
                }
                // Each known type is added once per time it appears in TypesConnus, with no
                // de-duplication.
                if (!pie) typesPies.Add(type);
            }
            return typesPies;
        }
    }

    /// <summary>Le verdict du transit telemetrie d'un lot, sous forme qu'un test peut construire.</summary>
    public struct UI2VerdictDeLotTelemetrie
    {
        /// <summary>
        /// A transport error leaves the status at 0, which Accepte treats as not accepted.
        /// </summary>
        public long statut;        // 0 hors transport, sinon le statut HTTP de la reponse.
        public string corps;
        public bool erreurDeTransport;
        public int retryAfter;     // En secondes.
        /// <summary>
        /// Only 2xx statuses count as accepted: 200 and 204 pass, 304 and 429 do not.
        /// </summary>
        public bool Accepte { get { return statut >= 200 && statut < 300; } }
    }
}
