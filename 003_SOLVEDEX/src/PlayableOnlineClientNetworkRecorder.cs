using System;
using System.Collections.Generic;

/// <summary>
/// Records one client match for its network summary: input acks and input-to-pose delays, the
/// presentation cushion, hitch resets, snapshot bytes per second, frame times, the snapshot
/// cadence and its drops, input redundancy, contaminated snapshots and network type changes. The
/// capture joins them with the peer telemetry, the corrections (with prediction) and the local
/// path echo window (with echo).
/// </summary>
public sealed class PlayableOnlineClientNetworkRecorder
{
    private const int InputSendHistory = 256;

    private readonly double[] inputSentAtSeconds = new double[InputSendHistory];
    private readonly uint[] inputSentTicks = new uint[InputSendHistory];
    private readonly Distribution inputAckMilliseconds = new Distribution();
    private readonly Distribution inputPoseMilliseconds = new Distribution();
    private readonly Distribution cushionMilliseconds = new Distribution();
    private readonly Distribution cushionEffectiveMilliseconds = new Distribution();
    private readonly Distribution cushionIntervals = new Distribution();
    private readonly Distribution snapshotBytesPerSecond = new Distribution();
    private readonly Distribution frameMilliseconds = new Distribution();

    private double beganAtSeconds;
    private uint lastAckedInputTick;
    private int inputPoseTimeouts;
    private double cushionFloorSeconds;
    private double cushionAboveSeconds;
    private int hitchResetsLocal;
    private int hitchResetsServer;
    private double bytesWindowStartSeconds;
    private long bytesInWindow;
    private int cadenceMinHz;
    private int cadenceHz;
    private int cadenceDrops;
    private double cadence60Seconds;
    private double cadence40Seconds;
    private double cadence30Seconds;
    private double cadence20Seconds;
    private int redundancyMax;
    private int contaminatedSnapshots;
    private int networkChanges;
    private byte networkType;
    private bool hasEchoWindow;
    private PlayableOnlineClientEchoWindow echoWindow;

    public bool Active { get; private set; }
    public byte NetworkTypeAtStart { get; private set; }

    public void Begin(double nowSeconds, byte networkTypeCode)
    {
        Array.Clear(inputSentTicks, 0, inputSentTicks.Length);
        inputAckMilliseconds.Clear();
        inputPoseMilliseconds.Clear();
        cushionMilliseconds.Clear();
        cushionEffectiveMilliseconds.Clear();
        cushionIntervals.Clear();
        snapshotBytesPerSecond.Clear();
        frameMilliseconds.Clear();
        beganAtSeconds = nowSeconds;
        lastAckedInputTick = 0;
        inputPoseTimeouts = 0;
        cushionFloorSeconds = 0d;
        cushionAboveSeconds = 0d;
        hitchResetsLocal = 0;
        hitchResetsServer = 0;
        bytesWindowStartSeconds = double.NaN;
        bytesInWindow = 0;
        cadenceMinHz = 0;
        cadenceHz = 0;
        cadenceDrops = 0;
        cadence60Seconds = 0d;
        cadence40Seconds = 0d;
        cadence30Seconds = 0d;
        cadence20Seconds = 0d;
        redundancyMax = 0;
        contaminatedSnapshots = 0;
        networkChanges = 0;
        networkType = networkTypeCode;
        NetworkTypeAtStart = networkTypeCode;
        hasEchoWindow = false;
        echoWindow = default(PlayableOnlineClientEchoWindow);
        Active = true;
    }

    public void End()
    {
        Active = false;
    }

    public void ObserveFrame(float deltaSeconds)
    {
        if (!Active) return;
        frameMilliseconds.Add(deltaSeconds * 1000d);
    }

    public void ObserveNetworkType(byte networkTypeCode)
    {
        if (!Active || networkTypeCode == networkType) return;
        networkType = networkTypeCode;
        networkChanges++;
    }

    public void ObserveInputSent(uint clientTick, double nowSeconds)
    {
        if (!Active) return;
        int slot = (int)(clientTick % InputSendHistory);
        inputSentTicks[slot] = clientTick;
        inputSentAtSeconds[slot] = nowSeconds;
    }

    /// <summary>One ack sample per newly acknowledged tick whose send time is still known.</summary>
    public void ObserveInputAcknowledged(uint ackedInputTick, double nowSeconds)
    {
        if (!Active || ackedInputTick == 0 || ackedInputTick <= lastAckedInputTick) return;
        lastAckedInputTick = ackedInputTick;
        int slot = (int)(ackedInputTick % InputSendHistory);
        if (inputSentTicks[slot] != ackedInputTick) return;
        double elapsed = nowSeconds - inputSentAtSeconds[slot];
        if (elapsed >= 0d) inputAckMilliseconds.Add(elapsed * 1000d);
    }

    public void ObserveRedundancy(int inputCount)
    {
        if (Active && inputCount > redundancyMax) redundancyMax = inputCount;
    }

