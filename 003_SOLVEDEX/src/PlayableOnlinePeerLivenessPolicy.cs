using System;

/// <summary>
/// The silence after which a peer counts as gone, from its measured round trip: ten retransmission
/// timeouts (smoothed RTT plus four variations), held between 3 and 30 seconds; 8 seconds while no
/// round trip has been measured.
/// </summary>
public static class PlayableOnlinePeerLivenessPolicy
{
    public const double FallbackSeconds = 8d;
    public const double MinimumSeconds = 3d;
    public const double MaximumSeconds = 30d;
    private const double RetransmissionTimeouts = 10d;

    public static double ResolveTimeoutSeconds(long rttSamples, double smoothedRttMilliseconds,
        double rttVariationMilliseconds)
    {
        if (rttSamples <= 0 || double.IsNaN(smoothedRttMilliseconds) || double.IsInfinity(smoothedRttMilliseconds)
            || double.IsNaN(rttVariationMilliseconds) || double.IsInfinity(rttVariationMilliseconds))
            return FallbackSeconds;
        double rto = Math.Max(0d, smoothedRttMilliseconds) + 4d * Math.Max(0d, rttVariationMilliseconds);
        return Math.Min(MaximumSeconds, Math.Max(MinimumSeconds, RetransmissionTimeouts * rto / 1000d));
    }
}
