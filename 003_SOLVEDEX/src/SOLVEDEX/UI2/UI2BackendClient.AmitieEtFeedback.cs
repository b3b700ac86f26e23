/*
 * Runs the backend calls behind the friends list, feedback submission and telemetry batches, and
 * keeps the token refresh flight and the first-use probe moving each frame. Public entry points
 * start coroutines, most of them wrapped in EnFile. Each routine checks capability and token,
 * sends through Get or SendAvecRotation, and turns the HTTP result into a verdict handed to the
 * caller through Rendre or RendreLeFeedback. Both senders retry at most once after a 401 that led
 * to a token rotation. The refresh flight, the probe and the refresh gate are shared fields
 * advanced by Update, or pumped directly when Update is not running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        // Lit les demandes d'amitie page par page, jusqu'au plafond de la pagination.
        IEnumerator DemandesRoutine(bool sortantes, Action<UI2VerdictSocial> fini)
        {
            // Captured before the first request and compared after every page, so a session change
            // mid-read ends in account_required and never posts requests fetched for another
            // session.
            int generation = UI2Stubs.GenerationDeSession;
            if (!UI2Capabilities.IsAvailable("social_friends"))
            {
                Rendre(fini, UI2VerdictSocial.Refus(UI2Capabilities.ResolveReasonCode("social_friends"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            string routeDesDemandes = sortantes ? "/me/friends/requests/outgoing" : "/me/friends/requests/incoming";
            int plafondDesDemandes = UI2AmisPagination.PlafondDesDemandes(sortantes);
            var demandes = new List<UI2Amis.Demande>();
            string curseur = string.Empty;
            int pages = 0;
            // Declared outside the loop because both the loop condition and the cap check after it
            // read the size of the last page.
            int tailleDeLaPage;
            do
            {
                HttpResult reponse = null;
                // Get already retries once after a 401 that rotated the token, so a 401 seen below
                // means the rotation failed or was not possible.
                yield return Get(UI2AmisPagination.RouteDePageDe(routeDesDemandes, curseur), value => reponse = value);
                if (generation != UI2Stubs.GenerationDeSession)
                {
                    Rendre(fini, UI2VerdictSocial.Refus("account_required", false));
                    yield break;
                }
                if (reponse == null || reponse.ErreurDeTransport)
                {
                    Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                    yield break;
                }
                if (!reponse.Success)
                {
                    // A 503 carrying social_friends_disabled closes the capability for the client
                    // before the refusal verdict is built.
                    FermerSurInterrupteur(reponse, "social_friends", "social_friends_disabled");
                    Rendre(fini, VerdictDeRefusDAmitie(reponse));
                    yield break;
                }
                List<UI2Amis.Demande> page;
                string suivant;
                string erreur;
                if (!UI2BackendContractParser.ParseDemandes(reponse.Body, sortantes, out page, out suivant, out erreur))
                {
                    Rendre(fini, UI2VerdictSocial.Refus(erreur, true));
                    yield break;
                }
                demandes.AddRange(page);
                tailleDeLaPage = page.Count;
                // The server's next cursor drives the next request; DoitContinuer decides from the
                // cursor, the page count, the cap and the last page size whether to fetch again.
                curseur = suivant;
                pages++;
            } while (UI2AmisPagination.DoitContinuer(curseur, pages, plafondDesDemandes, tailleDeLaPage));

            // A cursor still present after a non-empty page means the loop stopped with more data
            // on offer, so it is logged as the cap being reached; a plain multi-page read only
            // gets an info line.
            if (!string.IsNullOrEmpty(curseur) && tailleDeLaPage > 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_AMIS_SERVEUR geste=lire-demandes cause=demandes-borne-atteinte sortantes="
                    + sortantes + " pages=" + pages + " demandes=" + demandes.Count + " plafond=" + plafondDesDemandes);
            }
            else if (pages > 1)
            {
                Debug.Log("[BBBUI2] UI2_AMIS_SERVEUR geste=lire-demandes sortantes=" + sortantes
                    + " pages=" + pages + " demandes=" + demandes.Count);
            }
            // Reached only when every page succeeded, so any failed page returns early and
            // PoserLesDemandes is never called with a partial list.
            UI2Amis.PoserLesDemandes(demandes, sortantes);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void DemanderUnAmiParHandle(string handle, Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(DemandeRoutine(handle, true, fini)));
        }

        public void DemanderUnAmiParId(string solvedexId, Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(DemandeRoutine(solvedexId, false, fini)));
        }

        IEnumerator DemandeRoutine(string cible, bool parHandle, Action<UI2VerdictSocial> fini)
        {
            // A null target becomes an empty string and whitespace is trimmed before the form
            // check, so " bob " is validated and sent as "bob".
            string valeur = (cible ?? string.Empty).Trim();
            bool formeValide = parHandle ? UI2Handle.FormeValide(valeur) : UI2Blocage.FormeValide(valeur);
            if (!UI2Amis.PeutAgir || !formeValide)
            {
                // The reason depends on which check failed: a malformed target reports
                // account_not_found, while a well-formed target that PeutAgir forbids reports
                // UI2Amis.RaisonDuGeste.
                Rendre(fini, UI2VerdictSocial.Refus(formeValide ? UI2Amis.RaisonDuGeste : "account_not_found", false));
                yield break;
            }
            string clef;
            // The idempotency key comes from the kind ("handle" or "id") and the trimmed value; if
            // none can be made, the request is refused before any network call.
            if (!UI2Amis.TryClefDIdempotence(parHandle ? "handle" : "id", valeur, out clef, out _))
            {
                Rendre(fini, UI2VerdictSocial.Refus("invalid_idempotency_key", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            string route = parHandle ? UI2Amis.RouteDeDemandeParHandle(valeur) : UI2Amis.RouteDeDemandeParId(valeur);
            HttpResult reponse = null;
            // PUT with an empty JSON object and the key; a replay after token rotation reuses the
            // same key.
            yield return SendAvecRotation("PUT", route, "{}", clef, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // Only statuses that RefusHttpDefinitif treats as final close the key here; other
            // failures leave it open.
            if (!reponse.Success && UI2Amis.RefusHttpDefinitif(reponse.Status))
            {
                UI2Amis.CloreLaClef(clef);
            }
            if (!reponse.Success)
            {
                FermerSurInterrupteur(reponse, "social_friends", "social_friends_disabled");
                Rendre(fini, VerdictDeRefusDAmitie(reponse));
                yield break;
            }
            string statut;
            string erreur;
            // A 2xx body that does not fit the contract becomes a non-retryable refusal carrying
            // the parser's error code.
            if (!UI2BackendContractParser.ParseVerdictDeDemande(reponse.Body, out _, out statut, out erreur))
            {
                Rendre(fini, UI2VerdictSocial.Refus(erreur, false));
                yield break;
            }
            Debug.Log("[BBBUI2] UI2_AMIS_SERVEUR geste=demande par=" + (parHandle ? "handle" : "id") + " statut=" + statut);
            // The key is closed on success too, after the returned status has been logged.
            UI2Amis.CloreLaClef(clef);
            Rendre(fini, UI2VerdictSocial.SuccesAvecStatut(statut));
        }

        public void AccepterUneDemandeDAmitie(string requestId, Action<UI2VerdictSocial> fini)
        {
            // Accepting is the one gesture gated by UI2Amis.PeutAgir, and its callback is wrapped
            // so a friend_accepted witness goes through the telemetry hooks.
            StartCoroutine(EnFile(GesteDeDemandeRoutine("POST", UI2Amis.RouteDAcceptation(requestId), requestId, false, true,
                UI2TelemetrieAccroches.TemoinSocial("friend_accepted", fini))));
        }

        public void RefuserUneDemandeDAmitie(string requestId, Action<UI2VerdictSocial> fini)
        {
            // Refusing acts on an incoming request, so the direction flag is false, and it only
            // needs the social_friends capability.
            StartCoroutine(EnFile(GesteDeDemandeRoutine("POST", UI2Amis.RouteDeRefus(requestId), requestId, false, false, fini)));
        }

        public void AnnulerUneDemandeDAmitie(string requestId, Action<UI2VerdictSocial> fini)
        {
            // Cancelling acts on an outgoing request (direction flag true) and is sent as DELETE.
            StartCoroutine(EnFile(GesteDeDemandeRoutine("DELETE", UI2Amis.RouteDAnnulation(requestId), requestId, true, false, fini)));
        }

        IEnumerator GesteDeDemandeRoutine(string methode, string route, string requestId, bool sortante, bool exigeLeDroit,
            Action<UI2VerdictSocial> fini)
        {
            // exigeLeDroit picks the permission check; either failure, or an empty requestId, is
            // refused with UI2Amis.RaisonDuGeste.
            bool permis = exigeLeDroit ? UI2Amis.PeutAgir : UI2Capabilities.IsAvailable("social_friends");
            if (!permis || string.IsNullOrEmpty(requestId))
            {
                Rendre(fini, UI2VerdictSocial.Refus(UI2Amis.RaisonDuGeste, false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            // POST carries an empty JSON object and DELETE carries no body; these gestures send no
            // idempotency key.
            yield return SendAvecRotation(methode, route, methode == "POST" ? "{}" : null, null, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                FermerSurInterrupteur(reponse, "social_friends", "social_friends_disabled");
                Rendre(fini, VerdictDeRefusDAmitie(reponse));
                yield break;
            }
            // The handled request is recorded with its direction only after a 2xx answer.
            UI2Amis.NoterLaDemandeTraitee(requestId, sortante);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void RetirerUnAmi(string solvedexId, Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(RetraitDAmiRoutine(solvedexId, fini)));
        }

        IEnumerator RetraitDAmiRoutine(string solvedexId, Action<UI2VerdictSocial> fini)
        {
            string cible = (solvedexId ?? string.Empty).Trim();
            // An empty or whitespace-only id is refused with the capability's reason code, the
            // same code used when the capability itself is closed.
            if (!UI2Capabilities.IsAvailable("social_friends") || cible.Length == 0)
            {
                Rendre(fini, UI2VerdictSocial.Refus(UI2Capabilities.ResolveReasonCode("social_friends"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("DELETE", UI2Amis.RouteDeRetrait(cible), null, null, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                FermerSurInterrupteur(reponse, "social_friends", "social_friends_disabled");
                Rendre(fini, VerdictDeRefusDAmitie(reponse));
                yield break;
            }
            // The local friend list is only updated after the server confirms the removal.
            UI2Amis.NoterLeRetrait(cible);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void LireLeDroitDAmitie(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(DroitDAmitieRoutine(fini)));
        }

        IEnumerator DroitDAmitieRoutine(Action<UI2VerdictSocial> fini)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            // Goes through Get, so a 401 may trigger one refresh and replay.
            yield return Get("/me/capabilities", value => reponse = value);
            // Unlike the other routines, any non-2xx answer, HTTP errors included, is reported as
            // a retryable backend_unreachable and never passes through FermerSurInterrupteur.
            if (reponse == null || !reponse.Success)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            UI2Amis.DroitDAgir droit;
            if (!UI2BackendContractParser.ParseDroitDAmitie(reponse.Body, out droit))
            {
                // A 2xx body without a readable friendship right is refused as non-retryable, and
                // the stored right is left as it was.
                Rendre(fini, UI2VerdictSocial.Refus("droit-amitie-absent", false));
                yield break;
            }
            UI2Amis.PoserLeDroit(droit);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        // Un 503 portant le code attendu ferme la capacite cote client.
        static void FermerSurInterrupteur(HttpResult reponse, string capacite, string codeAttendu)
        {
            // Acts only on a 503 whose service error code matches codeAttendu exactly (ordinal).
            // For example, 503 with social_friends_disabled marks social_friends unavailable with
            // that code as its reason, while 503 with any other code changes nothing.
            if (reponse == null || reponse.Status != 503)
            {
                return;
            }
            string code = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (!string.Equals(code, codeAttendu, StringComparison.Ordinal))
            {
                return;
            }
            Debug.Log("[BBBUI2] UI2_AMIS_SERVEUR capacite=" + capacite + " etat=fermee-par-interrupteur code=" + code);
            var disponibles = new Dictionary<string, bool>();
            disponibles.Add(capacite, false);
            var raisons = new Dictionary<string, string>();
            raisons.Add(capacite, code);
            // The update carries just this one capability, both in its availability and in its
            // reason.
            UI2Capabilities.MettreAJour(disponibles, raisons);
        }

        /// <summary>
        /// Maps a chat refusal: a 429 keeps the server's Retry-After delay, and any other status is
        /// retryable only from 500 upward, so a 404 is final and a 502 is retryable.
        /// </summary>
        static UI2VerdictSocial VerdictDeRefusDeChat(HttpResult reponse)
        {
            string code = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (reponse.Status == 429)
            {
                return UI2VerdictSocial.RefusAvecDelai(UI2ChatSalon.RaisonDuRefus(code), reponse.RetryAfter);
            }
            return UI2VerdictSocial.Refus(UI2ChatSalon.RaisonDuRefus(code), reponse.Status >= 500);
        }

        /// <summary>
        /// The friend-side twin of the chat mapping, with reasons resolved through
        /// UI2Amis.RaisonDuRefus from the service error code in the body.
        /// </summary>
        static UI2VerdictSocial VerdictDeRefusDAmitie(HttpResult reponse)
        {
            string code = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (reponse.Status == 429)
            {
                return UI2VerdictSocial.RefusAvecDelai(UI2Amis.RaisonDuRefus(code), reponse.RetryAfter);
            }
            return UI2VerdictSocial.Refus(UI2Amis.RaisonDuRefus(code), reponse.Status >= 500);
        }

        /// <summary>
        /// Envoie la requete ; sur 401, rafraichit le jeton refuse sous la porte partagee
        /// et, si la rotation a eu lieu et que `rejeuPermis` l'accepte, renvoie une seule
        /// fois avec le meme onglet d'idempotence. Sinon la premiere reponse est remise.
        /// </summary>
        IEnumerator SendAvecRotation(string methode, string route, string corps, string idempotence,
            Action<HttpResult> completed, Func<bool> rejeuPermis = null)
        {

            HttpResult premier = null;
            // La sonde juge le jeton effectivement envoye, jamais un jeton neuf.
            var accesEnvoye = accessToken;
            yield return Send(methode, route, corps, accesEnvoye, idempotence,
                value => premier = value);
            // Rotation is tried only on a 401, and only when a refresh token exists; any other
            // status, or a null result, goes straight to the caller.
            if (premier != null && premier.Status == 401 && !string.IsNullOrEmpty(refreshToken))
            {
                bool rotation = false;
                // The token that was actually refused is passed on, so the refresh under the
                // shared gate is judged against that token rather than the current one.
                yield return RafraichirApresUnRefus(accesEnvoye, route,
                    value => rotation = value);
                // Both conditions must hold: a rotation happened and the optional predicate,
                // checked after the refresh, still allows the replay.
                if (rotation && (rejeuPermis == null || rejeuPermis()))
                {
                    // The replay uses the rotated accessToken with the same body and idempotency
                    // key, and its result goes straight to completed; there is never a second
                    // rotation.
                    yield return Send(methode, route, corps, accessToken, idempotence, completed);
                    yield break;
                }
            }
            // Reached when there was no 401, no refresh token, no rotation or the replay was
            // vetoed; the first response is delivered, null included.
            completed(premier);
        }

        public void DeposerUnFeedback(string categorie, string message, string version, string plateforme,
            string clefDIdempotence, Action<UI2Feedback.Verdict> fini)
        {
            StartCoroutine(EnFile(FeedbackRoutine(categorie, message, version, plateforme, clefDIdempotence, fini)));
        }

        IEnumerator FeedbackRoutine(string categorie, string message, string version, string plateforme,
            string clefDIdempotence, Action<UI2Feedback.Verdict> fini)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                // Without a token the refusal is retryable and carries no delay.
                RendreLeFeedback(fini, UI2Feedback.Verdict.Refus("feedback_injoignable", true, 0));
                yield break;
            }
            var requete = new FeedbackRequete
            {
                category = categorie,
                message = message,
                context = new FeedbackContexte { client_version = version, platform = plateforme }
            };
            HttpResult reponse = null;
            // The category, message and nested context are serialized with JsonUtility, and the
            // caller's key goes along, kept the same if a replay happens.
            yield return SendAvecRotation("POST", "/me/feedback", JsonUtility.ToJson(requete), clefDIdempotence,
                value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                RendreLeFeedback(fini, UI2Feedback.Verdict.Refus("feedback_injoignable", true, 0));
                yield break;
            }
            if (!reponse.Success)
            {
                // Final refusals close the caller's key; other failures leave it open.
                if (UI2Amis.RefusHttpDefinitif(reponse.Status))
                {
                    UI2Amis.CloreLaClef(clefDIdempotence);
                }
                // Reads the failure reason, falling back to feedback_injoignable when the response
                // yields none.
                string raison = FailureOf(reponse, "feedback_injoignable");
                // Only a 403 whose reason is exactly feedback_disabled closes the feedback_submit
                // capability; other 403s are just refused.
                if (reponse.Status == 403 && string.Equals(raison, "feedback_disabled", StringComparison.Ordinal))
                {
                    Debug.Log("[BBBUI2] UI2_FEEDBACK capacite=feedback_submit etat=fermee-par-interrupteur code=" + raison);
                    var disponibles = new Dictionary<string, bool>();
                    disponibles.Add("feedback_submit", false);
                    var raisons = new Dictionary<string, string>();
                    raisons.Add("feedback_submit", raison);
                    UI2Capabilities.MettreAJour(disponibles, raisons);
                }
                bool limite = reponse.Status == 429;
                Debug.Log("[BBBUI2] UI2_FEEDBACK resultat=refus statut=" + reponse.Status + " raison=" + raison
                    + (limite ? " retryAfter=" + reponse.RetryAfter : string.Empty));
                // Retryable on 429, any 5xx or 408, and the delay is set only for 429. Example: a
                // 408 gives a retryable refusal with delay 0; a 400 gives a final one.
                RendreLeFeedback(fini, UI2Feedback.Verdict.Refus(raison,
                    limite || reponse.Status >= 500 || reponse.Status == 408, limite ? reponse.RetryAfter : 0));
                yield break;
            }
            FeedbackReponse depose;
            // A 2xx must parse and carry a non-blank feedback_id; otherwise it is treated as out
            // of contract and reported as retryable.
            if (!TryParseCorps<FeedbackReponse>(reponse.Body, out depose) || depose == null
                || string.IsNullOrWhiteSpace(depose.feedback_id))
            {
                Debug.LogWarning("[BBBUI2] UI2_FEEDBACK resultat=refus statut=" + reponse.Status + " raison=reponse-hors-contrat");
                RendreLeFeedback(fini, UI2Feedback.Verdict.Refus("reponse-hors-contrat", true, 0));
                yield break;
            }
            // The key is closed once the server confirms the deposit.
            UI2Amis.CloreLaClef(clefDIdempotence);
            // The server's idempotent_replay flag is passed on, so the caller can tell a replayed
            // deposit from a new one.
            bool rejeu = depose.idempotent_replay;
            Debug.Log("[BBBUI2] UI2_FEEDBACK resultat=depose statut=" + reponse.Status + " id=" + depose.feedback_id
                + " rejeu=" + (rejeu ? 1 : 0));
            RendreLeFeedback(fini, UI2Feedback.Verdict.Succes(rejeu));
        }

        static void RendreLeFeedback(Action<UI2Feedback.Verdict> fini, UI2Feedback.Verdict verdict)
        {
            fini?.Invoke(verdict);
        }

        static void Rendre(Action<UI2VerdictSocial> fini, UI2VerdictSocial verdict)
        {
            fini?.Invoke(verdict);
        }

        /// <summary>
        /// True whenever an access token is held; nothing here checks whether it is still valid.
        /// </summary>
        public bool ASessionJoueur
        {
            get { return !string.IsNullOrEmpty(accessToken); }
        }

        public void EnvoyerUnLotDeTelemetrie(string corps, Action<UI2VerdictDeLotTelemetrie> fini)
        {
            // Started directly with StartCoroutine, without the EnFile wrapper the other gestures
            // use.
            StartCoroutine(TelemetrieRoutine(corps, fini));
        }

        IEnumerator TelemetrieRoutine(string corps, Action<UI2VerdictDeLotTelemetrie> fini)
        {
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", "/me/telemetry/events", corps, null, value => reponse = value);
            // The raw status, body and Retry-After are forwarded as they came; the caller decides
            // what counts as success.
            var verdict = default(UI2VerdictDeLotTelemetrie);
            if (reponse == null)
            {
                // A null result is reported as status 0 with a transport error.
                verdict.statut = 0;
                verdict.erreurDeTransport = true;
            }
            else
            {
                verdict.statut = reponse.Status;
                verdict.corps = reponse.Body ?? string.Empty;
                verdict.erreurDeTransport = reponse.ErreurDeTransport;
                verdict.retryAfter = reponse.RetryAfter;
            }
            fini?.Invoke(verdict);
        }

        // Envoi bloquant, borne par `secondes` (fermeture de l'application).
        public UI2VerdictDeLotTelemetrie EnvoyerUnLotDeTelemetrieSynchrone(string corps, float secondes)
        {
            var verdict = default(UI2VerdictDeLotTelemetrie);
            var banc = ReseauDeBanc;
            // The bench hook is used only when UI2Dev is enabled; if it returns null, the real
            // network path below runs.
            if (banc != null && UI2Dev.IsEnabled)
            {
                string[] reponseDeBanc = banc("POST", "/me/telemetry/events", corps, accessToken, null);
                if (reponseDeBanc != null)
                {
                    HttpResult lue = LireLaReponseDeBanc(reponseDeBanc);
                    verdict.statut = lue.Status;
                    verdict.corps = lue.Body ?? string.Empty;
                    verdict.erreurDeTransport = lue.ErreurDeTransport;
                    verdict.retryAfter = lue.RetryAfter;
                    return verdict;
                }
            }
            try
            {
                using (var requete = new UnityWebRequest(baseUrl + "/me/telemetry/events", "POST"))
                {
                    // Redirects are not followed, so a 3xx answer comes back as is.
                    requete.redirectLimit = 0;
                    requete.downloadHandler = new DownloadHandlerBuffer();
                    // Unity's timeout takes whole seconds and at least 1: 0.3 s gives 1 and 2.5 s
                    // gives 3, while the wait loop below still uses the exact float value.
                    requete.timeout = Mathf.Max(1, Mathf.CeilToInt(secondes));
                    requete.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(corps ?? "{}"));
                    requete.SetRequestHeader("Content-Type", "application/json");
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        requete.SetRequestHeader("Authorization", "Bearer " + accessToken);
                    }
                    if (!string.IsNullOrEmpty(deviceId))
                    {
                        requete.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
                    }
                    SolvedexCibleDuClient.Poser(requete);
                    UnityWebRequestAsyncOperation operation = requete.SendWebRequest();
                    // The loop blocks the calling thread in 10 ms sleeps until the request is done
                    // or the deadline passes, whichever comes first.
                    float limite = Time.realtimeSinceStartup + secondes;
                    while (!operation.isDone && Time.realtimeSinceStartup < limite)
                    {
                        Thread.Sleep(10);
                    }
                    if (!operation.isDone)
                    {
                        // A request still running at the deadline is aborted and reported as a
                        // transport error with status 0.
                        requete.Abort();
                        verdict.statut = 0;
                        verdict.erreurDeTransport = true;
                        return verdict;
                    }
                    verdict.statut = requete.responseCode;
                    verdict.corps = requete.downloadHandler != null ? requete.downloadHandler.text : string.Empty;
                    // Only connection or data-processing failures, or a missing status code, count
                    // as transport errors; a 4xx or 5xx is a real answer.
                    verdict.erreurDeTransport = requete.result == UnityWebRequest.Result.ConnectionError
                        || requete.result == UnityWebRequest.Result.DataProcessingError
                        || !(verdict.statut > 0);
                    verdict.retryAfter = LireRetryAfter(requete);
                    return verdict;
                }
            }
            catch (Exception exception)
            {
                // Any exception becomes status 0 with a transport error, and only the exception's
                // type name is logged.
                Debug.LogWarning("[BBBUI2] UI2_TELEMETRIE fermeture=envoi-impossible cause=" + exception.GetType().Name);
                verdict.statut = 0;
                verdict.erreurDeTransport = true;
                return verdict;
            }
        }

        void LireLaSanction(string corps)
        {
            // Both flags are reset first, so an empty, sanction-free or unreadable body clears any
            // earlier sanction.
            CompteSanctionne = false;
            CodeDeSanction = string.Empty;
            if (string.IsNullOrEmpty(corps))
            {
                return;
            }
            try
            {
                var lue = JsonUtility.FromJson<MeSanctionWire>(corps);
                if (lue == null || lue.sanction == null || string.IsNullOrWhiteSpace(lue.sanction.type))
                {
                    return;
                }
                CompteSanctionne = true;
                // A trimmed type of exactly "ban" maps to account_banned; any other non-blank type
                // maps to account_suspended.
                CodeDeSanction = lue.sanction.type.Trim() == "ban" ? "account_banned" : "account_suspended";
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Accepts only a positive whole number of seconds. "30 " gives 30, while a date form, "0",
        /// a negative value or a missing header gives 0; exceptions also give 0.
        /// </summary>
        static int LireRetryAfter(UnityWebRequest request)
        {
            try
            {
                string entete = request.GetResponseHeader("Retry-After");
                int secondes;
                if (!string.IsNullOrEmpty(entete) && int.TryParse(entete.Trim(), out secondes) && secondes > 0)
                {
                    return secondes;
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }

        /// <summary>
        /// Same shape as SendAvecRotation, but for GET: no body, no idempotency key and no veto, so
        /// any rotation leads to one replay.
        /// </summary>
        IEnumerator Get(string path, Action<HttpResult> completed)
        {
            HttpResult first = null;
            var accesEnvoye = accessToken;
            yield return Send("GET", path, null, accesEnvoye, value => first = value);
            if (first != null && first.Status == 401 && !string.IsNullOrEmpty(refreshToken))
            {
                bool rotation = false;
                yield return RafraichirApresUnRefus(accesEnvoye, path, value => rotation = value);
                if (rotation)
                {
                    yield return Send("GET", path, null, accessToken, completed);
                    yield break;
                }
            }
            completed(first);
        }

        public bool JetonARafraichir
        {
            get { return porteDuRafraichissement.ARafraichir; }
        }

        /// <summary>
        /// Each frame advances the refresh flight before checking whether a relaunch is due, so a
        /// flight that ends this frame frees the gate first; the probe and the studio resume
        /// follow.
        /// </summary>
        void Update()
        {
            PomperLeVolDuRafraichissement();
            RelancerLeRefreshSiDu();
            PomperLaSondeDuPremierUsage();
            ReprendreLesCreaturesDeStudioSiDu();
        }

        void RelancerLeRefreshSiDu()
        {
            double maintenant = Time.realtimeSinceStartupAsDouble;
            if (!porteDuRafraichissement.RelanceDue(maintenant))
            {
                return;
            }
            // The due relaunch is cancelled before the guards are checked, so it is used up even
            // when the guards then block it.
            porteDuRafraichissement.AnnulerLaRelance();
            if (!SessionVivante || string.IsNullOrEmpty(refreshToken) || !isActiveAndEnabled
                || porteDuRafraichissement.EnVol || porteDuRafraichissement.EnRecul(maintenant))
            {
                return;
            }
            // A relaunch has no request waiting on it, so a successful refresh is followed by a
            // first-use probe.
            LancerLeVolDuRafraichissement("(relance-du-refresh)", true);
        }

        // Le vol porte sa pompe et son verdict ; il est pompe par Update.
        void LancerLeVolDuRafraichissement(string route, bool sansRequeteEnAttente = false)
        {
            // If the gate is already held by another refresh, nothing is started.
            if (!porteDuRafraichissement.Prendre())
            {
                return;
            }
            var vol = new VolDuRafraichissement();
            // The callback stores the verdict for the pump; the probe starts only on success, and
            // only when no request is waiting to replay.
            vol.Pompe = new LectureEnVol(RafraichirLeJeton(route, valeur =>
            {
                vol.Verdict = valeur;
                if (valeur && sansRequeteEnAttente)
                {
                    LancerLaSondeDuPremierUsage(route);
                }
            }));
            volDuRafraichissement = vol;
            // Update does not run outside play mode or on an inactive component, so the flight is
            // pumped once right away.
            if (!Application.isPlaying || !isActiveAndEnabled)
            {
                PomperLeVolDuRafraichissement();
            }
        }

        void PomperLeVolDuRafraichissement()
        {
            var vol = volDuRafraichissement;
            if (vol == null)
            {
                return;
            }
            // An exception frees the gate with a failed verdict, but only if this flight is still
            // the current one; a newer flight is left alone.
            try
            {
                vol.Pompe.Avancer();
            }
            catch (Exception exception)
            {
                if (volDuRafraichissement == vol)
                {
                    volDuRafraichissement = null;
                    porteDuRafraichissement.Rendre(false);
                }
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=refresh-interrompu cause=" + exception.GetType().Name
                    + " consequence=porte-rendue-session-inchangee");
                return;
            }
            // A finished flight returns the gate with its own verdict and clears the slot.
            if (vol.Pompe.Finie && volDuRafraichissement == vol)
            {
                volDuRafraichissement = null;
                porteDuRafraichissement.Rendre(vol.Verdict);
            }
        }

        void PomperEnAttendant(bool lanceur)
        {
            // In play mode it pumps only when the component is inactive, since Update is then
            // silent; outside play mode it pumps only for the launcher.
            if (Application.isPlaying ? !isActiveAndEnabled : lanceur)
            {
                PomperLeVolDuRafraichissement();
            }
        }

        void LancerLaSondeDuPremierUsage(string origine)
        {
            if (!SessionVivante || string.IsNullOrEmpty(accessToken))
            {
                return;
            }
            // Calls made while a probe is running collapse into one follow-up probe, run when the
            // current one ends.
            if (sondeDuPremierUsage != null)
            {
                sondeSuivanteDemandee = true;
                return;
            }
            sondeSuivanteDemandee = false;
            // The token is captured now so the probe can tell later whether it has since been
            // replaced.
            sondeDuPremierUsage = new LectureEnVol(SonderLePremierUsage(origine, accessToken));
        }

        void PomperLaSondeDuPremierUsage()
        {
            var sonde = sondeDuPremierUsage;
            if (sonde == null)
            {
                return;
            }
            try
            {
                sonde.Avancer();
            }
            catch (Exception exception)
            {
                if (sondeDuPremierUsage == sonde)
                {
                    sondeDuPremierUsage = null;
                }
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=sonde-du-premier-usage-interrompue cause="
                    + exception.GetType().Name + " consequence=aucun-refresh");
                return;
            }
            // Nothing more happens until the probe finishes and is still the current one.
            if (!sonde.Finie || sondeDuPremierUsage != sonde)
            {
                return;
            }
            sondeDuPremierUsage = null;
            // A follow-up asked for during the run starts now, with the token current at that
            // moment.
            if (sondeSuivanteDemandee)
            {
                LancerLaSondeDuPremierUsage("(sonde-suivante)");
            }
        }

        IEnumerator SonderLePremierUsage(string origine, string acces)
        {
            // If the session ended or the token changed since launch, the probe stops without
            // sending.
            if (!SessionVivante || !string.Equals(acces, accessToken, StringComparison.Ordinal))
            {
                yield break;
            }
            HttpResult reponse = null;
            yield return Send("GET", RouteDeLaSonde, null, acces, valeur => reponse = valeur);
            // A 2xx ends the probe silently; only failures are logged, with status 0 when there
            // was no response at all.
            if (reponse != null && reponse.Success)
            {
                yield break;
            }
            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=sonde-du-premier-usage-sans-succes origine=" + origine
                + " statut=" + (reponse == null ? 0L : reponse.Status)
                + " cause=" + FailureOf(reponse, "sonde-sans-reponse")
                + " consequence=aucun-refresh-le-prochain-geste-datera-le-premier-usage");
        }

        // Au plus une ligne toutes les dix secondes.
        void JournaliserUneAttenteAbandonnee(string qui)
        {
            // Throttled on real time: lines at 3.0 s and 13.5 s are both written, while one at 8.0
            // s is dropped.
            double maintenant = Time.realtimeSinceStartupAsDouble;
            if (maintenant - dernierJournalDAttenteAbandonnee < 10d)
            {
                return;
            }
            dernierJournalDAttenteAbandonnee = maintenant;
            Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=attente-de-refresh-abandonnee qui=" + qui
                + " attente=" + attenteMaxiDeLaPorteSecondes.ToString("0", CultureInfo.InvariantCulture)
                + "s consequence=panne-sans-second-refresh-porte-non-volee");
        }

        /// <summary>
        /// The callback receives (taken, waited). A gate free on the first try gives (true, false);
        /// a gate taken after waiting gives (true, true); running out of time gives (false, true).
        /// </summary>
        IEnumerator AttendreEtPrendreLaPorte(Action<bool, bool> prise)
        {
            double limite = Time.realtimeSinceStartupAsDouble + attenteMaxiDeLaPorteSecondes;
            bool attendu = false;
            while (!porteDuRafraichissement.Prendre())
            {
                attendu = true;
                // While waiting, the flight that holds the gate is pumped when Update cannot, and
                // the gate is tried again right away, so it can be freed and taken in the same
                // frame.
                PomperEnAttendant(false);
                if (porteDuRafraichissement.Prendre())
                {
                    break;
                }
                if (Time.realtimeSinceStartupAsDouble >= limite)
                {
                    JournaliserUneAttenteAbandonnee("reprise");
                    prise(false, true);
                    yield break;
                }
                yield return null;
            }
            prise(true, attendu);
        }

        IEnumerator RafraichirLeJetonEnSolo(string route, Action<bool> fini)
        {
            // A refresh started on its own passes no refused token.
            return RafraichirSousLaPorte(route, fini, false, null);
        }

        IEnumerator RafraichirApresUnRefus(string accesRefuse, string route, Action<bool> fini)
        {
            // After a 401, the refused token is passed along so the refresh under the gate is
            // measured against the token the server turned down.
            return RafraichirSousLaPorte(route, fini, true, accesRefuse);
        }
    }
}
