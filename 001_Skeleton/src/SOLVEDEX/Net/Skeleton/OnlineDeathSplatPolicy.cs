using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Where the splats of a death land around the body online: the same offsets on every peer,
    /// drawn from the death's server tick, the seat and the splat's index, within the ±1.5 square
    /// the local game draws them in.
    /// </summary>
    public static class OnlineDeathSplatPolicy
    {
        public const float Spread = 1.5f;

        public static Vector2 ResolveOffset(uint deathServerTick, int seat, int index)
        {
            uint hash = Mix(deathServerTick ^ Mix((uint)seat * 0x9E3779B9u ^ (uint)index * 0x85EBCA6Bu));
            float x = (hash & 0xFFFFu) / 65535f;
            float y = (hash >> 16) / 65535f;
            return new Vector2(Mathf.Lerp(-Spread, Spread, x), Mathf.Lerp(-Spread, Spread, y));
        }

        private static uint Mix(uint value)
        {
            unchecked
            {
                value ^= value >> 16;
                value *= 0x7FEB352Du;
                value ^= value >> 15;
                value *= 0x846CA68Bu;
                value ^= value >> 16;
                return value;
            }
        }
    }
}
