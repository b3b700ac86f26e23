namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Résumé d'une fenêtre de trace : nombre d'images, percentiles de leur durée (ms), la plus
    /// lente et son rang (-1 sans image), et le nombre d'images au-delà de 50 ms.
    /// </summary>
    public struct UI2TraceStatistiques
    {
        public int n;
        public double p50;
        public double p95;
        public double p99;
        public double max;
        public int pire;
        public int sup50;
    }
}
