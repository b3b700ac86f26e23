using System;

/// <summary>
/// The client's presentation playhead for remote state. In fixed mode it trails the newest
/// snapshot by two snapshot intervals (1.5 in lean mode). In adaptive mode it keeps a cushion
/// sized from the recent arrivals: each ready snapshot's lag (arrival time in ticks minus its
/// server tick) goes into a window, and the cushion is the lags' spread at the estimator's
/// percentile (Historique) or the spread of the newest lags (Retard), plus a safety margin, never
/// below the floor of snapshot intervals nor above the cap. The playhead then runs slightly fast
/// or slow until it sits on that cushion; a local hitch or a jump in the server's ticks restarts it.
/// Ticks are server ticks, 60 per second.
/// </summary>
public sealed class PlayableOnlineAdaptivePresentationClock
{
    public const double TicksPerSecond = 60d;
    public const double FixedDelayIntervals = 2d;
    public const double LeanFixedDelayIntervals = 1.5d;
    public const double MaximumDelayIntervals = 8d;
    public const double LagPercentile = 0.97d;
    public const int ArrivalWindowSize = 120;
    public const int NewestLagCount = 12;
    /// <summary>A local frame this long restarts the playhead instead of catching up.</summary>
    public const double HitchSeconds = 0.25d;
    /// <summary>A server tick gap this large (or any step back) is a discontinuity.</summary>
    public const uint DiscontinuityTicks = 120u;
    public const double CatchUpRate = 1.05d;
    public const double SlowDownRate = 0.95d;
    /// <summary>Ticks the effective delay may stray from the target before the rate changes.</summary>
    public const double RateDeadbandTicks = 0.5d;
    /// <summary>The cushion cap with the 20 Hz lever: one 20 Hz interval.</summary>
    public const double Cap20HzTicks = TicksPerSecond / 20d;

    private readonly double[] lagTicks = new double[ArrivalWindowSize];
    private readonly double[] jitterMilliseconds = new double[ArrivalWindowSize];
    private readonly double[] sortScratch = new double[ArrivalWindowSize];
    private int lagCount;
    private int lagNext;
    private int jitterCount;
    private int jitterNext;

    private int configuredRateHz;
    private bool hasArrival;
    private uint lastSequence;
    private uint lastServerTick;
    private double lastReceivedAt;
    private double observedIntervalTicks;
    private int lastRoundedObservedHz;

    private bool hasPlayhead;
    private double renderTick;
    private double previousTarget = -1d;
    private bool degraded;
    private bool fractionalCushion;
    private bool cap20Hz;

    public PlayableOnlineAdaptivePresentationClock(double now, int snapshotRateHz, bool leanMode)
    {
        FloorSnapshotIntervals = 1d;
        CushionEstimator = PlayableOnlineCushionEstimator.Historique;
        LeanModeEnabled = leanMode;
        ConfigureSnapshotRate(snapshotRateHz, now);
    }

    public double SnapshotIntervalTicks { get; private set; }
    public double ObservedSnapshotRateHz { get; private set; }
    public bool SnapshotCadenceChanged { get; private set; }
    public bool LeanModeEnabled { get; private set; }
    public PlayableOnlineCushionEstimator CushionEstimator { get; private set; }
    public double CushionSafetyMarginMilliseconds { get; private set; }
    public double FloorSnapshotIntervals { get; private set; }
    public double StatisticalTargetTicks { get; private set; }
    public double ArrivalJitterP95Milliseconds { get; private set; }
    public double NewestLagSpreadTicks { get; private set; }
    public double TargetDelayTicks { get; private set; }

    /// <summary>The typical time between two arrivals, in ticks.</summary>
    public double ArrivalQuantumTicks => observedIntervalTicks > 0d ? observedIntervalTicks : SnapshotIntervalTicks;

    public double FixedDelayTicks => Math.Max(MinimumDelayTicks,
        (LeanModeEnabled ? LeanFixedDelayIntervals : FixedDelayIntervals) * SnapshotIntervalTicks);

    public double MinimumDelayTicks => FloorSnapshotIntervals * SnapshotIntervalTicks
        + CushionSafetyMarginMilliseconds * TicksPerSecond / 1000d;

    public double MaximumDelayTicks
    {
        get
        {
            double maximum = MaximumDelayIntervals * SnapshotIntervalTicks;
            if (cap20Hz)
            {
                maximum = Math.Min(maximum, Cap20HzTicks);
            }
            return Math.Max(MinimumDelayTicks, maximum);
        }
    }

