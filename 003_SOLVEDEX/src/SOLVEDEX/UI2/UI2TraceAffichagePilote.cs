/*
 * Traces how long menu screens and creature views take to appear, and how smooth frames are during
 * a match, and writes the results as key=value log lines. A caller opens a window with Commencer
 * or EcranDemande and gets an id; later calls use that id to report phases, readiness and the end
 * of the window. Update calls Collecter once per rendered frame, which adds a per-frame record to
 * every open window, and the camera callback marks the first frame in which the subject is
 * visible. A window that is closed becomes pending, and Publier writes one line for each pending
 * window once no window is still active. Separately, ApresUneImage builds a histogram of frame
 * times for the whole match, and PublierPartie writes it as a single line.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// One record per frame. Collecter fills the frame, timing, counter and GC fields. The phase
    /// fields are read back from the window data when a line is published, and disponibles is a bit
    /// mask of the counters that returned a value.
    /// </summary>
    public struct UI2TraceImage
    {
        public int frame;
        public double ms;
        public int marqueur;
        public double marqueurMs;
        public double principalMs;
        public double chargementMs;
        public double gcMs;
        public long gcOctets;
        public int gcCollections;
        public uint disponibles;
        public int phase;
        public double phaseMs;
        public double cpuPhaseMs;
    }

    /// <summary>
    /// Unity runs scripts with a lower execution order first, so this Update reads the previous
    /// frame's counters before most other scripts run in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class UI2TraceAffichagePilote : MonoBehaviour
    {
        /// <summary>
        /// Phase names indexed by the integer phase: 8 is premiere_image, 9 is observation and 10
        /// is grille. Publier uses them to name the worst frame's phase and the per-phase mur_ and
        /// cpu_ fields.
        /// </summary>
        static readonly string[] Phases = { "demande", "identite", "chargement", "instanciation", "awake_onenable",
            "tenue_visage", "preparation_ui", "cadrage", "premiere_image", "observation", "grille" };
        /// <summary>
        /// Size of the ring that remembers the worst frame of recently published windows, so
        /// pire_partage can report matches across batches.
        /// </summary>
        const int PiresRecents = 16;
        /// <summary>
        /// State of one trace window. A slot can be reused only when it is neither active nor
        /// pending. Maxima start at -1, which means nothing was measured. renduFrame stays at -1
        /// until the subject has been seen by a game camera.
        /// </summary>
        sealed class Fenetre
        {
            public long id;
            public string scenario;
            public string identite;
            public string raison;
            public string cause;
            public string ecranNom;
            public UI2CreatureStage stage;
            public UI2MenuBase ecran;
            public Character corps;
            public bool active;
            public bool pending;
            public bool prete;
            public bool lieeEcran;
            public bool lieeSujet;
            public bool lieeCorps;
            public int debutFrame;
            public int renduFrame = -1;
            public int suite;
            public int coutN;
            public int frameCout;
            public int finFrame;
            public int pertes;
            public int cpuRetardeN;
            public double cpuRetardeMax;
            public double cpuRenduMax;
            public double gpuMax;
            public double maxImage;
            /// <summary>
            /// Nine-part frame-loop breakdown copied from the slowest frame of the window. It is
            /// valid only when boucleDuPireConnue is true.
            /// </summary>
            public readonly double[] boucleDuPire = new double[9];
            public double syncMsDuPire;
            public double syncMsTotal;
            public int syncNDuPire;
            public int finsAsyncDuPire;
            public int syncNTotal;
            public bool boucleDuPireConnue;
            public double debut;
            public double premiereMs;
            public double coutTotal;
            public double coutMax;
            public readonly UI2TraceAffichageFenetre donnees = new UI2TraceAffichageFenetre();
        }

        /// <summary>
        /// Fixed pool of eight windows. resumes and piresDuLot are indexed by the same slot, so the
        /// three arrays must stay the same length.
        /// </summary>
        readonly Fenetre[] fenetres = new Fenetre[8];
        UI2TraceCompteursProteges compteurs;
        IUI2TraceHorloge temps;
        Action<string> journal;
        /// <summary>
        /// Scratch buffer for the current frame's loop breakdown. decoupesLues starts at -1 and is
        /// handed by reference to UI2TraceBoucle.Lire, which updates it on each read.
        /// </summary>
        readonly double[] boucleImage = new double[9]; int decoupesLues = -1;
        /// <summary>
        /// tourne is true between Demarrer and Arreter. lie records whether the camera callback is
        /// subscribed, so Arreter removes it only once.
        /// </summary>
        long sequence; int prochain; bool tourne, lie; bool premierIntervalle; int framePrecedente; int gcAvant;
        int syncNAvant; int finsAsyncAvant; double syncMsAvant;
        double instantPrecedent; bool boucleAnnoncee;
        /// <summary>
        /// Ring buffer of window ids paired with their worst frame number. An id of 0 marks an
        /// empty slot, because window ids start at 1.
        /// </summary>
        readonly long[] idsDesPires = new long[PiresRecents];
        readonly int[] imagesDesPires = new int[PiresRecents]; int prochainPire;
        readonly UI2TraceStatistiques[] resumes = new UI2TraceStatistiques[8];
        readonly int[] piresDuLot = new int[8];

        public long RefusTotal { get; private set; }
        public bool EstUnBanc { get; private set; }
        /// <summary>
        /// Falls back to the Stopwatch when no clock is injected, converting ticks to milliseconds
        /// with ticks × 1000 / Frequency.
        /// </summary>
        internal double Maintenant => temps?.Maintenant
            ?? (double)Stopwatch.GetTimestamp() * (1000d / Stopwatch.Frequency);

        public long DernierScenario { get; private set; }
        static string[] Noms => UI2TraceCompteursProteges.Noms;
        /// <summary>
        /// Builds the clock and the counter backend. If the backend constructor throws, a warning
        /// is logged and null is passed on. It then lists each counter as present in release,
        /// present only in development, or absent, and hooks ApresUneImage into the frame loop.
        /// </summary>
        public void Initialiser()
        {
            IUI2TraceBackendCompteurs backend = null;
            try { backend = new UI2TraceBackendUnity(); }
            catch (Exception e) { Debug.LogWarning("UI2_TRACE_CAPACITES enumeration=indisponible cause=" + e.GetType().Name); }
            InitialiserSources(new UI2TraceHorlogeUnity(), backend, Debug.Log);
            var capacites = new StringBuilder("UI2_TRACE_CAPACITES version=2 backend=");
            capacites.Append("mono");
            capacites.Append(" editeur=").Append(Application.isEditor ? 1 : 0)
                .Append(" development=").Append(Debug.isDebugBuild ? 1 : 0);
            for (int i = 0; i < Noms.Length; i++)
                capacites.Append(' ').Append(Noms[i].Replace(' ', '_'))
                    .Append(UI2TraceCompteursProteges.EstRetarde(i) ? "_retarde4" : "")
                    .Append('=').Append(compteurs.Disponible(i)
                        ? (compteurs.Release[i] ? "present:release" : "present:dev-seulement") : "absent");
            UI2TraceBoucle.ApresUneImage = ApresUneImage;
            capacites.Append(" boucle=si-actif")
                .Append(" boucle_phases=").Append(string.Join("/", UI2TraceBoucle.Phases))
                .Append(" partie=mesuree");
            if (UI2TraceAffichage.Actif)
                Ecrire(capacites.ToString());
            // Writes to window 0's data, then starts and stops the collector. After Arreter the
            // callback is unsubscribed, tourne is false and the component is disabled until a
            // window opens.
            fenetres[0].donnees.Commencer(temps.Maintenant); fenetres[0].donnees.AjouterImageSimple(temps.Maintenant, 0); fenetres[0].donnees.Commencer(temps.Maintenant);
            Demarrer(); Arreter();
        }

        /// Permet aux tests d'injecter des compteurs et une horloge déterministes.
        void InitialiserSources(IUI2TraceHorloge horloge, IUI2TraceBackendCompteurs backend, Action<string> sortie)
        {
            temps = horloge;
            journal = sortie;
            for (int i = 0; i < fenetres.Length; i++) fenetres[i] = new Fenetre();
            // The component stays disabled, so Update does not run until Demarrer enables it.
            compteurs = new UI2TraceCompteursProteges(backend, Ecrire); enabled = false;
        }
        /// <summary>
        /// Logging must never throw back into the game, so any exception raised by the output
        /// delegate is swallowed.
        /// </summary>
        void Ecrire(string ligne) { try { journal?.Invoke(ligne); } catch (Exception) { } }
        /// <summary>
        /// Id 0 is the value Commencer returns when it refuses a window, so it never matches a
        /// slot.
        /// </summary>
        Fenetre Trouver(long id) { if (id == 0) return null; for (int i = 0; i < fenetres.Length; i++) if (fenetres[i].id == id) return fenetres[i]; return null; }

        /// <summary>
        /// Opens a window and returns its id, or 0 when all eight slots are active or still
        /// awaiting publication. In that case RefusTotal goes up.
        /// </summary>
        internal long Commencer(string scenario, UI2CreatureStage stage, string identite)
        {
            // When the collector is stopped, windows closed by an earlier Suspendre may still be
            // pending. Publishing them first frees their slots before the search starts.
            if (!tourne) Publier();
            for (int n = 0; n < fenetres.Length; n++)
            {
                // The search starts at prochain and wraps around. Starting from slot 6 with slots
                // 6 and 7 busy, it picks slot 0 and sets prochain to 1.
                int i = (prochain + n) % fenetres.Length; var f = fenetres[i];
                if (f.active || f.pending) continue; prochain = (i + 1) % fenetres.Length;
                f.id = ++sequence;
                f.scenario = scenario; f.stage = stage; f.identite = identite; f.ecran = null; f.ecranNom = null;
                f.raison = f.cause = null; f.corps = null; f.lieeEcran = f.lieeCorps = false;
                f.lieeSujet = stage != null;
                // finFrame is set to int.MaxValue so every frame counts until Finir or Interrompre
                // sets a real last frame.
                f.active = true; f.pending = false; f.prete = false; f.debutFrame = temps.Image; f.renduFrame = -1; f.suite = f.pertes = f.cpuRetardeN = 0; f.finFrame = int.MaxValue;
                f.cpuRetardeMax = -1; f.cpuRenduMax = f.gpuMax = f.maxImage = -1;
                f.boucleDuPireConnue = false; f.syncNDuPire = f.finsAsyncDuPire = f.syncNTotal = 0;
                f.syncMsDuPire = f.syncMsTotal = 0d;
                // premiereMs stays at -1 until EnregistrerRendu sees the subject, and that value
                // is what gets published when the subject never appears.
                f.debut = temps.Maintenant; f.premiereMs = -1; f.coutTotal = f.coutMax = 0; f.coutN = 0;
                f.frameCout = -1;
                f.donnees.Commencer(f.debut);
                Demarrer(); return f.id;
            }
            RefusTotal++; return 0;
        }

        /// <summary>
        /// Enabling the component is idempotent. A full start happens only when the collector is
        /// stopped.
        /// </summary>
        void Demarrer()
        {
            enabled = true;
            if (tourne) return;
            // Takes baselines for the time, frame, GC count and synchronous or asynchronous load
            // counters. Collecter measures each of these as a difference from the previous
            // reading, so the first interval starts here.
            instantPrecedent = temps.Maintenant;
            premierIntervalle = true; framePrecedente = temps.Image; gcAvant = temps.CollectionsGc;
            syncNAvant = SolvedexRegistreDeContenu.ChargementsSynchrones;
            syncMsAvant = SolvedexRegistreDeContenu.MsChargementsSynchrones;
            finsAsyncAvant = SolvedexRegistreDeContenu.FinsAsynchrones;
            if (!EstUnBanc)
                InstallerLaBoucle();
            decoupesLues = UI2TraceBoucle.ImagesDecoupees;
            compteurs?.Demarrer();
            if (!EstUnBanc)
            {
                // Only game cameras are handled in CameraRendue. The subscription is recorded in
                // lie so Arreter can undo it.
                RenderPipelineManager.endCameraRendering += CameraRendue;
                lie = true;
            }
            tourne = true;
        }

        void InstallerLaBoucle()
        {
            if (!UI2TraceAffichage.Actif) return;
            UI2TraceBoucle.Installer(); UI2TraceBoucle.Verifier();
            // The boucle capability line is written only the first time, but the loop is installed
            // and checked on every start.
            if (boucleAnnoncee) return;
            boucleAnnoncee = true;
            Ecrire("UI2_TRACE_CAPACITES boucle=" + (UI2TraceBoucle.Installee ? "installee" : "absente"));
        }

        /// <summary>
        /// Returns -1 when the window is unknown, closed, or already finishing, so a caller never
        /// resumes a phase on a window that is ending.
        /// </summary>
        internal int PhaseCourante(long id) { var f = Trouver(id); return f == null || !f.active || f.raison != null ? -1 : f.donnees.Phase; }
        // Une observation peut achever une frontière avant que le site de tranche ne lise sa phase.
        internal void Phase(long id, UI2TracePhase phase) { var f = Trouver(id); if (f != null && f.active && f.raison == null) f.donnees.ChangerPhase((int)phase, temps.Maintenant); }
        /// <summary>
        /// Adds a CPU slice to the given phase, then restores the phase that was current before the
        /// slice. Nothing is recorded once the window is finishing.
        /// </summary>
        internal void TerminerTranche(long id, UI2TracePhase phase, int avant, double ms)
        {
            var f = Trouver(id); if (f == null || !f.active || f.raison != null) return;
            f.donnees.AjouterCpu((int)phase, ms); f.donnees.ChangerPhase(avant, temps.Maintenant);
        }
        /// <summary>
        /// Readiness counts only once and only before the first visible render. Marking it puts the
        /// window in the premiere_image phase and makes it eligible in EnregistrerRendu.
        /// </summary>
        internal void Prete(long id)
        {
            var f = Trouver(id);
            if (f != null && f.active && f.renduFrame < 0 && !f.prete)
            {
                f.prete = true;
                Phase(id, UI2TracePhase.PremiereImage);
            }
        }
        /// <summary>
        /// Moves the window to the observation phase and records the reason and the current frame
        /// as the last frame. Collecter keeps adding frames up to finFrame and closes the window on
        /// the pass where framePrecedente reaches it.
        /// </summary>
        internal void Finir(long id, string raison)
        {
            if (Trouver(id) is Fenetre f && f.active && f.raison == null)
            {
                f.donnees.ChangerPhase(9, temps.Maintenant);
                // The component is re-enabled so that Update runs and can close the window even if
                // nothing else would wake it.
                f.raison = raison; f.finFrame = temps.Image; enabled = true;
            }
        }
        /// <summary>
        /// Closing makes a window pending, not free. Publier writes its line and only then clears
        /// pending, which lets the slot be reused.
        /// </summary>
        static void Clore(Fenetre f, string raison) { f.raison = raison; f.active = false; f.pending = true; }
        internal void QualifierChaud(long id, bool chaud)
        {
            var f = Trouver(id);
            if (f == null || !f.active) return;
            // Changes the scenario only between the cold and warm cast-selection names. Any other
            // scenario is left as it is.
            if (f.scenario == "cast_selection_froide" || f.scenario == "cast_selection_chaude")
                f.scenario = chaud ? "cast_selection_chaude" : "cast_selection_froide";
        }

        void CameraRendue(ScriptableRenderContext contexte, Camera camera)
        {
            // Scene-view and preview cameras are ignored, so only cameras of type Game can mark a
            // first render.
            if (camera == null || camera.cameraType != CameraType.Game) return;
            EnregistrerRendu(camera);
        }

        /// <summary>
        /// Each binding flag turns on its own check. A window with no bindings always counts as
        /// present.
        /// </summary>
        bool SujetPresent(Fenetre f)
        {
            if (f.lieeEcran && (f.ecran == null || !f.ecran.isActiveAndEnabled || !f.ecran.IsOpen))
                return false;
            if (f.lieeSujet && (f.stage == null || !f.stage.isActiveAndEnabled))
                return false;
            // Once a body is bound, the subject counts as gone when that body is deactivated or
            // when the stage now poses a different model.
            if (f.lieeCorps && (f.corps == null || !f.corps.gameObject.activeInHierarchy
                || f.stage == null || f.stage.ModelePose != f.corps))
                return false;
            return true;
        }

        void EnregistrerRendu(Camera camera)
        {
            for (int n = 0; n < fenetres.Length; n++)
            {
                var f = fenetres[n];
                // Only windows that are still waiting for their first render are checked. A window
                // with a screen name is eligible before Prete is called.
                if (f.active && f.renduFrame < 0 && f.raison == null && (f.prete || f.ecranNom != null))
                {
                    // certifieCamera is true for the scrolling scenario and for windows bound to a
                    // screen but not to a stage. It is passed to the clock's visibility test.
                    var certifieCamera = f.scenario == "creatures_defilement" ||
                        (f.stage == null && f.ecran != null);
                    if (SujetPresent(f) && temps.Visible(f.stage, f.ecran, camera, f.identite, certifieCamera))
                    {
                        // Records the frame, captures the posed body and measures premiereMs from
                        // the start of the window. From here on, Collecter counts later frames in
                        // suite.
                        f.renduFrame = temps.Image;
                        f.corps = f.stage != null ? f.stage.ModelePose : null;
                        // The scrolling scenario changes models on purpose, so it does not bind
                        // the body; every other scenario treats a model swap as the subject
                        // disappearing.
                        f.lieeCorps = f.corps != null && f.scenario != "creatures_defilement";
                        f.premiereMs = temps.Maintenant - f.debut;
                        f.donnees.ChangerPhase(9, temps.Maintenant);
                    }
                }
            }
        }

        /// <summary>
        /// A negative reading means the counter is unavailable, and it is returned as -1 with no
        /// mask bit set. For example, a reading of 2.5 from counter 3 returns 2.5 and sets bit 3
        /// (value 8) in the mask.
        /// </summary>
        double Valeur(int i, ref uint masque)
        {
            double v = compteurs == null ? -1d : compteurs.Lire(i);
            if (v < 0) return -1d;
            masque |= 1u << i;
            return v;
        }

        /// <summary>
        /// Stops and closes every window when the setting is turned off or play leaves the menus.
        /// Otherwise it collects, and it publishes as soon as no window remains active.
        /// </summary>
        void Update()
        {
            if (!UI2TraceAffichage.Actif)
            {
                Suspendre("reglage-off");
                return;
            }
            if (!UI2TraceAffichage.EnMenu) { Suspendre("entree-match"); return; }
            if (!Collecter()) Publier();
        }

        /// <summary>
        /// Runs at most once per new frame number. It returns true when the frame has not advanced,
        /// and otherwise returns whether any window is still active after the update.
        /// </summary>
        internal bool Collecter()
        {
            int intervalle = temps.Image;
            // A repeated call in the same frame returns true, so Update does not publish on it.
            if (intervalle <= framePrecedente) return true;
            double instant = temps.Maintenant;
            double debut = instant;
            uint disponibles = 0;
            double principal = Valeur(0, ref disponibles);
            double update = Valeur(1, ref disponibles);
            double chargement = Valeur(2, ref disponibles);
            double instances = Valeur(3, ref disponibles);
            double profiler = Valeur(4, ref disponibles);
            double gc = Valeur(5, ref disponibles);
            double gcOctets = Valeur(6, ref disponibles);
            double gcN = Valeur(7, ref disponibles);
            // Counters 8, 10 and 11 set their bits in a separate mask, so they never appear in the
            // published disponibles value.
            uint retardes = 0;
            double renduN = Valeur(8, ref retardes);
            double cpuRendu = Valeur(9, ref disponibles);
            double retardeN = Valeur(10, ref retardes);
            double gpu = Valeur(11, ref retardes);
            // When the loop breakdown for the last frame is available, it is copied into
            // boucleImage. The result decides whether the worst frame's breakdown is kept.
            bool decoupeCourante = !EstUnBanc && UI2TraceBoucle.Lire(boucleImage, ref decoupesLues);
            int syncN = SolvedexRegistreDeContenu.ChargementsSynchrones;
            int finsAsync = SolvedexRegistreDeContenu.FinsAsynchrones;
            double syncMs = SolvedexRegistreDeContenu.MsChargementsSynchrones;
            // Differences since the previous pass. Counters that only increase produce
            // non-negative values here.
            int syncDelta = syncN - syncNAvant;
            int finsAsyncDelta = finsAsync - finsAsyncAvant;
            double syncMsDelta = syncMs - syncMsAvant;
            syncNAvant = syncN; finsAsyncAvant = finsAsync; syncMsAvant = syncMs;
            int collections = temps.CollectionsGc;
            // Un registre absent ne remplace pas un vrai zéro mesuré.
            int marqueur = -1; double marqueurMs = 0;
            // Picks the largest specific cost. Main thread or update time wins only when the best
            // specific cost is below half of the larger of the two. For example, with load 3, GC
            // 1, main 16 and update 12: 3 < 8, so the marker becomes update (12) and then main
            // (16).
            if (chargement > marqueurMs) { marqueur = 2; marqueurMs = chargement; }
            if (instances > marqueurMs) { marqueur = 3; marqueurMs = instances; }
            if (profiler > marqueurMs) { marqueur = 4; marqueurMs = profiler; }
            if (gc > marqueurMs) { marqueur = 5; marqueurMs = gc; }
            if (cpuRendu > marqueurMs) { marqueur = 9; marqueurMs = cpuRendu; }
            // If every counter is absent or zero, the marker stays at -1 and is published as
            // indisponible.
            if (marqueurMs < Math.Max(update, principal) * 0.5)
            {
                if (update > marqueurMs) { marqueur = 1; marqueurMs = update; }
                if (principal > marqueurMs) { marqueur = 0; marqueurMs = principal; }
            }
            // The first interval uses the clock's initial delta because there is no earlier
            // timestamp yet. The record is tagged with the previous frame, the frame that the
            // counters measure.
            var image = new UI2TraceImage { frame = framePrecedente, ms = premierIntervalle
                ? temps.DeltaInitial : debut - instantPrecedent,
                marqueur = marqueur, marqueurMs = marqueurMs,
                principalMs = principal > 0 ? principal : update,
                chargementMs = chargement,
                gcMs = profiler >= 0 ? profiler : gc,
                gcOctets = (long)gcOctets, gcCollections = collections - gcAvant,
                disponibles = disponibles};
            bool actif = false;
            for (int n = 0; n < fenetres.Length; n++)
            {
                var f = fenetres[n];
                if (f.active)
                {
                    // Marks the window as part of this pass, so it is charged for the time this
                    // collection takes.
                    f.frameCout = intervalle;
                    // The last frame kept is the one already measured, so the window closes on
                    // this pass.
                    if (f.raison == null && !SujetPresent(f))
                        Interrompre(f, "ecran-ou-sujet-absent", framePrecedente);
                    // Chaque compteur est assigné à la frame précédente.
                    if (framePrecedente >= f.debutFrame && framePrecedente <= f.finFrame)
                    {
                        // A window ended by Finir keeps recording through the frame given by
                        // finFrame, so the frame that shows the result is still counted.
                        f.donnees.AjouterImage(debut, image);
                        // Counts frame numbers that were skipped between passes. From
                        // framePrecedente 100 to intervalle 103, frames 101 and 102 are lost, so
                        // the count goes up by 2.
                        f.pertes += Math.Max(0, intervalle - framePrecedente - 1);
                        // A negative reading means the counter is absent and is ignored, so the -1
                        // starting values remain when nothing was measured.
                        if (renduN >= 0) { f.cpuRetardeN++; f.cpuRetardeMax = Math.Max(f.cpuRetardeMax, renduN); }
                        if (retardeN >= 0) f.cpuRenduMax = Math.Max(f.cpuRenduMax, retardeN);
                        if (gpu >= 0) f.gpuMax = Math.Max(f.gpuMax, gpu);
                        f.syncNTotal += syncDelta; f.syncMsTotal += syncMsDelta;
                        // A new slowest frame replaces the saved loop breakdown and the load
                        // differences. The breakdown is marked unknown when this frame has none.
                        if (image.ms > f.maxImage)
                        {
                            f.maxImage = image.ms; f.boucleDuPireConnue = decoupeCourante;
                            if (decoupeCourante) Array.Copy(boucleImage, f.boucleDuPire, 9);
                            f.syncNDuPire = syncDelta; f.syncMsDuPire = syncMsDelta;
                            f.finsAsyncDuPire = finsAsyncDelta;
                        }
                        // suite counts only frames after the first visible render, and only while
                        // the window is not finishing.
                        if (f.raison == null && f.renduFrame >= 0 && framePrecedente > f.renduFrame) f.suite++;
                    }
                    // Closing rules in order of priority: reached last frame, 500 frames after
                    // render, a buffer holding 4096 frames, or more than 60 seconds since the
                    // window opened.
                    if (f.raison != null && f.finFrame <= framePrecedente) Clore(f, f.raison);
                    else if (f.raison == null && f.suite >= CasesPartie)
                        Clore(f, "complet");
                    else if (f.raison == null && f.donnees.N == 4096)
                        Clore(f, "tampon-plein");
                    else if (f.raison == null && debut - f.debut > 60000)
                        Clore(f, "delai");
                    // A window closed on this pass does not keep the collector running.
                    if (f.active) actif = true;
                }
            }
            // These become the baselines for the next pass. After the first pass, frame time is
            // the wall time between passes.
            premierIntervalle = false;
            instantPrecedent = debut;
            framePrecedente = intervalle;
            gcAvant = collections;
            // Measures how long this pass took and charges it to each window marked in this pass,
            // including windows closed just above.
            double cout = temps.Maintenant - instant;
            for (int n = 0; n < fenetres.Length; n++)
                if (fenetres[n].frameCout == intervalle)
                {
                    fenetres[n].coutN++; fenetres[n].coutTotal += cout;
                    fenetres[n].coutMax = Math.Max(fenetres[n].coutMax, cout);
                }
            return actif;
        }

        /// Demande encore ouverte : l'écran existe déjà, mais l'ancien menu peut rester visible.
        internal void EcranDemande(string nom)
        {
            // Does nothing when an open window already waits for this screen name, so a repeated
            // request does not start a second window.
            for (int i = 0; i < fenetres.Length; i++)
                if (fenetres[i].active && fenetres[i].raison == null && fenetres[i].ecranNom == nom)
                    return;
            // Each screen name maps to a scenario name. If Commencer refuses the window,
            // Trouver(0) returns null and no screen name is set.
            long id = Commencer(nom == "UI2PageDesCreatures" ? "creatures_ouverture"
                : nom == "UI2EcrinScreen" ? "menu_creature_portee" : "ecran_ouverture", null, null);
            var f = Trouver(id); if (f != null) f.ecranNom = nom;
        }

        internal void LierEcran(string nom, UI2CreatureStage stage, UI2MenuBase ecran, bool reprise)
        {
            // Makes sure a window exists for this name, then binds every open window that has it.
            EcranDemande(nom);
            for (int i = 0; i < fenetres.Length; i++)
            {
                var f = fenetres[i];
                if (!f.active || f.raison != null || f.ecranNom != nom) continue;
                f.stage = stage; f.ecran = ecran; f.lieeEcran = ecran != null;
                f.lieeSujet = stage != null;
                // Only the Ecrin screen gets an identity. A resumed screen that already has a
                // creature uses the posed creature's id; otherwise it uses the player's creature.
                f.identite = nom == "UI2EcrinScreen"
                    ? (reprise && stage != null && stage.AUneCreature ? stage.IdentifiantPose : UI2Cosmetiques.CreatureDuJoueur)
                    : null;
                // Screens bound before their first render go into the grille phase.
                if (f.renduFrame < 0) f.donnees.ChangerPhase(10, temps.Maintenant);
            }
        }

        internal void EcranFerme(UI2MenuBase ecran) => EcranInterrompu(ecran, "ecran-ferme");

        /// <summary>
        /// Ends the window through Finir and then moves finFrame back to the given frame, so frames
        /// after the interruption are not recorded.
        /// </summary>
        void Interrompre(Fenetre f, string cause, int derniereImage)
        { if (!f.active || f.raison != null) return; Finir(f.id, "interrompue"); f.cause = cause; f.finFrame = derniereImage; }
        internal void EcranInterrompu(UI2MenuBase ecran, string cause)
        {
            // Casting to object compares references and bypasses Unity's overloaded ==, so a
            // screen that was already destroyed still matches the stored reference.
            if ((object)ecran == null) return;
            for (int i = 0; i < fenetres.Length; i++)
                if ((object)fenetres[i].ecran == ecran) Interrompre(fenetres[i], cause, temps.Image);
        }
        /// <summary>
        /// Same reference match as for screens, applied to the stage bound to each window.
        /// </summary>
        internal void SujetInterrompu(UI2CreatureStage sujet, string cause)
        {
            if ((object)sujet == null) return;
            for (int i = 0; i < fenetres.Length; i++)
                if ((object)fenetres[i].stage == sujet) Interrompre(fenetres[i], cause, temps.Image);
        }

        internal void LierGrille(long id, UI2MenuBase ecran)
        {
            var f = Trouver(id);
            // Binding a grid marks the window ready and drops the stage binding. From then on,
            // only the screen must stay open.
            if (f == null || !f.active) return; f.ecran = ecran; f.lieeEcran = ecran != null;
            // Aucun écran peinteur : la grille est déjà finale.
            f.prete = true; f.stage = null; f.lieeSujet = false;
        }

        /// <summary>
        /// Closes every active window with the given reason as pending and stops collection. The
        /// lines are written at the next Publier.
        /// </summary>
        public void Suspendre(string raison)
        {
            for (int i = 0; i < fenetres.Length; i++) if (fenetres[i].active) Clore(fenetres[i], raison);
            Arreter(); enabled = false;
            // The frame-loop hook is removed only when the setting is turned off, not when a match
            // starts or the app pauses.
            if (raison == "reglage-off" && !EstUnBanc) UI2TraceBoucle.Desinstaller();
        }
        /// <summary>
        /// Unsubscribes only if subscribed, stops the counters and disables the component, so the
        /// object does nothing until Demarrer.
        /// </summary>
        void Arreter() { if (lie) RenderPipelineManager.endCameraRendering -= CameraRendue; lie = false; tourne = false; compteurs?.Arreter(); enabled = false; }
        /// <summary>
        /// Formats with three decimals in invariant culture, so 16.6667 becomes "16.667" whatever
        /// the system locale.
        /// </summary>
        static string F(double n) => n.ToString("F3", CultureInfo.InvariantCulture);

        void Publier()
        {
            // Arrêt d'abord : aucune frame ne doit vieillir sous le profileur.
            Arreter();
            // First pass: summarise every pending window and note its worst frame number, so the
            // second pass can compare worst frames within the whole batch.
            for (int n = 0; n < fenetres.Length; n++)
            {
                piresDuLot[n] = -1;
                if (fenetres[n].pending)
                {
                    var s = resumes[n] = fenetres[n].donnees.Resumer();
                    // A summary with no worst frame keeps -1, which leaves that window out of
                    // pire_partage matching.
                    piresDuLot[n] = s.pire < 0 ? -1 : fenetres[n].donnees.images[s.pire].frame;
                }
            }
            for (int n = 0; n < fenetres.Length; n++)
            {
                // Clearing pending frees the slot for Commencer.
                var f = fenetres[n]; if (!f.pending) continue; f.pending = false;
                var s = resumes[n];
                // With no worst frame, the default record is published: frame 0, phase 0 and
                // marker 0.
                var pire = s.pire >= 0 ? f.donnees.images[s.pire] : default;
                var b = new StringBuilder(1024);
                b.Append("UI2_TRACE_AFFICHAGE").Append(" v=2")
                    .Append(" scenario=").Append(f.scenario).Append(" client=").Append(Application.version)
                    .Append(" plateforme=").Append(Application.platform)
                    .Append(" editeur=").Append(Application.isEditor ? 1 : 0)
                    .Append(" qualite=").Append(QualitySettings.GetQualityLevel())
                    .Append(" id=").Append(f.id).Append(" n=").Append(s.n)
                    .Append(" p50=").Append(F(s.p50)).Append(" p95=").Append(F(s.p95)).Append(" p99=").Append(F(s.p99))
                    .Append(" max=").Append(F(s.max)).Append(" sup50=").Append(s.sup50)
                    .Append(" pire=").Append(pire.frame).Append(" phase=").Append(Phases[pire.phase])
                    .Append(" phase_ms=").Append(F(pire.phaseMs))
                    .Append(" cpu_phase_ms=").Append(F(pire.cpuPhaseMs))
                    .Append(" marqueur=").Append(pire.marqueur < 0 ? "indisponible" : Noms[pire.marqueur].Replace(' ', '_'))
                    .Append(" marqueur_ms=").Append(F(pire.marqueurMs))
                    .Append(" principal_ms=").Append(F(pire.principalMs))
                    .Append(" chargement_ms=").Append(F(pire.chargementMs))
                    .Append(" gc_ms=").Append(F(pire.gcMs))
                    .Append(" gc_octets=").Append(pire.gcOctets)
                    .Append(" gc_collections=").Append(pire.gcCollections)
                    .Append(" disponibles=").Append(pire.disponibles)
                    .Append(" premiere_ms=").Append(F(f.premiereMs))
                    .Append(" post=").Append(f.suite).Append(" fin=").Append(f.raison)
                    .Append(" cause=").Append(f.cause ?? "aucune")
                    .Append(" cpu_retarde4_n=").Append(f.cpuRetardeN)
                    .Append(" cpu_retarde4_max_ms=").Append(F(f.cpuRetardeMax))
                    .Append(" cout_moy_ms=").Append(F(f.coutN == 0 ? 0 : f.coutTotal / f.coutN))
                    .Append(" cout_max_ms=").Append(F(f.coutMax)).Append(" perdus=").Append(f.pertes)
                    .Append(" refus_total=").Append(RefusTotal);
                b.Append(" porte=");
                // A window passes only if it ended as complete with at least 500 frames after
                // render and no lost frames. Then sous50 means no frame was over 50 ms, and
                // depassee means at least one was.
                b.Append(f.raison != "complet" || f.suite < CasesPartie
                    || f.pertes > 0 ? "incomplete" : s.sup50 == 0 ? "sous50" : "depassee");
                for (int i = 0; i < Phases.Length; i++)
                    b.Append(" mur_").Append(Phases[i]).Append('=').Append(F(f.donnees.phases[i]))
                        .Append(" cpu_").Append(Phases[i]).Append('=').Append(F(f.donnees.cpu[i]));
                // Loop timings of the worst frame, nine values joined with slashes, or
                // indisponible when that frame had no breakdown.
                b.Append(" pire_boucle=");
                if (f.boucleDuPireConnue)
                    for (int i = 0; i < 9; i++) b.Append(i == 0 ? "" : "/").Append(F(f.boucleDuPire[i]));
                else b.Append("indisponible");
                b.Append(" pire_sync_n=").Append(f.syncNDuPire).Append(" pire_sync_ms=").Append(F(f.syncMsDuPire))
                    .Append(" pire_fins_async=").Append(f.finsAsyncDuPire)
                    .Append(" sync_n=").Append(f.syncNTotal).Append(" sync_ms=").Append(F(f.syncMsTotal))
                    .Append(" rendu_retarde4_max_ms=").Append(F(f.cpuRenduMax))
                    .Append(" gpu_retarde4_max_ms=").Append(F(f.gpuMax));
                b.Append(" pire_partage=");
                int apparies = 0;
                // Lists other windows whose worst frame is the same frame number, first from this
                // batch and then from the ring of recent windows.
                if (piresDuLot[n] >= 0)
                {
                    for (int i = 0; i < fenetres.Length; i++)
                        if (i != n && piresDuLot[i] == piresDuLot[n])
                            b.Append(apparies++ == 0 ? "" : ",").Append(fenetres[i].id);
                    for (int i = 0; i < PiresRecents; i++)
                        if (idsDesPires[i] != 0 && imagesDesPires[i] == piresDuLot[n])
                            b.Append(apparies++ == 0 ? "" : ",").Append(idsDesPires[i]);
                }
                // aucune is written when no other window shares the worst frame.
                if (apparies == 0) b.Append("aucune");
                b.Append(" ecran=").Append(string.IsNullOrEmpty(f.ecranNom) ? "-" : f.ecranNom)
                    .Append(" pire_rang=").Append(s.pire < 0 ? -1 : pire.frame - f.debutFrame);
                // DernierScenario holds the id of the last window written.
                Ecrire(b.ToString()); DernierScenario = f.id;
            }
            // Adds this batch's worst frames to the ring after all lines are written, so a window
            // never matches itself. The oldest entries are overwritten after 16.
            for (int n = 0; n < fenetres.Length; n++) if (piresDuLot[n] >= 0)
            {
                idsDesPires[prochainPire] = fenetres[n].id; imagesDesPires[prochainPire] = piresDuLot[n];
                prochainPire = (prochainPire + 1) % PiresRecents;
            }
            enabled = false;
        }

        // ------------------------------------------------------------------
        // Accumulateur du jeu entier : une seule trace par partie vécue.

        /// Pas de l'histogramme, en ms. Il sert au centile ; le maximum, seule grandeur déclarée
        /// comparable, reste exact.
        const double PasPartie = 0.5;
        /// <summary>
        /// The histogram has 501 bins: bins 0 to 499 each cover 0.5 ms, and bin 500 collects every
        /// frame of 250 ms or more.
        /// </summary>
        const int CasesPartie = 500;   // au-delà de 250 ms, la case déborde et le maximum l'emporte

        /// <summary>
        /// partieEnCours becomes true on the first frame seen outside the menus and false when
        /// PublierPartie runs.
        /// </summary>
        bool partieEnCours;
        readonly int[] histoPartie = new int[CasesPartie + 1];
        int nPartie, sup50Partie, nChargementPartie, imageDuPirePartie;
        double maxPartie, maxChargementPartie;
        readonly double[] boucleDuPirePartie = new double[9];
        public long PartiesPubliees { get; private set; }

        /// Appelé par la boucle, une fois par frame rendue, AVANT l'aiguillage : la frame qui
        /// bascule d'écran porte souvent la courbe la plus mauvaise ; ne la pas compter
        /// falsifierait la statistique.
        internal void ApresUneImage(double[] boucle, double totalMs)
        {
            // Does nothing while the setting is off, so neither the histogram nor publication
            // moves.
            if (!UI2TraceAffichage.Actif) return;                 // b : le réglage est la porte
            if (UI2TraceAffichage.EnMenu)                         // a : on sort du match
            {
                if (partieEnCours) PublierPartie("retour-menu");
                return;
            }
            // The first frame in a match only resets the accumulators and is not counted.
            if (!partieEnCours)
            {                                                     // premier indice en jeu : la partie commence
                partieEnCours = true;
                Array.Clear(histoPartie, 0, histoPartie.Length);
                nPartie = sup50Partie = nChargementPartie = 0;
                imageDuPirePartie = -1;
                maxPartie = maxChargementPartie = 0;
                return;
            }
            // Frames outside the Playing state are counted separately as loading and kept out of
            // the histogram and centiles.
            if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing)
            {                                                     // d : pause / combat — pas du jeu libre
                nChargementPartie++;
                if (totalMs > maxChargementPartie) maxChargementPartie = totalMs;
                return;
            }
            nPartie++;
            // For example, 16.7 ms falls in bin 33, and 300 ms gives 600, which is clamped into
            // overflow bin 500.
            int c = (int)(totalMs / PasPartie);
            histoPartie[c < 0 ? 0 : (c > CasesPartie ? CasesPartie : c)]++;
            if (totalMs > 50) sup50Partie++;
            if (totalMs > maxPartie)
            {
                maxPartie = totalMs;
                // Records the frame number minus one, the frame this timing belongs to.
                imageDuPirePartie = Time.frameCount - 1;
                Array.Copy(boucle, boucleDuPirePartie, 9);
            }
        }

        /// Centile en ms par parcours d'histogramme ; on ne le trie pas.
        double CentilePartie(double q)
        {
            // With no counted frames, every centile is 0.
            if (nPartie <= 0) return 0;
            // For example, with 1000 frames and q = 0.95 the rank is 950. If the running count
            // reaches 950 at bin 33, the result is 17.0 ms, or maxPartie if that is lower.
            int rang = (int)Math.Ceiling(nPartie * q), cumul = 0;
            for (int i = 0; i <= CasesPartie; i++)
            {
                cumul += histoPartie[i];
                // The result is the upper edge of the bin, capped at the true maximum. The
                // overflow bin returns the maximum itself.
                if (cumul >= rang)
                    return i == CasesPartie ? maxPartie : Math.Min(maxPartie, (i + 1) * PasPartie);
            }
            return maxPartie;
        }

        /// <summary>
        /// Writes at most one line per match, because the first call clears partieEnCours.
        /// </summary>
        internal void PublierPartie(string fin)
        {
            if (!partieEnCours) return;
            partieEnCours = false;
            var b = new StringBuilder(512);
            b.Append("UI2_TRACE_AFFICHAGE").Append(" v=2 scenario=partie client=").Append(Application.version)
             .Append(" plateforme=").Append(Application.platform).Append(" editeur=").Append(Application.isEditor ? 1 : 0)
             .Append(" qualite=").Append(QualitySettings.GetQualityLevel()).Append(" n=").Append(nPartie)
             .Append(" p50=").Append(F(CentilePartie(0.50))).Append(" p95=").Append(F(CentilePartie(0.95)))
             .Append(" p99=").Append(F(CentilePartie(0.99))).Append(" max=").Append(F(maxPartie))
             .Append(" sup50=").Append(sup50Partie)
             .Append(" pire=").Append(imageDuPirePartie).Append(" pire_boucle=");
            // The breakdown is printed only when a worst frame was recorded, meaning at least one
            // Playing frame was counted.
            if (imageDuPirePartie >= 0)
                for (int i = 0; i < 9; i++) b.Append(i == 0 ? "" : "/").Append(F(boucleDuPirePartie[i]));
            else b.Append("indisponible");
            b.Append(" chargement_n=").Append(nChargementPartie)    // images hors Playing, exclues du trajet
             .Append(" chargement_max=").Append(F(maxChargementPartie))
             .Append(" resolution_ms=").Append(F(PasPartie))
             .Append(" fin=").Append(fin)
             .Append(" porte=");
            // A match with fewer than 500 counted frames is reported as incomplete.
            b.Append(nPartie < CasesPartie ? "incomplete" : sup50Partie == 0 ? "sous50" : "depassee");
            Ecrire(b.ToString());
            PartiesPubliees++;
        }

        internal UI2TraceImage LireImage(long id, int index)
        {
            var f = Trouver(id);
            // An unknown id or an index outside the recorded frames returns a default record.
            return f != null && index >= 0 && index < f.donnees.N
                ? f.donnees.images[index] : default;
        }
        /// <summary>
        /// Returns 0 for an unknown id, including id 0.
        /// </summary>
        internal int NombreImages(long id) => Trouver(id)?.donnees.N ?? 0;
        public void Liberer()
        {
            // Désinstaller un délégué autre que le nôtre libérerait l'injection d'un pair.
            if (UI2TraceBoucle.ApresUneImage == (Action<double[], double>)ApresUneImage)
                UI2TraceBoucle.ApresUneImage = null;
            // Stops collection and releases the counters. Later calls find compteurs null and skip
            // counter work.
            Arreter(); compteurs?.Liberer(); compteurs = null;
        }

        /// <summary>
        /// Destroying the component releases the hook and the counters.
        /// </summary>
        void OnDestroy() => Liberer();
        /// <summary>
        /// On pause the windows are closed as pending; they are published at the next Publier.
        /// </summary>
        void OnApplicationPause(bool pause) { if (pause) Suspendre("application-pause"); }
        void OnApplicationQuit()
        {
            PublierPartie("application-fermee");
            // During a match only the match line is written. In the menus, open windows are also
            // closed and published right away.
            if (!UI2TraceAffichage.EnMenu) return;
            Suspendre("application-fermee"); Publier();
        }
    }
}
