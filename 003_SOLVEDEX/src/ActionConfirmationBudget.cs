using System;

/// <summary>
/// How long a predicted local action may wait for the server's confirmation before the client
/// gives it up: a round trip with four times its variation, plus the snapshot arrival quantum and
/// the arrival jitter, bounded to 0.1..1.5 s. Without round-trip samples yet, 0.5 s.
/// </summary>
public static class ActionConfirmationBudget
{
    public const double MinimumSeconds = 0.1d;
    public const double MaximumSeconds = 1.5d;
    public const double UnmeasuredSeconds = 0.5d;

    public static double CalculateSeconds(
        ref PlayableOnlinePeerTelemetrySnapshot telemetry, double arrivalQuantumSeconds)
    {
        if (telemetry.RttSamples <= 0 || double.IsNaN(telemetry.SmoothedRttMilliseconds)
            || double.IsInfinity(telemetry.SmoothedRttMilliseconds))
        {
            return UnmeasuredSeconds;
        }
        double milliseconds = telemetry.SmoothedRttMilliseconds
            + 4d * Math.Max(0d, telemetry.RttVariationMilliseconds)
            + Math.Max(0d, telemetry.ArrivalJitterMilliseconds);
        double seconds = milliseconds / 1000d + Math.Max(0d, arrivalQuantumSeconds);
        if (double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            return UnmeasuredSeconds;
        }
        return Math.Min(MaximumSeconds, Math.Max(MinimumSeconds, seconds));
    }
}
