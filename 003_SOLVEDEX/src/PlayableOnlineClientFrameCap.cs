using System;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The client's frame cap (SOLVEDEX_NET_CLIENT_FRAME_CAP): an integer rate from 15 to 1000 caps
/// the client's frames there, with vsync off; unset leaves the frames as they are, and any other
/// value is refused with a warning. The server never takes it.
/// </summary>
public static class PlayableOnlineClientFrameCap
{
    public const string Environment = "SOLVEDEX_NET_CLIENT_FRAME_CAP";
    public const int MinimumCap = 15;
    public const int MaximumCap = 1000;

    /// <summary>A valid cap was requested.</summary>
    public static bool Armed { get; private set; }
    public static int Cap { get; private set; }
    /// <summary>The cap was written to the engine's frame settings.</summary>
    public static bool CapApplied { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Armed = false;
        Cap = 0;
        CapApplied = false;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void ArmFromEnvironment()
    {
        string value = System.Environment.GetEnvironmentVariable(Environment);
        if (value == null || NetMode.IsServer) return;
        int cap;
        if (!TryParse(value, out cap))
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CLIENT_FRAME_CAP_REJECTED value="
                + (value.Length == 0 ? "empty" : "invalid") + " expected=" + MinimumCap + ".." + MaximumCap);
            return;
        }
        Armed = true;
        Cap = cap;
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = cap;
        CapApplied = true;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_FRAME_CAP cap=" + cap + " vSyncCount=0");
    }

    public static bool TryParse(string value, out int cap)
    {
        cap = 0;
        int parsed;
        if (string.IsNullOrEmpty(value)
            || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
            || parsed < MinimumCap || parsed > MaximumCap) return false;
        cap = parsed;
        return true;
    }
}
