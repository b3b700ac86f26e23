using System;
using System.Collections.Generic;

/// <summary>
/// Network telemetry of one peer connection over a measurement window: round-trip time from
/// heartbeats (smoothed as for a retransmission timer), snapshot loss, reordering and arrival
/// jitter, presentation underruns, corrections, backpressure drops and hot-path allocations.
/// Capture turns the window into a PlayableOnlinePeerTelemetrySnapshot; Reset starts a new window
/// and keeps the round-trip estimator, which belongs to the connection.
/// </summary>
public sealed class PlayableOnlinePeerTelemetry
{
    private const int HeartbeatHistory = 64;

    private readonly uint[] sentSequences = new uint[HeartbeatHistory];
    private readonly double[] sentAtSeconds = new double[HeartbeatHistory];

    private double windowStartedAtSeconds;
    private bool hasRtt;

    private long snapshotsObserved;
    private long snapshotsLost;
    private long snapshotsReordered;
    private bool hasSnapshotSequence;
    private uint highestSnapshotSequence;

    private bool hasTransit;
    private double previousTransitSeconds;
    private double minimumTransitSeconds;
    private double arrivalJitterSeconds;
    private bool hasReadyTransit;
    private double minimumReadyTransitSeconds;

    private long commandBackpressureDrops;
    private long underrunFrames;
    private long underrunEpisodes;
    private double underrunTotalSeconds;
    private bool underrunOpen;
    private double underrunOpenSeconds;
    private long retainedCorrections;
    private long adoptedCorrections;
    private long teleportCorrections;

    private readonly Samples rtt = new Samples();
    private readonly Samples rawLateness = new Samples();
    private readonly Samples readyLateness = new Samples();
    private readonly Samples readyDelay = new Samples();
    private readonly Samples underrunDuration = new Samples();
    private readonly Samples criticalWatermarkStall = new Samples();
    private readonly Samples ackAge = new Samples();
    private readonly Samples replayLength = new Samples();
    private readonly Samples retainedMagnitude = new Samples();
    private readonly Samples adoptedMagnitude = new Samples();
    private readonly Samples teleportMagnitude = new Samples();
    private readonly Samples runtimeAllocated = new Samples();
    private readonly Samples presentationAllocated = new Samples();

    public PlayableOnlinePeerTelemetry(double nowSeconds)
    {
        windowStartedAtSeconds = nowSeconds;
    }

    public long RttSamples { get; private set; }
    public double SmoothedRttMilliseconds { get; private set; }
    public double RttVariationMilliseconds { get; private set; }

    /// <summary>Smoothed round trip plus four times its variation; 0 before any sample.</summary>
    public double RetransmissionTimeoutMilliseconds =>
        hasRtt ? SmoothedRttMilliseconds + 4d * RttVariationMilliseconds : 0d;

    public long SnapshotBackpressureDropCount { get; private set; }

    public void RecordHeartbeatSent(uint sequence, double nowSeconds)
    {
        int index = (int)(sequence % HeartbeatHistory);
        sentSequences[index] = sequence;
        sentAtSeconds[index] = nowSeconds;
    }

    public void RecordHeartbeatAcknowledged(uint sequence, double nowSeconds)
    {
        RecordHeartbeatAcknowledged(sequence, nowSeconds, out _);
    }

    /// <summary>
    /// The round trip of an acknowledged heartbeat still in the history; NaN when its send was
    /// not recorded or was overwritten.
    /// </summary>
    public void RecordHeartbeatAcknowledged(uint sequence, double nowSeconds, out double rttMilliseconds)
    {
        rttMilliseconds = double.NaN;
        int index = (int)(sequence % HeartbeatHistory);
        if (sequence == 0u || sentSequences[index] != sequence) return;
        sentSequences[index] = 0u;
        double sample = Math.Max(0d, (nowSeconds - sentAtSeconds[index]) * 1000d);
        rttMilliseconds = sample;
        if (!hasRtt)
        {
            hasRtt = true;
            SmoothedRttMilliseconds = sample;
            RttVariationMilliseconds = sample / 2d;
        }
        else
        {
            RttVariationMilliseconds = 0.75d * RttVariationMilliseconds +
                0.25d * Math.Abs(SmoothedRttMilliseconds - sample);
            SmoothedRttMilliseconds = 0.875d * SmoothedRttMilliseconds + 0.125d * sample;
        }
        RttSamples++;
        rtt.Add(sample);
    }

