/*
 * Keeps one process-wide snapshot of the server's return calendar for a single account, parses
 * server JSON into it with strict cross-field checks, and gates reward claims before they reach
 * the backend client. Network code calls Commencer to take a ticket and set a busy flag, then
 * installs or invalidates the snapshot, records a claim outcome with PoserVerdict, and clears the
 * flag with Terminer. Once the version has moved past a ticket, that ticket writes nothing. The
 * getters and most entry points first call VerifierAutorite, so a new session generation wipes the
 * account state and bumps the version, which makes any in-flight ticket stale.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Online;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Calendrier de retour servi par le backend : lecture typee de la suite
    /// servie et reclamation d'une recompense.
    /// </summary>
    public static class UI2CalendrierRetour
    {
        /// <summary>Domaine declare au catalogue d'etats.</summary>
        public const string Domaine = "return-calendar";

        /// <summary>
        /// The default instance, with servi false, empty strings and an empty read-only reward
        /// list, stands for "nothing served"; servi becomes true only at the end of a successful
        /// EssayerLire.
        /// </summary>
        public sealed class Donnees
        {
            public bool servi;
            public bool active;
            /// <summary>
            /// After a successful parse this is one of "active", "inactive", "completed" or
            /// "expired"; any other status is rejected.
            /// </summary>
            public string statut = string.Empty;
            public string programmeId = string.Empty;
            public DateTime serveurLe;
            public DateTime expireLe;
            public DateTime prochainLe;
            public int nombreRecu;
            /// <summary>
            /// One-based index of the next reward to claim; it stays 0 when the server sends null,
            /// and it must be 0 for completed or expired calendars.
            /// </summary>
            public int prochainIndex;
            public IList<Recompense> recompenses = new List<Recompense>().AsReadOnly();
        }

        /// <summary>Recompense telle que servie par le serveur.</summary>
        public struct Recompense
        {
            /// <summary>
            /// Rewards are numbered from 1 and contiguous in list order, so the third element
            /// always carries index 3.
            /// </summary>
            public int index;
            public int baps;
            public int bonusPropositions;
            public string cosmetique;
            public bool recue;
            public bool reclamable;
        }

        /// <summary>Recu d'une reclamation reussie, lu de la reponse du serveur.</summary>
        public sealed class Recu
        {
            public string programmeId;
            public int index;
            public int baps;
            public int bonusPropositions;
            public bool rejoue;
            public string cosmetique;
            /// <summary>
            /// Soft amount given in place of the cosmetic; the parser requires it to be 0 when no
            /// conversion took place.
            /// </summary>
            public int bapsDeConversion;
            public DateTime recuLe;
        }

        /// <summary>Issue d'une reclamation, livree par le callback.</summary>
        public struct Verdict
        {
            public bool reussi;
            public bool retentable;
            public Recu recu;
            public string raison;
        }

        /// <summary>
        /// Never null, because Publier, Invalider and OublierLeCompte all replace it with a
        /// non-null instance.
        /// </summary>
        private static Donnees courant = new Donnees();
        private static string derniereRaison = string.Empty;
        /// <summary>
        /// Busy flags for a read and a claim; Commencer refuses while either one is set, so at most
        /// one network operation is in progress.
        /// </summary>
        private static bool lecture;
        private static bool reclamation;
        private static Recu dernierRecu;

        // Compte proprietaire et generation d'autorite de session : un changement
        // de l'un ou de l'autre oublie le compte.
        private static string compte = string.Empty;
        /// <summary>
        /// Tickets are copies of this counter; OublierLeCompte increments it, which turns every
        /// outstanding ticket stale.
        /// </summary>
        private static int version;
        /// <summary>
        /// Session generation seen at the last forget; it starts at 0, so the first access forgets
        /// unless the authority's generation is also 0.
        /// </summary>
        private static int autorite;

        public static Donnees Courant { get { VerifierAutorite(); return courant; } }
        public static bool LectureEnCours { get { VerifierAutorite(); return lecture; } }
        public static bool ReclamationEnCours { get { VerifierAutorite(); return reclamation; } }
        public static string DerniereRaison { get { VerifierAutorite(); return derniereRaison; } }
        public static Recu DernierRecu { get { VerifierAutorite(); return dernierRecu; } }

        // Une nouvelle generation de session oublie tout etat du compte precedent.
        private static void VerifierAutorite()
        {
            // For example, if the generation moves from 3 to 4, the next access forgets the
            // account, records 4 and increments the version, so a pending reply cannot write into
            // the new session.
            if (autorite != SolvedexOnlineSessionAuthority.Generation) OublierLeCompte();
        }

        /// <summary>Demande la lecture au backend ; sans client ou sans session,
        /// le domaine est invalide.</summary>
        public static void DemanderLecture()
        {
            VerifierAutorite();
            // A request made while an operation is running is dropped silently: no invalidation
            // and no callback.
            if (lecture || reclamation) return;
            var backend = UI2BackendClient.Courant;
            // When the client is missing or refuses the request, Invalider clears the snapshot and
            // marks the domain unavailable.
            if (backend == null || !backend.DemanderLectureDuRetour())
                Invalider("sans-session");
        }

        /// <summary>
        /// Reclame la recompense `index` de la suite servie. Refuse localement
        /// (aucun appel) si elle n'est pas reclamable, sans session, ou pendant une
        /// operation en cours ; le refus est livre au callback.
        /// </summary>
        public static void DemanderRecompense(int index, Action<Verdict> fini)
        {
            VerifierAutorite();
            var backend = UI2BackendClient.Courant;
            // Reasons are checked in a fixed order: busy first, then not claimable, and finally a
            // missing or refusing backend; an empty reason means the local checks passed.
            var raison = lecture || reclamation
                ? "operation-en-cours"
                : !EstReclamable(courant, index) ? "return_calendar_not_claimable" : string.Empty;
            // On acceptance the backend owns the callback, so nothing local is written here.
            if (raison.Length == 0 && backend != null
                && backend.DemanderRecompenseDuRetour(index, fini)) return;
            if (raison.Length == 0) raison = "sans-session";
            derniereRaison = raison;
            // The refusal verdict keeps reussi and retentable false and has no receipt.
            if (fini != null) fini(new Verdict { raison = raison });
        }

        /// <summary>
        /// A claim is allowed only on a served, active snapshot, for the index equal to
        /// prochainIndex, whose reward is claimable and not yet claimed; an index absent from the
        /// list gives false.
        /// </summary>
        internal static bool EstReclamable(Donnees donnees, int index)
        {
            if (donnees == null || !donnees.servi
                || !donnees.active || index != donnees.prochainIndex) return false;
            foreach (var recompense in donnees.recompenses)
                if (recompense.index == index)
                    return recompense.reclamable && !recompense.recue;
            return false;
        }

        // ---- frontiere reseau : chaque operation prend un ticket ; un ticket
        // perime n'ecrit plus rien.
        internal static bool Commencer(string proprietaire, bool ecriture, out int ticket)
        {
            VerifierAutorite();
            // A different owner first forgets the previous account, which bumps the version; a
            // null owner becomes empty and then fails the check below.
            if (!string.Equals(compte, proprietaire, StringComparison.Ordinal))
            {
                OublierLeCompte();
                compte = proprietaire ?? string.Empty;
            }
            // The ticket is taken after any forget, so it matches the current version even when
            // the call is refused.
            ticket = version;
            if (compte.Length == 0 || lecture || reclamation) return false;
            // Starting a claim drops the previous receipt, so DernierRecu only ever shows this
            // claim's result.
            if (ecriture) { reclamation = true; dernierRecu = null; }
            else lecture = true;
            derniereRaison = string.Empty;
            UI2EtatsDeDomaine.SignalerUnChangement();
            return true;
        }

        internal static bool TicketCourant(int ticket)
        {
            VerifierAutorite();
            return version == ticket;
        }

        internal static void Terminer(int ticket, bool ecriture)
        {
            // A stale ticket changes nothing here, because OublierLeCompte has already reset both
            // flags.
            if (!TicketCourant(ticket)) return;
            var etaitEnCharge = ecriture ? reclamation : lecture;
            if (ecriture) reclamation = false; else lecture = false;
            // A change is signalled only when the flag was actually set.
            if (etaitEnCharge) UI2EtatsDeDomaine.SignalerUnChangement();
        }

        internal static void PoserVerdict(int ticket, Verdict verdict)
        {
            // This records the outcome without clearing the busy flag; Terminer must still be
            // called. A receipt is kept only on success.
            if (!TicketCourant(ticket)) return;
            derniereRaison = verdict.raison ?? string.Empty;
            dernierRecu = verdict.reussi ? verdict.recu : null;
        }

        // ---- installation et invalidation de la suite courante ------------------

        internal static void Installer(string proprietaire, Donnees donnees)
        {
            VerifierAutorite();
            // With no account set yet, the owner is adopted without a forget, so the version and
            // any ticket stay valid.
            if (compte.Length != 0 && !string.Equals(compte, proprietaire, StringComparison.Ordinal))
                OublierLeCompte();
            compte = proprietaire ?? string.Empty;
            Publier(donnees);
        }

        /// <summary>Publication d'une suite servie : la rend courante et declare
        /// le domaine servi.</summary>
        public static void Publier(Donnees donnees)
        {
            VerifierAutorite();
            // A null snapshot becomes an empty unserved one, and a null reward list is replaced so
            // readers can always enumerate it.
            courant = donnees ?? new Donnees();
            if (courant.recompenses == null)
                courant.recompenses = new List<Recompense>().AsReadOnly();
            // Only a served snapshot declares the domain served; an unserved one merely signals a
            // change and leaves the declared state unchanged.
            if (courant.servi) UI2EtatsDeDomaine.DeclarerServi(Domaine, "calendrier-servi");
            UI2EtatsDeDomaine.SignalerUnChangement();
        }

        /// <summary>Remet la suite a vide et declare le domaine indisponible.</summary>
        internal static void Invalider(string raison)
        {
            // This does not check the session authority and leaves the busy flags and the version
            // alone.
            courant = new Donnees();
            derniereRaison = raison ?? "invalid-payload";
            UI2EtatsDeDomaine.Declarer(
                Domaine, UI2EtatsDeDomaine.Etat.Indisponible, derniereRaison);
            UI2EtatsDeDomaine.SignalerUnChangement();
        }

        public static void OublierLeCompte()
        {
            // Bumping the version makes Terminer and PoserVerdict ignore every earlier ticket, and
            // resetting the flags lets a new operation start at once.
            version++;
            autorite = SolvedexOnlineSessionAuthority.Generation;
            compte = string.Empty;
            courant = new Donnees();
            dernierRecu = null;
            derniereRaison = string.Empty;
            lecture = reclamation = false;
        }

        // --- Lecteur de la suite servie. Toute anomalie rejette la reponse entiere. ---

        /// <summary>Lit une suite servie ; rejette toute reponse incoherente.</summary>
        public static bool EssayerLire(string json, out Donnees donnees)
        {
            donnees = null;
            // JSON that does not parse, or whose root is not an object, is rejected before any
            // field is read.
            if (!SolvedexJsonStrict.TryLire(json, out var root, out _) ||
                root.Genre != SolvedexGenreJson.Objet) return false;

            var q = new Donnees();
            // Every key must be present; the nullable fields accept JSON null and then keep an
            // empty string, default date or 0, which the checks below read as absent.
            if (!Booleen(root, "active", out q.active) || !Texte(root, "status", false, out q.statut)
                || !Texte(root, "program_id", true, out q.programmeId)
                || !Date(root, "server_time", false, out q.serveurLe)
                || !Date(root, "triggered_at", true, out var prochaineAncre)
                || !Date(root, "expires_at", true, out q.expireLe)
                || !Date(root, "next_claim_at", true, out q.prochainLe)
                || !Entier(root, "claimed_rewards", false, out q.nombreRecu)
                || !Entier(root, "next_reward_index", true, out q.prochainIndex))
                return false;

            var rewards = root.Membre("rewards");
            if (rewards == null || rewards.Genre != SolvedexGenreJson.Tableau) return false;
            var liste = new List<Recompense>();
            var vues = 0;
            var eligibles = 0;
            foreach (var item in rewards.Elements)
            {
                var r = new Recompense();
                // Each element must be a complete object whose reward_index equals its position
                // plus one.
                if (item.Genre != SolvedexGenreJson.Objet
                    || !Entier(item, "reward_index", false, out r.index)
                    || !Entier(item, "soft", false, out r.baps)
                    || !Entier(item, "bonus_boards", false, out r.bonusPropositions)
                    || !Texte(item, "cosmetic_item_id", true, out r.cosmetique)
                    || !Booleen(item, "claimed", out r.recue)
                    || !Booleen(item, "claimable", out r.reclamable)
                    || r.index != liste.Count + 1) return false;
                if (r.recue) vues++;
                if (r.reclamable)
                {
                    // A claimable reward must also be unclaimed, in an active calendar, and at the
                    // next index.
                    if (r.recue || !q.active || r.index != q.prochainIndex) return false;
                    eligibles++;
                }
                liste.Add(r);
            }
            // The claimed count must equal claimed_rewards, at most one reward may be claimable,
            // and active must agree with a status of "active".
            if (vues != q.nombreRecu || eligibles > 1 || q.active != (q.statut == "active")) return false;
            if (q.statut == "inactive")
            {
                // An inactive calendar must carry no program, no dates, index 0 and no rewards.
                if (q.programmeId.Length != 0 || prochaineAncre != default
                    || q.expireLe != default || q.prochainLe != default || q.prochainIndex != 0
                    || liste.Count != 0) return false;
            }
            else
            {
                // Every other status needs a program, a trigger time, an expiry later than the
                // trigger, and at least one reward.
                if (q.programmeId.Length == 0 || prochaineAncre == default
                    || q.expireLe <= prochaineAncre || liste.Count == 0) return false;
                if (q.statut == "active")
                {
                    // With 7 rewards and 2 claimed, next_reward_index must be 3; with all 7
                    // claimed it would have to be 8, which exceeds the count, so a fully claimed
                    // calendar cannot stay active.
                    if (q.serveurLe >= q.expireLe || q.prochainIndex != vues + 1
                        || q.prochainIndex > liste.Count) return false;
                    if (q.prochainLe != default && (q.prochainLe < q.serveurLe || q.prochainLe >= q.expireLe)) return false;
                    // A reward is claimable exactly when the next claim time equals the server
                    // time.
                    if (eligibles == 1 != (q.prochainLe == q.serveurLe)) return false;
                }
                else if (q.statut == "completed" || q.statut == "expired")
                {
                    // Completed and expired calendars have no next claim; completed means every
                    // reward was claimed, and expired requires the server time to be at or past
                    // expiry.
                    if (q.prochainIndex != 0 || q.prochainLe != default || eligibles != 0) return false;
                    if (q.statut == "completed" != (vues == liste.Count)) return false;
                    if (q.statut == "expired" && q.serveurLe < q.expireLe) return false;
                }
                else return false;
            }
            // Only here, after every check has passed, is the snapshot marked served and the out
            // value set.
            q.servi = true;
            q.recompenses = liste.AsReadOnly();
            donnees = q;
            return true;
        }

        /// <summary>Lit la reponse de succes d'une reclamation, qui doit porter
        /// le programme et l'index demandes.</summary>
        internal static bool LireRecu(string json, string programme, int index, out Recu recu)
        {
            recu = null;
            if (!SolvedexJsonStrict.TryLire(json, out var root, out _) ||
                root.Genre != SolvedexGenreJson.Objet) return false;

            var q = new Recu();
            // Program and index must match the request, and day must equal the yyyy-MM-dd form of
            // claimed_at after conversion to UTC.
            if (!Texte(root, "program_id", false, out q.programmeId)
                || !Entier(root, "reward_index", false, out q.index)
                || !Entier(root, "soft", false, out q.baps)
                || !Entier(root, "bonus_boards", false, out q.bonusPropositions)
                || !Booleen(root, "idempotent_replay", out q.rejoue)
                || !Texte(root, "day", false, out var jour)
                || !Date(root, "claimed_at", false, out q.recuLe)
                || q.programmeId != programme || q.index != index
                || jour != q.recuLe.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
                return false;

            var cosmetic = root.Membre("cosmetic");
            // The cosmetic key is required, and a JSON null means no cosmetic was granted.
            if (cosmetic == null) return false;
            q.cosmetique = string.Empty;
            if (cosmetic.Genre != SolvedexGenreJson.Nul)
            {
                bool converti;
                string selectionne;
                // selected_item_id must be valid text but is not stored.
                if (cosmetic.Genre != SolvedexGenreJson.Objet
                    || !Texte(cosmetic, "item_id", false, out q.cosmetique)
                    || !Texte(cosmetic, "selected_item_id", false, out selectionne)
                    || !Booleen(cosmetic, "converted", out converti)
                    || !Entier(cosmetic, "conversion_soft", false, out q.bapsDeConversion)
                    || (!converti && q.bapsDeConversion != 0)) return false;
                // A converted cosmetic leaves cosmetique empty while the conversion amount is
                // kept.
                if (converti) q.cosmetique = string.Empty;
            }
            recu = q;
            return true;
        }

        /// <summary>
        /// A missing key fails; null passes only when nullable and leaves 0; negatives and values
        /// above int.MaxValue are rejected, so the cast cannot overflow.
        /// </summary>
        private static bool Entier(SolvedexValeurJson root, string nom, bool nullable, out int valeur)
        {
            valeur = 0;
            var v = root.Membre(nom);
            if (v == null) return false;
            if (nullable && v.Genre == SolvedexGenreJson.Nul) return true;
            if (v.Genre != SolvedexGenreJson.Entier || v.Entier < 0 || v.Entier > int.MaxValue) return false;
            valeur = (int)v.Entier;
            return true;
        }

        private static bool Booleen(SolvedexValeurJson root, string nom, out bool valeur)
        {
            var v = root.Membre(nom);
            // There is no nullable case here: null or any other non-boolean fails, and a missing
            // key yields false.
            valeur = v != null && v.Booleen;
            return v != null && v.Genre == SolvedexGenreJson.Booleen;
        }

        private static bool Texte(SolvedexValeurJson root, string nom, bool nullable, out string valeur)
        {
            valeur = string.Empty;
            var v = root.Membre(nom);
            if (v == null) return false;
            if (nullable && v.Genre == SolvedexGenreJson.Nul) return true;
            // Whitespace-only text is rejected just like a wrong type.
            if (v.Genre != SolvedexGenreJson.Texte || string.IsNullOrWhiteSpace(v.Texte)) return false;
            valeur = v.Texte;
            return true;
        }

        private static bool Date(SolvedexValeurJson root, string nom, bool nullable, out DateTime valeur)
        {
            valeur = default;
            var v = root.Membre(nom);
            if (v == null) return false;
            if (nullable && v.Genre == SolvedexGenreJson.Nul) return true;
            // A trailing Z or a numeric offset is accepted, with up to seven fractional digits,
            // and the result is adjusted to UTC so dates compare consistently.
            return v.Genre == SolvedexGenreJson.Texte && DateTime.TryParseExact(v.Texte,
                new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
                    "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                    | System.Globalization.DateTimeStyles.AssumeUniversal, out valeur);
        }

        /// <summary>Remet le domaine a zero pour les tests.</summary>
        public static void ResetForTests()
        {
            // This is the same as a forget, which also records the current session generation.
            OublierLeCompte();
        }
    }
}
