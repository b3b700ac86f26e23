/*
 * Collects per-tick server costs into a fixed-capacity window and turns it into one log line of
 * percentiles and allocation totals. Record is called once per tick and returns true once the
 * window is full, which signals that TryFlush should run; TryFlush sorts a copy of the samples,
 * formats the line and empties the window. The sample and scratch arrays are sized once in the
 * constructor and reused across windows.
 */
using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Fenêtre fixe des coûts serveur, sans calcul sur les ticks simulés et sans sérialisation ni I/O.</summary>
    public sealed class MatchTraceTickCostWindow
    {
        public const int DefaultCapacity = 3600;
        /// <summary>
        /// 16666.67 microseconds, the length of one tick at 60 ticks per second.
        /// </summary>
        public const double TickBudgetMicroseconds = 1000000.0 / 60;

        private readonly double[] samples;
        private readonly double[] scratch;
        private int count;
        private long allocatedBytes;
        private long maximumAllocatedPerTick;
        private long maximumAllocatedPerTickEver;
        /// <summary>
        /// Counts every recorded tick, including those dropped from a full window, and unlike the
        /// per-window fields it is never reset; the same holds for maximumAllocatedPerTickEver.
        /// </summary>
        private long totalTicks;

        public MatchTraceTickCostWindow(int capacity = DefaultCapacity)
        {
            if (capacity < 1) { throw new ArgumentOutOfRangeException("capacity"); }
            samples = new double[capacity]; scratch = new double[capacity];
        }

        public long TotalTicks { get { return totalTicks; } }

        public long MaximumAllocatedPerTickEver { get { return maximumAllocatedPerTickEver; } }

        /// <summary>Enregistre la durée incluant la capture de trace et indique si le flush borné doit s'exécuter hors tick.</summary>
        public bool Record(double microseconds, long allocated)
        {
            totalTicks++;
            // Once the window is full further durations are dropped until TryFlush, but their
            // allocations below are still added to the window totals, so allocBytes can cover more
            // ticks than the ticks= count reports.
            if (count < samples.Length)
            {
                // NaN or negative durations count as 0 so they sort to the bottom instead of
                // distorting the order.
                samples[count++] = double.IsNaN(microseconds) || microseconds < 0 ? 0 : microseconds;
            }
            if (allocated > 0)
            {
                allocatedBytes += allocated;
                if (allocated > maximumAllocatedPerTick) { maximumAllocatedPerTick = allocated; }
                if (allocated > maximumAllocatedPerTickEver) { maximumAllocatedPerTickEver = allocated; }
            }
            return count >= samples.Length;
        }

        public bool TryFlush(string trigger, out string line)
        {
            line = null;
            if (count == 0) { return false; }
            // Sorting the scratch copy leaves samples in arrival order; only the first count
            // entries are used, so values beyond count left from an earlier window are ignored.
            Array.Copy(samples, scratch, count); Array.Sort(scratch, 0, count);
            double p50 = BotBrainTickCostWindow.NearestRank(scratch, count, 0.5);
            double p95 = BotBrainTickCostWindow.NearestRank(scratch, count, 0.95);
            double p99 = BotBrainTickCostWindow.NearestRank(scratch, count, 0.99);
            double max = scratch[count - 1];
            // p99BudgetShare is p99 divided by the tick budget, so a p99 of 8333.3 microseconds is
            // reported as 0.5000.
            line = "[SOLVEDEXNet] MATCH_TRACE_TICK_COST trigger=" + (trigger ?? "inconnu") +
                " ticks=" + count.ToString(CultureInfo.InvariantCulture) +
                " p50Us=" + p50.ToString("F1", CultureInfo.InvariantCulture) +
                " p95Us=" + p95.ToString("F1", CultureInfo.InvariantCulture) +
                " p99Us=" + p99.ToString("F1", CultureInfo.InvariantCulture) +
                " maxUs=" + max.ToString("F1", CultureInfo.InvariantCulture) +
                " allocBytes=" + allocatedBytes.ToString(CultureInfo.InvariantCulture) +
                " allocMaxPerTick=" + maximumAllocatedPerTick.ToString(CultureInfo.InvariantCulture) +
                " budgetUs=" + TickBudgetMicroseconds.ToString("F0", CultureInfo.InvariantCulture) +
                " p99BudgetShare=" + (p99 / TickBudgetMicroseconds).ToString("F4", CultureInfo.InvariantCulture);
            // Resets only the window; TotalTicks and MaximumAllocatedPerTickEver carry across
            // flushes.
            count = 0; allocatedBytes = 0; maximumAllocatedPerTick = 0;
            return true;
        }
    }
}
