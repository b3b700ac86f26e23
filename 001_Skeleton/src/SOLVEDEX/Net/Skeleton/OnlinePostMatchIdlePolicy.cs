namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// A rematch lobby where nothing happens for five minutes closes the dedicated server.
    /// </summary>
    public static class OnlinePostMatchIdlePolicy
    {
        public const double IdleThresholdSeconds = 300d;

        public static bool ShouldClose(double idleSeconds)
        {
            return idleSeconds >= IdleThresholdSeconds;
        }
    }
}
