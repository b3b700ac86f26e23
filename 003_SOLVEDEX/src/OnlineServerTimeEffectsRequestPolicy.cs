using System;

/// <summary>SOLVEDEX_NET_SERVER_TIME_EFFECTS arme les effets de temps serveur par « 1 » ou « true ».</summary>
public static class OnlineServerTimeEffectsRequestPolicy
{
    public static bool IsEnabledRequest(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return false;
        string value = raw.Trim();
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }
}
