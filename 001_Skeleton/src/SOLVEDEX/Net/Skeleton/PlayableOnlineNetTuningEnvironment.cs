using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The network tuning of this process, read once from the environment at server boot. Until
    /// then, and whenever a lever is unset, the base tuning applies.
    /// </summary>
    public static class PlayableOnlineNetTuningEnvironment
    {
        public const string AdaptiveInputQueueEnvironment = "SOLVEDEX_NET_ADAPTIVE_INPUT_QUEUE";
        public const string FixedStepIngestionEnvironment = "SOLVEDEX_NET_FIXED_STEP_INGESTION";

        private static PlayableOnlineNetTuningV28 current = PlayableOnlineNetTuningV28.Base;

        public static PlayableOnlineNetTuningV28 Current
        {
            get { return current; }
        }

        public static void InitializeCurrentProcess()
        {
            bool adaptiveInputQueue = IsOn(AdaptiveInputQueueEnvironment);
            bool fixedStepIngestion = IsOn(FixedStepIngestionEnvironment);
            current = new PlayableOnlineNetTuningV28(MatchTuningV28.Base, adaptiveInputQueue, fixedStepIngestion);
            if (adaptiveInputQueue || fixedStepIngestion)
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_NET_TUNING_PROCESS " + current);
            }
        }

        private static bool IsOn(string name)
        {
            return string.Equals(Environment.GetEnvironmentVariable(name), "1", StringComparison.Ordinal);
        }
    }
}
