using System.Globalization;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// How many due commands a client sends in one frame. With prediction on, every due command
    /// goes out; without it, at most the burst maximum (SOLVEDEX_NET_COMMAND_BURST, 1 to 8,
    /// default 2) and the rest are coalesced into the later commands.
    /// </summary>
    public static class PlayableOnlineCommandBurstPolicy
    {
        public const int DefaultMaximum = 2;
        public const int MinimumMaximum = 1;
        public const int MaximumMaximum = 8;

        /// <summary>An unset value keeps the default; a value that is not a whole number in range is refused.</summary>
        public static bool TryResolve(string value, out int maximum)
        {
            maximum = DefaultMaximum;
            if (value == null) return true;
            int parsed;
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) ||
                parsed < MinimumMaximum || parsed > MaximumMaximum)
            {
                return false;
            }
            maximum = parsed;
            return true;
        }

        public static int Emissions(int due, int maximum, bool predictionEnabled)
        {
            if (due <= 0) return 0;
            return predictionEnabled ? due : System.Math.Min(due, maximum);
        }
    }
}
