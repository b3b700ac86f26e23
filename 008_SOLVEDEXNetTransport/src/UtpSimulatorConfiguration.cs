/*
 * Turns four optional environment variables into a simulator envelope: one-way latency (given
 * directly or as an even round trip), jitter and loss percentage. When none of them is set, the
 * result is the default value with Enabled false. Setting any of them, even to "0", enables the
 * simulator. Values must be plain non-negative integers within range limits, and any violation
 * throws InvalidOperationException.
 */
using System;
using System.Globalization;

namespace SOLVEDEX.Net.Transport
{
    /// The UTP loopback is otherwise zero-latency. This deliberately small
    /// component reads a bounded finite latency envelope from the
    /// environment for the UTP simulator stage.
    internal readonly struct UtpSimulatorConfiguration
    {
        internal const string RoundTripEnvironment = "SOLVEDEX_NET_SIM_RTT";
        internal const string LatencyEnvironment = "SOLVEDEX_NET_SIMULATE_LATENCY_MS";
        internal const string JitterEnvironment = "SOLVEDEX_NET_SIMULATE_JITTER_MS";
        internal const string LossEnvironment = "SOLVEDEX_NET_SIMULATE_LOSS_PCT";
        /// <summary>
        /// Packet cap passed to the simulator stage; the loss check also uses this value of 100 as
        /// its upper bound.
        /// </summary>
        internal const int MaxPacketCount = 100;

        internal bool Enabled { get; }
        internal int OneWayLatencyMs { get; }
        internal int JitterMs { get; }
        internal int LossPercent { get; }

        /// The round-trip budget is twice the one-way delay applied to each
        /// direction.
        internal long ExpectedRoundTripMs => (long)OneWayLatencyMs * 2L;

        private UtpSimulatorConfiguration(
            bool enabled,
            int oneWayLatencyMs,
            int jitterMs,
            int lossPercent)
        {
            Enabled = enabled;
            OneWayLatencyMs = oneWayLatencyMs;
            JitterMs = jitterMs;
            LossPercent = lossPercent;
        }

        /// <summary>
        /// Reads all four variables on every call; an unset variable comes back null and counts as
        /// not given.
        /// </summary>
        internal static UtpSimulatorConfiguration ReadEnvironment()
        {
            return Parse(
                Environment.GetEnvironmentVariable(RoundTripEnvironment),
                Environment.GetEnvironmentVariable(LatencyEnvironment),
                Environment.GetEnvironmentVariable(JitterEnvironment),
                Environment.GetEnvironmentVariable(LossEnvironment));
        }

        /// <summary>
        /// Overload without a round-trip value, so latency can come only from latencyRaw.
        /// </summary>
        internal static UtpSimulatorConfiguration Parse(
            string latencyRaw,
            string jitterRaw,
            string lossRaw)
        {
            return Parse(null, latencyRaw, jitterRaw, lossRaw);
        }

        internal static UtpSimulatorConfiguration Parse(
            string roundTripRaw,
            string latencyRaw,
            string jitterRaw,
            string lossRaw)
        {
            // Whether a variable is present decides if the simulator is requested, not its value.
            // An empty string counts as present and later fails parsing.
            bool requested = roundTripRaw != null
                || latencyRaw != null
                || jitterRaw != null
                || lossRaw != null;

            if (!requested)
            {
                return default;
            }

            // Round trip and one-way latency describe the same delay, so supplying both is
            // rejected rather than picking one.
            if (roundTripRaw != null && latencyRaw != null)
            {
                throw new InvalidOperationException(
                    RoundTripEnvironment + " and " + LatencyEnvironment
                    + " are mutually exclusive.");
            }

            int oneWayLatencyMs;
            if (roundTripRaw != null)
            {
                int roundTripMs = ParseOptionalNonNegative(
                    RoundTripEnvironment, roundTripRaw);
                // An odd round trip cannot split into equal whole milliseconds. For example, 100
                // gives 50 per direction, while 101 throws.
                if ((roundTripMs & 1) != 0)
                {
                    throw new InvalidOperationException(
                        RoundTripEnvironment + " must be an even integer so each"
                        + " direction is exact.");
                }

                oneWayLatencyMs = roundTripMs / 2;
            }
            else
            {
                oneWayLatencyMs = ParseOptionalNonNegative(
                    LatencyEnvironment, latencyRaw);
            }
            int jitterMs = ParseOptionalNonNegative(JitterEnvironment, jitterRaw);
            int lossPercent = ParseOptionalNonNegative(LossEnvironment, lossRaw);
            // The actual per-packet jitter is ±jitter, so its legal inclusive
            // bound is 2^30 - 1.
            if (jitterMs > 1073741823)
            {
                throw new InvalidOperationException(
                    JitterEnvironment + " must be less than or equal to "
                    + 1073741823 + ".");
            }

            // The sum is computed as a long so it cannot wrap. For example, latency 2147483000
            // plus jitter 1000 exceeds int.MaxValue and is rejected.
            if ((long)oneWayLatencyMs + jitterMs > int.MaxValue)
            {
                throw new InvalidOperationException(
                    LatencyEnvironment + " plus " + JitterEnvironment
                    + " must fit in a signed integer.");
            }

            // Loss values from 0 to 100 pass, and 101 throws.
            if (lossPercent > MaxPacketCount)
            {
                throw new InvalidOperationException(
                    LossEnvironment + " must be between 0 and 100.");
            }

            return new UtpSimulatorConfiguration(
                true,
                oneWayLatencyMs,
                jitterMs,
                lossPercent);
        }

        private static int ParseOptionalNonNegative(
            string environmentName,
            string raw)
        {
            if (raw == null)
            {
                return 0;
            }

            // NumberStyles.None accepts digits only, so signs, spaces and separators fail, as does
            // a digit string larger than int.MaxValue. Each case throws with the variable's name
            // in the message.
            if (raw.Length == 0
                || !int.TryParse(
                    raw,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int value)
                || value < 0)
            {
                throw new InvalidOperationException(
                    environmentName + " must be a non-negative invariant integer.");
            }

            return value;
        }
    }
}
