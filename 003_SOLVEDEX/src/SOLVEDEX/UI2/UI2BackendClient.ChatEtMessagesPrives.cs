/*
 * Carries the client's social traffic as coroutines: room chat, private messages (conversation
 * list, thread poll, read acknowledgement, send, report), the messaging right, presence heartbeat
 * and withdrawal, friend invitations and the friend list. Public methods build a routine and start
 * it through EnFile, EnFilePrioritaire for presence, or LireSocial for reads. Each routine checks
 * local preconditions and accessToken, sends through Get or SendAvecRotation, and turns transport
 * errors, HTTP refusals and parse failures into a UI2VerdictSocial handed to the callback through
 * Rendre. On success, parsed data goes into static holders such as UI2ChatSalon,
 * UI2MessagesPrives, UI2Presence, UI2Invitations and UI2Amis. Chat, DM and invitation sends close
 * their idempotency key after a success or a refusal judged definitive, so a transport failure
 * leaves the key open for a retry.
 */
using System;
using System.Collections;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Client HTTP minimal ciblant le vrai backend EPIC 2.</summary>
    public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// The caller's callback is wrapped by UI2TelemetrieAccroches.TemoinSocial under
        /// "chat_sent", and the routine reports to that wrapper rather than to fini directly.
        /// </summary>
        public void EnvoyerAuChatDeSalon(string corpsDuMessage, string clefIdempotence, Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(ChatEnvoiRoutine(
                corpsDuMessage, clefIdempotence,
                UI2TelemetrieAccroches.TemoinSocial("chat_sent", fini))));
        }

        private IEnumerator ChatEnvoiRoutine(string corpsDuMessage, string clefIdempotence, Action<UI2VerdictSocial> fini)
        {
            // The room is not a parameter here: it is read from UI2ChatSalon.Room when the routine
            // body runs. The DM routines below instead receive their room as an argument.
            string room = UI2ChatSalon.Room;
            string texte = (corpsDuMessage ?? string.Empty).Trim();
            string clef = (clefIdempotence ?? string.Empty).Trim();
            // Both body and key are trimmed before checking. The body must be non-empty and the
            // key must be 8 to 128 characters inclusive. A 7-character key or a body of only
            // spaces is refused here with "geste-sans-identite" and false, before any network
            // call. An unavailable room capability or an invalid room gets the same refusal.
            if (!UI2Capabilities.IsAvailable(UI2ChatSalon.CapabiliteDeLaRoom) || !UI2ChatSalon.RoomValide(room)
                || texte.Length == 0 || clef.Length < 8 || clef.Length > 128)
            {
                Rendre(fini, UI2VerdictSocial.Refus("geste-sans-identite", false));
                yield break;
            }
            // With no access token, the routine refuses with a true flag and sends nothing.
            // Throughout this class, the refusal's second argument is what VerdictDeRefusDm sets
            // from Status >= 500, which marks the refusal as one that may be retried.
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // The JSON body carries only the trimmed text. The idempotency key travels separately
            // as an argument to SendAvecRotation.
            string requete = JsonUtility.ToJson(new ChatEnvoiRequest { body = texte });
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", UI2ChatSalon.RouteDEcriture(room), requete,
                clef, value => reponse = value);
            // A missing response or a transport error returns before the key is closed, so a retry
            // can resend with the same key.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // The key is closed only for refusals that UI2Amis.RefusHttpDefinitif classes as
            // definitive. Other HTTP failures leave it open, and then fall into the refusal branch
            // below.
            if (!reponse.Success && UI2Amis.RefusHttpDefinitif(reponse.Status))
            {
                UI2Amis.CloreLaClef(clef);
            }
            if (!reponse.Success)
            {
                // VerdictDeRefusDeChat builds the room-chat refusal. Unlike the DM paths, nothing
                // here forgets the thread or closes the mechanism.
                Rendre(fini, VerdictDeRefusDeChat(reponse));
                yield break;
            }
            // A body the parser rejects yields the parser's reason with false. The key has not
            // been closed on this path.
            if (!UI2BackendContractParser.ParseChatEnvoi(reponse.Body,
                out string intention, out string acceptation, out string raison))
            {
                Rendre(fini, UI2VerdictSocial.Refus(raison, false));
                yield break;
            }
            // The key is closed before the send is recorded. NoterLEnvoi gets the server's
            // acceptation and intention values together with the trimmed text that was actually
            // sent.
            UI2Amis.CloreLaClef(clef);
            UI2ChatSalon.NoterLEnvoi(acceptation, intention, texte);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void LireLesConversations(Action<UI2VerdictSocial> fini)
        {
            // Only the callback is passed; the routine fixes the route and page size itself.
            StartCoroutine(EnFile(ConversationsRoutine(fini)));
        }

        private IEnumerator ConversationsRoutine(Action<UI2VerdictSocial> fini)
        {
            // Without the "dm" capability, the reason code comes from
            // UI2Capabilities.ResolveReasonCode for that capability rather than a fixed string.
            if (!UI2Capabilities.IsAvailable("dm"))
            {
                Rendre(fini, UI2VerdictSocial.Refus(SOLVEDEX.UI2.UI2Capabilities.ResolveReasonCode(
                    "dm"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            // Always asks for the first page (empty cursor) with a limit of 50. The returned suite
            // cursor is stored below but not followed here.
            yield return Get(UI2MessagesPrives.RouteDeLaListe(string.Empty, 50),
                value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // Called before the verdict is built, so a 503 "dm_disabled" marks the mechanism
                // closed in UI2MessagesPrives whatever the caller does with the refusal.
                FermerLeDmSurInterrupteur(reponse);
                Rendre(fini, VerdictDeRefusDm(reponse));
                yield break;
            }
            if (!UI2BackendContractParser.ParseConversations(reponse.Body,
                out var conversations, out string suite,
                out int taillePage, out string raison))
            {
                // Here a parse failure is flagged true, unlike the send paths, where it is false.
                Rendre(fini, UI2VerdictSocial.Refus(raison, true));
                yield break;
            }
            UI2MessagesPrives.PoserLesConversations(conversations, suite, taillePage);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void InterrogerLeFilPrive(Action<UI2VerdictSocial> fini)
        {
            // ConversationOuverte is evaluated as an argument when this method is called, not when
            // the routine runs. The poll therefore stays tied to the conversation open at that
            // moment.
            StartCoroutine(EnFile(DmPollRoutine(
                UI2MessagesPrives.ConversationOuverte, fini)));
        }

        /// <summary>Le fil de messagerie privee : la room est DURCIE en ENTREE — sur l’URI du GET
        /// present et meme de CETTE conversation : un poll en vol de la conversation quittee ne peut
        /// pas ecrire le fil de la suivante.</summary>
        private IEnumerator DmPollRoutine(string room, Action<UI2VerdictSocial> fini)
        {
            if (!UI2Capabilities.IsAvailable("dm")
                || !UI2MessagesPrives.RoomValide(room))
            {
                Rendre(fini, UI2VerdictSocial.Refus(SOLVEDEX.UI2.UI2Capabilities.ResolveReasonCode(
                    "dm"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            // Only the room is fixed in advance. The cursor is read from UI2MessagesPrives.Curseur
            // when the GET is built, with a limit of 100 messages.
            yield return Get(UI2ChatSalon.RouteDesMessages(room, UI2MessagesPrives.Curseur,
                100), value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // OublierLeFilSur404 acts only on 404 and FermerLeDmSurInterrupteur only on 503,
                // so at most one of them changes state for a given response.
                OublierLeFilSur404(reponse, room);
                FermerLeDmSurInterrupteur(reponse);
                Rendre(fini, VerdictDeRefusDm(reponse));
                yield break;
            }
            // Besides messages and the next cursor, the page gives an older-messages flag, a
            // cadence, a capacity flag and the room the server names as authoritative.
            if (!UI2BackendContractParser.ParseChatPage(reponse.Body, out var messages, out string suite,
                out bool plusAncien, out float cadence, out bool capacite,
                out string roomAutoritaire, out string raison))
            {
                Rendre(fini, UI2VerdictSocial.Refus(raison, true));
                yield break;
            }
            // NoterLePoll receives both the room fixed at call time and the room reported by the
            // server.
            UI2MessagesPrives.NoterLePoll(room, messages, suite, plusAncien, cadence, capacite, roomAutoritaire);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void AcquitterLeFilPrive(Action<UI2VerdictSocial> fini)
        {
            // Both the open conversation and the current cursor are evaluated when this method is
            // called, so the acknowledgement covers the cursor seen at that moment.
            StartCoroutine(EnFile(DmReadRoutine(
                UI2MessagesPrives.ConversationOuverte, UI2MessagesPrives.Curseur, fini)));
        }

        /// <summary>Acquitte le fil prive de CETTE room seulement, avec le curseur durci en entree.</summary>
        private IEnumerator DmReadRoutine(string room, string curseur, Action<UI2VerdictSocial> fini)
        {
            // All three failures, including a missing "dm" capability, produce the same
            // "acquittement-sans-curseur" refusal.
            if (!UI2Capabilities.IsAvailable("dm")
                || !UI2MessagesPrives.RoomValide(room) || string.IsNullOrEmpty(curseur))
            {
                Rendre(fini, UI2VerdictSocial.Refus("acquittement-sans-curseur", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            string requete = JsonUtility.ToJson(new ChatReadRequest { cursor = curseur });
            HttpResult reponse = null;
            // The read acknowledgement is posted without an idempotency key (null).
            yield return SendAvecRotation("POST", UI2ChatSalon.RouteDeLecture(room), requete, null,
                value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                OublierLeFilSur404(reponse, room);
                FermerLeDmSurInterrupteur(reponse);
                Rendre(fini, VerdictDeRefusDm(reponse));
                yield break;
            }
            if (!UI2BackendContractParser.ParseChatRead(reponse.Body,
                out bool acquittement, out string raison))
            {
                Rendre(fini, UI2VerdictSocial.Refus(raison, true));
                yield break;
            }
            // The parsed acknowledgement flag is recorded for the room passed in, not for whatever
            // conversation is open now.
            UI2MessagesPrives.NoterLAcquittement(room, acquittement);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void EnvoyerAuFilPrive(string corpsDuMessage, string clefIdempotence, Action<UI2VerdictSocial> fini)
        {
            // As with the poll, the conversation is evaluated at call time, and the callback is
            // wrapped for the "dm_sent" telemetry event.
            StartCoroutine(EnFile(DmEnvoiRoutine(
                UI2MessagesPrives.ConversationOuverte, corpsDuMessage, clefIdempotence,
                UI2TelemetrieAccroches.TemoinSocial("dm_sent", fini))));
        }

        /// <summary>La room est DURCIE EN ENTREE : le POST part egalement sur CETTE conversation-la,
        /// pas sur celle « actuellement ouverte » apres un gel/reprise.</summary>
        private IEnumerator DmEnvoiRoutine(string room, string corpsDuMessage, string clefIdempotence, Action<UI2VerdictSocial> fini)
        {
            string texte = (corpsDuMessage ?? string.Empty).Trim();
            string clef = (clefIdempotence ?? string.Empty).Trim();
            // These are the same trimming and key-length rules (8 to 128) as the room chat, plus
            // the check that the captured room is a valid DM room.
            if (!UI2Capabilities.IsAvailable("dm") || !UI2MessagesPrives.RoomValide(room)
                || texte.Length == 0 || clef.Length < 8 || clef.Length > 128)
            {
                Rendre(fini, UI2VerdictSocial.Refus("geste-sans-identite", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            string requete = JsonUtility.ToJson(new ChatEnvoiRequest { body = texte });
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", UI2ChatSalon.RouteDEcriture(room), requete,
                clef, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success && UI2Amis.RefusHttpDefinitif(reponse.Status))
            {
                UI2Amis.CloreLaClef(clef);
            }
            if (!reponse.Success)
            {
                // Unlike the room chat, a failed DM send can also forget the thread (404
                // "chat_room_not_found") or close the mechanism (503 "dm_disabled"). Its verdict
                // comes from VerdictDeRefusDm.
                OublierLeFilSur404(reponse, room);
                FermerLeDmSurInterrupteur(reponse);
                Rendre(fini, VerdictDeRefusDm(reponse));
                yield break;
            }
            if (!UI2BackendContractParser.ParseChatEnvoi(reponse.Body,
                out string intention, out string acceptation, out string raison))
            {
                Rendre(fini, UI2VerdictSocial.Refus(raison, false));
                yield break;
            }
            UI2Amis.CloreLaClef(clef);
            // The send is recorded against the captured room, along with the server's acceptation
            // and intention values.
            UI2MessagesPrives.NoterLEnvoi(room, acceptation, intention, texte);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void SignalerUnMessage(string messageId, string motif, string clefIdempotence, Action<UI2VerdictSocial> fini)
        {
            // The callback is passed unwrapped; no telemetry event is attached to reports.
            StartCoroutine(EnFile(DmSignalementRoutine(messageId, motif, clefIdempotence, fini)));
        }

        /// <summary>Signalement d’UN message du fil prive.</summary>
        private IEnumerator DmSignalementRoutine(string messageId, string motif, string clefIdempotence, Action<UI2VerdictSocial> fini)
        {
            string id = (messageId ?? string.Empty).Trim();
            string clef = (clefIdempotence ?? string.Empty).Trim();
            // The message id and key are trimmed, but the motif is only checked for null or empty
            // and is sent as given. No capability or room check applies to reports.
            if (id.Length == 0 || string.IsNullOrEmpty(motif) || clef.Length < 8 || clef.Length > 128)
            {
                Rendre(fini, UI2VerdictSocial.Refus("geste-sans-identite", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            string requete = JsonUtility.ToJson(new ChatReportRequest { reason_code = motif });
            HttpResult reponse = null;
            // The id is escaped with Uri.EscapeDataString, so an id such as "a/b" becomes "a%2Fb"
            // and stays a single path segment.
            yield return SendAvecRotation("POST", "/chat/messages/" + Uri.EscapeDataString(id) + "/reports", requete,
                clef, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // A failed report can close the mechanism on 503, but it never forgets a thread, and
            // the key is not closed on any path of this routine.
            if (!reponse.Success)
            {
                FermerLeDmSurInterrupteur(reponse);
                Rendre(fini, VerdictDeRefusDm(reponse));
                yield break;
            }
            // Success is declared from the HTTP status alone; the response body is not parsed.
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void LireLeDroitDeMessagerie(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(DroitDeMessagerieRoutine(fini)));
        }

        private IEnumerator DroitDeMessagerieRoutine(Action<UI2VerdictSocial> fini)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            // No capability check comes first, since this call reads the messaging right from
            // /me/capabilities.
            yield return Get("/me/capabilities", value => reponse = value);
            // Transport errors and HTTP refusals are not told apart here: any non-success becomes
            // a "backend_unreachable" refusal flagged true.
            if (reponse == null || !reponse.Success)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!UI2BackendContractParser.ParseDroitDeMessagerie(reponse.Body, out var droit))
            {
                // A body without a usable right is refused with false, and the stored right is
                // left unchanged.
                Rendre(fini, UI2VerdictSocial.Refus("droit-dm-absent", false));
                yield break;
            }
            UI2MessagesPrives.PoserLeDroit(droit);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        /// <summary>Un 404 « chat_room_not_found » signifie que la room n’existe plus : on retire
        /// le fil. Les AUTRES 404 ne retirent rien.</summary>
        private static void OublierLeFilSur404(HttpResult reponse, string room)
        {
            // Both the status and the service error must match. A 404 with any other error code,
            // or a null error, returns without touching the thread, because the comparison is
            // ordinal and case-sensitive.
            if (reponse == null || reponse.Status != 404)
            {
                return;
            }
            string erreur = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (!string.Equals(erreur, "chat_room_not_found", StringComparison.Ordinal))
            {
                return;
            }
            Debug.Log($"[BBBUI2] UI2_DM fil=retire raison={erreur}");
            UI2MessagesPrives.OublierLeFil(room);
        }

        /// <summary>503 « dm_disabled » : le mecanisme de messagerie privee est ferme.</summary>
        private static void FermerLeDmSurInterrupteur(HttpResult reponse)
        {
            // Same two-step filter as OublierLeFilSur404: only a 503 whose service error is
            // exactly "dm_disabled" marks the mechanism closed.
            if (reponse == null || reponse.Status != 503)
            {
                return;
            }
            string erreur = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (!string.Equals(erreur, "dm_disabled", StringComparison.Ordinal))
            {
                return;
            }
            UI2MessagesPrives.NoterLaFermetureDuMecanisme();
        }

        /// <summary>Un 429 porte le delai de reprise du service ; les autres refus sont
        /// reessayables sur 5xx seulement.</summary>
        private static UI2VerdictSocial VerdictDeRefusDm(HttpResult reponse)
        {
            // The service error is read once and mapped through UI2MessagesPrives.RaisonDuRefus.
            // For example, 429 gives a delayed refusal using RetryAfter, 503 gives a refusal
            // flagged true, and 403 gives one flagged false.
            string erreur = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (reponse.Status == 429)
            {
                return UI2VerdictSocial.RefusAvecDelai(UI2MessagesPrives.RaisonDuRefus(erreur), reponse.RetryAfter);
            }
            return UI2VerdictSocial.Refus(UI2MessagesPrives.RaisonDuRefus(erreur), reponse.Status >= 500);
        }

        public void BattreLaPresence(string etat, string detail, bool joignable, Action<UI2VerdictSocial> fini)
        {
            // This is the only entry point in this file that uses EnFilePrioritaire instead of
            // EnFile.
            StartCoroutine(EnFilePrioritaire(PresenceRoutine(etat, detail, joignable, fini)));
        }

        private IEnumerator PresenceRoutine(string etat, string detail, bool joignable, Action<UI2VerdictSocial> fini)
        {
            // An unknown state is refused with the presence capability's reason code, even when
            // the capability itself is available.
            if (!UI2Capabilities.IsAvailable("presence") || !UI2Presence.EtatValide(etat))
            {
                Rendre(fini, UI2VerdictSocial.Refus(SOLVEDEX.UI2.UI2Capabilities.ResolveReasonCode("presence"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // The cleaned detail is both sent and later passed to NoterLeBattement, so the local
            // record matches what the server received.
            string propre = UI2Presence.DetailPropre(detail);
            // Contrat : le champ joinable ne part JAMAIS absent (« false, champ absent »).
            string requete = JsonUtility.ToJson(new PresenceRequest { state = etat, detail = propre, joinable = joignable });
            HttpResult reponse = null;
            yield return SendAvecRotation("PUT", "/me/presence", requete, null, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                // On a transport failure, the refusal is recorded with a retry delay of 0, the
                // current realtime clock and whether the player is in a squad.
                UI2Presence.NoterUnRefus(Time.realtimeSinceStartupAsDouble, 0, EnEscouade());
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // For an HTTP refusal, the server's RetryAfter is passed instead of 0.
                UI2Presence.NoterUnRefus(Time.realtimeSinceStartupAsDouble, reponse.RetryAfter, EnEscouade());
                FermerSurInterrupteur(reponse, "presence", "presence_disabled");
                // The reason is the raw service error, or "backend_unreachable" when none can be
                // read. It is flagged true only for 429, unlike the DM paths, where 5xx is what
                // sets it.
                Rendre(fini, UI2VerdictSocial.Refus(
                    SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body) ?? "backend_unreachable",
                    reponse.Status == 429));
                yield break;
            }
            // The heartbeat response yields a presence id and an interval, which NoterLeBattement
            // stores with the clock at reception.
            if (!UI2BackendContractParser.ParsePresence(reponse.Body, out string presenceId, out float intervalle, out string raison))
            {
                Rendre(fini, UI2VerdictSocial.Refus(raison, true));
                yield break;
            }
            UI2Presence.NoterLeBattement(presenceId, propre, joignable, intervalle, Time.realtimeSinceStartupAsDouble);
            // The heartbeat body can also carry invitations, so they are published from the same
            // response.
            PublierLesInvitations(reponse.Body);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        private static bool EnEscouade()
        {
            return UI2Presence.MembreDUneEscouade;
        }

        public void RetirerLaPresence(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(RetraitDePresenceRoutine(fini)));
        }

        private IEnumerator RetraitDePresenceRoutine(Action<UI2VerdictSocial> fini)
        {
            // Retrait local d’abord ; l’appel ne part que si la présence était déclarée.
            bool etaitDeclaree = UI2Presence.Declaree;
            // Declaree is captured before NoterLeRetrait, so the choice to call the server
            // reflects the state before the local withdrawal.
            UI2Presence.NoterLeRetrait();
            // When nothing was declared, or there is no token, the withdrawal counts as a success
            // with no network call.
            if (!etaitDeclaree || string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Succes());
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("DELETE", "/me/presence", null, null, value => reponse = value);
            // Any failure here is flagged false, and the local withdrawal has already happened
            // regardless of the outcome.
            Rendre(fini, reponse != null && reponse.Success
                ? UI2VerdictSocial.Succes()
                : UI2VerdictSocial.Refus("backend_unreachable", false));
        }

        public void InviterUnAmi(string solvedexId, string code, Action<UI2VerdictSocial> fini)
        {
            // The callback is wrapped for the "friend_invite_sent" telemetry event.
            StartCoroutine(EnFile(InvitationRoutine(solvedexId, code,
                UI2TelemetrieAccroches.TemoinSocial("friend_invite_sent", fini))));
        }

        private IEnumerator InvitationRoutine(string solvedexId, string code, Action<UI2VerdictSocial> fini)
        {
            if (!UI2Capabilities.IsAvailable("social_invitations"))
            {
                Rendre(fini, UI2VerdictSocial.Refus(SOLVEDEX.UI2.UI2Capabilities.ResolveReasonCode("social_invitations"), false));
                yield break;
            }
            // A missing target id is reported as "account_not_found" before any network check.
            if (string.IsNullOrEmpty(solvedexId))
            {
                Rendre(fini, UI2VerdictSocial.Refus("account_not_found", false));
                yield break;
            }
            if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(code, out string codeNormalise))
            {
                // Sans code de session valide, on n’essaie même pas l’appel.
                Rendre(fini, UI2VerdictSocial.Refus("invitation_no_lobby", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // L’idempotence suit l’identité et le code.
            if (!UI2Amis.TryClefDIdempotence("invitation", solvedexId + "|" + codeNormalise,
                out string clef, out _))
            {
                Rendre(fini, UI2VerdictSocial.Refus("invalid_idempotency_key", false));
                yield break;
            }
            // The normalised session code, not the raw input, goes both into the key material and
            // into the request body.
            string requete = JsonUtility.ToJson(new InvitationRequest { code = codeNormalise });
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", UI2Invitations.RouteDEnvoi(solvedexId), requete, clef,
                value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success && UI2Amis.RefusHttpDefinitif(reponse.Status))
            {
                UI2Amis.CloreLaClef(clef);
            }
            if (!reponse.Success)
            {
                // FermerSurInterrupteur is given this capability and its disable code before the
                // verdict is built. Reasons go through UI2Invitations.RaisonDuRefus: 429 carries
                // RetryAfter, and other statuses are flagged true only when 500 or above.
                FermerSurInterrupteur(reponse, "social_invitations", "social_invitations_disabled");
                string erreur = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
                Rendre(fini, reponse.Status == 429
                    ? UI2VerdictSocial.RefusAvecDelai(UI2Invitations.RaisonDuRefus(erreur), reponse.RetryAfter)
                    : UI2VerdictSocial.Refus(UI2Invitations.RaisonDuRefus(erreur), reponse.Status >= 500));
                yield break;
            }
            // The key is closed on success without the response body being parsed.
            UI2Amis.CloreLaClef(clef);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        /// <summary>Pose les invitations portées par une réponse (<c>PUT /me/presence</c> ou
        /// <c>GET /me/invitations</c>), seulement quand le champ est présent.</summary>
        private static void PublierLesInvitations(string corps)
        {
            // The parser receives both the UTC time and the realtime clock. Nothing is posted when
            // parsing fails or the invitations field is absent, so a response without that field
            // leaves the current list in place.
            if (!UI2BackendContractParser.ParseInvitations(corps, DateTime.UtcNow,
                Time.realtimeSinceStartupAsDouble, out var entrantes, out bool presentes) || !presentes)
            {
                return;
            }
            UI2Invitations.Poser(entrantes);
        }

        public void LireLesInvitations(Action<UI2VerdictSocial> fini)
        {
            // The read goes through LireSocial, which receives the route and a factory that builds
            // the routine from the callback it is given.
            LireSocial("/me/invitations",
                retour => InvitationsRoutine(retour), fini);
        }

        private IEnumerator InvitationsRoutine(Action<UI2VerdictSocial> fini)
        {
            // The session generation is captured before the request. If it has changed when the
            // response arrives, the result is refused with "account_required" and nothing is
            // published.
            int generation = UI2Stubs.GenerationDeSession;
            if (!UI2Capabilities.IsAvailable("social_invitations"))
            {
                Rendre(fini, UI2VerdictSocial.Refus(
                    SOLVEDEX.UI2.UI2Capabilities.ResolveReasonCode("social_invitations"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            yield return Get("/me/invitations", value => reponse = value);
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
                FermerSurInterrupteur(reponse, "social_invitations", "social_invitations_disabled");
                // A 429 on this read is reported as "backend_unreachable" with the server delay,
                // not as a reason mapped by RaisonDuRefus.
                if (reponse.Status == 429)
                {
                    Rendre(fini, UI2VerdictSocial.RefusAvecDelai(
                        "backend_unreachable", reponse.RetryAfter));
                    yield break;
                }
                Rendre(fini, UI2VerdictSocial.Refus(
                    UI2Invitations.RaisonDuRefus(SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body)),
                    reponse.Status >= 500));
                yield break;
            }
            PublierLesInvitations(reponse.Body);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void RetirerUneInvitation(string invitationId, Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(RetraitDInvitationRoutine(invitationId, fini)));
        }

        private IEnumerator RetraitDInvitationRoutine(string invitationId, Action<UI2VerdictSocial> fini)
        {
            // Local d’abord, comme le retrait de présence.
            UI2Invitations.NoterLeRetrait(invitationId);
            // In each of these cases the removal reports success without a network call, since the
            // local removal has already been done.
            if (!UI2Capabilities.IsAvailable("social_invitations")
                || string.IsNullOrEmpty(invitationId) || string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Succes());
                yield break;
            }
            HttpResult reponse = null;
            // The removal is posted with neither a body nor an idempotency key.
            yield return SendAvecRotation("POST", UI2Invitations.RouteDeRetrait(invitationId), null, null,
                value => reponse = value);
            // A missing or unsuccessful response is flagged false, and the local removal is not
            // undone.
            Rendre(fini, reponse != null && reponse.Success
                ? UI2VerdictSocial.Succes()
                : UI2VerdictSocial.Refus("backend_unreachable", false));
        }

        public void LireLesAmis(Action<UI2VerdictSocial> fini)
        {
            LireSocial("/me/friends", retour => AmisRoutine(retour), fini);
        }

        private IEnumerator AmisRoutine(Action<UI2VerdictSocial> fini)
        {
            int generation = UI2Stubs.GenerationDeSession;
            if (!UI2Capabilities.IsAvailable("social_friends"))
            {
                Rendre(fini, UI2VerdictSocial.Refus(SOLVEDEX.UI2.UI2Capabilities.ResolveReasonCode("social_friends"), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // Pagination par curseur ; la génération fige la session : un compte changé en vol
            // ne peut pas poser la liste du précédent.
            var tous = new System.Collections.Generic.List<UI2Amis.Ami>();
            // tous gathers every page. taille and taillePage are overwritten by each page's out
            // parameters, so the last page's values win. cadence keeps the last positive value
            // seen.
            string cur = string.Empty;
            int taillePage = 0;
            int taille = 0;
            float cadence = 0f;
            int pages = 0;
            int pageCourante;
            // The do-while fetches at least one page, starting from the empty cursor.
            do
            {
                HttpResult reponse = null;
                yield return Get(UI2AmisPagination.RouteDePage(cur), value => reponse = value);
                // The generation is checked after every page, so a session change between pages
                // abandons everything gathered so far.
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
                    FermerSurInterrupteur(reponse, "social_friends", "social_friends_disabled");
                    // Errors come from VerdictDeRefusDAmitie, after FermerSurInterrupteur has been
                    // given the friends capability and its disable code.
                    Rendre(fini, VerdictDeRefusDAmitie(reponse));
                    yield break;
                }
                if (!UI2BackendContractParser.ParseAmis(reponse.Body,
                    out var pageAmis, out string suite, out taille, out taillePage, out float page, out string raison))
                {
                    Rendre(fini, UI2VerdictSocial.Refus(raison, true));
                    yield break;
                }
                tous.AddRange(pageAmis);
                pageCourante = pageAmis.Count;
                // A page cadence of zero or less never overwrites a known value. For example,
                // pages reporting 30 then 0 leave cadence at 30.
                if (page > 0f)
                {
                    cadence = page;
                }
                // The next cursor, the page count, the declared page size and this page's count
                // all feed UI2AmisPagination.DoitContinuer, which decides whether to fetch again.
                cur = suite;
                pages++;
            }
            while (UI2AmisPagination.DoitContinuer(cur, pages, taillePage, pageCourante));
            // The summary is logged only when more than one page was fetched.
            if (pages > 1)
            {
                Debug.Log("[BBBUI2] UI2_AMIS_SERVEUR geste=lire-amis pages=" + pages + " amis=" + tous.Count + " total=" + taille);
            }
            // The list is posted once, after the loop. A failure on any page returns before this
            // point, so partial lists are never posted.
            UI2Amis.PoserLaListe(tous, taille, taillePage, cadence);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void LireLesDemandesDAmitie(bool sortantes, Action<UI2VerdictSocial> fini)
        {
            // The flag picks the outgoing or incoming requests route, and the same flag is handed
            // to DemandesRoutine.
            LireSocial(sortantes ? "/me/friends/requests/outgoing" : "/me/friends/requests/incoming",
                retour => DemandesRoutine(sortantes, retour), fini);
        }
    }
}
