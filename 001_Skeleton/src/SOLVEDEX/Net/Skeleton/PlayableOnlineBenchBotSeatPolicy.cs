using System;
using System.Globalization;
using SOLVEDEX.Net.Contracts;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Seats a server hands to bots from the start (SOLVEDEX_NET_BENCH_BOT_SEATS for benches,
    /// the matchmade AI seats otherwise). The bench value is "all", a decimal mask or a 0x hex
    /// mask within the roster; an official deployment refuses it.
    /// </summary>
    public static class PlayableOnlineBenchBotSeatPolicy
    {
        public static PlayableOnlineBenchBotSeatResolution Resolve(string requested,
            DeploymentEnvironment environment, int actorCount, out byte mask)
        {
            mask = 0;
            if (environment == DeploymentEnvironment.Official)
                return PlayableOnlineBenchBotSeatResolution.RefusedProduction;
            if (requested == null || !OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
                return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            string value = requested.Trim();
            byte roster = OnlineSessionPolicy.OccupiedMaskForCount(actorCount);
            uint parsed;
            if (string.Equals(value, "all", StringComparison.OrdinalIgnoreCase))
            {
                parsed = roster;
            }
            else if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (!uint.TryParse(value.Substring(2), NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out parsed))
                    return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            }
            else if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
            {
                return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            }
            if ((parsed & ~(uint)roster) != 0u) return PlayableOnlineBenchBotSeatResolution.RefusedInvalidMask;
            mask = (byte)parsed;
            return PlayableOnlineBenchBotSeatResolution.Configured;
        }

        /// <summary>
        /// Adds the seats to the bot-controlled and pending-takeover masks. A mask that is empty
        /// or reaches outside the roster leaves both unchanged and fails.
        /// </summary>
        public static bool TryArm(int actorCount, byte requestedMask, byte botControlledMask,
            byte pendingTakeoverMask, out byte armedMask, out byte armedPending)
        {
            armedMask = botControlledMask;
            armedPending = pendingTakeoverMask;
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount) || requestedMask == 0 ||
                (requestedMask & ~OnlineSessionPolicy.OccupiedMaskForCount(actorCount)) != 0)
            {
                return false;
            }
            armedMask = (byte)(botControlledMask | requestedMask);
            armedPending = (byte)(pendingTakeoverMask | requestedMask);
            return true;
        }
    }
}
