using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Sortie directe du processus : les canaux ouverts par le jeu sont fermés, la télémétrie
    /// et les préférences écrites, puis le processus est terminé sans passer par la
    /// destruction d'Unity. Un chien de garde termine le processus si la sortie tarde.
    /// </summary>
    public static class SolvedexSortiePourMiseAJour
    {
        public const string Tag = "[SolvedexMiseAJourCoquille]";

        /// <summary>
        /// Délai au-delà duquel le chien de garde termine le processus.
        /// </summary>
        public const int PlafondMillisecondes = 8000;
        /// <summary>
        /// Written only through Interlocked; it never goes back to 0, so the exit can be taken once
        /// per process.
        /// </summary>
        private static int sortieDemandee; // 0 libre, 1 en cours.

        internal static bool PrendreLaSortie()
        {
            // Atomic swap: exactly one caller sees 0 and gets true, even across threads.
            return Interlocked.Exchange(ref sortieDemandee, 1) == 0;
        }

        /// <summary>
        /// Sortie pour mise à jour. Éditeur et plateformes autres que les Players Windows
        /// et Mac : le <c>Quitter</c> ordinaire. Une seule sortie à la fois.
        /// </summary>
        public static void Quitter()
        {
            // && binds tighter than ||, so this reads: editor, or a platform that is neither the
            // Windows nor the Mac Player.
            if (Application.isEditor || Application.platform != RuntimePlatform.WindowsPlayer
                && Application.platform != RuntimePlatform.OSXPlayer)
            {
                Application.Quit();
                return;
            }

            if (!PrendreLaSortie())
            {
                UnityEngine.Debug.Log(Tag + " SORTIE_POUR_MISE_A_JOUR deja-demandee consequence=ignoree");
                return;
            }
            Executer(new Gestes());
        }

        /// <summary>
        /// Avant un échange : la télémétrie est fermée, le temps réel arrêté et les
        /// préférences écrites tant que l'état est sain.
        /// </summary>
        public static void FermerAvantLEchange()
        {
            // A fresh Gestes gives the default production delegates. Each step is isolated, so a
            // failure is logged and the next step still runs.
            Gestes gestes = new Gestes();
            string telemetrie = Geste(delegate { return gestes.Telemetrie != null && gestes.Telemetrie()
                ? "close" : "rien"; });
            string tempsReel = Geste(delegate { return gestes.TempsReel != null && gestes.TempsReel()
                ? "arrete" : "rien"; });
            string preferences = Geste(delegate
            {
                if (gestes.Preferences != null)
                    gestes.Preferences();
                return "ecrites";
            });
            UnityEngine.Debug.Log(Tag + " FERMETURE_AVANT_ECHANGE telemetrie=" + telemetrie
                + " temps_reel=" + tempsReel + " preferences=" + preferences);
        }

        /// <summary>
        /// Gestes injectés : chaque usage a les siens. Aucun socket générique n'est fermé :
        /// on ne coupe que les canaux que le jeu a ouverts.
        /// </summary>
        public static bool Executer(Gestes gestes)
        {
            // An empty mark falls back to the default, so every log line carries a label.
            string marque = string.IsNullOrEmpty(gestes.Marque) ? "SORTIE_POUR_MISE_A_JOUR" : gestes.Marque;
            Stopwatch horloge = Stopwatch.StartNew();
            UnityEngine.Debug.Log(Tag + " " + marque + " etape=debut plafond_ms="
                + PlafondMillisecondes.ToString(CultureInfo.InvariantCulture)
                + " consequence=fin-du-processus-sans-la-destruction-d-unity");

            // Le filet d'abord : si un geste bloque ensuite, il rattrapera.
            try
            {
                // The watchdog is armed before any gesture, so a gesture that hangs still ends the
                // process after PlafondMillisecondes.
                if (gestes.ArmerLeChienDeGarde != null)
                    gestes.ArmerLeChienDeGarde(PlafondMillisecondes, gestes.Terminer);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(Tag + " " + marque + " chien-de-garde=non-arme type="
                    + exception.GetType().Name);
            }

            // The session closes first, before telemetry and real-time channels are shut and
            // preferences are saved.
            string session = Geste(delegate
            {
                if (gestes.Session == null) return "rien";
                gestes.Session();
                return "fermee";
            });
            string telemetrie = Geste(delegate
            {
                return gestes.Telemetrie != null && gestes.Telemetrie() ? "close" : "rien";
            });
            string tempsReel = Geste(delegate
            {
                return gestes.TempsReel != null && gestes.TempsReel() ? "arrete" : "rien";
            });
            string preferences = Geste(delegate
            {
                if (gestes.Preferences == null) return "rien";
                gestes.Preferences();
                return "ecrites";
            });

            UnityEngine.Debug.Log(Tag + " " + marque + " etape=fin duree_ms="
                + ((long)horloge.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)
                + " session=" + session + " telemetrie=" + telemetrie
                + " temps_reel=" + tempsReel + " preferences=" + preferences
                + " consequence=terminaison-du-processus");

            // Terminaison directe ; à défaut, le Quit ordinaire d'Unity.
            bool ferme = false;
            // A false return or an exception both leave ferme false and fall through to
            // Application.Quit.
            try
            {
                ferme = gestes.Terminer != null && gestes.Terminer.Invoke(0u);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(Tag + " " + marque + " terminaison=impossible type="
                    + exception.GetType().Name);
            }
            if (!ferme)
            {
                UnityEngine.Debug.LogWarning(Tag + " " + marque
                    + " terminaison=refusee consequence=application-quit");
                Application.Quit();
            }
            return ferme;
        }

        /// <summary>
        /// Turns an exception into a log value such as "echec-IOException", so one failing gesture
        /// never cuts the exit short.
        /// </summary>
        private static string Geste(System.Func<string> geste)
        {
            try
            {
                return geste();
            }
            catch (Exception exception)
            {
                return "echec-" + exception.GetType().Name;
            }
        }

        private static void ArmerUnFil(int plafondMillisecondes, System.Func<uint, bool> terminer)
        {
            // A background thread does not keep the process alive on its own; it only sleeps and
            // then terminates.
            new Thread(delegate ()
            {
                Thread.Sleep(plafondMillisecondes);
                UnityEngine.Debug.LogWarning(Tag + " SORTIE_POUR_MISE_A_JOUR"
                    + " chien-de-garde=declenche consequence=terminaison-du-processus");
                terminer(0u);
            })
            { IsBackground = true, Name = "SolvedexSortiePourMiseAJour" }.Start();
        }

        private static bool TerminerCeProcessus(uint code)
        {
            // The uint code is narrowed to int for the native call; only 0 is passed by this
            // class.
            return SolvedexNatifMac.TerminerCeProcessus((int)code);
        }

        /// <summary>Gestes par usage : injectés pour le test, branchés sur le jeu en prod.</summary>
        public sealed class Gestes
        {
            public Action Session;
            public string Marque = "SORTIE_POUR_MISE_A_JOUR";
            public System.Func<bool> Telemetrie = UI2.UI2TelemetrieCollecteur.FermerPourLaSortie;
            public System.Func<bool> TempsReel = UI2.UI2CanalTempsReel.ArreterPourLaSortie;
            public Action Preferences = PlayerPrefs.Save;
            public System.Func<uint, bool> Terminer = TerminerCeProcessus;
            public Action<int, System.Func<uint, bool>> ArmerLeChienDeGarde = ArmerUnFil;
        }
    }
}
