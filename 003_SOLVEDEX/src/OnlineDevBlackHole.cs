using System;
using System.Globalization;
using SOLVEDEX.UI2;

/// <summary>Dev-only window in which the client neither pumps nor sends on a connected transport, so the wire looks dead to the peer. Inert while the dev gate is closed.</summary>
public static class OnlineDevBlackHole
{
    public const double DefaultSeconds = 12;
    public const double MinimumSeconds = 1;
    public const double MaximumSeconds = 120;

    /// <summary>
    /// NaN means no window is open. Every check tests for NaN rather than comparing against a
    /// sentinel time.
    /// </summary>
    private static double untilRealtimeSeconds = double.NaN;
    private static bool endLogged = true;

    /// <summary>True only inside the window (evaluating it also logs the one-line end when a window just expired).</summary>
    public static bool IsActive
    {
        get
        {
            if (double.IsNaN(untilRealtimeSeconds)) return false;
            // Uses realtime rather than scaled time, so pausing or changing the timescale does not
            // lengthen or shorten the window.
            if (UnityEngine.Time.realtimeSinceStartupAsDouble < untilRealtimeSeconds) return true;
            // The end is logged once, lazily, by the first read after expiry. If IsActive is never
            // read, ENDED is never logged.
            if (!endLogged) { endLogged = true; UnityEngine.Debug.Log("[SOLVEDEXNet] DEV_NET_BLACK_HOLE_ENDED"); }
            untilRealtimeSeconds = double.NaN;
            return false;
        }
    }

    /// <summary>
    /// Opens the window for <paramref name="seconds"/> (clamped to 1..120 s; NaN or infinity uses the default);
    /// refused while the dev gate is closed, and logged as ENGAGED. A second engagement restarts the window
    /// from now and is logged again.
    /// </summary>
    public static bool Engage(double seconds)
    {
        return Engage(seconds, "sonde");
    }

    /// <summary>Site-qualified engagement for visible operator proof; the bench still uses the unqualified exactly-once latch.</summary>
    public static bool Engage(double seconds, string site)
    {
        if (!UI2Dev.IsEnabled)
        {
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] DEV_NET_BLACK_HOLE_REFUSED reason=porte-de-developpement-fermee site=" + (site ?? "inconnu"));
            return false;
        }
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = DefaultSeconds;
        // For example, 0.2 s becomes 1 s and 500 s becomes 120 s.
        double lape = Math.Max(MinimumSeconds, Math.Min(MaximumSeconds, seconds));
        untilRealtimeSeconds = UnityEngine.Time.realtimeSinceStartupAsDouble + lape;
        endLogged = false;
        UnityEngine.Debug.LogWarning("[SOLVEDEXNet] DEV_NET_BLACK_HOLE_ENGAGED seconds=" + lape.ToString("0.###", CultureInfo.InvariantCulture) + " site=" + (site ?? "inconnu") + " effet=aucun-pump-aucun-envoi-cote-client");
        return true;
    }

    /// <summary>Closes the window now (idempotent; a no-op without a window).</summary>
    public static void Release()
    {
        if (double.IsNaN(untilRealtimeSeconds)) return;
        untilRealtimeSeconds = double.NaN;
        endLogged = true;
        UnityEngine.Debug.Log("[SOLVEDEXNet] DEV_NET_BLACK_HOLE_RELEASED");
    }

    private static bool benchEngagedOnce;

    /// <summary>
    /// The bench's EXACTLY-ONCE engagement: one window per PROCESS. A second call returns false.
    /// </summary>
    internal static bool TryEngageForBench(double seconds)
    {
        // The latch is set before Engage runs, so a call refused by a closed dev gate still uses
        // up the process's single bench engagement.
        if (benchEngagedOnce) return false;
        benchEngagedOnce = true;
        return Engage(seconds, "banc");
    }

    /// <summary>SubsystemRegistration: a window never survives into a fresh player start.</summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetForPlayerStart()
    {
        untilRealtimeSeconds = double.NaN;
        endLogged = true;
        benchEngagedOnce = false;
    }
}
