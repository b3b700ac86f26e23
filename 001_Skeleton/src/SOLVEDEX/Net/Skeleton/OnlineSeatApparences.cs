using System.Threading;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// La table publiée des apparences de siège du match courant, une case par siège (null pour
    /// un siège sans apparence). Publier null efface la table : aucune apparence d'un match
    /// précédent ne survit.
    /// </summary>
    public static class OnlineSeatApparences
    {
        public const int Sieges = 6;

        private static SeatAppearanceV27[] publiees;

        public static bool IsPublished
        {
            get { return Volatile.Read(ref publiees) != null; }
        }

        public static void PublierDepuisLeBackend(SeatAppearanceV27[] apparences)
        {
            if (apparences == null)
            {
                Volatile.Write(ref publiees, null);
                return;
            }
            SeatAppearanceV27[] table = new SeatAppearanceV27[Sieges];
            for (int siege = 0; siege < Sieges && siege < apparences.Length; siege++)
            {
                table[siege] = apparences[siege];
            }
            Volatile.Write(ref publiees, table);
        }

        public static SeatAppearanceV27 Get(int siege)
        {
            SeatAppearanceV27[] table = Volatile.Read(ref publiees);
            return table != null && siege >= 0 && siege < table.Length ? table[siege] : null;
        }
    }
}
