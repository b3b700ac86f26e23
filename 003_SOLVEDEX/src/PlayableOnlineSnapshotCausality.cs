using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Causality rules between snapshots, events, input acknowledgements and the client's own
/// timeline.
/// </summary>
public static class PlayableOnlineSnapshotCausality
{
    /// <summary>The authoritative changes that make the input phase of a state ambiguous.</summary>
    public const PlayerMotorContaminationFlags RestoreAmbiguousFlags =
        PlayerMotorContaminationFlags.AuthoritativeEvent |
        PlayerMotorContaminationFlags.ReplayTeleport |
        PlayerMotorContaminationFlags.MovingContactCorrectionRendered;

    /// <summary>
    /// A state changed by an authoritative event, a replayed teleport or a rendered moving
    /// contact correction cannot reseed prediction: its inputs cannot be attributed.
    /// </summary>
    public static bool ShouldSkipPredictionRestore(PlayerMotorContaminationFlags contaminationFlags)
    {
        return (contaminationFlags & RestoreAmbiguousFlags) != 0;
    }

    /// <summary>A buffered input may be retried while it is no older than the allowed delay.</summary>
    public static bool IsBufferedInputRetryLive(float elapsedSeconds, float maximumDelaySeconds)
    {
        return elapsedSeconds >= 0f && elapsedSeconds <= maximumDelaySeconds;
    }

    /// <summary>
    /// The events a snapshot carries are real, in increasing id order, none later than the
    /// snapshot's tick or past its watermarks, with slots within the roster or none.
    /// </summary>
    public static bool IsEventWindowCoherent(PlayableOnlineEventFrame[] events, int count,
        uint serverTick, uint latestEventId, uint latestCriticalEventId, int actorCount)
    {
        if (latestCriticalEventId > latestEventId || count < 0) return false;
        if (count > 0 && (events == null || events.Length < count)) return false;
        uint previous = 0u;
        for (int i = 0; i < count; i++)
        {
            PlayableOnlineEventFrame evt = events[i];
            if (evt.EventId == 0u || evt.EventId <= previous || evt.EventId > latestEventId ||
                IsTickAfter(evt.ServerTick, serverTick) ||
                evt.SubjectSlot < -1 || evt.SubjectSlot >= actorCount ||
                evt.OtherSlot < -1 || evt.OtherSlot >= actorCount)
            {
                return false;
            }
            previous = evt.EventId;
        }
        return true;
    }

    /// <summary>
    /// A seat's captured motor state may not be ahead of the input it acknowledges, and its
    /// action state must hold finite values.
    /// </summary>
    public static bool IsAckMotorAndActionCoherent(uint ackedInputTick, in PlayerMotorState motor,
        PlayableOnlineActionState action)
    {
        return !IsTickAfter(motor.fixedTick, ackedInputTick) && action.HasFiniteValues();
    }

    /// <summary>
    /// A peer departure is applied once a match snapshot covers every critical event up to the
    /// departure's watermark; until then it stays pending.
    /// </summary>
    public static PlayableOnlinePeerDepartureCausalDecision ResolvePeerDeparture(bool departurePending,
        uint departureCriticalWatermark, bool hasMatchSnapshot, uint latestSnapshotServerTick,
        uint latestSnapshotCriticalEventId)
    {
        bool covered = hasMatchSnapshot && latestSnapshotCriticalEventId >= departureCriticalWatermark;
        return new PlayableOnlinePeerDepartureCausalDecision
        {
            ShouldFinalizeImmediately = departurePending && covered,
            AppliedSnapshotServerTick = latestSnapshotServerTick,
            CoveredCriticalEventId = covered ? departureCriticalWatermark : latestSnapshotCriticalEventId,
            HasUncoveredTerminalSuffix = departurePending && !covered
        };
    }

    private static bool IsTickAfter(uint tick, uint reference)
    {
        return unchecked((int)(tick - reference)) > 0;
    }
}
