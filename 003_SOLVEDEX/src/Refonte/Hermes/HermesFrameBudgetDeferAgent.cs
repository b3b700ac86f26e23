/*
 * Implements glTFast's IDeferAgent so that a load yields to the next frame once a per-frame time
 * budget is spent. It also holds the load back completely while a playing round or an
 * unprioritised replay is in progress. The frame number and window start time are static, so every
 * agent instance measures against the same budget window for the current frame. BreakPoint first
 * waits out replays and the round, then checks the budget, and if the budget is spent it waits a
 * frame and repeats both waits. PorteDEntree is a separate static gate that only waits for the
 * round to end.
 */
using System;
using System.Threading.Tasks;
using SOLVEDEX.Net.Contracts;
using GLTFast;
using GLTFast.Logging;
using UnityEngine;

namespace Refonte.Hermes
{
    public sealed class HermesFrameBudgetDeferAgent : IDeferAgent
    {
        /// <summary>
        /// Seconds of work allowed per frame before BreakPoint yields.
        /// </summary>
        private readonly float budgetSecondes;
        private readonly bool prioritaire;
        /// <summary>
        /// Shared by all instances: the real time at which the current frame's budget window
        /// opened.
        /// </summary>
        private static float debut;
        /// <summary>
        /// Frame the window belongs to; -1 makes the next Rearmer call open a fresh window.
        /// </summary>
        private static int frame = -1;
        /// <summary>
        /// When set, this predicate replaces MancheEnCours as the round test (see MancheLue).
        /// </summary>
        public static Func<bool> MancheEnCoursPourLesBancs;
        public const string DemarrageDiffereTag = "CHR_FABRIQUE_DIFFEREE";

        public HermesFrameBudgetDeferAgent(float budgetSecondes = 0.002f, bool prioritaire = false)
        {
            // Clamped to at least 1 ms, so a requested 0.0005 s becomes 0.001 s, while the default
            // 0.002 s is kept.
            this.budgetSecondes = Mathf.Max(0.001f, budgetSecondes);
            this.prioritaire = prioritaire;
        }

        private void Rearmer()
        {
            // Only the first call in a frame opens the window, so time spent by any agent earlier
            // in that frame counts against later checks.
            if (Time.frameCount != frame)
            {
                frame = Time.frameCount;
                debut = Time.realtimeSinceStartup;
            }
        }

        public bool ShouldDefer()
        {
            Rearmer();
            return MancheLue || DoitAttendreUnRejeu
                || Time.realtimeSinceStartup - debut >= budgetSecondes;
        }

        public bool ShouldDefer(float duration)
        {
            Rearmer();
            // Adds the expected cost of the next step: with 1.5 ms already spent, a 0.8 ms step
            // gives 2.3 ms, which reaches the default 2 ms budget and defers.
            return MancheLue || DoitAttendreUnRejeu || Time.realtimeSinceStartup - debut + duration >= budgetSecondes;
        }

        public async Task BreakPoint()
        {
            await AttendreLesRejeux();
            await AttendreLaFinDeLaManche();
            if (ShouldDefer())
            {
                await AttendreUneImagePuisLaManche();
            }
        }

        public async Task BreakPoint(float duration)
        {
            await AttendreLesRejeux();
            await AttendreLaFinDeLaManche();
            if (ShouldDefer(duration))
            {
                await AttendreUneImagePuisLaManche();
            }
        }

        private async Task AttendreUneImagePuisLaManche()
        {
            if (Application.isPlaying)
            {
                await Awaitable.NextFrameAsync();
            }
            else
            {
                await Task.Yield();
            }
            // Outside play mode the yield is not tied to a new frame number, so the frame is
            // forced stale and Rearmer opens a fresh window.
            if (!Application.isPlaying)
            {
                frame = -1;
            }
            Rearmer();
            // A round or replay may have begun during the wait, so both are checked again before
            // loading continues.
            await AttendreLaFinDeLaManche();
            await AttendreLesRejeux();
        }

        private async Task AttendreLesRejeux()
        {
            while (DoitAttendreUnRejeu)
            {
                if (Application.isPlaying)
                {
                    await Awaitable.NextFrameAsync();
                }
                else
                {
                    await Task.Yield();
                }
            }
        }

        private bool DoitAttendreUnRejeu
        {
            get
            {
                // Agents built as prioritaire, and calls made while the current operation is
                // marked prioritised, never wait on a replay.
                return !prioritaire && !HermesPrioriteDeRejeu.CetteOperationEstPrioritaire && HermesPrioriteDeRejeu.EnCours;
            }
        }

        /// <summary>
        /// Une manche joueuse possède l'image tant que le GameManager est en
        /// état Playing. Les autres scènes restent immédiatement disponibles.
        /// </summary>
        public static bool MancheEnCours
        {
            get
            {
                return Application.isPlaying
                    && Singleton<GameManager>.InstanceExists
                    && Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing;
            }
        }

        private static bool MancheLue
        {
            get
            {
                return MancheEnCoursPourLesBancs != null
                    ? MancheEnCoursPourLesBancs()
                    : MancheEnCours;
            }
        }

        /// <summary>Nombre d'attentes de fin de manche effectuées aux points d'arrêt.</summary>
        public static int AttentesDeManche { get; private set; }

        private async Task AttendreLaFinDeLaManche()
        {
            if (!MancheLue)
            {
                return;
            }
            // Counted once per wait, not once per polled frame.
            AttentesDeManche++;
            while (MancheLue)
            {
                if (Application.isPlaying)
                {
                    await Awaitable.NextFrameAsync();
                }
                else
                {
                    await Task.Yield();
                }
            }
            // Without this restart, time spent waiting for the round would count against the
            // budget of the frame in which loading resumes.
            frame = -1;
            Rearmer();
        }
        public static int DemarragesDifferes { get; private set; }

        /// <summary>
        /// Diffère le démarrage de glTFast jusqu'à la fin de la manche en cours.
        /// </summary>
        public static async Task PorteDEntree()
        {
            if (!MancheLue)
            {
                return;
            }
            // Unlike AttendreLaFinDeLaManche, this gate leaves the budget window untouched; it
            // only counts and logs once for each deferred start.
            DemarragesDifferes++;
            Debug.Log("[HermesRuntimeCharacterFactory] " + DemarrageDiffereTag
                + " raison=manche-en-cours consequence=demarrage-a-la-fin-de-la-manche");
            while (MancheLue)
            {
                if (Application.isPlaying)
                {
                    await Awaitable.NextFrameAsync();
                }
                else
                {
                    await Task.Yield();
                }
            }
        }
    }
}
