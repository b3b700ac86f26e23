/*
 * Sends the client's HTTP requests to the game backend, coordinates access-token refresh behind a
 * shared gate, and turns raw responses into checked results for callers. Every network call goes
 * through Send. It either answers from a bench hook when dev mode is enabled or builds a
 * UnityWebRequest with auth, device, target and idempotency headers. It then hands back a
 * HttpResult through a callback and reports the transport outcome to the network-state tracker.
 * RafraichirSousLaPorte lets many callers wait on one refresh flight, while RafraichirLeJeton
 * performs that flight and then adopts new tokens, records a retryable outage with backoff, or
 * tears the session down on a definitive refusal. Parsing helpers and validators check JSON
 * bodies, session payloads, account ids and leaderboard rows, and the social-login routines run
 * start, status polling and completion through EnFile, logging each step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SOLVEDEX.Online;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.UI2;
using static SOLVEDEX.UI2.UI2Paiement;
using static SOLVEDEX.UI2.UI2ParcoursDePaiement;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport,
                                           UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Coroutine that calls fini exactly once on every path, telling the caller whether a
        /// usable access token is now available. Only a caller that finds no flight running
        /// launches a refresh; any caller arriving while one is in flight just waits for it, so
        /// concurrent 401s share a single refresh request.
        /// </summary>
        private IEnumerator RafraichirSousLaPorte(
            string route, Action<bool> fini, bool comparerLAcces, string accesRefuse)
        {
            // When the authority reports that the refused token has already been replaced, a newer
            // token exists, so the caller succeeds at once without any network traffic.
            if (comparerLAcces && SolvedexOnlineSessionAuthority.UnRefusVisUnAccesRemplace(accesRefuse, accessToken)) {
                fini(true);
                yield break;
            }
            // The deadline uses real time since startup, so Time.timeScale does not stretch or
            // freeze the wait.
            double limite = Time.realtimeSinceStartupAsDouble + attenteMaxiDeLaPorteSecondes;
            bool lanceur = false;
            if (!porteDuRafraichissement.EnVol) {
                // While the gate is backing off after earlier outages, no new flight is started
                // and the caller fails immediately.
                if (porteDuRafraichissement.EnRecul(Time.realtimeSinceStartupAsDouble)) {
                    fini(false);
                    yield break;
                }
                LancerLeVolDuRafraichissement(route, false);
                // Marks this caller as the one that launched the flight; PomperEnAttendant
                // receives this flag on every iteration.
                lanceur = true;
            }
            while (porteDuRafraichissement.EnVol) {
                PomperEnAttendant(lanceur);
                // The flight can end during pumping, so the state is checked again before the
                // deadline test and before waiting another frame.
                if (!porteDuRafraichissement.EnVol) break;
                // Only this waiter gives up here; the gate is not touched, so the flight itself
                // continues and other waiters still get its verdict.
                if (Time.realtimeSinceStartupAsDouble >= limite) {
                    JournaliserUneAttenteAbandonnee(route);
                    fini(false);
                    yield break;
                }
                yield return null;
            }
            // Every waiter, launcher or not, receives the verdict of the flight that just ended.
            fini(porteDuRafraichissement.DernierVerdict);
        }
        /// <summary>
        /// True when a live session still has a refresh pending or in flight, meaning a token
        /// refusal comes from an outage rather than an expired session; the next property uses this
        /// to choose the log reason.
        /// </summary>
        private bool RefusDeJetonEnPanne
        {
            get { return SessionVivante && (porteDuRafraichissement.ARafraichir || porteDuRafraichissement.EnVol); }
        }
        private string RaisonDuJournalDuRefusDeJeton
        {
            get { return RefusDeJetonEnPanne ? "hors-ligne" : "session-expiree"; }
        }
        /// <summary>
        /// Performs one POST to /auth/refresh and ends in one of three ways: new tokens adopted, a
        /// retryable outage recorded with the session kept, or a definitive refusal that breaks the
        /// local session. fini is called exactly once.
        /// </summary>
        private IEnumerator RafraichirLeJeton(string route, Action<bool> fini)
        {
            // The generation and the refresh token actually sent are captured so a session change
            // during the flight can be detected afterwards.
            int generation = SolvedexOnlineSessionAuthority.Generation;
            string envoye = refreshToken;
            HttpResult refreshed = null;
            double envoiA = Time.realtimeSinceStartupAsDouble;
            // No bearer header is sent because the refresh token travels in the body; the timeout
            // is 40 seconds instead of Send's default of 5.
            yield return Send("POST", "/auth/refresh", JsonUtility.ToJson(new RefreshRequest
            {
                refresh_token = envoye
            }), null, null, value => { refreshed = value; }, 40);
            // If the authority generation or the stored refresh token changed while the request
            // was out, the response belongs to an older session and is discarded so it cannot
            // overwrite newer tokens.
            if (generation != SolvedexOnlineSessionAuthority.Generation ||
                !string.Equals(envoye, refreshToken, StringComparison.Ordinal)) {
                Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=refresh-perime route="
                          + route
                          + " consequence=issue-ignoree-la-session-a-change-pendant-le-vol");
                fini(false);
                yield break;
            }
            SessionResponse session;
            // A success counts only if the body parses and both the access and refresh tokens are
            // non-blank.
            if (TryParse(refreshed, out session) && SessionValide(session)) {
                AdopterLesJetons(session.access_token, session.refresh_token, true,
                                     false, null, null);
                fini(true);
                yield break;
            }
            // For a failure that is not definitive, the gate records the outage and returns a
            // backoff delay. The inputs are the current time, the server's Retry-After (0 when
            // there was no response), a random draw for jitter, the failure nature and the send
            // time.
            if (!RefusDefinitifDuRefresh(refreshed)) {
                var nature = NatureDeLaPanneDuRefresh(refreshed);
                double attente = porteDuRafraichissement.NoterUnePanne(
                    Time.realtimeSinceStartupAsDouble,
                    refreshed == null ? 0 : refreshed.RetryAfter,
                    aleaDuRecul.NextDouble(),
                    nature,
                    envoiA);
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=refresh-en-panne route="
                                 + route
                                 + " statut="
                                 + (refreshed == null ? 0L : refreshed.Status).ToString()
                                 + " cause="
                                 + FailureOf(refreshed, "refresh-indisponible")
                                 + " nature="
                                 + nature.ToString()
                                 + " pannes="
                                 + porteDuRafraichissement.PannesConsecutives.ToString()
                                 + " recul="
                                 + attente.ToString("0.0", CultureInfo.InvariantCulture)
                                 + "s consequence=session-gardee-a-rafraichir");
                fini(false);
                yield break;
            }
            // Definitive refusal: the gate is told, both tokens are cleared, the authority is
            // revoked, the connection boundary is marked and the session origin is reset to none.
            porteDuRafraichissement.NoterUnRefusDefinitif();
            SessionRompue = true;
            accessToken = null;
            refreshToken = null;
            SolvedexOnlineSessionAuthority.Revoquer("refresh-refuse");
            FrontiereDeConnexion("refresh-refuse");
            origineDeLaSession = OrigineDeSession.Aucune;
            OublierLeMotDePasseEnDoute();
            // The account session stored on the device is forgotten only when this session was
            // persistent; the reason returned by that call is not used.
            if (sessionPersistante) {
                string raison;
                UI2CompteAppareil.OublierLaSessionDeCompte(out raison);
                sessionPersistante = false;
            }
            Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=refresh-refuse route="
                             + route + " cause=" + FailureOf(refreshed, "refresh-refuse")
                             + " refus=definitif consequence=session-locale-rompue");
            fini(false);
        }
        /// <summary>
        /// Convenience overload with no idempotency key and the default 5-second timeout.
        /// </summary>
        private IEnumerator Send(string method, string path, string body, string bearer, Action<HttpResult> completed)
        {
            yield return Send(method, path, body, bearer, null, completed);
        }
        /// <summary>
        /// Single path for every HTTP call. completed receives exactly one HttpResult, either from
        /// the bench hook or from the real request.
        /// </summary>
        private IEnumerator Send(string method, string path, string body, string bearer, string idempotence, Action<HttpResult> completed, int delaiSecondes = 0)
        {
            // An empty key is treated as no key, so no empty Idempotency-Key header is ever sent.
            string cleIdempotente = string.IsNullOrEmpty(idempotence) ? null : idempotence;
            // The bench hook is read once into a local so the null check and the call use the same
            // delegate. It is consulted only in dev mode, and a null reply falls through to the
            // real network.
            Func<string, string, string, string, string, string[]> bancEnVol = ReseauDeBanc;
            if (bancEnVol != null && UI2Dev.IsEnabled) {
                string[] sortie = bancEnVol(method, path, body, bearer, cleIdempotente);
                if (sortie != null) {
                    completed(LireLaReponseDeBanc(sortie));
                    yield break;
                }
            }
            // The using block disposes the request once the response has been read and completed
            // has run.
            using (UnityWebRequest request = new UnityWebRequest(baseUrl + path, method)) {
                // Redirects are not followed, so a 3xx comes back as is and, not being 2xx, is
                // reported as a failure.
                request.redirectLimit = 0;
                request.downloadHandler = new DownloadHandlerBuffer();
                // delaiSecondes applies only when positive; for example, the refresh passes 40,
                // and 0 gives 5 seconds.
                request.timeout = delaiSecondes > 0 ? delaiSecondes : 5;
                // A body is attached, encoded as UTF-8 and labelled as JSON, only when one is
                // given.
                if (body != null) {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                if (!string.IsNullOrEmpty(bearer))
                    request.SetRequestHeader("Authorization", "Bearer " + bearer);
                if (!string.IsNullOrEmpty(deviceId))
                    request.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
                // Further headers come from other components: the client target always, player
                // roster headers only for routes that read the player, and creation policy and
                // capability headers depending on the method, path and body.
                SolvedexCibleDuClient.Poser(request);
                if (SolvedexRosterDeStudio.LaRouteLitLeLecteur(path))
                    SolvedexRosterDeStudio.PoserLesEnTetesDuLecteur(request);
                CreationDerivativesPolitique.PoserSiBesoin(request, path, CoquilleAnnoncee);
                string capacites = UI2CreationContrat.CapacitesAAnnoncer(method, path, body);
                if (capacites != null) {
                    request.SetRequestHeader("X-SOLVEDEX-Creation-Features", capacites);
                }
                if (cleIdempotente != null)
                    request.SetRequestHeader("Idempotency-Key", cleIdempotente);
                yield return request.SendWebRequest();
                long statut = request.responseCode;
                // Any 2xx counts as success. A transport error is a connection or data-processing
                // error, or a status of 0 or below, as when no response arrived. An HTTP 500 or
                // 404 is a failure but not a transport error.
                bool honnete = statut >= 200 && statut < 300;
                bool transport = request.result
                    == UnityWebRequest.Result.ConnectionError
                    || request.result == UnityWebRequest.Result.DataProcessingError
                    || statut <= 0;
                // A 422 is additionally logged as a target refusal, together with the raw response
                // body.
                if (statut == 422)
                    SolvedexCibleDuClient.JournaliserUnRefusDeCible(
                        "ui2",
                        path,
                        request.downloadHandler != null ? request.downloadHandler.text : null);
                // The network-state tracker is told the transport outcome of every request,
                // successes included.
                UI2EtatDuReseau.Signaler(transport);
                // Body is an empty string rather than null when there is no download handler, so
                // callers can test it with IsNullOrEmpty.
                completed(new HttpResult
                {
                    Success = honnete,
                    Status = statut,
                    Body = request.downloadHandler != null
                        ? request.downloadHandler.text : string.Empty,
                    Failure = EchecDeLaReponse(honnete,
                        request.downloadHandler != null
                        ? request.downloadHandler.text : null, request.error),
                    ErreurDeTransport = transport,
                    RetryAfter = LireRetryAfter(request)
                });
            }
        }
        /// <summary>
        /// Success yields an empty failure. Otherwise the first non-null of these is used: the
        /// service error code read from the body, UnityWebRequest's error text, or "network-error".
        /// </summary>
        private static string EchecDeLaReponse(
            bool succes, string corps, string erreurDeRequete)
        {
            if (succes) return string.Empty;
            return SolvedexOnlineServicePrimitives.ReadServiceError(corps)
                   ?? erreurDeRequete ?? "network-error";
        }
        /// <summary>
        /// A missing response is classed as IncertaineApresEnvoi without calling Classer; otherwise
        /// the classification uses the status, the transport flag and the failure code.
        /// </summary>
        private static UI2PorteDuRafraichissement.NatureDeLaPanne NatureDeLaPanneDuRefresh(
            HttpResult reponse)
        {
            if (reponse == null)
                return UI2PorteDuRafraichissement.NatureDeLaPanne.IncertaineApresEnvoi;
            return UI2PorteDuRafraichissement.Classer(
                reponse.Status, reponse.ErreurDeTransport, reponse.Failure);
        }
        /// <summary>
        /// Bench replies are positional: [0] status, [1] body, [2] failure code, [3] "1" for a
        /// transport error, [4] Retry-After seconds. Missing or unparsable entries keep their
        /// defaults. For example, {"503","","busy"} gives Success false, Failure "busy", transport
        /// false and RetryAfter 0, while an unparsable status stays 0 and so counts as a transport
        /// error.
        /// </summary>
        private static HttpResult LireLaReponseDeBanc(string[] reponse)
        {
            long statut = 0;
            if (reponse.Length > 0)
                long.TryParse(reponse[0], out statut);
            string corps = reponse.Length > 1 ? reponse[1] : string.Empty;
            string echec = reponse.Length > 2 ? reponse[2] : string.Empty;
            bool transport = reponse.Length > 3 && reponse[3] == "1";
            int retryAfter = 0;
            if (reponse.Length > 4)
                int.TryParse(reponse[4], out retryAfter);
            bool succes = statut >= 200 && statut < 300;
            return new HttpResult
            {
                Success = succes,
                Status = statut,
                Body = corps,
                Failure = succes
                    ? string.Empty
                    : string.IsNullOrEmpty(echec)
                        ? "network-error" : echec,
                ErreurDeTransport = transport || statut <= 0,
                RetryAfter = retryAfter
            };
        }
        /// <summary>
        /// Keeps at most one health probe in flight. The flag is cleared in the callback whatever
        /// the outcome, and an inactive component is skipped because it cannot run coroutines.
        /// </summary>
        public void SonderLeService()
        {
            if (UI2EtatDuReseau.SondeEnVol || !isActiveAndEnabled) return;
            UI2EtatDuReseau.SondeEnVol = true;
            StartCoroutine(Get("/health", _ => { UI2EtatDuReseau.SondeEnVol = false; }));
        }
        /// <summary>
        /// Returns false for a null or failed result, an empty body, JSON that JsonUtility rejects
        /// with ArgumentException, or a null parse.
        /// </summary>
        private static bool TryParse<T>(HttpResult result, out T parsed) where T : class
        {
            parsed = null;
            if (result == null || !result.Success || string.IsNullOrEmpty(result.Body)) return false;
            try { parsed = JsonUtility.FromJson<T>(result.Body); }
            catch (ArgumentException) { return false; }
            return parsed != null;
        }

        /// <summary>
        /// Unlike TryParse, this does not require a non-empty body. The body reaches the creation
        /// policy even when parsing yields null, and in that case the queue-mode contract is told
        /// false.
        /// </summary>
        private static bool TryParseCapabilities(HttpResult result,
            out UI2BackendCapabilities parsed)
        {
            parsed = null;
            if (result == null || !result.Success) return false;
            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(result.Body);
            parsed = UI2BackendCapabilities.DepuisLeCorps(result.Body);
            UI2FileCasual.NoterLeContratDesModes(
                parsed != null && parsed.casual_queue_modes_servis);
            return parsed != null;
        }

        /// <summary>
        /// JsonUtility cannot parse a top-level array, so the body is wrapped as the items field of
        /// an object; T must expose a matching items member. For example, [1,2] becomes
        /// {"items":[1,2]}.
        /// </summary>
        private static bool TryParseArray<T>(HttpResult result, out T parsed) where T : class
        {
            parsed = null;
            if (result == null || !result.Success || string.IsNullOrEmpty(result.Body)) return false;
            try { parsed = JsonUtility.FromJson<T>("{\"items\":" + result.Body + "}"); }
            catch (ArgumentException) { return false; }
            return parsed != null;
        }

        /// <summary>
        /// Both tokens must be present and not whitespace; other fields are not checked here.
        /// </summary>
        private static bool SessionValide(SessionResponse session)
        {
            return session != null
                && !string.IsNullOrWhiteSpace(session.access_token)
                && !string.IsNullOrWhiteSpace(session.refresh_token);
        }

        /// <summary>
        /// A guest session also needs a well-formed account id and an account_type of exactly
        /// "guest" or "full", compared case-sensitively.
        /// </summary>
        private static bool SessionValide(GuestSessionResponse session)
        {
            return SessionValide((SessionResponse)session)
                && IdentifiantServeurValide(session.account_id)
                && (session.account_type == "guest" || session.account_type == "full");
        }

        private static bool IdentifiantServeurValide(string value)
        {
            // Accepted ids are exactly 36 characters and start with "solvedex_".
            if (string.IsNullOrEmpty(value) || value.Length != 36 || !value.StartsWith("solvedex_", StringComparison.Ordinal))
                return false;
            // Every character after the prefix must be 0-9 or a-f.
            for (int i = "solvedex_".Length; i < value.Length; i++) {
                char c = value[i];
                bool chiffre = c >= '0' && c <= '9';
                // Uppercase A-F fails this check, so an id with the right prefix and length but
                // uppercase hex is rejected.
                bool hexa = c >= 'a' && c <= 'f';
                if (!chiffre && !hexa) return false;
            }
            return true;
        }

        /// <summary>
        /// Rows that fail validation are dropped silently, so the snapshot list can be shorter than
        /// the server's list.
        /// </summary>
        private static void Ajouter(LeaderboardItem source, UI2BackendSnapshot target)
        {
            UI2BackendLeaderboardEntry entree = EntreeDeClassement(source);
            if (entree != null) target.Leaderboard.Add(entree);
        }

        private static UI2BackendLeaderboardEntry EntreeDeClassement(LeaderboardItem source)
        {
            // The 64-character limit is applied before trimming, so a padded name longer than 64
            // is rejected. A negative position is not rejected; it is clamped to 0 below.
            if (source == null || !IdentifiantServeurValide(source.account_id)
                || string.IsNullOrWhiteSpace(source.display_name)
                || source.display_name.Length > 64
                || source.rating_points < 0 || source.games_played < 0)
                return null;
            // A missing tier or tier key becomes an empty TierKey, and a missing handle becomes an
            // empty string.
            return new UI2BackendLeaderboardEntry
            {
                Position = Mathf.Max(0, source.position),
                AccountId = source.account_id,
                DisplayName = source.display_name.Trim(),
                RatingPoints = source.rating_points,
                GamesPlayed = source.games_played,
                Ranked = source.ranked,
                TierKey = source.tier != null && source.tier.key != null ? source.tier.key : string.Empty,
                Handle = source.handle != null ? source.handle.Trim() : string.Empty
            };
        }

        private static void RetenirLePlacement(LeaderboardResponse source, UI2BackendSnapshot target)
        {
            LeaderboardItem s = source != null ? source.current_player : null;
            // Placement data is taken only when a current player is present, at least one
            // placement match is required and the remaining count is not negative. Otherwise the
            // target is left as it was, including PlacementLoaded.
            if (s == null || source.placement_matches_required < 1 || s.placement_matches_remaining < 0) return;
            target.PlacementLoaded = true;
            target.PlacementMatchesRequired = source.placement_matches_required;
            target.PlacementMatchesRemaining = s.placement_matches_remaining;
            // The next tier is recorded only with a non-blank key. Its minimum rating is rounded
            // and clamped at 0, so 1499.6 becomes 1500 and -3 becomes 0.
            if (s.tier != null && !string.IsNullOrWhiteSpace(s.tier.next_key))
            {
                target.NextTierKey = s.tier.next_key.Trim();
                target.NextMinRating = Mathf.Max(0, Mathf.RoundToInt(s.tier.next_min_rating));
            }
        }

        /// <summary>
        /// On success, the body is passed to the studio-creature and retired-content handlers. The
        /// update policy is then set from the body, or from null after a failure, so a failed fetch
        /// still yields a decision.
        /// </summary>
        private void MesurerLaMiseAJour(HttpResult result)
        {
            bool succes = result != null && result.Success;
            if (succes) {
                UI2CreaturesDeStudio.NoterUneHydratation(result.Body);
                UI2ContenuRetire.Recevoir(result.Body, "ui2", false);
            }
            SolvedexDecisionDeMiseAJour decision = succes
                ? UI2MiseAJour.PoserLaPolitique(result.Body)
                : UI2MiseAJour.PoserLaPolitique(null);
            // A blocking decision replays the block screen. When that replay fails, only a warning
            // is logged and the block is kept for the next snapshot; a non-blocking decision shows
            // availability once.
            if (decision.Bloque) {
                if (!UI2MiseAJour.RejouerLeBlocage()) {
                    Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR source=boot ecran=absent cause="
                                     + decision.Cause.ToString()
                                     + " consequence=blocage-durable-rejoue-au-prochain-instantane");
                }
            } else {
                UI2MiseAJour.MontrerLaDisponibiliteUneFois(decision);
            }
        }
        /// <summary>
        /// Returns the result's failure code when it has one, otherwise the caller's fallback
        /// label.
        /// </summary>
        private static string FailureOf(HttpResult result, string fallback)
        {
            return result != null && !string.IsNullOrEmpty(result.Failure) ? result.Failure : fallback;
        }
        /// <summary>
        /// Same acceptance rule as TryParse applies before parsing: present, successful and with a
        /// non-empty body.
        /// </summary>
        private static bool ResultatValide(HttpResult result)
        {
            return result != null && result.Success && !string.IsNullOrEmpty(result.Body);
        }
        /// <summary>
        /// Records the domain as served or unavailable and logs the same state with its detail.
        /// </summary>
        private static void Domaine(string name, bool backend, string detail)
        {
            UI2EtatsDeDomaine.Declarer(name, backend
                ? UI2EtatsDeDomaine.Etat.Servi : UI2EtatsDeDomaine.Etat.Indisponible, detail);
            Debug.Log("[BBBUI2] UI2_BACKEND_DOMAIN name=" + name + " etat="
                      + (backend ? "servi" : "indisponible") + " detail=" + detail);
        }
        private static void DeclarerLeCalendrierRetour(bool servi, string raison)
        {
            Domaine("return-calendar", servi, raison);
        }
        private void Echouer(string reason)
        {
            // An empty reason reaches the stubs as "backend-unavailable"; the log line also
            // appends a summary of all domain states.
            UI2Stubs.AppliquerEchecBackend(string.IsNullOrEmpty(reason) ? "backend-unavailable" : reason);
            Debug.LogWarning("[BBBUI2] UI2_BACKEND_BOOT status=offline cause=" + reason + " domaines " + UI2EtatsDeDomaine.Resume());
        }
        private static bool TryResolveBaseUrl(out string resolved, out string failedSource, out string failureType)
        {
            return SolvedexOnlineServicePrimitives.TryResolveBaseUrlDuJeu(out resolved, out failedSource, out failureType);
        }

        /// <summary>
        /// Defaults the intent to "login".
        /// </summary>
        public void DemarrerUneConnexionSociale(string fournisseur, Action<UI2ParcoursSocial.Depart> fini)
        {
            DemarrerUneConnexionSociale(fournisseur, "login", fini);
        }

        public void DemarrerUneConnexionSociale(string fournisseur, string intention, Action<UI2ParcoursSocial.Depart> fini)
        {
            // Each public social entry point queues its routine through EnFile inside a coroutine
            // on this component; results come back only through fini.
            StartCoroutine(EnFile(DepartSocialRoutine(fournisseur, intention, fini)));
        }

        public void SonderUneConnexionSociale(string fournisseur, string etat, string jeton,
                                              Action<UI2ParcoursSocial.ReponseDeSonde> fini)
        {
            StartCoroutine(EnFile(SondeSocialeRoutine(fournisseur, etat, jeton, fini)));
        }

        public void TerminerUneConnexionSociale(string fournisseur, string etat, string jeton,
                                                bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            StartCoroutine(EnFile(ConclusionSocialeRoutine(fournisseur, etat, jeton, ceder, fini)));
        }
        public void TerminerUneLiaisonSociale(string fournisseur, string etat, string jeton,
                                              string motDePasse, bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            StartCoroutine(EnFile(ConclusionDeLiaisonRoutine(fournisseur, etat, jeton, motDePasse, ceder, fini)));
        }

        public void DelierUnFournisseur(string fournisseur, string motDePasse,
                                        Action<UI2ParcoursSocial.Verdict> fini)
        {
            StartCoroutine(EnFile(DeliaisonRoutine(fournisseur, motDePasse, fini)));
        }

        public void PoserUneAdresse(string email, string motDePasse, Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(PoseDAdresseRoutine(email, motDePasse, fini)));
        }
        private IEnumerator PoseDAdresseRoutine(string email, string motDePasse, Action<UI2Auth.Resultat> fini)
        {
            // PretAEnvoyer handles the not-ready case itself, so this routine simply stops.
            if (!PretAEnvoyer(fini)) yield break;
            // Without an access token, the request is refused as offline with "no-session" and no
            // network call is made.
            if (string.IsNullOrEmpty(accessToken)) {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "no-session"), "pose-d-adresse");
                yield break;
            }
            bool preuveParLAppareil;
            // The proof comes either from the given password or from the device;
            // preuveParLAppareil records which one it was.
            string preuve = PreuveAEnvoyer(motDePasse, out preuveParLAppareil);
            bool avecPreuve = !string.IsNullOrEmpty(preuve);
            string corps = JsonUtility.ToJson(new PoseDAdresseRequest
            {
                email = (email ?? string.Empty).Trim(),
                password = preuve ?? string.Empty
            });
            // The proof and the serialized body are dropped as soon as they are no longer needed,
            // so these locals stop holding the secret.
            preuve = null;
            HttpResult reponse = null;
            yield return Send("POST", "/auth/email", corps, accessToken, value => { reponse = value; });
            corps = null;
            // Only a 202 counts as success; any other 2xx falls through to the refusal path.
            if (reponse != null && reponse.Success && reponse.Status == 202) {
                Rendre(fini, UI2Auth.Resultat.Ok(), "pose-d-adresse");
                yield break;
            }
            // A device proof the server refused is expired first, before the refusal is
            // classified.
            PerimerSiLaPreuveDAppareilEstRefusee(preuveParLAppareil, avecPreuve, reponse);
            // A 401 with reauthentication_required after a device proof is reported as
            // PreuveDAppareilIndisponible instead of the generic refusal mapping.
            if (preuveParLAppareil && reponse != null && !reponse.ErreurDeTransport
                && reponse.Status == 401 && string.Equals(reponse.Failure, "reauthentication_required", StringComparison.Ordinal))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.PreuveDAppareilIndisponible, 0, reponse.Failure), "pose-d-adresse");
                yield break;
            }
            Rendre(fini, Refus(reponse, UI2BackendClient.GenreDeGeste.Connexion), "pose-d-adresse");
        }
        private static bool ReseauJoignable
        {
            // Reflects only the operating system's reachability report, not whether the backend
            // itself answers.
            get { return Application.internetReachability != NetworkReachability.NotReachable; }
        }

        private static UI2ParcoursSocial.Verdict RefusSocial(
            UI2ParcoursSocial.Etape etape, string fournisseur, HttpResult reponse)
        {
            // A missing response is treated as a transport failure with status 0, an empty failure
            // code and no retry hint.
            long statut = reponse == null ? 0 : reponse.Status;
            string echec = reponse == null ? string.Empty : reponse.Failure;
            bool transport = reponse == null || reponse.ErreurDeTransport;
            int suggere = reponse == null ? 0 : reponse.RetryAfter;
            return UI2ParcoursSocial.VerdictDunRefus(
                etape, fournisseur, statut, echec, suggere, transport, ReseauJoignable);
        }

        private static void JournaliserLeGesteSocial(
            UI2ParcoursSocial.Etape etape, string fournisseur, string etat, string jeton, string issue)
        {
            // The state and completion token are logged only through the fingerprint and trace
            // helpers, never directly.
            Debug.Log("[BBBUI2] UI2_SOCIAL_PARCOURS etape=" + etape.ToString()
                      + " fournisseur=" + fournisseur
                      + " flux=" + UI2ParcoursSocial.EmpreinteDeFlux(etat)
                      + " jeton=" + UI2ParcoursSocial.TraceDuJetonDeCompletion(jeton)
                      + " issue=" + issue);
        }

        private IEnumerator DepartSocialRoutine(
            string fournisseur, string intention, Action<UI2ParcoursSocial.Depart> fini)
        {
            // The verdict starts as a successful connection and is replaced on each failure path.
            // depart.Reussi is what RendreLeDepart uses to log success.
            var depart = new UI2ParcoursSocial.Depart
            {
                verdict = UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.Connecte, fournisseur)
            };
            // Fails as offline when no base URL is cached and none can be resolved.
            if (!PretAEnvoyerLeSocial(ref depart, fournisseur)) {
                RendreLeDepart(fini, depart);
                yield break;
            }
            // An empty intent falls back to "login".
            string corps = JsonUtility.ToJson(new DepartSocialRequest
            {
                auth_provider = fournisseur,
                intent = string.IsNullOrEmpty(intention) ? "login" : intention
            });
            HttpResult reponse = null;
            // The current access token is sent when there is one, so the start request works
            // whether or not the player is signed in.
            yield return Send("POST", "/auth/social/start", corps, accessToken, value => { reponse = value; });
            if (reponse == null || !reponse.Success) {
                depart.verdict = RefusSocial(UI2ParcoursSocial.Etape.Depart, fournisseur, reponse);
                RendreLeDepart(fini, depart);
                yield break;
            }
            DepartSocialReponse s;
            // A 2xx answer missing any of the authorization URL, state or completion token is
            // reported as Inattendu, with the HTTP status in the detail.
            if (!TryParse(reponse, out s) || s == null
                || string.IsNullOrEmpty(s.authorization_url) || string.IsNullOrEmpty(s.state)
                || string.IsNullOrEmpty(s.completion_token))
            {
                depart.verdict = UI2ParcoursSocial.Verdict.Refuse(UI2Auth.Resultat.Refus(
                    UI2Auth.Motif.Inattendu, 0,
                    "forme-de-depart-inattendue-statut-" + reponse.Status.ToString()), fournisseur);
                RendreLeDepart(fini, depart);
                yield break;
            }
            depart.url = s.authorization_url;
            depart.etat = s.state;
            depart.jeton = s.completion_token;
            depart.secondesAvantEcheance = SecondesAvant(s.expires_at);
            RendreLeDepart(fini, depart);
        }

        /// <summary>
        /// Resolves the base URL lazily and caches it in the field through the out argument. On
        /// failure, the verdict carries the resolver's failure type, or "backend-not-configured"
        /// when none was given.
        /// </summary>
        private bool PretAEnvoyerLeSocial(
            ref UI2ParcoursSocial.Depart depart, string fournisseur)
        {
            if (!string.IsNullOrEmpty(baseUrl)) return true;
            string source, echec;
            if (TryResolveBaseUrl(out baseUrl, out source, out echec)) {
                return true;
            }
            depart.verdict = UI2ParcoursSocial.Verdict.Refuse(UI2Auth.Resultat.Refus(
                UI2Auth.Motif.HorsLigne, 0, string.IsNullOrEmpty(echec) ? "backend-not-configured" : echec),
                fournisseur);
            return false;
        }

        private static void RendreLeDepart(Action<UI2ParcoursSocial.Depart> fini,
                                           UI2ParcoursSocial.Depart depart)
        {
            // L'URL d'autorisation n'est jamais jointe à la ligne.
            JournaliserLeGesteSocial(UI2ParcoursSocial.Etape.Depart, depart.verdict.fournisseur, depart.etat,
                                     depart.jeton,
                                     depart.Reussi ? "parti" : depart.verdict.issue.ToString() + "/" + depart.verdict.resultat.motif.ToString());
            if (fini != null) fini(depart);
        }

        private IEnumerator SondeSocialeRoutine(
            string fournisseur, string etat, string jeton, Action<UI2ParcoursSocial.ReponseDeSonde> fini)
        {
            // Starts from the default struct, so Servie stays false unless the server's status is
            // recognised.
            UI2ParcoursSocial.ReponseDeSonde sonde = default(UI2ParcoursSocial.ReponseDeSonde);
            string corps = JsonUtility.ToJson(new SondeSocialeRequest
            {
                auth_provider = fournisseur,
                state = etat,
                completion_token = jeton
            });
            HttpResult reponse = null;
            // The probe carries no bearer token; the state and completion token in the body
            // identify the flow.
            yield return Send("POST", "/auth/social/status", corps, null, value => { reponse = value; });
            if (reponse == null || !reponse.Success) {
                sonde.verdict = RefusSocial(UI2ParcoursSocial.Etape.Sonde, fournisseur, reponse);
                RendreLaSonde(fini, sonde, fournisseur, etat, jeton);
                yield break;
            }
            SondeSocialeReponse decode;
            // An unparsable body or an unrecognised status both yield Inconnu and are reported as
            // Inattendu.
            UI2ParcoursSocial.EtatDuFlux etatDuFlux = TryParse(reponse, out decode) && decode != null
                ? UI2ParcoursSocial.LireLEtat(decode.status)
                : UI2ParcoursSocial.EtatDuFlux.Inconnu;
            if (etatDuFlux == UI2ParcoursSocial.EtatDuFlux.Inconnu) {
                sonde.verdict = UI2ParcoursSocial.Verdict.Refuse(UI2Auth.Resultat.Refus(
                    UI2Auth.Motif.Inattendu, 0,
                    "etat-de-sonde-inconnu-statut-" + reponse.Status.ToString()), fournisseur);
                RendreLaSonde(fini, sonde, fournisseur, etat, jeton);
                yield break;
            }
            sonde.Servie = true;
            sonde.etat = etatDuFlux;
            // decode is non-null here, because a failed parse would have produced Inconnu and
            // returned above.
            sonde.secondesDuServeur = decode.retry_after_seconds;
            RendreLaSonde(fini, sonde, fournisseur, etat, jeton);
        }

        private static void RendreLaSonde(Action<UI2ParcoursSocial.ReponseDeSonde> fini,
                                          UI2ParcoursSocial.ReponseDeSonde sonde,
                                          string fournisseur, string etat, string jeton)
        {
            // Logs the flow state when the probe was served, otherwise the refusal's issue.
            JournaliserLeGesteSocial(UI2ParcoursSocial.Etape.Sonde, fournisseur, etat, jeton,
                                     sonde.Servie ? sonde.etat.ToString()
                                                  : sonde.verdict.issue.ToString());
            if (fini != null) fini(sonde);
        }

        private IEnumerator ConclusionSocialeRoutine(
            string fournisseur, string etat, string jeton, bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            // ceder is sent as release_unverified_holder.
            string corps = JsonUtility.ToJson(new ConclusionSocialeRequest
            {
                auth_provider = fournisseur,
                state = etat,
                completion_token = jeton,
                release_unverified_holder = ceder
            });
            HttpResult reponse = null;
            yield return Send("POST", "/auth/social/complete", corps, null, value => { reponse = value; });
            if (reponse == null || !reponse.Success) {
                RendreLaConclusion(fini, RefusSocial(UI2ParcoursSocial.Etape.Conclusion, fournisseur, reponse),
                                   etat, jeton);
                yield break;
            }
            SessionSocialeReponse session;
            // Only the access token is required in the success body before the session is adopted.
            if (!TryParse(reponse, out session) || session == null || string.IsNullOrEmpty(session.access_token)) {
                RendreLaConclusion(fini, UI2ParcoursSocial.Verdict.Refuse(UI2Auth.Resultat.Refus(
                    UI2Auth.Motif.Inattendu, 0,
                    "forme-de-succes-inattendue-statut-" + reponse.Status.ToString()), fournisseur), etat, jeton);
                yield break;
            }
            // The session is adopted before the sanction check, so a sanctioned account still gets
            // its tokens stored before the refusal is returned.
            yield return AdopterLaSessionSociale(session, fournisseur);
            if (CompteSanctionne) {
                RendreLaConclusion(fini, UI2ParcoursSocial.Verdict.Refuse(UI2Auth.Resultat.Refus(
                    UI2Auth.Motif.CompteSanctionne, 0, CodeDeSanction), fournisseur), etat, jeton);
                yield break;
            }
            UI2BackendSnapshot s = UI2Stubs.BackendSnapshot;
            // The display name comes from the backend snapshot only when its account has loaded;
            // otherwise it is empty.
            string nomDAffichage = s != null && s.AccountLoaded ? s.DisplayName ?? string.Empty : string.Empty;
            // The server's created flag chooses between reporting a new account and a plain
            // connection.
            bool nouveau = session.created;
            RendreLaConclusion(fini, UI2ParcoursSocial.Verdict.Reussite(
                nouveau ? UI2ParcoursSocial.Issue.NouveauCompte : UI2ParcoursSocial.Issue.Connecte, fournisseur, nomDAffichage),
                etat, jeton);
        }
    }
}
