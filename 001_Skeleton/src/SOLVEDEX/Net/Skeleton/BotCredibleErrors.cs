using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Credible errors of ERR 1.0: the small set of human mistakes the charter allows, now
    /// seeded private draws instead of the first value of a run-wide shared stream. Each rate is
    /// the level's own nominal, scaled by errFactor and capped at MaximumRate. The rates are
    /// constructor inputs, not mutable state, so the frozen-profile guarantee is structural.
    /// </summary>
    public sealed class BotCredibleErrors
    {
        /// <summary>No repertoire's rate may exceed half of all reactions.</summary>
        public const float MaximumRate = 0.5f;

        public const float LateReactionMinimumFactor = 1.8f;
        public const float LateReactionMaximumFactor = 3.2f;
        public const float WrongTargetMinimumSeconds = 1.2f;
        public const float WrongTargetMaximumSeconds = 3.0f;
        public const float MissedThrowMinimumDegrees = 9.0f;
        public const float MissedThrowMaximumDegrees = 22.0f;

        private readonly BotPrivateRandom lateReactionRandom;
        private readonly BotPrivateRandom hesitationRandom;
        private readonly BotPrivateRandom wrongTargetRandom;
        private readonly BotPrivateRandom missedThrowRandom;

        /// <summary>
        /// Every stream below shares the seed but takes its own stream index (6 to 9), so one
        /// repertoire's draws never shift another's sequence.
        /// </summary>
        public BotCredibleErrors(BotSeatLevel level, float errFactor, uint seed)
        {
            Level = level;
            // A negative or zero errFactor becomes 0, which makes every rate 0 and so no mistake
            // ever happens.
            float factor = errFactor > 0.0f ? errFactor : 0.0f;
            ErrFactor = factor;
            LateReactionRate = Rate(NominalLateReactionRate(level), factor);
            HesitationRate = Rate(NominalHesitationRate(level), factor);
            WrongTargetRate = Rate(NominalWrongTargetRate(level), factor);
            MissedThrowRate = Rate(NominalMissedThrowRate(level), factor);
            // Each mistake kind owns its stream, so raising one rate alters only that kind's later
            // outcomes and leaves the other three sequences intact.
            lateReactionRandom = new BotPrivateRandom(seed, 6ul);
            hesitationRandom = new BotPrivateRandom(seed, 7ul);
            wrongTargetRandom = new BotPrivateRandom(seed, 8ul);
            missedThrowRandom = new BotPrivateRandom(seed, 9ul);
        }

        public BotSeatLevel Level { get; }

        public float ErrFactor { get; }

        public float LateReactionRate { get; }

        public float HesitationRate { get; }

        public float WrongTargetRate { get; }

        public float MissedThrowRate { get; }

        public int LateReactions { get; private set; }

        public int Hesitations { get; private set; }

        public int WrongTargets { get; private set; }

        public int MissedThrows { get; private set; }

        public float LateReactionFactor()
        {
            // Happens always spends one draw, so this stream moves by one value per call whether
            // or not the late reaction fires.
            if (!Happens(lateReactionRandom, LateReactionRate))
            {
                return 1.0f;
            }

            LateReactions++;
            // With a hit the stream spends a second draw for the factor, for example 1.8 to 3.2
            // times the normal reaction.
            return lateReactionRandom.Range(LateReactionMinimumFactor, LateReactionMaximumFactor);
        }

        public float HesitationSeconds()
        {
            if (!Happens(hesitationRandom, HesitationRate))
            {
                return 0.0f;
            }

            Hesitations++;
            // The window depends on the level, for example 0.30 to 0.80 s on Easy and 0.15 to 0.35
            // s on Impossible.
            HesitationBounds(Level, out float minimum, out float maximum);
            return hesitationRandom.Range(minimum, maximum);
        }

        public float WrongTargetSeconds()
        {
            if (!Happens(wrongTargetRandom, WrongTargetRate))
            {
                return 0.0f;
            }

            WrongTargets++;
            return wrongTargetRandom.Range(WrongTargetMinimumSeconds, WrongTargetMaximumSeconds);
        }

        public float MissedThrowDegrees()
        {
            if (!Happens(missedThrowRandom, MissedThrowRate))
            {
                return 0.0f;
            }

            MissedThrows++;
            // A hit spends two more draws, one for the size and one for the sign, so the miss goes
            // either way with equal odds.
            float magnitude = missedThrowRandom.Range(MissedThrowMinimumDegrees, MissedThrowMaximumDegrees);
            // Range(0, 2) gives 0 or 1; 1 keeps the positive side and 0 flips it.
            return missedThrowRandom.Range(0, 2) != 0 ? magnitude : -magnitude;
        }

        /// <summary>The level's nominal late-reaction rate, before ERR scaling and the cap.</summary>
        public static float NominalLateReactionRate(BotSeatLevel level)
        {
            switch (level)
            {
                case BotSeatLevel.Easy:
                    return 0.08f;
                case BotSeatLevel.Hard:
                    return 0.025f;
                case BotSeatLevel.Impossible:
                    return 0.01f;
                // Any level not listed, including the middle level, takes the default rate.
                default:
                    return 0.05f;
            }
        }

        /// <summary>The level's nominal hesitation rate, before ERR scaling and the cap.</summary>
        public static float NominalHesitationRate(BotSeatLevel level)
        {
            switch (level)
            {
                case BotSeatLevel.Easy:
                    return 0.14f;
                case BotSeatLevel.Hard:
                    return 0.05f;
                case BotSeatLevel.Impossible:
                    return 0.02f;
                default:
                    return 0.09f;
            }
        }

        /// <summary>The level's nominal wrong-target rate, before ERR scaling and the cap.</summary>
        public static float NominalWrongTargetRate(BotSeatLevel level)
        {
            switch (level)
            {
                case BotSeatLevel.Easy:
                    return 0.05f;
                case BotSeatLevel.Hard:
                    return 0.015f;
                case BotSeatLevel.Impossible:
                    return 0.006f;
                default:
                    return 0.03f;
            }
        }

        /// <summary>The level's nominal missed-throw rate, before ERR scaling and the cap.</summary>
        public static float NominalMissedThrowRate(BotSeatLevel level)
        {
            switch (level)
            {
                case BotSeatLevel.Easy:
                    return 0.10f;
                case BotSeatLevel.Hard:
                    return 0.04f;
                case BotSeatLevel.Impossible:
                    return 0.02f;
                default:
                    return 0.07f;
            }
        }

        /// <summary>The level's hesitation window, for the few-frame movement dead time.</summary>
        public static void HesitationBounds(BotSeatLevel level, out float minimum, out float maximum)
        {
            switch (level)
            {
                case BotSeatLevel.Easy:
                    minimum = 0.30f;
                    maximum = 0.80f;
                    return;
                case BotSeatLevel.Hard:
                    minimum = 0.20f;
                    maximum = 0.50f;
                    return;
                case BotSeatLevel.Impossible:
                    minimum = 0.15f;
                    maximum = 0.35f;
                    return;
                default:
                    minimum = 0.25f;
                    maximum = 0.65f;
                    return;
            }
        }

        /// <summary>The probability one draw spends: the nominal scaled by ERR and capped.</summary>
        public static float Rate(float nominal, float errFactor)
        {
            // Example: Easy hesitation 0.14 at errFactor 3.0 scales to 0.42, still under the cap;
            // Easy missed throw 0.10 at 3.0 would be 0.30.
            float scaled = nominal * errFactor;
            if (scaled < 0.0f)
            {
                return 0.0f;
            }

            // The cap holds every rate at 0.5 or below, so at most half the reactions go wrong
            // whatever the factor.
            return scaled > MaximumRate ? MaximumRate : scaled;
        }

        /// <summary>
        /// One uniform [0, 1) draw against the rate. The draw is always spent; a zero or negative
        /// rate never happens, so ERR 0.0 stays exactly baseline for every repertoire.
        /// </summary>
        private static bool Happens(BotPrivateRandom random, float rate)
        {
            // The draw comes before the rate test on purpose, so the stream position depends only
            // on the call count and never on the rate.
            float draw = random.Value();
            return rate > 0.0f && draw < rate;
        }
    }
}
