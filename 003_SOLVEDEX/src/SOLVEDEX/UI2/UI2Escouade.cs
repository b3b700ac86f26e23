/*
 * Holds the shared static state of the player's party, the received and sent party invitations,
 * the outgoing invite requests still being settled, and a queue of sent-invitation results to
 * show. Every mutator that changes that state raises Change. The server-fed writers (Poser,
 * PoserInvitations, PoserLesInvitations, PoserLAccuse, RetirerInvitation) do nothing when
 * UI2Stubs.EcritureSocialeObsolete returns true. A send runs CommencerEnvoi, then the request,
 * then FinirEnvoi, while PoserLAccuse and PoserLesInvitations reconcile the pending entry with
 * what the server returned. Seat counts come from the mode geometry and the party's member list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// État observable des escouades que le joueur est en train de composer.
    /// </summary>
    public static class UI2Escouade
    {
        /// <summary>
        /// Local pseudo-states that EtatInvitationPour reports while an envois entry exists for the
        /// target. They are not server statuses, but TermesDesEtatsDInvitation still yields a
        /// translation term for each one.
        /// </summary>
        private const string EtatEnvoi = "sending";
        private const string EtatEnvoyeSansCorps = "sent";
        private const string EtatReessai = "retry";
        public const string Capabilite = "party";
        public const double Cadence = 5d;
        public const string TermeToast = "ui2_party_toast";
        public const string TermeAccepter = "ui2_party_accepter";

        /// <summary>
        /// One outgoing invite per target account: the key CommencerEnvoi hands out and reuses on
        /// every retry while the entry lives, whether a request is in flight, whether the server
        /// acknowledged it with or without a returned invitation, and the earliest realtime second
        /// a retry may start.
        /// </summary>
        private sealed class Envoi
        {
            internal string clef;
            internal bool enVol;
            internal bool accuseSansCorps;
            internal bool accuseAvecCorps;
            internal double pasAvant;
        }

        /// <summary>
        /// envois is keyed by target account id. reponses holds received invitation ids with a
        /// reply in flight. invitationsTraitees holds received ids already answered or expired, so
        /// a later server list cannot bring them back. statutsConnus holds the last status seen per
        /// sent invitation id.
        /// </summary>
        private static readonly Dictionary<string, Envoi> envois = new Dictionary<string, Envoi>(StringComparer.Ordinal);
        private static readonly HashSet<string> reponses = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> invitationsTraitees = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> statutsConnus = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Queue<InvitationSortante> resultats = new Queue<InvitationSortante>();
        /// <summary>
        /// RaisonDuRefus passes through any code in this list and maps every other code to
        /// "capability_unknown".
        /// </summary>
        public static readonly string[] RefusConnus = new[]
        {
            "party_disabled", "party_not_found", "party_full", "party_not_leader",
            "party_member_not_found", "party_invitation_not_found",
            "party_invitation_expired", "party_invite_not_friend",
            "party_invite_self", "party_invite_pending", "party_rate_limited",
            "account_blocked", "idempotency_conflict", "invalid_idempotency_key",
            "account_required", "account_banned", "account_suspended",
            "chat_room_not_found", "recipient_unavailable"
        };

        [Serializable]
        public sealed class Presence
        {
            public bool online;
            public string state;
            public string detail;
        }

        [Serializable]
        public sealed class Membre
        {
            public string solvedex_id;
            public string display_name;
            public string handle;
            public bool is_leader;
            public string joined_at;
            public string selected_creature;
            public bool anonymized;
            public Presence presence;
        }

        [Serializable]
        public sealed class Groupe
        {
            public string party_id;
            public string leader;
            public string created_at;
            public string chat_room;
            public int max_size;
            public long version;
            public Membre[] members;
        }

        [Serializable]
        public sealed class Invitation
        {
            public string invitation_id;
            public string party_id;
            public Membre from;
            public int party_size;
            public string expires_at;
            /// <summary>
            /// Stays NaN until EstVivante computes and caches it. It is marked NonSerialized, so it
            /// is not read from or written to the serialized payload.
            /// </summary>
            [NonSerialized] public double echeanceLocale = double.NaN;
            public bool Vivante => EstVivante(this, Time.realtimeSinceStartupAsDouble);
        }

        [Serializable]
        public sealed class InvitationSortante
        {
            public string invitation_id;
            public string party_id;
            public Membre to;
            public string created_at;
            public string expires_at;
            public string resolved_at;
            public string status;
            /// <summary>
            /// Perimer never expires an invitation while this is still NaN.
            /// </summary>
            [NonSerialized] public double echeanceLocale = double.NaN;
        }

        /// <summary>
        /// Statuses that have their own translation term. Local rules below test "pending" and
        /// write "expired".
        /// </summary>
        private static readonly string[] statutsInvitationsServis =
            { "pending", "accepted", "declined", "expired", "unavailable" };

        public static IReadOnlyList<InvitationSortante> InvitationsEnvoyees { get; private set; }
            = Array.Empty<InvitationSortante>();
        public static string DepartVolontaire { get; private set; } = string.Empty;

        public static bool EstUnStatutDInvitationServi(string statut)
        {
            return Array.IndexOf(statutsInvitationsServis, statut) >= 0;
        }

        private static string TermeDuStatutDInvitation(string statut)
        {
            return "ui2_party_etat_" + statut;
        }

        /// <summary>
        /// Yields eight terms in order: the three local pseudo-states, then the five server
        /// statuses. Example: "ui2_party_etat_sending".
        /// </summary>
        public static IEnumerable<string> TermesDesEtatsDInvitation
        {
            get
            {
                yield return TermeDuStatutDInvitation(EtatEnvoi);
                yield return TermeDuStatutDInvitation(EtatEnvoyeSansCorps);
                yield return TermeDuStatutDInvitation(EtatReessai);
                foreach (string statut in statutsInvitationsServis)
                {
                    yield return TermeDuStatutDInvitation(statut);
                }
            }
        }

        public static bool InvitationsChargees { get; private set; }

        /// <summary>
        /// Set by Poser when the current party disappears without a noted voluntary departure.
        /// Cleared by AcquitterLaPerte or by forgetting the account.
        /// </summary>
        public static bool PerteAAnnoncer { get; private set; }

        public static void AcquitterLaPerte()
        {
            PerteAAnnoncer = false;
        }

        /// <summary>
        /// On the first call, the deadline is converted from expires_at against the current UTC
        /// time and the given realtime clock, then cached on the invitation. Later calls only
        /// compare the cached value, so a later change to expires_at has no effect. A null
        /// invitation is never alive.
        /// </summary>
        public static bool EstVivante(Invitation invitation, double maintenant)
        {
            if (invitation == null)
            {
                return false;
            }
            if (double.IsNaN(invitation.echeanceLocale))
            {
                invitation.echeanceLocale = UI2Invitations.EcheanceLocale(
                    invitation.expires_at, DateTime.UtcNow, maintenant);
            }
            return invitation.echeanceLocale > maintenant;
        }

        private static Invitation[] FiltrerLesInvitations(Invitation[] invitations)
        {
            return FiltrerLesInvitations(invitations, Time.realtimeSinceStartupAsDouble);
        }

        /// <summary>
        /// Keeps invitations that are non-null, not yet handled and still alive. A null array gives
        /// an empty result.
        /// </summary>
        private static Invitation[] FiltrerLesInvitations(Invitation[] invitations, double maintenant)
        {
            List<Invitation> vivantes = new List<Invitation>();
            foreach (Invitation invitation in invitations ?? Array.Empty<Invitation>())
            {
                if (invitation != null
                    && !invitationsTraitees.Contains(invitation.invitation_id)
                    && EstVivante(invitation, maintenant))
                {
                    vivantes.Add(invitation);
                }
            }
            return vivantes.ToArray();
        }

        /// <summary>
        /// Replaces both lists from a server fetch and marks them loaded. Each sent invitation is
        /// expired locally before its status is recorded, so a deadline passed while offline is
        /// queued as a result. Then any envois entry the fresh list makes redundant is dropped.
        /// </summary>
        public static void PoserLesInvitations(
            Invitation[] recues, InvitationSortante[] envoyees, double maintenant)
        {
            if (UI2Stubs.EcritureSocialeObsolete("escouade-invitations"))
            {
                return;
            }
            InvitationsRecues = FiltrerLesInvitations(recues, maintenant);
            InvitationsEnvoyees = envoyees ?? Array.Empty<InvitationSortante>();
            InvitationsChargees = true;
            foreach(InvitationSortante invitation in InvitationsEnvoyees)
            {
                Perimer(invitation, maintenant);
                RetenirLeStatut(invitation);
                // A pending invitation listed for the target supersedes its settled envois entry.
                // An entry still in flight is kept, so FinirEnvoi can close it.
                if (invitation.status == "pending"
                    && invitation.to != null
                    && envois.TryGetValue(invitation.to.solvedex_id, out Envoi ancien)
                    && !ancien.enVol)
                {
                    // La tentative sans corps a repris la vérité du serveur.
                    envois.Remove(invitation.to.solvedex_id);
                }
            }
            // Entries acknowledged without a body are resolved by this reload, so they are
            // dropped. They are collected first and removed only after the enumeration ends.
            List<string> aPurger = new List<string>();
            foreach(KeyValuePair<string, Envoi> paire in envois)
            {
                if (paire.Value.accuseSansCorps && !paire.Value.enVol)
                {
                    aPurger.Add(paire.Key);
                }
            }
            foreach(string cible in aPurger)
            {
                envois.Remove(cible);
            }
            Change?.Invoke();
        }

        /// <summary>
        /// Puts the server's returned invitation first, replacing any older copy with the same id,
        /// and keeps at most 50 entries. Example: 60 known entries plus a new one leaves the new
        /// one and 49 older ones. Setting accuseAvecCorps lets FinirEnvoi drop the target's entry.
        /// </summary>
        public static void PoserLAccuse(InvitationSortante invitation, double maintenant)
        {
            if (invitation == null || UI2Stubs.EcritureSocialeObsolete("escouade-accuse"))
            {
                return;
            }
            List<InvitationSortante> fusionnees = new List<InvitationSortante> { invitation };
            foreach (InvitationSortante ancienne in InvitationsEnvoyees)
            {
                if (ancienne.invitation_id != invitation.invitation_id && fusionnees.Count < 50)
                {
                    fusionnees.Add(ancienne);
                }
            }
            InvitationsEnvoyees = fusionnees.ToArray();
            if (invitation.to != null && envois.TryGetValue(invitation.to.solvedex_id, out Envoi envoi))
            {
                envoi.accuseAvecCorps = true;
            }
            Perimer(invitation, maintenant);
            RetenirLeStatut(invitation);
            Change?.Invoke();
        }

        /// <summary>
        /// Mutates the invitation itself. Example: known "declined", server now says "pending": the
        /// status is rewritten to "declined" and nothing is queued. Known "pending", now
        /// "accepted": a result is queued. A first sighting is only recorded and never queued, even
        /// when already resolved.
        /// </summary>
        private static void RetenirLeStatut(InvitationSortante invitation)
        {
            if (statutsConnus.TryGetValue(invitation.invitation_id, out string precedent))
            {
                if (precedent != "pending" && invitation.status == "pending")
                {
                    // Une invitation déjà résolue ne redevient jamais active
                    // localement.
                    invitation.status = precedent;
                }
                if (precedent != invitation.status && invitation.status != "pending")
                {
                    // Une file préserve chaque résultat.
                    resultats.Enqueue(invitation);
                }
            }
            statutsConnus[invitation.invitation_id] = invitation.status;
        }

        /// <summary>
        /// The head result stays visible until AcquitterLeResultat removes it, so results are shown
        /// one at a time in arrival order.
        /// </summary>
        public static InvitationSortante ProchainResultat =>
            resultats.Count == 0 ? null : resultats.Peek();

        public static void AcquitterLeResultat()
        {
            if (resultats.Count > 0)
            {
                resultats.Dequeue();
            }
        }

        /// <summary>
        /// Flips a pending invitation to "expired" once its cached deadline is at or before
        /// maintenant, copying expires_at into resolved_at. Returns true only when it changed
        /// something.
        /// </summary>
        private static bool Perimer(InvitationSortante invitation, double maintenant)
        {
            if (invitation.status != "pending" || invitation.echeanceLocale > maintenant
                || double.IsNaN(invitation.echeanceLocale))
            {
                return false;
            }
            invitation.status = "expired";
            invitation.resolved_at = invitation.expires_at;
            return true;
        }

        /// <summary>
        /// Periodic tick. Dead received invitations are remembered as handled and the list is
        /// refiltered. Sent ones that expire are recorded, which queues their result. Change fires
        /// once, and only if something changed.
        /// </summary>
        public static void PerimerLesInvitations(double maintenant)
        {
            bool aChange = false;
            foreach(Invitation invitation in InvitationsRecues)
            {
                if (!EstVivante(invitation, maintenant))
                {
                    invitationsTraitees.Add(invitation.invitation_id);
                    aChange = true;
                }
            }
            if (aChange)
            {
                InvitationsRecues = FiltrerLesInvitationsSelon(maintenant);
            }
            foreach(InvitationSortante invitation in InvitationsEnvoyees)
            {
                if (Perimer(invitation, maintenant))
                {
                    RetenirLeStatut(invitation);
                    aChange = true;
                }
            }
            if (aChange)
            {
                Change?.Invoke();
            }
        }

        private static Invitation[] FiltrerLesInvitationsSelon(double maintenant)
        {
            List<Invitation> vivantes = new List<Invitation>();
            foreach(Invitation invitation in InvitationsRecues)
            {
                if (EstVivante(invitation, maintenant))
                {
                    vivantes.Add(invitation);
                }
            }
            return vivantes.ToArray();
        }

        /// <summary>
        /// Returns the first match in list order. PoserLAccuse puts the newest accusal first, so
        /// after one, that accusal wins for its target.
        /// </summary>
        public static InvitationSortante DerniereInvitationPour(string cible)
        {
            foreach (InvitationSortante invitation in InvitationsEnvoyees)
            {
                if (invitation.to != null && invitation.to.solvedex_id == cible)
                {
                    return invitation;
                }
            }
            return null;
        }

        /// <summary>
        /// An envois entry takes precedence. In flight gives "sending", acknowledged without a body
        /// gives "sent", otherwise the entry is waiting to retry and gives "retry". Without an
        /// entry, the result is the latest invitation's status, or empty.
        /// </summary>
        public static string EtatInvitationPour(string cible)
        {
            if (envois.TryGetValue(cible ?? string.Empty, out Envoi envoi))
            {
                return envoi.enVol ? EtatEnvoi : envoi.accuseSansCorps ? EtatEnvoyeSansCorps : EtatReessai;
            }
            return DerniereInvitationPour(cible)?.status ?? string.Empty;
        }

        /// <summary>
        /// "sending" maps to party_invite_sending, and "pending" or "sent" map to
        /// party_invite_pending. "retry" and every resolved status return empty, which allows a new
        /// send.
        /// </summary>
        public static string RaisonEnvoiImpossible(string cible)
        {
            string etat = EtatInvitationPour(cible);
            if (etat == EtatEnvoi)
            {
                return "party_invite_sending";
            }
            return etat == "pending" || etat == EtatEnvoyeSansCorps ? "party_invite_pending" : string.Empty;
        }

        /// <summary>
        /// refus is always assigned and carries an empty reason on success. A new entry takes
        /// clefDemandee when given, else a fresh key. A rate-limited refusal keeps the entry and
        /// its key.
        /// </summary>
        public static bool CommencerEnvoi(string cible, string clefDemandee,
            double maintenant, out string clef, out UI2VerdictSocial refus)
        {
            clef = null;
            string raison = RaisonEnvoiImpossible(cible);
            refus = UI2VerdictSocial.Refus(raison, false);
            if (raison.Length > 0 || string.IsNullOrEmpty(cible))
            {
                return false;
            }
            if (!envois.TryGetValue(cible, out Envoi envoi))
            {
                envoi = new Envoi { clef = string.IsNullOrEmpty(clefDemandee)
                    ? NouvelleClefInvitation() : clefDemandee };
                envois.Add(cible, envoi);
            }
            // Example: pasAvant 12.3 and maintenant 10 refuse with a delay of ceil(2.3) = 3
            // seconds.
            if (maintenant < envoi.pasAvant)
            {
                refus = UI2VerdictSocial.RefusAvecDelai("party_rate_limited",
                    (int)Math.Ceiling(envoi.pasAvant - maintenant));
                return false;
            }
            clef = envoi.clef;
            envoi.enVol = true;
            Change?.Invoke();
            return true;
        }

        /// <summary>
        /// On success or "already pending", the entry is dropped if the invitation body arrived or
        /// the list already shows it pending. Otherwise it is marked sent-without-body, which keeps
        /// the target blocked until the next list reload. A non-retryable failure drops the entry,
        /// so the next send gets a new key. A retryable failure keeps the key and sets the wait;
        /// example: now 100 and RetryAfter 30 give pasAvant 130, and a negative RetryAfter is
        /// treated as 0.
        /// </summary>
        public static void FinirEnvoi(string cible, UI2VerdictSocial verdict, double maintenant)
        {
            if (!envois.TryGetValue(cible, out Envoi envoi))
            {
                return;
            }
            envoi.enVol = false;
            if (verdict.Reussi || verdict.Raison == "party_invite_pending")
            {
                if (envoi.accuseAvecCorps
                    || DerniereInvitationPour(cible)?.status == "pending")
                {
                    envois.Remove(cible);
                }
                else
                {
                    envoi.accuseSansCorps = true;
                }
            }
            else if (!verdict.Retentable)
            {
                envois.Remove(cible);
            }
            else
            {
                envoi.pasAvant = maintenant + Math.Max(0, verdict.RetryAfter);
            }
            Change?.Invoke();
        }

        public static bool ReponseEnVol(string id) =>
            reponses.Contains(id ?? string.Empty);

        /// <summary>
        /// Returns false for an empty id or one already in flight, so at most one reply per
        /// invitation runs at a time until FinirReponse.
        /// </summary>
        public static bool CommencerReponse(string id)
        {
            if (string.IsNullOrEmpty(id) || !reponses.Add(id))
            {
                return false;
            }
            Change?.Invoke();
            return true;
        }

        public static void FinirReponse(string id)
        {
            if (reponses.Remove(id))
            {
                Change?.Invoke();
            }
        }

        /// <summary>
        /// Stores the current party id, or empty without a party, so the later null party passed to
        /// Poser does not raise PerteAAnnoncer.
        /// </summary>
        public static void NoterLeDepartVolontaire()
        {
            DepartVolontaire = Party?.party_id ?? string.Empty;
        }

        public static void AnnulerLeDepartVolontaire()
        {
            DepartVolontaire = string.Empty;
        }

        public static string LibelleDuStatut(string statut, string langue)
        {
            return UI2Strings.Resolve(TermeDuStatutDInvitation(statut), langue, string.Empty);
        }

        /// <summary>
        /// Clears only the invitation and request state. OublierLeCompte also clears the party, the
        /// received list and the seen toasts.
        /// </summary>
        private static void OublierLesInvitations()
        {
            InvitationsEnvoyees = Array.Empty<InvitationSortante>();
            InvitationsChargees = false;
            DepartVolontaire = string.Empty;
            envois.Clear();
            reponses.Clear();
            invitationsTraitees.Clear();
            PerteAAnnoncer = false;
            statutsConnus.Clear();
            resultats.Clear();
        }

        public static Groupe Party { get; private set; }
        public static IReadOnlyList<Membre> Membres => Party?.members ?? Array.Empty<Membre>();
        public static long Version => Party?.version ?? 0L;
        public static string MonCompte => UI2Stubs.BackendSnapshot?.AccountId ?? string.Empty;
        public static bool EstMeneur => EstMeneurPour(MonCompte);

        /// <summary>
        /// False without a party or while the account id is empty.
        /// </summary>
        public static bool EstMeneurPour(string compte)
        {
            return Party != null && !string.IsNullOrEmpty(compte) && Party.leader == compte;
        }

        public static IReadOnlyList<Invitation> InvitationsRecues { get; private set; }
            = Array.Empty<Invitation>();
        private static readonly HashSet<string> toastsVus = new HashSet<string>(StringComparer.Ordinal);

        public static event Action Change;

        /// <summary>
        /// An empty id counts as already shown, so it never gets a toast. NoterToast returns true
        /// only on the first sighting of an id.
        /// </summary>
        public static bool ToastDejaMontre(string id)
        {
            return string.IsNullOrEmpty(id) || toastsVus.Contains(id);
        }

        public static bool NoterToast(string id)
        {
            return !string.IsNullOrEmpty(id) && toastsVus.Add(id);
        }

        /// <summary>
        /// A loss is flagged only when going from a party to none, and only if that party is not
        /// the noted voluntary departure. Example: DepartVolontaire "p1" with Party "p1" and a null
        /// argument raises nothing. Arriving in a different party clears the departure mark.
        /// </summary>
        public static void Poser(Groupe party)
        {
            if (UI2Stubs.EcritureSocialeObsolete("escouade"))
            {
                return;
            }
            if (party == null && Party != null && Party.party_id != DepartVolontaire)
            {
                PerteAAnnoncer = true;
            }
            if (party != null && party.party_id != Party?.party_id)
            {
                DepartVolontaire = string.Empty;
            }
            Party = party;
            UI2ChatSalon.ArbitrerLaRoom();
            Change?.Invoke();
        }

        public static void PoserInvitations(Invitation[] invitations)
        {
            if (UI2Stubs.EcritureSocialeObsolete("escouade-invitations"))
            {
                return;
            }
            InvitationsRecues = FiltrerLesInvitations(invitations);
            Change?.Invoke();
        }

        /// <summary>
        /// The id is remembered as handled before refiltering, so a later server list that still
        /// contains it drops it too. A null id is stored as empty.
        /// </summary>
        public static void RetirerInvitation(string id)
        {
            if (UI2Stubs.EcritureSocialeObsolete("escouade-invitations"))
            {
                return;
            }
            invitationsTraitees.Add(id ?? string.Empty);
            List<Invitation> restantes = new List<Invitation>();
            foreach (Invitation invitation in InvitationsRecues)
            {
                if (invitation.invitation_id != id)
                {
                    restantes.Add(invitation);
                }
            }
            PoserInvitations(restantes.ToArray());
        }

        public static void OublierLeCompte()
        {
            Party = null;
            InvitationsRecues = Array.Empty<Invitation>();
            toastsVus.Clear();
            OublierLesInvitations();
            UI2FileDesDemandes.ResetForTests();
            UI2NotificationsSociales.Oublier();
            UI2ToastInvitation.Retirer();
            UI2ChatSalon.ArbitrerLaRoom();
            Change?.Invoke();
        }

        /// <summary>
        /// "party-" followed by the 32 hex digits of a new GUID.
        /// </summary>
        public static string NouvelleClefInvitation() => "party-" + Guid.NewGuid().ToString("N");

        public static string RaisonDuRefus(string code)
        {
            return Array.IndexOf(RefusConnus, code) >= 0 ? code : "capability_unknown";
        }

        /// <summary>
        /// Ne compte qu'un ticket posé avec certitude : null ou compte illisible
        /// sont des créneaux inconnus, jamais la personne courante.
        /// </summary>
        public static bool EstUnCoequipier(Membre membre, string moi)
        {
            return membre != null && (string.IsNullOrEmpty(moi) || membre.solvedex_id != moi);
        }

        public static int NombreDeCoequipiers
        {
            get
            {
                if (Party == null || Party.members == null)
                {
                    return 0;
                }
                // Counts members other than the current account. While the account id is unknown,
                // every non-null member counts.
                string moi = MonCompte;
                int compte = 0;
                foreach (Membre membre in Party.members)
                {
                    if (EstUnCoequipier(membre, moi))
                    {
                        compte++;
                    }
                }
                return compte;
            }
        }

        /// <summary>
        /// Un mode classé porte son propre plafond et sa propre file ; les autres
        /// suivent la file par défaut du groupe.
        /// </summary>
        public static bool SuitLaFileParDefaut(string cleDeMode)
        {
            return string.IsNullOrEmpty(cleDeMode) || !UI2ModesScreen.EstClasse(cleDeMode);
        }

        public static int PlacesDeLaFileParDefaut
        {
            get
            {
                // Example: a largest group of 4 gives 3 places, capped at 5. A party max_size of 3
                // lowers that to 2. A max_size of 0 or less is ignored, and with no geometry the
                // result is 0.
                if (!UI2GeometrieDesModes.TryLePlusGrandGroupe(out int cible))
                {
                    return 0;
                }
                int places = Mathf.Min(Mathf.Max(0, cible - 1), 5);
                if (Party != null && Party.max_size > 0)
                {
                    places = Mathf.Min(places, Party.max_size - 1);
                }
                return Mathf.Max(0, places);
            }
        }

        public static int PlacesDuMode
        {
            get
            {
                // Le projet de file prime sur l'action encore à valider, comme
                // pour l'attribution de l'invitation elle-même.
                string cle = UI2Matchmaking.IntentionActive ? UI2Matchmaking.ModeActif
                    : UI2Session.ModeSelectionne;
                if (SuitLaFileParDefaut(cle))
                {
                    return PlacesDeLaFileParDefaut;
                }
                // A mode that does not follow the default queue gets its team's seats minus one,
                // or 0 when its geometry cannot be read.
                return UI2GeometrieDesModes.TryLireLeModeCasual(cle, out UI2GeometrieDesModes.Mode mode)
                    ? Mathf.Max(0, mode.siegesParEquipe - 1) : 0;
            }
        }

        /// <summary>
        /// Never fewer than the current teammates. So SiegesLibres is never negative. Example: 1
        /// teammate and 3 places give 3 lateral seats and 2 free; 4 teammates and 3 places give 4
        /// and 0.
        /// </summary>
        public static int SiegesLateraux(int coequipiers)
        {
            return Mathf.Max(Mathf.Max(0, coequipiers), PlacesDuMode);
        }

        public static int SiegesLibres(int coequipiers)
        {
            return SiegesLateraux(coequipiers) - Mathf.Max(0, coequipiers);
        }

        public static int SiegesLibresDuMode => SiegesLibres(NombreDeCoequipiers);

        /// <summary>
        /// Example: 0 places gives party_mode_solo. 2 places with 2 teammates gives
        /// party_mode_full. 3 places with 1 teammate gives empty.
        /// </summary>
        public static string RaisonSansSiegeLibre()
        {
            int places = PlacesDuMode;
            return places <= 0 ? RaisonModeSolo
                : places <= NombreDeCoequipiers ? RaisonModeComplet : string.Empty;
        }

        public const string RaisonModeSolo = "party_mode_solo";
        public const string RaisonModeComplet = "party_mode_full";

        public static bool Affichee
        {
            get
            {
                // True if any open menu, at any rank, is the Ecrin or Lobby screen.
                for (int index = 0; index < UI2Menus.OpenCount; index++)
                {
                    UI2MenuBase menu = UI2Menus.EcranOuvertAuRang(index);
                    if (menu is UI2EcrinScreen || menu is UI2LobbyScreen)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
