using System;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// The server's adaptive priming of one seat's input queue (net tuning lever iq): a starvation of
/// the motor queue raises the priming depth at once; otherwise, at most once every 10 seconds, an
/// arrival jitter p95 above one tick raises it and a clean link (p95 at or below 4 ms) lowers it.
/// The depth stays between 1 and 4 and starts at 2.
/// </summary>
public sealed class PlayableOnlineAdaptiveInputQueuePolicyV28
{
    public const int InitialPrimingDepth = 2;
    public const int MinimumPrimingDepth = 1;
    public const int MaximumPrimingDepth = 4;
    public const double CleanP95Milliseconds = 4d;
    public const double HysteresisSeconds = 10d;
    private const double TickMilliseconds = 1000d / 60d;
    private const int MinimumSamples = 60;
    private const int SampleCapacity = 240;

    private readonly double[] jitterSamples = new double[SampleCapacity];
    private readonly double[] sortScratch = new double[SampleCapacity];
    private int sampleCount;
    private int sampleNext;
    private bool hasArrival;
    private uint lastTick;
    private double lastArrivalSeconds;
    private long lastStarvationCount;
    private double lastChangeSeconds;
    private bool hasChanged;
    private int raises;
    private int lowers;

    public PlayableOnlineAdaptiveInputQueuePolicyV28()
    {
        Reset();
    }

    public int PrimingDepth { get; private set; }

    public void Reset()
    {
        PrimingDepth = InitialPrimingDepth;
        sampleCount = 0;
        sampleNext = 0;
        hasArrival = false;
        lastTick = 0;
        lastArrivalSeconds = 0d;
        lastStarvationCount = 0;
        lastChangeSeconds = 0d;
        hasChanged = false;
        raises = 0;
        lowers = 0;
    }

    /// <summary>
    /// One jitter sample per newer command: how far its arrival strays from the ticks it
    /// advances. Repeated and older ticks are not samples.
    /// </summary>
    public void ObserveCommandArrival(uint clientTick, double arrivalSeconds)
    {
        if (hasArrival && clientTick > lastTick)
        {
            double expected = (clientTick - lastTick) * TickMilliseconds;
            double actual = (arrivalSeconds - lastArrivalSeconds) * 1000d;
            jitterSamples[sampleNext] = Math.Abs(actual - expected);
            sampleNext = (sampleNext + 1) % SampleCapacity;
            if (sampleCount < SampleCapacity) sampleCount++;
        }
        if (!hasArrival || clientTick > lastTick)
        {
            hasArrival = true;
            lastTick = clientTick;
            lastArrivalSeconds = arrivalSeconds;
        }
    }

    public bool Evaluate(double nowSeconds, long starvationCount, out PlayableOnlineAdaptiveInputQueueChange change)
    {
        change = PlayableOnlineAdaptiveInputQueueChange.None;
        bool starved = starvationCount > lastStarvationCount;
        lastStarvationCount = starvationCount;
        if (starved)
        {
            if (PrimingDepth >= MaximumPrimingDepth) return false;
            Apply(PrimingDepth + 1, nowSeconds);
            change = PlayableOnlineAdaptiveInputQueueChange.Starvation;
            return true;
        }
        if (hasChanged && nowSeconds - lastChangeSeconds < HysteresisSeconds) return false;
        if (sampleCount < MinimumSamples) return false;
        double p95 = JitterP95Milliseconds();
        if (p95 > TickMilliseconds && PrimingDepth < MaximumPrimingDepth)
        {
            Apply(PrimingDepth + 1, nowSeconds);
            change = PlayableOnlineAdaptiveInputQueueChange.Jitter;
            return true;
        }
        if (p95 <= CleanP95Milliseconds && PrimingDepth > MinimumPrimingDepth)
        {
            Apply(PrimingDepth - 1, nowSeconds);
            change = PlayableOnlineAdaptiveInputQueueChange.CleanLink;
            return true;
        }
        return false;
    }

    public double JitterP95Milliseconds()
    {
        if (sampleCount == 0) return 0d;
        Array.Copy(jitterSamples, sortScratch, sampleCount);
        Array.Sort(sortScratch, 0, sampleCount);
        int index = (int)Math.Ceiling(0.95 * sampleCount) - 1;
        return sortScratch[Math.Max(0, Math.Min(sampleCount - 1, index))];
    }

    public string Describe()
    {
        return "amorcage=" + PrimingDepth
            + " giguep95Ms=" + JitterP95Milliseconds().ToString("0.0", CultureInfo.InvariantCulture)
            + " echantillons=" + sampleCount
            + " famines=" + lastStarvationCount
            + " hausses=" + raises
            + " baisses=" + lowers;
    }

    public static string ChangeToken(PlayableOnlineAdaptiveInputQueueChange change)
    {
        switch (change)
        {
            case PlayableOnlineAdaptiveInputQueueChange.CleanLink: return "lien-propre";
            case PlayableOnlineAdaptiveInputQueueChange.Jitter: return "gigue";
            case PlayableOnlineAdaptiveInputQueueChange.Starvation: return "famine";
            default: return "aucune";
        }
    }

    private void Apply(int depth, double nowSeconds)
    {
        if (depth > PrimingDepth) raises++;
        else lowers++;
        PrimingDepth = depth;
        lastChangeSeconds = nowSeconds;
        hasChanged = true;
        // Les échantillons d'avant le changement ne jugent pas la nouvelle profondeur.
        sampleCount = 0;
        sampleNext = 0;
    }
}