    public void ObserveInputToPose(double milliseconds)
    {
        if (Active) inputPoseMilliseconds.Add(milliseconds);
    }

    public void ObserveInputToPoseTimeout()
    {
        if (Active) inputPoseTimeouts++;
    }

    public void ObserveContaminatedSnapshot()
    {
        if (Active) contaminatedSnapshots++;
    }

    /// <summary>Bytes are summed over one-second windows; each closed window is one sample.</summary>
    public void ObserveSnapshotBytes(int packetBytes, double receiveSeconds)
    {
        if (!Active) return;
        if (double.IsNaN(bytesWindowStartSeconds)) bytesWindowStartSeconds = receiveSeconds;
        double elapsed = receiveSeconds - bytesWindowStartSeconds;
        if (elapsed >= 1d)
        {
            snapshotBytesPerSecond.Add(bytesInWindow / elapsed);
            bytesInWindow = 0;
            bytesWindowStartSeconds = receiveSeconds;
        }
        bytesInWindow += Math.Max(0, packetBytes);
    }

    public void ObservePresentation(double targetDelayTicks, double effectiveDelayTicks,
        double snapshotIntervalTicks, double tickRateHz, bool cushionAtFloor,
        double observedSnapshotRateHz, double frameSeconds)
    {
        if (!Active) return;
        if (tickRateHz > 0d)
        {
            cushionMilliseconds.Add(targetDelayTicks * 1000d / tickRateHz);
            cushionEffectiveMilliseconds.Add(effectiveDelayTicks * 1000d / tickRateHz);
        }
        if (snapshotIntervalTicks > 0d) cushionIntervals.Add(effectiveDelayTicks / snapshotIntervalTicks);
        double seconds = double.IsNaN(frameSeconds) || frameSeconds < 0d ? 0d : frameSeconds;
        if (cushionAtFloor) cushionFloorSeconds += seconds;
        else cushionAboveSeconds += seconds;
        int rate = CadenceRate(observedSnapshotRateHz);
        if (rate == 0) return;
        if (cadenceHz != 0 && rate < cadenceHz) cadenceDrops++;
        cadenceHz = rate;
        if (cadenceMinHz == 0 || rate < cadenceMinHz) cadenceMinHz = rate;
        switch (rate)
        {
            case 60: cadence60Seconds += seconds; break;
            case 40: cadence40Seconds += seconds; break;
            case 30: cadence30Seconds += seconds; break;
            default: cadence20Seconds += seconds; break;
        }
    }

    public void ObserveHitchReset(bool serverHitch)
    {
        if (!Active) return;
        if (serverHitch) hitchResetsServer++;
        else hitchResetsLocal++;
    }

    public void ObserveEchoWindow(ref PlayableOnlineClientEchoWindow window)
    {
        if (!Active) return;
        echoWindow = window;
        hasEchoWindow = true;
    }

