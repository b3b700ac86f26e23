/*
 * Fills a shared UI2BackendSnapshot from the backend through coroutines that each await Get or
 * Send, check the result, parse it and report the outcome per domain through Domaine with a short
 * detail string. The domains are leaderboard and ranked data, shop, cosmetics with inventory and
 * mailbox, season pass, announcements, match receipts and quests. Public entry points wrap their
 * routines in EnFile before StartCoroutine. The second part binds the casual-queue delegates of
 * UI2Matchmaking to this client and follows a squad's queue by probing its cohort and then
 * joining. That follow relies on the fileCasual* fields and compares generation, session, account
 * and party values before and after each await.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Ranked modes are read first because the displayed mode depends on them. The leaderboard
        /// page for that mode follows, then one sequential rank read per other mode, then rating
        /// and season. Every request runs even when an earlier one fails.
        /// </summary>
        private System.Collections.IEnumerator LireClassement(UI2BackendSnapshot snapshot)
        {
            yield return LireModesClasses(snapshot);
            // The first ranked mode's key is used, or "ffa" when modes failed or came back empty.
            // For example, modes [duel, ffa] give "duel" for the board, the season and the skipped
            // entry in the loop below.
            string modeAffiche = snapshot.RankedModesLoaded && snapshot.RankedModes.Count > 0 ? snapshot.RankedModes[0].cle : "ffa";
            HttpResult boardResult = null;
            yield return Get("/leaderboard?mode=" + UnityWebRequest.EscapeURL(modeAffiche) + "&page=1&page_size=10", value => boardResult = value);
            // Per-mode ranks are cleared before the board is checked, so ranks from an earlier
            // read are dropped even when this read fails.
            snapshot.RangsParMode.Clear();
            LeaderboardResponse board;
            // A board counts only when both items and current_player are present. Otherwise the
            // leaderboard fields from an earlier read are left untouched.
            bool classementLu = TryParse(boardResult, out board) && board.items != null && board.current_player != null;
            if (classementLu)
            {
                snapshot.LeaderboardLoaded = true;
                snapshot.Leaderboard.Clear();
                // The flag is reset before the fill, so the count logged below reflects this read
                // alone.
                snapshot.PlacementLoaded = false;
                for (int i = 0; i < board.items.Length; i++) Ajouter(board.items[i], snapshot);
                // Scans the rows kept from the page for the player's own account. If it is absent,
                // current_player is passed to Ajouter as one more row after the top ten.
                bool trouve = false; for (int i = 0; i < snapshot.Leaderboard.Count; i++) trouve |= snapshot.Leaderboard[i].AccountId == snapshot.AccountId;
                if (!trouve) Ajouter(board.current_player, snapshot);
                RetenirLePlacement(board, snapshot);
                RetenirLeRangDuMode(snapshot, modeAffiche, board.current_player);
            }
            // The displayed mode and empty keys are skipped. The displayed mode's rank was taken
            // from current_player above, but only when the board parsed.
            for (int i = 0; snapshot.RankedModesLoaded && i < snapshot.RankedModes.Count; i++)
            {
                string mode = snapshot.RankedModes[i].cle;
                if (string.IsNullOrEmpty(mode) || string.Equals(mode, modeAffiche, StringComparison.Ordinal)) continue;
                yield return LireMonRangDuMode(snapshot, mode);
            }
            // Logged after the mode loop, so the modes count includes the ranks fetched one by
            // one.
            if (classementLu)
                Domaine("leaderboard", true, "items=" + snapshot.Leaderboard.Count + " placement=" + (snapshot.PlacementLoaded ? 1 : 0) + " modes=" + snapshot.RangsParMode.Count);
            else
                Domaine("leaderboard", false, FailureOf(boardResult, "invalid-payload"));

            HttpResult ratingResult = null;
            yield return Get("/ranked/rating", value => ratingResult = value);
            RatingResponse rating;
            // Negative elo or a negative game count rejects the whole rating. Elo is rounded with
            // Mathf.RoundToInt, so 1234.4 becomes 1234.
            if (TryParse(ratingResult, out rating) && rating.elo >= 0f && rating.games_played >= 0)
            {
                snapshot.RatingLoaded = true;
                snapshot.RatingPoints = Mathf.RoundToInt(rating.elo);
                snapshot.RatingGames = rating.games_played;
                Domaine("ranked-rating", true, "games=" + rating.games_played);
            }
            else Domaine("ranked-rating", false, FailureOf(ratingResult, "invalid-payload"));
            HttpResult seasonResult = null;
            // Uses the same mode as the board, even when the board read failed.
            yield return Get("/ranked/season?mode=" + UnityWebRequest.EscapeURL(modeAffiche), value => seasonResult = value);
            if (ResultatValide(seasonResult) && UI2BackendContractParser.ParseRankedSeason(seasonResult.Body, snapshot))
                Domaine("ranked-season", true, snapshot.RankedSeason.mode + (snapshot.RankedSeason.aUneSaisonCourante ? string.Empty : "-no-current-season"));
            else Domaine("ranked-season", false, FailureOf(seasonResult, "invalid-payload"));
        }

        /// <summary>
        /// Three sequential reads: shop, rotation, then catalog with starter-offer eligibility. A
        /// failure clears only its own Loaded flag, so a broken rotation leaves the shop result in
        /// place.
        /// </summary>
        private System.Collections.IEnumerator LireBoutique(UI2BackendSnapshot snapshot)
        {
            HttpResult result = null;
            yield return Get(AvecLaCoquille("/shop"), r => result = r);
            if (ResultatValide(result) && UI2BackendContractParser.ParseShop(result.Body, snapshot))
                Domaine("shop", true, "items=" + snapshot.ShopItemCount);
            else { snapshot.ShopLoaded = false; Domaine("shop", false, FailureOf(result, "invalid-payload")); }
            HttpResult rotation = null;
            yield return Get(AvecLaCoquille("/shop/rotation"), r => rotation = r);
            if (ResultatValide(rotation) && UI2BackendContractParser.ParseRotation(rotation.Body, snapshot))
                Domaine("shop-rotation", true, "items=" + snapshot.Rotation.Count);
            else { snapshot.RotationLoaded = false; Domaine("shop-rotation", false, FailureOf(rotation, "invalid-payload")); }
            HttpResult catalog = null; HttpResult eligibility = null;
            yield return Get("/catalog", r => catalog = r);
            yield return Get("/me/starter-offer/eligibility", r => eligibility = r);
            // When the eligibility read fails, an empty string is passed instead of its body. The
            // catalog can still succeed without it.
            if (ResultatValide(catalog) && UI2BackendContractParser.ParseCatalog(catalog.Body, ResultatValide(eligibility) ? eligibility.Body : string.Empty, snapshot))
                Domaine("catalog", true, "packs=" + snapshot.CreditPacks.Count);
            else
            {
                snapshot.CatalogLoaded = false;
                // Display rates go back to their default on a catalog failure, so rates from an
                // earlier catalog are not shown with an unloaded one.
                snapshot.TauxDAffichage = default(UI2TauxDAffichage);
                Domaine("catalog", false, FailureOf(catalog, "invalid-payload"));
            }
        }

        private System.Collections.IEnumerator LireCosmetiquesEtInventaire(UI2BackendSnapshot snapshot)
        {
            // Resolves the creature in three steps: the catalog display name; else the trimmed
            // selection if it is a generated body; else the player's default creature. The result
            // is then mapped to a backend identifier.
            string nomCoquille = UI2CreatureCatalog.NomAffichable(snapshot.SelectedCreature);
            if (string.IsNullOrEmpty(nomCoquille) && UI2Stubs.EstUnCorpsGenere((snapshot.SelectedCreature ?? string.Empty).Trim()))
                nomCoquille = snapshot.SelectedCreature.Trim();
            if (string.IsNullOrEmpty(nomCoquille)) nomCoquille = UI2Cosmetiques.CreatureDuJoueur;
            yield return LireCosmetiquesEtInventaire(snapshot, UI2Cosmetiques.IdentifiantDeCreaturePourLeBackend(nomCoquille));
        }

        private System.Collections.IEnumerator LireCosmetiquesEtInventaire(UI2BackendSnapshot snapshot, string creature)
        {
            // A blank creature falls back to the route without creature_id, which the warning
            // below calls the legacy read.
            string creatureCoquille = (creature ?? string.Empty).Trim();
            string route = RouteCosmetiques;
            if (creatureCoquille.Length > 0)
                route += "?creature_id=" + Uri.EscapeDataString(creatureCoquille);
            else
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUES_LECTURE raison=aucune-creature-connue consequence=lecture-legacy (un seul emplacement sur quatre)");
            route = AvecLaCoquille(route);
            // Both fields are set before the await, so the snapshot reads as not loaded for this
            // creature while the request is pending.
            snapshot.CosmeticsLoaded = false;
            snapshot.CosmeticsCreature = creatureCoquille;
            HttpResult cosmeticResult = null;
            yield return Get(route, r => cosmeticResult = r);
            CosmeticsResponse cosmetics;
            // The cosmetics list is cleared only on success. A failed read keeps the previous
            // entries but flags them as not loaded.
            if (TryParse(cosmeticResult, out cosmetics) && cosmetics.items != null)
            {
                snapshot.CosmeticsLoaded = true;
                snapshot.Cosmetics.Clear();
                LireLesPlacementsServis(snapshot, cosmetics.placements);
                LireLeVisageServi(snapshot, cosmetics.face_settings);
                LireLesCreationsServies(snapshot, cosmetics.equipped_generated, cosmetics.generated, cosmetics.revoked_generated);
                for (int i = 0; i < cosmetics.items.Length; i++)
                {
                    CosmeticItem item = cosmetics.items[i];
                    // Entries are skipped when null, blank, or longer than 64 characters. Length
                    // is tested on the untrimmed id and the trimmed id is stored.
                    if (item != null && !string.IsNullOrWhiteSpace(item.id) && item.id.Length <= 64)
                        snapshot.Cosmetics.Add(new UI2BackendCosmetic { Id = item.id.Trim(), Owned = item.owned, Equipped = item.equipped, Retired = item.retired, Rarete = UI2BackendContractParser.RareteServie(item.rarity, item.id) });
                }
                Domaine("cosmetics", true, "items=" + snapshot.Cosmetics.Count);
            }
            else { snapshot.CosmeticsLoaded = false; Domaine("cosmetics", false, FailureOf(cosmeticResult, "invalid-payload")); }
            HttpResult inventoryResult = null;
            yield return Get("/me/inventory", r => inventoryResult = r);
            InventoryEnvelope inventory;
            // Only the item count of the inventory is kept in the snapshot.
            if (TryParseArray(inventoryResult, out inventory) && inventory.items != null)
            {
                snapshot.InventoryLoaded = true;
                snapshot.InventoryItemCount = inventory.items.Length;
                Domaine("inventory", true, "items=" + inventory.items.Length);
            }
            else { snapshot.InventoryLoaded = false; Domaine("inventory", false, FailureOf(inventoryResult, "invalid-payload")); }
            HttpResult mailboxResult = null;
            yield return Get("/me/mailbox", r => mailboxResult = r);
            // The parser may overwrite this reason through its out parameter. An empty reason
            // falls back to the generic one in the failure branch.
            string motifCourrier = "invalid-payload";
            if (ResultatValide(mailboxResult) && UI2BackendContractParser.ParseMailbox(mailboxResult.Body, snapshot, out motifCourrier))
                Domaine("mailbox", true,
                    "items=" + snapshot.Mailbox.Count
                    + " page=" + snapshot.MailboxPage
                    + " has_next=" + (snapshot.MailboxHasNext ? 1 : 0));
            else
                Domaine("mailbox", false, FailureOf(mailboxResult, string.IsNullOrEmpty(motifCourrier) ? "invalid-payload" : motifCourrier));
            // The mailbox summary is read last, whatever the mailbox page result was.
            yield return LireLeResumeDuCourrier(snapshot);
        }

        private System.Collections.IEnumerator LireLeResumeDuCourrier(UI2BackendSnapshot snapshot)
        {
            HttpResult resume = null;
            yield return Get(RouteResumeCourrier, r => resume = r);
            string motif = "invalid-payload";
            if (ResultatValide(resume) && UI2BackendContractParser.ParseMailboxSummary(resume.Body, snapshot, out motif))
                Domaine("mailbox-summary", true,
                    "total=" + snapshot.MailboxTotal
                    + " unread=" + snapshot.MailboxUnread
                    + " unclaimed=" + snapshot.MailboxUnclaimed);
            else
                Domaine("mailbox-summary", false,
                    FailureOf(resume, string.IsNullOrEmpty(motif) ? "invalid-payload" : motif));
        }

        /// <summary>
        /// One /me/pass response drives two domains, season and pass, which always succeed or fail
        /// together.
        /// </summary>
        private System.Collections.IEnumerator LireSaison(UI2BackendSnapshot snapshot)
        {
            HttpResult passResult = null;
            yield return Get("/me/pass", r => passResult = r);
            if (ResultatValide(passResult) && UI2BackendContractParser.ParsePass(passResult.Body, snapshot))
            {
                // A missing season takes precedence over the active and premium flags in both
                // detail strings.
                Domaine("season", true, snapshot.SeasonAbsente ? "no-active-season" : snapshot.SeasonActive ? "active" : "inactive");
                Domaine("pass", true, snapshot.SeasonAbsente ? "no-active-season" : snapshot.PremiumPassOwned ? "premium" : "free");
            }
            else
            {
                Domaine("season", false, FailureOf(passResult, "invalid-payload"));
                Domaine("pass", false, FailureOf(passResult, "invalid-payload"));
            }
        }

        public void LireLAnnonce(bool force, Action<bool> fini)
        {
            // A throttled call makes no request and still reports true to the caller.
            if (!TryReserverLaLecture(force)) { if (fini != null) fini(true); return; }
            StartCoroutine(EnFile(AnnonceRoutine(fini)));
        }

        private bool TryReserverLaLecture(bool force)
        {
            // A read at t=100 reserves until t=115. An unforced call at t=110 is refused, while a
            // forced call always passes and restarts the 15-second window.
            if (!force && Time.realtimeSinceStartup < prochaineLectureDAnnonce) return false;
            prochaineLectureDAnnonce = Time.realtimeSinceStartup + 15f;
            return true;
        }

        private System.Collections.IEnumerator AnnonceRoutine(Action<bool> fini)
        {
            // Without a base URL the caller gets false and no loading state is declared for
            // announcements.
            if (string.IsNullOrEmpty(baseUrl)) { if (fini != null) fini(false); yield break; }
            UI2EtatsDeDomaine.DeclarerEnChargement("announcements");
            HttpResult reponse = null;
            yield return Send(UnityWebRequest.kHttpVerbGET, RouteAnnonces, null, null, r => reponse = r);
            if (ResultatValide(reponse) && UI2BackendContractParser.ParseAnnouncements(reponse.Body))
            {
                Domaine("announcements", true, UI2Annonce.Servie && UI2Annonce.Courant.Visible ? "active" : "aucune");
                if (fini != null) fini(true);
                yield break;
            }
            // On any failure the current announcement is forgotten, so an old one is not kept on
            // screen.
            UI2Annonce.Oublier();
            Domaine("announcements", false, FailureOf(reponse, "invalid-payload"));
            if (fini != null) fini(false);
        }

        private System.Collections.IEnumerator LireAnnonces(UI2BackendSnapshot snapshot)
        {
            if (snapshot == null) yield break;
            // The forced reservation is only used to restart the window. An unforced LireLAnnonce
            // within 15 seconds after a snapshot read is therefore skipped.
            TryReserverLaLecture(true);
            yield return AnnonceRoutine(null);
        }

        private System.Collections.IEnumerator LireLesRecus(UI2BackendSnapshot snapshot)
        {
            // Without the match_receipts capability nothing is requested and no state is declared,
            // so the domain stays as it was.
            if (snapshot == null || snapshot.Capabilities == null || !snapshot.Capabilities.match_receipts)
            {
                Debug.Log("[BBBUI2] UI2_RECU_FIL capacite=fermee consequence=aucune-lecture-domaine-inconnu");
                yield break;
            }
            UI2EtatsDeDomaine.DeclarerEnChargement("match-receipts");
            HttpResult reponse = null;
            // Pages hold 6 receipts. The number is formatted with the invariant culture so the
            // query never depends on the locale.
            yield return Get("/me/match-receipts?limit=" + 6.ToString(CultureInfo.InvariantCulture), r => reponse = r);
            List<UI2Recus.Recu> lus; string curseurLu; string motifLu = "invalid-payload";
            // The false argument marks a first page. The continuation read passes true instead.
            if (ResultatValide(reponse) && UI2BackendContractParser.ParseMatchReceiptPage(reponse.Body, false, out lus, out curseurLu, out motifLu))
            {
                UI2Recus.PoserLaPremierePage(lus, curseurLu);
                Domaine("match-receipts", true, "items=" + lus.Count + " suite=" + (UI2Recus.AUneSuite ? 1 : 0));
                yield break;
            }
            // A failed first page clears the whole receipt thread, unlike a failed continuation.
            UI2Recus.Oublier();
            Domaine("match-receipts", false, FailureOf(reponse, string.IsNullOrEmpty(motifLu) ? "invalid-payload" : motifLu));
        }

        /// <summary>Relit la premiere page du fil des recus, a la demande de l'ecran (reprise de la liste, Reessayer).
        /// </summary>
        public void RelireLeFilDesRecus(Action<bool> fini)
        {
            StartCoroutine(EnFile(RelectureDuFilRoutine(fini)));
        }

        private System.Collections.IEnumerator RelectureDuFilRoutine(Action<bool> fini)
        {
            // Works on the globally published snapshot and needs a session token. Otherwise the
            // caller gets false without a request.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null || string.IsNullOrEmpty(accessToken)) { RendreLaSuite(fini, false); yield break; }
            yield return LireLesRecus(snapshot);
            UI2EtatsDeDomaine.SignalerUnChangement();
            // LireLesRecus returns nothing, so success is read back from the state it leaves for
            // the match-receipts domain.
            RendreLaSuite(fini, UI2EtatsDeDomaine.EtatDu("match-receipts") == UI2EtatsDeDomaine.Etat.Servi);
        }

        /// <summary>Page suivante du meme jeu de resultats, pour l'appui « Afficher plus ». Le curseur est
        /// opaque, tout ce qui arrive est valide avant d'etre fusionne.</summary>
        public void ChargerLaSuiteDesRecus(Action<bool> fini)
        {
            StartCoroutine(EnFile(SuiteDesRecusRoutine(fini)));
        }

        private System.Collections.IEnumerator SuiteDesRecusRoutine(Action<bool> fini)
        {
            // Needs a pending next cursor and a token. The cursor is sent as given, only
            // URL-escaped.
            if (!UI2Recus.AUneSuite || string.IsNullOrEmpty(accessToken)) { RendreLaSuite(fini, false); yield break; }
            string curseurDuCoupeurDeFil = UI2Recus.CurseurSuivant;
            HttpResult reponse = null;
            yield return Get("/me/match-receipts?limit=" + 6.ToString(CultureInfo.InvariantCulture)
                + "&cursor=" + Uri.EscapeDataString(curseurDuCoupeurDeFil), r => reponse = r);
            List<UI2Recus.Recu> lus; string curseurLu; string motifLu = "invalid-payload";
            if (ResultatValide(reponse) && UI2BackendContractParser.ParseMatchReceiptPage(reponse.Body, true, out lus, out curseurLu, out motifLu))
            {
                // The page is appended to the existing thread, so the logged count covers every
                // page loaded so far.
                UI2Recus.AjouterUnePage(lus, curseurLu);
                Domaine("match-receipts", true, "items=" + UI2Recus.Fil.Count + " suite=" + (UI2Recus.AUneSuite ? 1 : 0));
                UI2EtatsDeDomaine.SignalerUnChangement();
                RendreLaSuite(fini, true);
                yield break;
            }
            // Une suite perdue ne vide pas le fil deja pose : le client continue d'afficher ce qu'il a.
            Debug.LogWarning("[BBBUI2] UI2_RECU_FIL suite=echec raison="
                + FailureOf(reponse, string.IsNullOrEmpty(motifLu) ? "invalid-payload" : motifLu)
                + " consequence=fil-intact");
            RendreLaSuite(fini, false);
        }

        /// <summary>Le recu d'UNE partie, sur l'identifiant que le client a demande.
        /// Les trois issues restent distinctes pour l'ecran : servi, absence (404) et panne (tout le reste,
        /// dont un refus client avant l'appel).</summary>
        public void DemanderLeRecuDuMatch(string matchId, Action<UI2DemandeDuRecu.Issue> fini)
        {
            StartCoroutine(EnFile(RecuDuMatchRoutine(matchId, fini)));
        }

        /// <summary>
        /// Lets every exit of the receipt routine report an outcome without checking the callback
        /// for null each time.
        /// </summary>
        private static void RendreLIssueDuRecu(Action<UI2DemandeDuRecu.Issue> fini, UI2DemandeDuRecu.Issue issue)
        {
            if (fini != null) fini(issue);
        }

        private System.Collections.IEnumerator RecuDuMatchRoutine(string matchId, Action<UI2DemandeDuRecu.Issue> fini)
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // Refusals before the call still publish an empty receipt for the id and report Panne,
            // never Absent.
            if (string.IsNullOrWhiteSpace(matchId) || string.IsNullOrEmpty(accessToken) || snapshot == null
                || snapshot.Capabilities == null || !snapshot.Capabilities.match_receipts)
            {
                UI2Recus.PublierLeRecuDeLaPartie(matchId, default(UI2Recus.Recu));
                RendreLIssueDuRecu(fini, UI2DemandeDuRecu.Issue.Panne);
                yield break;
            }
            HttpResult reponse = null;
            yield return Get("/me/match-receipts/" + Uri.EscapeDataString(matchId.Trim()), r => reponse = r);
            UI2Recus.Recu lu; string motifLu = "invalid-payload";
            // The parser receives the trimmed id along with the body.
            if (ResultatValide(reponse) && UI2BackendContractParser.ParseMatchReceipt(reponse.Body, matchId.Trim(), out lu, out motifLu))
            {
                UI2Recus.PublierLeRecuDeLaPartie(matchId, lu);
                // Les quetes sont relues dans la meme tournee que le recu.
                yield return RelireLesQuetes();
                UI2EtatsDeDomaine.SignalerUnChangement();
                RendreLIssueDuRecu(fini, UI2DemandeDuRecu.Issue.Servi);
                yield break;
            }
            // Only a real 404 without a transport error counts as Absent. Anything else, including
            // an unparsable 200, is reported as Panne.
            bool absenceConnue = reponse != null && !reponse.ErreurDeTransport && reponse.Status == 404;
            UI2Recus.PublierLeRecuDeLaPartie(matchId, default(UI2Recus.Recu));
            Debug.LogWarning("[BBBUI2] UI2_RECU unitaire=absent match=" + matchId
                + " raison=" + FailureOf(reponse, string.IsNullOrEmpty(motifLu) ? "invalid-payload" : motifLu)
                + " issue=" + (absenceConnue ? "absence" : "panne") + " consequence=ecran-se-tait");
            UI2EtatsDeDomaine.SignalerUnChangement();
            RendreLIssueDuRecu(fini, absenceConnue ? UI2DemandeDuRecu.Issue.Absent : UI2DemandeDuRecu.Issue.Panne);
        }

        /// <summary>
        /// Single quests read. On failure only the domain state changes and the snapshot's quests
        /// are left to the parser.
        /// </summary>
        private System.Collections.IEnumerator LireQuetes(UI2BackendSnapshot snapshot)
        {
            HttpResult result = null;
            yield return Get("/me/quests", r => result = r);
            if (ResultatValide(result) && UI2BackendContractParser.ParseQuests(result.Body, snapshot))
                Domaine("quests", true, "items=" + snapshot.Quests.Count);
            else Domaine("quests", false, FailureOf(result, "invalid-payload"));
        }
    }

    // Branchement de la file casual (proposition UI2 ⇄ action du joueur).
    public sealed partial class UI2BackendClient
    {
        public UI2Matchmaking.TypeDeFile TypeDeLaFileEnCours { get { return fileCasualType; } }
        /// <summary>Vrai tant que le retour du depart en file est attendu, au plus
        /// <see cref="DepartEnVolMaxSecondes"/> secondes.</summary>
        private bool DepartDeFileEnVol { get { return fileCasualDepartEnVol && Time.realtimeSinceStartup - fileCasualDepartDepuis < DepartEnVolMaxSecondes; } }
        /// <summary>Le depart en file du client courant est en vol.</summary>
        public static bool DepartDeFileEnCours { get { return courant != null && courant.DepartDeFileEnVol; } }
        /// <summary>
        /// A null ticket is exposed as an empty string.
        /// </summary>
        public string FileCasualTicket { get { return fileCasualTicket ?? string.Empty; } }

        /// <summary>Suit l'escouade sans file annoncee.</summary>
        public void SuivreLEscouadeEnFile()
        {
            SuivreLEscouadeEnFileAnnoncee(string.Empty);
        }

        /// <summary>Suit la file que l'escouade propose : si le joueur la tient deja ou en tient une autre,
        /// rien n'est demande ; sinon la cohorte est sondee puis rejointe.</summary>
        public void SuivreLEscouadeEnFileAnnoncee(string fileAnnoncee)
        {
            // Ignored while a queue is held, while a probe is in flight or without a session.
            // Repeated calls during a probe are dropped.
            if (fileCasualEnCours != null || fileCasualSondeEnVol || string.IsNullOrEmpty(accessToken)) return;
            // With a blocking update pending, the follow is refused, nothing is left pending and
            // the update screen is replayed.
            if (UI2MiseAJour.BlocageEnCours)
            {
                UI2FileEscouade.NoterUnSuiviEnAttente(false);
                UI2FileEscouade.NoterLeRefusDeSuivi("client_escouade_maj_requise");
                bool ouvert = UI2MiseAJour.RejouerLeBlocage();
                Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_SUIVI_REFUSE cause=mise-a-jour-bloquante ecran=" + (ouvert ? "ouvert" : "absent"));
                return;
            }
            // The verdict depends on whether this client already holds a queue ticket.
            UI2FileEscouade.VerdictDuSuivi garde = UI2FileEscouade.JugerLeSuivi(!string.IsNullOrEmpty(fileCasualTicket));
            if (garde == UI2FileEscouade.VerdictDuSuivi.AutreFile)
            {
                UI2FileEscouade.NoterUnSuiviEnAttente(false);
                UI2FileEscouade.NoterLeRefusDeSuivi("client_escouade_autre_file");
                return;
            }
            // An unknown identity is the only verdict that leaves a follow pending.
            // SurLInstantanePublie replays it once the account is known.
            if (garde == UI2FileEscouade.VerdictDuSuivi.IdentiteInconnue)
            {
                /* L'instantane n'a pas encore livre l'identite du joueur : la demande attend,
                   rejouee au retour de l'instantane. */
                UI2FileEscouade.NoterUnSuiviEnAttente(true);
                UI2FileEscouade.NoterLeRefusDeSuivi("client_escouade_identite_absente");
                Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_SUIVI_AJOURNE cause=identite-absente consequence=rejoue-au-retour-de-l-instantane");
                return;
            }
            // The refusal reason is cleared before the remaining verdicts, so only the cases above
            // leave a reason behind.
            UI2FileEscouade.NoterLeRefusDeSuivi(string.Empty);
            // Any verdict other than Suivre ends quietly with nothing pending.
            if (garde != UI2FileEscouade.VerdictDuSuivi.Suivre) { UI2FileEscouade.NoterUnSuiviEnAttente(false); return; }
            UI2FileEscouade.NoterUnSuiviEnAttente(false);
            /* La cohorte est d'abord sondee, puis rejointe. */
            fileCasualSondeEnVol = true; fileCasualSondeAnnoncee = fileAnnoncee ?? string.Empty;
            StartCoroutine(EnFile(SonderLaCohortePuisSuivre()));
        }

        /// <summary>Alias de <see cref="SuivreLEscouadeEnFile"/>.</summary>
        public void SuivreLaFileDEscouade() { SuivreLEscouadeEnFile(); }

        /// <summary>
        /// Counts a reading only when it succeeded and its body yields a cohort of the given queue
        /// type.
        /// </summary>
        private static bool CohorteServie(HttpResult lecture, UI2Matchmaking.TypeDeFile type)
        {
            UI2FileEscouade.Cohorte trouvee;
            return lecture != null && lecture.Success && UI2FileEscouade.TryLireLaCohorteDeLaFile(lecture.Body, 35, type, out trouvee);
        }

        private System.Collections.IEnumerator SonderLaCohortePuisSuivre()
        {
            // Generation, session, account, party id and party version are captured before any
            // await. They are compared after the reads to detect changes.
            int generation = fileCasualGeneration;
            int session = UI2Stubs.GenerationDeSession;
            string compte = UI2Escouade.MonCompte;
            string groupe = UI2Escouade.Party?.party_id;
            long revisionDuGroupe = UI2Escouade.Version;
            UI2Matchmaking.TypeDeFile annoncee = UI2Matchmaking.TypeDeFile.Casual;
            // The announced queue is consumed here, so it applies to this probe only.
            string fileLue = fileCasualSondeAnnoncee; fileCasualSondeAnnoncee = string.Empty;
            // An empty or unreadable announcement falls back to Casual and allows the ranked
            // fallback below.
            bool fileConnue = !string.IsNullOrEmpty(fileLue) && UI2FileCasual.TryLireLaFile(fileLue, out annoncee);
            if (!fileConnue) annoncee = UI2Matchmaking.TypeDeFile.Casual;
            /* Lecture sur la file annoncee, basculee sur Classee seulement si aucune file n'etait
               annoncee et que la Casual ne sert aucune cohorte. */
            HttpResult lecture = null;
            yield return Get(UI2FileEscouade.RouteDe(annoncee), r => lecture = r);
            // A queue generation change during the read abandons the probe silently.
            if (generation != fileCasualGeneration) yield break;
            UI2Matchmaking.TypeDeFile typeSonde = annoncee;
            // Ranked is probed only when nothing was announced, Casual serves no cohort and
            // ranked_party_queue is available. The ranked reading replaces the Casual one only if
            // it serves a cohort.
            if (!fileConnue && !CohorteServie(lecture, UI2Matchmaking.TypeDeFile.Casual) && UI2Capabilities.IsAvailable("ranked_party_queue"))
            {
                HttpResult lectureClassee = null;
                yield return Get(UI2FileEscouade.RouteDe(UI2Matchmaking.TypeDeFile.Classee), r => lectureClassee = r);
                if (generation != fileCasualGeneration) yield break;
                if (CohorteServie(lectureClassee, UI2Matchmaking.TypeDeFile.Classee)) { lecture = lectureClassee; typeSonde = UI2Matchmaking.TypeDeFile.Classee; }
            }
            fileCasualSondeEnVol = false;
            // A change of session or account drops the result without emitting anything.
            if (session != UI2Stubs.GenerationDeSession || compte != UI2Escouade.MonCompte) yield break;
            /* Le groupe a bouge pendant la sonde : rien n'est emis, l'escouade est relue. */
            if (groupe != UI2Escouade.Party?.party_id || revisionDuGroupe != UI2Escouade.Version)
            {
                UI2SocialEnDirect.Demander("escouade");
                yield break;
            }
            UI2FileEscouade.Cohorte cohorte;
            // The retained reading is parsed again with the probed type to obtain the cohort
            // itself.
            if (lecture == null || !lecture.Success || !UI2FileEscouade.TryLireLaCohorteDeLaFile(lecture.Body, 35, typeSonde, out cohorte))
            {
                /* Aucune cohorte : le motif d'erreur du service peut ouvrir l'ecran de mise a jour
                   ou celui de preparation du contenu. */
                string motifService = lecture == null ? string.Empty : SOLVEDEX.Online.SolvedexOnlineServicePrimitives.ReadServiceError(lecture.Body);
                UI2FileEscouade.Oublier();
                // The update screen is tried only for a stale-shell reason. The
                // content-preparation screen is tried only when the update screen did not take the
                // refusal.
                bool maj = SOLVEDEX.Online.SolvedexMotifsDeCoquillePerimee.EstUneCoquillePerimee(motifService) && UI2MiseAJour.SignalerUnRefus(motifService);
                bool contenu = !maj && UI2PreparationDuContenu.SignalerUnRefusDeContenu(motifService, lecture == null ? null : lecture.Body);
                Debug.Log("[BBBUI2] UI2_FILE_ESCOUADE_AUCUNE_COHORTE code=" + (string.IsNullOrEmpty(motifService) ? "-" : motifService) + " maj=" + (maj ? "ecran-ouvert" : "-") + " contenu=" + (contenu ? "ecran-de-preparation" : "-") + " consequence=rien-a-suivre");
                yield break;
            }
            // The cohort is stored even when the player's seat has left it. Such a seat is then
            // not re-entered.
            UI2FileEscouade.Poser(cohorte);
            if (cohorte.EtatDe(UI2Escouade.MonCompte) == UI2FileEscouade.EtatDuSiege.Sorti)
            {
                /* Siege sorti : pas de reentree. */
                Debug.Log("[BBBUI2] UI2_FILE_ESCOUADE_SIEGE_TERMINAL consequence=pas-de-reentree");
                yield break;
            }
            // Cohort and entry mode are set before the model is asked. If it refuses, they are
            // reverted to Solo and empty.
            fileCasualCohorteASuivre = cohorte.CohorteId;
            fileCasualEntreeDemandee = EntreeEnFile.MembreDEscouade;
            if (!UI2Matchmaking.SuivreLaFileDEscouade(cohorte))
            {
                fileCasualEntreeDemandee = EntreeEnFile.Solo;
                fileCasualCohorteASuivre = string.Empty;
                Debug.Log("[BBBUI2] UI2_FILE_ESCOUADE_SUIVI_REFUSE_PAR_LE_MODELE etat=" + UI2Matchmaking.Courant + " consequence=rien-emis");
            }
        }

        /// <summary>
        /// The event is removed before it is added, so calling this twice still leaves a single
        /// subscription.
        /// </summary>
        private void BrancherLaFileCasual()
        {
            UI2Matchmaking.Consentement = ReponseAuReadyCheck;
            UI2Matchmaking.OuvertureDeLaFile = OuvrirLaFileCasual;
            UI2Matchmaking.FermetureDeLaFile = QuitterLaFileCasual;
            UI2Matchmaking.NettoyageDeLaFile = FermerLaFileCasual;
            /* Les publications d'instantane relancent un suivi de file en attente. */
            UI2EtatsDeDomaine.Change -= SurLInstantanePublie;
            UI2EtatsDeDomaine.Change += SurLInstantanePublie;
        }

        /// <summary>A chaque publication d'instantane : rejoue les blocages retenus, puis le suivi de file
        /// en attente une fois l'identite du joueur connue.</summary>
        private void SurLInstantanePublie()
        {
            // Unity's destroyed-object check: the handler stays on a static event, and this stops
            // it from acting after the component is destroyed.
            if (this == null) return;
            // Retained blocking and availability notices are replayed on each snapshot
            // publication, before the pending follow is considered.
            UI2MiseAJour.RejouerLeBlocage();
            UI2MiseAJour.RejouerLaDisponibiliteRetenue();
            UI2PreparationDuContenu.RejouerSiRetenue();
            UI2MiseAJourAutomatique.RejouerLAvisDeResultat();
            if (!UI2FileEscouade.SuiviEnAttente) return;
            if (string.IsNullOrEmpty(UI2Escouade.MonCompte)) return;
            Debug.Log("[BBBUI2] UI2_FILE_ESCOUADE_SUIVI_REJOUE cause=identite-revenue");
            SuivreLEscouadeEnFile();
        }

        private void DebrancherLaFileCasual()
        {
            // Each delegate is cleared only if it still points to this instance's method. A
            // delegate rebound by another client is left in place.
            if (UI2Matchmaking.NettoyageDeLaFile == (Action)FermerLaFileCasual) UI2Matchmaking.NettoyageDeLaFile = null;
            if (UI2Matchmaking.Consentement == (Action<string>)ReponseAuReadyCheck) UI2Matchmaking.Consentement = null;
            if (UI2Matchmaking.OuvertureDeLaFile == (Action)OuvrirLaFileCasual) UI2Matchmaking.OuvertureDeLaFile = null;
            if (UI2Matchmaking.FermetureDeLaFile == (Action)QuitterLaFileCasual) UI2Matchmaking.FermetureDeLaFile = null;
            UI2EtatsDeDomaine.Change -= SurLInstantanePublie;
        }

        /// <summary>Vrai quand ouvrir la file est possible : aucune file en cours et une session ouverte.</summary>
        public bool PretAOuvrirLaFile { get { return fileCasualEnCours == null && !string.IsNullOrEmpty(accessToken); } }
    }
}
