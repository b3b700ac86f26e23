using System;
using System.Globalization;

/// <summary>
/// A fixed-length window over the client's telemetry, closed into a network health sample: the
/// counters are taken as differences from the previous close, since the telemetry is captured
/// without being reset, and the frames are counted by the window itself.
/// </summary>
public sealed class PlayableOnlineNetworkHealthWindow
{
    private readonly double windowSeconds;
    private double openedAtSeconds = double.NaN;
    private long frames;
    private long lastSnapshotsObserved;
    private long lastSnapshotsLost;
    private long lastUnderrunFrames;
    private long lastCriticalStalls;

    public PlayableOnlineNetworkHealthWindow(double windowSeconds)
    {
        if (!(windowSeconds > 0d)) throw new ArgumentOutOfRangeException(nameof(windowSeconds));
        this.windowSeconds = windowSeconds;
    }

    public void ObserveFrame()
    {
        frames++;
    }

    /// <summary>The first call opens the window; it is due once its length has passed.</summary>
    public bool Due(double nowSeconds)
    {
        if (double.IsNaN(openedAtSeconds))
        {
            openedAtSeconds = nowSeconds;
            return false;
        }
        return nowSeconds - openedAtSeconds >= windowSeconds;
    }

    public bool TryClose(double nowSeconds, ref PlayableOnlinePeerTelemetrySnapshot telemetry,
        double jitterP95Milliseconds, double snapshotRateHz, double cushionMilliseconds,
        int inputRedundancy, bool predictionEnabled, out PlayableOnlineNetworkHealthSample sample)
    {
        sample = default(PlayableOnlineNetworkHealthSample);
        if (!Due(nowSeconds)) return false;
        double elapsed = nowSeconds - openedAtSeconds;
        long received = telemetry.SnapshotsObserved - lastSnapshotsObserved;
        long lost = telemetry.SnapshotsLost - lastSnapshotsLost;
        long expected = received + lost;
        sample = new PlayableOnlineNetworkHealthSample
        {
            WindowSeconds = elapsed,
            RttMilliseconds = telemetry.SmoothedRttMilliseconds,
            RttVariationMilliseconds = telemetry.RttVariationMilliseconds,
            RttP95Milliseconds = telemetry.RttMilliseconds.P95,
            RttSamples = telemetry.RttSamples,
            LossPercent = expected > 0 ? 100d * lost / expected : 0d,
            SnapshotsReceived = received,
            JitterP95Milliseconds = jitterP95Milliseconds,
            SnapshotRateHz = snapshotRateHz,
            CushionMilliseconds = cushionMilliseconds,
            FramesPerSecond = elapsed > 0d ? frames / elapsed : 0d,
            UnderrunFrames = telemetry.UnderrunFrames - lastUnderrunFrames,
            CriticalStalls = telemetry.CriticalWatermarkStallMilliseconds.Count - lastCriticalStalls,
            CriticalStallP95Milliseconds = telemetry.CriticalWatermarkStallMilliseconds.P95,
            InputRedundancy = inputRedundancy,
            PredictionEnabled = predictionEnabled
        };
        lastSnapshotsObserved = telemetry.SnapshotsObserved;
        lastSnapshotsLost = telemetry.SnapshotsLost;
        lastUnderrunFrames = telemetry.UnderrunFrames;
        lastCriticalStalls = telemetry.CriticalWatermarkStallMilliseconds.Count;
        openedAtSeconds = nowSeconds;
        frames = 0;
        return true;
    }

    public static string LogLine(int slot, ref PlayableOnlineNetworkHealthSample sample)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        return "[SOLVEDEXNet] PLAYABLE_NETWORK_HEALTH slot=" + slot +
            " windowSeconds=" + sample.WindowSeconds.ToString("F1", c) +
            " rttMs=" + sample.RttMilliseconds.ToString("F1", c) +
            " rttVarMs=" + sample.RttVariationMilliseconds.ToString("F1", c) +
            " rttP95Ms=" + sample.RttP95Milliseconds.ToString("F1", c) +
            " rttSamples=" + sample.RttSamples +
            " lossPct=" + sample.LossPercent.ToString("F2", c) +
            " snapshots=" + sample.SnapshotsReceived +
            " jitterP95Ms=" + sample.JitterP95Milliseconds.ToString("F1", c) +
            " snapshotHz=" + sample.SnapshotRateHz.ToString("F1", c) +
            " cushionMs=" + sample.CushionMilliseconds.ToString("F1", c) +
            " fps=" + sample.FramesPerSecond.ToString("F1", c) +
            " underrunFrames=" + sample.UnderrunFrames +
            " criticalStalls=" + sample.CriticalStalls +
            " criticalStallP95Ms=" + sample.CriticalStallP95Milliseconds.ToString("F1", c) +
            " inputR=" + sample.InputRedundancy +
            " prediction=" + (sample.PredictionEnabled ? 1 : 0);
    }
}
