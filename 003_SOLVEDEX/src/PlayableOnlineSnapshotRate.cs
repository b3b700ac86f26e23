using System;
using System.Globalization;

/// <summary>
/// The snapshot rate of an online match and the sizes derived from it. The server simulates at
/// 60 ticks per second and sends snapshots at the configured rate (60 Hz unless the environment
/// names another whole rate from 10 to 60 Hz). Counts sized for 60 Hz grow with a faster observed
/// cadence and never shrink below their 60 Hz value.
/// </summary>
public static class PlayableOnlineSnapshotRate
{
    public const string Environment = "SOLVEDEX_NET_SNAPSHOT_HZ";
    public const int TickRateHz = 60;
    public const int DefaultRateHz = 60;
    public const int MinimumRateHz = 10;
    public const int MaximumRateHz = 60;

    /// <summary>Observed cadences above this are scaled as if they were this fast.</summary>
    public const int MaximumScaledRateHz = 120;

    public const int DefaultClientSnapshotQueueCapacity = 64;
    public const int DefaultClientSnapshotDrainGuard = 64;

    /// <summary>
    /// source is the raw value (null when unset); configured is true only for a valid value. Any
    /// unset or refused value gives 60 Hz.
    /// </summary>
    public static int ReadEnvironment(out string source, out bool configured)
    {
        source = System.Environment.GetEnvironmentVariable(Environment);
        configured = false;
        if (source == null)
        {
            return DefaultRateHz;
        }
        int rate;
        if (!int.TryParse(source.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out rate)
            || rate < MinimumRateHz || rate > MaximumRateHz)
        {
            return DefaultRateHz;
        }
        configured = true;
        return rate;
    }

    /// <summary>Example: 60 Hz gives about 16.667 ms.</summary>
    public static double IntervalSeconds(int rateHz)
    {
        return 1d / Math.Max(1, rateHz);
    }

    /// <summary>Server ticks covered by a number of snapshot intervals: 2 intervals at 30 Hz are 4 ticks.</summary>
    public static double DelayTicks(int rateHz, double snapshotIntervals)
    {
        return snapshotIntervals * TickRateHz / Math.Max(1, rateHz);
    }

    /// <summary>
    /// Example: 192 at 90 Hz gives 288; any rate at or below 60 Hz keeps 192.
    /// </summary>
    public static int ScaleSnapshotCountFromDefault(int defaultCount, int rateHz)
    {
        int rate = Math.Min(Math.Max(rateHz, DefaultRateHz), MaximumScaledRateHz);
        return (int)Math.Ceiling(defaultCount * (double)rate / DefaultRateHz);
    }

    public static int ClientSnapshotQueueCapacity(int rateHz)
    {
        return ScaleSnapshotCountFromDefault(DefaultClientSnapshotQueueCapacity, rateHz);
    }

    /// <summary>Most snapshots the client drains in one frame before it treats the producer as runaway.</summary>
    public static int ClientSnapshotDrainGuard(int rateHz)
    {
        return ScaleSnapshotCountFromDefault(DefaultClientSnapshotDrainGuard, rateHz);
    }
}
