/*
 * Declares the JSON request and reply shapes the backend client exchanges for purchases, claims,
 * equipment, display names, onboarding, presence, chat, feedback, social sign-in and account
 * linking, plus two coroutines. ConsultationDeSuppressionRoutine reads the pending
 * account-deletion request with a GET and hands a UI2SuppressionDeCompte.Resultat to
 * RendreLaSuppression. AnnoncerLaPresenceDeContexte normalizes a lobby code, posts a presence
 * body, and parses the duration and room from the reply. On success it updates
 * UI2PresenceDeContexte and UI2ChatSalon before reporting through Rendre. Both coroutines check
 * their local preconditions before any request, and each exit path calls the callback once and
 * then stops.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation.Motor;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using static SOLVEDEX.UI2.UI2Paiement;
using static SOLVEDEX.UI2.UI2ParcoursDePaiement;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        sealed partial class AchatCosmetiqueRequest
        {
        }

        [Serializable]
        sealed class AchatDeJetonRequest
        {
            public string tier;
            public string currency;
        }

        [Serializable]
        sealed class ReclamationCourrierReponse
        {
            public string item_id;
            public string claimed_at;
            public bool credited;
            public bool idempotent_replay;
        }

        [Serializable]
        sealed class ReclamationDePalierReponse
        {
            public string season_id;
            public int tier;
            public string free_track;
            public string premium_track;
            public bool idempotent_replay;
        }

        [Serializable]
        sealed class ClaimDePalierRequest
        {
            public string idempotency_key;
            public string season_id;
        }

        [Serializable]
        sealed class ReclamationDeQueteReponse
        {
            public string quest_id;
            public string period_key;
            public RecompenseDeQueteWire rewards;
        }

        [Serializable]
        sealed class RecompenseDeQueteWire
        {
            public int xp;
        }

        [Serializable]
        sealed class EquipementRequest
        {
            public string creature_id;
            public string slot;
            public string idempotency_key;
        }

        [Serializable]
        sealed class EquipementReponse
        {
            public string equip_id;
            public string creature_id;
            public string slot;
            public string cosmetic_id;
            public string equipped_at;
            public bool idempotent_replay;
        }

        [Serializable]
        sealed class RetraitRequest
        {
            public string creature_id;
            public string idempotency_key;
        }

        [Serializable]
        sealed class RetraitReponse
        {
            public string equip_id;
            public string creature_id;
            public string slot;
            public string unequipped_at;
            public bool idempotent_replay;
        }

        [Serializable]
        sealed class PseudoRequest
        {
            public string display_name;
        }

        [Serializable]
        sealed class PseudoReponse
        {
            public string solvedex_id;
            public string display_name;
            public string changed_at;
            public bool idempotent_replay;
        }

        [Serializable]
        sealed class AchatDuPasseReponse
        {
            public bool active;
            public bool idempotent_replay;
            public SeasonIdentiteWire season;
        }

        [Serializable]
        sealed class SeasonIdentiteWire
        {
            public string id;
        }

        [Serializable]
        sealed class AchatDuPasseRequest
        {
            public string idempotency_key;
            public string season_id;
        }

        [Serializable]
        sealed class AcquittementOnboardingRequest
        {
            public string decision;
        }

        [Serializable]
        sealed class AcquittementOnboardingReponse
        {
            public string account_id;
            public string decision;
            public bool character_creation_onboarding_pending;
            public string acknowledged_at;
        }

        [Serializable]
        class ContextPresenceRequest
        {
            public string code;
            public string protocol_version;
        }

        /// <summary>
        /// Inherits code and protocol_version, so JsonUtility writes all three fields.
        /// AnnoncerLaPresenceDeContexte picks this shape only for a well-formed creature id;
        /// otherwise it uses the base class, and character_id is absent from the JSON rather than
        /// empty.
        /// </summary>
        [Serializable]
        sealed class ContextPresenceAvecCreatureRequest : ContextPresenceRequest
        {
            public string character_id;
        }

        [Serializable]
        sealed class PresenceRequest
        {
            public string state;
            public string detail;
            public bool joinable;
        }

        [Serializable]
        sealed class ChatReadRequest
        {
            public string cursor;
        }

        [Serializable]
        sealed class ChatEnvoiRequest
        {
            public string body;
        }

        [Serializable]
        sealed class FermetureDuMatchWire
        {
            public string match_id;
            public string status;
            public string reason;
        }

        [Serializable]
        sealed class ChatReportRequest
        {
            public string reason_code;
        }

        [Serializable]
        sealed class InvitationRequest
        {
            public string code;
        }

        [Serializable]
        sealed class FeedbackContexte
        {
            public string client_version;
            public string platform;
        }

        [Serializable]
        sealed class FeedbackRequete
        {
            public string category;
            public string message;
            public FeedbackContexte context;
        }

        [Serializable]
        sealed class FeedbackReponse
        {
            public string feedback_id;
            public string status;
            public bool idempotent_replay;
        }
        enum EntreeEnFile
        {
            Solo = 0,
            MeneurDEscouade = 1,
            MembreDEscouade = 2,
        }
        // Qui a amené la session courante écrit ça là où il l'annonce.
        enum OrigineDeSession
        {
            Aucune = 0,
            FichierDAppareil = 1,
            Autre = 2,
            MotDePasseTape = 3,
        }
        public struct ReponseDAtelier
        {
            public bool succes;
            public bool transport;
            public long statut;
            public string refus;
            public string corps;
            public int attenteSecondes;
        }
        sealed class VolDuRafraichissement
        {
            public LectureEnVol Pompe;
            public bool Verdict;
        }
        [Serializable]
        sealed class DepartSocialRequest
        {
            public string auth_provider;
            public string intent;
        }

        [Serializable]
        sealed class DepartSocialReponse
        {
            public string auth_provider;
            public string authorization_url;
            public string state;
            public string completion_token;
            public string expires_at;
        }

        [Serializable]
        sealed class SondeSocialeRequest
        {
            public string auth_provider;
            public string state;
            public string completion_token;
        }

        [Serializable]
        sealed class SondeSocialeReponse
        {
            public string status;
            public int retry_after_seconds;
            public string expires_at;
        }

        [Serializable]
        sealed class ConclusionSocialeRequest
        {
            public string auth_provider;
            public string state;
            public string completion_token;
            public bool release_unverified_holder;
        }

        /// <summary>
        /// The linking completion that carries a password. ConclusionDeLiaisonSansPreuveRequest
        /// below is the same shape without that field, so its JSON contains no password key at all.
        /// </summary>
        [Serializable]
        sealed class ConclusionDeLiaisonRequest
        {
            public string auth_provider;
            public string state;
            public string completion_token;
            public string password;
            public bool release_unverified_holder;
        }

        [Serializable]
        sealed class ConclusionDeLiaisonSansPreuveRequest
        {
            public string auth_provider;
            public string state;
            public string completion_token;
            public bool release_unverified_holder;
        }
        [Serializable]
        sealed class ConclusionDeLiaisonReponse
        {
            public string account_id;
            public string account_type;
            public bool idempotent_replay;
            public SessionResponse session;
        }

        /// <summary>
        /// The password variant of unlinking. DeliaisonSansPreuveRequest only names the provider,
        /// so it sends no password field.
        /// </summary>
        [Serializable]
        sealed class DeliaisonRequest
        {
            public string auth_provider;
            public string password;
        }

        [Serializable]
        sealed class DeliaisonSansPreuveRequest
        {
            public string auth_provider;
        }

        /// <summary>
        /// Extends SessionResponse, so one reply carries the inherited session fields plus the
        /// account and provider fields declared here.
        /// </summary>
        [Serializable]
        sealed class SessionSocialeReponse : SessionResponse
        {
            public string account_id;
            public string account_type;
            public string auth_provider;
            public bool created;
        }

        [Serializable]
        sealed class PoseDAdresseRequest
        {
            public string email;
            public string password;
        }

        [Serializable]
        sealed class PiecesGenereesEquipeesJson
        {
            public string hats;
            public string glasses;
            public string shoes;
            public string boomerangs;
        }
        [Serializable]
        sealed class PieceGenereeServieJson
        {
            public string kind;
            public string id;
            public string slot;
            public int package_format_version;
            public string package_sha256;
            public long package_bytes;
            public string package_url;
            public string portrait_url;
            public string origin;
            public NomsServisJson names;
        }
        [Serializable]
        sealed class NomsServisJson
        {
            public string fr;
            public string en;
        }

        // Lecture pure de la demande de suppression : un seul rejeu après un échec de transport.
        IEnumerator ConsultationDeSuppressionRoutine(Action<UI2SuppressionDeCompte.Resultat> fini)
        {
            // The session check runs first, then the base URL check. Both refusals are reported
            // with 0 attempts because nothing has been sent yet.
            if (!SessionVivante)
            {
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.SessionAbsente, "session-absente"), 0);
                yield break;
            }

            if (!BaseUrlResolue())
            {
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.NonConfigure, "backend-not-configured"), 0);
                yield break;
            }

            // dejaRejouee caps the loop at two sends. Because the GET is a pure read, resending it
            // cannot duplicate a deletion request. tentatives counts sends for
            // RendreLaSuppression: a transport failure followed by a success reports 2.
            bool dejaRejouee = false;
            int tentatives = 0;
            while (true)
            {
                HttpResult reponse = null;
                tentatives++;
                // reponse stays null if the callback never fires, and that case is handled the
                // same way as a transport error.
                yield return Send("GET", UI2SuppressionDeCompte.Route, null, accessToken, r => reponse = r);

                if (reponse == null || reponse.ErreurDeTransport)
                {
                    if (!dejaRejouee)
                    {
                        dejaRejouee = true;
                        Debug.LogWarning("[BBBUI2] UI2_SUPPRESSION_COMPTE consultation=transport-echec consequence=rejeu-unique-lecture-pure");
                        continue;
                    }

                    // Reached only on the second transport failure. It reports Issue.Transport
                    // with status 0 and no retry delay.
                    RendreLaSuppression(fini, UI2SuppressionDeCompte.Resultat.Refus(UI2SuppressionDeCompte.Issue.Transport, 0, FailureOf(reponse, "network-error"), 0), tentatives);
                    yield break;
                }

                if (reponse.Success)
                {
                    // A success status is turned into a Resultat by LireLaDemandeConsultee, which
                    // reads the status and the body.
                    RendreLaSuppression(fini, LireLaDemandeConsultee(reponse.Status, reponse.Body), tentatives);
                    yield break;
                }

                // A 404 is forced to AucuneDemande whatever code the body holds. Other statuses go
                // through InterpreterUnRefus, where the named code wins over the status. For
                // example, a 401 with "reauthentication_required" becomes MotDePasseRefuse, not
                // SessionExpiree. The retry delay is always 0 here.
                string code = CodeDeRefusDeSuppression(reponse);
                UI2SuppressionDeCompte.Issue issue = reponse.Status == 404
                    ? UI2SuppressionDeCompte.Issue.AucuneDemande
                    : UI2SuppressionDeCompte.InterpreterUnRefus(reponse.Status, code);
                RendreLaSuppression(fini, UI2SuppressionDeCompte.Resultat.Refus(issue, reponse.Status, code, 0), tentatives);
                yield break;
            }
        }

        // Annonce la présence dans le salon, avec la créature quand son identifiant est bien formé.
        IEnumerator AnnoncerLaPresenceDeContexte(string codeDuSalon, string characterId, Action<UI2VerdictSocial> fini)
        {
            string code;
            // A code that does not normalize is refused with the flag false, unlike the transport
            // refusals below, which pass true.
            if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(codeDuSalon, out code))
            {
                Rendre(fini, UI2VerdictSocial.Refus("geste-sans-salon", false));
                yield break;
            }

            // Only the presence of an access token is checked here. Without one, the verdict is
            // backend_unreachable with the flag true, and no request is made.
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }

            // A null id becomes empty. The pattern needs "chr_" followed by exactly 32 lowercase
            // hex digits, so an id with uppercase hex or only 31 digits falls back to the base
            // request and presence is announced without a creature.
            string creature = (characterId ?? string.Empty).Trim();
            ContextPresenceRequest requete;
            if (!Regex.IsMatch(creature, "^chr_[0-9a-f]{32}$"))
            {
                requete = new ContextPresenceRequest();
            }
            else
            {
                requete = new ContextPresenceAvecCreatureRequest { character_id = creature };
            }

            requete.code = code;
            // Sent as the string "35", formatted with the invariant culture.
            requete.protocol_version = 35.ToString(CultureInfo.InvariantCulture);
            string corps = JsonUtility.ToJson(requete);

            HttpResult reponse = null;
            yield return SendAvecRotation("POST", "/contexts/presence", corps, null, r => reponse = r, null);

            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }

            if (!reponse.Success)
            {
                string raison = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
                if (string.IsNullOrEmpty(raison))
                {
                    // When the body names no service error, a 422 becomes
                    // context_presence_invalid_request and any other status becomes
                    // backend_unreachable.
                    raison = reponse.Status == 422 ? "context_presence_invalid_request" : "backend_unreachable";
                }

                Debug.LogWarning("[BBBUI2] UI2_PRESENCE_CONTEXTE http=" + reponse.Status + " raison=" + raison);
                // A 429 carries reponse.RetryAfter. Otherwise the flag is true only when the
                // status is not 422 and UI2PresenceDeContexte.RefusDefinitif rejects the reason.
                // For example, a 422 always passes false, while a 503 with an empty body passes
                // true unless backend_unreachable is judged definitive.
                Rendre(fini, reponse.Status == 429
                    ? UI2VerdictSocial.RefusAvecDelai(raison, reponse.RetryAfter)
                    : UI2VerdictSocial.Refus(raison, reponse.Status != 422 && !UI2PresenceDeContexte.RefusDefinitif(raison)));
                yield break;
            }

            float duree;
            string room;
            string erreur;
            // A reply that succeeds but cannot be parsed is refused with the parser's error text
            // and the flag true.
            if (!UI2BackendContractParser.ParseContextPresence(reponse.Body, out duree, out room, out erreur))
            {
                Rendre(fini, UI2VerdictSocial.Refus(erreur, true));
                yield break;
            }

            // realtimeSinceStartupAsDouble keeps advancing regardless of Time.timeScale, so
            // renewal timing does not follow game speed.
            double maintenant = Time.realtimeSinceStartupAsDouble;
            // A live presence with the same normalized code is renewed; any other case is recorded
            // as a new entry. Both calls receive the raw characterId rather than the trimmed
            // value, and only the renewal turns null into empty.
            if (UI2PresenceDeContexte.Vivante && string.Equals(UI2PresenceDeContexte.CodeDuSalon, code, StringComparison.Ordinal))
            {
                UI2PresenceDeContexte.NoterLeRenouvellement(duree, maintenant, characterId ?? string.Empty);
            }
            else
            {
                UI2PresenceDeContexte.NoterLEntree(code, characterId, duree, maintenant);
            }

            // The room returned by the parser is handed to the lobby chat before success is
            // reported.
            UI2ChatSalon.PoserLaRoom(room);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        enum GenreDeGeste
        {
            Connexion = 0,
            Creation = 1,
            ReconnexionInvitee = 2,
        }
    }
}
