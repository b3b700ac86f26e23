using System.Threading;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La table publiée des récompenses de siège du match courant. Une récompense n'est publiée
    /// qu'avec l'apparence du même siège, dont elle porte la révision ; publier null efface tout.
    /// </summary>
    public static class OnlineSeatRecompenses
    {
        public const int Sieges = 6;

        private static SeatRewardsV29[] publiees;

        public static void PublierDepuisLeBackend(SeatAppearanceV27[] apparences, SeatRewardsV29[] recompenses)
        {
            if (apparences == null || recompenses == null)
            {
                Volatile.Write(ref publiees, null);
                return;
            }
            SeatRewardsV29[] table = new SeatRewardsV29[Sieges];
            for (int siege = 0; siege < Sieges && siege < apparences.Length && siege < recompenses.Length; siege++)
            {
                table[siege] = apparences[siege] != null ? recompenses[siege] : null;
            }
            Volatile.Write(ref publiees, table);
        }

        public static SeatRewardsV29 Get(int siege)
        {
            SeatRewardsV29[] table = Volatile.Read(ref publiees);
            return table != null && siege >= 0 && siege < table.Length ? table[siege] : null;
        }

        public static void JournaliserLaPublication(string cote)
        {
            SeatRewardsV29[] table = Volatile.Read(ref publiees);
            int masque = 0;
            for (int siege = 0; table != null && siege < table.Length; siege++)
            {
                if (table[siege] != null)
                {
                    masque |= 1 << siege;
                }
            }
            Debug.Log("[SOLVEDEXNet] NET_RECOMPENSES_PUBLIEES side=" + (cote ?? "inconnu")
                + " seatMask=" + masque
                + " publiee=" + (table != null ? "oui" : "non"));
        }
    }
}
