using System;

namespace SOLVEDEX.Recompenses
{
    /// <summary>La sourdine locale des emotes des autres joueurs, siège par siège.</summary>
    public static class SourdineDesEmotes
    {
        /// <summary>
        /// Six seats, matching SiegesMax in SourcesDEquipementVisible; out-of-range seats are never
        /// muted.
        /// </summary>
        static readonly bool[] coupes = new bool[6];

        public static int Version { get; private set; }

        public static bool EstCoupe(int siege)
            => siege >= 0 && siege < coupes.Length && coupes[siege];

        /// <summary>true si l’état changeait : l’affichage se relit alors, jamais à chaque image.</summary>
        public static bool Poser(int siege, bool coupe)
        {
            if (siege < 0 || siege >= coupes.Length || coupes[siege] == coupe) return false;
            coupes[siege] = coupe;
            // Version only moves on a real change, so readers compare versions to know when to
            // refresh.
            Version++;
            return true;
        }

        public static bool Basculer(int siege)
        {
            // Out-of-range seats read as not muted, so toggling them returns false and changes
            // nothing.
            bool inverse = !EstCoupe(siege);
            Poser(siege, inverse);
            return EstCoupe(siege);
        }

        /// <summary>Rend la parole à tous les sièges.</summary>
        public static void Vider()
        {
            bool changeait = false;
            for (int i = 0; i < coupes.Length; i++)
            {
                changeait |= coupes[i];
                coupes[i] = false;
            }
            // Clearing when nothing was muted leaves Version unchanged.
            if (changeait) Version++;
        }
    }
}
