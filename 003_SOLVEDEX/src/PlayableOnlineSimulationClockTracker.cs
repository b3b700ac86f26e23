using System;

/// <summary>
/// Follows the server's fixed-step timeline frame by frame while fixed steps drive the ticks.
/// The unscaled time gives the steps a perfect clock would run; the same time, each frame cut at
/// the engine's maximum delta, gives the steps the engine can run. Drift is the first minus the
/// steps actually run; residual execution drift is the second minus them.
/// </summary>
public sealed class PlayableOnlineSimulationClockTracker
{
    private double unscaledSeconds;
    private double executableSeconds;
    private long sequence;

    public bool Active { get; private set; }
    public long TotalExpectedUnscaledSteps { get; private set; }
    public long TotalExpectedExecutableSteps { get; private set; }
    public long TotalFixedSteps { get; private set; }
    public long TotalClampedSteps { get; private set; }
    public long ClampEventCount { get; private set; }
    public long CurrentDriftTicks => TotalExpectedUnscaledSteps - TotalFixedSteps;
    public long CurrentResidualExecutionDriftTicks => TotalExpectedExecutableSteps - TotalFixedSteps;
    public long MaximumAbsoluteDriftTicks { get; private set; }

    /// <summary>
    /// A change of mode restarts the timeline: steps taken from the wall clock are not compared
    /// with fixed steps. The totals of the match are kept.
    /// </summary>
    public void SetActive(bool active)
    {
        if (active == Active) return;
        Active = active;
        unscaledSeconds = 0d;
        executableSeconds = 0d;
    }

    public PlayableOnlineSimulationClockFrameLedger ObserveFrame(
        float unscaledDeltaSeconds,
        float fixedDeltaSeconds,
        float maximumDeltaSeconds,
        int fixedSteps,
        int snapshotSamplesDropped)
    {
        if (fixedDeltaSeconds <= 0f)
            throw new InvalidOperationException("simulation-clock-fixed-delta-invalid");
        double unscaled = Math.Max(0d, unscaledDeltaSeconds);
        double executable = maximumDeltaSeconds > 0f ? Math.Min(unscaled, maximumDeltaSeconds) : unscaled;
        int expectedUnscaled = Advance(ref unscaledSeconds, unscaled, fixedDeltaSeconds);
        int expectedExecutable = Advance(ref executableSeconds, executable, fixedDeltaSeconds);
        int clamped = Math.Max(0, expectedUnscaled - expectedExecutable);
        TotalExpectedUnscaledSteps += expectedUnscaled;
        TotalExpectedExecutableSteps += expectedExecutable;
        TotalFixedSteps += fixedSteps;
        if (clamped > 0)
        {
            TotalClampedSteps += clamped;
            ClampEventCount++;
        }
        long drift = CurrentDriftTicks;
        long absoluteDrift = drift < 0 ? -drift : drift;
        if (absoluteDrift > MaximumAbsoluteDriftTicks)
            MaximumAbsoluteDriftTicks = absoluteDrift;
        sequence++;
        return new PlayableOnlineSimulationClockFrameLedger
        {
            Sequence = sequence,
            ExpectedUnscaledSteps = expectedUnscaled,
            ExpectedExecutableSteps = expectedExecutable,
            FixedSteps = fixedSteps,
            ClampedSteps = clamped,
            SnapshotSamplesDropped = snapshotSamplesDropped,
            DriftTicks = drift,
            ResidualExecutionDriftTicks = CurrentResidualExecutionDriftTicks,
            MaximumAbsoluteDriftTicks = MaximumAbsoluteDriftTicks
        };
    }

    /// <summary>Whole steps completed by adding the delta; the remainder waits for the next frame.</summary>
    private static int Advance(ref double accumulated, double deltaSeconds, float stepSeconds)
    {
        accumulated += deltaSeconds;
        int steps = (int)Math.Floor(accumulated / stepSeconds);
        accumulated -= steps * (double)stepSeconds;
        return steps;
    }
}
