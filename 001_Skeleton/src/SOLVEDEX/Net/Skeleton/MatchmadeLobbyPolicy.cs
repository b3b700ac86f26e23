using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The rules of a matchmade lobby: which commands it takes, how a seat's creature becomes a
    /// cast, and the cadence of its presentation, loadout and launch sends.
    /// </summary>
    public static class MatchmadeLobbyPolicy
    {
        /// <summary>Spacing of every resend to one peer.</summary>
        public const double RetryIntervalSeconds = 0.25d;

        /// <summary>
        /// Handshake, heartbeat, close and presentation acknowledgement are handled; the custom
        /// lobby's own commands have no meaning in a matchmade lobby and are ignored.
        /// </summary>
        public static MatchmadeLobbyCommandDisposition ClassifyServerMessage(byte message)
        {
            switch (message)
            {
                case 1:  // ClientHello
                case 4:  // Ping
                case 6:  // Close
                case 17: // ClientProof
                case 21: // MatchPresentationAcknowledged
                    return MatchmadeLobbyCommandDisposition.Handled;
                case 9:  // Ready
                case 11: // SelectionUpdate
                case 12: // HostSettingsUpdate
                case 14: // HostTimeEffectsUpdate
                case 15: // TeamConfigurationUpdate
                    return MatchmadeLobbyCommandDisposition.Ignored;
                default:
                    return MatchmadeLobbyCommandDisposition.Unknown;
            }
        }

        /// <summary>The first cast of the catalogue that is not retired; 0 when all are.</summary>
        public static int ResolveMatchDefaultCastIndex(
            IReadOnlyList<string> orderedSlugs,
            Func<string, bool> isRetired,
            out OnlineCastDefaultSource source)
        {
            if (orderedSlugs != null)
            {
                for (int index = 0; index < orderedSlugs.Count; index++)
                {
                    if (!string.IsNullOrEmpty(orderedSlugs[index])
                        && (isRetired == null || !isRetired(orderedSlugs[index])))
                    {
                        source = index == 0 ? OnlineCastDefaultSource.FirstInCatalog : OnlineCastDefaultSource.FirstEligible;
                        return index;
                    }
                }
            }
            source = OnlineCastDefaultSource.NoCatalog;
            return 0;
        }

        public static MatchmadeCastResolution ResolveCastIndex(
            string creatureSlug,
            IReadOnlyList<string> orderedSlugs,
            Func<string, bool> isRetired,
            int defaultCast,
            out int index)
        {
            index = defaultCast;
            if (string.IsNullOrEmpty(creatureSlug))
            {
                return MatchmadeCastResolution.DefaultedNoChoice;
            }
            int found = IndexOf(orderedSlugs, creatureSlug);
            if (found < 0)
            {
                return MatchmadeCastResolution.DefaultedUnknownSlug;
            }
            if (isRetired != null && isRetired(creatureSlug))
            {
                return MatchmadeCastResolution.DefaultedRetiredSlug;
            }
            index = found;
            return MatchmadeCastResolution.Resolved;
        }

        /// <summary>
        /// A claimed cast whose slug is retired is replaced by the first cast that is not;
        /// returns false when the claim stands.
        /// </summary>
        public static bool ReplaceRetiredSelection(
            int claimedCast,
            IReadOnlyList<string> orderedSlugs,
            Func<string, bool> isRetired,
            int maximumCastIndex,
            out int replacement)
        {
            replacement = claimedCast;
            if (orderedSlugs == null || isRetired == null || claimedCast < 0 || claimedCast >= orderedSlugs.Count
                || !isRetired(orderedSlugs[claimedCast]))
            {
                return false;
            }
            OnlineCastDefaultSource source;
            int fallback = ResolveMatchDefaultCastIndex(orderedSlugs, isRetired, out source);
            if (!PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(fallback, maximumCastIndex))
            {
                return false;
            }
            replacement = fallback;
            return true;
        }

        public static bool ShouldRetryDuringLaunchGrace(bool withinGrace, double nowSeconds, double lastAttemptSeconds)
        {
            return withinGrace && nowSeconds - lastAttemptSeconds >= RetryIntervalSeconds;
        }

        public static bool AreLoadoutsFullyDelivered(byte deliveredSeatMask, int seatCount)
        {
            byte all = OnlineSessionPolicy.OccupiedMaskForCount(seatCount);
            return (deliveredSeatMask & all) == all;
        }

        public static bool ShouldDeliverLoadoutsToPeer(bool fullyDelivered, double nowSeconds, double lastAttemptSeconds)
        {
            return !fullyDelivered && nowSeconds - lastAttemptSeconds >= RetryIntervalSeconds;
        }

        public static bool ShouldEmitPresentationToPeer(
            bool presentationWindowOpen,
            bool acknowledged,
            double nowSeconds,
            double lastAttemptSeconds)
        {
            return presentationWindowOpen && !acknowledged && nowSeconds - lastAttemptSeconds >= RetryIntervalSeconds;
        }

        /// <summary>
        /// A non-base tuning not yet delivered takes the presentation slot, once the first
        /// presentation has gone out.
        /// </summary>
        public static bool ShouldReemissionCarryMatchTuning(bool tuningIsBase, bool tuningDelivered, int presentationsSent)
        {
            return !tuningIsBase && !tuningDelivered && presentationsSent > 0;
        }

        public static bool ShouldArmLaunchAtDeadline(
            bool anchored,
            bool matchStarted,
            bool launchArmed,
            double elapsedSinceAnchorSeconds,
            int presentationSeconds)
        {
            return anchored && !matchStarted && !launchArmed && elapsedSinceAnchorSeconds >= presentationSeconds;
        }

        /// <summary>
        /// The broadcast is over once every recipient was served, or when the start grace ran out.
        /// </summary>
        public static bool LaDiffusionEstTerminee(byte destinataires, byte siegesServis, bool dansLaGrace)
        {
            return (siegesServis & destinataires) == destinataires || !dansLaGrace;
        }

        public static byte ComputeAiSeatMask(byte occupiedMask, byte humanSeatMask)
        {
            return (byte)(occupiedMask & ~humanSeatMask);
        }

        public static byte ComputeNoShowMask(byte occupiedMask, byte humanSeatMask, byte personaSeatMask)
        {
            return (byte)(occupiedMask & ~humanSeatMask & ~personaSeatMask);
        }

        /// <summary>
        /// A persona "joins" at a seeded moment within the first three quarters of the
        /// presentation window, so fake profiles do not all arrive at once.
        /// </summary>
        public static double PersonaArrivalOffsetSeconds(float unit, int presentationSeconds)
        {
            if (presentationSeconds <= 0)
            {
                return 0d;
            }
            double clamped = unit < 0f ? 0d : unit >= 1f ? 1d : unit;
            return clamped * presentationSeconds * 0.75d;
        }

        private static int IndexOf(IReadOnlyList<string> orderedSlugs, string slug)
        {
            if (orderedSlugs == null)
            {
                return -1;
            }
            for (int index = 0; index < orderedSlugs.Count; index++)
            {
                if (string.Equals(orderedSlugs[index], slug, StringComparison.Ordinal))
                {
                    return index;
                }
            }
            return -1;
        }
    }
}
