using System;

/// <summary>
/// The SOLVEDEX_NET_CUSHION switch: which estimator sizes the adaptive playout cushion, with its
/// safety margin and its floor in snapshot intervals. Historique (the default) reads a high
/// percentile of the arrival-lag history; Retard follows the newest lags and keeps a wider margin.
/// </summary>
public static class PlayableOnlineCushionEstimatorPolicy
{
    /// <summary>
    /// Unset gives Historique. A value that names neither estimator is refused and also gives
    /// Historique, the fallback the caller reports.
    /// </summary>
    public static bool TryResolve(string value, out PlayableOnlineCushionEstimator estimator)
    {
        estimator = PlayableOnlineCushionEstimator.Historique;
        if (value == null)
        {
            return true;
        }
        string token = value.Trim();
        if (string.Equals(token, "historique", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (string.Equals(token, "retard", StringComparison.OrdinalIgnoreCase))
        {
            estimator = PlayableOnlineCushionEstimator.Retard;
            return true;
        }
        return false;
    }

    public static string LogToken(PlayableOnlineCushionEstimator estimator)
    {
        return estimator == PlayableOnlineCushionEstimator.Retard ? "retard" : "historique";
    }

    public static double MarginMilliseconds(PlayableOnlineCushionEstimator estimator)
    {
        return estimator == PlayableOnlineCushionEstimator.Retard ? 8d : 4d;
    }

    public static double FloorSnapshotIntervals(PlayableOnlineCushionEstimator estimator)
    {
        return estimator == PlayableOnlineCushionEstimator.Retard ? 1.5d : 1d;
    }
}
