public enum PlayableOnlineFloorFamilyV15 : byte
{
    TrapFloor = 1,
    FallingFloor = 2,
    Trap = TrapFloor,
    Falling = FallingFloor,
}

/// <summary>
/// Phases for both floor families. Which phases each family passes through is not set here.
/// </summary>
public enum PlayableOnlineFloorPhaseV15 : byte
{
    Idle = 0,
    Warning = 1,
    Falling = 2,
    Respawning = 3,
    Rising = 4,
    /// <summary>
    /// Fallen comes last numerically but is not necessarily reached after Rising.
    /// </summary>
    Fallen = 5,
    /// <summary>
    /// The runtime's name for the phase in which the floor gives way under the actors on it, the
    /// only phase whose state event may name them as crushed.
    /// </summary>
    NoFloor = Falling,
    /// <summary>The floor gives way: the actors on it are captured as its cause.</summary>
    Collapsing = Falling,
}

public enum PlayableOnlineFloorPresentationActionKindV15 : byte
{
    FloorState = 1,
    ActorFalling = 2,
    PlayerDied = 3,
    /// <summary>A floor phase change to start on the presented floor.</summary>
    StartTransition = FloorState,
}

public struct PlayableOnlineFloorPresentationActionV15
{
    public PlayableOnlineFloorPresentationActionKindV15 Kind;
    public uint EventId;
    public uint EntityId;
    public uint ServerTick;
    /// <summary>
    /// Set for ActorFalling and PlayerDied kinds. FloorState actions are about the floor entity
    /// alone.
    /// </summary>
    public int ActorSlot;
    public PlayableOnlineFloorPhaseV15 Phase;
}

public struct PlayableOnlineFloorPresentationSampleV15
{
    public uint EntityId;
    public uint EventId;
    public uint PhaseStartTick;
    public PlayableOnlineFloorFamilyV15 Family;
    public PlayableOnlineFloorPhaseV15 Phase;
    public float ElapsedSeconds;
    /// <summary>
    /// Progress through the current phase, measured from PhaseStartTick.
    /// </summary>
    public float NormalizedProgress;
}

public struct PlayableOnlineFloorRegistrySlotV15
{
    public PlayableOnlineFloorFamilyV15 Family;
    public int SourceIndex;
    public uint EntityId;
}

public struct PlayableOnlineFloorTransitionV15
{
    public uint EventId;
    public uint EntityId;
    public PlayableOnlineFloorFamilyV15 Family;
    public PlayableOnlineFloorPhaseV15 Phase;
    public uint ServerTick;
    /// <summary>
    /// One bit per actor slot, so eight slots at most.
    /// </summary>
    public byte CausalActorMask;
}
