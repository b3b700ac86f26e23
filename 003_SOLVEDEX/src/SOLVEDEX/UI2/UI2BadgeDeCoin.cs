/*
 * Places a badge over the top-left corner of a card, sizes it to its label and clips it to the
 * card's outline. The first three overloads only fill in defaults (preset BadgeCoin, height 46,
 * minimum band 243, no maximum width) and pass on to the full version. The full version styles the
 * label, sizes the badge, then converts the card's corner into the badge parent's space to
 * position it. The badge is drawn last among its siblings and taken out of any layout, so later
 * layout passes leave it where it was put.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'insigne d'un coin de tuile, où qu'elle soit.
    /// </summary>
    public static class UI2BadgeDeCoin
    {
        public static void Poser(RectTransform badge, RectTransform carte, TMP_Text libelle, float anneau, float rayonDeLaCarte)
        {
            Poser(badge, carte, libelle, anneau, rayonDeLaCarte, UI2Surface.Preset.BadgeCoin);
        }

        public static void Poser(RectTransform badge, RectTransform carte, TMP_Text libelle, float anneau,
            float rayonDeLaCarte, UI2Surface.Preset peau)
        {
            Poser(badge, carte, libelle, anneau, rayonDeLaCarte, peau, 46f, 243f, float.MaxValue);
        }

        public static void Poser(RectTransform badge, RectTransform carte, TMP_Text libelle, float anneau,
            float rayonDeLaCarte, float hauteur, float plancher, float largeurMax)
        {
            Poser(badge, carte, libelle, anneau, rayonDeLaCarte, UI2Surface.Preset.BadgeCoin, hauteur, plancher, largeurMax);
        }

        public static void Poser(RectTransform badge, RectTransform carte, TMP_Text libelle, float anneau,
            float rayonDeLaCarte, UI2Surface.Preset peau, float hauteur, float plancher, float largeurMax)
        {
            // Nothing happens without a badge, a card, or a RectTransform parent, because the
            // position is computed in the parent's space.
            if (badge == null || carte == null) return;
            var parent = badge.parent as RectTransform;
            if (parent == null) return;

            var bas = hauteur;
            if (badge.TryGetComponent<Image>(out var socle)) socle.color = Color.white;
            if (badge.TryGetComponent<UI2Surface>(out var surface))
            {
                if (surface.preset != peau) surface.PoserLePreset(peau, true);
                // The surface is intersected with the card, inset by the ring width, and the
                // corner radius shrinks by the same amount (never below 0). This cuts off the part
                // of the badge that reaches outside the card.
                surface.PoserLaFusion(new[]
                {
                    new FormeFusionnee
                    {
                        source = carte, operation = OperationDeFusion.Intersection, conge = 0f,
                        rayon = UnityEngine.Mathf.Max(0f, rayonDeLaCarte - anneau), retrait = anneau
                    }
                });
            }

            var bandeauMinimale = plancher;
            if (libelle != null)
            {
                libelle.enableWordWrapping = false;
                libelle.overflowMode = TextOverflowModes.Overflow;
                libelle.alignment = TextAlignmentOptions.Center;
                libelle.color = UI2Clair.Encre;
                // The band is the unwrapped text width rounded up, plus 44, then held to at least
                // the floor and at most largeurMax. For example, a label 180.3 wide gives 181 + 44
                // = 225, which is raised to the default floor of 243.
                var inscription = UnityEngine.Mathf.Ceil(libelle.GetPreferredValues(libelle.text, 0f, 0f).x);
                bandeauMinimale = UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(plancher, inscription
                    + 44f), largeurMax);

                var inscrite = libelle.rectTransform;
                inscrite.anchorMin = UnityEngine.Vector2.zero;
                inscrite.anchorMax = UnityEngine.Vector2.one;
                inscrite.offsetMin = new UnityEngine.Vector2(bas + anneau, 0f);
                inscrite.offsetMax = new UnityEngine.Vector2(-hauteur * 0.25f, 0f);
            }

            badge.pivot = new UnityEngine.Vector2(0f, 1f);
            badge.anchorMin = badge.anchorMax = new UnityEngine.Vector2(0f, 1f);
            badge.sizeDelta = new UnityEngine.Vector2(bas + anneau + bandeauMinimale, hauteur);

            var coins = new UnityEngine.Vector3[4];
            carte.GetWorldCorners(coins);
            // Corner 1 from GetWorldCorners is the top-left one. Subtracting the parent's top-left
            // corner turns it into an anchoredPosition for the (0, 1) anchors.
            var haut = parent.InverseTransformPoint(coins[1]);
            var origine = new UnityEngine.Vector2(parent.rect.xMin, parent.rect.yMax);
            // The badge's left edge sits height minus ring to the left of the card's edge, and its
            // top sits ring plus 12 below the card's top. Because the label is inset by height
            // plus ring, the text starts two ring widths inside the card.
            badge.anchoredPosition = new UnityEngine.Vector2(haut.x - bas + anneau, haut.y - (anneau + 12f)) - origine;
            badge.SetAsLastSibling();
            if (badge.TryGetComponent<LayoutElement>(out var mesure)) mesure.ignoreLayout = true;
        }
    }
}
