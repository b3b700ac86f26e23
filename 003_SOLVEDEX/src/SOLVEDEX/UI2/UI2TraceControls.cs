/*
 * Supplies a Unity-backed clock and visibility test, plus profiler counters wrapped so that one
 * failing counter is shut off alone. UI2TraceCompteursProteges identifies each counter by its
 * position in Noms and asks the backend to describe every one at construction. Demarrer resets and
 * starts them, Lire reads then resets and restarts, Arreter stops, and Liberer disposes.
 * UI2TraceBackendUnity maps each index to a ProfilerRecorder found by name. Any exception from the
 * backend goes through Neutraliser, which marks the counter unavailable for good, logs it and
 * tries Dispose.
 */
using System;
using System.Diagnostics;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    internal sealed class UI2TraceHorlogeUnity : IUI2TraceHorloge
    {
        /// <summary>
        /// Ticks become milliseconds by multiplying by 1000/Frequency; at a frequency of 10,000,000
        /// one tick is 0.0001 ms.
        /// </summary>
        public double Maintenant { get { return Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency); } }
        public int Image { get { return Time.frameCount; } }
        public double DeltaInitial { get { return Time.unscaledDeltaTime * 1000.0; } }
        /// <summary>
        /// Only generation 0 collections are counted.
        /// </summary>
        public int CollectionsGc { get { return GC.CollectionCount(0); } }
        public bool Visible(UI2CreatureStage sujet, UI2MenuBase ecran, Camera camera, string identite, bool grille)
        {
            // Only game cameras qualify; scene or preview cameras always give false.
            if (camera == null || camera.cameraType != CameraType.Game) return false;
            if (!grille) return sujet != null && sujet.TraceVisiblePour(camera, identite);
            // In grid mode the screen's layer bit must be in the culling mask; layer 5 tests bit
            // 1<<5 = 32.
            return ecran != null && ecran.IsOpen && ecran.isActiveAndEnabled && (camera.cullingMask & (1 << ecran.gameObject.layer)) != 0;
        }
    }
    /// <summary>Compteurs du profileur protégés : un compteur qui lève une exception est neutralisé et libéré, sans toucher aux autres.</summary>
    internal sealed class UI2TraceCompteursProteges
    {
        /// <summary>
        /// The position in this array is the counter id used by every method and by the backend,
        /// and EstRetarde depends on it, so entries must not be reordered.
        /// </summary>
        internal static readonly string[] Noms = {
            "Main Thread", "PlayerLoop", "Loading.ReadObject", "Loading.AwakeFromLoad", "GC.Collect",
            "GarbageCollectIncremental", "GC Allocated In Frame", "GC Used Memory", "CPU Main Thread Frame Time",
            "EditorLoop", "CPU Render Thread Frame Time", "GPU Frame Time"
        };
        private readonly IUI2TraceBackendCompteurs backend;
        private readonly Action<string> journal;
        private readonly bool[] disponible = new bool[Noms.Length];
        private readonly bool[] neutralise = new bool[Noms.Length];
        private readonly bool[] disposeTente = new bool[Noms.Length];
        internal readonly bool[] Release = new bool[Noms.Length];
        /// <summary>
        /// Marks the three frame-time counters: CPU Main Thread, CPU Render Thread and GPU.
        /// </summary>
        internal static bool EstRetarde(int i) { return i == 8 || i == 10 || i == 11; }
        internal UI2TraceCompteursProteges(IUI2TraceBackendCompteurs backend, Action<string> journal)
        {
            this.backend = backend; this.journal = journal;
            // With no backend every counter stays unavailable, so Lire always returns -1.
            if (backend == null) return;
            for (int i = 0; i < Noms.Length; i++)
                try { disponible[i] = backend.Decrire(i, out Release[i]); }
                catch (Exception e) { Neutraliser(i, UI2TraceControleCompteur.Description, e); }
        }
        internal bool Disponible(int i) { return disponible[i] && !neutralise[i]; }
        private void Neutraliser(int i, UI2TraceControleCompteur operation, Exception e)
        {
            // This guard ends the cycle when Dispose itself throws and calls back into
            // Neutraliser.
            if (neutralise[i]) return;
            neutralise[i] = true; disponible[i] = false;
            // Spaces become underscores so the name stays one token in the log line; a failing
            // journal is ignored.
            try { journal("UI2_TRACE_COMPTEUR neutralise=" + Noms[i].Replace(' ', '_') + " operation=" + operation + " cause=" + e.GetType().Name); } catch (Exception) { }
            Disposer(i);
        }
        private void Disposer(int i)
        {
            // Dispose is attempted at most once per index, whether or not the counter was ever
            // available.
            if (disposeTente[i] || backend == null) return;
            disposeTente[i] = true;
            try { backend.Controler(i, UI2TraceControleCompteur.Dispose); } catch (Exception e) { Neutraliser(i, UI2TraceControleCompteur.Dispose, e); }
        }
        private void Controler(int i, UI2TraceControleCompteur operation)
        {
            if (!Disponible(i)) return;
            try { backend.Controler(i, operation); } catch (Exception e) { Neutraliser(i, operation, e); }
        }
        internal void Demarrer() { for (int i = 0; i < Noms.Length; i++) { Controler(i, UI2TraceControleCompteur.Reset); Controler(i, UI2TraceControleCompteur.Start); } }
        internal double Lire(int i)
        {
            if (!Disponible(i)) return -1;
            try
            {
                double valeur = backend.Lire(i);
                // A NaN or infinite value counts as a failure and neutralises the counter.
                if (double.IsNaN(valeur) || double.IsInfinity(valeur)) throw new InvalidOperationException("valeur-non-finie");
                // Restarting after each read makes the next value cover only the time since; if
                // the restart fails, the value just read is dropped and -1 returned.
                Controler(i, UI2TraceControleCompteur.Reset); Controler(i, UI2TraceControleCompteur.Start);
                return Disponible(i) ? valeur : -1;
            }
            catch (Exception e) { Neutraliser(i, UI2TraceControleCompteur.Lecture, e); return -1; }
        }
        internal void Arreter() { for (int i = 0; i < Noms.Length; i++) Controler(i, UI2TraceControleCompteur.Stop); }
        internal void Liberer() { for (int i = 0; i < Noms.Length; i++) Disposer(i); }
    }
    internal sealed class UI2TraceBackendUnity : IUI2TraceBackendCompteurs
    {
        private readonly System.Collections.Generic.List<ProfilerRecorderHandle> handles = new System.Collections.Generic.List<ProfilerRecorderHandle>();
        private readonly ProfilerRecorder[] recorders = new ProfilerRecorder[UI2TraceCompteursProteges.Noms.Length];
        private readonly ProfilerMarkerDataUnit[] unites = new ProfilerMarkerDataUnit[UI2TraceCompteursProteges.Noms.Length];
        /// <summary>
        /// The list of available handles is taken once; counters registered later are not seen.
        /// </summary>
        internal UI2TraceBackendUnity() { ProfilerRecorderHandle.GetAvailable(handles); }
        public bool Decrire(int i, out bool release)
        {
            release = false;
            foreach (ProfilerRecorderHandle handle in handles)
            {
                ProfilerRecorderDescription d = ProfilerRecorderHandle.GetDescription(handle);
                if (d.Name != UI2TraceCompteursProteges.Noms[i]) continue;
                release = ((int)d.Flags & 8) != 0;
                unites[i] = d.UnitType;
                var options = ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.WrapAroundWhenCapacityReached;
                // Time counters collect only on the calling thread; other units are left
                // unrestricted.
                if (d.UnitType == ProfilerMarkerDataUnit.TimeNanoseconds) options |= ProfilerRecorderOptions.CollectOnlyOnCurrentThread;
                // Capacity 1 with summing keeps one total per frame, and wrapping overwrites it
                // with the latest.
                recorders[i] = new ProfilerRecorder(handle, 1, options);
                return recorders[i].Valid;
            }
            // No handle with that name means the counter is unavailable.
            return false;
        }
        public double Lire(int i)
        {
            ProfilerRecorder r = recorders[i];
            // -1 here is finite, so the protected wrapper passes it through as a reading.
            if (!r.Valid || r.Count == 0) return -1;
            // Nanoseconds become milliseconds: 16,600,000 ns × 1e-6 = 16.6 ms; other units are
            // returned raw.
            return unites[i] == ProfilerMarkerDataUnit.TimeNanoseconds ? r.LastValue * 1e-6 : r.LastValue;
        }
        public void Controler(int i, UI2TraceControleCompteur operation)
        {
            // Description and Lecture have no case here and do nothing.
            switch (operation)
            {
                case UI2TraceControleCompteur.Reset: recorders[i].Reset(); break;
                case UI2TraceControleCompteur.Start: recorders[i].Start(); break;
                case UI2TraceControleCompteur.Stop: recorders[i].Stop(); break;
                case UI2TraceControleCompteur.Dispose: recorders[i].Dispose(); break;
            }
        }
    }
}
