using System;

/// <summary>
/// How the server splits a sample's discs over snapshot pages (protocol 28): a page holds as many
/// discs as fit in the packet beside the actors, the powerup, the decoys, the dynamic states, the
/// exact self state, the match block and the reserved events, between 1 and
/// PlayableOnlineSnapshotWireV28.MaximumDiscsPerPage. No disc still makes one page.
/// </summary>
public static class OnlineDiscPaginationPolicy
{
    public static int PageCapacityForSnapshot(int actorCount, int powerupCount, int decoyCount,
        int dynamicStateCount, int reservedEventCount)
    {
        int room = PlayableOnlineSnapshotWireV28.MaximumPacketBytes
            - PlayableOnlineSnapshotWireV28.HeaderBytes
            - PlayableOnlineSnapshotWireV28.MatchBlockBytes(actorCount)
            - PlayableOnlineSnapshotWireV28.ActorBytes * actorCount
            - 3
            - 1 - PlayableOnlineSnapshotWireV28.PowerupBytes * powerupCount
            - 1 - PlayableOnlineSnapshotWireV28.DecoyBytes * decoyCount
            - 1 - PlayableOnlineEventProtocolV11.EventPayloadBytes(actorCount) * reservedEventCount
            - 3 - PlayableOnlineSnapshotWireV28.DynamicStateBytes * dynamicStateCount
            - PlayableOnlineSnapshotWireV28.SelfBytes
            - PlayableOnlineSnapshotWireV28.ExactMotorBytes
            - PlayableOnlineSnapshotWireV28.ExactActionBytes;
        int capacity = room / PlayableOnlineSnapshotWireV28.DiscBytes;
        return Math.Max(1, Math.Min(PlayableOnlineSnapshotWireV28.MaximumDiscsPerPage, capacity));
    }

    public static int PageCount(int discCount, int pageCapacity)
    {
        if (discCount <= 0) return 1;
        return (discCount + pageCapacity - 1) / pageCapacity;
    }

    public static int PageStart(int discCount, int page, int pageCapacity)
    {
        return Math.Min(Math.Max(0, discCount), page * pageCapacity);
    }

    public static int PageSize(int discCount, int page, int pageCapacity)
    {
        return Math.Max(0, Math.Min(pageCapacity, discCount - PageStart(discCount, page, pageCapacity)));
    }
}
