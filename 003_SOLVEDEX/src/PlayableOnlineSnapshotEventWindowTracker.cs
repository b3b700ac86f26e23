/// <summary>
/// The client's view of the event windows snapshots carry: each window must run in consecutive
/// ids and respect the event contract, and an event is new the first time its id is above every
/// id seen before.
/// </summary>
public sealed class PlayableOnlineSnapshotEventWindowTracker
{
    public uint HighestEventId { get; private set; }

    /// <summary>
    /// Observes one event of a window. False when it does not follow the previous one of the
    /// window, or breaks the contract; eventIsNew tells whether it is seen for the first time.
    /// </summary>
    public bool TryObserve(PlayableOnlineEventFrame evt, uint expectedPreviousEventId, bool firstOfWindow,
        int actorCount, ref bool eventIsNew)
    {
        eventIsNew = false;
        if (!firstOfWindow && evt.EventId != expectedPreviousEventId + 1u) return false;
        if (!PlayableOnlineEventProtocolV11.IsValidCriticalEvent(ref evt, actorCount)) return false;
        if (evt.EventId > HighestEventId)
        {
            HighestEventId = evt.EventId;
            eventIsNew = true;
        }
        return true;
    }

    public void Reset()
    {
        HighestEventId = 0u;
    }
}
