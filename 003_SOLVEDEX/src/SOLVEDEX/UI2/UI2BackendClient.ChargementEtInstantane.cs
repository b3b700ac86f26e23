/*
 * Starts the backend session at boot and then publishes the first snapshot of account data.
 * Charger checks configuration, the device identity, the stored session file and the deletion mark
 * in that order. It then takes one of three paths: refresh the stored account session under a
 * client-wide refresh gate, log in with the device file's credentials, or open a guest session.
 * Refusals go to SansSession and ambiguous failures go to EchouerEnLisantLesCapacites; both end by
 * reading the public capabilities for the login screen. Once tokens are adopted,
 * PublierLInstantane reads capabilities and the account first, then advances every domain read
 * together within a time budget, applies the snapshot, and drains any late reads afterwards before
 * applying the snapshot a second time.
 */
using System;
using System.Collections;
using System.Globalization;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Each early exit below ends the coroutine. Past these checks, exactly one of three paths
        /// adopts tokens: the refresh of a stored account session, the device-file login, or the
        /// guest request. Only after that is the snapshot published.
        /// </summary>
        private IEnumerator Charger()
        {
            UI2BackendClient.HttpResult auth;
            string configurationError;
            // This failure calls only Echouer, not EchouerEnLisantLesCapacites, so no public
            // capability request is made. An empty reason falls back to "backend-not-configured".
            if (!TryResolveBaseUrl(out baseUrl, out _, out configurationError))
            {
                Echouer(string.IsNullOrEmpty(configurationError) ? "backend-not-configured" : configurationError);
                UI2Auth.SignalerUnChangement();
                yield break;
            }
            // The login identifier, password and native flag read here feed the device-file login
            // further down. The guest token may still be cleared by the purge below.
            if (!UI2CompteAppareil.TryLoadAuthentication(
                out deviceId,
                out var guestDeviceToken,
                out var loginIdentifier,
                out var loginPassword,
                out var useNativeLogin,
                out var identityError))
            {
                yield return EchouerEnLisantLesCapacites(identityError);
                yield break;
            }

            // The session id and refresh token captured here are compared again once the gate is
            // held, to detect a change made while waiting.
            var lu = UI2CompteAppareil.LireLaSession(
                out var sessionLueId, out var sessionLueType, out var sessionRefresh, out var causeSession);
            if (lu == UI2CompteAppareil.EtatDeSession.Corrompue)
            {
                // Un fichier illisible n'est PAS une confirmation de déconnexion :
                // on ne reprend pas en invité sur l'appareil d'un compte possible.
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=session-corrompue cause=" + causeSession
                    + " consequence=aucune-reprise-invitee-l-ecran-de-connexion-reprend-la-main");
                yield return SansSession();
                yield break;
            }
            // Only the Lue state counts as an account session. Any other non-corrupt state falls
            // through to the native or guest checks.
            bool aUneSessionDeCompte = lu == UI2CompteAppareil.EtatDeSession.Lue;
            // When expired marks are purged, the guest token is dropped. Without a session or
            // native login, the boot then stops at the nothing-to-resume check below.
            if (UI2CompteAppareil.PurgerLesMarquesEchues())
                guestDeviceToken = string.Empty;

            // La marque de suppression passe avant la reprise invitée : sans
            // session de compte, l'appareil n'est pas reconnecté.
            var marque = UI2CompteAppareil.LireLaMarqueDeSuppression();
            // The mark blocks resumption only when no account session exists. With a session, the
            // refresh still runs, and an accepted refresh lifts the mark further down.
            if (marque.Vivante(DateTime.UtcNow) && !aUneSessionDeCompte)
            {
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH reconnexion=refusee cause=marque-de-suppression-"
                    + (marque.Confirmee ? "confirmee" : "en-doute")
                    + " echeance=" + (marque.Confirmee ? marque.EcheanceUtc.ToString("o", CultureInfo.InvariantCulture) : "aucune")
                    + " consequence=le-titre-propose-la-connexion-qui-annulera-en-le-disant");
                yield return SansSession();
                yield break;
            }

            // Sans session de compte, sans identifiants natifs et sans jeton
            // d'appareil invité, il n'y a rien à reprendre.
            if (!useNativeLogin && !aUneSessionDeCompte
                && string.IsNullOrEmpty(guestDeviceToken))
            {
                yield return SansSession();
                yield break;
            }

            // Boot defaults: an empty account id is logged as "pending-/me" and is later filled
            // from the account read. The type starts as "full" for native login and "guest"
            // otherwise.
            auth = null;
            SessionResponse sessionEntreeEnMemoire = null;
            string bootAccountId = string.Empty;
            string bootAccountType = useNativeLogin ? "full" : "guest";
            bool parLeFichier = false;

            if (aUneSessionDeCompte)
            {
                // porteTenue records whether this coroutine currently holds the gate. Every
                // explicit Rendre clears it, so the finally block releases the gate only on exits
                // that skipped those releases.
                bool porteTenue = false;
                try
                {
                    // La porte : UN seul refresh pour tout le client.
                    bool portePrise = false;
                    bool porteAttendue = false;
                    // The callback reports two facts: whether the gate was taken, and whether
                    // taking it required waiting. The wait flag matters in the backoff check
                    // below.
                    yield return AttendreEtPrendreLaPorte(delegate (bool prise, bool attendu) { portePrise = prise; porteAttendue = attendu; });
                    if (!portePrise)
                    {
                        Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=reprise-en-panne cause=refresh-en-vol-trop-long consequence=session-gardee-aucun-second-refresh");
                        yield return EchouerEnLisantLesCapacites("refresh-en-vol");
                        yield break;
                    }
                    porteTenue = true;
                    // La porte peut avoir attendu une instance voisine : on
                    // RELIT le fichier sous la porte.
                    if (UI2CompteAppareil.LireLaSession(out var sessionVue, out _, out var refreshVu, out _)
                        != UI2CompteAppareil.EtatDeSession.Lue
                        || !string.Equals(sessionVue, sessionLueId, StringComparison.Ordinal))
                    {
                        porteDuRafraichissement.Rendre(false);
                        porteTenue = false;
                        Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=reprise-en-panne cause=session-changee-pendant-l-attente consequence=aucun-refresh");
                        yield return EchouerEnLisantLesCapacites("session-changee");
                        yield break;
                    }
                    // memeFamille holds only when the session is not broken and the in-memory
                    // refresh token equals the one now on disk. This means the tokens in memory
                    // belong to the same session family as the file.
                    bool memeFamille = !SessionRompue && !string.IsNullOrEmpty(refreshToken)
                        && string.Equals(refreshToken, refreshVu, StringComparison.Ordinal);
                    SessionResponse couple = null;
                    bool repriseValide;
                    double envoiDeLaReprise = double.NaN;
                    // Example: R1 was read before the wait and the file now holds R2. If memory
                    // also holds R2 with an access token, that pair is adopted with no POST. If
                    // memory holds R1 or nothing, the boot fails. envoiDeLaReprise stays NaN on
                    // this path, so no first-use probe is launched.
                    if (!string.Equals(refreshVu, sessionRefresh, StringComparison.Ordinal))
                    {
                        // Le jeton a tourné pendant l'attente : on ADOPTE la paire de
                        // l'instance gagnante, sans refresh, quand elle est de CETTE
                        // famille.
                        if (!memeFamille || string.IsNullOrEmpty(accessToken))
                        {
                            porteDuRafraichissement.Rendre(false);
                            porteTenue = false;
                            Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=reprise-en-panne cause=jeton-tourne-pendant-l-attente consequence=aucun-refresh");
                            yield return EchouerEnLisantLesCapacites("session-changee");
                            yield break;
                        }
                        couple = new SessionResponse { access_token = accessToken, refresh_token = refreshToken };
                        repriseValide = true;
                        Debug.Log("[BBBUI2] UI2_BACKEND_AUTH reprise=sans-refresh cause=jeton-tourne-pendant-l-attente consequence=paire-du-detenteur-adoptee");
                    }
                    else
                    {
                        double maintenant = Time.realtimeSinceStartupAsDouble;
                        // The refresh is skipped while the server wait is running. It is also
                        // skipped when this coroutine had to wait and a backoff is active. The
                        // session is kept and the failure reason is "refresh-en-recul".
                        if (porteDuRafraichissement.EnAttenteDuServeur(maintenant) || (porteAttendue && porteDuRafraichissement.EnRecul(maintenant)))
                        {
                            porteDuRafraichissement.Rendre(false);
                            porteTenue = false;
                            Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=reprise-en-panne cause=recul-en-cours attente-du-serveur=" + (porteDuRafraichissement.EnAttenteDuServeur(maintenant) ? 1 : 0) + " consequence=session-gardee-aucun-refresh");
                            yield return EchouerEnLisantLesCapacites("refresh-en-recul");
                            yield break;
                        }
                        // The generation and the in-memory refresh token are captured before the
                        // POST. If either differs afterwards, another flow replaced the session
                        // while the request was in flight.
                        int generationAvant = SolvedexOnlineSessionAuthority.Generation;
                        string refreshEnMemoireAvant = refreshToken;
                        sessionRefresh = refreshVu;
                        // L'instant d'envoi, relevé au plus près du POST.
                        envoiDeLaReprise = Time.realtimeSinceStartupAsDouble;
                        // The send instant was taken just before this call. The response is stored
                        // in auth through the callback.
                        yield return Send("POST", "/auth/refresh", JsonUtility.ToJson(new RefreshRequest { refresh_token = sessionRefresh }), null, null, value => auth = value, 40);

                        // La session peut avoir changé pendant le refresh : la réponse
                        // obsolète ne piège pas le client dans la session qu'il venait
                        // de quitter.
                        if (generationAvant != SolvedexOnlineSessionAuthority.Generation
                            || !string.Equals(refreshEnMemoireAvant, refreshToken, StringComparison.Ordinal))
                        {
                            porteDuRafraichissement.Rendre(false);
                            porteTenue = false;
                            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=refresh-perime route=reprise consequence=issue-ignoree-la-session-a-change-pendant-le-vol");
                            yield break;
                        }

                        // Both conditions are required: the body must parse into a
                        // SessionResponse, and that session must pass SessionValide.
                        repriseValide = TryParse(auth, out couple) && SessionValide(couple);
                    }

                    if (!repriseValide)
                    {
                        // La porte se REND avec l'échec : seul un refus DÉFINITIF est
                        // noté comme tel, toute autre issue arme le recul.
                        if (RefusDefinitifDuRefresh(auth))
                            porteDuRafraichissement.NoterUnRefusDefinitif();
                        else
                            porteDuRafraichissement.NoterUnePanne(Time.realtimeSinceStartupAsDouble,
                                auth == null ? 0 : auth.RetryAfter, aleaDuRecul.NextDouble(), NatureDeLaPanneDuRefresh(auth), envoiDeLaReprise);
                        porteDuRafraichissement.Rendre(false);
                        porteTenue = false;

                        // An ambiguous failure keeps both the disk file and the in-memory tokens,
                        // and the boot fails with a readable cause.
                        if (!RefusDefinitifDuRefresh(auth))
                        {
                            // Session gardée : un échec ambigu ne déconnecte pas.
                            Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH status=reprise-en-panne statut=" + (auth?.Status ?? 0) + " cause=" + FailureOf(auth, "refresh-indisponible") + " consequence=session-gardee-sur-le-disque-aucun-repli");
                            yield return EchouerEnLisantLesCapacites(FailureOf(auth, "refresh-indisponible"));
                            yield break;
                        }
                        // In-memory tokens are cleared and revoked only when they belong to the
                        // refused family. A pair from a different family is left alone.
                        if (memeFamille)
                        {
                            accessToken = null;
                            refreshToken = null;
                            origineDeLaSession = OrigineDeSession.Aucune;
                            SolvedexOnlineSessionAuthority.Revoquer("refresh-refuse");
                            FrontiereDeConnexion("refresh-refuse");
                        }
                        // After a definitive refusal, the stored account session is forgotten
                        // whether or not a fallback follows.
                        UI2CompteAppareil.OublierLaSessionDeCompte(out _);
                        // The device-file login is tried only when native credentials exist and
                        // the deletion mark is not alive at this moment. Otherwise the login
                        // screen takes over.
                        if (useNativeLogin && !marque.Vivante(DateTime.UtcNow))
                        {
                            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=session-expiree cause=" + FailureOf(auth, "refresh-refuse") + " consequence=repli-sur-le-fichier-d-appareil");
                            parLeFichier = true;
                        }
                        else
                        {
                            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=session-expiree cause=" + FailureOf(auth, "refresh-refuse") + " consequence=l-ecran-de-connexion-reprend-la-main");
                            yield return SansSession();
                            yield break;
                        }
                    }
                    else
                    {
                        // An accepted refresh proves the account is alive, so the deletion mark is
                        // forgotten both under this session id and under the empty id.
                        if (marque.Existe)
                        {
                            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH marque-de-suppression=levee cause=refresh-accepte-la-famille-vit consequence=aucune-demande-en-attente");
                            UI2CompteAppareil.OublierLaMarqueDeSuppression(sessionLueId, out _);
                            UI2CompteAppareil.OublierLaMarqueDeSuppression(string.Empty, out _);
                        }
                        // The session id, type and persistence flag are set before the tokens are
                        // adopted, because the snapshot step later uses sessionPersistante to
                        // persist the refresh token.
                        sessionAccountId = sessionLueId;
                        sessionAccountType = sessionLueType;
                        sessionPersistante = true;
                        AdopterLesJetons(couple.access_token, couple.refresh_token, false, memeFamille, sessionLueId, null);
                        // The success is recorded before the gate is released with a positive
                        // outcome.
                        porteDuRafraichissement.NoterUnSucces();
                        porteDuRafraichissement.Rendre(true);
                        porteTenue = false;
                        // The first-use probe runs only when a refresh POST was actually sent. On
                        // the adopt path, envoiDeLaReprise is still NaN.
                        if (!double.IsNaN(envoiDeLaReprise))
                            LancerLaSondeDuPremierUsage("reprise");
                        sessionEntreeEnMemoire = couple;
                        bootAccountId = sessionLueId;
                        bootAccountType = sessionLueType;
                    }
                }
                finally
                {
                    // This releases the gate on any exit that still holds it, with a failure
                    // outcome.
                    if (porteTenue) porteDuRafraichissement.Rendre(false);
                }
            }
            else if (useNativeLogin)
            {
                // Native credentials with no account session go straight to the device-file login.
                parLeFichier = true;
            }

            if (parLeFichier)
            {
                yield return Send("POST", "/auth/login",
                    JsonUtility.ToJson(new LoginRequest { identifier = loginIdentifier, password = loginPassword }), null,
                    value => auth = value);
                // A response that does not parse or whose session is invalid counts as a failed
                // login.
                if (!TryParse(auth, out SessionResponse sessionResponse) || !SessionValide(sessionResponse))
                {
                    // Un VRAI refus des identifiants du fichier : l'écran de
                    // connexion reprend la main.
                    if (RefusDesIdentifiantsDuFichier(auth))
                    {
                        yield return SansSession();
                        yield break;
                    }
                    yield return EchouerEnLisantLesCapacites(FailureOf(auth, "native-login-failed"));
                    yield break;
                }
                // This session is not persisted, so PublierLInstantane will not write a refresh
                // token for it. bootAccountId stays empty until the account read supplies it.
                UI2SuppressionAnnulee.NoterUneSessionRecue(sessionResponse.deletion_request_cancelled, "boot/auth/login", null);
                sessionEntreeEnMemoire = sessionResponse;
                sessionPersistante = false;
                AdopterLesJetons(sessionResponse.access_token, sessionResponse.refresh_token, false, false, null, loginIdentifier);
                // The origin is set after AdopterLesJetons and marks this session as coming from
                // the device file.
                origineDeLaSession = OrigineDeSession.FichierDAppareil;
                bootAccountType = "full";
            }
            else if (!aUneSessionDeCompte)
            {
                var guestBody = string.IsNullOrEmpty(guestDeviceToken)
                    ? "{}"
                    : JsonUtility.ToJson(new GuestRequest { device_token = guestDeviceToken });
                yield return Send("POST", "/auth/guest",
                    guestBody, null,
                    value => auth = value);
                if (!TryParse(auth, out GuestSessionResponse guestSession) || !SessionValide(guestSession))
                {
                    yield return EchouerEnLisantLesCapacites(FailureOf(auth, "guest-auth-failed"));
                    yield break;
                }
                UI2SuppressionAnnulee.NoterUneSessionRecue(guestSession.deletion_request_cancelled, "boot/auth/guest", guestSession.account_id);
                sessionEntreeEnMemoire = guestSession;
                bootAccountId = guestSession.account_id;
                bootAccountType = guestSession.account_type;
                sessionPersistante = false;
                AdopterLesJetons(guestSession.access_token, guestSession.refresh_token, false, false, guestSession.account_id, null);
                // The guest account id and the returned device token are stored for the next boot.
                // A storage failure is only logged, and the session stays online.
                if (!UI2CompteAppareil.TryRecordGuestSession(guestSession.account_id, guestSession.device_token, out var persistenceError))
                    Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH persistence=failed cause=" + persistenceError);
            }

            // The token itself is never written to the log.
            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=online account=" + (string.IsNullOrEmpty(bootAccountId) ? "pending-/me" : bootAccountId) + " type=" + bootAccountType + " token=non-journalise");

            // Publication runs first, then any sanction is processed under the "boot" label.
            yield return PublierLInstantane(bootAccountId, bootAccountType);
            yield return TraiterUneSanctionEventuelle("boot");
        }

        /// <summary>
        /// Capabilities and the account are read one after the other before the domain reads,
        /// because the account read supplies the id and type used afterwards. Every domain is
        /// declared loading first, so the UI shows loading states throughout.
        /// </summary>
        private IEnumerator PublierLInstantane(string accountId, string accountType)
        {
            TypeDeCompte = accountType ?? string.Empty;
            UI2EtatsDeDomaine.DeclarerTous(UI2EtatsDeDomaine.Etat.EnChargement, string.Empty);
            UI2EtatsDeDomaine.SignalerUnChangement();
            UI2BackendSnapshot snapshot = new UI2BackendSnapshot { IsOnline = true, AccountId = accountId, AccountType = accountType };
            yield return LireCapabilities(snapshot);
            yield return LireCompte(snapshot);
            // The account id of the in-memory session is recorded only once, and only when a token
            // exists, the account loaded, and the id passes IdentifiantServeurValide.
            if (compteDeLaSessionEnMemoire.Length == 0
                && !string.IsNullOrEmpty(accessToken)
                && snapshot.AccountLoaded
                && IdentifiantServeurValide(snapshot.AccountId))
            {
                compteDeLaSessionEnMemoire = snapshot.AccountId;
            }

            // Les lectures des domaines avancent ensemble, dans le budget
            // d'hydratation ; celles qui le dépassent sont drainées après la
            // publication.
            float hydratationLimite = Time.realtimeSinceStartup + BudgetDHydratationSecondes;
            // Fourteen reads share a single budget. Each element is wrapped in a LectureEnVol and
            // advanced step by step, not run one after another.
            var HL1B2_hydratation = new IEnumerator[]
            {
                LireWallet(snapshot), LireProgression(snapshot), LireProfil(snapshot), LireClassement(snapshot), LireBoutique(snapshot),
                LireCosmetiquesEtInventaire(snapshot), LireSaison(snapshot), LireQuetes(snapshot), LireAnnonces(snapshot), LireLesRecus(snapshot),
                LireLesCreaturesDeStudio("hydratation"), LireLEntrainementDesBots(snapshot), LireCalendrierRetour(snapshot), LireSucces(snapshot)
            };
            var HL1B2_vol = new LectureEnVol[HL1B2_hydratation.Length];
            int HL1B2_lus = 0;
            bool HL1B2_lancées = false;
            // If the capabilities and account reads already used up the whole budget, no domain
            // read is started. HL1B2_lancées stays false, so nothing is drained later, and the
            // loading domains are closed as shortened.
            if (Time.realtimeSinceStartup >= hydratationLimite)
            {
                UI2EtatsDeDomaine.CloreLesChargements("hydratation-ecourtee");
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_BOOT hydratation=ecourtee lus=0/" + HL1B2_hydratation.Length + " budget=" + BudgetDHydratationSecondes + "s consequence=domaines-restants-indisponibles");
            }
            else
            {
                HL1B2_lancées = true;
                for (int index = 0; index < HL1B2_hydratation.Length; index++) HL1B2_vol[index] = new LectureEnVol(HL1B2_hydratation[index]);
                // Each pass steps every unfinished read once and then waits a frame. Example: with
                // a 5 s budget and one slow read, the loop stops after about 5 s with lus=13 of
                // 14.
                while (HL1B2_lus < HL1B2_hydratation.Length && Time.realtimeSinceStartup <= hydratationLimite)
                {
                    HL1B2_lus = AvancerToutesLesLectures(HL1B2_vol);
                    if (HL1B2_lus < HL1B2_hydratation.Length) yield return null;
                }
                // The unfinished domains are closed now so the first snapshot does not show them
                // as still loading. The draining below then finishes them.
                if (HL1B2_lus < HL1B2_hydratation.Length)
                {
                    UI2EtatsDeDomaine.CloreLesChargements("hydratation-ecourtee");
                    Debug.LogWarning("[BBBUI2] UI2_BACKEND_BOOT hydratation=ecourtee lus=" + HL1B2_lus + "/" + HL1B2_hydratation.Length + " budget=" + BudgetDHydratationSecondes + "s consequence=domaines-restants-indisponibles");
                }
            }
            // A non-empty account type from the account read replaces the type requested at boot.
            if (!string.IsNullOrEmpty(snapshot.AccountType)) TypeDeCompte = snapshot.AccountType;

            // Only a persistent session, which is the resumed account session, saves the refresh
            // token, under the id and type from the account read. An empty type is stored as
            // "full".
            if (sessionPersistante && !string.IsNullOrEmpty(snapshot.AccountId))
            {
                sessionAccountId = snapshot.AccountId;
                sessionAccountType = string.IsNullOrEmpty(TypeDeCompte) ? "full" : TypeDeCompte;
                PersisterLeRefresh();
            }
            // Domains that ended without a verdict are closed before the snapshot is applied, so
            // none stays in the loading state.
            UI2EtatsDeDomaine.CloreLesChargements("lecture-sans-verdict");
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
            Debug.Log("[BBBUI2] UI2_BACKEND_BOOT domaines " + UI2EtatsDeDomaine.Resume());
            Debug.Log("[BBBUI2] UI2_BACKEND_BOOT status=online account=" + snapshot.AccountId
                + " wallet=" + (snapshot.WalletLoaded ? 1 : 0) + " profile=" + (snapshot.StatsLoaded ? 1 : 0)
                + " leaderboard=" + (snapshot.LeaderboardLoaded ? 1 : 0) + " shop=" + (snapshot.ShopLoaded ? 1 : 0) + " season=" + (snapshot.SeasonLoaded ? 1 : 0)
                + " quests=" + (snapshot.QuestsLoaded ? 1 : 0));
            UI2Auth.SignalerUnChangement();

            // Draining happens only if reads were started and some were unfinished. It has no time
            // limit, and afterwards the snapshot is applied again so late domains reach the UI.
            if (!HL1B2_lancées || HL1B2_lus >= HL1B2_hydratation.Length) yield break;
            int HL1B2_drainés = HL1B2_lus;
            while (HL1B2_drainés < HL1B2_hydratation.Length)
            {
                HL1B2_drainés = AvancerToutesLesLectures(HL1B2_vol);
                if (HL1B2_drainés < HL1B2_hydratation.Length) yield return null;
            }
            UI2EtatsDeDomaine.CloreLesChargements("lecture-sans-verdict");
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
            Debug.Log("[BBBUI2] UI2_BACKEND_BOOT hydratation=drainee-apres-budget domaines " + UI2EtatsDeDomaine.Resume());
        }

        /// <summary>
        /// A null or finished read counts as done without being stepped. Every other read is
        /// stepped once. Example: 14 reads, 9 already done and 2 finishing on this step gives 11.
        /// </summary>
        private static int AvancerToutesLesLectures(LectureEnVol[] vol)
        {
            int compte = 0;
            for (int index = 0; index < vol.Length; index++)
            {
                if (vol[index] == null || vol[index].Finie) { compte++; continue; }
                vol[index].Avancer();
                if (vol[index].Finie) compte++;
            }
            return compte;
        }

        /// <summary>
        /// Clears the tokens, lifts the backoff, revokes the session authority and resets the
        /// account, sanction and persistence fields. It then reports SansSessionRaison and reads
        /// the public capabilities. It calls no UI2CompteAppareil method, so the stored session
        /// files are left as they are.
        /// </summary>
        private IEnumerator SansSession()
        {
            accessToken = null;
            refreshToken = null;
            // La session tombée lève le recul.
            porteDuRafraichissement.OublierLeRecul();
            SolvedexOnlineSessionAuthority.Revoquer("sans-session");
            FrontiereDeConnexion("sans-session");
            origineDeLaSession = OrigineDeSession.Aucune;
            OublierLeMotDePasseEnDoute();
            TypeDeCompte = string.Empty;
            CompteSanctionne = false;
            CodeDeSanction = string.Empty;
            sessionPersistante = false;
            sessionAccountId = string.Empty;
            sessionAccountType = string.Empty;
            UI2Stubs.AppliquerEchecBackend(SansSessionRaison);
            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH status=aucune-session consequence=l-ecran-de-connexion-propose-connexion-inscription-invite");
            yield return LireLesCapacitesPubliques();
        }

        /// <summary>
        /// This is used where the session is kept but the boot cannot go online. The reason is
        /// recorded first, then the login screen receives the public capabilities.
        /// </summary>
        private IEnumerator EchouerEnLisantLesCapacites(string raison)
        {
            Echouer(raison);
            yield return LireLesCapacitesPubliques();
        }

        // Les capacités publiques sont lues sans session, pour que l'écran de
        // connexion sache ce que le serveur propose.
        private IEnumerator LireLesCapacitesPubliques()
        {
            // Without a base URL no request is made; listeners are only told that the state
            // changed.
            if (string.IsNullOrEmpty(baseUrl))
            {
                UI2Auth.SignalerUnChangement();
                yield break;
            }
            UI2BackendClient.HttpResult result = null;
            yield return Send("GET", "/capabilities", null, null, value => result = value);
            MesurerLaMiseAJour(result);
            UI2BackendCapabilities publique;
            // The capabilities count as read only when parsing and AppliquerCapacitesPubliques
            // both succeed. The refresh grace is recorded only in that case.
            if (TryParseCapabilities(result, out publique) && UI2Stubs.AppliquerCapacitesPubliques(publique))
            {
                NoterLaGraceDuServeur(result);
                Debug.Log("[BBBUI2] UI2_BACKEND_AUTH capacites-publiques=lues auth=" + (publique.auth ? 1 : 0) + " email_service=" + (publique.email_service ? 1 : 0) + " social_login=" + (publique.social_login ? 1 : 0));
            }
            else
            {
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH capacites-publiques=indisponibles cause=" + FailureOf(result, "invalid-json") + " consequence=l-inconnu-reste-ferme-avec-sa-raison");
            }
            // The announcements routine runs only when TryReserverLaLecture grants it. The change
            // signal is sent afterwards in every case.
            if (TryReserverLaLecture(false)) yield return AnnonceRoutine(null);
            UI2Auth.SignalerUnChangement();
        }

        // La grâce du refresh, lue sur la réponse du point de capacités : le
        // client s'y arme sans recompilation.
        private void NoterLaGraceDuServeur(UI2BackendClient.HttpResult result)
        {
            if (result == null || !result.Success) return; // un échec n'éteint pas la dernière parole entendue
            // If the announced grace is unchanged, nothing is recorded or logged. Example: 30 logs
            // the floor armed below the client bound, 120 logs the floor with a retry, and 0 logs
            // no floor.
            int grace = UI2PorteDuRafraichissement.LireLaGraceAnnoncee(result.Body);
            if (grace == porteDuRafraichissement.GraceDuServeurSecondes) return;
            porteDuRafraichissement.NoterLaGraceDuServeur(grace);
            Debug.Log("[BBBUI2] UI2_BACKEND_AUTH grace-du-refresh=" + grace + "s"
                + (grace <= 0
                    ? " consequence=panne-incertaine-sans-plancher"
                    : (grace < 100d
                        ? " consequence=plancher-arme-grace-plus-courte-que-la-borne-du-client"
                        : " consequence=plancher-et-relance-dans-la-grace")));
        }

        /// <summary>
        /// The route is the same as the public read, but it goes through Get. Success stores the
        /// capabilities, records the grace and starts cleanup of derived creations.
        /// </summary>
        private IEnumerator LireCapabilities(UI2BackendSnapshot snapshot)
        {
            UI2BackendClient.HttpResult result = null;
            yield return Get("/capabilities", value => result = value);
            MesurerLaMiseAJour(result);
            UI2BackendCapabilities capabilities;
            if (TryParseCapabilities(result, out capabilities))
            {
                snapshot.Capabilities = capabilities;
                NoterLaGraceDuServeur(result);
                Domaine("capabilities", true, "translated");
                DemanderLeMenageDesDerives("connexion");
            }
            else Domaine("capabilities", false, FailureOf(result, "invalid-json"));
        }

        /// <summary>
        /// When the account parses, the sanction is read from the same body before the domain is
        /// reported, so the sanction code appears in the detail. The device file is then reconciled
        /// with the snapshot.
        /// </summary>
        private IEnumerator LireCompte(UI2BackendSnapshot snapshot)
        {
            UI2BackendClient.HttpResult result = null;
            yield return Get(RouteDeLaSonde, value => result = value);
            if (ResultatValide(result) && UI2BackendContractParser.ParseAccount(result.Body, snapshot))
            {
                LireLaSanction(result.Body);
                Domaine("account", true, snapshot.AccountType + (CompteSanctionne ? " sanction=" + CodeDeSanction : string.Empty));
                ReconcilierLeFichierDAppareil(snapshot);
            }
            else Domaine("account", false, FailureOf(result, "invalid-payload"));
        }

        /// <summary>
        /// On failure, WalletLoaded is reset to false, so the snapshot never reports a wallet from
        /// a bad read.
        /// </summary>
        private IEnumerator LireWallet(UI2BackendSnapshot snapshot)
        {
            UI2BackendClient.HttpResult result = null;
            yield return Get("/me/wallet", value => result = value);
            if (ResultatValide(result) && UI2BackendContractParser.ParseWallet(result.Body, snapshot))
            {
                Domaine("wallet", true, "balances-valid");
            }
            else
            {
                snapshot.WalletLoaded = false;
                Domaine("wallet", false, FailureOf(result, "invalid-payload"));
            }
        }

        /// <summary>
        /// The progression is accepted only when xp, level and next_level_xp are all non-negative.
        /// Example: level=-1 marks the domain failed and leaves the snapshot unchanged. The level
        /// track is read from the same body.
        /// </summary>
        private IEnumerator LireProgression(UI2BackendSnapshot snapshot)
        {
            UI2BackendClient.HttpResult result = null;
            yield return Get("/me/progression", value => result = value);
            UI2BackendClient.ProgressionResponse progression;
            if (TryParse(result, out progression) && progression.xp >= 0 && progression.level >= 0 && progression.next_level_xp >= 0)
            {
                snapshot.ProgressionLoaded = true;
                snapshot.Xp = progression.xp;
                snapshot.Level = progression.level;
                snapshot.NextLevelXp = progression.next_level_xp;
                // La piste des niveaux : le reste du document.
                snapshot.PisteDesNiveaux = UI2RecompensesDeNiveau.Lire(result.Body);
                Domaine("progression", true, "level=" + progression.level);
            }
            else Domaine("progression", false, FailureOf(result, "invalid-payload"));
        }

        /// <summary>
        /// Stats and the first page of 20 history items are fetched one after the other. Both must
        /// be valid and parse together, so both domains succeed or both fail.
        /// </summary>
        private IEnumerator LireProfil(UI2BackendSnapshot snapshot)
        {
            UI2BackendClient.HttpResult statsResult = null;
            yield return Get("/me/stats", value => statsResult = value);
            UI2BackendClient.HttpResult historyResult = null;
            yield return Get("/me/match-history?page=1&page_size=20", value => historyResult = value);
            if (ResultatValide(statsResult) && ResultatValide(historyResult)
                && UI2BackendContractParser.ParseProfile(statsResult.Body, historyResult.Body, snapshot))
            {
                Domaine("profile-stats", true, "matches=" + snapshot.FfaMatches);
                Domaine("match-history", true, "items=" + snapshot.HistoryCount);
            }
            else
            {
                Domaine("profile-stats", false, FailureOf(statsResult, "invalid-payload"));
                Domaine("match-history", false, FailureOf(historyResult, "invalid-payload"));
            }
        }
        /// <summary>
        /// The ranked modes are recorded with their count on success and as failed otherwise.
        /// </summary>
        private IEnumerator LireModesClasses(UI2BackendSnapshot snapshot)
        {
            HttpResult result = null; yield return Get("/ranked/modes", value => result = value);
            if (ResultatValide(result) && UI2BackendContractParser.ParseRankedModes(result.Body, snapshot))
                Domaine("ranked-modes", true, "modes=" + snapshot.RankedModes.Count);
            else Domaine("ranked-modes", false, FailureOf(result, "invalid-payload"));
        }

        // Retient le palier, le rang et la cote d’un mode pour l’aperçu de
        // la ligne : le rang est le vôtre s’il est classé.
        private static void RetenirLeRangDuMode(UI2BackendSnapshot snapshot, string mode, LeaderboardItem moi)
        {
            // The entry for the mode is created on first use. When the player is unranked, only
            // the flags are cleared; PalierCle, Cote and Parties keep their earlier values.
            if (snapshot == null || string.IsNullOrEmpty(mode)) return;
            UI2BackendRangDeMode rang = snapshot.RangDuMode(mode);
            if (rang == null) { rang = new UI2BackendRangDeMode { Mode = mode }; snapshot.RangsParMode.Add(rang); }
            if (moi == null)
            {
                // Hors du classement : aucune cote ne se prétend.
                rang.ClassementServi = false;
                rang.CoteServie = false;
                return;
            }
            rang.ClassementServi = true;
            // A missing tier or tier key gives an empty tier key, not null.
            rang.PalierCle = moi.tier != null && moi.tier.key != null ? moi.tier.key : string.Empty;
            rang.CoteServie = true;
            rang.Cote = moi.rating_points;
            rang.Parties = moi.games_played;
        }

        // Le rang et la cote de VOTRE ligne pour un mode classé.
        private IEnumerator LireMonRangDuMode(UI2BackendSnapshot snapshot, string mode)
        {
            HttpResult result = null;
            yield return Get("/leaderboard?mode=" + UnityWebRequest.EscapeURL(mode) + "&page=1&page_size=1", value => result = value);
            LeaderboardResponse page;
            RetenirLeRangDuMode(snapshot, mode, TryParse(result, out page) ? page.current_player : null);
        }

    }
}
