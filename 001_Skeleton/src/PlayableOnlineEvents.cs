/// <summary>
/// One record shared by every PlayableOnlineEventType. Which State* fields carry meaning depends on
/// Type.
/// </summary>
public struct PlayableOnlineEventFrame
{
    public uint EventId;
    public PlayableOnlineEventType Type;
    public uint ServerTick;
    /// <summary>
    /// Input tick that caused the event, kept apart from the server tick at which it was applied.
    /// </summary>
    public uint CausalInputTick;
    public int SubjectSlot;
    public int OtherSlot;
    public uint EntityId;
    /// <summary>
    /// Per-slot arrays; they may be null on event types that carry no score data.
    /// </summary>
    public int[] Scores;
    public byte[] Suicides;
    public byte[] TeamKills;
    public int RoundNumber;
    public byte StateCode;
    public float StateX;
    public float StateY;
    public float StateValue;
    public float StatePositionX;
    public float StatePositionY;
    public float StateVector0X;
    public float StateVector0Y;
    public float StateVector1X;
    public float StateVector1Y;
    public int StateData;
}

public enum PlayableOnlineEventType : byte
{
    RoundStarted = 1,
    DiscThrown = 2,
    DiscRicochet = 3,
    DiscPickedUp = 4,
    PlayerDied = 5,
    PlayerRespawned = 6,
    RoundEnded = 7,
    MatchEnded = 8,
    PlayerAttacked = 9,
    ObstacleStateChanged = 10,
    LevelBoundaryShrinkStarted = 11,
    LevelBoundaryShrinkStopped = 12,
    MeleeClash = 13,
    DiscTeleported = 14,
    PowerupSpawned = 15,
    PowerupCollected = 16,
    PowerupDestroyed = 17,
    DiscExploded = 18,
    DiscMultiBurst = 19,
    PlayerTeleported = 20,
    FloorStateChanged = 21,
    /// <summary>
    /// BotControlled and SeatRestored refer to a player seat changing between bot control and
    /// restored control.
    /// </summary>
    BotControlled = 22,
    SeatRestored = 23,
    MatchStarted = 24,
    DashStarted = 25,
    ScoreChanged = 26,
    PauseState = 27,
    ControlIntent = 28,
    PassRejected = 32,
    StunCollision = 33,
    CarrierDetached = 34,
    DiscCaught = 35,
    DiscEvaluated = 36,
    DiscDropped = 37,
    GrappleFired = 38,
    Bounce = DiscRicochet,
    DiscPickup = DiscPickedUp,
    DiscCollected = DiscPickedUp,
    DiscTeleport = DiscTeleported,
    BoundaryShrink = LevelBoundaryShrinkStarted,
    BoundaryShrinkStop = LevelBoundaryShrinkStopped,
    AttackWindupStarted = PlayerAttacked,
    GameOver = MatchEnded,
    /// <summary>The attack a seat starts, whether a bot or a human drives it.</summary>
    BotAction = PlayerAttacked,
    WorldState = ObstacleStateChanged,
    FloorState = FloorStateChanged,
    /// <summary>A player killed by a disc: a death whose entity is the disc.</summary>
    DiscDeath = PlayerDied,
    /// <summary>A floor state that can crush the actors it names: the floor state event.</summary>
    MovingFloorCrush = FloorStateChanged,
    Death = PlayerDied,
    Respawn = PlayerRespawned,
    Teleport = PlayerTeleported,
    Attack = PlayerAttacked,
    Throw = DiscThrown,
    DiscCatch = DiscPickedUp,
    /// <summary>The disc leaves its carrier's path; Throw is the thrower's own animation.</summary>
    DiscRelease = 40,
    PickupExpiredBeforeClaim = 41,
}

public enum PlayableOnlineMeleeFeedbackState : byte
{
    MeleeClash = 0,
    DiscBlocked = 1,
    MeleeBlocked = 2,
    ShieldHit = 3,
    DashSlam = 4,
    Disarmed = 5,
    /// <summary>No feedback state: the event carries none.</summary>
    None = 255,
    Shield = ShieldHit,
    Dash = DashSlam,
    Disarm = Disarmed,
    MeleeDeflected = 6,
}

public enum PlayableOnlinePlayerTeleportState : byte
{
    Powerup = 0,
    Teleportal = 1,
}

public enum PlayableOnlinePowerupDestroyReason : byte
{
    /// <summary>
    /// Starts at 1; 0 is not a listed reason.
    /// </summary>
    Collected = 1,
    Hazard = 2,
    Explosion = 3,
    MovingObstacle = 4,
    RoundCleanup = 5,
}
