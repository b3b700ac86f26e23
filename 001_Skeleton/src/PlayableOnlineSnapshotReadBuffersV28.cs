/// <summary>
/// Arrays a client reuses to read snapshot pages (PlayableOnlineSnapshotWireV28.TryRead); the
/// frame read last points into them until the next read, so the reader copies what it keeps.
/// </summary>
public sealed class PlayableOnlineSnapshotReadBuffersV28
{
    public readonly int[] PackedScores = new int[PlayableOnlineSnapshotWireV28.MaximumActors];
    public readonly PlayableOnlineSnapshotActorWireV28[] Actors =
        new PlayableOnlineSnapshotActorWireV28[PlayableOnlineSnapshotWireV28.MaximumActors];
    public readonly PlayableOnlineSnapshotDiscWireV14[] Discs =
        new PlayableOnlineSnapshotDiscWireV14[PlayableOnlineSnapshotWireV28.MaximumDiscsPerPage];
    public readonly PlayableOnlineSnapshotPowerupWireV14[] Powerups =
        new PlayableOnlineSnapshotPowerupWireV14[PlayableOnlineSnapshotWireV28.MaximumPowerups];
    public readonly PlayableOnlineSnapshotDecoyWireV14[] Decoys =
        new PlayableOnlineSnapshotDecoyWireV14[PlayableOnlineSnapshotWireV28.MaximumDecoys];
    public readonly PlayableOnlineEventFrame[] Events =
        new PlayableOnlineEventFrame[PlayableOnlineSnapshotWireV28.MaximumEvents];
    public readonly PlayableOnlineDynamicStateWireV14[] DynamicStates =
        new PlayableOnlineDynamicStateWireV14[byte.MaxValue];
}
