/*
 * Manages the backend-client side of several features: keeping or releasing the casual-queue
 * ticket, account sign-in and linking, shop purchases, creature selection, coalesced re-reads
 * after a withdrawal, and mailbox claims and paging. Public entry points wrap a routine in EnFile
 * and start it as a coroutine, and each routine reports back through its callback. A typical
 * routine first checks for an access token and then sends through SendAvecRotation or Get. It then
 * validates the body, re-reads the affected parts of UI2Stubs.BackendSnapshot, applies the
 * snapshot and only then invokes the callback. The re-read methods share the in-flight flag, the
 * flight-scope flags and the pending-request flags, and TerminerLeVolDeRelecture, run from each
 * re-read's finally, launches whatever arrived during the flight.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives,
        UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Copies the current ticket, type and key into the survivor fields so the resume path can
        /// still use them. It has to run before FermerLaFileCasual, because that method empties
        /// fileCasualTicket and disposes fileCasualClef, which would leave nothing to keep.
        /// </summary>
        private void ConserverBilletPourReprise()
        {
            // Any earlier survivor is released first, so its key is disposed once before the field
            // is overwritten instead of being lost undisposed.
            LibererBilletSurvivant();
            fileCasualBilletSurvivant = fileCasualTicket;
            fileCasualTypeSurvivant = fileCasualType;
            // La clef passe au filet de reprise : la garder aussi ici la ferait
            // disposer deux fois.
            fileCasualClefSurvivante = fileCasualClef;
            // FermerLaFileCasual disposes fileCasualClef only when it is non-null, so clearing it
            // here leaves the survivor field as the key's sole owner.
            fileCasualClef = null;
        }

        /// <summary>
        /// An empty survivor ticket is the marker that no survivor is held; the survivor type is
        /// left untouched. A second call finds the key already null and disposes nothing.
        /// </summary>
        private void LibererBilletSurvivant()
        {
            fileCasualBilletSurvivant = string.Empty;
            if (fileCasualClefSurvivante != null)
            {
                fileCasualClefSurvivante.Dispose();
                fileCasualClefSurvivante = null;
            }
        }

        /// <summary>
        /// LIBÈRE le filet de reprise dès qu'une attestation de match est arrivée :
        /// le billet survivant n'a alors plus d'objet.
        /// </summary>
        public void LibererLeBilletSurvivantApresAttestation()
        {
            // With no survivor held, the method returns silently, so repeated attestations log at
            // most once per kept ticket.
            if (string.IsNullOrEmpty(fileCasualBilletSurvivant))
                return;
            Debug.Log("[BBBUI2] UI2_FILE_CASUAL_BILLET_SURVIVANT_LIBERE cause=attestation "
                + "consequence=filet-de-reprise-devenu-sans-objet");
            LibererBilletSurvivant();
        }

        /// <summary>
        /// Ferme la file : incrémente la GÉNÉRATION (les sondes en vol la comparent
        /// et se savent périmées) et remet tout à zéro, clef et coroutine comprises.
        /// </summary>
        private void FermerLaFileCasual()
        {
            // Bumped before anything else is reset, so any probe that compares generations after
            // this point already sees itself as stale.
            fileCasualGeneration++;
            fileCasualSondeEnVol = false;
            fileCasualDepartEnVol = false;
            fileCasualCohorteASuivre = string.Empty;
            fileCasualTicket = string.Empty;
            fileCasualCandidat = string.Empty;
            fileCasualDernierSeq = 0;
            UI2FileEscouade.Oublier();
            fileCasualEntree = UI2BackendClient.EntreeEnFile.Solo;
            fileCasualEntreeDemandee = UI2BackendClient.EntreeEnFile.Solo;
            fileCasualMatchServi = false;
            // If ConserverBilletPourReprise ran first, the key is already null here and survives
            // in the survivor field instead of being disposed.
            if (fileCasualClef != null) { fileCasualClef.Dispose(); fileCasualClef = null; }
            if (fileCasualEnCours != null)
            {
                // The running queue coroutine is stopped and its reference cleared, so a later
                // close does not try to stop it again.
                StopCoroutine(fileCasualEnCours);
                fileCasualEnCours = null;
            }
        }

        // =========================== Authentification ===========================

        public void Connexion(string identifiant, string motDePasse, Action<UI2Auth.Resultat> fini)
        {
            // Each authentication entry point only wraps its routine in EnFile and starts it on
            // this component; the outcome arrives later through fini.
            StartCoroutine(EnFile(ConnexionRoutine(identifiant, motDePasse, fini)));
        }

        public void Invite(Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(InviteRoutine(fini)));
        }

        public void DemanderLeCodeDeLiaison(UI2PorteurDeLiaison porteur, Action<UI2Auth.Resultat> fini)
        {
            // A null carrier sends an empty address rather than null, while the carrier itself is
            // still forwarded unchanged.
            StartCoroutine(EnFile(DemandeDeCodeAvecPorteur(
                UI2Auth.Parcours.LiaisonAdresse, porteur != null ? porteur.Adresse : string.Empty, porteur, fini)));
        }

        public void ConfirmerLaLiaison(UI2PorteurDeLiaison porteur, string code, Action<UI2Auth.Resultat> fini)
        {
            // Uses the same null-carrier guard as the code request; the confirmation code is
            // forwarded as received, without trimming.
            StartCoroutine(EnFile(ConfirmationDeCodeAvecPorteur(
                UI2Auth.Parcours.LiaisonAdresse, porteur != null ? porteur.Adresse : string.Empty, code, null, porteur, fini)));
        }

        public void Deconnexion(Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(DeconnexionRoutine(fini)));
        }

        // ============================ Boutique + Monnaie ============================

        /// <summary>
        /// Achat d'un article. Le client passe toujours une clé stable ; le verdict
        /// rendu passe d'abord par les accroches de télémétrie, puis à l'appelant.
        /// </summary>
        internal void AcheterUnArticle(UI2Boutique.Article article, string clefIdempotence, Action<UI2Boutique.VerdictDAchat> fini)
        {
            // Product, currency and price are read once, so the request, success and refusal hooks
            // all report the same values for this purchase.
            string produit = UI2TelemetrieAccroches.ProduitDeLArticle(article);
            string devise = UI2TelemetrieAccroches.DeviseDeLArticle(article);
            double prix = article.prix;
            UI2TelemetrieAccroches.AchatDemande(produit, devise, prix);
            // The wrapper runs the telemetry hook before the caller's callback. Success reports
            // the verdict's purchase identifier, and refusal reports the verdict's reason.
            Action<UI2Boutique.VerdictDAchat> avecAccroche = verdict =>
            {
                if (verdict.reussi) UI2TelemetrieAccroches.AchatReussi(produit, devise, prix, verdict.identifiant);
                else UI2TelemetrieAccroches.AchatRefuse(produit, devise, verdict.raison);
                fini?.Invoke(verdict);
            };
            // The purchase routine is wrapped in EnFile like the other calls but is started
            // through LancerUnAchat rather than StartCoroutine directly.
            LancerUnAchat(EnFile(AchatRoutine(article, clefIdempotence, avecAccroche)));
        }

        /// <summary>
        /// Le choix de créature passe PAR la file exclusive (PUT /me/selected-creature) ;
        /// un choix réussi est signalé à la télémétrie avant d'être rendu.
        /// </summary>
        public void SelectionnerCreature(string creature, Action<bool, string> fini)
        {
            // Only a successful choice reaches telemetry; a failure goes straight to the caller
            // with its reason.
            Action<bool, string> avecAccroche = (reussi, raison) =>
            {
                if (reussi) UI2TelemetrieAccroches.CreatureChoisie(creature);
                fini?.Invoke(reussi, raison);
            };
            StartCoroutine(EnFile(SelectionnerCreatureRoutine(creature, avecAccroche)));
        }

        private IEnumerator SelectionnerCreatureRoutine(string creature, Action<bool, string> fini)
        {
            // Null becomes empty and the value is trimmed, so "  wolf  " is sent as "wolf".
            // Lengths 1 to 64 pass; a blank name or a 65-character one is refused before any token
            // check or request.
            string choisie = (creature ?? string.Empty).Trim();
            if (choisie.Length == 0 || choisie.Length > 64)
            {
                RendreSelection(fini, false, "selected-creature-invalid");
                yield break;
            }
            // Without an access token nothing is sent and the caller gets no-session.
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreSelection(fini, false, "no-session");
                yield break;
            }

            string corps = JsonUtility.ToJson(new SelectedCreatureRequest { selected_creature = choisie });
            HttpResult reponse = null;
            // The response is captured through the callback into reponse. It stays null if
            // SendAvecRotation never calls back, and the parse check below then fails.
            yield return SendAvecRotation(
                "PUT",
                "/me/selected-creature",
                corps,
                null, // pas d'idempotence : poser deux fois la même créature est le même état
                r => reponse = r);

            SelectedCreatureResponse rendue;
            // All three checks must pass: a parsable body, an echo of the same creature compared
            // ignoring case (sent "Wolf", served "wolf" passes), and a valid changed_at timestamp.
            if (!TryParse(reponse, out rendue)
                || !string.Equals(rendue.selected_creature, choisie, StringComparison.OrdinalIgnoreCase)
                || !UI2BackendContractParser.HorodatageValide(rendue.changed_at))
            {
                // The refusal reason comes from FailureOf, with selected-creature-response-invalid
                // as the fallback handed to it.
                string raison = FailureOf(reponse, "selected-creature-response-invalid");
                Debug.LogWarning("[BBBUI2] UI2_CREATURE_PERSISTENCE resultat=ECHEC creature=" + choisie
                    + " raison=" + raison + " consequence=choix-inchange");
                // An item_retired refusal also asks for a re-read of retired content, tagged
                // refus:selection, before the caller is told.
                if (string.Equals(raison, "item_retired", StringComparison.Ordinal))
                    UI2ContenuRetire.DemanderUneRelecture("refus:selection");
                RendreSelection(fini, false, raison);
                yield break;
            }

            // Le validé serveur est la seule vérité qui remplace la provisoire.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // Stores the server's spelling rather than the trimmed input. Without a snapshot,
            // success is still reported but nothing is stored.
            if (snapshot != null)
                snapshot.SelectedCreature = rendue.selected_creature;
            Debug.Log("[BBBUI2] UI2_CREATURE_PERSISTENCE resultat=OK creature=" + choisie);
            RendreSelection(fini, true, string.Empty);
        }

        /// <summary>
        /// A null reason is turned into an empty string, so selection callbacks never receive null.
        /// </summary>
        private static void RendreSelection(Action<bool, string> fini, bool succes, string raison)
        {
            fini?.Invoke(succes, raison ?? string.Empty);
        }

        private IEnumerator AchatRoutine(UI2Boutique.Article article, string clefIdempotence, Action<UI2Boutique.VerdictDAchat> fini)
        {
            // An origin with no route, or an article with no usable identifier, is refused as
            // non-retryable without contacting the server.
            if (!RouteDeLAchat(article, clefIdempotence, out string route, out string corps))
            {
                Debug.LogWarning("[BBBUI2] UI2_BOUTIQUE_ACHAT_SERVEUR article=" + article.clef
                    + " origine=" + article.origine + " raison=origine-sans-route consequence=aucun-achat");
                RendreLeVerdict(fini, UI2Boutique.VerdictDAchat.Refus("boutique_refus_inconnu", false));
                yield break;
            }
            // Without a token the refusal is retryable offline, since nothing was attempted.
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLeVerdict(fini, UI2Boutique.VerdictDAchat.Refus("boutique_hors_ligne", retentable: true));
                yield break;
            }

            HttpResult reponse = null;
            // The caller's stable key goes to SendAvecRotation as the idempotency key. The
            // receipt's rejoue flag later reports whether the server treated the call as a replay.
            yield return SendAvecRotation("POST", route, corps, clefIdempotence, r => reponse = r);
            // A null response or transport error gives no verdict about the server side, so the
            // refusal is retryable and the log tells the retry to reuse the same key.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_BOUTIQUE_ACHAT_SERVEUR article=" + article.clef
                    + " route=" + route + " raison=transport consequence=aucun-verdict (rejeu SUR)");
                RendreLeVerdict(fini, UI2Boutique.VerdictDAchat.Refus("boutique_hors_ligne", retentable: true));
                yield break;
            }

            if (!reponse.Success)
            {
                // A 401 is always retryable. RefusDeJetonEnPanne decides whether it is reported as
                // offline (the refresh failed) or as an expired session.
                if (reponse.Status == 401)
                {
                    // Si le jeton n'a jamais pu être présenté parce que le refresh est
                    // tombé en panne, c'est un problème de CONNEXION — pas une session perdue.
                    bool panneReseau = RefusDeJetonEnPanne;
                    Debug.LogWarning("[BBBUI2] UI2_BOUTIQUE_ACHAT_SERVEUR article=" + article.clef
                        + " route=" + route + " raison=" + (panneReseau ? "refresh-en-panne" : "session-expiree")
                        + " consequence=aucun-achat (meme clef au rejeu)");
                    RendreLeVerdict(fini, UI2Boutique.VerdictDAchat.Refus(
                        panneReseau ? "boutique_hors_ligne" : "boutique_session_expiree",
                        retentable: true));
                    yield break;
                }

                // The refusal body yields an article code and a code; RaisonDuRefusServeur
                // combines them with the HTTP status and the article into one reason string.
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out string article_code, out string code);
                string raison = UI2Boutique.RaisonDuRefusServeur(reponse.Status, article_code, code, article);
                Debug.Log("[BBBUI2] UI2_BOUTIQUE_ACHAT_SERVEUR article=" + article.clef
                    + " route=" + route + " statut=" + reponse.Status + " raison=" + raison);
                // These reasons mean the displayed offer is stale. Wallet, cosmetics and
                // inventory, and shop are re-read and the snapshot applied before the refusal is
                // returned.
                if (string.Equals(raison, "already_owned", StringComparison.Ordinal)
                    || string.Equals(raison, "boutique_article_expire", StringComparison.Ordinal)
                    || string.Equals(raison, "set_price_changed", StringComparison.Ordinal)
                    || string.Equals(raison, "boutique_prix_change", StringComparison.Ordinal)
                    || string.Equals(raison, "set_single_piece", StringComparison.Ordinal))
                {
                    // La carte cesse d'être servie avant que le verdict ne soit rendu.
                    yield return RafraichirApresAchat();
                }
                // A retired item triggers a retired-content re-read tagged refus:achat; it does
                // not wait for it.
                if (string.Equals(raison, "item_retired", StringComparison.Ordinal))
                    UI2ContenuRetire.DemanderUneRelecture("refus:achat");
                // Funds-related refusals re-read only the wallet, which is cheaper than the full
                // post-purchase refresh.
                if (string.Equals(raison, "insufficient_funds", StringComparison.Ordinal)
                    || string.Equals(raison, "boutique_dette_de_reprise", StringComparison.Ordinal))
                    yield return RelireLePortefeuille();
                // Server refusals reaching this point are all non-retryable.
                RendreLeVerdict(fini, UI2Boutique.VerdictDAchat.Refus(raison, false));
                yield break;
            }

            // Le corps est la PREUVE : un succès serveur avec reçu illisible ne
            // donne aucun verdict — on ne fabrique pas un achat.
            UI2Boutique.VerdictDAchat recu;
            // A success status whose receipt cannot be parsed is treated like a transport failure:
            // retryable, with no purchase claimed.
            if (!UI2BackendContractParser.ParseRecuAchat(reponse.Body, article, out recu))
            {
                Debug.LogWarning("[BBBUI2] UI2_BOUTIQUE_ACHAT_SERVEUR article=" + article.clef
                    + " statut=" + reponse.Status + " raison=recu-incomplet consequence=resultat-inconnu");
                RendreLeVerdict(fini, UI2Boutique.VerdictDAchat.Refus("boutique_hors_ligne", retentable: true));
                yield break;
            }
            // The refresh finishes before the verdict, so the caller's callback already sees the
            // updated balance and inventory.
            yield return RafraichirApresAchat();
            // Une récompense ou un SET complet change la collection des récompenses.
            if (article.nature == UI2Boutique.NatureDArticle.Recompense
                || article.nature == UI2Boutique.NatureDArticle.SetComplet)
                yield return LireLesRecompensesRoutine(null);
            Debug.Log("[BBBUI2] UI2_BOUTIQUE_ACHAT_SERVEUR article=" + article.clef
                + " route=" + route + " purchase_id=" + recu.identifiant
                + " idempotent_replay=" + (recu.rejoue ? 1 : 0)
                + " resultat=" + (recu.rembourse ? "REMBOURSE" : "ACQUIS"));
            // The parsed receipt itself is the verdict, including its refund and replay flags.
            RendreLeVerdict(fini, recu);
        }

        /// <summary>
        /// Choisit la route et le corps de l'achat selon l'origine de l'article.
        /// Une origine sans route ne produit aucun corps d'achat.
        /// </summary>
        private static bool RouteDeLAchat(UI2Boutique.Article article, string clefIdempotence, out string route, out string corps)
        {
            // Both outputs are set to empty first, so a false return still leaves them defined.
            route = string.Empty;
            corps = string.Empty;
            // The server identifier is preferred and the local key is the fallback. If both are
            // empty the purchase has no target and false is returned.
            string cible = string.IsNullOrEmpty(article.identifiantServeur)
                ? article.clef
                : article.identifiantServeur;
            if (string.IsNullOrEmpty(cible))
                return false;

            switch (article.origine)
            {
                case UI2Boutique.OrigineDArticle.BoutiquePremium:
                case UI2Boutique.OrigineDArticle.VitrineDesRecompenses:
                    route = "/shop/purchases";
                    // Un SET complet ou un article payant présente son prix attendu
                    // (set_price_changed).
                    corps = article.nature == UI2Boutique.NatureDArticle.SetComplet || article.prix >= 1
                        ? JsonUtility.ToJson(new AchatDeSetRequest
                        {
                            item_id = cible,
                            idempotency_key = clefIdempotence,
                            expected_price = article.prix
                        })
                        : JsonUtility.ToJson(new AchatBoutiqueRequest { item_id = cible, idempotency_key = clefIdempotence });
                    return true;
                case UI2Boutique.OrigineDArticle.RotationDouce:
                case UI2Boutique.OrigineDArticle.VitrineDesRecompensesEnBaps:
                    route = "/shop/purchase";
                    corps = JsonUtility.ToJson(new AchatCosmetiqueRequest { cosmetic_id = cible, idempotency_key = clefIdempotence });
                    return true;
                // Token purchases name the tier in the body and map gold to "soft" and anything
                // else to "premium". This body has no idempotency_key field, although the key
                // still goes to SendAvecRotation.
                case UI2Boutique.OrigineDArticle.ProduitDeJeton:
                    route = "/shop/token-purchases";
                    corps = JsonUtility.ToJson(new AchatDeJetonRequest
                    {
                        tier = cible,
                        currency = article.monnaie == UI2Boutique.Monnaie.Or ? "soft" : "premium"
                    });
                    return true;
                // Origins not listed above return false, which AchatRoutine turns into a
                // non-retryable unknown refusal.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Relecture coalescente du compte après un retrait.
        ///
        /// Une seule relecture tourne à la fois : une demande survenue PENDANT le vol
        /// et déjà couverte par lui n'est pas rejouée ; sinon elle est mise en attente
        /// et relancée à la fin du vol. Un vol plus vieux que le délai de péremption
        /// ne bloque plus.
        /// </summary>
        public bool RelireApresUnRetrait(bool avecCapacites, string raison)
        {
            // Returns true when a read was started or queued for this request, and false when none
            // was, either because the session or component is down or because the running flight
            // covers it.
            if (!SessionVivante || !isActiveAndEnabled)
                return false;
            // A flight counts as running only while younger than
            // RelectureDeRetraitPerimeeSecondes. Past that age a new flight starts and OuvrirLeVol
            // resets the scope flags.
            if (relectureDeRetraitEnCours && Time.realtimeSinceStartup - relectureDeRetraitDepuis
                < RelectureDeRetraitPerimeeSecondes)
            {
                if (LeVolCouvreLaDemande(avecCapacites))
                    return false;
                compteARelire = true;
                // OR-ing keeps capabilities in the queued re-read if any merged request wanted
                // them; a request without them followed by one with them queues one re-read with
                // them.
                compteARelireAvecCapacites |= avecCapacites;
                return true;
            }
            relectureDeRetraitEnCours = true;
            relectureDeRetraitDepuis = Time.realtimeSinceStartup;
            // The flight scope is recorded before the coroutine starts, so a request arriving
            // before the first yield is already judged against it.
            OuvrirLeVol(true, avecCapacites);
            StartCoroutine(EnFile(RelireApresUnRetraitRoutine(avecCapacites, raison)));
            return true;
        }

        /// <summary>
        /// Les périmètres du VOL actuellement en route, pour savoir si une demande
        /// qui arrive maintenant est déjà couverte ou s'il faut encore attendre.
        /// </summary>
        private bool LeVolCouvreLaDemande(bool avecCapacites)
        {
            // A request is covered only if this flight includes the account and the account read
            // has not started. A request without capabilities is then covered. One with
            // capabilities also needs the flight to include capabilities and their read not to
            // have started. Example: with capabilities already requested but the account not yet,
            // a plain request is covered and a capabilities request is queued.
            if (!volAvecLeCompte || compteDemandeDansLeVol)
                return false;
            return !avecCapacites || (volAvecLesCapacites && !capacitesDemandeesDansLeVol);
        }

        /// <summary>
        /// Ouvre un vol : note ses périmètres et efface les marques de lecture déjà
        /// partie.
        /// </summary>
        private void OuvrirLeVol(bool avecLeCompte, bool avecLesCapacites)
        {
            volAvecLeCompte = avecLeCompte;
            volAvecLesCapacites = avecLesCapacites;
            compteDemandeDansLeVol = false;
            capacitesDemandeesDansLeVol = false;
        }

        /// <summary>
        /// Returns true when a capabilities read is started or queued, and false when the session
        /// is down or the component is disabled.
        /// </summary>
        public bool RelireLesCapacites(string raison)
        {
            if (!SessionVivante || !isActiveAndEnabled)
                return false;
            if (relectureDeRetraitEnCours && Time.realtimeSinceStartup - relectureDeRetraitDepuis
                < RelectureDeRetraitPerimeeSecondes)
            {
                capacitesARelire = true;
                return true;
            }
            relectureDeRetraitEnCours = true;
            relectureDeRetraitDepuis = Time.realtimeSinceStartup;
            // The scope is set without the account, so LeVolCouvreLaDemande reports no coverage
            // for any account request arriving meanwhile, and such a request is queued.
            OuvrirLeVol(false, true);
            StartCoroutine(EnFile(RelireLesCapacitesRoutine(raison)));
            return true;
        }

        private IEnumerator RelireLesCapacitesRoutine(string raison)
        {
            try
            {
                // Cleared at the start, so a capabilities request that arrives during this flight
                // sets it again and is picked up when the flight ends.
                capacitesARelire = false;
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                if (snapshot == null || !SessionVivante)
                {
                    // The early exit still passes through finally, so the flight is always closed
                    // and queued requests relaunch.
                    yield break;
                }

                HttpResult capacites = null;
                // Marked before the Get, so a capabilities request arriving during the read is no
                // longer seen as covered.
                capacitesDemandeesDansLeVol = true;
                yield return Get("/capabilities", r => capacites = r);
                // Une relecture posée n'est appliquée que si l'instantané servi est
                // toujours celui qu'elle vient de mettre à jour.
                if (PoserLaRelecture(snapshot, capacites) && UI2Stubs.BackendSnapshot == snapshot)
                {
                    UI2Stubs.AppliquerInstantaneBackend(snapshot);
                }
                // The cleanup of derived data is requested whether or not the re-read was applied.
                DemanderLeMenageDesDerives("relecture");
                Debug.Log("[BBBUI2] UI2_MODES_DE_JEU relecture=terminee raison=" + (raison ?? "(aucune)")
                    + " revision=" + UI2ModesDeJeu.Revision);
            }
            finally
            {
                TerminerLeVolDeRelecture();
            }
        }

        /// <summary>
        /// Pose les capacités relues sur l'instantané. Un corps qui porte les modes
        /// de jeu avec une révision plus ancienne que celle tenue est ignoré. Le
        /// contenu retiré est transmis pour toute lecture réussie ; les capacités ne
        /// sont remplacées que si le corps est valide.
        /// </summary>
        private static bool PoserLaRelecture(UI2BackendSnapshot snapshot, HttpResult capacites)
        {
            // A null or failed response changes nothing, and no retired content is forwarded.
            if (capacites == null || !capacites.Success)
            {
                return false;
            }
            bool valides = TryParseCapabilities(
                capacites,
                out UI2BackendCapabilities debutees);
            long revisionPrecedente = RevisionDesModes(snapshot != null
                ? snapshot.Capabilities : null);
            // The revision guard applies only when the body carries the game-modes object. Missing
            // modes count as revision 0, so with revision 7 held, a body at 5 is ignored and a
            // body at 7 is accepted.
            if (valides && SOLVEDEX.Online.SolvedexLecteurDePolitiqueDeCoquille.PorteUnObjet(
                capacites.Body, ChampDesModes)
                && RevisionDesModes(debutees) < revisionPrecedente)
            {
                Debug.Log("[BBBUI2] UI2_MODES_DE_JEU relecture=ignoree cause=revision-anterieure "
                    + "revision=" + RevisionDesModes(debutees) + " tenue=" + revisionPrecedente
                    + " consequence=corps-plus-ancien-que-l-etat-tenu");
                return false;
            }
            // Retired content is forwarded for any successful read that passed the revision guard,
            // even when the capabilities themselves did not parse.
            UI2ContenuRetire.Recevoir(capacites.Body, "ui2-relecture", avecAvis: true);
            if (snapshot == null || !valides)
            {
                return false;
            }
            // Capabilities are replaced only when the body parsed and a snapshot exists; true then
            // tells the caller something changed.
            snapshot.Capabilities = debutees;
            return true;
        }

        /// <summary>
        /// Null capabilities or missing game modes give revision 0.
        /// </summary>
        private static long RevisionDesModes(UI2BackendCapabilities capacites)
            => capacites?.game_modes != null ? capacites.game_modes.revision : 0L;

        /// <summary>
        /// The in-flight flag and scope are cleared before the relaunch calls, so those calls start
        /// a new flight instead of queuing behind the one that is ending.
        /// </summary>
        private void TerminerLeVolDeRelecture()
        {
            relectureDeRetraitEnCours = false;
            // Les demandes arrivées pendant le vol et non couvertes partent maintenant.
            OuvrirLeVol(false, false);
            // When the component is disabled, the pending flags stay set and nothing relaunches
            // until another request arrives.
            if (compteARelire && isActiveAndEnabled)
            {
                // An account re-read takes priority and absorbs a pending capabilities request:
                // account and capabilities both pending lead to one RelireApresUnRetrait with
                // capabilities.
                bool ceSoir = compteARelireAvecCapacites || capacitesARelire;
                compteARelire = false;
                compteARelireAvecCapacites = false;
                capacitesARelire = false;
                RelireApresUnRetrait(ceSoir, "demande-pendant-le-vol");
            }
            else if (capacitesARelire && isActiveAndEnabled)
            {
                capacitesARelire = false;
                RelireLesCapacites("demande-pendant-le-vol");
            }
        }

        private IEnumerator RelireApresUnRetraitRoutine(bool avecCapacites, string raison)
        {
            try
            {
                // The snapshot is captured once. All reads write into it, and it is applied only
                // if it is still the one being served at the end.
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                if (snapshot == null || !SessionVivante)
                {
                    yield break;
                }
                if (avecCapacites)
                {
                    HttpResult capacites = null;
                    // Avant la lecture du compte, qui commence un nouveau périmètre.
                    capacitesDemandeesDansLeVol = true;
                    yield return Get("/capabilities", r => capacites = r);
                    // The result of PoserLaRelecture is not used here; the snapshot is applied
                    // once, after the account reads below.
                    PoserLaRelecture(snapshot, capacites);
                    DemanderLeMenageDesDerives("relecture");
                }
                // Set just before the account read, so account requests from this point on are
                // queued rather than covered.
                compteDemandeDansLeVol = true;
                // The reads run in sequence: account, wallet, cosmetics and inventory, then shop.
                yield return LireCompte(snapshot);
                yield return LireWallet(snapshot);
                yield return LireCosmetiquesEtInventaire(snapshot);
                yield return LireBoutique(snapshot);

                if (UI2Stubs.BackendSnapshot == snapshot)
                {
                    UI2Stubs.AppliquerInstantaneBackend(snapshot);
                }
                Debug.Log("[BBBUI2] UI2_CONTENU_RETIRE relecture=terminee raison=" + (raison ?? "(aucune)")
                    + " creature=" + (snapshot.SelectedCreature ?? string.Empty)
                    + " cosmetiques=" + (snapshot.Cosmetics == null ? 0 : snapshot.Cosmetics.Count));
            }
            finally
            {
                TerminerLeVolDeRelecture();
            }
        }

        /// <summary>
        /// Relit ce qu'un achat vient de modifier : portefeuille, cosmétiques et
        /// inventaire, boutique — puis applique l'instantané.
        /// </summary>
        private IEnumerator RafraichirApresAchat()
        {
            // There is no session check and no served-snapshot comparison here; with a snapshot
            // present, the three reads run and the result is applied.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null)
            {
                yield break;
            }
            yield return LireWallet(snapshot);
            yield return LireCosmetiquesEtInventaire(snapshot);
            yield return LireBoutique(snapshot);
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        /// <summary>
        /// Relecture du SEUL portefeuille, pour un refus qui présume du solde.
        /// </summary>
        private IEnumerator RelireLePortefeuille()
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null)
            {
                yield break;
            }
            // Only the wallet is re-read, and the snapshot is applied even if that read failed.
            yield return LireWallet(snapshot);
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        // ============================== /me/mailbox ==============================

        /// <summary>
        /// Réclamer une récompense du courrier, sous la MÊME file exclusive que
        /// l'achat. Hors ligne : aucune réclamation, aucun solde inventé.
        /// </summary>
        public void ReclamerUnCourrier(string itemId, Action<UI2Social.VerdictDeReclamation> fini)
        {
            // Claims are wrapped in EnFile like purchases, so they go through the same exclusive
            // queue.
            StartCoroutine(EnFile(ReclamationRoutine(itemId, fini)));
        }

        private IEnumerator ReclamationRoutine(string itemId, Action<UI2Social.VerdictDeReclamation> fini)
        {
            // The item identifier is trimmed and null becomes empty; a blank identifier is refused
            // as non-retryable before the token check.
            string item = (itemId ?? string.Empty).Trim();
            if (item.Length == 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_COURRIER_RECLAMATION raison=item-sans-identifiant consequence=aucune-reclamation");
                RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Refus("mailbox_claim_refus_inconnu", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Refus("mailbox_claim_offline", retentable: true));
                yield break;
            }

            // Action POST, corps vide, sans Idempotency-Key.
            string route = "/me/mailbox/" + item + SuffixeReclamationCourrier;
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", route, null, null, r => reponse = r);
            // As with purchases, a transport failure leaves the server outcome unknown, so the
            // offline refusal is retryable.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_COURRIER_RECLAMATION item=" + item
                    + " raison=transport consequence=aucun-verdict (rejeu SUR)");
                RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Refus("mailbox_claim_offline", retentable: true));
                yield break;
            }

            if (!reponse.Success)
            {
                // A 401 is retryable and distinguishes a failed refresh (offline) from a lost
                // session, as purchases do.
                if (reponse.Status == 401)
                {
                    Debug.LogWarning("[BBBUI2] UI2_COURRIER_RECLAMATION item=" + item
                        + " raison=" + RaisonDuJournalDuRefusDeJeton + " consequence=aucun-credit");
                    RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Refus(
                        RefusDeJetonEnPanne ? "mailbox_claim_offline" : "mailbox_claim_session",
                        retentable: true));
                    yield break;
                }

                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out string courrierCode, out string code);
                string raison = UI2Social.RaisonDuRefusDeReclamation(reponse.Status, courrierCode, code);
                Debug.Log("[BBBUI2] UI2_COURRIER_RECLAMATION item=" + item
                    + " statut=" + reponse.Status + " raison=" + raison);
                // If the item no longer exists, the mailbox and wallet are re-read so the vanished
                // entry disappears from the display before the refusal is returned.
                if (string.Equals(raison, "mailbox_item_not_found", StringComparison.Ordinal))
                    yield return RelireLaBoite();
                RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Refus(raison, false));
                yield break;
            }

            // HONNÊTETÉ PAR CONSTRUCTION : un corps illisible, annonçant un autre
            // `item_id`, ou muet sur le moment du crédit rend un refus, jamais un faux crédit.
            string defaut = null;
            UI2BackendClient.ReclamationCourrierReponse rendue;
            if (!TryParseCorps(reponse.Body, out rendue))
                defaut = "corps-illisible";
            else if (!string.Equals((rendue.item_id ?? string.Empty).Trim(), item, StringComparison.Ordinal))
                defaut = "item-decale servi=" + (string.IsNullOrEmpty(rendue.item_id) ? "(vide)" : rendue.item_id.Trim());
            else if (!UI2BackendContractParser.HorodatageValide(rendue.claimed_at))
                defaut = "claimed_at-illisible valeur=" + (string.IsNullOrEmpty(rendue.claimed_at) ? "(vide)" : rendue.claimed_at);
            if (defaut != null)
            {
                Debug.LogWarning("[BBBUI2] UI2_COURRIER_RECLAMATION item=" + item
                    + " statut=" + reponse.Status + " raison=" + defaut
                    + " consequence=refus-honnete");
                RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Refus("mailbox_claim_refus_inconnu", false));
                yield break;
            }

            // Relecture de la boîte ET du portefeuille avant de rendre le verdict.
            yield return RelireLaBoite();
            Debug.Log("[BBBUI2] UI2_COURRIER_RECLAMATION item=" + item
                + " credited=" + (rendue.credited ? 1 : 0)
                + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0)
                + " resultat=RECLAME");
            // The success verdict carries whether the server credited the item and whether it
            // answered an idempotent replay.
            RendreLaReclamation(fini, UI2Social.VerdictDeReclamation.Succes(rendue.credited, rendue.idempotent_replay));
        }

        /// <summary>
        /// Relit le portefeuille puis la boîte, en dégradant l'état de la boîte si
        /// la lecture échoue.
        /// </summary>
        private IEnumerator RelireLaBoite()
        {
            // Re-reads the wallet as well, and marks the mailbox as not loaded if the page read
            // fails.
            yield return RelireLeCourrierSelon(true, true, null);
        }

        private IEnumerator RelireLeCourrierSelon(
            bool avecPortefeuille,
            bool degraderSurEchec,
            Action<bool, int> resultat)
        {
            // Without a snapshot, the result callback is told failure with a retry delay of 0.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null)
            {
                resultat?.Invoke(false, 0);
                yield break;
            }

            if (avecPortefeuille)
                yield return LireWallet(snapshot);
            HttpResult page = null;
            yield return Get(RouteCourrier, r => page = r);
            // Une relecture échouée ne vide PAS la boîte déjà affichée, sauf si
            // l'appelant demande de la dégrader.
            string defaut = "invalid-payload";
            bool pageLue = ResultatValide(page)
                && UI2BackendContractParser.ParseMailbox(page.Body, snapshot, out defaut);
            if (pageLue)
                Domaine("mailbox", true, "items=" + snapshot.Mailbox.Count
                    + " page=" + snapshot.MailboxPage + " has_next=" + (snapshot.MailboxHasNext ? 1 : 0));
            else if (degraderSurEchec)
            {
                // Degraded mode marks the mailbox as not loaded but still goes on to the summary
                // read and applies the snapshot.
                snapshot.MailboxLoaded = false;
                Domaine("mailbox", false, FailureOf(page, string.IsNullOrEmpty(defaut) ? "invalid-payload" : defaut));
            }
            else
            {
                // Keep mode logs the failure, reports false with the server's RetryAfter, and
                // returns without reading the summary or applying anything.
                UI2CourrierEnDirect.Journaliser("relecture=echec cause="
                    + FailureOf(page, string.IsNullOrEmpty(defaut) ? "invalid-payload" : defaut)
                    + " consequence=boite-affichee-gardee");
                resultat?.Invoke(false, page != null ? page.RetryAfter : 0);
                yield break;
            }

            yield return LireLeResumeDuCourrier(snapshot);
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
            // Reports pageLue, which is false after a degraded failure, together with RetryAfter,
            // or 0 if there is no response.
            resultat?.Invoke(pageLue, page != null ? page.RetryAfter : 0);
        }

        public void ChargerLaSuiteDuCourrier(Action<bool> fini)
            => StartCoroutine(EnFile(SuiteDuCourrierRoutine(fini)));

        /// <summary>
        /// Charge la page suivante de la boîte, sous la même file exclusive que la
        /// réclamation et la relecture.
        /// </summary>
        private IEnumerator SuiteDuCourrierRoutine(Action<bool> fini)
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // The next page is fetched only when the mailbox is loaded, reports a next page, and a
            // token exists; otherwise the callback gets false with no request.
            if (snapshot == null || !snapshot.MailboxLoaded || !snapshot.MailboxHasNext
                || string.IsNullOrEmpty(accessToken))
            {
                RendreLaSuite(fini, false);
                yield break;
            }

            // A current page of 0 or less counts as 1, so the request asks for page 2; a current
            // page of 3 asks for page 4.
            int page = (snapshot.MailboxPage > 0 ? snapshot.MailboxPage : 1) + 1;
            HttpResult reponse = null;
            // The page number is formatted with the invariant culture, so the query never picks up
            // locale-specific digits or separators.
            yield return Get(RouteCourrier + "?page=" + page.ToString(
                System.Globalization.CultureInfo.InvariantCulture), r => reponse = r);
            string defaut = "invalid-payload";
            // On success the snapshot is applied and true is returned. On failure nothing is
            // applied and the caller gets false.
            if (ResultatValide(reponse)
                && UI2BackendContractParser.ParseMailboxPage(reponse.Body, snapshot, page, out defaut))
            {
                Domaine("mailbox", true, "items=" + snapshot.Mailbox.Count
                     + " page=" + snapshot.MailboxPage + " has_next=" + (snapshot.MailboxHasNext ? 1 : 0));
                UI2Stubs.AppliquerInstantaneBackend(snapshot);
                Debug.Log("[BBBUI2] UI2_COURRIER_PAGE_SUIVANTE page=" + page
                    + " items=" + snapshot.Mailbox.Count + " has_next=" + (snapshot.MailboxHasNext ? 1 : 0));
                RendreLaSuite(fini, true);
                yield break;
            }
            Debug.LogWarning("[BBBUI2] UI2_COURRIER_PAGE_SUIVANTE page=" + page
                + " raison=" + FailureOf(reponse, string.IsNullOrEmpty(defaut) ? "invalid-payload" : defaut)
                + " consequence=page-1-intacte");
            RendreLaSuite(fini, false);
        }

        /// <summary>
        /// A null callback is skipped, so callers may pass none.
        /// </summary>
        private static void RendreLaSuite(Action<bool> fini, bool ok)
        {
            if (fini != null) fini(ok);
        }

        /// <summary>
        /// Lance le battement du courrier dans la file exclusive.
        /// </summary>
        public void BattreLeCourrier(Action<UI2VerdictSocial> fini)
            => StartCoroutine(EnFile(BattementDuCourrierRoutine(fini)));
    }
}
