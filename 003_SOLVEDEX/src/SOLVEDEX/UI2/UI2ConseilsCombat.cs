/*
 * Keeps, for the signed-in human account, the optional combat-tip state: the settings switch, the
 * skills observed or dismissed, and the match count that decides eligibility. SuivreLeCompte binds
 * the state to an account and a session epoch, then starts a read through LectureHook or the
 * backend client. Replies come back through RecevoirLecture, RecevoirEcriture,
 * RecevoirReconciliation or RenoncerALEcriture, and each reply is dropped unless its account,
 * generation and request id still match. Only one read or write is in flight at a time, and
 * EnvoyerLaSuite chains the next pending write after each reply.
 */
using System;

using UnityEngine;

using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;

namespace SOLVEDEX.UI2
{
    /// <summary>Conseils de combat optionnels dont l'état social appartient au compte authentifié.</summary>
    public static class UI2ConseilsCombat
    {
        public const string Route = "/me/combat-guide";
        /// <summary>
        /// Union of the four skill bits 1|2|4|8; TryLire rejects any served mask with a bit outside
        /// it.
        /// </summary>
        public const int TousLesGestes = 15;

        /// <summary>
        /// When set, it replaces the backend client for reads and receives the account, generation
        /// and request id. Returning false means nothing was sent.
        /// </summary>
        public static Func<string, int, int, bool> LectureHook;

        /// <summary>
        /// Write counterpart of LectureHook, also given the action kind, skill name and requested
        /// switch value.
        /// </summary>
        public static Func<string, int, int, string, string, bool, bool>
            EcritureHook;

        private static string compte = string.Empty;
        private static int session = -1;
        /// <summary>
        /// Bumped on every identity change, transport loss or disconnect, so replies stamped with
        /// an older value fail IdentiteCourante.
        /// </summary>
        private static int generation;
        /// <summary>
        /// Monotonic source of request ids. ViderLEtat does not reset it, so ids stay distinct
        /// across accounts.
        /// </summary>
        private static int numero;
        /// <summary>
        /// Id of the single read or write in flight. Only a reply carrying this id is accepted.
        /// </summary>
        private static int requete;
        private static bool abonne;
        private static bool demandeFaite;
        private static bool disponible;
        private static bool routeAbsente;
        private static bool lecture;
        private static bool ecriture;
        private static bool reconciliation;
        private static bool relireApresEcriture;
        private static bool retenterApresLecture;
        private static int observes;
        private static int fermes;
        /// <summary>
        /// Bits the server has confirmed. Appliquer only ORs into them, so a confirmed skill is
        /// never lost.
        /// </summary>
        private static int observesServis;
        private static int fermesServis;
        /// <summary>
        /// Bits whose write failed. EnvoyerLaSuite skips them until a successful forced read clears
        /// them, which stops a resend loop.
        /// </summary>
        private static int observesEnEchec;
        private static int fermesEnEchec;
        private static bool active;
        private static bool activeServie;
        /// <summary>
        /// True while active holds a user choice the server has not yet echoed back.
        /// </summary>
        private static bool preferenceLocale;
        private static bool eligible;
        private static int revisionPreference;
        /// <summary>
        /// Revision whose enable write failed, or -1 for none. It silences Erreur again as soon as
        /// the user toggles, because the new revision no longer matches.
        /// </summary>
        private static int revisionPreferenceEnEchec = -1;
        private static int partiesJouees;
        private static int limiteParties;
        private static string erreurLecture = string.Empty;
        /// <summary>
        /// These four fields snapshot the write in flight, for ConfirmeLeGeste and
        /// TerminerLEcriture.
        /// </summary>
        private static bool activationEnCours;
        private static string actionEnCours = string.Empty;
        private static string gesteEnCours = string.Empty;
        private static int revisionEnCours;

