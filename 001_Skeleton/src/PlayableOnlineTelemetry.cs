/// <summary>
/// Plain data records for network telemetry and pacing. They cover an echo window of frame counts
/// and acknowledgement positions, one step of an elapsed-time emission cadence, and a metric
/// summary with mean, maximum and 50th, 95th and 99th percentiles. They also cover a network health
/// sample, per-peer rate probe and reason codes, a peer telemetry snapshot, one presentation clock
/// step and a session throughput ceiling. None of them computes anything: counters are longs and
/// measured quantities are doubles. The snapshot embeds many metric summaries by value, so copying
/// it copies every summary.
/// </summary>
public struct PlayableOnlineClientEchoWindow
{
    public long AuthorityFrames;
    public long EchoFrames;
    public long Exits;
    public long AckSamples;
    public double AckPositionAverage;
    public double AckPositionMaximum;
    public long SeamSamples;
    public double RenderedSeamPositionAverage;
    public double RenderedSeamPositionMaximum;
}

public enum PlayableOnlineCushionEstimator : byte
{
    /// <summary>
    /// Historique is zero, so a default-initialised estimator field holds Historique.
    /// </summary>
    Historique = 0,
    Retard = 1,
}

public struct PlayableOnlineElapsedCadenceStep
{
    public int EmissionCount;
    public int DroppedEmissionCount;
    public double RemainingSeconds;
    public double StarvationSeconds;
}

public struct PlayableOnlineMetricSummary
{
    public long Count;
    public double Mean;
    public double Maximum;
    public double P50;
    public double P95;
    public double P99;
}

public struct PlayableOnlineNetworkHealthSample
{
    public double WindowSeconds;
    public double RttMilliseconds;
    public double RttVariationMilliseconds;
    public double RttP95Milliseconds;
    public long RttSamples;
    public double LossPercent;
    public long SnapshotsReceived;
    public double JitterP95Milliseconds;
    public double SnapshotRateHz;
    public double CushionMilliseconds;
    public double FramesPerSecond;
    public long UnderrunFrames;
    public long CriticalStalls;
    public double CriticalStallP95Milliseconds;
    public int InputRedundancy;
    public bool PredictionEnabled;
}

public enum PlayableOnlinePeerRateProbe : byte
{
    /// <summary>
    /// None is zero, so a default-initialised probe field reads as no probe.
    /// </summary>
    None = 0,
    Down = 1,
    Up = 2,
}

public enum PlayableOnlinePeerRateReason : byte
{
    /// <summary>
    /// Initial is zero, so a default-initialised reason field reads as Initial.
    /// </summary>
    Initial = 0,
    Capacity = 1,
    Loss = 2,
    Backpressure = 3,
    Stable = 4,
    ProbeRevert = 5,
    UpProbe = 6,
    Queue = 7,
}

public struct PlayableOnlinePeerTelemetrySnapshot
{
    public double DurationSeconds;
    public long RttSamples;
    public double SmoothedRttMilliseconds;
    public double RttVariationMilliseconds;
    public double ArrivalJitterMilliseconds;
    public long SnapshotsObserved;
    public long SnapshotsLost;
    public long SnapshotsReordered;
    public long CommandBackpressureDrops;
    public long SnapshotBackpressureDrops;
    public long UnderrunFrames;
    public long UnderrunEpisodes;
    public double UnderrunTotalMilliseconds;
    public long RetainedCorrections;
    public long AdoptedCorrections;
    public long TeleportCorrections;
    public PlayableOnlineMetricSummary RawLatenessMilliseconds;
    public PlayableOnlineMetricSummary ReadyLatenessMilliseconds;
    public PlayableOnlineMetricSummary ReadyDelayMilliseconds;
    public PlayableOnlineMetricSummary UnderrunDurationMilliseconds;
    public PlayableOnlineMetricSummary CriticalWatermarkStallMilliseconds;
    public PlayableOnlineMetricSummary AckAgeTicks;
    public PlayableOnlineMetricSummary ReplayLengthTicks;
    public PlayableOnlineMetricSummary RetainedMagnitude;
    public PlayableOnlineMetricSummary AdoptedMagnitude;
    public PlayableOnlineMetricSummary TeleportMagnitude;
    public PlayableOnlineMetricSummary RuntimeAllocatedBytes;
    public PlayableOnlineMetricSummary PresentationAllocatedBytes;
    public PlayableOnlineMetricSummary RttMilliseconds;
}

public struct PlayableOnlinePresentationClockStep
{
    public double RenderTick;
    public double EffectiveDelayTicks;
    public double PlaybackRate;
    public double TargetDelayTicks;
    /// <summary>
    /// The four flags are independent booleans, so one step can report an underrun, a target
    /// change, a degraded change and a hitch reset together.
    /// </summary>
    public bool Underrun;
    public bool TargetChanged;
    public bool DegradedChanged;
    public bool ResetByHitch;
}

public struct PlayableOnlineSessionThroughputCeiling
{
    public int PlayerCount;
    public int MaximumDiscCount;
    public int PageCapacity;
    public int PageCount;
    public int PairCount;
    public int RateHz;
    public int PacketBytes;
    public int PacketsPerSecond;
    public long PayloadBitsPerSecond;
}
