/*
 * Static entry point that hands menu-screen fill timings to one persistent pilot component. Every
 * marker and reader checks that pilot for null, so before installation, or in a Butler process,
 * calls do nothing or return 0 or default. Commencer returns a run id, which the hub passes back
 * to Phase, Prete, Finir, QualifierChaud, Mesurer and Grille. The screen hooks link opened or
 * resumed screens to runs. The bench then reads the recorded images back through LireImage,
 * NombreImages and DernierScenario.
 */
using System.Diagnostics;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Mesures du remplissage d'un écran de menu.
    //
    // La trace mesure l'intervalle jusqu'à ce que l'écran soit prêt,
    // puis les 500 images suivantes.
    //
    // Réglage `uiTraceAffichage`, canal `UI2_TRACE_AFFICHAGE`.
    public static class UI2TraceAffichage
    {
        public const string CleReglage = "uiTraceAffichage";
        public const string Tag = "UI2_TRACE_AFFICHAGE";
        public const int ImagesApresAffichage = 500;
        public const int FenetresMaximum = 8;

        public const string ScenarioOuvertureDEcran = "ecran_ouverture";

        private static UI2TraceAffichagePilote pilote;
        /// <summary>
        /// Fallback value, read only while no SettingsManager instance exists; the setter writes
        /// both places so they agree once settings appear.
        /// </summary>
        private static bool actif = true;

        public static bool Actif
        {
            get => Singleton<SettingsManager>.InstanceExists
                ? Singleton<SettingsManager>.Instance.GameOptions.uiTraceAffichage
                : actif;
            set
            {
                actif = value;
                if (Singleton<SettingsManager>.InstanceExists)
                    Singleton<SettingsManager>.Instance.GameOptions.uiTraceAffichage = value;

                // L'arrêt du réglage suspend le pilote.
                if (!value && pilote != null) pilote.Suspendre("reglage-off");
            }
        }

        // Horloge en millisecondes: celle du pilote s'il existe,
        // sinon celle de `Stopwatch`.
        public static double Horloge => pilote != null ? pilote.Maintenant
            : Stopwatch.GetTimestamp() * (1000d / Stopwatch.Frequency);

        // On ne trace que sur les écrans de menu: pendant une partie
        // l'écran se reconstruit et rien de tout ça ne veut dire la même chose.
        internal static bool EnMenu =>
            !Singleton<GameManager>.InstanceExists ||
            Singleton<GameManager>.Instance.gameState == GameManager.GameState.Menu;

        // `Butler` n'installe rien.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Installer()
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decision;
            // A process without a bootstrap config counts as Local, so it gets the trace
            // installed.
            InstallerPourRole(decision.Config == null ? ProcessRole.Local : decision.Config.Role);
        }

        // Décision séparée, testable en isolation.
        private static bool InstallerPourRole(ProcessRole role)
        {
            if (role == ProcessRole.Butler) return false;
            actif = true;
            // The host is kept across scene loads, so one pilot serves every menu screen for the
            // whole session.
            var hote = new GameObject("UI2TraceAffichage");
            Object.DontDestroyOnLoad(hote);
            pilote = hote.AddComponent<UI2TraceAffichagePilote>();
            pilote.Initialiser();
            return true;
        }

        /// <summary>
        /// Tracing needs a pilot, the setting on, a menu state, and either play mode or a pilot
        /// that reports itself as a bench.
        /// </summary>
        private static bool PeutTracer =>
            pilote != null && Actif && EnMenu &&
            (Application.isPlaying || pilote.EstUnBanc);

        // --- marqueurs appelés par le hub -------------------------------------

        internal static long Commencer(string scenario, UI2CreatureStage stage,
            string identite = null)
        {
            // When tracing is not allowed the caller gets id 0 and keeps passing it to the other
            // markers, which still forward to any existing pilot.
            if (!PeutTracer) return 0;
            return pilote.Commencer(scenario, stage, identite);
        }

        internal static void Phase(long id, UI2TracePhase phase)
        {
            if (pilote != null) pilote.Phase(id, phase);
        }

        internal static void Prete(long id)
        {
            if (pilote != null) pilote.Prete(id);
        }

        internal static void Finir(long id, string raison)
        {
            if (pilote != null) pilote.Finir(id, raison);
        }

        /// <summary>
        /// A run counts as in progress only while the pilot gives a current phase of 0 or more.
        /// </summary>
        internal static bool EnCours(long id) =>
            pilote != null && pilote.PhaseCourante(id) >= 0;

        // --- portail des phases du run ----------------------------------------

        internal static void QualifierChaud(long id, bool chaud)
        {
            if (pilote != null) pilote.QualifierChaud(id, chaud);
        }

        // Tranches de phase à l'intérieur d'un run mesuré. À la fin de la tranche,
        // le pilote revient à la phase d'avant.
        internal static Tranche Mesurer(long id, UI2TracePhase phase) => new Tranche(id, phase);

        /// <summary>
        /// Meant for a using block: the constructor saves the current phase and switches to the
        /// slice phase, and Dispose reports the elapsed time. Example: a run in phase 2, with
        /// Mesurer called at 100 ms and disposed at 130 ms, gives TerminerTranche(id, phase, 2,
        /// 30).
        /// </summary>
        public struct Tranche : System.IDisposable
        {
            private readonly long id;
            private readonly int avant;
            private readonly UI2TracePhase phase;
            private readonly double debut;
            internal Tranche(long id, UI2TracePhase phase)
            {
                this.id = id;
                this.phase = phase;
                avant = pilote == null ? -1 : pilote.PhaseCourante(id);
                // With no pilot or no live run, avant is negative, the clock is never read and
                // Dispose returns at once.
                debut = avant < 0 ? 0 : Horloge;
                if (avant >= 0) pilote.Phase(id, phase);
            }

            public void Dispose()
            {
                if (avant < 0 || pilote == null) return;
                pilote.TerminerTranche(id, phase, avant, Horloge - debut);
            }
        }

        // --- cablage des écrans -----------------------------------------------

        private static bool EcranTrace(string nom) =>
            nom == nameof(UI2PageDesCreatures) ||
            nom == nameof(UI2EcrinScreen) ||
            UI2Menus.Get(nom) is UI2HubScreen;

        /// <summary>
        /// Only the creature page, the ecrin screen and screens registered as hub screens are
        /// traced; other names are ignored.
        /// </summary>
        public static void EcranDemande(string nom)
        {
            if (PeutTracer && EcranTrace(nom)) pilote.EcranDemande(nom);
        }

        public static void EcranOuvert(UI2MenuBase ecran)
        {
            if (!PeutTracer) return;
            // Each screen type is linked with its own subject: the creature page with its
            // creature, the ecrin with its vedette, and a hub with its ScreenName and no subject.
            // The final false marks a fresh opening.
            if (ecran is UI2PageDesCreatures page)
                pilote.LierEcran(nameof(UI2PageDesCreatures), page.creature, ecran, false);
            else if (ecran is UI2EcrinScreen ecrin)
                pilote.LierEcran(nameof(UI2EcrinScreen), ecrin.vedette, ecran, false);
            else if (ecran is UI2HubScreen)
                pilote.LierEcran(ecran.ScreenName, null, ecran, false);
        }

        // Le retour d'un enfant ré-affiche sa mise en page déjà payée.
        public static void EcranRepris(UI2MenuBase ecran)
        {
            if (!PeutTracer) return;
            // Same mapping as EcranOuvert, but true marks a return whose layout was already built.
            if (ecran is UI2PageDesCreatures page)
                pilote.LierEcran(nameof(UI2PageDesCreatures), page.creature, ecran, true);
            else if (ecran is UI2EcrinScreen ecrin)
                pilote.LierEcran(nameof(UI2EcrinScreen), ecrin.vedette, ecran, true);
            else if (ecran is UI2HubScreen)
                pilote.LierEcran(ecran.ScreenName, null, ecran, true);
        }

        public static void EcranInterrompu(UI2MenuBase ecran, string cause)
        {
            // Interruption, closing and grid linking skip the PeutTracer check, so a run that
            // started before the setting went off or the menu was left can still be closed.
            if (pilote != null) pilote.EcranInterrompu(ecran, cause);
        }

        internal static void SujetInterrompu(UI2CreatureStage sujet, string cause)
        {
            if (pilote != null) pilote.SujetInterrompu(sujet, cause);
        }

        public static void EcranFerme(UI2MenuBase ecran)
        {
            if (pilote != null) pilote.EcranFerme(ecran);
        }

        internal static void Grille(long id, UI2MenuBase ecran)
        {
            if (pilote != null) pilote.LierGrille(id, ecran);
        }

        // --- lecture par le banc de mesure ------------------------------------

        public static UI2TraceImage LireImage(long id, int index) =>
            pilote != null ? pilote.LireImage(id, index) : default;
        public static int NombreImages(long id) =>
            pilote != null ? pilote.NombreImages(id) : 0;

        public static long DernierScenario => pilote != null ? pilote.DernierScenario : 0;
    }
}