    public void ObserveBackpressureDrop(PlayableOnlineSendLane lane)
    {
        if (lane == PlayableOnlineSendLane.Command) commandBackpressureDrops++;
        else if (lane == PlayableOnlineSendLane.Snapshot) SnapshotBackpressureDropCount++;
    }

    /// <summary>A jump past the next sequence counts the skipped ones as lost; a step back as reordered.</summary>
    public void ObserveSnapshotSequence(uint sequence)
    {
        snapshotsObserved++;
        if (!hasSnapshotSequence)
        {
            hasSnapshotSequence = true;
            highestSnapshotSequence = sequence;
            return;
        }
        if (sequence > highestSnapshotSequence)
        {
            snapshotsLost += sequence - highestSnapshotSequence - 1u;
            highestSnapshotSequence = sequence;
        }
        else
        {
            snapshotsReordered++;
        }
    }

    /// <summary>
    /// Arrival of a snapshot stamped with a server tick: the interarrival jitter is smoothed over
    /// sixteen samples, and the lateness is the transit beyond the fastest one seen.
    /// </summary>
    public void ObserveSnapshotArrival(uint serverTick, double arrivalSeconds, double tickRate)
    {
        double transit = arrivalSeconds - serverTick / tickRate;
        if (hasTransit)
        {
            double difference = Math.Abs(transit - previousTransitSeconds);
            arrivalJitterSeconds += (difference - arrivalJitterSeconds) / 16d;
            minimumTransitSeconds = Math.Min(minimumTransitSeconds, transit);
        }
        else
        {
            hasTransit = true;
            minimumTransitSeconds = transit;
        }
        previousTransitSeconds = transit;
        rawLateness.Add((transit - minimumTransitSeconds) * 1000d);
    }

    public void ObserveSnapshotReady(uint serverTick, double rawReceivedAtSeconds,
        double readyAtSeconds, double tickRate)
    {
        readyDelay.Add(Math.Max(0d, readyAtSeconds - rawReceivedAtSeconds) * 1000d);
        double transit = readyAtSeconds - serverTick / tickRate;
        if (!hasReadyTransit || transit < minimumReadyTransitSeconds)
        {
            hasReadyTransit = true;
            minimumReadyTransitSeconds = transit;
        }
        readyLateness.Add((transit - minimumReadyTransitSeconds) * 1000d);
    }

    /// <summary>Frames held at the right edge of the buffer; consecutive ones make one episode.</summary>
    public void ObservePresentationUnderrun(bool holdingAtRightEdge, double frameSeconds)
    {
        if (holdingAtRightEdge)
        {
            underrunFrames++;
            if (!underrunOpen)
            {
                underrunOpen = true;
                underrunEpisodes++;
                underrunOpenSeconds = 0d;
            }
            underrunOpenSeconds += Math.Max(0d, frameSeconds);
            underrunTotalSeconds += Math.Max(0d, frameSeconds);
            return;
        }
        CloseUnderrunEpisode();
    }

    public void ObserveCriticalWatermarkStall(double elapsedMilliseconds)
    {
        criticalWatermarkStall.Add(elapsedMilliseconds);
    }

    public void ObserveAckAndReplay(uint ackAgeTicks, int replayedTicks)
    {
        ackAge.Add(ackAgeTicks);
        replayLength.Add(replayedTicks);
    }

    public void ObserveCorrection(PlayableOnlineTelemetryCorrectionBand band, float magnitude)
    {
        switch (band)
        {
            case PlayableOnlineTelemetryCorrectionBand.Retained:
                retainedCorrections++;
                retainedMagnitude.Add(magnitude);
                break;
            case PlayableOnlineTelemetryCorrectionBand.Adopted:
                adoptedCorrections++;
                adoptedMagnitude.Add(magnitude);
                break;
            default:
                teleportCorrections++;
                teleportMagnitude.Add(magnitude);
                break;
        }
    }

    public void ObserveAllocatedBytes(PlayableOnlineTelemetryHotPath path, long allocatedBytes)
    {
        if (path == PlayableOnlineTelemetryHotPath.PresentationFrame) presentationAllocated.Add(allocatedBytes);
        else runtimeAllocated.Add(allocatedBytes);
    }

