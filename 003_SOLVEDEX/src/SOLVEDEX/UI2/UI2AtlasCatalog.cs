using System;
using UnityEngine;
using UnityEngine.U2D;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le SpriteAtlas par famille, chargé une seule fois depuis Resources.
    /// </summary>
    public sealed class UI2AtlasCatalog : ScriptableObject
    {
        /// <summary>
        /// This path is relative to a Resources folder and has no extension, as Resources.Load
        /// requires.
        /// </summary>
        public const string ResourcePath = "UI2/UI2AtlasCatalog";

        /// <summary>Atlas par famille, dans l'ORDRE de Familles.</summary>
        [Tooltip("Un SpriteAtlas par famille, dans l'ordre de `Familles`.")]
        public SpriteAtlas[] atlas = new SpriteAtlas[0];

        /// <summary>Familles, dans l'ORDRE où leurs atlas sont écrits.</summary>
        public static readonly string[] Familles = { "Icones", "9Slice", "Art" };

        /// <summary>Préfixe commun des atlas.</summary>
        public const string PrefixeDAtlas = "UI2_Atlas_";

        /// <summary>Taille maximale d'un sprite rangé en atlas.</summary>
        public const int TailleMaximaleEnAtlas = 512;

        static UI2AtlasCatalog courant;
        static bool cherche;

        /// <summary>Les atlas du catalogue, ou un tableau vide sans catalogue.</summary>
        public static SpriteAtlas[] Atlas => Courant != null && Courant.atlas != null ? Courant.atlas : Array.Empty<SpriteAtlas>();

        public static UI2AtlasCatalog Courant
        {
            get
            {
                // Une absence est mémorisée : le chargement n'est tenté qu'une fois.
                if (courant == null && !cherche)
                {
                    cherche = true;
                    courant = Resources.Load<UI2AtlasCatalog>(ResourcePath);
                }
                return courant;
            }
        }

        /// <summary>Tests EditMode : l'éditeur garde le singleton d'un test au suivant.</summary>
        public static void ReinitialiserPourTests()
        {
            // Resetting both fields makes the next access to Courant load from Resources again.
            courant = null;
            cherche = false;
        }
    }
}
