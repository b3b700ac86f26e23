namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Whether the server probes each peer's snapshot rate upward (SOLVEDEX_NET_RATE_PROBE):
    /// off when unset, "1" turns it on, "0" keeps it off; any other value is refused and probing
    /// stays off.
    /// </summary>
    public static class PlayableOnlinePeerRateProbePolicy
    {
        public static bool TryResolve(string value, out bool probing)
        {
            probing = false;
            if (value == null) return true;
            if (value == "1")
            {
                probing = true;
                return true;
            }
            return value == "0";
        }
    }
}