    /// <summary>
    /// The window so far, with the summaries of its samples. With resetAfterCapture a new window
    /// starts at once, so the next capture covers only what follows.
    /// </summary>
    public PlayableOnlinePeerTelemetrySnapshot Capture(double nowSeconds, bool resetAfterCapture)
    {
        var snapshot = new PlayableOnlinePeerTelemetrySnapshot
        {
            DurationSeconds = Math.Max(0d, nowSeconds - windowStartedAtSeconds),
            RttSamples = RttSamples,
            SmoothedRttMilliseconds = SmoothedRttMilliseconds,
            RttVariationMilliseconds = RttVariationMilliseconds,
            ArrivalJitterMilliseconds = arrivalJitterSeconds * 1000d,
            SnapshotsObserved = snapshotsObserved,
            SnapshotsLost = snapshotsLost,
            SnapshotsReordered = snapshotsReordered,
            CommandBackpressureDrops = commandBackpressureDrops,
            SnapshotBackpressureDrops = SnapshotBackpressureDropCount,
            UnderrunFrames = underrunFrames,
            UnderrunEpisodes = underrunEpisodes,
            UnderrunTotalMilliseconds = underrunTotalSeconds * 1000d,
            RetainedCorrections = retainedCorrections,
            AdoptedCorrections = adoptedCorrections,
            TeleportCorrections = teleportCorrections
        };
        snapshot.RawLatenessMilliseconds = rawLateness.Summarize();
        snapshot.ReadyLatenessMilliseconds = readyLateness.Summarize();
        snapshot.ReadyDelayMilliseconds = readyDelay.Summarize();
        snapshot.UnderrunDurationMilliseconds = underrunDuration.Summarize();
        snapshot.CriticalWatermarkStallMilliseconds = criticalWatermarkStall.Summarize();
        snapshot.AckAgeTicks = ackAge.Summarize();
        snapshot.ReplayLengthTicks = replayLength.Summarize();
        snapshot.RetainedMagnitude = retainedMagnitude.Summarize();
        snapshot.AdoptedMagnitude = adoptedMagnitude.Summarize();
        snapshot.TeleportMagnitude = teleportMagnitude.Summarize();
        snapshot.RuntimeAllocatedBytes = runtimeAllocated.Summarize();
        snapshot.PresentationAllocatedBytes = presentationAllocated.Summarize();
        snapshot.RttMilliseconds = rtt.Summarize();
        if (resetAfterCapture) Reset(nowSeconds);
        return snapshot;
    }

    public void Reset(double nowSeconds)
    {
        windowStartedAtSeconds = nowSeconds;
        snapshotsObserved = snapshotsLost = snapshotsReordered = 0;
        commandBackpressureDrops = 0;
        SnapshotBackpressureDropCount = 0;
        underrunFrames = underrunEpisodes = 0;
        underrunTotalSeconds = 0d;
        underrunOpen = false;
        retainedCorrections = adoptedCorrections = teleportCorrections = 0;
        rtt.Clear(); rawLateness.Clear(); readyLateness.Clear(); readyDelay.Clear();
        underrunDuration.Clear(); criticalWatermarkStall.Clear(); ackAge.Clear();
        replayLength.Clear(); retainedMagnitude.Clear(); adoptedMagnitude.Clear();
        teleportMagnitude.Clear(); runtimeAllocated.Clear(); presentationAllocated.Clear();
    }

    private void CloseUnderrunEpisode()
    {
        if (!underrunOpen) return;
        underrunOpen = false;
        underrunDuration.Add(underrunOpenSeconds * 1000d);
    }

    private sealed class Samples
    {
        private readonly List<double> values = new List<double>();

        public void Add(double value)
        {
            if (!double.IsNaN(value) && !double.IsInfinity(value)) values.Add(value);
        }

        public void Clear()
        {
            values.Clear();
        }

        /// <summary>Nearest-rank percentiles over the window's samples.</summary>
        public PlayableOnlineMetricSummary Summarize()
        {
            if (values.Count == 0) return default(PlayableOnlineMetricSummary);
            var sorted = values.ToArray();
            Array.Sort(sorted);
            double sum = 0d;
            for (int i = 0; i < sorted.Length; i++) sum += sorted[i];
            return new PlayableOnlineMetricSummary
            {
                Count = sorted.Length,
                Mean = sum / sorted.Length,
                Maximum = sorted[sorted.Length - 1],
                P50 = Rank(sorted, 0.50),
                P95 = Rank(sorted, 0.95),
                P99 = Rank(sorted, 0.99)
            };
        }

        private static double Rank(double[] sorted, double fraction)
        {
            int index = (int)Math.Ceiling(fraction * sorted.Length) - 1;
            return sorted[Math.Min(Math.Max(index, 0), sorted.Length - 1)];
        }
    }
}
