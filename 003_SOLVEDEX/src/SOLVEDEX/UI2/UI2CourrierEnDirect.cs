using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2 {
    /// <summary>
    /// Le rythme des échanges du courrier : résumé périodique, relecture de la boîte
    /// et lecture des extraits encore absents. Un seul geste est en vol à la fois.
    /// </summary>
    public static class UI2CourrierEnDirect {
        private static bool arme;
        private static string gesteEnVol = "";
        private static double prochainResume;
        private static double reculJusqua;
        private static bool relectureDemandee;
        private static readonly List<string> lecturesDemandees = new List<string>();
        private static readonly List<string> lotEnVol = new List<string>();
        // Réclamées une fois : sans cette mémoire la lecture d'un extrait qui
        // manque définitivement serait redemandée à chaque cycle.
        private static readonly HashSet<string> lecturesTentees
            = new HashSet<string>(StringComparer.Ordinal);
        private static int echecsConsecutifs;
        private static bool resumeDemande;
        // Un changement de compte enterre le cycle en cours : sa réponse,
        // revenue après coup, n'est plus comptée.
        private static int generation;
        public const string Tag = "UI2_COURRIER_DIRECT";
        public const string Rien = "";
        public const string Resume = "resume";
        public const string Relecture = "relecture";
        public const string Lecture = "lecture";

        /// <summary>
        /// When the realtime channel covers the mailbox, polling slows to 300 s; otherwise it runs
        /// every 20 s. The value is read on every call, so it follows the channel live.
        /// </summary>
        public static float Cadence {
            get { return UI2CanalTempsReel.CouvreLeSujet("mailbox") ? 300f : 20f; }
        }
        public static bool EnVol { get { return gesteEnVol.Length > 0; } }
        public static string GesteEnVol { get { return gesteEnVol; } }
        public static bool Arme { get { return arme; } }
        public static double ProchainResume { get { return prochainResume; } }
        public static int EchecsConsecutifs { get { return echecsConsecutifs; } }
        public static bool RelectureDemandee { get { return relectureDemandee; } }
        public static bool ResumeDemande { get { return resumeDemande; } }
        public static int LecturesEnAttente { get { return lecturesDemandees.Count; } }
        /// <summary>La copie de ce qui est parti dans la lecture en cours.</summary>
        public static List<string> LotDeLectureEnVol { get { return new List<string>(lotEnVol); } }
        /// <summary>Le courrier est dans le socle : on ne frappe pas une porte fermée.</summary>
        public static bool CapaciteOuverte { get { return UI2Capabilities.IsAvailable("social_mailbox"); } }

        /// <summary>Le prochain geste à mener, ou "" s'il n'y en a pas encore.</summary>
        public static string Decider(double maintenant, bool sessionVivante) {
            if (!sessionVivante || !CapaciteOuverte) { Desarmer(); return Rien; }
            // Arming pushes the first summary a full cadence ahead, so a session that just opened
            // does not fire a summary at once.
            if (!arme) { arme = true; prochainResume = maintenant + Cadence; }

            // Requests still pile up while a gesture is in flight or during a server delay; they
            // are only served afterwards, one gesture at a time.
            if (EnVol || maintenant < reculJusqua) return Rien;

            // La lecture demandée passe d'abord : l'ouverture du courrier ne doit pas
            // attendre un résumé périodique.
            if (lecturesDemandees.Count > 0) return Lecture;
            if (relectureDemandee) return Relecture;
            if (resumeDemande) return Resume;
            // A requested summary or recheck skips the cadence but never the in-flight or delay
            // gate above.
            return maintenant >= prochainResume ? Resume : Rien;
        }

        /// <summary>Décide, et lance quand il y a quelque chose à réclamer.</summary>
        /// <param name="horloge">
        /// L'horloge de la réponse, lue quand elle revient. Absente, on retombe sur
        /// le début du cycle.
        /// </param>
        public static string Battre(double maintenant, bool sessionVivante,
                                    Action<string, Action<int, bool>> lancer,
                                    Func<double> horloge) {
            var geste = Decider(maintenant, sessionVivante);
            // With no launcher, nothing is marked in flight, so pending requests stay queued for
            // the next beat.
            if (geste.Length == 0 || lancer == null) return Rien;

            gesteEnVol = geste;
            lotEnVol.Clear();
            // A recheck also satisfies a pending summary request, so both are cleared together.
            if (string.Equals(geste, Resume, StringComparison.Ordinal) ||
                string.Equals(geste, Relecture, StringComparison.Ordinal)) resumeDemande = false;
            if (string.Equals(geste, Relecture, StringComparison.Ordinal)) relectureDemandee = false;
            else if (string.Equals(geste, Lecture, StringComparison.Ordinal)) {
                // On retient ce qui part dans cette lecture, et qu'il a été tenté.
                for (int i = 0; i < lecturesDemandees.Count; i++) {
                    lotEnVol.Add(lecturesDemandees[i]);
                    // Ids are marked as tried before the reply comes back; only a server delay
                    // later puts them back in the queue.
                    lecturesTentees.Add(lecturesDemandees[i]);
                }
                lecturesDemandees.Clear();
            }
            Lancer(geste, maintenant, lancer, horloge);
            return geste;
        }

        private static void Lancer(string geste, double maintenant,
                                   Action<string, Action<int, bool>> lancer,
                                   Func<double> horloge) {
            // The generation is captured here so a reply that returns after an account change is
            // ignored.
            var generationDuDepart = generation;
            var rendu = false;
            // The callback may be invoked several times; only the first invocation counts.
            lancer(geste, (retryAfter, reussi) => {
                if (rendu) return;
                rendu = true;
                NoterLaReponse(horloge != null ? horloge() : maintenant, geste,
                               retryAfter, reussi, generationDuDepart);
            });
        }

        /// <summary>`maintenant` est l'horloge de la réponse, pas celle du départ.</summary>
        private static void NoterLaReponse(double maintenant, string geste,
                                           int retryAfter, bool reussi,
                                           int generationDuDepart) {
            // The in-flight mark is cleared even for a stale generation, otherwise the next
            // account would stay blocked forever.
            if (string.Equals(gesteEnVol, geste, StringComparison.Ordinal)) gesteEnVol = Rien;
            if (generationDuDepart != generation) { lotEnVol.Clear(); return; }

            echecsConsecutifs = reussi ? 0 : echecsConsecutifs + 1;
            double cadence = Cadence;
            // A retryAfter of 30 s puts the next summary at now+30; with no delay it is
            // now+cadence, and on failure it may be brought closer by the backoff curve.
            var echeance = maintenant + (retryAfter > 0 ? retryAfter : cadence);
            if (retryAfter <= 0 && !reussi)
                echeance = Math.Min(echeance,
                    UI2CanalTempsReel.EcheanceDeRepli(maintenant, echecsConsecutifs, cadence));
            prochainResume = echeance;
            // The delay gate only exists while the server has asked for one; otherwise it is reset
            // to 0.
            reculJusqua = retryAfter > 0 ? maintenant + retryAfter : 0d;

            if (retryAfter > 0) {
                // Le geste attend la porte, mais ne boucle pas dans un tour vide.
                if (string.Equals(geste, Relecture, StringComparison.Ordinal))
                    relectureDemandee = true;
                else if (string.Equals(geste, Lecture, StringComparison.Ordinal)) {
                    // On redemande le lot exact tel qu'il était parti.
                    for (int i = 0; i < lotEnVol.Count; i++) {
                        // The ids are removed from the tried set so DemanderLaLecture and this
                        // requeue can take them again.
                        lecturesTentees.Remove(lotEnVol[i]);
                        if (!lecturesDemandees.Contains(lotEnVol[i]))
                            lecturesDemandees.Add(lotEnVol[i]);
                    }
                }
            }
            lotEnVol.Clear();
        }

        /// <summary>Vrai si le résumé diffère de celui qu'on connaît, ou si aucun
        /// résumé n'a encore été reçu.</summary>
        public static bool LeResumeAChange(UI2BackendSnapshot connu, int total, int nonLus, int nonReclames) {
            // Jusqu'au premier résumé reçu, on prend la nouveauté pour acquise.
            if (connu == null || !connu.MailboxSummaryLoaded) return true;
            return connu.MailboxTotal != total || connu.MailboxUnread != nonLus
                || connu.MailboxUnclaimed != nonReclames;
        }

        public static void DemanderUnResume() { resumeDemande = true; }

        /// <summary>Ramène l'échéance du prochain résumé sans allonger un terme déjà
        /// plus proche.</summary>
        public static void RapprocherLEcheance(double plafond) {
            // This never lengthens the wait, and it is ignored while disarmed because arming
            // recomputes the deadline anyway.
            if (arme && prochainResume > plafond) prochainResume = plafond;
        }

        /// <summary>Demande au prochain tour de vérifier la boîte, sans attendre la cadence.</summary>
        public static void DemanderUneRelecture() { relectureDemandee = true; }

        /// <summary>Demande le contenu des extraits manquants pour ces courriers.</summary>
        public static void DemanderLaLecture(IList<string> identifiants) {
            if (identifiants == null) return;
            // Un id déjà tenté n'est pas réarmé.
            for (int i = 0; i < identifiants.Count; i++)
                if (!string.IsNullOrEmpty(identifiants[i]) && !lecturesTentees.Contains(identifiants[i])
                    && !lecturesDemandees.Contains(identifiants[i]))
                    lecturesDemandees.Add(identifiants[i]);
        }

        /// <summary>Redonne sa chance aux extraits manquants.</summary>
        public static void OublierLesTentatives() { lecturesTentees.Clear(); }

        private static void Desarmer() {
            // The deadline, the delay and the failure count are kept, so a session that drops
            // briefly does not reset the backoff.
            arme = false;
            relectureDemandee = false;
            resumeDemande = false;
            // La mémoire des tentatives survit au désarmement.
            lecturesDemandees.Clear();
        }

        public static void OublierLeCompte() {
            Desarmer();
            // Generation is bumped before any reply returns, so a reply still in flight for the
            // old account is ignored.
            generation++;
            prochainResume = 0; reculJusqua = 0;
            echecsConsecutifs = 0;
            lecturesTentees.Clear();
        }
        /// <summary>
        /// The in-flight gesture is cleared only here; OublierLeCompte relies on the stale reply to
        /// clear it.
        /// </summary>
        public static void ResetForTests() { OublierLeCompte(); gesteEnVol = Rien; lotEnVol.Clear(); }

        public static string Etat(double maintenant) {
            var inv = CultureInfo.InvariantCulture;
            return "[BBBUI2] " + Tag +
                " arme=" + (arme ? 1 : 0) +
                " enVol=" + (EnVol ? gesteEnVol : "0") +
                " prochain=" + (arme ? (prochainResume - maintenant).ToString("0.0", inv) + "s" : "-") +
                " recul=" + (maintenant < reculJusqua ? (reculJusqua - maintenant).ToString("0.0", inv) + "s" : "0") +
                " relecture=" + (relectureDemandee ? 1 : 0) +
                " resume=" + (resumeDemande ? 1 : 0) +
                " lectures=" + lecturesDemandees.Count +
                " echecs=" + echecsConsecutifs +
                " capacite=" + (CapaciteOuverte ? 1 : 0);
        }

        public static void Journaliser(string evenement) {
            Debug.Log("[BBBUI2] " + Tag + " " + evenement);
        }
    }
}
