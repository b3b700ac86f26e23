using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Conseils de combat : surfaces posees hors de la zone de combat.
    /// </summary>
    public static partial class UI2Clair
    {
        /// <summary>
        /// Mixes units: the margin is in screen pixels, the pill sizes in millimetres and the card
        /// in layout units.
        /// </summary>
        public static class ConseilsCombat
        {
            /// <summary>Espace entre le bord de l'ecran et la zone de combat, en pixels.</summary>
            public const float MargeCombatPixels = 96f;

            /// <summary>Hauteur de la pilule de conseil, en millimetres.</summary>
            public const float PiluleHauteurMm = 5f;

            /// <summary>
            /// Text size, inner margin, gap and close-cross size of the tip pill, all in
            /// millimetres.
            /// </summary>
            public const float PiluleCorpsMm = 2.3f;
            public const float PiluleMargeMm = 2.2f;
            public const float PiluleEcartMm = 1.4f;
            public const float PiluleCroixMm = 2.4f;
            /// <summary>
            /// Touch target of 9 mm, larger than the 5 mm visible pill height.
            /// </summary>
            public const float PiluleCibleMm = 9f;
            public const float PiluleMargeHautMm = 2f;

            /// <summary>Carte du premier conseil.</summary>
            public static readonly Vector2 Carte = new Vector2(560f, 128f);
        }
    }
}