        public static string Compte { get { return compte; } }
        public static int Generation { get { return generation; } }
        public static int Requete { get { return requete; } }
        /// <summary>
        /// Most public getters re-check IdentiteCourante, so state left over from a previous
        /// account reads as empty or false.
        /// </summary>
        public static bool Disponible
        { get { return disponible && IdentiteCourante(compte, generation); } }
        public static bool Active
        { get { return active && IdentiteCourante(compte, generation); } }
        public static bool Eligible
        { get { return Disponible && !lecture && !reconciliation && eligible; } }
        public static int Observes
        { get { return IdentiteCourante(compte, generation) ? observes : 0; } }
        public static int Fermes
        { get { return IdentiteCourante(compte, generation) ? fermes : 0; } }
        public static int PartiesJouees { get { return Disponible ? partiesJouees : 0; } }
        public static int LimiteParties { get { return Disponible ? limiteParties : 0; } }
        public static bool LectureEnCours
        { get { return (lecture || reconciliation) &&
            IdentiteCourante(compte, generation); } }
        public static bool EcritureEnCours
        { get { return ecriture && IdentiteCourante(compte, generation); } }

        public static UI2EtatsDeDomaine.Etat Etat
        {
            get
            {
                // The checks run in order: a loading state wins over Servi, and Indisponible needs
                // a read to have been requested.
                if (!IdentiteCourante(compte, generation)) return
                    UI2EtatsDeDomaine.Etat.Inconnu;
                if (LectureEnCours) return UI2EtatsDeDomaine.Etat.EnChargement;
                if (Disponible) return UI2EtatsDeDomaine.Etat.Servi;
                return demandeFaite ?
                    UI2EtatsDeDomaine.Etat.Indisponible :
                    UI2EtatsDeDomaine.Etat.Inconnu;
            }
        }

        public static string Erreur
        {
            get
            {
                if (!IdentiteCourante(compte, generation)) return string.Empty;
                // An unconfirmed save takes precedence over the last read error.
                if (observesEnEchec != 0 || fermesEnEchec != 0 ||
                    (preferenceLocale &&
                     revisionPreferenceEnEchec == revisionPreference))
                    return "sauvegarde_non_confirmee";
                return erreurLecture;
            }
        }

        /// <summary>
        /// Fields mirror the JSON keys validated by TryLire.
        /// </summary>
        public struct EtatServi
        {
            public bool enabled;
            public bool eligible;
            public int observed_mask;
            public int dismissed_mask;
            public int matches_played;
            public int match_limit;
        }
        private static string CompteHumain()
        {
            // Returns the account id only when the snapshot is online and loaded, matches the
            // loaded social account, has type guest or full, and passes CompteValide. Otherwise it
            // returns empty.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null || !snapshot.IsOnline || !snapshot.AccountLoaded)
                return string.Empty;
            if (snapshot.AccountId != UI2Stubs.CompteDuSocialCharge)
                return string.Empty;
            string type = string.IsNullOrEmpty(snapshot.AccountType) ?
                snapshot.Account.accountType : snapshot.AccountType;
            if (type != "guest" && type != "full") return string.Empty;
            return UI2EntrainementDesBots.CompteValide(snapshot.AccountId) ?
                snapshot.AccountId : string.Empty;
        }

        public static bool IdentiteCourante(string attendu, int epoch)
        {
            // Re-reads the live account each time, so a switch of account or session invalidates
            // pending replies at once.
            return !string.IsNullOrEmpty(attendu) && attendu == compte &&
                epoch == generation && session == UI2Stubs.GenerationDeSession &&
                attendu == CompteHumain();
        }

        public static bool RequeteCourante(string attendu, int epoch, int id,
            bool estUneEcriture)
        {
            if (!IdentiteCourante(attendu, epoch) || id != requete) return false;
            // The flag must match the reply's kind, so a read reply cannot settle a write with the
            // same id.
            return estUneEcriture ? ecriture : lecture;
        }

