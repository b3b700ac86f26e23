namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Power-ups exist by the server's word alone in an online match: only the server spawns them
    /// and enables them in its match settings; clients show the replicated ones. Offline play keeps
    /// its own spawner.
    /// </summary>
    public static class OnlinePowerupAuthorityPolicy
    {
        public static bool ShouldRunSpawner(bool playableOnline, bool isServer)
        {
            return !playableOnline || isServer;
        }

        public static bool ShouldEnableAuthoritativePowerups(bool isServer)
        {
            return isServer;
        }
    }
}
