using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les créneaux dont le placement se règle : chapeaux, lunettes, chaussures. Les boomerangs
    /// et le reste n'ont pas de placement.
    /// </summary>
    public static class CosmeticPlacementSlots
    {
        public static readonly string[] Reglables = { "hats", "glasses", "shoes" };

        public static bool EstReglable(string slot)
        {
            if (string.IsNullOrEmpty(slot)) return false;
            for (int i = 0; i < Reglables.Length; i++)
                if (string.Equals(Reglables[i], slot, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
