using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public static class UI2FilColle
    {
        public const float PlancherDuSeuil = 4f;

        public static float Ordonnee(ScrollRect defilement)
        {
            if (defilement == null || defilement.content == null) return 0f;
            // Scroll offset of the content, measured from the top according to its pivot so that a
            // larger value always means further down, for top- and bottom-pivoted content alike.
            return defilement.content.anchoredPosition.y
                + (defilement.content.pivot.y > 0.5f ? 0f : Cache(defilement));
        }
        public static float Cache(ScrollRect defilement)
        {
            if (defilement == null || defilement.content == null || defilement.viewport == null) return 0f;
            // Height of content that does not fit in the viewport; zero when everything fits.
            return Mathf.Max(0f, defilement.content.rect.height - defilement.viewport.rect.height);
        }
        public static bool EstAuBas(ScrollRect defilement, float seuil)
        {
            float cache = Cache(defilement);
            // Content that fits, or overflows by half a unit or less, counts as already at the
            // bottom.
            if (cache <= 0.5f) return true;
            // Tolerance is a fraction of the hidden height but never under four units, e.g. seuil
            // 0.02 with 1000 hidden gives 20, with 100 hidden gives 4.
            return Ordonnee(defilement) >= cache - Mathf.Max(PlancherDuSeuil, seuil * cache);
        }
        public static bool DoitSuivre(ScrollRect defilement, float poseDuFil, float seuil)
        {
            // Keeps following when no position was recorded yet, when the user has not moved more
            // than a unit from the last pinned offset, or when near the bottom anyway.
            return float.IsNaN(poseDuFil)
                || Mathf.Abs(Ordonnee(defilement) - poseDuFil) < 1f
                || EstAuBas(defilement, seuil);
        }
        public static float CollerAuBas(ScrollRect defilement)
        {
            if (defilement == null) return float.NaN;
            RectTransform contenu = defilement.content;
            RectTransform champ = defilement.viewport;
            if (contenu == null || champ == null)
            {
                // Without content or viewport rects, fall back to the normalized position; NaN
                // tells the caller no offset was recorded.
                defilement.verticalNormalizedPosition = 0f;
                return float.NaN;
            }
            float cache = Mathf.Max(0f, contenu.rect.height - champ.rect.height);
            // Position follows the pivot as in Ordonnee, so the returned value can be compared with it
            // directly.
            float ordonnee = contenu.pivot.y > 0.5f ? cache : 0f;
            contenu.anchoredPosition = new Vector2(contenu.anchoredPosition.x, ordonnee);
            return cache;
        }
    }
}