    public PlayableOnlineClientNetworkSummary Capture(double nowSeconds,
        ref PlayableOnlinePeerTelemetrySnapshot telemetry, bool predictionEnabled, bool echoEnabled)
    {
        var summary = new PlayableOnlineClientNetworkSummary
        {
            DurationSeconds = Math.Max(0d, nowSeconds - beganAtSeconds),
            RttSamples = Count(telemetry.RttSamples),
            RttMsP50 = telemetry.RttMilliseconds.P50,
            RttMsP95 = telemetry.RttMilliseconds.P95,
            RttMsMax = telemetry.RttMilliseconds.Maximum,
            RttVarMs = telemetry.RttVariationMilliseconds,
            SnapshotsReceived = Count(telemetry.SnapshotsObserved),
            SnapshotsLost = Count(telemetry.SnapshotsLost),
            SnapshotsReordered = Count(telemetry.SnapshotsReordered),
            JitterMsP95 = telemetry.RawLatenessMilliseconds.P95,
            InputAckSamples = inputAckMilliseconds.Count,
            InputAckMsP50 = inputAckMilliseconds.Percentile(0.50),
            InputAckMsP95 = inputAckMilliseconds.Percentile(0.95),
            InputAckMsMax = inputAckMilliseconds.Maximum,
            InputPoseSamples = inputPoseMilliseconds.Count,
            InputPoseMsP50 = inputPoseMilliseconds.Percentile(0.50),
            InputPoseMsP95 = inputPoseMilliseconds.Percentile(0.95),
            InputPoseMsMax = inputPoseMilliseconds.Maximum,
            InputPoseTimeouts = inputPoseTimeouts,
            UnderrunCount = Count(telemetry.UnderrunEpisodes),
            UnderrunMs = telemetry.UnderrunTotalMilliseconds,
            UnderrunMsP95 = telemetry.UnderrunDurationMilliseconds.P95,
            CushionMsP50 = cushionMilliseconds.Percentile(0.50),
            CushionMsP95 = cushionMilliseconds.Percentile(0.95),
            CushionMsMax = cushionMilliseconds.Maximum,
            CushionEffMsP50 = cushionEffectiveMilliseconds.Percentile(0.50),
            CushionEffMsP95 = cushionEffectiveMilliseconds.Percentile(0.95),
            CushionEffMsMax = cushionEffectiveMilliseconds.Maximum,
            CushionIntervalsP50 = cushionIntervals.Percentile(0.50),
            CushionIntervalsP95 = cushionIntervals.Percentile(0.95),
            CushionIntervalsMax = cushionIntervals.Maximum,
            CushionFloorSeconds = cushionFloorSeconds,
            CushionAboveSeconds = cushionAboveSeconds,
            HitchResetsLocal = hitchResetsLocal,
            HitchResetsServer = hitchResetsServer,
            SnapshotBytesPerSecondP50 = snapshotBytesPerSecond.Percentile(0.50),
            SnapshotBytesPerSecondP95 = snapshotBytesPerSecond.Percentile(0.95),
            SnapshotBytesPerSecondMax = snapshotBytesPerSecond.Maximum,
            Frames = frameMilliseconds.Count,
            FrameMsP50 = frameMilliseconds.Percentile(0.50),
            FrameMsP95 = frameMilliseconds.Percentile(0.95),
            FrameMsP99 = frameMilliseconds.Percentile(0.99),
            FrameMsMax = frameMilliseconds.Maximum,
            CadenceMinHz = cadenceMinHz,
            CadenceDrops = cadenceDrops,
            RedundancyMax = redundancyMax,
            ContaminatedSnapshots = contaminatedSnapshots,
            NetworkChanges = networkChanges,
            Cadence60Seconds = cadence60Seconds,
            Cadence40Seconds = cadence40Seconds,
            Cadence30Seconds = cadence30Seconds,
            Cadence20Seconds = cadence20Seconds,
            HasCorrections = predictionEnabled
        };
        if (predictionEnabled)
        {
            summary.CorrectionsRetained = Count(telemetry.RetainedCorrections);
            summary.CorrectionsAdopted = Count(telemetry.AdoptedCorrections);
            summary.CorrectionsTeleport = Count(telemetry.TeleportCorrections);
        }
        summary.HasEcho = echoEnabled && hasEchoWindow;
        if (summary.HasEcho)
        {
            long frames = echoWindow.AuthorityFrames + echoWindow.EchoFrames;
            summary.EchoShare = frames > 0 ? (double)echoWindow.EchoFrames / frames : 0d;
            summary.EchoExits = Count(echoWindow.Exits);
            summary.EchoAckGapMean = echoWindow.AckPositionAverage;
            summary.EchoAckGapMax = echoWindow.AckPositionMaximum;
            summary.EchoSeamGapMean = echoWindow.RenderedSeamPositionAverage;
            summary.EchoSeamGapMax = echoWindow.RenderedSeamPositionMaximum;
        }
        return summary;
    }

    /// <summary>The ladder rate nearest to the observed one; 0 when nothing was observed.</summary>
    private static int CadenceRate(double observedHz)
    {
        if (double.IsNaN(observedHz) || observedHz <= 0d) return 0;
        if (observedHz >= 50d) return 60;
        if (observedHz >= 35d) return 40;
        if (observedHz >= 25d) return 30;
        return 20;
    }

    private static int Count(long value)
    {
        return value <= 0 ? 0 : value >= int.MaxValue ? int.MaxValue : (int)value;
    }

    /// <summary>
    /// Samples of one measure; past its capacity the oldest give way, while the count and the
    /// maximum keep covering the whole match.
    /// </summary>
    private sealed class Distribution
    {
        private const int Capacity = 65536;
        private readonly List<double> samples = new List<double>();
        private double[] sorted = new double[0];
        private bool sortedValid;
        private int next;

        public int Count { get; private set; }
        public double Maximum { get; private set; }

        public void Clear()
        {
            samples.Clear();
            sortedValid = false;
            next = 0;
            Count = 0;
            Maximum = 0d;
        }

        public void Add(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            if (samples.Count < Capacity) samples.Add(value);
            else
            {
                samples[next] = value;
                next = (next + 1) % Capacity;
            }
            if (Count == 0 || value > Maximum) Maximum = value;
            if (Count < int.MaxValue) Count++;
            sortedValid = false;
        }

        /// <summary>Nearest rank; 0 without samples.</summary>
        public double Percentile(double fraction)
        {
            int n = samples.Count;
            if (n == 0) return 0d;
            if (!sortedValid)
            {
                if (sorted.Length < n) sorted = new double[n];
                samples.CopyTo(sorted);
                Array.Sort(sorted, 0, n);
                sortedValid = true;
            }
            int rank = (int)Math.Ceiling(fraction * n) - 1;
            return sorted[Math.Max(0, Math.Min(n - 1, rank))];
        }
    }
}
