using SOLVEDEX.Online;
using System;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Relecture cadencée des créations en cours du compte : décide quand
    /// relire, note les réponses, puis applique le recul imposé par le backend
    /// ou un repli exponentiel.
    /// </summary>
    public static class UI2CreationEnDirect
    {
        /// <summary>
        /// Log prefix constant. Journaliser and Etat write the literal text instead of reading this
        /// field, so changing it alone changes none of the output.
        /// </summary>
        public const string Tag = "UI2_CREATION_DIRECT";

        public const string Rien = "";
        public const string Reprise = "reprise";

        /// <summary>Geste lancé dont la réponse est attendue ; vide sinon.</summary>
        private static string gesteEnVol = "";
        /// <summary>
        /// False until Decider first sees an open session and an open read. Each arming sets a
        /// fresh deadline one Cadence ahead, so reopening never triggers an immediate read on the
        /// cadence path.
        /// </summary>
        private static bool arme;
        private static double prochaineReprise;
        /// <summary>
        /// Backend-imposed quiet period. While it runs, Decider returns Rien even when a re-read
        /// was requested.
        /// </summary>
        private static double reculJusqua;
        private static int echecsConsecutifs;
        /// <summary>
        /// Bumped by OublierLeCompte. Callbacks compare it with the value captured at launch and
        /// drop replies that belong to a previous account.
        /// </summary>
        private static int generation;

        /// <summary>
        /// Intervalle entre deux relectures : long quand le canal temps réel
        /// couvre les créations ou que la porte de création est fermée, court
        /// sinon.
        /// </summary>
        public static float Cadence
        {
            get
            {
                SolvedexTempsReelEtat coeur = UI2CanalTempsReel.Coeur;
                // The result is 300 s when the live channel covers "creations" or the gate
                // refuses, and 20 s otherwise. A null channel counts as not covering.
                return (float)((coeur != null && coeur.CouvreLeSujet("creations")) || UI2Creation.RefusDeLaPorte().Length > 0 ? 300d : 20d);
            }
        }

        /// <summary>
        /// Vrai quand l'atelier et le salon sont ouverts et que le compte porte
        /// la portée de la lecture.
        /// </summary>
        public static bool LectureOuverte
        {
            get { return UI2Creation.RefusDeLaLecture().Length == 0; }
        }

        public static bool EnVol
        {
            get { return gesteEnVol.Length > 0; }
        }

        /// <summary>
        /// Raccourci utilisé après une mutation : invalide le modèle pour
        /// forcer une relecture au prochain battement.
        /// </summary>
        public static void DemanderUneReprise(string cause)
        {
            UI2Creation.Invalider(cause);
        }

        // ----------------------------------------------------------- décision

        /// <summary>
        /// Décide s'il faut lire maintenant ; renvoie <see cref="Reprise"/> ou
        /// <see cref="Rien"/>.
        /// </summary>
        public static string Decider(double maintenant, bool sessionVivante)
        {
            // When the session or the read closes, the loop disarms. The next opening then
            // restarts a full cadence instead of reusing a stale deadline.
            if (!sessionVivante || !LectureOuverte)
            {
                arme = false;
                return Rien;
            }

            if (!arme)
            {
                arme = true;
                prochaineReprise = maintenant + Cadence;
            }
            // Only one read is in flight at a time, and the backoff wins even over an explicit
            // invalidation.
            if (EnVol || maintenant < reculJusqua)
            {
                return Rien;
            }

            // An invalidated model skips the cadence wait but still honours the in-flight check
            // and the backoff above.
            if (UI2Creation.RelectureDemandee)
            {
                return Reprise;
            }
            if (maintenant < prochaineReprise)
            {
                return Rien;
            }
            return Reprise;
        }

        // -------------------------------------------------------------- effet

        /// <summary>
        /// Lit dès qu'une décision le demande, sinon ne fait rien. Une réponse
        /// abandonnée par <see cref="OublierLeCompte"/> n'a pas le droit de
        /// ramener l'ancien compte dans le nouveau.
        /// </summary>
        public static void Battre(
            double maintenant,
            bool sessionVivante,
            Action<Action<bool, int>> lanceur,
            Func<double> horloge)
        {
            string geste = Decider(maintenant, sessionVivante);
            if (geste.Length == 0)
            {
                return;
            }
            // Set before the launcher runs, so a launcher that calls back synchronously still
            // clears it in NoterLaReponse.
            gesteEnVol = geste;

            // The generation is captured now, so a reply that arrives after an account change is
            // ignored.
            int generation = UI2CreationEnDirect.generation;
            Journaliser("reprise partie");
            if (lanceur == null)
            {
                // With no launcher, the attempt counts as an immediate failure, so the exponential
                // backoff still applies.
                NoterLaReponse(geste, generation, false, 0, maintenant);
                return;
            }
            Lancer(geste, generation, maintenant, lanceur, horloge);
        }

        private static void Lancer(
            string geste,
            int generationDuDepart,
            double maintenant,
            Action<Action<bool, int>> lanceur,
            Func<double> horloge)
        {
            lanceur((reussi, retryAfter) =>
            {
                // The time is read when the reply arrives. Without a clock it falls back to the
                // launch time, which makes the next deadline earlier.
                double temps = horloge != null ? horloge() : maintenant;
                NoterLaReponse(geste, generationDuDepart, reussi, retryAfter, temps);
            });
        }

        /// <summary>
        /// Remet l'horloge à l'heure réelle. Un succès repart sur la cadence
        /// normale. Un échec repart sur la plus proche des deux échéances :
        /// recul imposé par le backend ou repli exponentiel borné.
        /// </summary>
        public static void NoterLaReponse(
            string geste,
            int generationDuDepart,
            bool reussi,
            int retryAfter,
            double maintenant)
        {
            // The in-flight marker is cleared even for a stale generation. Otherwise a reply from
            // the old account would block the new one forever.
            if (string.Equals(gesteEnVol, geste, StringComparison.Ordinal))
            {
                gesteEnVol = Rien;
            }
            if (generationDuDepart != generation)
            {
                return;
            }

            echecsConsecutifs = reussi ? 0 : echecsConsecutifs + 1;
            double cadence = Cadence;
            // A positive retryAfter, in seconds, replaces the cadence. For example, at
            // maintenant=100 with retryAfter=30, the next read is at 130, and reculJusqua is also
            // 130.
            double prochaine = maintenant + (retryAfter > 0 ? retryAfter : cadence);
            // The exponential backoff can only bring a failure's deadline forward, never past the
            // cadence. A backend-imposed delay is never shortened.
            if (retryAfter <= 0 && !reussi)
            {
                prochaine = Math.Min(prochaine, UI2CanalTempsReel.EcheanceDeRepli(maintenant, echecsConsecutifs, cadence));
            }
            prochaineReprise = prochaine;
            // A success, or a failure without retryAfter, lifts any earlier backoff.
            reculJusqua = retryAfter > 0 ? maintenant + retryAfter : 0d;
        }

        /// <summary>Nombre de changements de compte depuis le lancement.</summary>
        public static int Generation
        {
            get { return generation; }
        }

        /// <summary>
        /// Avance la prochaine relecture à l'échéance donnée si elle est plus
        /// proche ; sans effet tant que la boucle n'est pas armée.
        /// </summary>
        public static void RapprocherLEcheance(double echeance)
        {
            // Unarmed, the deadline would be overwritten at arming anyway, so bringing it forward
            // is pointless.
            if (!arme) return;
            prochaineReprise = Math.Min(prochaineReprise, echeance);
        }

        // ============================================================ atelier

        private static bool rafraichissementDemande;
        private static bool rafraichissementEnVol;
        private static double prochainRafraichissement;
        /// <summary>
        /// Negative infinity means the first requested re-read always clears the 5 s minimum gap.
        /// </summary>
        private static double dernierRafraichissement = double.NegativeInfinity;
        private static bool ecranOuvertAuDernierBattement;

        /// <summary>
        /// Relecture de l'atelier : cadence de suivi et écart minimal entre
        /// deux relectures demandées.
        /// </summary>
        public const double CadenceDeLAtelierSecondes = 60d;
        public const double EcartMinimalDeLAtelierSecondes = 5d;

        public static bool DoitLireLesDroits(double maintenant, bool sessionVivante)
        {
            // Entitlements are retried at most every 20 s until the model holds them for the
            // account. The deadline is reserved before the read even starts.
            if (!sessionVivante || UI2Creation.DroitsServisPourLeCompte || maintenant < prochaineLectureDesDroits)
            {
                return false;
            }
            prochaineLectureDesDroits = maintenant + 20d;
            return true;
        }

        private static double prochaineLectureDesDroits;

        /// <summary>
        /// Demande une relecture de l'atelier au prochain battement permis.
        /// </summary>
        public static void DemanderUnRafraichissement(string cause)
        {
            rafraichissementDemande = true;
            Journaliser(
                "atelier relecture demandee cause=" + (cause ?? "(inconnue)"));
        }

        public static bool DoitRafraichirLAtelier(double maintenant, bool sessionVivante, bool ecranDeCreationOuvert)
        {
            if (!sessionVivante || !LectureOuverte || rafraichissementEnVol)
            {
                return false;
            }
            // Only the transition to open forces a re-read, not every frame while the screen stays
            // open.
            if (ecranDeCreationOuvert && !ecranOuvertAuDernierBattement)
            {
                // Le travail qui existait déjà est proposé dès l'ouverture.
                rafraichissementDemande = true;
            }
            ecranOuvertAuDernierBattement = ecranDeCreationOuvert;
            // An explicit request bypasses the 60 s cadence but never the 5 s minimum gap.
            if (rafraichissementDemande && maintenant - dernierRafraichissement >= EcartMinimalDeLAtelierSecondes)
            {
                return true;
            }
            return (ecranDeCreationOuvert || UI2Creation.SuiviDeLAtelierUtile) && maintenant >= prochainRafraichissement;
        }

        public static void BattreLAtelier(double maintenant, bool sessionVivante)
        {
            // The screen is passed as closed here. Opening it never forces a re-read from this
            // path, only through a direct call to DoitRafraichirLAtelier.
            if (!DoitRafraichirLAtelier(maintenant, sessionVivante, false))
            {
                return;
            }
            rafraichissementDemande = false;
            rafraichissementEnVol = true;
            dernierRafraichissement = maintenant;
            // The deadlines are moved before the call, in case the callback arrives synchronously.
            prochainRafraichissement = maintenant + CadenceDeLAtelierSecondes;
            RafraichirLAtelier(generation);
        }

        private static void RafraichirLAtelier(int generationDuDepart)
        {
            UI2Creation.RafraichirLAtelier(delegate (bool lue)
            {
                // A callback from the old account does not clear the flag. OublierLeCompte has
                // already reset it for the new account.
                if (generationDuDepart == generation)
                {
                    rafraichissementEnVol = false;
                }
            });
        }

        /// <summary>
        /// Changement de compte : tout l'état repart de zéro et une réponse
        /// encore en vol pour l'ancien compte est ignorée.
        /// </summary>
        public static void OublierLeCompte()
        {
            arme = false;
            generation++;
            prochaineReprise = 0;
            reculJusqua = 0;
            echecsConsecutifs = 0;
            prochaineLectureDesDroits = 0;
            rafraichissementDemande = false;
            rafraichissementEnVol = false;
            prochainRafraichissement = 0;
            dernierRafraichissement = double.NegativeInfinity;
            ecranOuvertAuDernierBattement = false;
        }

        public static void ResetForTests()
        {
            OublierLeCompte();
            // The in-flight gesture is cleared only here. A real account change leaves it so the
            // old reply can still clear it.
            gesteEnVol = Rien;
        }

        // -------------------------------------------------------- observation

        public static string Etat(double maintenant)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            return "[BBBUI2] UI2_CREATION_DIRECT"
                + " arme=" + (arme ? 1 : 0)
                + " enVol=" + (EnVol ? gesteEnVol : "0")
                + " prochain=" + (arme ? (prochaineReprise - maintenant).ToString("0.0", culture) + "s" : "-")
                + " recul=" + (maintenant < reculJusqua ? (reculJusqua - maintenant).ToString("0.0", culture) + "s" : "0")
                + " invalidee=" + (UI2Creation.RelectureDemandee ? 1 : 0)
                + " echecs=" + echecsConsecutifs
                + " lecture=" + (LectureOuverte ? 1 : 0)
                + " creation=" + (UI2Creation.RefusDeLaPorte().Length == 0 ? 1 : 0);
        }

        public static void Journaliser(string evenement)
        {
            Debug.Log("[BBBUI2] UI2_CREATION_DIRECT " + evenement);
        }
    }
}
