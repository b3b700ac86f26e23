/*
 * Translates the squad matchmaking contract into client values and holds the current squad cohort.
 * Served JSON is parsed by `TryLireLaCohorteDeLaFile` through `JsonUtility` into private wire
 * classes, checked for cohort id, protocol, queue, mode and seats, and turned into a `Cohorte`
 * with its `Siege` list; `DepuisLeTicket` builds one from a ticket instead. Three static values
 * (`courante`, `refusDeSuivi`, `suiviEnAttente`) are shared, and each setter raises `Change` only
 * when the value really differs. The `CorpsDuJoinDeCohorte` overloads all funnel into the widest
 * one, which serializes the body and then appends release and mode. `EscouadePeutEntrerEnFile` and
 * `JugerLeSuivi` gate the play and follow actions on capabilities, squad, account and matchmaking
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// File matchmaking de l'escouade : contraction PURE entre les codes du
    /// contrat et leur affichage, et lecture de la cohorte.
    /// </summary>
    /// <remarks>
    /// Le client produit `join_pubkey`, jamais une signature. Le `party_id` n'est pas
    /// envoyé au join.
    /// </remarks>
    public static class UI2FileEscouade
    {
        public const string Tag = "UI2_FILE_ESCOUADE";

        public const string Capabilite = "party_queue";

        public const string CapabiliteClassee = "ranked_party_queue";

        /// <summary>
        /// Returned by `JugerLeSuivi`; `Rien` means no follow action applies.
        /// </summary>
        public enum VerdictDuSuivi
        {
            Rien,
            Suivre,
            AutreFile,
            IdentiteInconnue
        }

        /// <summary>
        /// Produced by `LireLEtatDuSiege`; `Pending` is a squad-only state recognized before the
        /// casual statuses.
        /// </summary>
        public enum EtatDuSiege
        {
            Inconnu,
            Pending,
            EnFile,
            Sorti
        }

        /// <summary>
        /// Field names match the served JSON keys, which `JsonUtility` maps by name.
        /// </summary>
        [Serializable]
        private sealed class SiegeWire
        {
            public string solvedex_id;

            public string status;
        }

        /// <summary>
        /// Mirrors the served cohort JSON key by key; nulls and bounds are normalized only
        /// afterwards, when `TryLireLaCohorteServie` builds the `Cohorte`.
        /// </summary>
        [Serializable]
        private sealed class CohorteWire
        {
            public string mode;

            public string search_started_at;

            public int waited_seconds;

            public string status;

            public bool can_cancel;

            public string cohort_id;

            public string party_id;

            public string leader;

            public int protocol_version;

            public string state;

            public string expires_at;

            public string server_now;

            public int expected_size;

            public SiegeWire[] members;

            public string queue;
        }

        /// <summary>
        /// Cohorte bâtie à partir d'un ticket et de ses sièges, sans passer par un
        /// `enqueue` de la session. Sans escouade ni siège, rien n'est bâti.
        /// </summary>
        public static Cohorte DepuisLeTicket(string partyId, IList<Siege> sieges)
        {
            if (string.IsNullOrEmpty(partyId))
            {
                // A null or empty party id yields null rather than an empty cohort.
                return null;
            }

            // The seats are copied into a new list, so the cohort does not share the caller's
            // list.
            var bas = new List<Siege>();
            if (sieges != null)
            {
                for (int i = 0; i < sieges.Count; i++)
                {
                    bas.Add(sieges[i]);
                }
            }

            // un ticket sans membre retombe sur l'affichage solo.
            if (bas.Count == 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_TICKET_PARTY_SANS_MEMBRES party=" + partyId + " consequence=affichage-solo");
                return null;
            }

            // The expected size is the member count, and the served-only fields stay empty; `Mode`
            // keeps its "ffa" default and `TypeDeFile` its enum default.
            return new Cohorte
            {
                CohorteId = string.Empty,
                PartyId = partyId,
                Meneur = string.Empty,
                Etat = string.Empty,
                ServerNow = string.Empty,
                ExpiresAt = string.Empty,
                TailleAttendue = bas.Count,
                Sieges = bas
            };
        }

        /// <summary>Raisons connues de la garde de liste.</summary>
        private static readonly string[] RaisonsComprises = new[]
        {
            RaisonFileCollectiveFermee,
            RaisonPasDEscouade,
            RaisonPasMeneur,
            RaisonEscouadeTropGrande,
            RaisonMembreHorsLigne,
            RaisonMembreOccupe,
            RaisonCohorteIntrouvable
        };

        /// <summary>
        /// Route of the casual squad queue.
        /// </summary>
        public static string Route => RouteDe(UI2Matchmaking.TypeDeFile.Casual);

        public static string RouteDe(UI2Matchmaking.TypeDeFile type)
        {
            // The squad route is the casual route of the same queue type with "/party" appended.
            return UI2FileCasual.RouteDe(type) + "/party";
        }

        public static string CapabiliteDe(UI2Matchmaking.TypeDeFile type)
        {
            // Ranked uses its own capability; every other queue type uses `party_queue`.
            return type == UI2Matchmaking.TypeDeFile.Classee ? CapabiliteClassee : Capabilite;
        }

        /// <summary>
        /// Open as soon as either the casual or the ranked squad capability is available.
        /// </summary>
        public static bool UneFileCollectiveOuverte => UI2Capabilities.IsAvailable(Capabilite) || UI2Capabilities.IsAvailable(CapabiliteClassee);

        public static IEnumerable<string> RaisonsDeLaGardeListe
        {
            // Returns a copy, so a caller that casts the result back to an array cannot alter the
            // shared list of reasons.
            get { return (string[])RaisonsComprises.Clone(); }
        }

        /// <summary>
        /// Le code retenu pour le toast de la garde : un code connu de la garde est
        /// rendu tel quel, sinon la file casual le traduit.
        /// </summary>
        public static string RaisonDuRefus(string codeServi)
        {
            // A code found by ordinal comparison is returned unchanged; a null, empty or unknown
            // code is handed to the casual queue's translation.
            if (!string.IsNullOrEmpty(codeServi))
            {
                for (int i = 0; i < RaisonsComprises.Length; i++)
                {
                    if (string.Equals(RaisonsComprises[i], codeServi, StringComparison.Ordinal))
                    {
                        return codeServi;
                    }
                }
            }

            return UI2FileCasual.RaisonDuRefus(codeServi);
        }

        public const string RaisonFileCollectiveFermee = "party_queue_disabled";

        public const string RaisonPasDEscouade = "party_not_found";

        public const string RaisonPasMeneur = "party_not_leader";

        public const string RaisonEscouadeTropGrande = "party_too_large_for_mode";

        public const string RaisonMembreHorsLigne = "party_member_offline";

        public const string RaisonMembreOccupe = "party_member_busy";

        public const string RaisonCohorteIntrouvable = "party_queue_cohort_not_found";

        /// <summary>
        /// These three client-side codes are not in `RaisonsComprises`, so `RaisonDuRefus` passes
        /// them to the casual translation.
        /// </summary>
        public const string RaisonAutreFile = "client_escouade_autre_file";

        public const string RaisonIdentiteAbsente = "client_escouade_identite_absente";

        public const string RaisonCoquilleBloquee = "client_escouade_maj_requise";

        public const string EvenementEscouadeSortie = "mm_party_cancelled";

        public const string EvenementEscouadeIncomplete = "mm_party_incomplete";

        /// <summary>Causes locales stables d'un jouer refusé avant l'appel API.</summary>
        public static string RaisonLocaleDeJouer()
        {
            return UI2Matchmaking.RaisonLocaleDeLancement();
        }

        /// <summary>Événement live → cause affichable ; vide si l'événement ne concerne pas
        /// une sortie collective.</summary>
        public static string RaisonDeLaSortieCollective(string kind)
        {
            // Only the two exact event kinds map to a cause, each to itself; every other kind,
            // null included, gives an empty string.
            if (string.Equals(kind, EvenementEscouadeSortie, StringComparison.Ordinal))
            {
                return EvenementEscouadeSortie;
            }

            if (string.Equals(kind, EvenementEscouadeIncomplete, StringComparison.Ordinal))
            {
                return EvenementEscouadeIncomplete;
            }

            return string.Empty;
        }

        public static EtatDuSiege LireLEtatDuSiege(string brut)
        {
            // "pending" is tested first because it is a squad seat state, not a casual status;
            // then active casual statuses map to `EnFile`, terminal ones to `Sorti`, and anything
            // else to `Inconnu`.
            if (string.Equals(brut, "pending", StringComparison.Ordinal))
            {
                return EtatDuSiege.Pending;
            }

            UI2FileCasual.Statut statut = UI2FileCasual.LireLeStatut(brut);
            if (UI2FileCasual.EstActif(statut))
            {
                return EtatDuSiege.EnFile;
            }

            if (UI2FileCasual.EstTerminal(statut))
            {
                return EtatDuSiege.Sorti;
            }

            return EtatDuSiege.Inconnu;
        }

        /// <summary>
        /// Lit la cohorte servie. Une cohorte servie sur un autre protocole est refusée.
        /// </summary>
        public static bool TryLireLaCohorte(string json, int protocoleAttendu, out Cohorte cohorte)
        {
            // Without a served queue, the cohort is taken to belong to the casual queue.
            return TryLireLaCohorteDeLaFile(json, protocoleAttendu, UI2Matchmaking.TypeDeFile.Casual, out cohorte);
        }

        /// <summary>
        /// A served queue takes precedence over `type`; `type` is used only when the queue key is
        /// absent or empty, and an unreadable queue rejects the cohort.
        /// </summary>
        public static bool TryLireLaCohorteDeLaFile(string json, int protocoleAttendu, UI2Matchmaking.TypeDeFile type, out Cohorte cohorte)
        {
            if (!TryLireLaCohorteServie(json, protocoleAttendu, out cohorte, out string fileServie))
            {
                return false;
            }

            if (string.IsNullOrEmpty(fileServie))
            {
                cohorte.TypeDeFile = type;
                return true;
            }

            if (!UI2FileCasual.TryLireLaFile(fileServie, out UI2Matchmaking.TypeDeFile typeServi))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_COHORTE_FILE_INCONNUE queue=" + fileServie + " consequence=cohorte-refusee");
                cohorte = null;
                return false;
            }

            cohorte.TypeDeFile = typeServi;
            return true;
        }

        /// <summary>
        /// Checks run in order: empty JSON, parse exception, missing cohort id, protocol mismatch,
        /// then the seat and mode checks on the built cohort. Any failure returns false with a null
        /// cohort.
        /// </summary>
        private static bool TryLireLaCohorteServie(string json, int protocoleAttendu, out Cohorte cohorte, out string fileServie)
        {
            fileServie = string.Empty;
            cohorte = null;
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }

            CohorteWire wire;
            try
            {
                wire = JsonUtility.FromJson<CohorteWire>(json);
            }
            catch (Exception)
            {
                return false;
            }

            if (wire == null || string.IsNullOrEmpty(wire.cohort_id))
            {
                return false;
            }

            // Captured before the protocol check, but the caller ignores it whenever this method
            // returns false.
            fileServie = wire.queue ?? string.Empty;

            // A served version of 3 with 2 expected returns false and logs both values.
            if (wire.protocol_version != protocoleAttendu)
            {
                Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_COHORTE_AUTRE_PROTOCOLE servi=" + wire.protocol_version + " attendu=" + protocoleAttendu + " consequence=cohorte-refusee");
                return false;
            }

            cohorte = new Cohorte
            {
                Mode = string.IsNullOrEmpty(wire.mode) ? "ffa" : wire.mode,
                SearchStartedAt = wire.search_started_at ?? string.Empty,
                WaitedSeconds = Math.Max(0, wire.waited_seconds),
                Statut = wire.status ?? string.Empty,
                PeutAnnuler = wire.can_cancel,
                CohorteId = wire.cohort_id,
                PartyId = wire.party_id ?? string.Empty,
                Meneur = wire.leader ?? string.Empty,
                Etat = wire.state ?? string.Empty,
                ServerNow = wire.server_now ?? string.Empty,
                ExpiresAt = wire.expires_at ?? string.Empty,
                TailleAttendue = wire.expected_size,
                Sieges = LireLesSieges(wire.members)
            };

            // une clef `mode` présente mais vide refuse aussi la cohorte.
            if (cohorte.Sieges.Count == 0 || !UI2ModesScreen.EstFileCasual(cohorte.Mode)
                || (UI2BackendContractParser.PorteSesClefs(json, new string[] { "mode" }) && string.IsNullOrEmpty(wire.mode)))
            {
                // The same warning is logged whether the cohort has no usable seat, a mode that is
                // not a casual queue mode, or an empty `mode` key.
                Debug.LogWarning("[BBBUI2] UI2_FILE_ESCOUADE_COHORTE_SANS_SIEGE consequence=cohorte-refusee");
                cohorte = null;
                return false;
            }

            return true;
        }

        private static List<Siege> LireLesSieges(SiegeWire[] servis)
        {
            // An absent member array yields an empty list, which then rejects the cohort.
            var sieges = new List<Siege>();
            if (servis == null)
            {
                return sieges;
            }

            for (int i = 0; i < servis.Length; i++)
            {
                SiegeWire wire = servis[i];
                // Seats without an id are skipped, and the rest keep their served order, which
                // `MemeCohorte` relies on when it compares seats by position.
                if (wire == null || string.IsNullOrEmpty(wire.solvedex_id))
                {
                    continue;
                }

                sieges.Add(new Siege
                {
                    SolvedexId = wire.solvedex_id,
                    Etat = LireLEtatDuSiege(wire.status)
                });
            }

            return sieges;
        }

        /// <summary>
        /// Client view of a squad cohort, filled either from served JSON or from a ticket.
        /// </summary>
        public sealed class Cohorte
        {
            public UI2Matchmaking.TypeDeFile TypeDeFile;

            public string Mode = "ffa";

            public string SearchStartedAt = string.Empty;

            /// <summary>Secondes écoulées servies.</summary>
            public int WaitedSeconds;

            public string Statut = string.Empty;

            public bool PeutAnnuler;

            public string CohorteId;

            public string PartyId;

            public string Meneur;

            /// <summary>État servi tel quel.</summary>
            public string Etat;

            /// <summary>Horloge serveur servie, conservée telle quelle.</summary>
            public string ServerNow;

            public string ExpiresAt;

            public int TailleAttendue;

            public List<Siege> Sieges;

            /// <summary>
            /// Counts only the seats whose state is `EnFile`.
            /// </summary>
            public int EnFile
            {
                get
                {
                    int num = 0;
                    if (Sieges != null)
                    {
                        for (int i = 0; i < Sieges.Count; i++)
                        {
                            if (Sieges[i].Etat == EtatDuSiege.EnFile)
                            {
                                num++;
                            }
                        }
                    }

                    return num;
                }
            }

            public int Total
            {
                get
                {
                    // The larger of the expected size and the seat count: expected 4 with 2 seats
                    // gives 4, and expected 0 with 3 seats gives 3.
                    int num = Sieges != null ? Sieges.Count : 0;
                    if (TailleAttendue <= num)
                    {
                        return num;
                    }

                    return TailleAttendue;
                }
            }

            public bool Porte(string solvedexId)
            {
                // Ids are compared ordinally; an empty id is never carried.
                if (string.IsNullOrEmpty(solvedexId) || Sieges == null)
                {
                    return false;
                }

                for (int i = 0; i < Sieges.Count; i++)
                {
                    if (string.Equals(Sieges[i].SolvedexId, solvedexId, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                return false;
            }

            public EtatDuSiege EtatDe(string solvedexId)
            {
                // Returns the state of the first seat with that id, or `Inconnu` when there is
                // none.
                if (string.IsNullOrEmpty(solvedexId) || Sieges == null)
                {
                    return EtatDuSiege.Inconnu;
                }

                for (int i = 0; i < Sieges.Count; i++)
                {
                    if (string.Equals(Sieges[i].SolvedexId, solvedexId, StringComparison.Ordinal))
                    {
                        return Sieges[i].Etat;
                    }
                }

                return EtatDuSiege.Inconnu;
            }
        }

        public struct Siege
        {
            public string SolvedexId;

            public EtatDuSiege Etat;
        }

        /// <summary>
        /// `JsonUtility` writes these fields under their own names, so the names form the join
        /// contract.
        /// </summary>
        [Serializable]
        private sealed class JoinDeCohorteBody
        {
            public string join_pubkey;

            public int protocol_version;

            public string cohort_id;
        }

        /// <summary>
        /// Corps du join portant en plus la coquille déclarée par le client.
        /// </summary>
        [Serializable]
        private sealed class JoinDeCohorteBodyAvecCoquille
        {
            public string join_pubkey;

            public int protocol_version;

            public string cohort_id;

            public string shell_id;
        }

        /// <summary>
        /// Raised by `Poser`, `NoterLeRefusDeSuivi` and `NoterUnSuiviEnAttente`, and only when the
        /// stored value actually changes.
        /// </summary>
        public static event Action Change;

        private static Cohorte courante;

        private static string refusDeSuivi = string.Empty;

        private static bool suiviEnAttente;

        /// <summary>Cohorte courante de la file d'escouade.</summary>
        public static Cohorte Courante => courante;

        public static void Poser(Cohorte cohorte)
        {
            // When the two cohorts are judged the same, the new instance still replaces the old
            // one, which refreshes fields that `MemeCohorte` ignores (cohort id, state, server
            // clock, expiry, wait) without raising `Change`.
            if (MemeCohorte(courante, cohorte))
            {
                courante = cohorte;
                return;
            }

            courante = cohorte;
            Change?.Invoke();
        }

        public static void Oublier()
        {
            // Clearing raises `Change` only if a cohort was set.
            Poser(null);
        }

        /// <summary>
        /// Corps du join de la file d'escouade : clé, protocole et cohorte. Le
        /// `party_id` n'est pas envoyé.
        /// </summary>
        public static string CorpsDuJoinDeCohorte(string joinPubkey, int protocolVersion, string cohorteId)
        {
            // Each shorter overload passes null for the missing values and finally the casual
            // queue type.
            return CorpsDuJoinDeCohorte(joinPubkey, protocolVersion, cohorteId, null);
        }

        /// <summary>
        /// Une `coquilleDeclaree` non vide ajoute `shell_id` au corps.
        /// </summary>
        public static string CorpsDuJoinDeCohorte(string joinPubkey, int protocolVersion, string cohorteId, string coquilleDeclaree)
        {
            return CorpsDuJoinDeCohorte(joinPubkey, protocolVersion, cohorteId, coquilleDeclaree, null);
        }

        public static string CorpsDuJoinDeCohorte(string joinPubkey, int protocolVersion, string cohorteId, string coquilleDeclaree, string releaseDeclaree)
        {
            return CorpsDuJoinDeCohorte(joinPubkey, protocolVersion, cohorteId, coquilleDeclaree, releaseDeclaree, null);
        }

        public static string CorpsDuJoinDeCohorte(string joinPubkey, int protocolVersion, string cohorteId, string coquilleDeclaree, string releaseDeclaree, string mode)
        {
            return CorpsDuJoinDeCohorte(joinPubkey, protocolVersion, cohorteId, coquilleDeclaree, releaseDeclaree, mode, UI2Matchmaking.TypeDeFile.Casual);
        }

        public static string CorpsDuJoinDeCohorte(string joinPubkey, int protocolVersion, string cohorteId, string coquilleDeclaree, string releaseDeclaree, string mode, UI2Matchmaking.TypeDeFile type)
        {
            if (string.IsNullOrEmpty(cohorteId))
            {
                // Without a cohort id, no body is produced.
                return string.Empty;
            }

            // `shell_id` is present only when a shell is declared, because it selects the second
            // wire class rather than writing an empty field.
            string corps = string.IsNullOrEmpty(coquilleDeclaree)
                ? JsonUtility.ToJson(new JoinDeCohorteBody
                {
                    join_pubkey = joinPubkey ?? string.Empty,
                    protocol_version = protocolVersion,
                    cohort_id = cohorteId
                })
                : JsonUtility.ToJson(new JoinDeCohorteBodyAvecCoquille
                {
                    join_pubkey = joinPubkey ?? string.Empty,
                    protocol_version = protocolVersion,
                    cohort_id = cohorteId,
                    shell_id = coquilleDeclaree
                });
            // The declared release is appended first, then the casual helper adds the mode for the
            // given queue type.
            return UI2FileCasual.AjouterLeMode(SolvedexIdentiteDeclaree.AjouterLaRelease(corps, releaseDeclaree), mode, type);
        }

        public static string RefusDeSuivi => refusDeSuivi;

        public static void NoterLeRefusDeSuivi(string code)
        {
            // Null is stored as empty, so switching between null and "" does not raise `Change`.
            string valeur = code ?? string.Empty;
            if (string.Equals(refusDeSuivi, valeur, StringComparison.Ordinal))
            {
                return;
            }

            refusDeSuivi = valeur;
            Change?.Invoke();
        }

        public static bool SuiviEnAttente => suiviEnAttente;

        public static void NoterUnSuiviEnAttente(bool enAttente)
        {
            if (suiviEnAttente == enAttente)
            {
                return;
            }

            suiviEnAttente = enAttente;
            Change?.Invoke();
        }

        private static bool MemeCohorte(Cohorte a, Cohorte b)
        {
            // Two nulls are the same; a single null is a change.
            if (a == null || b == null)
            {
                return a == null && b == null;
            }

            // Two cohorts with null seat lists are treated as different, and all string fields are
            // compared ordinally.
            if (a.Mode != b.Mode || a.TypeDeFile != b.TypeDeFile || a.Meneur != b.Meneur || a.Statut != b.Statut
                || a.SearchStartedAt != b.SearchStartedAt || a.PeutAnnuler != b.PeutAnnuler
                || !string.Equals(a.PartyId, b.PartyId, StringComparison.Ordinal)
                || a.Sieges == null || b.Sieges == null || a.Sieges.Count != b.Sieges.Count
                || a.TailleAttendue != b.TailleAttendue)
            {
                return false;
            }

            // Seats are compared by position, so the same members in a different order count as a
            // change.
            for (int i = 0; i < a.Sieges.Count; i++)
            {
                if (!string.Equals(a.Sieges[i].SolvedexId, b.Sieges[i].SolvedexId, StringComparison.Ordinal)
                    || a.Sieges[i].Etat != b.Sieges[i].Etat)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Le "Jouer" n'entre en file d'escouade que si la capacité de la file active
        /// est ouverte, s'il y a une escouade à deux membres ou plus, une identité connue
        /// et une file réelle. En dessous, il reste la file solo.
        /// </summary>
        public static bool EscouadePeutEntrerEnFile()
        {
            // Checks the capability of the currently active queue type, not just any squad
            // capability.
            if (!UI2Capabilities.IsAvailable(CapabiliteDe(UI2Matchmaking.TypeDeFileActif)))
            {
                return false;
            }

            // Entering the queue requires at least two members, while following only requires one.
            if (UI2Escouade.Party == null || UI2Escouade.Membres.Count < 2)
            {
                return false;
            }

            if (string.IsNullOrEmpty(UI2Escouade.MonCompte))
            {
                return false;
            }

            // The final requirement is that matchmaking is running against a real queue.
            return UI2Matchmaking.FileReelle();
        }

        /// <summary>
        /// Verdict du "Suivre" : rien avec un ticket en main, sans file collective
        /// ouverte ou sans escouade ; identité inconnue sans compte ; autre file si le
        /// joueur est déjà occupé dans le jeu.
        /// </summary>
        public static VerdictDuSuivi JugerLeSuivi(bool ticketEnMain)
        {
            // The order of checks decides the verdict: a ticket in hand gives `Rien` even for a
            // player without an account.
            if (ticketEnMain || !UneFileCollectiveOuverte)
            {
                return VerdictDuSuivi.Rien;
            }

            if (UI2Escouade.Party == null || UI2Escouade.Membres.Count == 0)
            {
                return VerdictDuSuivi.Rien;
            }

            if (string.IsNullOrEmpty(UI2Escouade.MonCompte))
            {
                return VerdictDuSuivi.IdentiteInconnue;
            }

            // A player who is already busy in the game is sent elsewhere rather than made to
            // follow.
            if (UI2Matchmaking.OccupeDansLeJeu)
            {
                return VerdictDuSuivi.AutreFile;
            }

            return VerdictDuSuivi.Suivre;
        }
    }
}
