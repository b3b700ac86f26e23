namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The process's network tuning: the match tuning it offers, and the two server levers.
    /// </summary>
    public sealed class PlayableOnlineNetTuningV28
    {
        public static readonly PlayableOnlineNetTuningV28 Base =
            new PlayableOnlineNetTuningV28(MatchTuningV28.Base, false, false);

        public PlayableOnlineNetTuningV28(MatchTuningV28 matchTuning, bool adaptiveInputQueue, bool fixedStepIngestion)
        {
            MatchTuning = matchTuning ?? MatchTuningV28.Base;
            AdaptiveInputQueue = adaptiveInputQueue;
            FixedStepIngestion = fixedStepIngestion;
        }

        public MatchTuningV28 MatchTuning { get; }
        public bool AdaptiveInputQueue { get; }
        public bool FixedStepIngestion { get; }

        public override string ToString()
        {
            return "variante=" + MatchTuning.VariantId
                + " iq=" + (AdaptiveInputQueue ? 1 : 0)
                + " ig=" + (FixedStepIngestion ? 1 : 0);
        }
    }
}
