using SOLVEDEX.Net.Skeleton;

/// <summary>
/// What the client publishes for a tick whose discs came in pages. A complete set is published.
/// Pages before the last are held. When the last page arrives and earlier ones were lost, the
/// tick is published with the last complete disc set if it is at most MaximumCarryOverTicks old
/// and no event ended disc lifetimes since; otherwise the tick is dropped.
/// </summary>
public static class OnlineDiscPageCarryOverPolicy
{
    public const uint MaximumCarryOverTicks = 30u;

    public static bool IsFinalPage(int totalCount, int pageStart, int pageCount)
    {
        return pageStart + pageCount >= totalCount;
    }

    /// <summary>Events after which a retained disc set may name discs that no longer exist.</summary>
    public static bool EndsDiscLifetime(PlayableOnlineEventType type)
    {
        switch (type)
        {
            case PlayableOnlineEventType.RoundStarted:
            case PlayableOnlineEventType.RoundEnded:
            case PlayableOnlineEventType.MatchEnded:
            case PlayableOnlineEventType.DiscExploded:
            case PlayableOnlineEventType.DiscMultiBurst:
                return true;
            default:
                return false;
        }
    }

    public static OnlineDiscPagePublication Resolve(OnlineDiscPageAssemblyDisposition disposition,
        bool finalPage, bool hasRetainedDiscs, uint retainedSnapshotTick, uint snapshotTick)
    {
        if (disposition == OnlineDiscPageAssemblyDisposition.Complete)
            return OnlineDiscPagePublication.PublishAssembled;
        if (!finalPage)
            return OnlineDiscPagePublication.WaitForMorePages;
        if (hasRetainedDiscs && retainedSnapshotTick < snapshotTick &&
            snapshotTick - retainedSnapshotTick <= MaximumCarryOverTicks)
            return OnlineDiscPagePublication.CarryOverLastComplete;
        return OnlineDiscPagePublication.DropTick;
    }
}
