/*
 * Declares the contracts and plain data that connect the online match layer to its observers and
 * presenters. IMatchTraceWorld is read through a seat count, byte masks and Try-style lookups with
 * out values. INetInputSinkTraceObserver and IOnlineCombatObserver receive callbacks that carry
 * large structs by readonly reference. The presenter interfaces take slot numbers, kinds and
 * strings. The structs below are field bags with no behaviour, so any rule about their values
 * lives in the code that fills and reads them.
 */
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

public interface IMatchTraceWorld
{
    int SeatCount { get; }
    uint SeatPresence(int seat);
    /// <summary>
    /// As a byte, each of these two masks has room for eight bits.
    /// </summary>
    byte BotControlledMask { get; }
    byte AnnouncedTakeoverMask { get; }
    /// <summary>
    /// C# requires each TryGet member to assign its out values on every return, including a failed
    /// one; only the bool result tells the caller whether those values came from a found entry.
    /// </summary>
    bool TryGetDiscEntity(int instanceId, out uint entity);
    bool TryGetPickupEntity(int instanceId, out uint entity);
    bool TryGetDecoyEntity(int instanceId, out uint entity);
    bool TryGetWireActor(int seat, out uint ackedInputTick, out uint teleportTargetDisc);
    bool TryGetNet(int seat, out ushort srttMs, out ushort rttVarMs, out byte targetDepth);
}

public interface INetInputSinkTraceObserver
{
    /// <summary>
    /// frame and record are in parameters, passed by readonly reference, so the structs are not
    /// copied on each call and the observer cannot assign to them.
    /// </summary>
    void OnInputFrameAccepted(int seat, uint clientTick, in NetProtocol.InputFrame frame, byte rank);
    void OnCausalEdgeAdmitted(int seat, in PlayableOnlineCausalEdgeRecord record, byte origin, byte rank, uint commandTick);
    void OnCommandApplied(int seat, NetInputCommandApplyDisposition disposition);
    void OnFixedStep(int seat, in NetInputSinkTraceStep step);
}

public interface IOnlineCombatObserver
{
    /// <summary>
    /// The in modifier blocks writes to the snapshot's own fields but not to the arrays they
    /// reference, so an observer that changes an element of Actors or Discs changes it for the
    /// caller too.
    /// </summary>
    void ObserveCombatSnapshot(PlayableOnlineMatchBootstrap source, PlayableOnlineRuntime runtime, GameManager game, uint rematchEpoch, in PlayableOnlineSnapshotFrame snapshot);
    void ObserveCombatEvent(PlayableOnlineMatchBootstrap source, in PlayableOnlineEventFrame evt);
    void RearmCombatObservation(PlayableOnlineMatchBootstrap source, uint anchor);
    void ForgetCombatObservation(PlayableOnlineMatchBootstrap source);
}

public interface IOnlineCreateFailurePresenter
{
    bool PresentOnlineOperationFailure(bool create, long statusCode, string serviceError);
    void PresentCreateRetry(int attempt, long statusCode, string serviceError);
}

public interface IOnlineSeatNamePresenter
{
    void RetainSignedSeatName(int slot, string signedName);
}

public interface IOnlineSeatNoticePresenter
{
    bool PresentSeatNotice(OnlineSeatNoticeKind kind, int slot);
}

public interface IOnlineSessionPresenter
{
    bool PresentSessionAnnouncement(OnlineSessionAnnouncementKind kind, string reason, string message);
    bool PresentRematchLobby(int localSlot, string sessionCode);
    bool PresentMatchMenu();
    bool DismissMatchOverlays(string reason);
    bool PresentMainMenu(string reason);
    bool PresentStaleShell(string reasonCode, int expectedProtocolVersion);
}

public enum NetInputCommandApplyDisposition : byte
{
    Admitted = 0,
    Backpressured = 1,
    Rejected = 2,
    FailClosed = 3,
}

/// <summary>
/// The Front-prefixed fields and the unprefixed AimX, AimY, AimExplicit, ThrowHeld and Wave are
/// separate fields, and nothing in this struct keeps the two groups equal.
/// </summary>
public struct NetInputSinkTraceStep
{
    public bool Consumed;
    public uint ConsumedTick;
    public Vector2 ConsumedMove;
    public bool Purged;
    public bool Armed;
    public uint FrontTick;
    public byte FrontButtons;
    public float FrontAimX;
    public float FrontAimY;
    public bool FrontAimExplicit;
    public bool FrontAimChanged;
    public bool FrontThrowHeld;
    public bool FrontWave;
    public int Depth;
    public float AimX;
    public float AimY;
    public bool AimExplicit;
    public bool ThrowHeld;
    public bool Wave;
}

