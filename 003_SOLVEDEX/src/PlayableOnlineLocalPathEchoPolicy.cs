using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Whether the local path echo runs for a match. The match tuning asks for it; on a dev build,
/// SOLVEDEX_NET_LOCAL_PATH_ECHO overrides the tuning ("1"/"on" or "0"/"off"). The echo is a
/// client bridge for matches without prediction: a server, or a prediction mode other than off,
/// refuses it.
/// </summary>
public static class PlayableOnlineLocalPathEchoPolicy
{
    public static bool TryResolveForMatch(
        string environmentValue,
        bool developerOverridesAllowed,
        bool matchTuningRequestsEcho,
        bool isClient,
        PlayableOnlinePredictionMode predictionMode,
        out bool enabled,
        out PlayableOnlineLocalPathEchoRejection rejection,
        out PlayableOnlineLocalPathEchoSource source)
    {
        bool predictionOff = predictionMode == PlayableOnlinePredictionMode.Off;
        // The tuning is the fallback whatever the override says.
        enabled = isClient && predictionOff && matchTuningRequestsEcho;
        source = enabled ? PlayableOnlineLocalPathEchoSource.MatchTuning : PlayableOnlineLocalPathEchoSource.None;
        rejection = PlayableOnlineLocalPathEchoRejection.None;
        if (environmentValue == null || !developerOverridesAllowed)
            return true;

        bool requested;
        switch (environmentValue.Trim().ToLowerInvariant())
        {
            case "1":
            case "on":
                requested = true;
                break;
            case "0":
            case "off":
                requested = false;
                break;
            default:
                rejection = PlayableOnlineLocalPathEchoRejection.UnsupportedValue;
                return false;
        }
        if (!requested)
        {
            enabled = false;
            source = PlayableOnlineLocalPathEchoSource.Environment;
            return true;
        }
        if (!isClient)
        {
            rejection = PlayableOnlineLocalPathEchoRejection.Server;
            return false;
        }
        if (!predictionOff)
        {
            rejection = PlayableOnlineLocalPathEchoRejection.PredictionEnabled;
            return false;
        }
        enabled = true;
        source = PlayableOnlineLocalPathEchoSource.Environment;
        return true;
    }

    public static string RejectionToken(PlayableOnlineLocalPathEchoRejection rejection)
    {
        switch (rejection)
        {
            case PlayableOnlineLocalPathEchoRejection.None: return "none";
            case PlayableOnlineLocalPathEchoRejection.UnsupportedValue: return "unsupported-value";
            case PlayableOnlineLocalPathEchoRejection.Server: return "server";
            case PlayableOnlineLocalPathEchoRejection.PredictionEnabled: return "prediction-enabled";
            default: return "unknown";
        }
    }

    public static string SourceToken(PlayableOnlineLocalPathEchoSource source)
    {
        switch (source)
        {
            case PlayableOnlineLocalPathEchoSource.None: return "none";
            case PlayableOnlineLocalPathEchoSource.Environment: return "environment";
            case PlayableOnlineLocalPathEchoSource.MatchTuning: return "match-tuning";
            default: return "unknown";
        }
    }
}
