using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static partial class UI2Clair
    {
        /// <summary>L'aperçu des récompenses de la collection : teintes de la scène, disque et reculs.</summary>
        public static class CollectionRecompenses
        {
            // La cible neutre de l'aperçu et l'adversaire du frisbee.
            public static readonly Color ApercuCibleCouleur = new Color(0.86f, 0.87f, 0.9f, 1f);
            public static readonly Color ApercuAdversaireCouleur = new Color(0.93f, 0.36f, 0.36f, 1f);

            // La zone d'explosion, selon sa famille.
            public static readonly Color ApercuZoneNormale = new Color(1f, 1f, 1f, 1f);
            public static readonly Color ApercuZoneFeu = new Color(1f, 0.55f, 0.2f, 1f);
            public static readonly Color ApercuZoneGlace = new Color(0.55f, 0.85f, 1f, 1f);

            // Le maillage du disque sous son porteur : l'axe du disque reste l'axe vertical.
            public static readonly Vector3 ApercuDisqueMaillagePosition = Vector3.zero;
            public static readonly Vector3 ApercuDisqueMaillageAngles = Vector3.zero;

            /// <summary>Le recul de la vitrine, un par famille d'effet.</summary>
            public struct ReculsDesEffets
            {
                public float aura, apparition, victoire, frisbee, trainee;

                /// <summary>Le recul d'une famille ; une famille inconnue garde le recul plein.</summary>
                public float Pour(string famille)
                {
                    switch (famille)
                    {
                        case "aura": return aura;
                        case "spawn_effect": return apparition;
                        case "victory_effect": return victoire;
                        case "boomerang": return frisbee;
                        case "dash_trail": return trainee;
                        default: return 1f;
                    }
                }
            }
        }
    }
}
