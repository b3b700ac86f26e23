/*
 * Wire records for game snapshots in three formats, V13, V14 and V28, plus the V28 reception
 * verdicts, reject reasons and escalation levels. The V14 actor and disc records extend their V13
 * counterparts with powerup fields. The V14 match record replaces the two fixed scores with
 * per-slot arrays. The V13 frame gathers one tick's match, actor, disc and event data together
 * with the local player's motor and action state.
 */
using UnityEngine;

public struct PlayableOnlineSnapshotActorWireV13
{
    public int Slot;
    public Vector2 Position;
    public float RotationDegrees;
    public Vector2 Velocity;
    public byte ActorState;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public float AimPower;
    public bool CharacterVisible;
    public int HeldDiscCount;
    public uint AckedInputTick;
    public byte RetrieveCharge;
    public byte StatusFlags;
}

public struct PlayableOnlineSnapshotActorWireV14
{
    public int Slot;
    public Vector2 Position;
    public float RotationDegrees;
    public Vector2 Velocity;
    public byte ActorState;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public float AimPower;
    public bool CharacterVisible;
    public int HeldDiscCount;
    public uint AckedInputTick;
    public byte RetrieveCharge;
    public byte StatusFlags;
    public int ActivePowerup;
    public uint PowerupMetadata;
}

/// <summary>
/// Unlike the V13 and V14 actor records, this one carries no Slot and no AckedInputTick, and it
/// adds IsInvulnerable and IsSlimeTiming.
/// </summary>
public struct PlayableOnlineSnapshotActorWireV28
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public byte ActorState;
    public int HeldDiscCount;
    public bool IsDashing;
    public bool IsStunned;
    public bool IsAiming;
    public bool CharacterVisible;
    public bool IsInvulnerable;
    public bool IsSlimeTiming;
    public float AimPower;
    public byte RetrieveCharge;
    public byte StatusFlags;
    public int ActivePowerup;
    public uint PowerupMetadata;
}

/// <summary>
/// HeldDiscCount is a byte here, while the actor records hold it as an int.
/// </summary>
public struct PlayableOnlineSnapshotDecoyWireV14
{
    public uint EntityId;
    public int OwnerSlot;
    public byte ActorState;
    public byte Flags;
    public byte HeldDiscCount;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public int ActivePowerup;
}

public struct PlayableOnlineSnapshotDiscWireV13
{
    public uint EntityId;
    public int OwnerSlot;
    public byte Movement;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public bool CanBePickedUp;
    public bool IsGolden;
}

public struct PlayableOnlineSnapshotDiscWireV14
{
    public uint EntityId;
    public int OwnerSlot;
    public byte Movement;
    public Vector2 Position;
    public Vector2 Velocity;
    public float RotationDegrees;
    public bool CanBePickedUp;
    public bool IsGolden;
    public int DiscPowerup;
    public byte PowerupStateFlags;
    public bool IsMiniDisc;
}

/// <summary>
/// EventStart and EventCount describe a range of events. IncludeMatchBlock says whether the match
/// block goes into the same emission.
/// </summary>
public struct PlayableOnlineSnapshotEmissionPlanV28
{
    public int EventStart;
    public int EventCount;
    public bool IncludeMatchBlock;
}

public struct PlayableOnlineSnapshotMatchWireV13
{
    public byte GameState;
    public int RoundNumber;
    public int Score0;
    public int Score1;
    public int WinnerSlot;
    public uint LatestEventId;
    public uint LatestCriticalEventId;
}

public struct PlayableOnlineSnapshotMatchWireV14
{
    public byte GameState;
    public int RoundNumber;
    /// <summary>
    /// Scores, Suicides and TeamKills are arrays, so copying this struct copies only the
    /// references, and both copies then share the same arrays.
    /// </summary>
    public int[] Scores;
    public byte[] Suicides;
    public byte[] TeamKills;
    public int WinnerSlot;
    public uint LatestEventId;
    public uint LatestCriticalEventId;
}

