using System;

/// <summary>
/// The queuing delay seen in one peer's heartbeat round trips: the base is the fastest round trip
/// of the last 30 seconds (kept over two windows, so it never jumps up at a window edge), the
/// threshold is that base plus half of it and at least 30 ms, and the link counts as queuing when
/// two samples in a row stand above the threshold. NaN until a sample is seen.
/// </summary>
public sealed class PlayableOnlinePeerQueueDelay
{
    public const double WindowSeconds = 30d;
    public const double MinimumMarginSeconds = 0.03;
    public const double BaseMarginFraction = 0.5;

    private double windowStartSeconds = double.NaN;
    private double currentWindowMinimum = double.NaN;
    private double previousWindowMinimum = double.NaN;
    private int samplesAbove;

    public double BaseSeconds { get; private set; } = double.NaN;
    public double LastSampleSeconds { get; private set; } = double.NaN;
    public double ThresholdSeconds
    {
        get
        {
            return double.IsNaN(BaseSeconds)
                ? double.NaN
                : BaseSeconds + Math.Max(MinimumMarginSeconds, BaseSeconds * BaseMarginFraction);
        }
    }
    public bool Queued { get { return samplesAbove >= 2; } }

    public void Observe(double rttSeconds, double nowSeconds)
    {
        if (double.IsNaN(rttSeconds) || double.IsInfinity(rttSeconds) || rttSeconds < 0d) return;
        if (double.IsNaN(windowStartSeconds) || nowSeconds - windowStartSeconds >= WindowSeconds)
        {
            previousWindowMinimum = currentWindowMinimum;
            currentWindowMinimum = double.NaN;
            windowStartSeconds = nowSeconds;
        }
        if (double.IsNaN(currentWindowMinimum) || rttSeconds < currentWindowMinimum)
            currentWindowMinimum = rttSeconds;
        BaseSeconds = double.IsNaN(previousWindowMinimum)
            ? currentWindowMinimum
            : Math.Min(previousWindowMinimum, currentWindowMinimum);
        LastSampleSeconds = rttSeconds;
        samplesAbove = rttSeconds > ThresholdSeconds ? samplesAbove + 1 : 0;
    }
}
