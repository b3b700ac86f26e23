using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The prediction mode from SOLVEDEX_NET_PREDICTION, a kill switch: unset leaves full
    /// prediction; "0" or "off" turns it off; "movement", "full", "1" or "on" choose a mode. Any
    /// other value is refused and prediction is off.
    /// </summary>
    public static class PlayableOnlinePredictionPolicy
    {
        public static bool TryResolve(string value, out PlayableOnlinePredictionMode mode)
        {
            mode = PlayableOnlinePredictionMode.Full;
            if (value == null) return true;
            string token = value.Trim().ToLowerInvariant();
            switch (token)
            {
                case "0":
                case "off":
                    mode = PlayableOnlinePredictionMode.Off;
                    return true;
                case "movement":
                    mode = PlayableOnlinePredictionMode.Movement;
                    return true;
                case "1":
                case "on":
                case "full":
                    mode = PlayableOnlinePredictionMode.Full;
                    return true;
                default:
                    mode = PlayableOnlinePredictionMode.Off;
                    return false;
            }
        }

        public static string LogToken(PlayableOnlinePredictionMode mode)
        {
            switch (mode)
            {
                case PlayableOnlinePredictionMode.Off: return "off";
                case PlayableOnlinePredictionMode.Movement: return "movement";
                case PlayableOnlinePredictionMode.Full: return "full";
                default: return "inconnu";
            }
        }
    }
}
