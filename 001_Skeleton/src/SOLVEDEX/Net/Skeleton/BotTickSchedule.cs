using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The coroutine waits of the bot brain, counted in server ticks: a brain that steps on the
    /// server tick cannot yield, so each wait becomes a due tick that the brain compares against.
    /// Ticks wrap as uint; a due tick is reached when the tick is at or past it.
    /// </summary>
    public static class BotTickSchedule
    {
        /// <summary>Float seconds over a float step land a hair past a whole tick; this much counts as exact.</summary>
        private const double Tolerance = 1e-4;

        /// <summary>True once tick has reached dueTick (wrap-safe).</summary>
        public static bool IsDue(uint tick, uint dueTick)
        {
            return unchecked((int)(tick - dueTick)) >= 0;
        }

        /// <summary>The whole steps a wait of seconds lasts: rounded up, 0 for no wait.</summary>
        public static uint StepsFor(double seconds, double stepSeconds)
        {
            if (!(seconds > 0.0) || !(stepSeconds > 0.0))
            {
                return 0u;
            }

            double steps = seconds / stepSeconds;
            double nearest = Math.Round(steps);
            // Example: 0.1 s at a 0.02f step is 5.0000001 steps, which counts as 5.
            if (Math.Abs(steps - nearest) < Tolerance)
            {
                return (uint)nearest;
            }

            return (uint)Math.Ceiling(steps);
        }

        /// <summary>A yield null taken in the brain resumes on the next tick.</summary>
        public static uint FirstYieldResume(uint brainTick)
        {
            return unchecked(brainTick + 1u);
        }

        /// <summary>
        /// A WaitForSeconds started in the brain step: the wait counts from this tick and its
        /// resume is seen by the brain one tick after the wait ends.
        /// </summary>
        public static uint WaitForSecondsFromBrain(uint brainTick, double seconds, double stepSeconds)
        {
            return unchecked(FirstYieldResume(brainTick) + StepsFor(seconds, stepSeconds));
        }

        /// <summary>
        /// A WaitForSeconds started from a resumed wait: the resume already stands one tick late,
        /// so the next wait ends its own length after this tick.
        /// </summary>
        public static uint WaitForSecondsFromResume(uint brainTick, double seconds, double stepSeconds)
        {
            return unchecked(brainTick + StepsFor(seconds, stepSeconds));
        }
    }
}
