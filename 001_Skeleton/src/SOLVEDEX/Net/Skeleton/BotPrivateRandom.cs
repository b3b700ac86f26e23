using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The private seeded stream of one bot seat (PCG32): the seed fixes the sequence and the
    /// stream index picks one of the independent sequences built on that seed, so two consumers
    /// sharing a seed never shift each other's draws. Draws counts every value taken.
    /// </summary>
    public sealed class BotPrivateRandom
    {
        private const ulong Multiplier = 6364136223846793005UL;

        private ulong state;
        private readonly ulong increment;

        public BotPrivateRandom(uint seed, ulong stream)
        {
            Seed = seed;
            Stream = stream;
            // The increment must be odd; each stream index gives its own increment.
            increment = (stream << 1) | 1UL;
            state = 0UL;
            Step();
            state += seed;
            Step();
        }

        public uint Seed { get; }

        public ulong Stream { get; }

        public long Draws { get; private set; }

        /// <summary>One uniform value in [0, 1).</summary>
        public float Value()
        {
            // The top 24 bits fit a float mantissa exactly, so 1 is never reached.
            return (Next() >> 8) * (1.0f / (1u << 24));
        }

        /// <summary>A float in [minimum, maximum], one draw.</summary>
        public float Range(float minimumInclusive, float maximumInclusive)
        {
            return minimumInclusive + Value() * (maximumInclusive - minimumInclusive);
        }

        /// <summary>An int in [minimum, maximum), one draw; an empty range gives minimum without a draw.</summary>
        public int Range(int minimumInclusive, int maximumExclusive)
        {
            if (maximumExclusive <= minimumInclusive)
            {
                return minimumInclusive;
            }

            ulong span = (ulong)((long)maximumExclusive - minimumInclusive);
            return (int)(minimumInclusive + (long)(Next() % span));
        }

        /// <summary>True with the given percentage (0..100), one draw.</summary>
        public bool PercentageTrue(float percentage)
        {
            return Value() * 100.0f < percentage;
        }

        /// <summary>A seed for a System.Random owned by the caller, one draw.</summary>
        public int NextSystemRandomSeed()
        {
            return (int)(Next() & 0x7FFFFFFFu);
        }

        private uint Next()
        {
            ulong old = state;
            Step();
            Draws++;
            uint xorShifted = (uint)(((old >> 18) ^ old) >> 27);
            int rotation = (int)(old >> 59);
            return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
        }

        private void Step()
        {
            state = unchecked(state * Multiplier + increment);
        }
    }
}
