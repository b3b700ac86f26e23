using System;
using System.Diagnostics;
using UnityEngine.LowLevel;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Mesure de diagnostic de la boucle Unity : un marqueur est inséré en tête de chaque phase de la PlayerLoop,
    /// et le temps passé dans chaque phase est cumulé puis découpé à chaque image.
    /// </summary>
    public static class UI2TraceBoucle
    {
        /// <summary>
        /// Slot order must match the Phases array; Marquer cuts the frame on the literal 5 rather
        /// than IndexUpdate.
        /// </summary>
        public const int Nombre = 9;
        private const int IndexUpdate = 5;
        private const int IndexPostLateUpdate = 7;
        private const int IndexEntre = 8;
        public static readonly string[] Phases = { "TimeUpdate", "Initialization", "EarlyUpdate", "FixedUpdate",
            "PreUpdate", "Update", "PreLateUpdate", "PostLateUpdate", "Entre" };
        /// <summary>
        /// Milliseconds per Stopwatch tick. With a Frequency of 10 000 000 this is 0.0001 ms, so 2
        /// 500 ticks give 0.25 ms.
        /// </summary>
        private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;
        private static readonly double[] cumul = new double[Nombre];
        private static readonly double[] image = new double[Nombre];
        /// <summary>
        /// -1 means no phase is open yet, so the first marker after a reset charges nothing.
        /// </summary>
        private static int courante = -1;
        private static int decoupes;
        private static long debut;
        private static int imageMarquee = -1;
        private static bool installee;
        internal static Action<double[], double> ApresUneImage;
        public static bool Installee { get { return installee; } }
        public static int ImagesDecoupees { get { return decoupes; } }

        // Lecture : copie sans allocation des temps de la dernière image découpée.
        internal static bool Lire(double[] destination, ref int lues)
        {
            if (!installee || decoupes == lues) return false;
            lues = decoupes;
            Array.Copy(image, destination, Nombre);
            return true;
        }

        // Le marqueur de rang i est le premier élément du corps de sa phase : tout ce qui se passe dans la
        // phase est compté à celle-ci. Le rang 8 clôt PostLateUpdate et compte le temps passé hors des phases.
        private static void Marquer(int phase)
        {
            long maintenant = Stopwatch.GetTimestamp();
            // Charges the time since the previous marker to the phase that marker opened. Time
            // spent between two loop phases also lands in the earlier phase.
            if (courante >= 0) cumul[courante] += (maintenant - debut) * TickMs;
            courante = phase;
            debut = maintenant;
            // The Update marker closes the frame: cumulated times move to `image` and the
            // accumulator restarts at zero.
            if (phase != 5) return;
            double emploi = 0;
            for (int i = 0; i < Nombre; i++)
            {
                image[i] = cumul[i];
                emploi += cumul[i];
                cumul[i] = 0;
            }
            decoupes++;
            // Used by Verifier to detect that markers stopped running.
            imageMarquee = UnityEngine.Time.frameCount;
            var demandePareuve = ApresUneImage;
            // The first cut covers only the part of a frame after installation, so it is not
            // reported. Exceptions from the listener are swallowed so they cannot break the
            // PlayerLoop.
            if (demandePareuve != null && decoupes > 1) try { demandePareuve(image, emploi); }
            catch (Exception) { }
        }
        internal static void Verifier()
        {
            // Aucun marqueur depuis plus de 3 images : la PlayerLoop a été remplacée, les marqueurs sont réinstallés.
            if (!installee || UnityEngine.Time.frameCount - imageMarquee <= 3) return;
            // Cleared first, because Installer returns at once while the flag is set.
            installee = false;
            Installer();
        }

        internal static void Installer()
        {
            if (installee) return;
            try
            {
                var racine = PlayerLoop.GetCurrentPlayerLoop();
                var niveau = racine.subSystemList;
                if (niveau == null) return;
                bool touche = false;
                for (int p = 0; p < niveau.Length; p++)
                {
                    // Phases are matched by type name; unknown or unnamed subsystems keep their
                    // bodies untouched.
                    int rang = niveau[p].type == null ? -1 : Array.IndexOf(Phases, niveau[p].type.Name);
                    // "Entre" has no PlayerLoop phase of its own; its marker is appended inside
                    // PostLateUpdate below.
                    if (rang < 0 || rang == 8) continue;
                    // Stripping earlier markers first keeps reinstallation idempotent; without it
                    // each Verifier pass would stack another marker.
                    var corps = SansMarqueurs(niveau[p].subSystemList);
                    // PostLateUpdate gets one extra slot for the closing marker at its end.
                    var plus = rang == 7 ? 2 : 1;
                    var neuf = new PlayerLoopSystem[corps.Length + plus];
                    neuf[0] = Marqueur(rang);
                    Array.Copy(corps, 0, neuf, 1, corps.Length);
                    // Après tout ce que PostLateUpdate exécute côté Unity : sortie de présentation et coût de la boucle hors joueur.
                    if (rang == 7) neuf[neuf.Length - 1] = Marqueur(8);
                    niveau[p].subSystemList = neuf;
                    touche = true;
                }
                // Nothing recognised: the loop is left as it was and `installee` stays false.
                if (!touche) return;
                racine.subSystemList = niveau;
                PlayerLoop.SetPlayerLoop(racine);
                // La phase est remise à zéro : rien d'antérieur à l'installation n'entre dans ce bilan.
                courante = -1;
                Array.Clear(cumul, 0, Nombre);
                imageMarquee = UnityEngine.Time.frameCount;
                installee = true;
            }
            catch (Exception) { installee = false; }
        }

        internal static void Desinstaller()
        {
            if (!installee) return;
            // The flag and accumulators are cleared before touching the loop, so even a failure
            // below leaves the class uninstalled.
            installee = false;
            courante = -1;
            Array.Clear(cumul, 0, Nombre);
            try
            {
                var racine = PlayerLoop.GetCurrentPlayerLoop();
                var niveau = racine.subSystemList;
                if (niveau == null) return;
                for (int p = 0; p < niveau.Length; p++) niveau[p].subSystemList = SansMarqueurs(niveau[p].subSystemList);
                racine.subSystemList = niveau;
                PlayerLoop.SetPlayerLoop(racine);
            }
            catch (Exception) { }
        }

        private static PlayerLoopSystem Marqueur(int phase)
        {
            // Markers are recognised only by this type, which is what SansMarqueurs filters on.
            return new PlayerLoopSystem { type = typeof(UI2TraceBoucleMarque), updateDelegate = () => Marquer(phase) };
        }

        private static PlayerLoopSystem[] SansMarqueurs(PlayerLoopSystem[] liste)
        {
            if (liste == null) return new PlayerLoopSystem[0];
            int avec = 0;
            for (int i = 0; i < liste.Length; i++) if (liste[i].type != typeof(UI2TraceBoucleMarque)) avec++;
            // No marker present: the same array is returned without allocating.
            if (avec == liste.Length) return liste;
            var nouvelle = new PlayerLoopSystem[avec];
            for (int i = 0, w = 0; i < liste.Length; i++)
                if (liste[i].type != typeof(UI2TraceBoucleMarque)) nouvelle[w++] = liste[i];
            return nouvelle;
        }
    }

    /// <summary>
    /// Fenêtre de mesure des pointes : TOUTES les images de la période, sans échantillonnage. Stockage borné :
    /// les images au-delà de la capacité sont oubliées. Immuable en champ public.
    /// </summary>
    public sealed class UI2TraceAffichageFenetre
    {
        public const int Capacite = 4096;
        /// <summary>
        /// Preallocated so that recording frames never allocates during measurement.
        /// </summary>
        public readonly UI2TraceImage[] images = new UI2TraceImage[Capacite];
        /// <summary>
        /// Eleven phase slots; indices outside 0..10 are ignored by ChangerPhase and AjouterCpu.
        /// </summary>
        public readonly double[] phases = new double[11];
        public readonly double[] cpu = new double[11];
        private readonly double[] phasesImage = new double[11];
        private readonly double[] cpuImage = new double[11];
        private double depuis;
        private readonly double[] tri = new double[Capacite];
        public int N { get; private set; }
        public int Phase { get; private set; }

        public void Commencer(double maintenant)
        {
            N = 0;
            Phase = 0;
            depuis = maintenant;
            Array.Clear(phases, 0, phases.Length);
            Array.Clear(cpu, 0, cpu.Length);
            Array.Clear(phasesImage, 0, phasesImage.Length);
            Array.Clear(cpuImage, 0, cpuImage.Length);
        }

        // Le temps écoulé va à la phase courante, pour la fenêtre comme pour l'image en cours.
        private void Avancer(double maintenant)
        {
            // Clamped so a clock going backwards cannot subtract time from a phase.
            double duree = Math.Max(0, maintenant - depuis);
            phases[Phase] += duree;
            phasesImage[Phase] += duree;
            depuis = maintenant;
        }

        public void ChangerPhase(int phase, double maintenant)
        {
            // The uint cast rejects negative phases in the same test as too-large ones.
            if ((uint)phase >= phases.Length) return;
            Avancer(maintenant);
            Phase = phase;
        }

        // Le CPU ne va pas dans les durées de phase, mais il est RANGÉ par phase : une image lente dit ainsi
        // où son temps est passé.
        public void AjouterCpu(int phase, double ms)
        {
            if ((uint)phase >= cpu.Length || ms < 0) return;
            cpu[phase] += ms;
            cpuImage[phase] += ms;
        }

        public void AjouterImage(double maintenant, UI2TraceImage image)
        {
            Avancer(maintenant);
            // La phase dominante de l'image, et non de la fenêtre : d'abord selon le CPU.
            int dominante = Phase;
            double meilleure = 0;
            for (int p = 0; p < cpuImage.Length; p++)
                if (cpuImage[p] > meilleure) { meilleure = cpuImage[p]; dominante = p; }
            // Sans CPU mesuré pour l'image, on retombe sur les durées de phase.
            if (meilleure == 0)
                for (int p = 0; p < phasesImage.Length; p++)
                    if (phasesImage[p] > meilleure) { meilleure = phasesImage[p]; dominante = p; }
            image.phase = dominante;
            image.phaseMs = phasesImage[dominante];
            image.cpuPhaseMs = cpuImage[dominante];
            // Beyond Capacite the frame is dropped, but the per-frame buckets are still cleared
            // below so the next frame starts fresh.
            if (N < Capacite) images[N++] = image;
            Array.Clear(phasesImage, 0, phasesImage.Length);
            Array.Clear(cpuImage, 0, cpuImage.Length);
        }
        /// <summary>
        /// After the window is full, `frame` stays at 4096 for every further call.
        /// </summary>
        public void AjouterImageSimple(double maintenant, double ms) { AjouterImage(maintenant, new UI2TraceImage { ms = ms, frame = N }); }

        public UI2TraceStatistiques Resumer()
        {
            // `pire` = -1 marks that no frame has been seen, so the first frame always becomes the
            // maximum even at 0 ms.
            var s = new UI2TraceStatistiques { n = N, pire = -1 };
            for (int i = 0; i < N; i++)
            {
                var ms = images[i].ms;
                tri[i] = ms;
                if (ms > 50) s.sup50++;
                if (s.pire < 0 || ms > s.max) { s.max = ms; s.pire = i; }
            }
            if (N == 0) return s;
            // Only a sorted copy is used; `images` keeps arrival order so `pire` stays a valid
            // index.
            Array.Sort(tri, 0, N); // Array.Sort<double> sur la partie utile seulement
            // Nearest-rank percentile. With N = 10, p95 is tri[ceil(9.5) - 1] = tri[9], the
            // slowest frame; with N = 1, all three read tri[0].
            s.p50 = tri[(int)Math.Ceiling(N * 0.50) - 1];
            s.p95 = tri[(int)Math.Ceiling(N * 0.95) - 1];
            s.p99 = tri[(int)Math.Ceiling(N * 0.99) - 1];
            return s;
        }
    }
}
