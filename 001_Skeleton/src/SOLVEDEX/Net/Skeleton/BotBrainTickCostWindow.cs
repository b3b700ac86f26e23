using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>Fenêtre fixe du coût serveur des cerveaux de bots, par tick où au moins une décision est prise.</summary>
    public sealed class BotBrainTickCostWindow
    {
        /// <summary>
        /// One tick at 60 Hz is 16666.67 microseconds.
        /// </summary>
        public const double TickBudgetMicroseconds = 1000000.0 / 60;

        private readonly double[] samples;
        private readonly double[] scratch;
        private int count;
        private long allocatedBytes;
        private long maximumAllocatedPerTick;

        public BotBrainTickCostWindow(int capacity)
        {
            if (capacity < 1) { throw new ArgumentOutOfRangeException("capacity"); }
            samples = new double[capacity]; scratch = new double[capacity];
        }

        /// <summary>Enregistre un tick ; vrai quand la fenêtre est pleine et doit être vidée hors tick.</summary>
        public bool Record(double microseconds, long allocated)
        {
            if (count < samples.Length)
            {
                samples[count++] = double.IsNaN(microseconds) || microseconds < 0 ? 0 : microseconds;
            }
            if (allocated > 0)
            {
                allocatedBytes += allocated;
                if (allocated > maximumAllocatedPerTick) { maximumAllocatedPerTick = allocated; }
            }
            return count >= samples.Length;
        }

        public bool TryFlush(string trigger, int seats, out string line)
        {
            line = null;
            if (count == 0) { return false; }
            Array.Copy(samples, scratch, count); Array.Sort(scratch, 0, count);
            double p50 = NearestRank(scratch, count, 0.5);
            double p95 = NearestRank(scratch, count, 0.95);
            double p99 = NearestRank(scratch, count, 0.99);
            double max = scratch[count - 1];
            line = "[SOLVEDEXNet] BOT_BRAIN_TICK_COST trigger=" + (trigger ?? "inconnu") +
                " seats=" + seats.ToString(CultureInfo.InvariantCulture) +
                " ticks=" + count.ToString(CultureInfo.InvariantCulture) +
                " p50Us=" + p50.ToString("F1", CultureInfo.InvariantCulture) +
                " p95Us=" + p95.ToString("F1", CultureInfo.InvariantCulture) +
                " p99Us=" + p99.ToString("F1", CultureInfo.InvariantCulture) +
                " maxUs=" + max.ToString("F1", CultureInfo.InvariantCulture) +
                " allocBytes=" + allocatedBytes.ToString(CultureInfo.InvariantCulture) +
                " allocMaxPerTick=" + maximumAllocatedPerTick.ToString(CultureInfo.InvariantCulture) +
                " budgetUs=" + TickBudgetMicroseconds.ToString("F0", CultureInfo.InvariantCulture);
            count = 0; allocatedBytes = 0; maximumAllocatedPerTick = 0;
            return true;
        }

        /// <summary>
        /// Percentile au rang le plus proche sur les count premières valeurs triées : le rang est
        /// ceil(p * count), borné à [1, count]. Exemple : p95 de 20 valeurs est la 19e.
        /// </summary>
        public static double NearestRank(double[] sorted, int count, double percentile)
        {
            if (sorted == null || count <= 0) { return 0; }
            int rank = (int)Math.Ceiling(percentile * count);
            if (rank < 1) { rank = 1; }
            if (rank > count) { rank = count; }
            return sorted[rank - 1];
        }
    }
}
