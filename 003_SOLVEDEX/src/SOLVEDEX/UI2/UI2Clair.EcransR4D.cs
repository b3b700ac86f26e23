using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Mesures du phare solo et de la synthese de fin de combat.
    /// </summary>
    public static partial class UI2Clair
    {
        public static partial class EcransR4D
        {
            /// <summary>Phare solo.</summary>
            public const float PharePlancheRetrait = 12f;
            /// <summary>
            /// Top inset of the solo beacon board, smaller than its 12 side inset.
            /// </summary>
            public const float PharePlancheHaut = 4f;
            public const float PhareVoileHauteur = 128f;
            public const float PhareObtenirMargeCote = 24f;
            public const float PhareObtenirMargeBas = 12f;

            /// <summary>Synthese de fin de combat : croix sans marge, conge de 6 px.</summary>
            public const float CroixDomeMarge = 0f;
            /// <summary>
            /// Cross sits flush with the dome and keeps only a 6-unit corner radius.
            /// </summary>
            public const float CroixDomeConge = 6f;
        }
    }
}
