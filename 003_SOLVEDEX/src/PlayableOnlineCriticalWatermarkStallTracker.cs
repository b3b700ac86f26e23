/// <summary>
/// Measures how long the presentation waits on a critical-event watermark: a stall opens when a
/// ready snapshot names a critical event the reliable channel has not delivered yet, and it is
/// released when nothing blocks any more or the awaited event has arrived.
/// </summary>
public sealed class PlayableOnlineCriticalWatermarkStallTracker
{
    private bool open;
    private uint watermark;
    private float openedAt;

    /// <summary>
    /// firstBlockedWatermark 0 means no snapshot is blocked. True once, when an open stall is
    /// released, with the watermark it waited for and its length in milliseconds.
    /// </summary>
    public bool Observe(
        uint firstBlockedWatermark,
        uint lastReliableCriticalEventId,
        float now,
        out uint releasedWatermark,
        out double durationMilliseconds)
    {
        releasedWatermark = 0u;
        durationMilliseconds = 0d;
        if (!open)
        {
            if (firstBlockedWatermark != 0u && firstBlockedWatermark > lastReliableCriticalEventId)
            {
                open = true;
                watermark = firstBlockedWatermark;
                openedAt = now;
            }
            return false;
        }
        // A later block behind a higher watermark keeps the same stall going.
        if (firstBlockedWatermark != 0u && firstBlockedWatermark > lastReliableCriticalEventId)
        {
            if (firstBlockedWatermark > watermark)
            {
                watermark = firstBlockedWatermark;
            }
            return false;
        }
        return Close(now, out releasedWatermark, out durationMilliseconds);
    }

    /// <summary>Closes an open stall as failed; false when none is open.</summary>
    public bool Fail(float now, out uint failedWatermark, out double durationMilliseconds)
    {
        failedWatermark = 0u;
        durationMilliseconds = 0d;
        if (!open)
        {
            return false;
        }
        return Close(now, out failedWatermark, out durationMilliseconds);
    }

    public void Reset()
    {
        open = false;
        watermark = 0u;
        openedAt = 0f;
    }

    private bool Close(float now, out uint closedWatermark, out double durationMilliseconds)
    {
        closedWatermark = watermark;
        durationMilliseconds = System.Math.Max(0d, (now - openedAt) * 1000d);
        Reset();
        return true;
    }
}
