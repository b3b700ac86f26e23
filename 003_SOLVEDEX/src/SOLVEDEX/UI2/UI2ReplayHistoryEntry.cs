namespace SOLVEDEX.UI2
{
    /// <summary>
    /// The replay door of the history. The entry is offered only when the capability
    /// is available AND the client can really read replays.
    /// </summary>
    public static class UI2ReplayHistoryEntry
    {
        public const string Capability = "match_replay_playback";

        static IReplayHistoryOpener opener;

        /// <summary>
        /// Always false, so CanOpen and TryOpen always refuse whatever host or capability is set.
        /// </summary>
        public static bool ClientReady => false;

        public static void SetHost(IReplayHistoryOpener value)
        {
            opener = value;
        }

        public static bool CanOpen(string historyId)
        {
            return ClientReady && opener != null
                && !string.IsNullOrEmpty(historyId)
                && UI2Capabilities.GetState(Capability) == UI2Capabilities.State.Available;
        }

        /// <summary>Opens the player on a history row. False when it cannot.</summary>
        public static bool TryOpen(string historyId)
        {
            if (!CanOpen(historyId))
            {
                return false;
            }
            opener.OpenReplay(historyId);
            return true;
        }
    }
}
