/// <summary>
/// The prefix of critical events the local path echo must have seen: the watermark snapshots
/// announce, the newest event received and the newest event applied. Ids are compared with
/// wrap-around, as ticks are.
/// </summary>
public sealed class PlayableOnlineLocalPathEchoCriticalPrefix
{
    private uint announcedEventId;
    private uint receivedEventId;
    private uint appliedEventId;

    public uint AppliedEventId => appliedEventId;

    /// <summary>An announced critical event that has not been applied yet.</summary>
    public bool HasPending => IsAfter(announcedEventId, appliedEventId);

    /// <summary>Records the snapshot's watermark; true when it announces an event not seen announced before.</summary>
    public bool ObserveAnnounced(uint watermark)
    {
        if (!IsAfter(watermark, announcedEventId))
            return false;
        announcedEventId = watermark;
        return true;
    }

    /// <summary>True the first time a reliable event newer than every received one arrives.</summary>
    public bool ObserveReceived(uint eventId)
    {
        if (!IsAfter(eventId, receivedEventId))
            return false;
        receivedEventId = eventId;
        if (IsAfter(eventId, announcedEventId))
            announcedEventId = eventId;
        return true;
    }

    public void ObserveApplied(uint eventId)
    {
        if (IsAfter(eventId, appliedEventId))
            appliedEventId = eventId;
    }

    private static bool IsAfter(uint left, uint right)
    {
        return unchecked((int)(left - right)) > 0;
    }
}
