using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Le calage d'une carte-menu par rapport au bouton qui l'a ouverte.</summary>
    /// <remarks>
    ///  Partagé par les menus qui s'ouvrent ancrés sur leur bouton et ne sortent jamais de la zone visible.
    ///
    ///  Calcul en coordonnées de la racine et non en monde.
    ///
    ///  La carte est ancrée en bas à gauche de la racine, pivot en haut à gauche, sans jamais toucher `sizeDelta` : sa taille reste celle de son layout.
    /// </remarks>
    public static class UI2MenuFlottant
    {
        /// <summary>Pose la carte sous (ou au-dessus de) son repère, enfant de la racine.</summary>
        public static void Placer(RectTransform racine, RectTransform carte, RectTransform repere,
                                  bool auDessus, bool alignerADroite, float debord = 0f)
        {
            if (racine == null || carte == null || repere == null) return;

            // Unity order for the corners: 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right.
            var coins = new Vector3[4];
            repere.GetWorldCorners(coins);
            var bl = (Vector2)racine.InverseTransformPoint(coins[0]);
            var tl = (Vector2)racine.InverseTransformPoint(coins[1]);
            var tr = (Vector2)racine.InverseTransformPoint(coins[2]);
            var br = (Vector2)racine.InverseTransformPoint(coins[3]);

            var clampe = ZoneVisible(racine);
            float largeur = carte.rect.width;
            float hauteur = carte.rect.height;

            // Right alignment puts the right edge on the anchor's right edge, then clamps; the
            // left bound wins if the card is wider than the zone.
            float x = alignerADroite
                ? Mathf.Max(Mathf.Min(br.x + debord, clampe.xMax) - largeur, clampe.xMin)
                : Mathf.Max(clampe.xMin, Mathf.Min(bl.x - debord, clampe.xMax - largeur));

            float y;
            if (auDessus)
            {
                // The pivot is at the top, so y is the top edge: 4 px above the anchor plus the
                // card's height.
                y = tl.y + 4f + hauteur;
                if (y > clampe.yMax)
                {
                    // No room above, so it goes 4 px below instead, and is still pushed up so the
                    // bottom stays inside the zone.
                    y = Mathf.Max(bl.y - 4f, clampe.yMin + hauteur);
                }
            }
            else
            {
                y = br.y - 4f;
                if (y - hauteur < clampe.yMin)
                {
                    // Flips above the anchor, capped at the top of the zone; a card taller than
                    // the zone may spill out at the bottom.
                    y = Mathf.Min(tr.y + 4f + hauteur, clampe.yMax);
                }
            }

            var r = racine.rect;
            // A bottom-left anchor makes anchoredPosition an offset from rect.min, hence the
            // subtraction of xMin and yMin.
            carte.anchorMin = carte.anchorMax = new Vector2(0f, 0f);
            carte.pivot = new Vector2(0f, 1f);
            carte.anchoredPosition = new Vector2(x - r.xMin, y - r.yMin);
        }

        /// <summary>Zone où la carte a le droit de se poser, en coordonnées de la racine.</summary>
        /// <remarks>
        ///  Le rect de la racine recoupé par celui du Canvas racine. Si la racine est ce Canvas, s'il n'y en a pas, ou si le recoupement ne dépasse pas 1 px de côté, c'est le rect de la racine.
        /// </remarks>
        public static Rect ZoneVisible(RectTransform racine)
        {
            var r = racine.rect;

            var canvas = racine.GetComponentInParent<Canvas>();
            var rootCanvas = canvas != null ? canvas.rootCanvas : null;
            var transformCanvas = rootCanvas != null ? rootCanvas.transform as RectTransform : null;
            // Also covers a root that is itself the root canvas: nothing to intersect.
            if (transformCanvas == null || transformCanvas == racine)
            {
                return r;
            }

            var coins = new Vector3[4];
            transformCanvas.GetWorldCorners(coins);
            var bl = (Vector2)racine.InverseTransformPoint(coins[0]);
            var tr = (Vector2)racine.InverseTransformPoint(coins[2]);

            // Min and max of the corners allow for a flipped or rotated canvas relative to the
            // root.
            var z = Rect.MinMaxRect(
                Mathf.Max(r.xMin, Mathf.Min(bl.x, tr.x)),
                Mathf.Max(r.yMin, Mathf.Min(bl.y, tr.y)),
                Mathf.Min(r.xMax, Mathf.Max(bl.x, tr.x)),
                Mathf.Min(r.yMax, Mathf.Max(bl.y, tr.y)));

            // A degenerate intersection (1 px or less) falls back to the root's full rect so there
            // is still a usable clamp zone.
            return z.width > 1f && z.height > 1f ? z : r;
        }
    }
}
