/*
 * Turns UI requests into queued backend coroutines for the first-steps state, the party, the
 * owner's gallery, content reports, payments, cosmetic package downloads and cosmetic placement
 * writes. Most public entry points only start a routine wrapped by EnFile, or by EnFileDesPaquets
 * for packages, so each request waits its turn. The private routine runs its checks when it
 * actually runs, sends through Get or SendAvecRotation, and passes a typed result to the caller's
 * callback through one of the Rendre helpers. Party and payment routines capture a session
 * identity before sending and check it again after the response, so a reply that arrives after the
 * session was replaced becomes a refusal or an interruption. Failures are reported as typed
 * results that separate transport loss from a refusal of the content, not as empty data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.Networking;
using UI2Loadout = SOLVEDEX.UI2.UI2Loadout;
using UI2Paiement = SOLVEDEX.UI2.UI2Paiement;
using UI2PaiementContrat = SOLVEDEX.UI2.UI2PaiementContrat;
using System.Threading.Tasks;
using UI2Cosmetiques = SOLVEDEX.UI2.UI2Cosmetiques;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.CreationDerivatives;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Demande la lecture des premières minutes du compte, si la session
        /// est vivante ; la requête passe par la file.
        /// </summary>
        public bool LireLesPremieresMinutes(string compte, int generation)
        {
            // Returns false without queuing anything when the component is inactive or the session
            // is not live, so the bool tells the caller whether a read was actually scheduled.
            if (!isActiveAndEnabled || !SessionVivante) return false;
            StartCoroutine(EnFile(LireLesPremieresMinutesRoutine(compte, generation)));
            return true;
        }

        private IEnumerator LireLesPremieresMinutesRoutine(string compte, int generation)
        {
            // This guard is evaluated when the queued routine reaches its turn, not when it was
            // queued. If it fails, Recevoir is never called for this request.
            if (!PeutEnvoyerLesPremieresMinutes(compte, generation)) yield break;
            // The revision is read before the request goes out, so Recevoir gets the revision that
            // was current at send time along with the account and generation.
            int revision = UI2PremieresMinutes.Revision;
            HttpResult reponse = null;
            yield return Get("/me/first-steps", (value) => { reponse = value; });
            // A missing result counts as a failure with a null body, so Recevoir always gets a
            // success flag and a body it can inspect.
            UI2PremieresMinutes.Recevoir(
                compte, generation, revision,
                reponse != null && reponse.Success,
                reponse != null ? reponse.Body : null);
        }

        public bool EcrireLesPremieresMinutes(string compte, int generation, int revision, string action, int page)
        {
            if (!isActiveAndEnabled || !SessionVivante) return false;
            // The body is serialized at call time, with the page sent as the step field.
            string corps = JsonUtility.ToJson(new GestePremieresMinutes { action = action, step = page });
            StartCoroutine(EnFile(EcrireLesPremieresMinutesRoutine(compte, generation, revision, corps)));
            return true;
        }

        /// <summary>
        /// Nomme qui mène l'escouade. Cet appel n'est que le cordon backend,
        /// pas l'interface du demandeur.
        /// </summary>
        public void NommerMeneurEscouade(string id, Action<UI2VerdictSocial> fini)
        {
            // Passes the member id as the target and no key, with null as the fourth argument of
            // DemanderEscouade.
            DemanderEscouade("POST", "/me/party/leader", id, null, fini);
        }

        /// <summary>
        /// Transport nu de l'escouade. Il ne décide rien du dialogue.
        /// </summary>
        public IEnumerator RequeteEscouade(string methode, string route, string cible, string clef, Action<UI2VerdictSocial> fini)
        {
            // The generation is read when the enumerator is created, but the iterator body only
            // starts on its first MoveNext. If the session changes in between, the first check in
            // the routine refuses the request.
            return RequeteEscouadePourGeneration(methode, route, cible, clef, fini, UI2Stubs.GenerationDeSession);
        }

        /// <summary>
        /// Checks the generation both before sending and after the reply. An out-of-date request
        /// ends with the non-retryable account_required refusal, whichever step detects it.
        /// </summary>
        private IEnumerator RequeteEscouadePourGeneration(string methode, string route, string cible, string clef, Action<UI2VerdictSocial> fini, int generation)
        {
            // Une requête d'une session déjà remplacée ne règle rien.
            if (generation != UI2Stubs.GenerationDeSession)
            {
                Rendre(fini, UI2VerdictSocial.Refus("account_required", false));
                yield break;
            }
            // The party capability is checked before any account check, so a disabled feature is
            // reported as party_disabled even for a guest.
            if (!UI2Capabilities.IsAvailable("party"))
            {
                Rendre(fini, UI2VerdictSocial.Refus("party_disabled", false));
                yield break;
            }
            // Sans transport de banc, il faut un compte complet connecté.
            if (TransportEscouadePourBanc == null && (string.IsNullOrEmpty(accessToken) || TypeDeCompte != "full"))
            {
                // Reached only when there is no bench transport and the access token is missing or
                // the account type is not exactly "full".
                Rendre(fini, UI2VerdictSocial.Refus("account_required", false));
                yield break;
            }

            // A body is sent only when a target is given. A null target, as for reads or leaving,
            // sends no body.
            string corps = cible == null ? null : JsonUtility.ToJson(new PartyTarget { solvedex_id = cible });
            ReponseEscouade reponse = null;
            if (TransportEscouadePourBanc != null)
            {
                // The bench transport replaces HTTP entirely and answers synchronously, so this
                // branch completes without yielding.
                reponse = TransportEscouadePourBanc(methode, route, corps, clef);
            }
            else
            {
                HttpResult http = null;
                // A missing result or a transport error collapses into a null reponse, which is
                // turned into a retryable backend_unreachable refusal below.
                yield return SendAvecRotation(methode, route, corps, clef, (value) => { http = value; });
                reponse = http == null || http.ErreurDeTransport
                    ? null
                    : new ReponseEscouade { statut = http.Status, corps = http.Body, retryAfter = http.RetryAfter };
            }
            // This second check covers a session that was replaced while the request was in
            // flight. It runs before the reply is applied to any local party state.
            if (generation != UI2Stubs.GenerationDeSession)
            {
                Rendre(fini, UI2VerdictSocial.Refus("account_required", false));
                yield break;
            }
            if (reponse == null)
            {
                // Refused as retryable, because no HTTP status was obtained.
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }

            // Refus normal = réponse valide typée (rien d'optimiste côté
            // appelant).
            if (reponse.statut < 200 || reponse.statut >= 300)
            {
                // The service error in the body is mapped to a party reason. account_blocked is
                // reported to the caller as recipient_unavailable.
                string raison = UI2Escouade.RaisonDuRefus(SolvedexOnlineServicePrimitives.ReadServiceError(reponse.corps));
                if (raison == "account_blocked") raison = "recipient_unavailable";
                // Invitation disparue, expirée ou devenue impossible : on retire
                // seulement l'invitation visée par CETTE route.
                if (reponse.statut == 410 || raison == "party_invitation_not_found" ||
                    raison == "party_invitation_expired" || raison == "party_invite_not_friend" ||
                    raison == "party_not_found" || raison == "recipient_unavailable") RetirerInvitationDeRoute(route);
                // Après un geste refusé, les invitations sont relues.
                if (methode != "GET") UI2SocialEnDirect.Demander("escouade-invitations");
                // A 429 carries the server's retryAfter delay. Any other status is retryable only
                // from 500 up, so a 503 gives Refus(raison, true) and a 404 gives Refus(raison,
                // false).
                Rendre(fini, reponse.statut == 429 ? UI2VerdictSocial.RefusAvecDelai(raison, reponse.retryAfter) : UI2VerdictSocial.Refus(raison, reponse.statut >= 500));
                yield break;
            }

            // parse starts as true, so routes matched by no branch below, such as a dismiss,
            // succeed with an empty status. statutRendu is filled only by the invitation POST.
            bool parse = true;
            string statutRendu = string.Empty;
            if (methode == "GET" && route == "/me/party/invitations")
            {
                // Parsing receives both the realtime clock and the UTC wall clock, and the third
                // output is discarded. The local lists are replaced only if parsing succeeds.
                parse = UI2BackendContractParser.ParsePartyInvitationsCompletes(reponse.corps, Time.realtimeSinceStartupAsDouble, DateTime.UtcNow,
                    out UI2Escouade.Invitation[] recues, out UI2Escouade.InvitationSortante[] envoyees, out _);
                if (parse) UI2Escouade.PoserLesInvitations(recues, envoyees, Time.realtimeSinceStartupAsDouble);
            }
            else if (methode == "POST" && route == "/me/party/invitations")
            {
                // Only a successful parse records the acknowledgement and takes its status, with a
                // null status becoming an empty string.
                parse = UI2BackendContractParser.ParseAccuseInvitation(reponse.corps, Time.realtimeSinceStartupAsDouble, DateTime.UtcNow, out var accuse);
                if (parse)
                {
                    UI2Escouade.PoserLAccuse(accuse, Time.realtimeSinceStartupAsDouble);
                    statutRendu = (accuse != null ? accuse.status : null) ?? string.Empty;
                }
                // A re-read of the invitations is requested after every invitation POST, whether
                // or not its body could be parsed.
                UI2SocialEnDirect.Demander("escouade-invitations");
            }
            else if ((methode == "GET" && route == "/me/party") ||
                     route.EndsWith("/accept") || route.EndsWith("/leader"))
            {
                // accept and leader replies carry a party body and are parsed like GET /me/party.
                // Only the route suffix is tested here, not the method.
                parse = UI2BackendContractParser.ParseParty(reponse.corps, out var groupe);
                if (parse) UI2Escouade.Poser(groupe);
            }
            else if (methode == "DELETE" && route == "/me/party")
            {
                // Leaving clears the local party without reading the reply body.
                UI2Escouade.Poser(null);
            }
            // Removing the received invitation after accept or dismiss depends on parse, so a
            // reply that could not be read leaves that invitation in place.
            if (parse)
            {
                // Accepter ou écarter retire l'invitation reçue, seulement
                // après une réponse acceptée.
                if (route.EndsWith("/accept") || route.EndsWith("/dismiss")) RetirerInvitationDeRoute(route);
            }
            // Après un geste, la prochaine lecture de l'escouade est avancée.
            if (methode != "GET") UI2BattementSocial.RaccourcirLAttenteEscouade();
            // A successful status with an unreadable body becomes a retryable capability_unknown
            // refusal.
            Rendre(fini, parse ? UI2VerdictSocial.SuccesAvecStatut(statutRendu) : UI2VerdictSocial.Refus("capability_unknown", true));
        }

        /// <summary>
        /// Example: "/me/party/invitations/abc%20d/accept".Split('/') gives six segments, the first
        /// one empty, and segments[4] unescapes to "abc d". Routes with any other segment count
        /// remove nothing.
        /// </summary>
        private static void RetirerInvitationDeRoute(string route)
        {
            // Forme attendue : /me/party/<collection>/<id_encodé>/<action>
            var segments = route.Split('/');
            if (segments.Length == 6)
                UI2Escouade.RetirerInvitation(Uri.UnescapeDataString(segments[4]));
        }

        /// <summary>
        /// Galerie du propriétaire : transport nu bâti sur le même rail
        /// que le statut social. Tout échec (session absente, réseau,
        /// contrat) rend une page d'ÉCHEC typée — jamais une galerie
        /// vide qui mentirait sur des œuvres qui existent encore.
        /// </summary>
        public void LireLaGalerie(UI2Galerie.Demande demande, Action<UI2Galerie.Page> fini)
        {
            // File AU LIEU de StartCoroutine direct : la requête attend son tour.
            StartCoroutine(EnFile(GalerieRoutine(demande, fini)));
        }

        /// <summary>
        /// Every outcome is delivered as a page through the Rendre overload for pages.
        /// </summary>
        private IEnumerator GalerieRoutine(UI2Galerie.Demande demande, Action<UI2Galerie.Page> fini)
        {
            // The session is checked when the queued routine runs. Its absence is marked as a
            // transport failure.
            if (!SessionVivante)
            {
                Rendre(fini, EchecDeGalerie(true, "session-absente"));
                yield break;
            }

            HttpResult reponse = null;
            // The route, including its paging, comes from UI2Galerie.RouteDeLaPage for this
            // request.
            yield return SendAvecRotation("GET", UI2Galerie.RouteDeLaPage(demande), null, null, (value) => { reponse = value; });

            if (reponse == null || reponse.ErreurDeTransport)
            {
                // Uses the result's failure text, or "network-error" when no result came back at
                // all.
                Rendre(fini, EchecDeGalerie(true, reponse != null ? reponse.Failure : "network-error"));
                yield break;
            }
            if (!reponse.Success)
            {
                // An HTTP refusal is marked as not a transport failure. With no failure code, the
                // reason becomes "gallery-" plus the status, for example "gallery-404".
                string raisonDeRefus = reponse.Failure ?? string.Empty;
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_GALERIE_HTTP page status=" + reponse.Status + " raison=" + (raisonDeRefus.Length > 0 ? raisonDeRefus : "(sans code)"));
                Rendre(fini, EchecDeGalerie(false, raisonDeRefus.Length > 0 ? raisonDeRefus : "gallery-" + reponse.Status));
                yield break;
            }

            // A contract failure is logged through UI2LectureStricte and reported as a transport
            // failure whose reason is the parser's reason prefixed with "dto:".
            if (!UI2GalerieContrat.LirePage(reponse.Body, out var page, out var raisonDeRefusContrat))
            {
                // Le serveur a répondu mais son DTO ne respecte pas le contrat :
                // ÉCHEC typé avec raison, pas une galerie vide.
                UI2LectureStricte.Journaliser("gallery", raisonDeRefusContrat);
                Rendre(fini, EchecDeGalerie(true, "dto:" + raisonDeRefusContrat));
                yield break;
            }
            Rendre(fini, page);
        }

        /// <summary>
        /// Signale un contenu : le corps est bâti depuis le rapport au
        /// moment d'envoyer. Le verdict est celui d'un geste.
        /// </summary>
        public void SignalerUnContenu(string clef, UI2Galerie.Rapport rapport, Action<UI2Creation.Reponse> fini)
        {
            // Queued like the gallery read. The report body is not built until the routine runs.
            StartCoroutine(EnFile(SignalementRoutine(clef, rapport, fini)));
        }

        private IEnumerator SignalementRoutine(string clef, UI2Galerie.Rapport rapport, Action<UI2Creation.Reponse> fini)
        {
            // The session is checked when the routine runs. Its absence is reported as a retryable
            // failure.
            if (!SessionVivante)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("session-absente", true));
                yield break;
            }
            // Un contenu sans forme connue ne peut PAS être signalé : l'échec
            // est typé et définitif.
            if (UI2ContenuDescripteur.SorteDeLIdentifiant(rapport.identifiant) == UI2ContenuDescripteur.Sorte.Aucune)
            {
                // The identifier's kind is resolved from the report. Aucune ends the report with a
                // non-retryable failure before anything is sent.
                Rendre(fini, UI2Creation.Reponse.Echouee("contenu-hors-forme", false));
                yield break;
            }
            HttpResult reponse = null;
            // The body is built from the report only at this moment, and the caller's key is
            // forwarded with it.
            yield return SendAvecRotation("POST", "/reports/v1/generated_content", UI2GalerieContrat.CorpsDUnSignalement(rapport), clef, (value) => { reponse = value; });
            // The result, which may be null, is turned into a gesture verdict labelled
            // "signalement".
            Rendre(fini, VerdictDUnGeste(reponse, "signalement"));
        }

        /// <summary>
        /// Builds a failed page that consumers can use like any other: refus is never null, the
        /// entry list is empty but allocated, and the position reads as page 0 of 1.
        /// </summary>
        private static UI2Galerie.Page EchecDeGalerie(bool transport, string refus)
        {
            return new UI2Galerie.Page
            {
                succes = false,
                transport = transport,
                refus = refus ?? string.Empty,
                fiches = new List<UI2Galerie.Fiche>(),
                page = 0,
                pages = 1,
            };
        }

        /// <summary>
        /// A null callback is ignored.
        /// </summary>
        private static void Rendre(Action<UI2Galerie.Page> fini, UI2Galerie.Page page)
        {
            if (fini != null) fini(page);
        }

        /// <summary>
        /// Programme le ménage des dérivés (occasion : source courante,
        /// génération des contenus retirés, magasin du lecteur).
        /// </summary>
        private void DemanderLeMenageDesDerives(string source)
        {
            // Rien sans mode capable, jeton ou adresse du backend.
            if (!CreationDerivativesPolitique.ModeCapable
                || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(baseUrl)) return;
            // Occasion receives the source, the current withdrawn-content generation, this client
            // and the reader's store. A null routine means there is nothing to start.
            var routine = menageDesDerives.Occasion(source, SolvedexContenuRetire.Generation, this,
                CreationDerivativesLecteur.Magasin);
            if (routine != null) StartCoroutine(routine);
        }

        /// <summary>Identité de session : génération UI en haut, génération
        /// de l'autorité de session en bas.</summary>
        public static long IdentiteDeSession
            => ((long)UI2Stubs.GenerationDeSession << 32) |
               (uint)SolvedexOnlineSessionAuthority.Generation;

        // — Paiement —
        /// <summary>
        /// Offres + wallet pour la vitrine. L'identité de session est
        /// vérifiée de nouveau APRÈS la réponse.
        /// </summary>
        public void LireLesOffres(Action<UI2PaiementContrat.Reponse> fini)
        {
            // The identity packs two generations into one value: for example, UI generation 3 and
            // authority generation 7 give (3 << 32) | 7 = 12884901895. The uint cast keeps a
            // negative authority value from sign-extending into the high half. The identity is
            // captured here, before queuing.
            long identite = IdentiteDeSession;
            // The offers route goes through AvecLaCoquille before it is read with the identity
            // captured above.
            StartCoroutine(EnFile(LectureDePaiement(AvecLaCoquille("/payments/offers"), identite, fini)));
        }

        public void CreerLaCommande(string corps, string cle, Action<UI2PaiementContrat.Reponse> fini)
        {
            // The identity is captured at call time, so an order queued behind other work is still
            // tied to the session that requested it.
            long identite = IdentiteDeSession;
            StartCoroutine(EnFile(CreationDeCommande(corps, cle, identite, fini)));
        }

        public void LireLaCommande(string id, Action<UI2PaiementContrat.Reponse> fini)
        {
            long identite = IdentiteDeSession;
            // A null id becomes an empty string, and the id is escaped into the path.
            StartCoroutine(EnFile(LectureDePaiement("/payments/orders/" + Uri.EscapeDataString(id ?? string.Empty), identite, fini)));
        }

        /// <summary>Historique des commandes du payeur (curseur opaque).</summary>
        public void LireLHistorique(string avant, int limite, Action<UI2PaiementContrat.Reponse> fini)
        {
            // The limit is clamped to 1..50 and written with the invariant culture, so 0 becomes 1
            // and 200 becomes 50. The before cursor is added, escaped, only when it is not empty.
            var route = "/me/payments/orders?limit=" +
                Math.Max(1, Math.Min(50, limite)).ToString(CultureInfo.InvariantCulture) +
                (string.IsNullOrEmpty(avant) ? "" : "&before=" + Uri.EscapeDataString(avant));
            long identite = IdentiteDeSession;
            StartCoroutine(EnFile(LectureDePaiement(route, identite, fini)));
        }

        // — Relevés paginés —
        public void LireLesFactures(string avant, int limite, Action<UI2PaiementContrat.Reponse> fini)
        {
            // Same clamping and cursor handling as the order history, on the documents route.
            var route = "/me/payments/documents?limit=" +
                Math.Max(1, Math.Min(50, limite)).ToString(CultureInfo.InvariantCulture) +
                (string.IsNullOrEmpty(avant) ? "" : "&before=" + Uri.EscapeDataString(avant));
            long identite = IdentiteDeSession;
            StartCoroutine(EnFile(LectureDePaiement(route, identite, fini)));
        }

        /// <summary>Fiche d'un relevé.</summary>
        public void LireUneFacture(string id, Action<UI2PaiementContrat.Reponse> fini)
        {
            long identite = IdentiteDeSession;
            // The document id is escaped the same way as an order id, with null becoming empty.
            StartCoroutine(EnFile(LectureDePaiement("/me/payments/documents/" + Uri.EscapeDataString(id ?? string.Empty), identite, fini)));
        }

        /// <summary>
        /// Delegates to UI2Paiement.OuvrirDansLeNavigateur and returns its result.
        /// </summary>
        public bool OuvrirLaPage(string adresse) => UI2Paiement.OuvrirDansLeNavigateur(adresse);

        /// <summary>
        /// Relecture du portefeuille et des offres après un paiement confirmé,
        /// pour une session vivante seulement.
        /// </summary>
        public void RelireLePortefeuilleApresUnPaiement()
        {
            // Nothing is reread, queued or logged without a live session.
            if (!SessionVivante) return;
            UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT relecture du portefeuille et des offres cause=paiement-confirme");
            // Only the wallet read goes through the queue. The offers refresh that follows is left
            // to UI2Paiement.
            StartCoroutine(EnFile(RelireLePortefeuille()));
            // Offres AUSSI.
            UI2Paiement.RafraichirLesOffres();
        }

        /// <summary>Relecture NON bloquante de la boutique après une décision DURABLE.</summary>
        public void RelireLaBoutique(string cause)
        {
            // Without a live session nothing is logged or queued. A null cause is logged as
            // "(aucune)".
            if (!SessionVivante) return;
            UnityEngine.Debug.Log("[BBBUI2] UI2_BOUTIQUE_RELECTURE cause=" + (cause ?? "(aucune)"));
            // File AU LIEU de StartCoroutine direct (comme galerie/signalement).
            StartCoroutine(EnFile(RelireLaVitrine()));
        }

        private IEnumerator RelireLaVitrine()
        {
            // The snapshot is compared by reference after the read. It is applied only if no other
            // snapshot replaced it in the meantime, and nothing happens when there is no snapshot.
            var snapshotAvant = UI2Stubs.BackendSnapshot;
            if (snapshotAvant == null) yield break;
            // VITRINE SEULE, puis application si l'instantané n'a pas changé.
            yield return LireBoutique(snapshotAvant);
            if (UI2Stubs.BackendSnapshot == snapshotAvant)
                UI2Stubs.AppliquerInstantaneBackend(snapshotAvant);
        }

        private IEnumerator LectureDePaiement(string route, long generation, Action<UI2PaiementContrat.Reponse> fini)
        {
            // The check before sending uses envoyee false. A non-null result means the identity
            // captured at call time no longer matches, and it is returned instead of sending.
            var rupt = UI2PaiementContrat.InterruptionDeSession(generation, IdentiteDeSession, envoyee: false);
            if (rupt != null) { Rendre(fini, rupt); yield break; }
            if (!SessionVivante)
            {
                // A session that is no longer live is reported as a 401 with an empty body,
                // without any request.
                Rendre(fini, new UI2PaiementContrat.Reponse { statut = 401, corps = string.Empty });
                yield break;
            }
            HttpResult resultat = null;
            yield return Get(route, (value) => { resultat = value; });
            // After the reply, a session change reported with envoyee true takes precedence over
            // the translated HTTP result.
            Rendre(
                fini,
                UI2PaiementContrat.InterruptionDeSession(generation, IdentiteDeSession, envoyee: true)
                    ?? Traduire(resultat));
        }

        private IEnumerator CreationDeCommande(string corps, string cle, long generation, Action<UI2PaiementContrat.Reponse> fini)
        {
            // Same check before sending as the reads. On a mismatch the log records envoyee=0,
            // meaning nothing was sent.
            var rupt = UI2PaiementContrat.InterruptionDeSession(generation, IdentiteDeSession, envoyee: false);
            if (rupt != null)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_PAIEMENT creation-interrompue cause=session-changee envoyee=0");
                Rendre(fini, rupt);
                yield break;
            }
            if (!SessionVivante)
            {
                Rendre(fini, new UI2PaiementContrat.Reponse { statut = 401, corps = string.Empty });
                yield break;
            }
            HttpResult resultat = null;
            // Identité d'intention = CLÉ D'IDEMPOTENCE fournie par l'appelant.
            // L'envoi n'est poursuivi que tant que la session reste la même.
            yield return SendAvecRotation("POST", "/payments/orders", corps, cle, (value) => { resultat = value; }, () => generation == IdentiteDeSession);
            // The send was given a predicate comparing the captured identity with the current one,
            // and the caller's key is forwarded as the request key. After the send, a session
            // change again takes precedence over the translated result.
            Rendre(
                fini,
                UI2PaiementContrat.InterruptionDeSession(generation, IdentiteDeSession, envoyee: true)
                    ?? Traduire(resultat));
        }

        private static UI2PaiementContrat.Reponse Traduire(HttpResult resultat)
        {
            // No result at all becomes a lost-transport response with default status and body.
            if (resultat == null) return new UI2PaiementContrat.Reponse { transportPerdu = true };
            // Copies the status, retryAfter and transport-error flag, and turns a null body into
            // an empty string.
            return new UI2PaiementContrat.Reponse
            {
                statut = resultat.Status,
                corps = resultat.Body ?? string.Empty,
                transportPerdu = resultat.ErreurDeTransport,
                retryAfter = resultat.RetryAfter,
            };
        }

        private static void Rendre(Action<UI2PaiementContrat.Reponse> fini, UI2PaiementContrat.Reponse reponse)
        {
            if (fini == null) return;
            // An exception thrown by the callback is logged with its type and message instead of
            // escaping into the coroutine.
            try { fini(reponse); }
            catch (Exception erreur) { UnityEngine.Debug.LogError("[BBBUI2] UI2_PAIEMENT rappel-en-erreur " + erreur.GetType().Name + ": " + erreur.Message); }
        }

        /// <summary>
        /// Paquet d'une pièce cosmétique : route résolue sur l'origine du
        /// backend, réception bornée, installation hors du fil principal.
        /// Le seul verdict positif est l'installation d'un dossier.
        /// </summary>
        public void TelechargerLePaquetDeCosmetique(UI2ContenuDescripteur descripteur, Action<UI2VerdictSocial> fini)
        {
            // Packages use their own queue, EnFileDesPaquets, not the general request queue.
            StartCoroutine(EnFileDesPaquets(PaquetDeCosmetiqueRoutine(descripteur, fini)));
        }

        private IEnumerator PaquetDeCosmetiqueRoutine(UI2ContenuDescripteur descripteur, Action<UI2VerdictSocial> fini)
        {
            // The id and the seal default to empty strings, so every note and log below has a
            // value.
            string id = descripteur.id ?? string.Empty, sceau = descripteur.packageSha256 ?? string.Empty;
            // The precondition failure is recorded through NoterUnRefusTemporaire, while the
            // verdict is a non-retryable backend_unreachable refusal.
            if (!descripteur.Valide || descripteur.sorte != UI2ContenuDescripteur.Sorte.Cosmetique ||
                string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(baseUrl))
            {
                // Échec de PRÉCONDITION : noté comme temporaire.
                UI2PaquetsDeCosmetique.NoterUnRefusTemporaire(id, sceau, "paquet-sans-transport");
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", false));
                yield break;
            }

            string racine = UI2PaquetsDeCosmetique.Racine;
            // The temporary archive is named ".telechargement-", then the first 12 hex characters
            // of a new GUID, then ".zip", so concurrent downloads do not share a file.
            string archive = Path.Combine(racine, ".telechargement-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".zip");
            // The cache directory is created before any network activity. A failure ends the
            // request with a retryable refusal whose cause includes the exception type.
            try { Directory.CreateDirectory(racine); }
            catch (Exception bloque)
            {
                // Cache inaccessible avant tout réseau : refus temporaire.
                string cause = "paquet-cache-inaccessible:" + bloque.GetType().Name;
                UI2PaquetsDeCosmetique.NoterUnRefusTemporaire(id, sceau, cause);
                Rendre(fini, UI2VerdictSocial.Refus(cause, true));
                yield break;
            }
            // La route du paquet doit se résoudre sur l'origine du backend.
            string cible, refus;
            // The package URL must resolve against baseUrl. A refusal is logged with the URL
            // masked and recorded as not temporary.
            if (!TryResoudreLaRouteDuPaquet(baseUrl, descripteur.packageUrl, out cible, out refus))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PAQUET_COSMETIQUE_ORIGINE_REFUSEE piece=" + id +
                    " url=" + UI2Loadout.MasquerUneUrl(descripteur.packageUrl) + " raison=" + refus);
                UI2PaquetsDeCosmetique.NoterLeRefus(id, sceau, refus, false);
                Rendre(fini, UI2VerdictSocial.Refus(refus, false));
                yield break;
            }

            // Plafond de réception : Content-Length annoncé au-delà, ou octets
            // reçus au-delà = refus immédiat.
            long plafond = UI2ArchiveBornee.Bornes.Paquet.receptionOctets;
            // The announced size is used only when it is positive. Otherwise -1 is passed as
            // unknown.
            long tailleConnue = descripteur.packageBytes > 0 ? descripteur.packageBytes : -1;
            // These values outlive each attempt and are read after the loop. receptionDepassee is
            // also written by the cut-off callback.
            long statut = 0;
            bool transport = false;
            bool receptionDepassee = false;
            ulong octetsRecus = 0;
            string motifDeTransfert = null;
            // The finally block deletes the archive on every exit, including each yield break and
            // the disposal of the iterator.
            try
            {
                // Each flag allows one replay after a 401: one when the sent token was already
                // replaced, one after a rotation. That allows at most three requests in total.
                bool rotationFaite = false, rejeuSurAccesRemplaceFait = false;
                while (true)
                {
                    // Chaque tentative repart d'un état neuf.
                    receptionDepassee = false;
                    // Both values are reset so an earlier attempt cannot carry its overflow or its
                    // transfer reason into this one.
                    motifDeTransfert = null;
                    // The token sent on this attempt is kept, so a later 401 can be matched
                    // against the current token.
                    string accesEnvoye = accessToken;
                    // The request is disposed at the end of each attempt, and a retry builds a new
                    // one.
                    using (var requete = new UnityWebRequest(cible, UnityWebRequest.kHttpVerbGET))
                    {
                        // The bounded receiver writes into the archive with the ceiling as its
                        // limit. If it cannot write from the start, the loop stops and the failure
                        // counts as transport.
                        var receptionBornee = new SolvedexReceptionFichierBornee(archive, plafond);
                        requete.downloadHandler = receptionBornee;
                        // Écriture impossible d'emblée : pas de réseau.
                        if (receptionBornee.EcritureEchouee) { transport = true; break; }
                        // AUCUNE redirection : l'en-tête Authorization ne doit
                        // jamais partir vers une autre cible.
                        requete.redirectLimit = 0;
                        // redirectLimit was set to 0 just above, so this header is sent only to
                        // the resolved target.
                        requete.SetRequestHeader("Authorization", "Bearer " + accesEnvoye);
                        // The device header is added only when a device id is set.
                        if (!string.IsNullOrEmpty(deviceId)) requete.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
                        SolvedexCibleDuClient.Poser(requete);
                        // Le transfert surveillé interroge ce test pour couper
                        // dès que le plafond est dépassé.
                        SolvedexTransfertSurveille.Issue issue = null;
                        // A local copy of the request is captured by the cut-off callback.
                        var suivie = requete;
                        // The callback cuts the transfer once the declared Content-Length or the
                        // bytes already downloaded exceed the ceiling, and the flag stays set
                        // after that. Example: with a 10 MB ceiling, a 12 MB Content-Length stops
                        // the transfer before the body is read.
                        yield return SolvedexTransfertSurveille.Envoyer(requete, tailleConnue, plafond, () =>
                        {
                            if (!receptionDepassee)
                            {
                                string valeurDuPortillon = suivie.GetResponseHeader("Content-Length");
                                if (!string.IsNullOrEmpty(valeurDuPortillon) &&
                                    long.TryParse(
                                        valeurDuPortillon,
                                        NumberStyles.Integer,
                                        CultureInfo.InvariantCulture,
                                        out long longueurDeclaree) &&
                                    longueurDeclaree > plafond)
                                    receptionDepassee = true;
                                else if (suivie.downloadedBytes > (ulong)plafond)
                                    receptionDepassee = true;
                            }
                            return receptionDepassee;
                        }, (value) => { issue = value; });

                        // Le chemin normal ne journalise rien.
                        motifDeTransfert = SolvedexTransfertSurveille.Motif(issue);
                        if (motifDeTransfert != null)
                            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PAQUET_COSMETIQUE_TRANSFERT piece=" + id +
                                " motif=" + motifDeTransfert + " " + SolvedexTransfertSurveille.Decrire(issue));

                        // The final byte count and status are read from the finished request
                        // before it is disposed.
                        octetsRecus = requete.downloadedBytes;
                        // Overflow detected by the receiver itself is merged with the callback's
                        // flag.
                        receptionDepassee |= receptionBornee.Depassee;
                        statut = requete.responseCode;
                        // A write failure, a connection or data-processing error, or a status of 0
                        // or less all count as transport loss. A status of 0 or less means no HTTP
                        // reply was received.
                        transport = receptionBornee.EcritureEchouee ||
                            requete.result == UnityWebRequest.Result.ConnectionError ||
                            requete.result == UnityWebRequest.Result.DataProcessingError ||
                            statut <= 0;
                    }

                    // A replay is considered only for a 401 without overflow.
                    if (statut == 401 && !receptionDepassee)
                    {
                        // Un seul rejeu par cas : accès déjà remplacé entre-temps,
                        // ou rotation après refus de l'accès envoyé.
                        bool remplace = SolvedexOnlineSessionAuthority.UnRefusVisUnAccesRemplace(accesEnvoye, accessToken);
                        // The flag that applies is chosen by whether the refused token had already
                        // been replaced. A case whose replay has already been used falls through
                        // to break.
                        if (!(remplace ? rejeuSurAccesRemplaceFait : rotationFaite))
                        {
                            if (remplace) rejeuSurAccesRemplaceFait = true;
                            else rotationFaite = true;
                            // The partial archive is deleted before the token refresh and the
                            // replay.
                            NettoyerLeFichier(archive);
                            bool rotation = false;
                            // The refresh is given the token that was actually sent. The loop
                            // continues only if the rotation succeeded and a token is now present.
                            // Otherwise the 401 stands.
                            yield return RafraichirApresUnRefus(
                                accesEnvoye,
                                "UI2_PAQUET_COSMETIQUE",
                                (value) => { rotation = value; });
                            // Seul l'échec de rotation garde le 401.
                            if (rotation && !string.IsNullOrEmpty(accessToken)) continue;
                        }
                    }
                    // Any outcome other than a replay ends the loop.
                    break;
                }

                // Dépassement du plafond : compté sur les octets reçus, pas
                // seulement sur l'annonce.
                if (receptionDepassee || octetsRecus > (ulong)plafond)
                {
                    // Overflow is tested on the bytes received as well as on the flag. It is
                    // recorded as a non-temporary refusal and checked before the status.
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PAQUET_COSMETIQUE_REFUSE piece=" + id +
                        " raison=paquet-trop-gros-en-reception octets=" + octetsRecus +
                        " plafond=" + plafond);
                    UI2PaquetsDeCosmetique.NoterLeRefus(id, sceau, "paquet-trop-gros-en-reception", false);
                    Rendre(fini, UI2VerdictSocial.Refus("paquet-trop-gros-en-reception", false));
                    yield break;
                }

                // Any transport loss, any transfer reason or any non-2xx status stops the request
                // before installation.
                if (transport || motifDeTransfert != null || statut < 200 || statut >= 300)
                {
                    // Un motif mesuré par le transfert surveillé vaut perte de
                    // transport, même sans ConnectionError.
                    string cause = motifDeTransfert
                        ?? (transport ? "backend_unreachable" : "paquet-refuse:" + statut);
                    // The cause is, in order, the transfer reason, then backend_unreachable, then
                    // "paquet-refuse:" plus the status. A transfer reason also forces the
                    // transport flag.
                    if (motifDeTransfert != null) transport = true;
                    // Refus de TRANSPORT ≠ refus de CONTENU : distinction typée.
                    UI2PaquetsDeCosmetique.NoterLeRefusHttp(id, sceau, cause, transport, statut);
                    // Whether the refusal is retryable comes from
                    // UI2ArchiveBornee.RefusTemporaire, based on the transport flag and the
                    // status.
                    Rendre(fini, UI2VerdictSocial.Refus(cause, UI2ArchiveBornee.RefusTemporaire(transport, statut)));
                    yield break;
                }

                // Installation (travail lourd) sur une Task ; le fil principal
                // attend image par image.
                var voulu = descripteur;
                // The descriptor is copied to a local before the lambda captures it. The main
                // thread polls the task once per frame until it completes.
                var travail = Task.Run(() => UI2PaquetsDeCosmetique.InstallerHorsFil(racine, archive, voulu));
                while (!travail.IsCompleted) yield return null;
                // A faulted or cancelled task gives no installation.
                var installation = travail.Status == TaskStatus.RanToCompletion ? travail.Result : null;
                if (installation == null)
                {
                    // Cache occupé (IO/accès refusé) distinct d'un paquet invalide.
                    var exception = travail.Exception != null ? travail.Exception.GetBaseException() : new OperationCanceledException("installation-annulee");
                    // An IOException or UnauthorizedAccessException means the cache is busy, a
                    // retryable refusal. Any other exception is a non-retryable "paquet-invalide:"
                    // plus its type name, for example "paquet-invalide:InvalidDataException". A
                    // task with no exception is reported as
                    // "paquet-invalide:OperationCanceledException".
                    bool persistanceOccupee = exception is System.IO.IOException || exception is UnauthorizedAccessException;
                    string raison = persistanceOccupee
                        ? "paquet-cache-occupe"
                        : "paquet-invalide:" + exception.GetType().Name;
                    UI2PaquetsDeCosmetique.NoterLeRefus(id, sceau, raison, persistanceOccupee);
                    Rendre(fini, UI2VerdictSocial.Refus(raison, persistanceOccupee));
                    yield break;
                }
                // An empty folder means the installer refused the package. Its reason and its
                // temporary flag are passed on unchanged.
                if (installation.dossier.Length == 0)
                {
                    // Raison calculée hors fil.
                    UI2PaquetsDeCosmetique.NoterLeRefus(id, sceau, installation.raison, installation.temporaire);
                    Rendre(fini, UI2VerdictSocial.Refus(installation.raison, installation.temporaire));
                    yield break;
                }
                // The arrival is recorded with the seal returned by the installation, not the one
                // from the descriptor.
                UI2PaquetsDeCosmetique.NoterLArrivee(id, installation.sceau, installation.dossier);
                UnityEngine.Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE_INSTALLE piece=" + id + " travailMs=" +
                    installation.millisecondes.ToString("0", CultureInfo.InvariantCulture) + " fil=hors-principal pompe=libre");
                Rendre(fini, UI2VerdictSocial.Succes());
            }
            finally
            {
                // Runs after success, refusal or disposal, so no temporary archive is left behind.
                NettoyerLeFichier(archive);
            }
        }

        /// <summary>
        /// Route des placements cosmétiques d'une créature.
        /// </summary>
        public static string RouteDesPlacements(string creature)
            => "/me/creatures/" + Uri.EscapeDataString(creature ?? string.Empty) + "/cosmetic-placements";

        /// <summary>
        /// Lecture des placements servis dans le snapshot. Un slot malformé
        /// est IGNORÉ (il retombe à son défaut, signalé) — jamais une raison
        /// pour rejeter le reste.
        /// </summary>
        private static void LireLesPlacementsServis(UI2BackendSnapshot snapshot, PlacementsServisJson servis)
        {
            // The placements are cleared first, so a snapshot with no served placements keeps none
            // from before.
            snapshot.CosmeticPlacements.Clear();
            if (servis == null) return;
            // Only these three slots are read.
            RangerUnPlacementServi(snapshot, "hats", servis.hats);
            RangerUnPlacementServi(snapshot, "glasses", servis.glasses);
            RangerUnPlacementServi(snapshot, "shoes", servis.shoes);
        }

        private static void RangerUnPlacementServi(UI2BackendSnapshot snapshot, string slot, int[] valeurs)
        {
            // A null or empty array leaves the slot absent without a warning.
            if (valeurs == null || valeurs.Length == 0) return;
            // A malformed slot is logged and skipped, and the other slots are still read.
            if (!CosmeticPlacement.TryCreate(valeurs, out var placement, out var refus))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PLACEMENT slot=" + slot + " refus=" + refus + " consequence=slot-a-sa-pose-automatique");
                return;
            }
            // Le DÉFAUT canonique n'est jamais rangé dans le snapshot.
            if (!placement.EstDefaut) snapshot.CosmeticPlacements[slot] = placement;
        }

        public void EcrireLesPlacements(string creature, string corps, Action<UI2Cosmetiques.VerdictDePlacement> fini)
        {
            // Placement writes go through the general request queue.
            StartCoroutine(EnFile(PlacementsRoutine(creature, corps, fini)));
        }

        private IEnumerator PlacementsRoutine(string creature, string corps, Action<UI2Cosmetiques.VerdictDePlacement> fini)
        {
            // The creature name is trimmed. An empty name or an empty body is refused as
            // non-retryable before any network call.
            string bete = (creature ?? string.Empty).Trim();
            if (bete.Length == 0 || string.IsNullOrEmpty(corps))
            {
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus("placement_invalide", false));
                yield break;
            }
            // Without a token the write is reported as retryable offline.
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }
            // The trimmed name is escaped into the route.
            string route = RouteDesPlacements(bete);
            HttpResult reponse = null;
            // PUT de l'état COMPLET, sans clé d'en-tête.
            yield return SendAvecRotation("PUT", route, corps, null, (value) => { reponse = value; });
            // The complete state was sent, so nothing is half written and resending the same body
            // is a safe retry.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                // Rien n'est confirmé → aucune valeur. L'UI peut réessayer avec
                // l'état complet.
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PLACEMENT creature=" + bete + " raison=transport consequence=aucune-ecriture (rejeu SUR : etat complet)");
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // 401 : hors-ligne si le refus du jeton est un refus de transport.
                if (reponse.Status == 401)
                {
                    // A 401 is reported as offline or as an expired session according to
                    // RefusDeJetonEnPanne. Both are retryable.
                    bool horsLigne = RefusDeJetonEnPanne;
                    RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus(
                        horsLigne ? "cosmetique_hors_ligne" : "cosmetique_session_expiree", true));
                    yield break;
                }
                // The refusal body gives a typed code and a reason. These are combined with the
                // status into a placement reason.
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out var codeTypeServi, out var raisonServie);
                string raison = UI2Cosmetiques.RaisonDuRefusDePlacement(reponse.Status, codeTypeServi, raisonServie);
                UnityEngine.Debug.Log("[BBBUI2] UI2_PLACEMENT creature=" + bete + " statut=" + reponse.Status + " raison=" + raison);
                // For a piece that is not equipped, the creature's cosmetics are reread before the
                // refusal is reported.
                if (string.Equals(raison, "placement_piece_non_equipee", StringComparison.Ordinal))
                    yield return RelireLesCosmetiques(bete);
                // Only a 429 is reported as retryable.
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus(raison, reponse.Status == 429));
                yield break;
            }
            // Relecture plutôt qu'interprétation de la réponse.
            yield return RelireLesCosmetiques(bete);
            // On success the cosmetics have been reread just above, and the reply body itself is
            // not interpreted.
            UnityEngine.Debug.Log("[BBBUI2] UI2_PLACEMENT creature=" + bete + " statut=" + reponse.Status + " resultat=ECRIT");
            RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Succes());
        }

        /// <summary>
        /// A null callback is ignored.
        /// </summary>
        private static void RendreLePlacement(Action<UI2Cosmetiques.VerdictDePlacement> fini, UI2Cosmetiques.VerdictDePlacement verdict)
        {
            if (fini != null) fini(verdict);
        }
    }
}
