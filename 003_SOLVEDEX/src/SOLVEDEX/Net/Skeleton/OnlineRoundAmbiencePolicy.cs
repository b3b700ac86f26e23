namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le jour ou la nuit d'une manche en ligne, tiré de la carte et de la graine de la manche
    /// seulement : chaque pair qui a la même graine tire le même ciel. Une scène hors catalogue
    /// reste de jour.
    /// </summary>
    public static class OnlineRoundAmbiencePolicy
    {
        public static bool IsNightRound(CarteDuCatalogue carte, uint roundSeed)
        {
            if (carte == null)
                return false;
            uint mixed = unchecked(roundSeed ^ ((uint)carte.Id * 0x9E3779B9u));
            mixed ^= mixed >> 16;
            mixed = unchecked(mixed * 0x7FEB352Du);
            mixed ^= mixed >> 15;
            return (mixed & 1u) != 0u;
        }
    }
}
