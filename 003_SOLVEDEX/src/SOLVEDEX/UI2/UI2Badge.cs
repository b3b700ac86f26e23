using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2Badge
    {
        public const string MateriauDeLaCoche = "UI2Glyphe_Coche";

        public const float TraitDeLaCoche = 0.36f;

        public const float MargeDeLaCoche = 0.02f;

        public static Material Coche => UI2Surface.MateriauPartage(MateriauDeLaCoche);

        /// <summary>
        /// Donne à l'image le matériau de la coche et vide son sprite.
        /// Retourne `true` si l'image a été modifiée.
        /// </summary>
        public static bool FaireUneCoche(Image glyphe, Material coche)
        {
            // Skips when the image already shows the tick: no sprite and the tick material set, so
            // repeated calls report no change.
            if (glyphe == null || coche == null || (glyphe.sprite == null && glyphe.material == coche)) return false;
            // The sprite is cleared because the tick is drawn entirely by the material.
            glyphe.sprite = null;
            glyphe.material = coche;
            glyphe.preserveAspect = false;
            glyphe.raycastTarget = false;
            return true;
        }
    }
}
