namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The matchmade lobby this server process was started for: its roster and its presentation
    /// window. A process without matchmaking stays inert and runs a custom lobby; an invalid one
    /// refuses to boot.
    /// </summary>
    public sealed class MatchmakingLobbyEnvironment
    {
        private static readonly MatchmakingLobbyEnvironment Inert =
            new MatchmakingLobbyEnvironment(MatchmakingLobbyArmamentState.Inert, null, null, 0);

        private static MatchmakingLobbyEnvironment current = Inert;

        private MatchmakingLobbyEnvironment(
            MatchmakingLobbyArmamentState state,
            string failureReason,
            MatchmadeRoster roster,
            int presentationSeconds)
        {
            State = state;
            FailureReason = failureReason;
            Roster = roster;
            PresentationSeconds = presentationSeconds;
        }

        public static MatchmakingLobbyEnvironment Current
        {
            get { return current; }
        }

        public MatchmakingLobbyArmamentState State { get; }

        public bool IsArmed
        {
            get { return State == MatchmakingLobbyArmamentState.Armed; }
        }

        public string FailureReason { get; }

        /// <summary>Null unless armed.</summary>
        public MatchmadeRoster Roster { get; }

        public int PresentationSeconds { get; }
    }
}