        public static void SuivreLeCompte(bool forcer = false)
        {
            // Subscribes only once; Debrancher and ResetForTests clear the flag.
            if (!abonne)
            {
                UI2EtatsDeDomaine.Change += SurChangementDuCompte;
                abonne = true;
            }
            string nouveau = CompteHumain();
            int epoch = UI2Stubs.GenerationDeSession;
            // The snapshot disappeared inside the same session for the same social account. This
            // is handled as a transport loss: the account and local masks are kept, and the
            // in-flight requests are abandoned by bumping the generation.
            if (nouveau.Length == 0 && compte.Length != 0 &&
                session == epoch && UI2Stubs.CompteDuSocialCharge == compte &&
                UI2Stubs.BackendSnapshot == null)
            {
                if (lecture || ecriture || disponible ||
                    (demandeFaite && !routeAbsente))
                {
                    generation++;
                    requete = 0;
                    disponible = reconciliation = ecriture = lecture = false;
                    relireApresEcriture = retenterApresLecture = false;
                    actionEnCours = gesteEnCours = string.Empty;
                    // Clearing demandeFaite lets the next call reread once the snapshot returns. A
                    // sticky 404 keeps it true, so no reread happens.
                    demandeFaite = routeAbsente;
                    if (!routeAbsente) erreurLecture = "lecture_impossible";
                    Signaler();
                }
                return;
            }
            // A new account or session wipes every mask and flag before adopting the identity.
            bool changement = nouveau != compte || !(epoch == session);
            if (changement)
            {
                ViderLEtat();
                compte = nouveau;
                session = epoch;
                generation++;
            }
            if (compte.Length != 0 && !routeAbsente && !lecture)
            {
                // A write in flight defers a forced reread until the write ends. Otherwise a read
                // starts if none was ever requested or it is forced, and a forced read arms the
                // clearing of failure marks.
                if (ecriture) relireApresEcriture |= forcer;
                else if (!demandeFaite || forcer)
                {
                    retenterApresLecture = forcer;
                    DemarrerLaLecture();
                }
            }
            if (changement) Signaler();
        }

        private static void SurChangementDuCompte() { SuivreLeCompte(false); }

        public static int BitDuGeste(string action)
        {
            switch (action)
            {
                case "throw": return 1;
                case "recall": return 2;
                case "dash": return 4;
                case "melee": return 8;
                default: return 0;
            }
        }

