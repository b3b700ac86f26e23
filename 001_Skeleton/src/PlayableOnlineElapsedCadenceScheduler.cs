using System;

/// <summary>
/// Steps a fixed-rate emitter by elapsed time: the emissions due since the last step, at most a
/// given number per step. Emissions past that cap are dropped with their time, so the carried
/// remainder stays below one interval and a long frame never causes a burst later.
/// </summary>
public static class PlayableOnlineElapsedCadenceScheduler
{
    public static PlayableOnlineElapsedCadenceStep Schedule(
        double accumulatedSeconds, double elapsedSeconds, double intervalSeconds, int maximumEmissions)
    {
        if (!(intervalSeconds > 0d)) throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
        double total = Math.Max(0d, accumulatedSeconds) +
            (double.IsNaN(elapsedSeconds) ? 0d : Math.Max(0d, elapsedSeconds));
        long due = (long)Math.Floor(total / intervalSeconds);
        int emissions = (int)Math.Min(due, Math.Max(0, maximumEmissions));
        long dropped = due - emissions;
        return new PlayableOnlineElapsedCadenceStep
        {
            EmissionCount = emissions,
            DroppedEmissionCount = (int)Math.Min(dropped, int.MaxValue),
            RemainingSeconds = total - due * intervalSeconds,
            StarvationSeconds = dropped * intervalSeconds
        };
    }
}