    /// <summary>The cushion cannot shrink further: the target sits on the floor (on whole ticks, its ceiling).</summary>
    public bool CushionAtFloor => TargetDelayTicks <= (fractionalCushion
        ? MinimumDelayTicks
        : Math.Ceiling(MinimumDelayTicks - 1e-9)) + 1e-6;

    /// <summary>Unset means on; "1" and "0" turn the switch on and off.</summary>
    public static bool TryParseSwitch(string value, out bool enabled)
    {
        enabled = true;
        if (value == null)
        {
            return true;
        }
        switch (value.Trim())
        {
            case "1":
                return true;
            case "0":
                enabled = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>The lean cushion switch: "1" and "0", unset meaning lean.</summary>
    public static bool TryParseLeanSwitch(string value, out bool lean)
    {
        return TryParseSwitch(value, out lean);
    }

    public void ConfigureSnapshotRate(int snapshotRateHz, double now)
    {
        configuredRateHz = Math.Max(1, snapshotRateHz);
        SnapshotIntervalTicks = TicksPerSecond / configuredRateHz;
        ObservedSnapshotRateHz = configuredRateHz;
        lastRoundedObservedHz = configuredRateHz;
        Reset(now, false);
    }

    public void ConfigureLeanMode(bool enabled, double now)
    {
        LeanModeEnabled = enabled;
        Reset(now, false);
    }

    public void ConfigureEstimator(PlayableOnlineCushionEstimator estimator, double marginMilliseconds,
        double floorSnapshotIntervals, double now)
    {
        CushionEstimator = estimator;
        CushionSafetyMarginMilliseconds = Math.Max(0d, marginMilliseconds);
        FloorSnapshotIntervals = Math.Max(0d, floorSnapshotIntervals);
        Reset(now, false);
    }

    /// <summary>
    /// The match tuning's levers: a fractional cushion keeps the target off whole ticks, and the
    /// 20 Hz cap bounds it. True when either lever is on.
    /// </summary>
    public bool ConfigureCushionLevers(bool fractional, bool capAt20Hz, double now)
    {
        fractionalCushion = fractional;
        cap20Hz = capAt20Hz;
        Reset(now, true);
        return fractional || capAt20Hz;
    }

    /// <summary>Forgets the arrivals; the playhead restarts unless it is asked to stay.</summary>
    public void Reset(double now, bool preserveRenderTick)
    {
        lagCount = 0;
        lagNext = 0;
        jitterCount = 0;
        jitterNext = 0;
        hasArrival = false;
        observedIntervalTicks = 0d;
        StatisticalTargetTicks = FixedDelayTicks;
        ArrivalJitterP95Milliseconds = 0d;
        NewestLagSpreadTicks = 0d;
        TargetDelayTicks = FixedDelayTicks;
        previousTarget = -1d;
        degraded = false;
        SnapshotCadenceChanged = false;
        if (!preserveRenderTick)
        {
            hasPlayhead = false;
        }
    }

    /// <summary>
    /// One ready snapshot, once. True when the server's ticks jumped, which restarts the cushion.
    /// </summary>
    public bool ObserveReadySnapshot(uint sequence, uint serverTick, double receivedAtSeconds, double now)
    {
        SnapshotCadenceChanged = false;
        bool discontinuity = hasArrival
            && (serverTick < lastServerTick || serverTick - lastServerTick > DiscontinuityTicks);
        if (discontinuity)
        {
            Reset(now, false);
        }
        if (hasArrival && !discontinuity && serverTick > lastServerTick && sequence != lastSequence)
        {
            double tickStep = serverTick - lastServerTick;
            observedIntervalTicks = observedIntervalTicks <= 0d
                ? tickStep
                : observedIntervalTicks + (tickStep - observedIntervalTicks) * 0.1d;
            ObservedSnapshotRateHz = TicksPerSecond / observedIntervalTicks;
            int rounded = (int)Math.Round(ObservedSnapshotRateHz);
            if (rounded != lastRoundedObservedHz)
            {
                lastRoundedObservedHz = rounded;
                SnapshotCadenceChanged = true;
            }
            double arrivalStepTicks = (receivedAtSeconds - lastReceivedAt) * TicksPerSecond;
            jitterMilliseconds[jitterNext] = Math.Abs(arrivalStepTicks - tickStep) * 1000d / TicksPerSecond;
            jitterNext = (jitterNext + 1) % ArrivalWindowSize;
            jitterCount = Math.Min(jitterCount + 1, ArrivalWindowSize);
            ArrivalJitterP95Milliseconds = Percentile(jitterMilliseconds, jitterCount, 0.95d);
        }
        lagTicks[lagNext] = receivedAtSeconds * TicksPerSecond - serverTick;
        lagNext = (lagNext + 1) % ArrivalWindowSize;
        lagCount = Math.Min(lagCount + 1, ArrivalWindowSize);
        hasArrival = true;
        lastSequence = sequence;
        lastServerTick = serverTick;
        lastReceivedAt = receivedAtSeconds;
        UpdateStatisticalTarget();
        return discontinuity;
    }

    public PlayableOnlinePresentationClockStep Advance(uint oldestServerTick, uint newestServerTick,
        double now, float unscaledDeltaTime)
    {
        var step = new PlayableOnlinePresentationClockStep();
        double target = Math.Min(MaximumDelayTicks, Math.Max(MinimumDelayTicks, StatisticalTargetTicks));
        if (!fractionalCushion)
        {
            target = Math.Min(Math.Max(Math.Ceiling(target - 1e-9), MinimumDelayTicks), MaximumDelayTicks);
        }
        TargetDelayTicks = target;
        step.TargetChanged = previousTarget >= 0d && Math.Abs(target - previousTarget) > 1e-9;
        previousTarget = target;
        bool nowDegraded = StatisticalTargetTicks > MaximumDelayTicks;
        step.DegradedChanged = nowDegraded != degraded;
        degraded = nowDegraded;

        double rate = 1d;
        if (!hasPlayhead || unscaledDeltaTime >= HitchSeconds)
        {
            step.ResetByHitch = hasPlayhead;
            renderTick = newestServerTick - target;
            hasPlayhead = true;
        }
        else
        {
            double delay = newestServerTick - renderTick;
            if (delay > target + RateDeadbandTicks)
            {
                rate = CatchUpRate;
            }
            else if (delay < target - RateDeadbandTicks)
            {
                rate = SlowDownRate;
            }
            renderTick += unscaledDeltaTime * TicksPerSecond * rate;
        }
        if (renderTick >= newestServerTick)
        {
            renderTick = newestServerTick;
            step.Underrun = true;
        }
        if (renderTick < oldestServerTick)
        {
            renderTick = oldestServerTick;
        }
        step.RenderTick = renderTick;
        step.EffectiveDelayTicks = newestServerTick - renderTick;
        step.PlaybackRate = rate;
        step.TargetDelayTicks = target;
        return step;
    }

    private void UpdateStatisticalTarget()
    {
        if (lagCount == 0)
        {
            StatisticalTargetTicks = FixedDelayTicks;
            return;
        }
        double minimum = double.PositiveInfinity;
        for (int index = 0; index < lagCount; index++)
        {
            minimum = Math.Min(minimum, lagTicks[index]);
        }
        // The newest lags, relative to the best arrival seen in the window.
        int newest = Math.Min(NewestLagCount, lagCount);
        double newestMaximum = double.NegativeInfinity;
        double newestMinimum = double.PositiveInfinity;
        for (int back = 1; back <= newest; back++)
        {
            double lag = lagTicks[(lagNext - back + ArrivalWindowSize) % ArrivalWindowSize];
            newestMaximum = Math.Max(newestMaximum, lag);
            newestMinimum = Math.Min(newestMinimum, lag);
        }
        NewestLagSpreadTicks = newestMaximum - newestMinimum;
        double spread;
        if (CushionEstimator == PlayableOnlineCushionEstimator.Retard)
        {
            spread = newestMaximum - minimum;
        }
        else
        {
            for (int index = 0; index < lagCount; index++)
            {
                sortScratch[index] = lagTicks[index] - minimum;
            }
            spread = Percentile(sortScratch, lagCount, LagPercentile);
        }
        StatisticalTargetTicks = Math.Max(MinimumDelayTicks,
            spread + ArrivalQuantumTicks + CushionSafetyMarginMilliseconds * TicksPerSecond / 1000d);
    }

    private double Percentile(double[] values, int count, double percentile)
    {
        if (count <= 0)
        {
            return 0d;
        }
        if (!ReferenceEquals(values, sortScratch))
        {
            Array.Copy(values, sortScratch, count);
        }
        Array.Sort(sortScratch, 0, count);
        int index = (int)Math.Ceiling(percentile * count) - 1;
        return sortScratch[Math.Min(count - 1, Math.Max(0, index))];
    }
}
