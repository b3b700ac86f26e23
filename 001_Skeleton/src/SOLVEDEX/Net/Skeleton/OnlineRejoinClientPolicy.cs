using System;
using SOLVEDEX.Net.Attestation;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Classe les echecs vus par le client (chute de session, refus du lobby, refus du billet,
    /// autre protocole) en decisions de reprise.
    /// </summary>
    public static class OnlineRejoinClientPolicy
    {
        /// <summary>Le protocole de partie de ce client ; un billet pour un autre est refuse.</summary>
        public const byte ClientProtocolVersion = 35;

        /// <summary>Le premier mot d'un motif de chute ("match-end-seen detail=..." donne "match-end-seen").</summary>
        public static string ExtractLossToken(string reason)
        {
            if (string.IsNullOrEmpty(reason))
            {
                return "inconnue";
            }
            string trimmed = reason.Trim();
            int end = 0;
            while (end < trimmed.Length && !char.IsWhiteSpace(trimmed[end]))
            {
                end++;
            }
            return end == 0 ? "inconnue" : trimmed.Substring(0, end);
        }

        public static OnlineRejoinDecision ClassifySessionLoss(string reason)
        {
            string token = ExtractLossToken(reason);
            switch (token)
            {
                case "voluntary-departure":
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "voluntary-departure", 0.0, false);
                case "match-end-seen":
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "fin-de-partie-vue", 0.0, false);
                case "rejoin-waiting-closed":
                case "rejoin-absence-notice":
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "session-terminale", 0.0, false);
            }
            if (token.StartsWith("peer-left-slot-", StringComparison.Ordinal))
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, "session-terminale", 0.0, false);
            }
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, "chute:" + token, 0.0, false);
        }

        public static OnlineRejoinDecision ClassifyLobbyFailure(string failureReason, JoinAdmissionReason refusal)
        {
            string cause = "lobby:" + (refusal == JoinAdmissionReason.None
                ? ExtractLossToken(failureReason)
                : JoinAdmissionReasonCode.Describe(refusal));
            switch (refusal)
            {
                case JoinAdmissionReason.RejoinMatchOver:
                case JoinAdmissionReason.RejoinNotParticipant:
                case JoinAdmissionReason.RejoinSeatLeft:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, cause, 0.0, false);
                case JoinAdmissionReason.RejoinSeatBusy:
                case JoinAdmissionReason.RejoinCapacity:
                case JoinAdmissionReason.ServerBusy:
                case JoinAdmissionReason.AccountDuplicate:
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, cause, 0.0, false);
                case JoinAdmissionReason.None:
                    break;
                default:
                    // Billet, cle ou preuve refuses : le billet ne resservira pas.
                    return OnlineRejoinDecision.Of(OnlineRejoinVerdict.RetryWithNewTicket, cause, 0.0, true);
            }
            string token = ExtractLossToken(failureReason);
            if (string.Equals(token, "version-rejected", StringComparison.Ordinal)
                || string.Equals(token, "catalog-rejected", StringComparison.Ordinal))
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, cause, 0.0, false);
            }
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, cause, 0.0, false);
        }

        /// <summary>
        /// Statut 0 : le service n'a pas repondu. 426 demande une mise a jour. 404, 410, 401 et
        /// 403 sont definitifs ; 408, 429 et 5xx se reessaient apres le delai demande.
        /// </summary>
        public static OnlineRejoinDecision ClassifyRejoinTicketFailure(int status, string reasonCode, double retryAfterSeconds)
        {
            string cause = "billet:" + (string.IsNullOrEmpty(reasonCode)
                ? status.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : reasonCode);
            if (status == 426)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, cause, 0.0, false);
            }
            if (status == 0 || status == 408 || status == 429 || status >= 500)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, cause, retryAfterSeconds, false);
            }
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, cause, 0.0, false);
        }

        public static bool IsRejoinableProtocol(int protocolVersion)
        {
            return protocolVersion == ClientProtocolVersion;
        }

        public static bool TryRefuseOtherProtocol(int protocolVersion, out OnlineRejoinDecision decision)
        {
            if (IsRejoinableProtocol(protocolVersion))
            {
                decision = default(OnlineRejoinDecision);
                return false;
            }
            decision = OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate,
                "protocole-different:" + protocolVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                0.0, false);
            return true;
        }

        /// <summary>Un client en attente d'invitation abandonne apres 600 s.</summary>
        public const double WaitingCapSeconds = 600.0;

        public static bool IsWaitingCapExceeded(double waitingSinceSeconds, double nowSeconds)
        {
            return !double.IsNaN(waitingSinceSeconds) && nowSeconds - waitingSinceSeconds >= WaitingCapSeconds;
        }

        /// <summary>
        /// Lecture de la partie active par le service : 404 et 410 disent qu'il n'y a plus de
        /// partie a reprendre ; le reste est passager.
        /// </summary>
        public static OnlineRejoinDecision ClassifyActiveMatchFailure(int status, string failure)
        {
            string cause = "partie-active:" + (string.IsNullOrEmpty(failure)
                ? status.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : failure);
            if (status == 404 || status == 410)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Terminal, cause, 0.0, false);
            }
            if (status == 426)
            {
                return OnlineRejoinDecision.Of(OnlineRejoinVerdict.TerminalUpdate, cause, 0.0, false);
            }
            return OnlineRejoinDecision.Of(OnlineRejoinVerdict.Retry, cause, 0.0, false);
        }

        /// <summary>Retry-After en secondes entieres ; absent ou illisible donne 0.</summary>
        public static double ParseRetryAfterSeconds(string header)
        {
            int seconds;
            if (string.IsNullOrEmpty(header)
                || !int.TryParse(header.Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out seconds))
            {
                return 0.0;
            }
            return seconds;
        }

        /// <summary>
        /// Seul un telephone annonce sa mise en pause au serveur, et seulement en partie : ni
        /// pendant une reprise pas encore assise, ni apres un depart choisi.
        /// </summary>
        public static bool ShouldSendPauseIntent(bool inMatch, bool mobilePlatform, bool rejoinMode, bool rejoinSeated,
            bool departureRequested)
        {
            return inMatch && mobilePlatform && (!rejoinMode || rejoinSeated) && !departureRequested;
        }

        public static ClientIntentCode ResolvePauseIntent(bool paused)
        {
            return paused ? ClientIntentCode.Background : ClientIntentCode.Foreground;
        }

        public static string Label(OnlineRejoinClientPhase phase)
        {
            switch (phase)
            {
                case OnlineRejoinClientPhase.None: return "aucune";
                case OnlineRejoinClientPhase.Waiting: return "attente";
                case OnlineRejoinClientPhase.Invited: return "invite";
                case OnlineRejoinClientPhase.Loading: return "chargement";
                case OnlineRejoinClientPhase.Loaded: return "charge";
                case OnlineRejoinClientPhase.Seated: return "assis";
                default: return "inconnue";
            }
        }
    }
}