public enum OnlineSeatNoticeKind
{
    BotTookOver = 0,
    SeatRestored = 1,
}

public enum OnlineSessionAnnouncementKind
{
    Failure = 0,
    Notice = 1,
    JoinRefused = 2,
    /// <summary>The session was lost (server unreachable, connection dropped).</summary>
    Loss = 3,
}

public struct PlayableOnlineActorFrame
{
    public int Slot;
    public Vector2 Position;
    public float RotationDegrees;
    public Vector2 Velocity;
    public Actor.ActorState ActorState;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public float AimPower;
    public bool CharacterVisible;
    public int HeldDiscCount;
    public uint AckedInputTick;
    public byte RetrieveCharge;
    public byte StatusFlags;
    /// <summary>
    /// PowerupType is a [Flags] enum, so this field can hold several bits at once; test it with a
    /// bit mask rather than with ==.
    /// </summary>
    public PowerupType ActivePowerup;
    public byte ReversePowerupTimer;
    public int DisguiseIndex;
    public byte DisguiseSeed;
    public float CounterchargeRemaining;
    public bool RescueSpentThisRound;
    public bool DecoySpentThisRound;
    public float ReviveProgressNormalized;
    public uint TeleportTargetDiscId;
    public bool IsInvulnerable;
    public bool IsSlimeTiming;
    /// <summary>The actor's melee grab window is open; GrabRange is its reach.</summary>
    public bool CanGrabDisc;
    public float GrabRange;
}

public struct PlayableOnlineDiscFrame
{
    public uint EntityId;
    public int OwnerSlot;
    public Projectile.Movement Movement;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public bool CanBePickedUp;
    public bool IsGolden;
    public PowerupType DiscPowerup;
    public bool IsMiniDisc;
    public byte PowerupTrailFlags;
    public bool BankShotSpent;
}

public struct PlayableOnlineLevelTransition
{
    public uint Epoch;
    public int RoundNumber;
    public byte MapId;
    public uint RoundSeed;
}

public struct PlayableOnlinePredictedInputPresentation
{
    public uint InputTick;
    public byte Buttons;
    public bool ThrowHeldPreviousTick;
    public bool DashAcceptedMirror;
    public Vector2 Move;
    public Vector2 Aim;
    public bool HasPredictedPositionAtInputTick;
    public Vector2 PredictedPositionAtInputTick;
    public float AttackLatchedAt;
    public int AttackLatchedFrame;
    public float ThrowLatchedAt;
    public int ThrowLatchedFrame;
}

/// <summary>
/// Copying this struct copies the array references, not the arrays, so two copies share Actors,
/// Discs and the other arrays, and a change made through one shows in the other.
/// </summary>
public struct PlayableOnlineSnapshotFrame
{
    public uint SnapshotTick;
    public uint SnapshotSequence;
    public uint ServerTick;
    public PlayableOnlineMatchFrame Match;
    public PlayableOnlineActorFrame[] Actors;
    public PlayableOnlineDiscFrame[] Discs;
    /// <summary>
    /// DiscTotalCount and DiscPageStart are stored apart from Discs, and nothing here ties them to
    /// Discs.Length, so index the array by its own length.
    /// </summary>
    public int DiscTotalCount;
    public int DiscPageStart;
    public PlayableOnlineSnapshotPowerupWireV14[] Powerups;
    public PlayableOnlineSnapshotDecoyWireV14[] Decoys;
    public PlayableOnlineEventFrame[] Events;
    public int DynamicTotalCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
    /// <summary>
    /// Nothing here keeps DynamicStateCount equal to DynamicStates.Length or to DynamicTotalCount
    /// either.
    /// </summary>
    public int DynamicStateCount;
    public SOLVEDEX.Simulation.Motor.PlayerMotorState SelfMotorState;
    public uint SelfTeleportTargetDiscId;
    public SOLVEDEX.Simulation.Motor.PlayableOnlineActionState SelfActionState;
    /// <summary>
    /// These internal fields can be read and set only from code inside this assembly.
    /// </summary>
    internal double RawReceivedAtSeconds;
    internal SOLVEDEX.Simulation.Motor.PlayerMotorState[] CapturedMotorStates;
    internal SOLVEDEX.Simulation.Motor.PlayableOnlineActionState[] CapturedActionStates;
    internal PlayableOnlineDynamicStateWireV14[] CapturedDynamicRegistryStates;
    internal int CapturedDynamicRegistryStateCount;
    internal uint DynamicRegistryGeneration;
}