public struct PlayableOnlineSnapshotPowerupWireV14
{
    public uint EntityId;
    public int Power;
    public Vector2 Position;
    public byte State;
    public byte Flags;
}

/// <summary>
/// The aliases share values with the declared names. They compare equal, they cannot both appear as
/// case labels in one switch, and ToString on such a value may print either name.
/// </summary>
public enum PlayableOnlineSnapshotReceptionVerdictV28 : byte
{
    Accept = 0,
    DiscardAwaitingMatchBlock = 1,
    DiscardAwaitingExactSelf = 2,
    FailAwaitingMatchBlock = 3,
    FailAwaitingExactSelf = 4,
    AcceptComplete = Accept,
    FailMatchBlockMissing = FailAwaitingMatchBlock,
    FailExactSelfMissing = FailAwaitingExactSelf,
}

/// <summary>
/// The values jump from 37 to 64. The aliases at the end reuse existing values, so the switch and
/// ToString rules of the verdict enum apply here too.
/// </summary>
public enum PlayableOnlineSnapshotRejectV28 : byte
{
    /// <summary>
    /// None is zero, so a default-initialised reject field reads as None.
    /// </summary>
    None = 0,
    ActorCount = 1,
    Length = 2,
    Type = 3,
    SnapshotTick = 4,
    Sequence = 5,
    GameState = 6,
    HeaderFlags = 7,
    MatchRound = 8,
    MatchWinner = 9,
    MatchScore = 10,
    ActorState = 11,
    ActorFlags = 12,
    ActorPosition = 13,
    ActorPowerup = 14,
    DiscPage = 15,
    DiscId = 16,
    DiscOwner = 17,
    DiscFlags = 18,
    DiscPosition = 19,
    DiscPowerup = 20,
    PowerupCount = 21,
    PowerupId = 22,
    PowerupInvalid = 23,
    DecoyCount = 24,
    DecoyId = 25,
    DecoyInvalid = 26,
    EventCount = 27,
    EventInvalid = 28,
    EventWatermark = 29,
    DynamicCount = 30,
    DynamicState = 31,
    SelfMotor = 32,
    SelfAction = 33,
    SelfCoherence = 34,
    TrailingBytes = 35,
    WriterCapacity = 36,
    WriterArguments = 37,
    AckAfterClientTick = 64,
    InboxNotCausal = 65,
    DynamicCountPolicy = 66,
    WatermarksDiverge = 67,
    SelfCaptureMissing = 68,
    ExactSelfMissing = SelfCaptureMissing,
    ExactSelfMotorNotAcked = SelfMotor,
    ExactSelfActionNotFinite = SelfAction,
    WireLengthUnsafe = Length,
    NonCriticalWatermarkRequired = EventWatermark,
}

public enum PlayableOnlineSnapshotWireEscalationV28 : byte
{
    None = 0,
    SeatFailClose = 1,
    MatchFailure = 2,
    MatchGlobal = MatchFailure,
}

/// <summary>
/// Actors, Discs and Events are arrays, with separate DiscCount and EventCount fields beside the
/// disc and event arrays. A copy of the frame shares all three arrays with the original.
/// </summary>
public struct PlayableOnlineSnapshotWireFrameV13
{
    public uint SnapshotTick;
    public uint SnapshotSequence;
    public uint ServerTick;
    public PlayableOnlineSnapshotMatchWireV13 Match;
    public PlayableOnlineSnapshotActorWireV13[] Actors;
    public PlayableOnlineSnapshotDiscWireV13[] Discs;
    public int DiscCount;
    public PlayableOnlineEventFrame[] Events;
    public int EventCount;
    public SOLVEDEX.Simulation.Motor.PlayerMotorState SelfMotorState;
    public SOLVEDEX.Simulation.Motor.PlayableOnlineActionState SelfActionState;
}
