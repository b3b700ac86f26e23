namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// When a match log checkpoint is taken: on a heartbeat, periodically (each round), with the
    /// result, or at a fatal exit.
    /// </summary>
    public enum MatchLogCheckpointKind
    {
        Heartbeat,
        Periodic,
        Result,
        Fatal
    }
}
