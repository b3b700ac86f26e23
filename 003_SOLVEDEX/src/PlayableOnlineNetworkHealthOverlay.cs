using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The on-screen network health readout of the client: shown when SOLVEDEX_NET_HEALTH_OVERLAY is
/// "1" or when turned on in play; the runtime publishes one health sample per overlay window while
/// it is visible, and the readout keeps the latest one and its line of text.
/// </summary>
public static class PlayableOnlineNetworkHealthOverlay
{
    public const string Environment = "SOLVEDEX_NET_HEALTH_OVERLAY";

    private static bool visible;
    private static bool resolved;
    private static PlayableOnlineNetworkHealthSample latest;

    public static bool Visible
    {
        get
        {
            if (!resolved)
            {
                resolved = true;
                visible = System.Environment.GetEnvironmentVariable(Environment) == "1";
            }
            return visible;
        }
        set
        {
            resolved = true;
            visible = value;
        }
    }

    public static bool HasSample { get; private set; }
    public static double PublishedAtSeconds { get; private set; }
    public static string Text { get; private set; } = string.Empty;
    public static PlayableOnlineNetworkHealthSample Latest { get { return latest; } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        visible = false;
        resolved = false;
        latest = default(PlayableOnlineNetworkHealthSample);
        HasSample = false;
        PublishedAtSeconds = 0d;
        Text = string.Empty;
    }

    public static void Publish(in PlayableOnlineNetworkHealthSample sample, double nowSeconds)
    {
        latest = sample;
        HasSample = true;
        PublishedAtSeconds = nowSeconds;
        Text = "RTT " + Number(sample.RttMilliseconds) + " ms (p95 " + Number(sample.RttP95Milliseconds) + ")"
            + "  perte " + Number(sample.LossPercent) + " %"
            + "  gigue " + Number(sample.JitterP95Milliseconds) + " ms"
            + "  " + Number(sample.SnapshotRateHz) + " Hz"
            + "  coussin " + Number(sample.CushionMilliseconds) + " ms"
            + "  " + Number(sample.FramesPerSecond) + " i/s"
            + "  R" + sample.InputRedundancy
            + (sample.PredictionEnabled ? "  prédiction" : string.Empty);
    }

    private static string Number(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value)
            ? "-" : value.ToString("0", CultureInfo.InvariantCulture);
    }
}
