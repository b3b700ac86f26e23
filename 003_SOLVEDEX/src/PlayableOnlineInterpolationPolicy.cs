/// <summary>
/// The client's interpolation switch and the choice of the snapshots a frame is drawn from.
/// </summary>
public static class PlayableOnlineInterpolationPolicy
{
    /// <summary>
    /// Unset means on. "1" and "0" turn it on and off; any other value is refused and leaves it
    /// on.
    /// </summary>
    public static bool TryResolve(string value, out bool enabled)
    {
        return PlayableOnlineAdaptivePresentationClock.TryParseSwitch(value, out enabled);
    }

    /// <summary>
    /// Without interpolation the newest ready snapshot is shown alone at its own tick. With it,
    /// the frame needs a ready snapshot on each side of the render tick; otherwise it is refused
    /// and the last pose stays on screen.
    /// </summary>
    public static bool TrySelect(
        bool interpolationEnabled,
        int latestReady,
        uint latestServerTick,
        int lowerState,
        int upperState,
        double renderServerTick,
        ref PlayableOnlinePresentationSelection selection)
    {
        if (latestReady < 0)
        {
            return false;
        }
        if (!interpolationEnabled)
        {
            selection.FromIndex = latestReady;
            selection.ToIndex = latestReady;
            selection.RenderServerTick = latestServerTick;
            return true;
        }
        if (lowerState < 0 || upperState < 0 || lowerState > upperState || upperState > latestReady)
        {
            return false;
        }
        selection.FromIndex = lowerState;
        selection.ToIndex = upperState;
        selection.RenderServerTick = renderServerTick;
        return true;
    }
}
