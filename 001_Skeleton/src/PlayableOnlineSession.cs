/// <summary>
/// Inputs at one tick, quantized to signed bytes, with buttons packed as bits.
/// </summary>
public struct PlayableOnlineCausalEdgeRecord
{
    public uint Tick;
    public sbyte MoveX;
    public sbyte MoveY;
    public sbyte AimX;
    public sbyte AimY;
    public byte Buttons;
}

public struct PlayableOnlineMatchBlockV28
{
    public int RoundNumber;
    public int WinnerSlot;
}

/// <summary>
/// Decides whether a departing peer can be closed right away, or whether critical events past what
/// its last applied snapshot covered still need delivering.
/// </summary>
public struct PlayableOnlinePeerDepartureCausalDecision
{
    public bool ShouldFinalizeImmediately;
    public uint AppliedSnapshotServerTick;
    public uint CoveredCriticalEventId;
    public bool HasUncoveredTerminalSuffix;
}

/// <summary>
/// RetainAndRetry keeps the message for a later attempt. DropBestEffort discards it without error.
/// Fatal and FailPeer escalate to the whole session and to one peer respectively.
/// </summary>
public enum PlayableOnlineSendDisposition : byte
{
    Sent = 0,
    DropBestEffort = 1,
    RetainAndRetry = 2,
    Fatal = 3,
    FailPeer = 4,
}

public enum PlayableOnlineSendLane : byte
{
    Command = 0,
    Snapshot = 1,
    CriticalReliable = 2,
    HeartbeatBestEffort = 3,
    TransitionReliable = 4,
}

/// <summary>
/// Transition periods during which the server's liveness check is handled differently.
/// </summary>
public enum PlayableOnlineServerLivenessWindow : byte
{
    None = 0,
    RoundTransition = 1,
    LevelTransition = 2,
    Opening = 3,
    LeadIn = 4,
    Ordinary = None,
    RoundTransitionPriority = RoundTransition,
    TransitionPriority = LevelTransition,
}

public enum PlayableOnlineServerTickMode : byte
{
    None = 0,
    FixedStep = 1,
    WallClock = 2,
}