        private static string GesteDuBit(int bit)
        {
            switch (bit)
            {
                case 1: return "throw";
                case 2: return "recall";
                case 4: return "dash";
                case 8: return "melee";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// A tip is offered only if the account is eligible, the switch is on, and the skill is
        /// neither observed nor dismissed.
        /// </summary>
        public static bool ActionDisponible(string action)
        {
            int bit = BitDuGeste(action);
            return bit != 0 && Eligible && active && ((observes | fermes) & bit) == 0;
        }

        /// <summary>Retient d'abord le geste puis tente de l'inscrire.</summary>
        public static void ObserverAction(string action)
        {
            // Unlike Fermer, this needs neither eligibility nor the switch. The bit is kept
            // locally even if sending fails or is deferred.
            int bit = BitDuGeste(action);
            if (bit == 0) return;
            SuivreLeCompte();
            if (!IdentiteCourante(compte, generation) || routeAbsente ||
                (observes & bit) != 0) return;
            observes |= bit;
            EnvoyerLaSuite();
            Signaler();
        }

        public static void Fermer(string action)
        {
            SuivreLeCompte();
            // ActionDisponible also rejects an unknown skill, so bit is non-zero below.
            if (!ActionDisponible(action)) return;
            int bit = BitDuGeste(action);
            fermes |= bit;
            EnvoyerLaSuite();
            Signaler();
        }

        public static bool Basculer(bool valeur)
        {
            SuivreLeCompte();
            if (!IdentiteCourante(compte, generation) || routeAbsente) return false;
            // Skips only when the value already matches a served state or a pending local choice.
            // Before any read, even false is recorded as a preference.
            if (active == valeur && (disponible || preferenceLocale)) return true;
            active = valeur;
            preferenceLocale = true;
            revisionPreference++;
            EnvoyerLaSuite();
            Signaler();
            return true;
        }
        private static void DemarrerLaLecture()
        {
            relireApresEcriture = false;
            demandeFaite = lecture = true;
            // The hook or client may answer synchronously and call RecevoirLecture before
            // returning.
            int id = ++numero;
            requete = id;
            bool delegue = LectureHook != null ?
                LectureHook(compte, generation, id) :
                UI2BackendClient.Courant != null &&
            UI2BackendClient.Courant.LireLesConseilsCombat(compte, generation, id);
            // The failure is recorded only if that same read is still pending, so a synchronous
            // reply is not overwritten.
            if (!delegue && lecture && requete == id)
            {
                // Le souhait reste local: aucun faux vert ne valide la session.
                lecture = false;
                disponible = false;
                erreurLecture = "transport_indisponible";
            }
            Signaler();
        }

        public static void RecevoirLecture(string attendu, int epoch, int id,
            bool succes, long statut, string json)
        {
            if (!RequeteCourante(attendu, epoch, id, false)) return;
            lecture = false;
            EtatServi serveur;
            if (LireLaReponse(succes, statut, json, out serveur))
            {
                Appliquer(serveur);
                // A successful forced read forgives earlier failures, so EnvoyerLaSuite below can
                // retry them.
                if (retenterApresLecture)
                {
                    observesEnEchec = fermesEnEchec = 0;
                    revisionPreferenceEnEchec = -1;
                }
            }
            retenterApresLecture = false;
            EnvoyerLaSuite();
            Signaler();
        }

        private static void EnvoyerLaSuite()
        {
            // Writes wait for a successful read (Disponible) and for any request in flight to end.
            if (lecture || ecriture || !Disponible || routeAbsente) return;
            if (relireApresEcriture)
            {
                relireApresEcriture = false;
                retenterApresLecture = true;
                DemarrerLaLecture();
                return;
            }
            string kind;
            string geste = string.Empty;
            // A pending switch change goes first, unless this exact revision already failed.
            if (preferenceLocale && active != activeServie &&
                revisionPreferenceEnEchec != revisionPreference)
            {
                kind = "enable";
            }
            else
            {
                // Observations go before dismissals, and each pass sends one skill.
                int pret = observes & ~observesServis & ~observesEnEchec;
                kind = "observe";
                if (pret == 0) { pret = fermes & ~fermesServis & ~fermesEnEchec;
                    kind = "dismiss"; }
                if (pret == 0) return;
                // pret & -pret isolates the lowest set bit; for example, pret 6 (recall|dash)
                // gives 2, which maps to "recall".
                geste = GesteDuBit(pret & -pret);
            }
            ecriture = true;
            actionEnCours = kind;
            gesteEnCours = geste;
            activationEnCours = active;
            revisionEnCours = revisionPreference;
            int id = ++numero;
            requete = id;
            bool delegue = EcritureHook != null ?
                EcritureHook(compte, generation, id, kind, geste, activationEnCours) :
                UI2BackendClient.Courant != null &&
            UI2BackendClient.Courant.EcrireLesConseilsCombat(compte, generation, id,
                    kind, geste, activationEnCours);
            // The send was refused synchronously, so the write is closed as failed right away.
            if (!delegue && ecriture && requete == id)
                RenoncerALEcriture(compte, generation, id);
        }

        /// <summary>
        /// Returns true when the reply neither confirmed the write nor was a 404. The write then
        /// stays open in reconciliation mode until RecevoirReconciliation with the same id settles
        /// it.
        /// </summary>
        public static bool RecevoirEcriture(string attendu, int epoch, int id,
            bool succes, long statut, string json)
        {
            if (!RequeteCourante(attendu, epoch, id, true) || reconciliation) return false;
            EtatServi serveur;
            bool parsed = LireLaReponse(succes, statut, json, out serveur);
            if (parsed) Appliquer(serveur);
            // Confirmation checks the served state for the specific change sent, not just the HTTP
            // success.
            if (parsed && ConfirmeLeGeste(serveur))
            {
                TerminerLEcriture(true);
                return false;
            }
            if (routeAbsente)
            {
                TerminerLEcriture(false);
                return false;
            }
            reconciliation = true;
            Signaler();
            return true;
        }

        public static void RecevoirReconciliation(string attendu, int epoch, int id,
            bool succes, long statut, string json)
        {
            if (!RequeteCourante(attendu, epoch, id, true) || !reconciliation) return;
            EtatServi serveur;
            bool parsed = LireLaReponse(succes, statut, json, out serveur);
            if (parsed) Appliquer(serveur);
            // This is the last chance: anything short of a confirming state marks the change as
            // failed.
            TerminerLEcriture(parsed && ConfirmeLeGeste(serveur));
        }

        public static void RenoncerALEcriture(string attendu, int epoch, int id)
        {
            if (!RequeteCourante(attendu, epoch, id, true)) return;
            // Clearing disponible blocks further writes through EnvoyerLaSuite until a read
            // succeeds again.
            disponible = false;
            erreurLecture = "transport_indisponible";
            TerminerLEcriture(false);
        }
        private static bool ConfirmeLeGeste(EtatServi etat)
        {
            int bit = BitDuGeste(gesteEnCours);
            switch (actionEnCours)
            {
                case "enable":
                    return etat.enabled == activationEnCours;
                case "observe":
                    return (etat.observed_mask & bit) != 0;
                // Any kind other than enable or observe is treated as dismiss.
                default:
                    return (etat.dismissed_mask & bit) != 0;
            }
        }

        private static void TerminerLEcriture(bool confirmee)
        {
            if (!confirmee)
            {
                // A failure is recorded against the skill bit, or for enable against the revision
                // that was sent.
                if (actionEnCours == "observe")
                    observesEnEchec |= BitDuGeste(gesteEnCours);
                else if (actionEnCours == "dismiss")
                    fermesEnEchec |= BitDuGeste(gesteEnCours);
                else revisionPreferenceEnEchec = revisionEnCours;
            }
            ecriture = reconciliation = false;
            actionEnCours = gesteEnCours = string.Empty;
            // Chains the next pending write, or a deferred reread.
            EnvoyerLaSuite();
            Signaler();
        }

        private static bool LireLaReponse(bool succes, long statut, string json,
            out EtatServi etat)
        {
            etat = new EtatServi();
            // 404 is tested before success, and routeAbsente stays set until ViderLEtat runs on an
            // account or session change, or on disconnect.
            if (statut == 404L)
            {
                routeAbsente = true;
                disponible = relireApresEcriture = false;
                erreurLecture = "route_absente";
                return false;
            }
            if (!succes || !TryLire(json, out etat))
            {
                disponible = false;
                erreurLecture = succes ? "reponse_invalide" : "lecture_impossible";
                return false;
            }
            return true;
        }

        private static void Appliquer(EtatServi etat)
        {
            disponible = true;
            erreurLecture = string.Empty;
            observesServis |= etat.observed_mask;
            fermesServis |= etat.dismissed_mask;
            // The served masks are merged into the local ones, and confirmed bits leave the
            // failure sets.
            observes |= observesServis;
            fermes |= fermesServis;
            observesEnEchec &= ~observesServis;
            fermesEnEchec &= ~fermesServis;
            activeServie = etat.enabled;
            // A pending local choice survives until the server echoes it, which then clears the
            // preference and its failure mark.
            if (!preferenceLocale) active = activeServie;
            else if (active == activeServie)
            {
                preferenceLocale = false;
                revisionPreferenceEnEchec = -1;
            }
            // The match count never decreases. Eligibility is recomputed locally: 2 played with
            // limit 3 gives true, and 3 gives false.
            partiesJouees = Math.Max(partiesJouees, etat.matches_played);
            limiteParties = etat.match_limit;
            eligible = partiesJouees < limiteParties;
        }

        public static bool TryLire(string json, out EtatServi etat)
        {
            etat = new EtatServi();
            SolvedexJsonValue objet;
            string erreur;
            // The payload must be a JSON object of at most 4096 characters.
            if (json == null || json.Length > 4096 ||
                !SolvedexJsonStrict.TryParse(json, out objet, out erreur) ||
                objet.Kind != SolvedexJsonKind.Object) return false;
            SolvedexJsonValue enabled = objet.Member("enabled");
            SolvedexJsonValue elig = objet.Member("eligible");
            if (enabled == null || enabled.Kind != SolvedexJsonKind.Boolean ||
                elig == null || elig.Kind != SolvedexJsonKind.Boolean)
                return false;
            int version;
            if (!Entier(objet, "version", out version) || version != 1) return false;
            if (!Entier(objet, "observed_mask", out etat.observed_mask) ||
                (etat.observed_mask & ~TousLesGestes) != 0) return false;
            if (!Entier(objet, "dismissed_mask", out etat.dismissed_mask) ||
                (etat.dismissed_mask & ~TousLesGestes) != 0) return false;
            if (!Entier(objet, "matches_played", out etat.matches_played) ||
                etat.matches_played < 0) return false;
            // Only a limit of exactly 3 is accepted. The served eligible flag must agree with
            // played < limit; for example, 3 played and eligible true is rejected.
            if (!Entier(objet, "match_limit", out etat.match_limit) ||
                etat.match_limit != 3) return false;
            if (elig.Boolean != etat.matches_played < etat.match_limit) return false;
            etat.enabled = enabled.Boolean;
            etat.eligible = elig.Boolean;
            return true;
        }

        private static bool Entier(SolvedexJsonValue objet, string cle, out int entier)
        {
            entier = 0;
            SolvedexJsonValue v = objet.Member(cle);
            // The range is checked before the narrowing cast, so out-of-range values are rejected
            // rather than truncated.
            if (v == null || v.Kind != SolvedexJsonKind.Integer ||
                v.Integer < int.MinValue || v.Integer > int.MaxValue) return false;
            entier = (int)v.Integer;
            return true;
        }

        public static string Corps(string action, string geste, bool activation)
        {
            if (action == "enable")
                return "{\"action\":\"enable\",\"enabled\":" +
                    (activation ? "true" : "false") + "}";
            if (action != "observe" &&
                action != "dismiss") return null;
            // A skill is inserted only after BitDuGeste accepts it, so only the four fixed names
            // reach the string. For example, ("observe", "dash") gives
            // {"action":"observe","skill":"dash"}.
            if (BitDuGeste(geste) == 0) return null;
            return "{\"action\":\"" + action + "\",\"skill\":\"" + geste + "\"}";
        }

        private static void Signaler()
        {
            // Every state change both notifies domain listeners and requests a repaint of the
            // settings.
            UI2EtatsDeDomaine.SignalerUnChangement();
            UI2Reglages.DemanderUneRepose();
        }

        private static void ViderLEtat()
        {
            // Leaves compte, session, generation and numero untouched; callers set them as needed.
            reconciliation = ecriture = lecture = routeAbsente = disponible = false;
            demandeFaite = relireApresEcriture = retenterApresLecture = false;
            fermesEnEchec = observesEnEchec = fermesServis = observesServis =
                fermes = observes = 0;
            eligible = preferenceLocale = activeServie = active = false;
            requete = revisionEnCours = limiteParties = partiesJouees =
                revisionPreference = 0;
            revisionPreferenceEnEchec = -1;
            activationEnCours = false;
            gesteEnCours = actionEnCours = erreurLecture = string.Empty;
        }

        public static void Debrancher()
        {
            UI2EtatsDeDomaine.Change -= SurChangementDuCompte;
            abonne = false;
            ViderLEtat();
            compte = string.Empty;
            session = -1;
            // Bumping the generation makes replies to requests started before the disconnect fail
            // RequeteCourante.
            generation++;
            Signaler();
        }

        public static void ResetForTests()
        {
            UI2EtatsDeDomaine.Change -= SurChangementDuCompte;
            abonne = false;
            ViderLEtat();
            compte = string.Empty;
            session = -1;
            // Unlike Debrancher, this resets the counters to zero, removes both hooks and sends no
            // change signal.
            generation = numero = 0;
            LectureHook = null;
            EcritureHook = null;
        }
    }
}
