/*
 * Pins a given rect as a full-width band hanging from its parent's top edge, and stops its Image,
 * if it has one, from catching raycasts. A null rect is left alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2PharePremium
    {
        public const string NomDuVoile = "Voile";

        public static void PoserLeVoile(RectTransform voile)
        {
            if (voile == null)
            {
                return;
            }
            voile.anchorMin = new Vector2(0f, 1f);
            voile.anchorMax = new Vector2(1f, 1f);
            voile.pivot = new Vector2(0.5f, 1f);
            // With both anchors on the top edge, these offsets give a band 128 units tall.
            voile.offsetMin = new Vector2(0f, -128f);
            voile.offsetMax = Vector2.zero;
            var image = voile.GetComponent<Image>();
            if (image != null)
            {
                image.raycastTarget = false;
            }
        }
    }
}
