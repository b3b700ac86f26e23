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
/// <summary>
/// What a sender does with a transport status. Each lane's callers use their own names for the
/// same five outcomes, so those names are aliases of the declared values.
/// </summary>
public enum PlayableOnlineSendDisposition : byte
{
    Sent = 0,
    DropBestEffort = 1,
    RetainAndRetry = 2,
    Fatal = 3,
    FailPeer = 4,
    /// <summary>A message dropped because it could not be written, so it never reached a send.</summary>
    DropUnsubmittedMessage = 5,
    Proceed = Sent,
    Send = Sent,
    Commit = Sent,
    SendMessage = Sent,
    Accepted = Sent,
    Drop = DropBestEffort,
    DropAndContinue = DropBestEffort,
    RetryLater = RetainAndRetry,
    Defer = RetainAndRetry,
    DeferredFlowControl = RetainAndRetry,
    DeferredCapacity = RetainAndRetry,
    NeedsSessionCycle = RetainAndRetry,
    FailAbsentPeerOrTransientBacklog = FailPeer,
    SendStateRejected = FailPeer,
    AbsorbPeerScoped = FailPeer,
    RecoverPeerScopedFailure = FailPeer,
    LocalSendContractDefect = Fatal,
}

public enum PlayableOnlineSendLane : byte
{
    Command = 0,
    Snapshot = 1,
    CriticalReliable = 2,
    HeartbeatBestEffort = 3,
    TransitionReliable = 4,
    /// <summary>Best-effort messages carried on the reliable control pipeline.</summary>
    BestEffort = 5,
    ServerNotice = 6,
    ServerNoticeReliable = 7,
    ControlSeatHandback = 8,
    InstantControl = 9,
    ControlReliable = 10,
    /// <summary>Sends to a connection that holds no seat: a waiting or closing connection.</summary>
    Dead = 11,
    InputCommand = Command,
    SimulationSnapshot = Snapshot,
    CriticalEvent = CriticalReliable,
    ControlHeartbeat = HeartbeatBestEffort,
    ReliableTransition = TransitionReliable,
}

/// <summary>
/// Transition periods during which the server's liveness check is handled differently.
/// </summary>
public enum PlayableOnlineServerLivenessWindow : byte
{
    None = 0,
    RoundTransition = 1,
    LevelTransition = 2,
    Ordinary = None,
    LeadIn = RoundTransition,
    RoundTransitionPriority = RoundTransition,
    Opening = LevelTransition,
    TransitionPriority = LevelTransition,
}

public enum PlayableOnlineServerTickMode : byte
{
    None = 0,
    FixedStep = 1,
    WallClock = 2,
}
