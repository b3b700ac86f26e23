using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Client de la file casual et de la file classee: corps du join et du
    /// consentement, lecture du ticket polle, codes de refus et routes.
    /// </summary>
    public static class UI2FileCasual
    {
        /// <summary>
        /// Vrai si le contrat des modes a ete servi dans cette partie. Faux
        /// par defaut: seul le mode ffa passe alors, corps inchange.
        /// </summary>
        private static bool contratDesModesServi;

        /// <summary>Vrai si un contrat des modes servi existe dans cette partie.</summary>
        public static bool ContratDesModesServi
        {
            get { return contratDesModesServi; }
        }

        /// <summary>Note si le contrat des modes a ete servi.</summary>
        public static void NoterLeContratDesModes(bool servi)
        {
            contratDesModesServi = servi;
        }

        /// <summary>Code de refus d'un mode demande indisponible ou ferme.</summary>
        public const string RaisonModeIndisponible = "queue_mode_unavailable";

        /// <summary>Evenement de file: le mode demande est devenu indisponible.</summary>
        public const string EvenementFileFermee = "mm_queue_mode_unavailable";
        public const string Tag = "UI2_FILE_CASUAL";
        public const string Route = "/queue/casual";

        /// <summary>
        /// Route de la file classee, distincte du casual. Un ticket polle
        /// porte le champ <c>queue</c>, qui vaut "ranked" ou "casual".
        /// </summary>
        public const string RouteClassee = "/queue/ranked";

        /// <summary>
        /// Valeurs du champ <c>queue</c> dans les reponses de join, de poll et
        /// de ready: ce que le serveur REPOND, pas la route visee. Le champ
        /// reste optionnel cote client.
        /// </summary>
        public const string FileServieClassee = "ranked";
        public const string FileServieCasual = "casual";

        /// <summary>Suffixe de la route de consentement d'une file.</summary>
        public const string SuffixeReady = "/ready";

        /// <summary>
        /// Cadence plancher du poll, en secondes. Le client suit la cadence
        /// du serveur sans descendre sous ce plancher.
        /// </summary>
        public const int CadencePlancherSecondes = 1;

        /// <summary>Codes d'echec des reponses de file.</summary>
        public const string RaisonTicketIntrouvable = "queue_ticket_not_found";
        public const string RaisonPollTropRapide = "queue_poll_too_fast";
        public const string RaisonCandidatPerime = "queue_candidate_stale";
        public const string RaisonRequeteInvalide = "queue_invalid_request";
        public const string RaisonDemarrageEnCours = "queue_start_in_progress";
        public const string RaisonProtocoleNonSupporte = "queue_protocol_unsupported";
        public const string RaisonQuotaAtteint = "queue_quota_exceeded";
        public const string RaisonFileIndisponible = "casual_queue_unavailable";
        public const string RaisonAbandonEnCooldown = "queue_abandon_cooldown";
        public const string RaisonPlateformeIndisponible = "content_platform_unavailable";
        public const string RaisonConflitDeFile = "queue_kind_conflict";
        public const string SuffixeDuDelai = "_delai";
        public const string RaisonRefusInconnu = "queue_refus_inconnu";
        public const string RaisonConnexionInstable = "client_connexion_instable";
        public const string RaisonContenuPerime = "client_contenu_perime";

        /// <summary>
        /// Codes de refus de file reconnus: <see cref="RaisonDuRefus"/> les
        /// rend tels quels.
        /// </summary>
        private static readonly string[] RaisonsComprises = new string[]
        {
            "party_queue_required",
            "queue_mode_conflict",
            "queue_mode_unavailable",
            "queue_ticket_not_found",
            "queue_poll_too_fast",
            "queue_candidate_stale",
            "queue_invalid_request",
            "queue_start_in_progress",
            "queue_protocol_unsupported",
            "shell_update_required",
            "queue_quota_exceeded",
            "casual_queue_unavailable",
            "queue_abandon_cooldown",
            "mode_closed",
            "content_release_mismatch",
            "session_content_release_outdated",
            "match_release_unavailable",
            "content_platform_unavailable",
            "queue_kind_conflict",
        };

        /// <summary>Echecs consecutifs illisibles avant l'ecran d'echec.</summary>
        public const int EchecsIllisiblesToleres = 3;

        /// <summary>Un pair de la ligne a refuse le ready check.</summary>
        public const string EvenementPairARefuse = "mm_peer_declined";

        /// <summary>Un pair absent a la ligne: le reste confirme peut repartir.</summary>
        public const string EvenementPairMuet = "mm_peer_timeout";

        /// <summary>La creation de la partie a la fin a echoue: le client se remet en attente.</summary>
        public const string EvenementCreationEchouee = "mm_start_failed";

        /// <summary>Un candidat gele a attendu trop longtemps dans un ready check.</summary>
        public const string EvenementEvince = "mm_evicted_stale";

        /// <summary>Mode ferme pendant la recherche: ticket termine.</summary>
        public const string EvenementModeFerme = "mode_closed";

        /// <summary>Reste de la ligne remis en file apres l'absence d'un joueur.</summary>
        public const string EvenementRemisEnFileAbsent = "mm_requeued_absent";

        /// <summary>Ligne annulee apres des absences repetees.</summary>
        public const string EvenementAnnuleAbsencesRepetees = "mm_cancelled_absent_repeated";

        /// <summary>Noms des champs du corps poll. <c>ready_check</c> gouverne le consentement, <c>match</c> la partie.</summary>
        public const string ChampReadyCheck = "ready_check";
        public const string ChampMatch = "match";

        /// <summary>Reponses du consentement poste a <c>/ready</c>.</summary>
        public const string ReponseAccepte = "accept";
        public const string ReponseRefuse = "decline";

        /// <summary>
        /// Ajoute le mode au corps selon le type de file: la classee prend
        /// ffa par defaut et n'accepte que ffa, duos ou trios; les autres
        /// types passent par <see cref="AjouterLeMode(string, string)"/>.
        /// </summary>
        public static string AjouterLeMode(
            string corps, string mode, UI2Matchmaking.TypeDeFile type)
        {
            if (type != UI2Matchmaking.TypeDeFile.Classee)
            {
                return AjouterLeMode(corps, mode);
            }
            // An empty or null mode on the ranked queue becomes ffa, so a ranked body always
            // carries an explicit mode. This path never checks the served mode contract, unlike
            // the casual overload.
            string classe = string.IsNullOrEmpty(mode) ? "ffa" : mode;
            // Any mode outside the three ranked modes gives an empty string, which callers treat
            // as "no body to send."
            if (classe != "ffa" && classe != "duos" && classe != "trios")
            {
                return string.Empty;
            }
            // Appending needs a closing brace to cut off. A body that is empty or not a JSON
            // object gives an empty string rather than malformed JSON.
            if (string.IsNullOrEmpty(corps) || !corps.EndsWith("}", StringComparison.Ordinal))
            {
                return string.Empty;
            }
            // Drops the final brace and puts the mode back in front of it. For example, {"a":1}
            // becomes {"a":1,"mode":"duos"}.
            return corps.Substring(0, corps.Length - 1)
                + ",\"mode\":\"" + classe + "\"}";
        }

        /// <summary>
        /// Ajoute le champ <c>{"mode":"ffa|duos|trios"}</c> a la fin du corps.
        /// Un mode null rend le corps intact; un mode invalide rend une
        /// chaine vide.
        /// </summary>
        public static string AjouterLeMode(string corps, string mode)
        {
            // Null means "no mode asked." The body goes through untouched, and this is checked
            // before validation so null is not treated as invalid.
            if (mode == null)
            {
                return corps;
            }
            if (mode != "ffa" && mode != "duos" && mode != "trios")
            {
                return string.Empty;
            }
            // This check comes after validation, so an unknown mode is refused even without the
            // contract. Without the contract, ffa is sent implicitly by leaving the body bare, and
            // duos or trios are refused.
            if (!contratDesModesServi)
            {
                // Sans contrat des modes servi, seul ffa passe, corps inchange.
                return mode == "ffa" ? corps : string.Empty;
            }
            if (string.IsNullOrEmpty(corps) || !corps.EndsWith("}", StringComparison.Ordinal))
            {
                return string.Empty;
            }
            return corps.Substring(0, corps.Length - 1)
                + ",\"mode\":\"" + mode + "\"}";
        }

        /// <summary>Route du type choisi.</summary>
        public static string RouteDe(UI2Matchmaking.TypeDeFile type)
        {
            return type == UI2Matchmaking.TypeDeFile.Classee
                ? RouteClassee
                : Route;
        }

        /// <summary>Vrai si le statut correspond a une file encore vivante.</summary>
        public static bool EstActif(Statut statut)
        {
            // Inconnu is neither active nor terminal, so callers must handle it on its own.
            return statut == Statut.Searching
                || statut == Statut.ReadyCheck
                || statut == Statut.Starting
                || statut == Statut.Matched;
        }

        /// <summary>Vrai si le statut clot le ticket.</summary>
        public static bool EstTerminal(Statut statut)
        {
            return statut == Statut.Cancelled
                || statut == Statut.Declined
                || statut == Statut.ReadyCheckExpired
                || statut == Statut.Evicted
                || statut == Statut.Completed;
        }

        /// <summary>Lit le statut brut du central. <c>Inconnu</c> si le champ manque ou sort du vocabulaire.</summary>
        public static Statut LireLeStatut(string brut)
        {
            switch (brut)
            {
                case "searching": return Statut.Searching;
                // The constant is "ready_check", so the field name and the status value share one
                // spelling. Changing ChampReadyCheck changes the status that is recognised here.
                case ChampReadyCheck: return Statut.ReadyCheck;
                case "starting": return Statut.Starting;
                case "matched": return Statut.Matched;
                case "cancelled": return Statut.Cancelled;
                case "declined": return Statut.Declined;
                case "ready_check_expired": return Statut.ReadyCheckExpired;
                case "evicted": return Statut.Evicted;
                case "completed": return Statut.Completed;
                // A null, empty or unknown status all land here. TryLireLeTicket then rejects the
                // ticket.
                default: return Statut.Inconnu;
            }
        }

        /// <summary>
        /// Duree d'attente rendue lisible: secondes, puis minutes ET secondes
        /// des 60 s, minutes seules sur une borne ronde. Vide si nulle ou
        /// negative.
        /// </summary>
        public static string AttenteLisible(int secondes)
        {
            // Zero and negative waits show no label at all, not "0 s".
            if (secondes <= 0)
            {
                return string.Empty;
            }
            CultureInfo c = CultureInfo.InvariantCulture;
            if (secondes < 60)
            {
                return secondes.ToString(c) + " s";
            }
            // For example, 45 gives "45 s", 125 gives "2 min 05 s" (seconds padded to two digits),
            // and 120 gives "2 min". Invariant culture keeps the digits the same whatever the
            // device locale.
            int min = secondes / 60;
            int rest = secondes % 60;
            if (rest != 0)
            {
                return min.ToString(c) + " min " + rest.ToString("00", c) + " s";
            }
            return min.ToString(c) + " min";
        }

        /// <summary>Copie des codes reconnus par <see cref="RaisonDuRefus"/>.</summary>
        public static IEnumerable<string> RaisonsDeLaGardeListe
        {
            // A copy is returned so a caller cannot change the list that RaisonDuRefus checks
            // against.
            get { return (string[])RaisonsComprises.Clone(); }
        }

        /// <summary>
        /// Code d'un refus de file. Un refus de compte devient le code de
        /// compte requis; un code reconnu est rendu tel quel; tout autre code
        /// devient <see cref="RaisonRefusInconnu"/> avec un avertissement.
        /// </summary>
        public static string RaisonDuRefus(string codeServi)
        {
            // The account refusal is tested first, so it wins even if the same code also appeared
            // in the recognised list.
            if (UI2ReseauRaisons.EstLeRefusDeCompte(codeServi))
            {
                return "online_compte_requis";
            }
            // Matching is ordinal and case-sensitive. A null or empty code skips the loop and
            // falls through to the generic refusal.
            if (!string.IsNullOrEmpty(codeServi))
            {
                for (int i = 0; i < RaisonsComprises.Length; i++)
                {
                    if (string.Equals(
                            RaisonsComprises[i], codeServi,
                            StringComparison.Ordinal))
                    {
                        return codeServi;
                    }
                }
            }
            // Un code inconnu devient un refus nomme generique et laisse une
            // trace.
            Debug.LogWarning(
                "[BBBUI2] " + UI2FileCasual.Tag + "_REFUS_INCONNU code="
                + (string.IsNullOrEmpty(codeServi) ? "-" : codeServi)
                + " consequence=refus-nomme-generique");
            return UI2FileCasual.RaisonRefusInconnu;
        }

        /// <summary>
        /// Vrai si le poller survit a cet echec et retente le poll: un poll
        /// trop rapide ou un candidat perime du ready check.
        /// </summary>
        public static bool SeRepolleEnSilence(string codeServi)
        {
            // Only these two codes are retried with no message to the player. The comparison is
            // exact and ordinal.
            return string.Equals(codeServi, RaisonCandidatPerime, StringComparison.Ordinal)
                || string.Equals(codeServi, RaisonPollTropRapide, StringComparison.Ordinal);
        }

        /// <summary>
        /// Juge l'echec du consentement: repoll silencieux pour les codes
        /// silencieux, refus nomme pour tout autre code servi, puis connexion
        /// instable au-dela de <see cref="EchecsIllisiblesToleres"/> echecs
        /// illisibles consecutifs.
        /// </summary>
        public static VerdictDuConsentement JugerLEchecDuConsentement(
            string codeServi, int echecsIllisiblesConsecutifs)
        {
            // Order matters here. Silent codes are checked before the generic "any served code is
            // a named refusal" rule, or they would be shown as refusals.
            if (SeRepolleEnSilence(codeServi))
            {
                return VerdictDuConsentement.RepollSilencieux;
            }
            if (!string.IsNullOrEmpty(codeServi))
            {
                return VerdictDuConsentement.RefusNomme;
            }
            // Unreadable failures with no code are retried while the count is at most the
            // tolerance. With the tolerance at 3, failures 1 to 3 repoll and the 4th consecutive
            // one gives ConnexionInstable. The caller owns resetting the counter.
            if (echecsIllisiblesConsecutifs
                <= UI2FileCasual.EchecsIllisiblesToleres)
            {
                return VerdictDuConsentement.RepollSilencieux;
            }
            return VerdictDuConsentement.ConnexionInstable;
        }

        /// <summary>Verdict de l'echec du consentement.</summary>
        public enum VerdictDuConsentement
        {
            RepollSilencieux,
            RefusNomme,
            ConnexionInstable,
        }

        /// <summary>
        /// Evenements servis de <c>seq</c> superieur au dernier vu, tries par
        /// <c>seq</c> croissant. <paramref name="plafond"/> recoit le plus
        /// grand <c>seq</c> connu.
        /// </summary>
        public static List<Evenement> EvenementsNouveaux(
            IList<Evenement> servis, int dernierSeq, out int plafond)
        {
            // The ceiling starts at the last seen seq, so it never goes backwards even when no
            // newer event is served.
            plafond = dernierSeq;
            List<Evenement> nouveaux = new List<Evenement>();
            if (servis == null)
            {
                return nouveaux;
            }
            for (int index = 0; index < servis.Count; index++)
            {
                Evenement evenement = servis[index];
                // A strict comparison keeps an event already seen from being replayed. Events with
                // the same seq above the last one are all kept.
                if (evenement.Seq > dernierSeq)
                {
                    nouveaux.Add(evenement);
                }
                // The ceiling is updated from every served event, not only the new ones. It is the
                // same here because the start is dernierSeq.
                if (evenement.Seq > plafond)
                {
                    plafond = evenement.Seq;
                }
            }
            // Served order is not trusted. List.Sort is not stable, so events with equal seq may
            // come out in any order.
            nouveaux.Sort((premier, second) => premier.Seq.CompareTo(second.Seq));
            return nouveaux;
        }

        /// <summary>
        /// Secondes restantes jusqu'a l'echeance, mesurees sur l'horloge du
        /// serveur. Faux si l'un des deux instants est illisible.
        /// </summary>
        public static bool TrySecondesRestantes(
            string serverNow, string deadline, out float restant)
        {
            restant = 0f;
            DateTime maintenant;
            DateTime echeance;
            if (!TryLireLInstant(serverNow, out maintenant)
                || !TryLireLInstant(deadline, out echeance))
            {
                return false;
            }
            // Both instants come from the server clock, so a skewed device clock does not shift
            // the countdown. A deadline already passed clamps to 0 instead of going negative.
            restant = Mathf.Max(0f, (float)(echeance - maintenant).TotalSeconds);
            return true;
        }

        /// <summary>Lit un instant servi au format aller-retour.</summary>
        public static bool TryLireLInstant(string brut, out DateTime instant)
        {
            instant = default(DateTime);
            if (string.IsNullOrEmpty(brut))
            {
                return false;
            }
            // RoundtripKind keeps the offset or UTC marker of the served text, so the two instants
            // are compared as the server wrote them.
            return DateTime.TryParse(
                brut, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out instant);
        }

        /// <summary>Cadence du poll: celle du serveur, jamais sous le plancher.</summary>
        public static int CadenceDePoll(int pollAfterSeconds)
        {
            // For example, a served 5 stays 5, while 0 or a negative value (including a missing
            // field read as 0) becomes the 1-second floor.
            return pollAfterSeconds >= CadencePlancherSecondes
                ? pollAfterSeconds
                : CadencePlancherSecondes;
        }

        /// <summary>Un ticket du central.</summary>
        public sealed class Ticket
        {
            /// <summary>Mode de jeu du ticket, ffa par defaut.</summary>
            public string Mode;

            /// <summary>Type de file du ticket; casual si le champ manque.</summary>
            public UI2Matchmaking.TypeDeFile TypeDeFile;

            /// <summary>
            /// Identifiant stable de cohorte servi dans tous les polls.
            /// </summary>
            public string CohorteId;

            /// <summary>
            /// Meneur actif de cohorte.
            /// </summary>
            public string Meneur;

            /// <summary>Vrai si le joueur peut retirer le ticket de la file.</summary>
            public bool PeutAnnuler;

            /// <summary>
            /// Repere serveur du debut de la recherche, a defaut l'entree en file.
            /// </summary>
            public string SearchStartedAt;

            /// <summary>Identifiant opaque du ticket du joueur.</summary>
            public string TicketId;

            /// <summary>Statut lu du vocabulaire ferme du contrat.</summary>
            public Statut Statut;

            /// <summary>Horloge serveur du corps poll, recopiee telle quelle.</summary>
            public string ServerNow;

            /// <summary>Repere serveur de l'entree en file, servi verbatim.</summary>
            public string EnqueuedAt;

            /// <summary>Secondes d'attente servies par le serveur.</summary>
            public int WaitedSeconds;

            /// <summary>Cadence de poll demandee par le serveur, en secondes.</summary>
            public int PollAfterSeconds;

            /// <summary>Inscrits en recherche dans le corps poll.</summary>
            public int SearchersCount;

            /// <summary>
            /// Vrai si le serveur annonce la file pleine (<c>servers_full</c>).
            /// Toujours faux hors de la recherche.
            /// </summary>
            public bool ServeursPleins;

            /// <summary>Evenements du ticket, dans l'ordre servi.</summary>
            public List<Evenement> Evenements;

            /// <summary>Vrai si le serveur a servi un ready check non nul.</summary>
            public bool ReadyCheckServi;

            /// <summary>Ready check ouvert, lu seulement s'il est servi.</summary>
            public ReadyCheck ReadyCheck;

            /// <summary>Vrai si le serveur a servi un champ <c>match</c> non nul.</summary>
            public bool MatchServi;

            /// <summary>Corps exact du match servi. Vide sinon.</summary>
            public string MatchJson;

            /// <summary>Cohorte servie par ce poll. Nulle pour un ticket solo.</summary>
            public UI2FileEscouade.Cohorte Cohorte;
        }

        /// <summary>Un ready check ouvert.</summary>
        public struct ReadyCheck
        {
            public string CandidateId;
            public string Deadline;
            public int Accepted;
            public int Total;
            public string MyResponse;
        }

        /// <summary>
        /// Un evenement de ticket. <c>At</c> est l'horodatage servi verbatim.
        /// </summary>
        public struct Evenement
        {
            public int Seq;
            public string Kind;
            public string At;
        }

        /// <summary>Statuts du champ <c>status</c> du ticket.</summary>
        public enum Statut
        {
            Inconnu,
            Searching,
            ReadyCheck,
            Starting,
            Matched,
            Cancelled,
            Declined,
            ReadyCheckExpired,
            Evicted,
            Completed,
        }

        /// <summary>Corps du join sans identite de coque.</summary>
        [Serializable]
        private sealed class JoinBody
        {
            public string join_pubkey;
            public int protocol_version;
        }

        /// <summary>Corps du join avec l'identite de coque declaree.</summary>
        [Serializable]
        private sealed class JoinBodyAvecCoquille
        {
            public string join_pubkey;
            public int protocol_version;
            public string shell_id;
        }

        /// <summary>Corps du consentement poste a <c>/ready</c>.</summary>
        [Serializable]
        private sealed class ReadyBody
        {
            /// <summary><c>accept</c> ou <c>decline</c>.</summary>
            public string response;
            public string candidate_id;
        }

        /// <summary>Reponse brute du central. JsonUtility ne lit que les champs du ticket.</summary>
        [Serializable]
        private sealed class TicketWire
        {
            public string mode;
            public string cohort_id;
            public string leader;
            public bool can_cancel;
            public string search_started_at;
            public string ticket_id;
            public string queue;
            public string status;
            public string server_now;
            public string enqueued_at;
            public int waited_seconds;
            public int poll_after_seconds;
            public EvenementWire[] events;
            public int searchers_count;
            public ReadyCheckWire ready_check;
            /// <summary>Saturation de la file servie.</summary>
            public bool servers_full;
            public string party_id;
            public MembreDeCohorteWire[] party_members;
        }

        [Serializable]
        private sealed class MembreDeCohorteWire
        {
            public string solvedex_id;
            public string status;
        }

        /// <summary>Ligne brute d'un evenement.</summary>
        [Serializable]
        private sealed class EvenementWire
        {
            public int seq;
            public string kind;
            public string at;
        }

        /// <summary>Ready check brut.</summary>
        [Serializable]
        private sealed class ReadyCheckWire
        {
            public string candidate_id;
            public string deadline;
            public int accepted;
            public int total;
            public string my_response;
        }

        /// <summary>
        /// Parse le corps d'une reponse de file. Faux si le champ de statut manque
        /// ou porte une valeur hors du vocabulaire ferme: le poller compte alors
        /// l'echec, il ne devine pas un succes.
        /// </summary>
        public static bool TryLireLeTicket(string json, out Ticket ticket)
        {
            ticket = null;
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }
            TicketWire wire;
            try
            {
                // JsonUtility throws on text that is not JSON. This is turned into a plain false
                // so the poller counts it as a failure.
                wire = JsonUtility.FromJson<TicketWire>(json);
            }
            catch (Exception)
            {
                return false;
            }
            // A body with no ticket_id is not a ticket, even if it parses.
            if (wire == null || string.IsNullOrEmpty(wire.ticket_id))
            {
                return false;
            }
            Statut statut = LireLeStatut(wire.status);
            if (statut == Statut.Inconnu)
            {
                Debug.LogWarning(
                    "[BBBUI2] " + Tag + "_STATUT_INCONNU statut="
                    + (wire.status ?? "-") + " consequence=ticket-refuse");
                return false;
            }
            // JsonUtility builds an empty object for a nested serializable field even when the
            // JSON holds null, so wire.ready_check alone cannot tell served from null. Whether the
            // field was served is taken from the raw text instead.
            List<bool> nullitesReadyCheck = UI2BackendContractParser.NullitesDe(
                json, ChampReadyCheck);
            List<bool> nullitesMatch = UI2BackendContractParser.NullitesDe(
                json, ChampMatch);
            // Each key must appear exactly once. A missing or repeated key leaves nothing to pair
            // with, and the whole ticket is rejected.
            if (nullitesReadyCheck.Count != 1 || nullitesMatch.Count != 1)
            {
                Debug.LogWarning(
                    "[BBBUI2] " + UI2FileCasual.Tag
                    + "_NULLITES_NON_APPARIABLES ready_check="
                    + nullitesReadyCheck.Count
                    + " match=" + nullitesMatch.Count
                    + " consequence=ticket-refuse");
                return false;
            }
            Ticket lu = new Ticket();
            // An empty or missing mode is read as ffa. A key that is present but empty is still
            // rejected further down.
            lu.Mode = string.IsNullOrEmpty(wire.mode) ? "ffa" : wire.mode;
            lu.CohorteId = wire.cohort_id ?? string.Empty;
            lu.Meneur = wire.leader ?? string.Empty;
            // A missing search start falls back to the enqueue time, so the wait is measured from
            // entry into the queue.
            lu.SearchStartedAt = string.IsNullOrEmpty(wire.search_started_at)
                ? wire.enqueued_at
                : wire.search_started_at;
            // A bool left out of the JSON reads as false, so the key's presence is checked in the
            // raw text. With no key, only a ticket with no party that is still searching or in a
            // ready check may cancel.
            lu.PeutAnnuler = UI2BackendContractParser.PorteSesClefs(
                                  json, "can_cancel")
                ? wire.can_cancel
                : string.IsNullOrEmpty(wire.party_id)
                    && (statut == Statut.Searching || statut == Statut.ReadyCheck);
            lu.TicketId = wire.ticket_id;
            lu.Statut = statut;
            lu.ServerNow = wire.server_now;
            lu.EnqueuedAt = wire.enqueued_at;
            lu.WaitedSeconds = wire.waited_seconds;
            lu.PollAfterSeconds = wire.poll_after_seconds;
            lu.SearchersCount = wire.searchers_count;
            // A served servers_full is ignored outside Searching, so the flag never survives into
            // a ready check or a match.
            lu.ServeursPleins = statut == Statut.Searching && wire.servers_full;
            lu.Evenements = new List<Evenement>();
            lu.ReadyCheckServi = !nullitesReadyCheck[0];
            lu.MatchServi = !nullitesMatch[0];
            lu.MatchJson = string.Empty;
            lu.Cohorte = UI2FileEscouade.DepuisLeTicket(
                wire.party_id,
                LireLesSiegesDuTicket(wire.party_members));
            // The ticket is assigned before the mode and queue checks so it can be read by them.
            // Every later rejection sets it back to null, so false never comes with a ticket.
            ticket = lu;
            // Rejects a mode that is not a casual-screen mode, and also a "mode" key served empty,
            // even though an absent key defaults to ffa.
            if (!UI2ModesScreen.EstFileCasual(ticket.Mode)
                || (UI2BackendContractParser.PorteSesClefs(json, "mode")
                    && string.IsNullOrEmpty(wire.mode)))
            {
                ticket = null;
                return false;
            }
            // An unknown queue value is rejected rather than guessed. An absent value means
            // casual.
            if (!TryLireLaFile(wire.queue, out UI2Matchmaking.TypeDeFile file))
            {
                Debug.LogWarning(
                    "[BBBUI2] " + Tag + "_FILE_INCONNUE queue=" + wire.queue
                    + " consequence=ticket-refuse");
                ticket = null;
                return false;
            }
            ticket.TypeDeFile = file;
            // The party gets the ticket-level fields copied onto it, so screens reading only the
            // party see the same mode, queue, leader and wait.
            if (ticket.Cohorte != null)
            {
                ticket.Cohorte.Mode = ticket.Mode;
                ticket.Cohorte.TypeDeFile = ticket.TypeDeFile;
                ticket.Cohorte.CohorteId = ticket.CohorteId;
                ticket.Cohorte.Meneur = ticket.Meneur;
                ticket.Cohorte.SearchStartedAt = ticket.SearchStartedAt;
                ticket.Cohorte.WaitedSeconds = ticket.WaitedSeconds;
                ticket.Cohorte.PeutAnnuler = ticket.PeutAnnuler;
                ticket.Cohorte.Statut = wire.status;
                // While searching, a party with fewer seats queued than its total is shown as
                // "assembling" instead of the raw status.
                if (statut == Statut.Searching
                    && ticket.Cohorte.EnFile < ticket.Cohorte.Total)
                {
                    ticket.Cohorte.Statut = "assembling";
                }
            }
            if (wire.events != null)
            {
                for (int indiceEvenement = 0;
                     indiceEvenement < wire.events.Length;
                     indiceEvenement++)
                {
                    EvenementWire brut = wire.events[indiceEvenement];
                    // Null entries in the events array are skipped, not turned into events with
                    // seq 0.
                    if (brut != null)
                    {
                        ticket.Evenements.Add(new Evenement
                        {
                            Seq = brut.seq,
                            Kind = brut.kind,
                            At = brut.at,
                        });
                    }
                }
            }
            // This reads the ready check only when the raw text served it non-null. Otherwise the
            // default struct is left in place.
            if (ticket.ReadyCheckServi && wire.ready_check != null)
            {
                ticket.ReadyCheck = new ReadyCheck
                {
                    CandidateId = wire.ready_check.candidate_id,
                    Deadline = wire.ready_check.deadline,
                    Accepted = wire.ready_check.accepted,
                    Total = wire.ready_check.total,
                    MyResponse = wire.ready_check.my_response,
                };
            }
            if (ticket.MatchServi)
            {
                // The match is kept as its exact raw object text. It is empty if the key does not
                // hold an object.
                ticket.MatchJson = ExtraireLObjet(json, ChampMatch);
            }
            return true;
        }

        /// <summary>
        /// Lit la file servie par le central. Son ABSENCE est un ticket casual.
        /// </summary>
        public static bool TryLireLaFile(
            string servie, out UI2Matchmaking.TypeDeFile type)
        {
            type = UI2Matchmaking.TypeDeFile.Casual;
            if (string.IsNullOrEmpty(servie)
                || string.Equals(
                    servie, FileServieCasual, StringComparison.Ordinal))
            {
                return true;
            }
            if (string.Equals(
                    servie, FileServieClassee, StringComparison.Ordinal))
            {
                type = UI2Matchmaking.TypeDeFile.Classee;
                return true;
            }
            return false;
        }

        private static List<UI2FileEscouade.Siege> LireLesSiegesDuTicket(
            MembreDeCohorteWire[] servis)
        {
            List<UI2FileEscouade.Siege> sieges = new List<UI2FileEscouade.Siege>();
            if (servis == null)
            {
                return sieges;
            }

            for (int index = 0; index < servis.Length; index++)
            {
                MembreDeCohorteWire membre = servis[index];
                // Members without an id cannot be seated and are skipped, so the seat count can be
                // smaller than the served array.
                if (membre == null || string.IsNullOrEmpty(membre.solvedex_id))
                {
                    continue;
                }
                sieges.Add(new UI2FileEscouade.Siege
                {
                    SolvedexId = membre.solvedex_id,
                    Etat = UI2FileEscouade.LireLEtatDuSiege(membre.status),
                });
            }
            return sieges;
        }

        /// <summary>
        /// Isole le sous-objet d'une cle, de son <c>{</c> a son <c>}</c>
        /// apparies, chaines traitees. Vide si la cle manque ou ne porte pas
        /// un objet.
        /// </summary>
        public static string ExtraireLObjet(string json, string champ)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(champ))
            {
                return string.Empty;
            }
            string cle = "\"" + champ + "\"";
            // This takes the first occurrence of the quoted key anywhere in the text, whatever its
            // nesting depth.
            int debut = json.IndexOf(cle, StringComparison.Ordinal);
            if (debut < 0)
            {
                return string.Empty;
            }
            int i = debut + cle.Length;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }
            // The key must be followed, after optional whitespace, by a colon, or this is not a
            // key/value pair.
            if (i >= json.Length || json[i] != ':')
            {
                return string.Empty;
            }
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }
            // A value that is not an object (null, a string, a number) gives an empty string.
            if (i >= json.Length || json[i] != '{')
            {
                return string.Empty;
            }
            int debutObjet = i;
            // The depth starts at 0 on the opening brace itself, which raises it to 1. Reaching 0
            // again marks the matching closing brace.
            int profondeur = 0;
            bool dansChaine = false;
            bool echappee = false;
            for (; i < json.Length; i++)
            {
                char c = json[i];
                if (dansChaine)
                {
                    // The character after a backslash is skipped, so an escaped quote does not end
                    // the string early.
                    if (echappee)
                    {
                        echappee = false;
                    }
                    else if (c == '\\')
                    {
                        echappee = true;
                    }
                    else if (c == '"')
                    {
                        dansChaine = false;
                    }
                    continue;
                }
                // Braces inside strings are ignored, so a "}" inside a value does not close the
                // object.
                if (c == '"')
                {
                    dansChaine = true;
                }
                else if (c == '{')
                {
                    profondeur++;
                }
                else if (c == '}')
                {
                    profondeur--;
                    if (profondeur == 0)
                    {
                        return json.Substring(debutObjet, i - debutObjet + 1);
                    }
                }
            }
            // An object that is never closed gives an empty string, not a partial one.
            return string.Empty;
        }

        /// <summary>Corps exact a signer puis a envoyer a <see cref="Route"/>.</summary>
        public static string CorpsDuJoin(string joinPubkey, int protocolVersion)
        {
            return CorpsDuJoin(joinPubkey, protocolVersion, null);
        }

        /// <summary>
        /// Corps du join avec l'identite de coque declaree. Une valeur vide
        /// ou nulle ne porte pas le champ <c>shell_id</c>.
        /// </summary>
        public static string CorpsDuJoin(
            string joinPubkey, int protocolVersion, string coquilleDeclaree)
        {
            return CorpsDuJoin(joinPubkey, protocolVersion, coquilleDeclaree, null);
        }

        /// <summary>
        /// Corps du join avec l'identite de coque et la release du contenu
        /// declarees.
        /// </summary>
        public static string CorpsDuJoin(
            string joinPubkey, int protocolVersion, string coquilleDeclaree,
            string releaseDeclaree)
        {
            return CorpsDuJoin(
                joinPubkey, protocolVersion, coquilleDeclaree, releaseDeclaree,
                null);
        }

        /// <summary>Corps du join casual avec le mode demande.</summary>
        public static string CorpsDuJoin(
            string joinPubkey, int protocolVersion, string coquilleDeclaree,
            string releaseDeclaree, string mode)
        {
            return CorpsDuJoin(
                joinPubkey, protocolVersion, coquilleDeclaree, releaseDeclaree,
                mode, UI2Matchmaking.TypeDeFile.Casual);
        }

        /// <summary>Forme selon le type de file.</summary>
        public static string CorpsDuJoin(
            string joinPubkey, int protocolVersion, string coquilleDeclaree,
            string releaseDeclaree, string mode, UI2Matchmaking.TypeDeFile type)
        {
            string corps;
            // JsonUtility writes every field, so a separate type without shell_id keeps an empty
            // shell from being sent as "shell_id":"".
            if (string.IsNullOrEmpty(coquilleDeclaree))
            {
                corps = JsonUtility.ToJson(new JoinBody
                {
                    join_pubkey = joinPubkey ?? string.Empty,
                    protocol_version = protocolVersion,
                });
            }
            else
            {
                corps = JsonUtility.ToJson(new JoinBodyAvecCoquille
                {
                    join_pubkey = joinPubkey ?? string.Empty,
                    protocol_version = protocolVersion,
                    shell_id = coquilleDeclaree,
                });
            }
            // The release is appended first and the mode last. An empty result from either step
            // means the body must not be sent.
            return AjouterLeMode(
                SolvedexIdentiteDeclaree.AjouterLaRelease(corps, releaseDeclaree),
                mode,
                type);
        }

        /// <summary>
        /// Corps du consentement poste a <c>/ready</c>: accepter ou refuser
        /// le candidat. Vide si le candidat manque ou la reponse est invalide.
        /// </summary>
        public static string CorpsDuReady(string reponse, string candidateId)
        {
            // Both checks return an empty body, never a partial one. The response is matched
            // exactly and case-sensitively against accept or decline.
            if (string.IsNullOrEmpty(candidateId))
            {
                return string.Empty;
            }
            if (!string.Equals(reponse, ReponseAccepte, StringComparison.Ordinal)
                && !string.Equals(reponse, ReponseRefuse, StringComparison.Ordinal))
            {
                return string.Empty;
            }
            return JsonUtility.ToJson(new ReadyBody
            {
                response = reponse,
                candidate_id = candidateId,
            });
        }

        /// <summary>Route de lecture d'un ticket.</summary>
        public static string RouteDuTicket(string ticketId)
        {
            return RouteDuTicket(UI2Matchmaking.TypeDeFile.Casual, ticketId);
        }

        public static string RouteDuTicket(
            UI2Matchmaking.TypeDeFile type, string ticketId)
        {
            // An empty ticket id gives an empty route instead of a bare queue route that would
            // address the queue itself.
            return string.IsNullOrEmpty(ticketId)
                ? string.Empty
                : RouteDe(type) + "/" + ticketId;
        }

        /// <summary>Route du consentement d'une file.</summary>
        public static string RouteDuReady(string ticketId)
        {
            return RouteDuReady(UI2Matchmaking.TypeDeFile.Casual, ticketId);
        }

        public static string RouteDuReady(
            UI2Matchmaking.TypeDeFile type, string ticketId)
        {
            string route = RouteDuTicket(type, ticketId);
            // The empty route is carried through so that /ready is never added to a missing
            // ticket.
            return string.IsNullOrEmpty(route) ? string.Empty : route + SuffixeReady;
        }

        /// <summary>Route d'attente estimee de la file et du mode.</summary>
        public static string RouteDeLEta(
            UI2Matchmaking.TypeDeFile type, string mode)
        {
            // An empty mode asks for the ffa estimate, matching the ffa default used for join
            // bodies.
            return RouteDe(type) + "/eta?mode="
                + (string.IsNullOrEmpty(mode) ? "ffa" : mode);
        }
    }
}
