/// <summary>
/// One captured server tick as the snapshot outbox owns it: copies of the capture's arrays, valid
/// up to their counts (actor-indexed arrays have exactly one entry per actor), which stay the
/// outbox's own until the sample leaves it.
/// </summary>
public sealed class PlayableOnlineOwnedSnapshotSample<TMatch, TActor, TDisc, TMotor, TAction, TEvent>
{
    public uint ServerTick;
    public TMatch Metadata;
    public TActor[] Actors;
    public TDisc[] Discs;
    public int DiscCount;
    public TMotor[] MotorStates;
    public TAction[] ActionStates;
    public TEvent[] Events;
    public int EventCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
    public int DynamicStateCount;
    public int DynamicTotalCount;
    public PlayableOnlineSnapshotPowerupWireV14[] Powerups;
    public int PowerupCount;
    public PlayableOnlineSnapshotDecoyWireV14[] Decoys;
    public int DecoyCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicRegistryStates;
    public int DynamicRegistryStateCount;
    public uint DynamicRegistryGeneration;
}
