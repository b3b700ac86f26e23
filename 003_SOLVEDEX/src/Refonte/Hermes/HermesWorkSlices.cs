/*
 * Times the main-thread work between the yield points of a glTFast IDeferAgent and reports each
 * named slice, in seconds, through the mesurer callback. The stopwatch starts at construction and
 * is restarted after every report, so each slice runs from the previous Finir, Point or Calculer.
 * Calculer moves a computation onto a thread-pool task while both clocks are paused, then yields
 * once before timing resumes. Point yields when forced or when the agent asks to defer. AppelUnity
 * separately times single calls, in milliseconds, when the agent implements IHermesMesureDAppel.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using GLTFast;

namespace Refonte.Hermes
{
    /// <summary>Mesure une tranche réelle sans la diviser par un forfait interne.</summary>
    public sealed class HermesWorkSlices
    {
        private readonly IDeferAgent agent;
        private readonly Action<string, double> mesurer;
        private readonly Stopwatch travail = Stopwatch.StartNew();

        public HermesWorkSlices(IDeferAgent agent, Action<string, double> mesurer)
        {
            this.agent = agent;
            this.mesurer = mesurer;
        }

        public static T AppelUnity<T>(IDeferAgent agent, string nom, Func<T> appel)
        {
            // The duration is reported in finally, so it is still recorded when the call throws.
            if (agent is IHermesMesureDAppel mesureur)
            {
                var horloge = Stopwatch.StartNew();
                try { return appel(); }
                finally { mesureur.AppelTermine(nom, horloge.Elapsed.TotalMilliseconds); }
            }
            return appel();
        }

        public static void AppelUnity(IDeferAgent agent, string nom, Action appel) =>
            AppelUnity(agent, nom, () => { appel(); return true; });

        /// <summary>
        /// Discards the time gathered since the last report without reporting it.
        /// </summary>
        public void Repartir() => travail.Restart();

        public void Finir(string nom)
        {
            mesurer?.Invoke(nom, travail.Elapsed.TotalSeconds);
            travail.Restart();
        }

        public async Task<T> Calculer<T>(string nom, Func<T> calcul)
        {
            // Example: for nom "mesh", the work before the computation is reported as
            // "mesh-lecture".
            Finir(nom + "-lecture");
            // Without an agent, the computation runs synchronously on the calling thread, and its
            // time falls into the next slice.
            if (agent == null) return calcul();
            // The stopwatch is stopped so that time on the background thread is not counted as
            // main-thread work.
            travail.Stop();
            var horloge = agent as IHermesMesureDeTranche;
            horloge?.Suspendre();
            try
            {
                var resultat = await Task.Run(calcul);
                await agent.BreakPoint();
                return resultat;
            }
            finally
            {
                // In finally, so the agent's clock and the stopwatch restart even when the
                // computation throws.
                horloge?.Reprendre();
                travail.Restart();
            }
        }

        public Task Calculer(string nom, Action calcul) => Calculer(nom, () => { calcul(); return true; });

        public async Task Point(string nom, bool forcer = true)
        {
            if (agent == null)
            {
                return;
            }
            // When no yield happens, nothing is reported and the stopwatch keeps running, so this
            // time joins the next slice.
            if (!forcer && !agent.ShouldDefer())
            {
                (agent as IHermesPointDeCession)?.PasseSansCeder();
                return;
            }
            // Reporting before the yield and restarting after it leaves the time spent yielded out
            // of every slice.
            Finir(nom);
            await agent.BreakPoint();
            travail.Restart();
        }
    }
}
