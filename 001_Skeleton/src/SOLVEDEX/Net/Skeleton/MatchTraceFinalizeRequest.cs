namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// What the recorder hands to the compressor's worker when the match result closes the trace:
    /// the static header, the round table and each round's proposed segment count, and the
    /// recorder's own drop counters for the summary.
    /// </summary>
    public sealed class MatchTraceFinalizeRequest
    {
        public MatchTraceHeaderStatic Header;
        public MatchTraceRound[] Rounds;
        public int[] ProposedSegmentsPerRound;
        public int RoundCount;
        /// <summary>"party" or "party-no-human".</summary>
        public string ResultMode;
        /// <summary>The main thread's truncation cause, or null.</summary>
        public string MainTruncated;
        /// <summary>The folder the file goes to, or null for no file.</summary>
        public string SinkDirectory;
        public long DroppedEvents;
        public string DroppedByType;
        public long ReceptionsDropped;
    }
}
