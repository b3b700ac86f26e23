using SOLVEDEX.Net.Skeleton;

/// <summary>
/// The server's 60 Hz tick counter. Ticks are reserved either one per physics step (fixed-step
/// driven) or, while the authoritative simulation is stopped, from the wall clock, at most a
/// given number per frame. A snapshot is due on every tick that is a multiple of the tick rate
/// divided by the snapshot rate.
/// </summary>
public sealed class PlayableOnlineServerTickClock
{
    private const int TickRateHz = 60;
    private const double TickSeconds = 1.0 / TickRateHz;

    private int snapshotIntervalTicks = 1;
    private uint serverTick;
    private double wallClockAccumulator;
    private int wallClockTicksPending;
    private bool lastFixedStepDriven = true;

    public uint ServerTick => serverTick;

    public PlayableOnlineServerTickClock(int snapshotRateHz)
    {
        Reset(snapshotRateHz);
    }

    public void Reset(int snapshotRateHz)
    {
        snapshotIntervalTicks = snapshotRateHz > 0 && snapshotRateHz < TickRateHz ? TickRateHz / snapshotRateHz : 1;
        serverTick = 0U;
        wallClockAccumulator = 0d;
        wallClockTicksPending = 0;
        lastFixedStepDriven = true;
    }

    /// <summary>
    /// Plans this frame's wall-clock ticks. While fixed steps drive the clock nothing is planned
    /// and the accumulator is emptied; otherwise whole ticks past the maximum are dropped.
    /// </summary>
    public PlayableOnlineWallClockSchedule ScheduleWallClockFrame(bool fixedStepDriven, float unscaledDeltaSeconds, int maximumTicks)
    {
        var schedule = new PlayableOnlineWallClockSchedule { ModeChanged = fixedStepDriven != lastFixedStepDriven };
        lastFixedStepDriven = fixedStepDriven;
        wallClockTicksPending = 0;
        if (fixedStepDriven)
        {
            wallClockAccumulator = 0d;
            return schedule;
        }
        if (unscaledDeltaSeconds > 0f)
            wallClockAccumulator += unscaledDeltaSeconds;
        int due = (int)System.Math.Floor(wallClockAccumulator / TickSeconds);
        wallClockAccumulator -= due * TickSeconds;
        int taken = System.Math.Min(due, System.Math.Max(0, maximumTicks));
        schedule.TickCount = taken;
        schedule.DroppedTicks = due - taken;
        schedule.DroppedPendingSeconds = schedule.DroppedTicks * TickSeconds;
        wallClockTicksPending = taken;
        return schedule;
    }

    public bool TryTakeWallClockTick(out PlayableOnlineServerTickReservation reservation)
    {
        if (wallClockTicksPending <= 0)
        {
            reservation = default;
            return false;
        }
        wallClockTicksPending--;
        reservation = Reserve();
        return true;
    }

    /// <summary>Reserves the tick of one physics step; none while the wall clock drives the ticks.</summary>
    public bool TryReserveFixedStep(bool fixedStepDriven, out PlayableOnlineServerTickReservation reservation)
    {
        if (!fixedStepDriven)
        {
            reservation = default;
            return false;
        }
        reservation = Reserve();
        return true;
    }

    private PlayableOnlineServerTickReservation Reserve()
    {
        serverTick++;
        return new PlayableOnlineServerTickReservation
        {
            ServerTick = serverTick,
            EmitSnapshot = serverTick % (uint)snapshotIntervalTicks == 0U
        };
    }
}
