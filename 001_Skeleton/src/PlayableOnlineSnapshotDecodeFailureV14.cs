/// <summary>
/// v14 snapshot decode failures, carried in the v28 refusal byte after the v28 causes.
/// </summary>
public enum PlayableOnlineSnapshotDecodeFailureV14 : byte
{
    /// <summary>The counts in the snapshot do not add up, such as a dynamic state count the refresh
    /// policy would not emit.</summary>
    ActorAggregate = 71
}
