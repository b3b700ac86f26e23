/*
 * Runs the client side of the casual or ranked queue as Unity coroutines. ConversationDeLaFile
 * either joins or resumes a surviving ticket, then polls it at the server-given cadence. It turns
 * each status and each new event into a UI2Matchmaking state, and hands a served match to
 * UI2MatchmadeHandoff. Leaving and ready-check answers run as separate coroutines, and each drops
 * its answer if fileCasualGeneration changed while it waited. They share fileCasualTicket (the
 * poll loop runs while it is non-empty), fileCasualDernierSeq, fileCasualCandidat,
 * fileCasualMatchServi and one counter of unreadable failures. Closing goes through
 * UI2Matchmaking.Annuler and then FermerLaFileCasual.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Online;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient
    {
        /// <summary>
        /// Le serveur reste l'autorité de la file et de son annulation ; cela ne laisse pas
        /// le client juge de l'état du ticket, où du moment où une partie trouvée a été quittée.
        /// </summary>
        public bool ConversationDeFileEnCours
            => (fileCasualEnCours != null && !DepartDeFileEnVol) || fileCasualSondeEnVol;

        /// <summary>
        /// Does nothing while a leave is in flight, while a conversation coroutine handle exists,
        /// or without an access token. While a blocking update is pending it refuses and replays
        /// that screen. Otherwise it clears any previous handoff and surviving ticket, then starts
        /// a fresh join.
        /// </summary>
        public void OuvrirLaFileCasual()
        {
            if (DepartDeFileEnVol) return;
            if (fileCasualEnCours != null || string.IsNullOrEmpty(accessToken)) return;
            if (UI2MiseAJour.BlocageEnCours)
            {
                // Le contenu est périmé ; on rejoue son écran bloquant.
                bool ouvert = UI2MiseAJour.RejouerLeBlocage();
                Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR file=refusee cause=mise-a-jour-bloquante ecran="
                    + (ouvert ? "ouvert" : "absent"));
                return;
            }
            if (UI2PreparationDuContenu.EntreeEnLigneRefusee("file-casual")) return;
            // A stale handoff from an earlier match must not survive into the new conversation,
            // because the poll loop asks the handoff whether it may close.
            UI2MatchmadeHandoff.Vider();
            // Une nouvelle tentative manuelle l'emporte sur une reprise locale laissée en attente par une connexion instable.
            LibererBilletSurvivant();
            // Cleared so ObserverLaSortieDuMatchServi and the Matched case do not treat this new
            // ticket as already served.
            fileCasualMatchServi = false;
            // The requested entry is used once and reset to Solo, so the next open falls back to
            // solo unless someone asks again.
            fileCasualEntree = fileCasualEntreeDemandee;
            fileCasualEntreeDemandee = EntreeEnFile.Solo;
            // A solo request becomes a squad-leader join only when the squad may queue and this
            // client leads it; a member entry is kept as requested.
            if (fileCasualEntree == EntreeEnFile.Solo
                && UI2FileEscouade.EscouadePeutEntrerEnFile()
                && UI2Escouade.EstMeneur)
                fileCasualEntree = EntreeEnFile.MeneurDEscouade;
            // The stored handle is what the guard above, ConversationDeFileEnCours and
            // ReprendreLaFileApresPanneDeMatch test.
            fileCasualEnCours = StartCoroutine(ConversationDeLaFile());
        }

        /// <summary>
        /// Only one DELETE may be in flight at a time. Without the server cancel right or a ticket,
        /// it signals a party_not_leader refusal and the queue keeps running.
        /// </summary>
        public void QuitterLaFileCasual()
        {
            if (fileCasualDepartEnVol) return;
            if (!UI2Matchmaking.DroitAnnulationServeur || string.IsNullOrEmpty(fileCasualTicket))
            {
                UI2Matchmaking.SignalerUnRefusSansQuitter("party_not_leader");
                return;
            }
            // While this flag is set, the poll loop skips its GET, so a poll answer cannot be
            // applied between the request and its reply.
            fileCasualDepartEnVol = true;
            fileCasualDepartDepuis = Time.realtimeSinceStartup;
            StartCoroutine(EmettreLeDepartDeLaFile(fileCasualTicket));
        }

        private IEnumerator EmettreLeDepartDeLaFile(string ticket)
        {
            // The generation is captured before the await; if it changes meanwhile, the reply
            // belongs to a closed conversation and is ignored.
            int generation = fileCasualGeneration;
            HttpResult reponse = null;
            yield return Send("DELETE", UI2FileCasual.RouteDuTicket(fileCasualType, ticket), null,
                accessToken, r => reponse = r);
            if (generation != fileCasualGeneration) yield break;
            TraiterLaReponseDAnnulation(ticket, reponse);
        }

        /// <summary>
        /// Returns true only when the server confirmed a terminal ticket for the current id. A
        /// reply for a ticket that is no longer current returns false without touching the
        /// in-flight flag.
        /// </summary>
        private bool TraiterLaReponseDAnnulation(string ticket, HttpResult reponse)
        {
            if (ticket != fileCasualTicket) return false;
            // Cleared before any check, so a refused cancel lets the poll loop resume on its next
            // turn.
            fileCasualDepartEnVol = false;
            UI2FileCasual.Ticket servi;
            // En cas de refus, le poll suivant relit l'état réel ; aucun retour en file n'est inventé.
            if (reponse == null || !reponse.Success
                || !UI2FileCasual.TryLireLeTicket(reponse.Body, out servi)
                || servi.TicketId != ticket
                || !UI2FileCasual.EstTerminal(servi.Statut))
            {
                // No response or no readable error both give an empty reason, which is shown as
                // client_connexion_instable; a readable code goes through the squad refusal
                // mapping.
                string raison = reponse == null
                    ? string.Empty : SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
                UI2Matchmaking.SignalerUnRefusSansQuitter(string.IsNullOrEmpty(raison)
                    ? "client_connexion_instable"
                    : UI2FileEscouade.RaisonDuRefus(raison));
                return false;
            }
            // Goes through the same status handling as a poll, so a terminal status clears the
            // ticket and closes the queue there.
            AppliquerLeTicket(servi);
            return true;
        }

        /// <summary>
        /// Only a decline needs the server cancel right; an accept is always sent. Without a
        /// current ticket and a candidate from a served ready check, the answer is dropped.
        /// </summary>
        private void ReponseAuReadyCheck(string reponse)
        {
            if (reponse == "decline" && !UI2Matchmaking.DroitAnnulationServeur)
            {
                UI2Matchmaking.SignalerUnRefusSansQuitter("party_not_leader");
                return;
            }
            if (string.IsNullOrEmpty(fileCasualTicket) || string.IsNullOrEmpty(fileCasualCandidat)) return;
            // Le serveur attend la confirmation de chacun ; un accept seul ne doit jamais fabriquer un match positif.
            StartCoroutine(EmettreLeConsentement(fileCasualTicket, fileCasualCandidat, reponse));
        }

        /// <summary>
        /// Texte brut RECU, borne en longueur, sans controle ni saut de ligne : de quoi nommer
        /// un refus illisible sans jamais imprimer un corps de reponse qui n'a pas ete lu.
        /// </summary>
        private static string ExtraitDeJournal(string texte, int maximum)
        {
            // A null text logs as "-" and an empty text logs as "(vide)", so the two stay
            // distinguishable in the log.
            if (texte == null) return "-";
            if (texte.Length == 0) return "(vide)";
            StringBuilder brut = new StringBuilder(texte.Length);
            // Every character below 32 becomes a space. With maximum 5, "ab\ncdefg" becomes "ab
            // cdefg", is cut to "ab cd" and gets the truncation mark.
            foreach (char c in texte) brut.Append(c < 32 ? ' ' : c);
            string propre = brut.ToString();
            return propre.Length <= maximum
                ? propre : propre.Substring(0, maximum) + "…(tronque)";
        }

        /// <summary>
        /// Classee maps to "ranked" and every other queue type to "casual"; this is the mode name
        /// passed to NoterLeRefus.
        /// </summary>
        private string ModeFermableDeLaFile()
            => fileCasualType == UI2Matchmaking.TypeDeFile.Classee ? "ranked" : "casual";

        /// <summary>
        /// Posts the ready answer for the given ticket and candidate. On failure it decides between
        /// silently waiting for the next poll, giving up as an unstable connection, or closing with
        /// the server's named refusal.
        /// </summary>
        private IEnumerator EmettreLeConsentement(string ticket, string candidat, string reponse)
        {
            int generation = fileCasualGeneration;
            string corps = UI2FileCasual.CorpsDuReady(reponse, candidat);
            // An empty body from CorpsDuReady means nothing is sent and no failure is counted.
            if (string.IsNullOrEmpty(corps)) yield break;
            HttpResult resultat = null;
            yield return Send("POST", UI2FileCasual.RouteDuReady(fileCasualType, ticket), corps,
                accessToken, r => resultat = r);
            if (generation != fileCasualGeneration) yield break;
            if (resultat != null && resultat.Success)
            {
                // Une réponse LUE rompt la série des échecs illisibles.
                fileCasualEchecsIllisibles = 0;
                yield break;
            }
            // Le ticket relu au poll reste l'autorité : le client ne conserve pas une acceptation
            // dont il ignore la réponse.
            string raison = resultat == null ? string.Empty : SolvedexOnlineServicePrimitives.ReadServiceError(resultat.Body);
            // A party_not_leader refusal is only signaled: the queue, the candidate and the
            // failure counter stay as they are.
            if (raison == "party_not_leader")
            {
                UI2Matchmaking.SignalerUnRefusSansQuitter(raison);
                yield break;
            }
            // The refusal is noted before judging, including when the reason is empty.
            UI2ModesDeJeu.NoterLeRefus(raison, resultat == null ? null : resultat.Body, ModeFermableDeLaFile(), "file:ready");
            UI2FileCasual.VerdictDuConsentement verdict;
            // Only failures with no readable code grow the counter; a readable code resets it, so
            // the streak counts consecutive unreadable failures.
            if (string.IsNullOrEmpty(raison))
            {
                // Ni reponse, ni erreur lisible : le journal nomme ce qui a ete recu, corps borne.
                fileCasualEchecsIllisibles++;
                // Every field read from resultat is null-guarded. The failure text is limited to
                // 80 characters and the body to 200.
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_CONSENTEMENT_ILLISIBLE rang=" + fileCasualEchecsIllisibles.ToString()
                    + "/" + 3.ToString()
                    + " reponse=" + (resultat == null ? "AUCUNE" : "recue")
                    + " statut=" + (resultat == null ? 0L : resultat.Status).ToString()
                    + " transport=" + (resultat != null && resultat.ErreurDeTransport ? 1 : 0).ToString()
                    + " retryAfter=" + (resultat == null ? 0 : resultat.RetryAfter).ToString()
                    + " panne=" + ExtraitDeJournal(resultat == null ? null : resultat.Failure, 80)
                    + " corpsLong=" + (resultat == null || resultat.Body == null ? -1 : resultat.Body.Length).ToString()
                    + " corps=" + ExtraitDeJournal(resultat == null ? null : resultat.Body, 200));
            }
            else
                fileCasualEchecsIllisibles = 0;
            // The same judgment and the same counter serve poll failures, so unreadable consent
            // and poll failures add up in one streak.
            verdict = UI2FileCasual.JugerLEchecDuConsentement(raison, fileCasualEchecsIllisibles);
            if (verdict == UI2FileCasual.VerdictDuConsentement.RepollSilencieux)
            {
                // With the candidate cleared, ReponseAuReadyCheck ignores answers until a poll of
                // a served ready check sets it again.
                fileCasualCandidat = string.Empty;
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_ECHO_PERIME code=" + (string.IsNullOrEmpty(raison) ? "-" : raison)
                    + " consequence=re-poll-silencieux");
                yield break;
            }
            if (verdict == UI2FileCasual.VerdictDuConsentement.ConnexionInstable)
            {
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_CONSENTEMENT_ABANDONNE illisibles="
                    + fileCasualEchecsIllisibles.ToString() + " consequence=client_connexion_instable");
                // The streak is reset once it has led to this abandonment.
                fileCasualEchecsIllisibles = 0;
                UI2Matchmaking.Annuler("client_connexion_instable");
                FermerLaFileCasual();
                yield break;
            }
            // Any other verdict closes with the mapped server reason and passes on the Retry-After
            // value, or 0 without a response.
            UI2Matchmaking.Annuler(UI2FileCasual.RaisonDuRefus(raison), resultat == null ? 0 : resultat.RetryAfter);
            FermerLaFileCasual();
        }

        /// <summary>
        /// The parameterless form is a fresh join; a non-empty ticket id selects the resume path.
        /// </summary>
        private IEnumerator ConversationDeLaFile() => ConversationDeLaFile(null);

        /// <summary>
        /// Nomme l'echec de l'entree d'apres sa NATURE : une entree solo et une entree
        /// d'escouade ne partagent pas leurs causes de refus.
        /// </summary>
        private string RaisonDUnRefusDeFile(string codeServi)
            => fileCasualEntree == EntreeEnFile.Solo
                ? UI2FileCasual.RaisonDuRefus(codeServi)
                : UI2FileEscouade.RaisonDuRefus(codeServi);

        /// <summary>
        /// True only after a served match, when the ticket is back in an active status other than
        /// Matched.
        /// </summary>
        private static bool EstUnRetourActifApresMatchServi(bool matchServi, UI2FileCasual.Statut statut)
            => matchServi && statut != UI2FileCasual.Statut.Matched && UI2FileCasual.EstActif(statut);

        /// <summary>
        /// For example, a served match whose ticket now reads ReadyCheck while the handoff issue is
        /// not MatchStartRecu gives true. A Searching status never counts as left here; the requeue
        /// check covers it.
        /// </summary>
        public static bool LaPartieTrouveeEstQuittee(
            bool matchServi, UI2FileCasual.Statut statut, UI2MatchmadeHandoff.IssueDeLaCharge issue)
            => matchServi && statut != UI2FileCasual.Statut.Matched
                && statut != UI2FileCasual.Statut.Searching
                && issue != UI2MatchmadeHandoff.IssueDeLaCharge.MatchStartRecu;

        /// <summary>
        /// Both checks read fileCasualMatchServi before AppliquerLeTicket runs for this ticket, so
        /// they judge the flag as it stood before this poll.
        /// </summary>
        private void ObserverLaSortieDuMatchServi(UI2FileCasual.Ticket servi)
        {
            if (LaPartieTrouveeEstQuittee(fileCasualMatchServi, servi.Statut, UI2MatchmadeHandoff.Issue))
            {
                // The bridge is asked to abandon, with a cause made from "billet-" and the status.
                UI2MatchmadeHandoff.DemanderLAbandon("billet-" + servi.Statut);
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_PARTIE_TROUVEE_QUITTEE statut="
                    + servi.Statut + " consequence=abandon-demande-au-pont");
            }
            // Un billet redevenu actif après un match servi revient devant la file.
            if (EstUnRetourActifApresMatchServi(fileCasualMatchServi, servi.Statut))
            {
                // The served flag and the handoff are cleared so a later Matched status goes
                // through TraiterLeMatch again.
                fileCasualMatchServi = false;
                UI2MatchmadeHandoff.Vider();
                UI2Matchmaking.PoserLeRetourEnFile("mm_start_failed", servi.WaitedSeconds);
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_REFILE apres=matched statut="
                    + servi.Statut + " consequence=retour-en-recherche");
            }
        }

        /// <summary>
        /// Seul un billet survivant lisible et encore actif est repris ; sinon la file se ferme
        /// avec une cause nommée.
        /// </summary>
        private bool TraiterLaReponseDeReprise(string billetAReprendre, HttpResult repriseHttp, out UI2FileCasual.Ticket ticket)
        {
            ticket = null;
            if (repriseHttp == null || !repriseHttp.Success
                || !UI2FileCasual.TryLireLeTicket(repriseHttp.Body, out ticket))
            {
                // A stale-shell or content-refusal code is passed on as is; any other unreadable
                // reply, including no reply, becomes client_connexion_instable.
                string raison = repriseHttp == null
                    ? null : SolvedexOnlineServicePrimitives.ReadServiceError(repriseHttp.Body);
                bool coquillePerimee = SolvedexMotifsDeCoquillePerimee.EstUneCoquillePerimee(raison)
                    || SolvedexMotifsDeContenuRefuse.EstUnRefusDeContenu(raison);
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_REPRISE_ILLISIBLE billet=" + billetAReprendre
                    + " code=" + (string.IsNullOrEmpty(raison) ? "-" : raison)
                    + " consequence=rien-a-reprendre");
                UI2Matchmaking.Annuler(coquillePerimee
                    ? raison
                    : "client_connexion_instable");
                FermerLaFileCasual();
                return false;
            }
            // A readable ticket that is no longer active closes with its terminal reason. This
            // overload never reports the no-match_start case.
            if (!UI2FileCasual.EstActif(ticket.Statut))
            {
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_REPRISE_SANS_OBJET billet=" + billetAReprendre
                    + " statut=" + ticket.Statut + " consequence=rien-a-reprendre");
                UI2Matchmaking.Annuler(RaisonDuTerminal(ticket.Statut));
                FermerLaFileCasual();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the loop should keep polling and false when the queue has been closed.
        /// </summary>
        private bool TraiterUnPollEnEchec(HttpResult poll)
        {
            // Unlike the consent path, this failure is not noted through NoterLeRefus and no body
            // excerpt is logged.
            string raison = poll == null ? string.Empty : SolvedexOnlineServicePrimitives.ReadServiceError(poll.Body);
            UI2FileCasual.VerdictDuConsentement verdict;
            if (string.IsNullOrEmpty(raison))
            {
                fileCasualEchecsIllisibles++;
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_POLL_ILLISIBLE rang=" + fileCasualEchecsIllisibles.ToString()
                    + "/" + 3.ToString()
                    + " reponse=" + (poll == null ? "AUCUNE" : "recue")
                    + " statut=" + (poll == null ? 0L : poll.Status).ToString()
                    + " transport=" + (poll != null && poll.ErreurDeTransport ? 1 : 0).ToString());
            }
            else
                fileCasualEchecsIllisibles = 0;
            verdict = UI2FileCasual.JugerLEchecDuConsentement(raison, fileCasualEchecsIllisibles);
            if (verdict == UI2FileCasual.VerdictDuConsentement.RepollSilencieux)
            {
                // Nothing changes; the next iteration waits the usual cadence and polls again.
                return true;
            }
            if (verdict == UI2FileCasual.VerdictDuConsentement.ConnexionInstable)
            {
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_POLL_ABANDONNE illisibles="
                    + fileCasualEchecsIllisibles.ToString() + " consequence=client_connexion_instable");
                fileCasualEchecsIllisibles = 0;
                // Clearing the ticket also ends the poll loop's condition, independently of
                // FermerLaFileCasual.
                fileCasualTicket = string.Empty;
                UI2Matchmaking.Annuler("client_connexion_instable");
                FermerLaFileCasual();
                return false;
            }
            // Closes with the mapped server code and its Retry-After value, or 0 when no response
            // came back.
            UI2Matchmaking.Annuler(UI2FileCasual.RaisonDuRefus(raison), poll == null ? 0 : poll.RetryAfter);
            Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_POLL_REFUSE code="
                + (string.IsNullOrEmpty(raison) ? "-" : raison));
            FermerLaFileCasual();
            return false;
        }

        private IEnumerator ConversationDeLaFile(string billetAReprendre)
        {
            // Generation and mode are captured at start; every await below compares the generation
            // again before acting.
            int generation = fileCasualGeneration;
            string modeDeFile = UI2Matchmaking.ModeActif;
            bool reprise = !string.IsNullOrEmpty(billetAReprendre);
            // A resume reuses the queue type saved with the surviving ticket rather than the
            // currently active type.
            fileCasualType = reprise ? fileCasualTypeSurvivant : UI2Matchmaking.TypeDeFileActif;
            // The announced shell is used when the served modes contract is on, or for a ranked
            // queue; otherwise the declared shell is used.
            string coquilleDeFile = UI2FileCasual.ContratDesModesServi
                    || fileCasualType == UI2Matchmaking.TypeDeFile.Classee
                ? CoquilleAnnoncee : SolvedexCoquilleDeclaree.ADeclarer;
            // Starting from sequence 0 treats every event in the first ticket read as new.
            fileCasualDernierSeq = 0;
            fileCasualCandidat = string.Empty;
            fileCasualEchecsIllisibles = 0;
            UI2FileCasual.Ticket ticket;
            if (reprise)
            {
                // The survivor key and ticket are taken and cleared before the GET, so a second
                // resume request finds nothing to take.
                fileCasualClef = fileCasualClefSurvivante;
                fileCasualClefSurvivante = null;
                fileCasualBilletSurvivant = string.Empty;
                HttpResult repriseHttp = null;
                yield return Get(UI2FileCasual.RouteDuTicket(fileCasualType, billetAReprendre),
                    r => repriseHttp = r);
                if (generation != fileCasualGeneration) yield break;
                if (!TraiterLaReponseDeReprise(billetAReprendre, repriseHttp, out ticket)) yield break;
                fileCasualTicket = ticket.TicketId;
                fileCasualMatchServi = false;
                UI2MatchmadeHandoff.Vider();
                // A resumed ticket is shown as a return to search with the mm_start_failed cause
                // and the server's wait time.
                UI2Matchmaking.PoserLeRetourEnFile("mm_start_failed", ticket.WaitedSeconds);
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_REPRISE ticket=" + fileCasualTicket
                    + " statut=" + ticket.Statut + " attente=" + ticket.WaitedSeconds
                    + " consequence=retour-en-recherche");
            }
            else
            {
            // La clef du join est préparée ailleurs, hors du fil principal.
            if (JoinEphemeralKeyReserve.EnPreparation)
            {
                // Polls once per frame until the key is ready; the start time only feeds the
                // elapsed-milliseconds log.
                float attenteDepuis = Time.realtimeSinceStartup;
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_CLEF_EN_VOL action=attente-hors-fil-principal");
                while (JoinEphemeralKeyReserve.EnPreparation) yield return null;
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_CLEF_EN_VOL_TERMINEE ms="
                    + Mathf.RoundToInt((Time.realtimeSinceStartup - attenteDepuis) * 1000f)
                    + " prete=" + JoinEphemeralKeyReserve.Prete);
            }
            // The key taken here is kept for the whole conversation and later retained for the
            // match handoff in TraiterLeMatch.
            fileCasualClef = JoinEphemeralKeyReserve.Prendre();
            string corps = UI2FileCasual.CorpsDuJoin(
                fileCasualClef.PublicKeyBase64, 35,
                coquilleDeFile, SolvedexIdentiteDeclaree.ReleaseADeclarer, modeDeFile, fileCasualType);
            // Le meneur rejoint la file par la route de l'escouade.
            string route = fileCasualEntree == EntreeEnFile.MeneurDEscouade
                ? UI2FileEscouade.RouteDe(fileCasualType)
                : UI2FileCasual.RouteDe(fileCasualType);
            // A squad member joins a known cohort: the body is rebuilt with that cohort, the
            // cohort is consumed, and the plain casual route is used.
            if (fileCasualEntree == EntreeEnFile.MembreDEscouade)
            {
                corps = UI2FileEscouade.CorpsDuJoinDeCohorte(
                    fileCasualClef.PublicKeyBase64, 35,
                    fileCasualCohorteASuivre,
                    coquilleDeFile, SolvedexIdentiteDeclaree.ReleaseADeclarer,
                    modeDeFile, fileCasualType);
                fileCasualCohorteASuivre = string.Empty;
                route = UI2FileCasual.RouteDe(fileCasualType);
                // An empty cohort body means there was no cohort to follow, so the queue closes
                // with a named refusal and nothing is sent.
                if (string.IsNullOrEmpty(corps))
                {
                    UI2Matchmaking.Annuler("party_queue_cohort_not_found");
                    Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_SUIVI_SANS_COHORTE consequence=refus-nomme");
                    FermerLaFileCasual();
                    yield break;
                }
            }
            // Une vérification revenue pendant le calcul du billet est relue ici : le
            // ticket doit appartenir à la session qui atteste réellement ce contenu.
            yield return ContentUpdateSession.VerifierAvantLaFile();
            // Checked again after the verification yield, because the content state may have
            // changed while it ran.
            if (UI2PreparationDuContenu.EntreeEnLigneRefusee("file-casual-avant-envoi"))
            {
                UI2Matchmaking.Annuler("client_contenu_perime");
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_JOIN_NON_EMIS entree="
                    + fileCasualEntree + " route=" + route + " cause=client_contenu_perime");
                FermerLaFileCasual();
                yield break;
            }
            HttpResult jointure = null;
            yield return Send("POST", route, corps, accessToken, r => jointure = r);
            // A reply that arrives after the generation changed is dropped without applying or
            // closing anything.
            if (generation != fileCasualGeneration) yield break;
            if (jointure == null || !jointure.Success
                || !UI2FileCasual.TryLireLeTicket(jointure.Body, out ticket))
            {
                string raison = jointure == null
                    ? string.Empty
                    : SolvedexOnlineServicePrimitives.ReadServiceError(jointure.Body);
                UI2ModesDeJeu.NoterLeRefus(raison, jointure == null ? null : jointure.Body,
                    ModeFermableDeLaFile(), "file:entree");
                // The refusal is mapped by entry kind, so a solo join and a squad join name the
                // same code differently.
                UI2Matchmaking.Annuler(RaisonDUnRefusDeFile(raison), jointure == null ? 0 : jointure.RetryAfter);
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_JOIN_REFUSE entree=" + fileCasualEntree
                    + " route=" + route + " code=" + (string.IsNullOrEmpty(raison) ? "-" : raison));
                FermerLaFileCasual();
                yield break;
            }
            fileCasualTicket = ticket.TicketId;
            Debug.Log("[BBBUI2] UI2_FILE_CASUAL_JOIN entree=" + fileCasualEntree
                + " ticket=" + fileCasualTicket + " statut=" + ticket.Statut
                + " cadence=" + UI2FileCasual.CadenceDePoll(ticket.PollAfterSeconds));
            }

            // True only when the join returned Matched without a served match; the loop then polls
            // at once instead of waiting.
            bool admissionAuPollImmediat = false;
            if (reprise)
            {
                // A resumed ticket is already known to be active, so it is applied directly. A
                // join goes through AppliquerLaReponseDEntree, which may defer admission.
                AppliquerLeTicket(ticket);
            }
            else
            {
                admissionAuPollImmediat = LAdmissionAttendLePoll(ticket);
                AppliquerLaReponseDEntree(ticket);
            }
            // The loop ends when the ticket is cleared, either by a terminal status or by an
            // abandoned poll, or when a step returns early.
            while (!string.IsNullOrEmpty(fileCasualTicket))
            {
                // Le délai entre deux polls respecte le champ servi par le serveur.
                if (admissionAuPollImmediat)
                    admissionAuPollImmediat = false;
                else
                    yield return new WaitForSecondsRealtime(
                        (float)UI2FileCasual.CadenceDePoll(ticket.PollAfterSeconds));
                // Checked again after the wait, since a cancel reply or another path may have
                // cleared the ticket meanwhile.
                if (string.IsNullOrEmpty(fileCasualTicket)) yield break;
                // Once the handoff allows closing, the ticket is kept for a possible resume and
                // the conversation ends without contacting the server.
                if (UI2MatchmadeHandoff.LaConversationDeFilePeutSeFermer(fileCasualMatchServi))
                {
                    ConserverBilletPourReprise();
                    Debug.Log("[BBBUI2] UI2_FILE_CASUAL_CONVERSATION_CLOSE cause=match-start-recu code="
                        + UI2MatchmadeHandoff.CauseDeLIssue + " billet=conserve-pour-reprise");
                    FermerLaFileCasual();
                    yield break;
                }

                // Tant qu'une annulation est en vol, le poll attend sa réponse serveur.
                if (fileCasualDepartEnVol) continue;
                HttpResult poll = null;
                yield return Get(UI2FileCasual.RouteDuTicket(fileCasualType, fileCasualTicket), r => poll = r);
                if (generation != fileCasualGeneration) yield break;
                // A leave that started while this GET was in flight makes its answer stale, so the
                // answer is dropped.
                if (fileCasualDepartEnVol) continue;
                if (poll == null || !poll.Success || !UI2FileCasual.TryLireLeTicket(poll.Body, out UI2FileCasual.Ticket servi))
                {
                    if (!TraiterUnPollEnEchec(poll)) yield break;
                    continue;
                }
                // Stored so the next wait uses this reply's PollAfterSeconds.
                ticket = servi;
                // Runs before AppliquerLeTicket, which may set fileCasualMatchServi through
                // TraiterLeMatch.
                ObserverLaSortieDuMatchServi(servi);
                if (!AppliquerLeTicket(servi)) yield break;
            }
        }

        /// <summary>
        /// Une entrée déjà Matched sans match servi n'est pas admise ici : l'admission
        /// passe par le poll immédiat qui suit.
        /// </summary>
        private bool AppliquerLaReponseDEntree(UI2FileCasual.Ticket ticket)
        {
            // Any ticket except Matched without a served match is applied normally.
            if (!LAdmissionAttendLePoll(ticket))
            {
                return AppliquerLeTicket(ticket);
            }
            else
            {
                // Only the contract, the cohort and the starting state are set; the served match
                // itself is read by the immediate poll. This branch always returns true, and the
                // caller ignores the value.
                UI2Matchmaking.PoserLeContratDuTicket(ticket);
                UI2FileEscouade.Poser(ticket.Cohorte);
                UI2Matchmaking.PoserLeDemarrageServeur();
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_JOIN_MATCHED_SANS_ADMISSION ticket="
                    + ticket.TicketId + " consequence=admission-au-poll-immediat");
            }
            return true;
        }

        /// <summary>
        /// Null-safe: a null ticket never defers admission.
        /// </summary>
        private static bool LAdmissionAttendLePoll(UI2FileCasual.Ticket ticket)
            => ticket != null
                && ticket.Statut == UI2FileCasual.Statut.Matched
                && !ticket.MatchServi;

        /// <summary>
        /// Returns false when the ticket ended the conversation and true while it goes on. The
        /// contract is always set first; after that, only events with a sequence past the last one
        /// seen are read.
        /// </summary>
        private bool AppliquerLeTicket(UI2FileCasual.Ticket ticket)
        {
            UI2Matchmaking.PoserLeContratDuTicket(ticket);
            // The initial value only gives seqRecu a value before the out argument overwrites it.
            int seqRecu = fileCasualDernierSeq;
            List<UI2FileCasual.Evenement> nouveaux = UI2FileCasual.EvenementsNouveaux(
                ticket.Evenements, fileCasualDernierSeq, out seqRecu);
            fileCasualDernierSeq = seqRecu;
            string causeDerniereBascule = string.Empty;
            string causeCollective = string.Empty;
            bool modeFerme = false;
            bool annulationRepeteeAbsent = false;
            // For each kind, the latest non-empty cause wins. Given new events "mm_peer_declined"
            // then "mm_requeued_absent" in that order, causeDerniereBascule ends as
            // "mm_requeued_absent".
            for (int i = 0; i < nouveaux.Count; i++)
            {
                if (string.Equals(nouveaux[i].Kind, "mode_closed", StringComparison.Ordinal))
                    modeFerme = true;
                if (string.Equals(nouveaux[i].Kind, "mm_cancelled_absent_repeated", StringComparison.Ordinal))
                    annulationRepeteeAbsent = true;
                string raison = RaisonDeLEvenement(nouveaux[i].Kind);
                if (raison.Length > 0) causeDerniereBascule = raison;
                // mm_queue_mode_unavailable is taken as its own collective cause; every other kind
                // goes through the squad mapping, where an empty result means none.
                string collectif = nouveaux[i].Kind == "mm_queue_mode_unavailable"
                    ? "mm_queue_mode_unavailable"
                    : UI2FileEscouade.RaisonDeLaSortieCollective(nouveaux[i].Kind);
                if (collectif.Length > 0) causeCollective = collectif;
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_EVENEMENT seq=" + nouveaux[i].Seq
                    + " kind=" + (nouveaux[i].Kind ?? "-"));
            }
            UI2FileEscouade.Poser(ticket.Cohorte);
            switch (ticket.Statut)
            {
                case UI2FileCasual.Statut.Searching:
                    // The candidate is dropped so a late ready answer for an old match is ignored.
                    fileCasualCandidat = string.Empty;
                    // Les signaux NOUVEAUX (pas la dernière réponse relue) : un avortement
                    // récupéré ne parasite plus l'état courant, et inversement.
                    if (!string.IsNullOrEmpty(causeDerniereBascule))
                        UI2Matchmaking.PoserLeRetourEnFile(causeDerniereBascule, ticket.WaitedSeconds);
                    else
                        UI2Matchmaking.PoserLAttenteServeur(ticket.WaitedSeconds);
                    return true;
                case UI2FileCasual.Statut.ReadyCheck:
                    // Without served ready-check data, nothing changes, not even the candidate.
                    if (!ticket.ReadyCheckServi) return true;
                    // The candidate is set before the deadline check, so an answer can still be
                    // sent while the modal stays closed.
                    fileCasualCandidat = ticket.ReadyCheck.CandidateId;
                    if (!UI2FileCasual.TrySecondesRestantes(ticket.ServerNow, ticket.ReadyCheck.Deadline,
                            out float restantes))
                    {
                        // Pas de fenetre numerique plutot qu'une fenetre mensongere : la modale
                        // s'affichera au prochain poll, lorsque les deux champs seront valides.
                        Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_DEADLINE_ILLISIBLE consequence=modale-non-ouverte");
                        return true;
                    }
                    // Passes the accepted state, whether this client has already answered, and the
                    // seconds left computed from server time and deadline.
                    UI2Matchmaking.PoserLeReadyCheckServeur(ticket.ReadyCheck.Accepted,
                        !string.IsNullOrEmpty(ticket.ReadyCheck.MyResponse), restantes);
                    return true;
                case UI2FileCasual.Statut.Starting:
                    UI2Matchmaking.PoserLeDemarrageServeur();
                    return true;
                case UI2FileCasual.Statut.Matched:
                    // After a served match, repeated Matched replies do nothing, so the handoff is
                    // deposited only once.
                    if (fileCasualMatchServi) return true;
                    return TraiterLeMatch(ticket);
                default:
                    // Any status not handled above ends the conversation. Causes are chosen in
                    // this order: mode_closed, then a collective cause, then repeated absence,
                    // then the terminal reason.
                    fileCasualTicket = string.Empty;
                    // Le mode redescendu est d'abord nomme.
                    if (modeFerme)
                    {
                        UI2ModesDeJeu.NoterLeRefus("mode_closed", null, ModeFermableDeLaFile(), "file:poll");
                        UI2Matchmaking.Annuler("mode_closed");
                        FermerLaFileCasual();
                        return false;
                    }
                    UI2Matchmaking.Annuler(causeCollective.Length > 0 ? causeCollective
                        : (annulationRepeteeAbsent ? "mm_cancelled_absent_repeated"
                            : RaisonDuTerminal(
                                ticket.Statut,
                                LeMatchStartNEstJamaisArrive(UI2MatchmadeHandoff.Issue))));
                    FermerLaFileCasual();
                    return false;
            }
        }

        /// <summary>
        /// La remise au pont retient sa propre référence de la clef du join ; cette
        /// référence est libérée si le dépôt échoue.
        /// </summary>
        private bool TraiterLeMatch(UI2FileCasual.Ticket ticket)
        {
            // A Matched ticket without a served match, or with an unparseable session, closes as
            // queue_refus_inconnu.
            if (!ticket.MatchServi
                || !SolvedexOnlineServiceClient.TryParseSessionServie(ticket.MatchJson, out SolvedexOnlineServiceClient.ResolvedSession session))
            {
                UI2Matchmaking.Annuler("queue_refus_inconnu");
                Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_MATCH_ILLISIBLE consequence=refus-nomme");
                FermerLaFileCasual();
                return false;
            }
            // A missing key is logged, but the handoff still goes ahead with a null key.
            if (fileCasualClef == null)
                Debug.LogError("[BBBUI2] UI2_FILE_CASUAL_MATCH_SANS_CLEF ticket="
                    + ticket.TicketId + " consequence=admission-incomplete");
            // The bridge gets its own reference to the key. If depositing throws, that reference
            // is released and the exception is passed on unchanged.
            JoinEphemeralKey remise = fileCasualClef?.Retain();
            try
            {
                UI2MatchmadeHandoff.Deposer(new UI2MatchmadeHandoff.Charge(session.Code, session.Host,
                    session.Port, session.JoinTicket, remise, session.ServerIdentity));
            }
            catch
            {
                remise?.Dispose();
                throw;
            }
            // Only the length of the join ticket is logged, never its contents.
            Debug.Log("[BBBUI2] UI2_FILE_CASUAL_MATCHED code=" + session.Code
                + " hote=" + session.Host + " port=" + session.Port
                + " billet=" + session.JoinTicket.Length
                + "car consequence=queue_connexion_v36 remise=matchmade");
            UI2Matchmaking.PoserLeMatchPret();
            // Set last, so any failure above leaves the Matched case able to try again on the next
            // poll.
            fileCasualMatchServi = true;
            return true;
        }

        /// <summary>
        /// Chaque bascule serveur nommée dans le ticket reçoit sa propre cause.
        /// </summary>
        private static string RaisonDeLEvenement(string kind)
        {
            switch (kind)
            {
                // A peer decline is reported with the same cause as a peer timeout.
                case "mm_peer_declined": return "mm_peer_timeout";
                case "mm_peer_timeout": return "mm_peer_timeout";
                case "mm_start_failed": return "queue_refus_inconnu";
                case "mm_evicted_stale": return "queue_ticket_not_found";
                case "mode_closed": return "mode_closed";
                case "mm_requeued_absent": return "mm_requeued_absent";
                case "mm_cancelled_absent_repeated": return "mm_cancelled_absent_repeated";
                case "mm_queue_mode_unavailable": return "mm_queue_mode_unavailable";
                case "mm_party_cancelled": return "mm_party_cancelled";
                case "mm_party_incomplete": return "mm_party_incomplete";
                // Unknown kinds give an empty string, which AppliquerLeTicket reads as "no cause".
                default: return string.Empty;
            }
        }

        /// <summary>
        /// This overload always passes false, so Completed falls to the default case: Completed
        /// with false gives "mm_cancelled".
        /// </summary>
        private static string RaisonDuTerminal(UI2FileCasual.Statut statut)
            => RaisonDuTerminal(statut, false);

        /// <summary>
        /// Vrai tant que la charge remise au pont n'a pas reçu de match_start.
        /// </summary>
        public static bool LeMatchStartNEstJamaisArrive(UI2MatchmadeHandoff.IssueDeLaCharge issue)
            => issue != UI2MatchmadeHandoff.IssueDeLaCharge.MatchStartRecu;

        /// <summary>
        /// Completed is named apart only when match_start never arrived. Declined,
        /// ReadyCheckExpired and Evicted have their own causes, and every other status, Completed
        /// after match_start included, gives mm_cancelled.
        /// </summary>
        public static string RaisonDuTerminal(
            UI2FileCasual.Statut statut,
            bool sansMatchStart)
        {
            // Une partie terminée sans match_start reçu est nommée à part.
            if (statut == UI2FileCasual.Statut.Completed && sansMatchStart)
                return "queue_partie_terminee_sans_toi";
            switch (statut)
            {
                case UI2FileCasual.Statut.Declined:
                    return "mm_declined";
                case UI2FileCasual.Statut.ReadyCheckExpired:
                    return "mm_ready_check_expired";
                case UI2FileCasual.Statut.Evicted:
                    return "queue_ticket_not_found";
                default:
                    return "mm_cancelled";
            }
        }

        /// <summary>Reprend la conversation sur le billet survivant avant toute action serveur.</summary>
        public void ReprendreLaFileApresPanneDeMatch(string cause)
        {
            // Without a surviving ticket there is nothing to resume, and the request is only
            // logged.
            if (string.IsNullOrEmpty(fileCasualBilletSurvivant))
            {
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_REPRISE_IGNOREE cause="
                    + (string.IsNullOrEmpty(cause) ? "-" : cause)
                    + " raison=aucun-billet-survivant");
                return;
            }
            // An open conversation already owns the queue, so a resume would run two polling
            // coroutines at once.
            if (fileCasualEnCours != null)
            {
                Debug.Log("[BBBUI2] UI2_FILE_CASUAL_REPRISE_IGNOREE cause="
                    + (string.IsNullOrEmpty(cause) ? "-" : cause)
                    + " raison=conversation-deja-ouverte");
                return;
            }
            string billet = fileCasualBilletSurvivant;
            Debug.LogWarning("[BBBUI2] UI2_FILE_CASUAL_REPRISE_DEMANDEE cause="
                + (string.IsNullOrEmpty(cause) ? "-" : cause) + " billet=" + billet);
            // The resume path in ConversationDeLaFile takes and clears the surviving ticket and
            // key before its first request.
            fileCasualEnCours = StartCoroutine(ConversationDeLaFile(billet));
        }
    }
}
