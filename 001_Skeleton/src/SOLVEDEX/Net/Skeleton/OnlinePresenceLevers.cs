using System;
using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Reads the presence timings that the environment may override. An unset lever takes its
    /// default; a value that is not a number within bounds is refused and also gives the default.
    /// </summary>
    public static class OnlinePresenceLevers
    {
        public const string AllLeftTimeoutEnvironment = "SOLVEDEX_NET_ALL_LEFT_TIMEOUT_S";
        public const double DefaultAllLeftTimeoutSeconds = 60d;

        public static double Resolve(
            Func<string, string> environment,
            string name,
            double defaultSeconds,
            double minimumSeconds,
            double maximumSeconds,
            out bool wasSet,
            out bool valid)
        {
            string raw = environment == null ? null : environment(name);
            wasSet = !string.IsNullOrEmpty(raw);
            valid = true;
            if (!wasSet)
            {
                return defaultSeconds;
            }
            double value;
            if (!double.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
                || value < minimumSeconds || value > maximumSeconds)
            {
                valid = false;
                return defaultSeconds;
            }
            return value;
        }

        public static double ResolveAllLeftTimeoutSeconds(Func<string, string> environment)
        {
            bool wasSet;
            bool valid;
            double seconds = Resolve(
                environment, AllLeftTimeoutEnvironment, DefaultAllLeftTimeoutSeconds, 1d, 900d,
                out wasSet, out valid);
            if (wasSet && !valid)
            {
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_PRESENCE_LEVER_REJECTED allLeftTimeout=refuse default="
                    + DefaultAllLeftTimeoutSeconds.ToString("F0", CultureInfo.InvariantCulture));
            }
            return seconds;
        }
    }
}
