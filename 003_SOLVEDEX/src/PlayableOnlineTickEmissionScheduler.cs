/// <summary>
/// Which server ticks (60 per second) carry a snapshot for a peer at a given rate: the ticks where
/// the rate's own count moves on, so 30 Hz emits every second tick, 20 Hz every third, and 40 Hz
/// two ticks out of three. 60 Hz and above emit on every tick.
/// </summary>
public static class PlayableOnlineTickEmissionScheduler
{
    public static bool ShouldEmitSnapshotAtTick(int rateHz, uint serverTick)
    {
        if (rateHz <= 0) return false;
        if (rateHz >= PlayableOnlineSnapshotRate.TickRateHz) return true;
        ulong current = (ulong)serverTick * (ulong)rateHz / PlayableOnlineSnapshotRate.TickRateHz;
        ulong previous = serverTick == 0u
            ? ulong.MaxValue
            : (ulong)(serverTick - 1u) * (ulong)rateHz / PlayableOnlineSnapshotRate.TickRateHz;
        return current != previous;
    }
}
