namespace SOLVEDEX.Net.Contracts
{
    /// <summary>
    /// Diagnostic network logs, opted into with -solvedex-net-verbose. Decided once at start,
    /// before any transport thread reads it.
    /// </summary>
    public static class NetVerboseLogging
    {
        public static bool Enabled { get; internal set; }
    }
}
