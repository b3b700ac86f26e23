using System;

/// <summary>
/// A bounded first-in first-out queue of critical events: a server peer's outbox of reliable
/// events not yet sent, or the client's inbox of events received but not yet applied. The role
/// names the queue in the logs.
/// </summary>
public sealed class PlayableOnlineCriticalEventQueue
{
    private readonly PlayableOnlineEventFrame[] ring;
    private int head;
    private string role;

    public PlayableOnlineCriticalEventQueue(int capacity, string role)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        ring = new PlayableOnlineEventFrame[capacity];
        this.role = role ?? "queue";
    }

    public int Capacity => ring.Length;
    public int Count { get; private set; }
    public int PeakCount { get; private set; }

    /// <summary>The id of the last event queued, or the anchor a reset set.</summary>
    public uint LastEnqueuedEventId { get; private set; }

    public void AttachRoleDetail(string detail)
    {
        role = role + " " + detail;
    }

    public string DescribeCapacitySaturation()
    {
        return "role=" + role + " count=" + Count + " capacity=" + Capacity +
            " peak=" + PeakCount + " lastEventId=" + LastEnqueuedEventId;
    }

    public bool TryEnqueue(in PlayableOnlineEventFrame frame)
    {
        if (Count == ring.Length) return false;
        ring[(head + Count) % ring.Length] = frame;
        Count++;
        if (Count > PeakCount) PeakCount = Count;
        LastEnqueuedEventId = frame.EventId;
        return true;
    }

    /// <summary>A full queue is a broken contract here, so this throws instead of dropping.</summary>
    public void Enqueue(in PlayableOnlineEventFrame frame)
    {
        if (!TryEnqueue(in frame))
        {
            throw new InvalidOperationException("critical-queue-full " + DescribeCapacitySaturation() +
                " refusedEventId=" + frame.EventId);
        }
    }

    public bool TryPeek(out PlayableOnlineEventFrame frame)
    {
        if (Count == 0)
        {
            frame = default(PlayableOnlineEventFrame);
            return false;
        }
        frame = ring[head];
        return true;
    }

    public bool TryDequeue(out PlayableOnlineEventFrame frame)
    {
        if (!TryPeek(out frame)) return false;
        ring[head] = default(PlayableOnlineEventFrame);
        head = (head + 1) % ring.Length;
        Count--;
        return true;
    }

    /// <summary>
    /// Dequeues the oldest event only once the applied snapshot has reached it, both by server
    /// tick and by event id.
    /// </summary>
    public bool TryDequeueVisible(uint appliedServerTick, uint appliedLatestEventId,
        out PlayableOnlineEventFrame frame)
    {
        if (!TryPeek(out frame) || frame.ServerTick > appliedServerTick ||
            frame.EventId > appliedLatestEventId)
        {
            frame = default(PlayableOnlineEventFrame);
            return false;
        }
        return TryDequeue(out frame);
    }

    /// <summary>
    /// A snapshot is causally valid when every critical event up to its watermark has already
    /// been received; a larger watermark means a gap in the reliable stream.
    /// </summary>
    public bool IsCausallyValidAtSnapshot(uint serverTick, uint criticalWatermark)
    {
        return criticalWatermark <= LastEnqueuedEventId;
    }

    public bool ContainsEntity(uint entityId)
    {
        for (int i = 0; i < Count; i++)
        {
            if (ring[(head + i) % ring.Length].EntityId == entityId) return true;
        }
        return false;
    }

    /// <summary>Drops every queued event, as for a seat that is gone; returns how many.</summary>
    public int DropPendingForAbsence()
    {
        int dropped = Count;
        Array.Clear(ring, 0, ring.Length);
        head = 0;
        Count = 0;
        return dropped;
    }

    /// <summary>
    /// Restarts the stream at the anchor: events past it are dropped, and the anchor becomes the
    /// last queued id. Returns how many were dropped.
    /// </summary>
    public int ResetAnchor(uint anchor)
    {
        int kept = 0;
        int dropped = 0;
        var keep = new PlayableOnlineEventFrame[ring.Length];
        for (int i = 0; i < Count; i++)
        {
            PlayableOnlineEventFrame frame = ring[(head + i) % ring.Length];
            if (frame.EventId > anchor) dropped++;
            else keep[kept++] = frame;
        }
        Array.Clear(ring, 0, ring.Length);
        Array.Copy(keep, ring, kept);
        head = 0;
        Count = kept;
        LastEnqueuedEventId = anchor;
        return dropped;
    }
}
