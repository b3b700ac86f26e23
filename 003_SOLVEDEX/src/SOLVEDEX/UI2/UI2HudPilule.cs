/*
 * Sizes the main HUD pill so its currency banners fit on one horizontal line. Ajuster climbs four
 * parents from the gold text (cell, row, ribbon, pill). It stops unless the pill carries a
 * UI2Surface and the row and ribbon both have horizontal layout groups. Each visible banner cell
 * is pinned to a width measured from its current text. The pill takes the larger of a floor width
 * and the measured content, and any slack becomes extra row spacing plus right padding, with a
 * layout rebuild only when some value changed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Adapte la pilule du HUD principal sans transformer la famille normale.
    ///
    /// La pilule principale reste le ruban horizontal à une seule ligne.
    /// Chaque bandeau prend la largeur calculée avec la police réelle ;
    /// quand elle ne tient plus, la pilule s'agrandit.
    /// </summary>
    public static class UI2HudPilule
    {
        public static void Ajuster(UI2HubScreen hub)
        {
            if (hub == null || hub.bandeauOr == null) return;

            RectTransform cellule = hub.bandeauOr.transform.parent as RectTransform;
            RectTransform rangee = cellule != null ? cellule.parent as RectTransform : null;
            RectTransform ruban = rangee != null ? rangee.parent as RectTransform : null;
            RectTransform pilule = ruban != null ? ruban.parent as RectTransform : null;
            if (pilule == null || pilule.GetComponent<UI2Surface>() == null) return;

            HorizontalLayoutGroup cellules = rangee.GetComponent<HorizontalLayoutGroup>();
            HorizontalLayoutGroup rubans = ruban.GetComponent<HorizontalLayoutGroup>();
            if (cellules == null || rubans == null) return;

            // This is the base gap between items: 24 in the compact variant, 32 otherwise. It
            // serves as the ribbon spacing and as the smallest allowed row spacing.
            float trebucheUtile = UI2VarianteCompacte.EstUneVariante(hub) ? 24f : 32f;
            bool change = false;
            float contenuMin = 0f;
            int bandeaux = 0;

            foreach (TextMeshProUGUI valeur in new TextMeshProUGUI[]
                { hub.bandeauOr, hub.bandeauCristalViolet, hub.bandeauCristalBleu })
            {
                RectTransform cadre = valeur != null ? valeur.transform.parent as RectTransform : null;
                // Only banners whose frame is an active, direct child of the row are counted.
                // Missing or hidden banners are skipped, so bandeaux ranges from 0 to 3.
                if (cadre == null || cadre.parent != rangee || !cadre.gameObject.activeSelf) continue;

                float largeur = LargeurDeCellule(cadre, valeur);
                LayoutElement element = cadre.GetComponent<LayoutElement>();
                if (element == null) element = cadre.gameObject.AddComponent<LayoutElement>();
                // Minimum and preferred width are both pinned to the measured width, so the row
                // layout neither shrinks nor stretches the cell.
                if (!Mathf.Approximately(element.preferredWidth, largeur)
                    || !Mathf.Approximately(element.minWidth, largeur))
                {
                    element.minWidth = element.preferredWidth = largeur;
                    change = true;
                }
                contenuMin += largeur;
                bandeaux++;
            }
            // With no counted banner there is nothing to size, and the spreading step below would
            // divide by zero.
            if (bandeaux == 0) return;

            // Les autres enfants actifs du ruban occupent aussi de la largeur ;
            // les réserver, sinon le troisième bandeau longeait le cadre.
            float bordures = 0f;
            int bordureCount = 0;
            foreach (RectTransform contour in ruban)
            {
                if (contour == rangee || !contour.gameObject.activeSelf) continue;
                LayoutElement element = contour.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                bordures += Mathf.Max(0f, LayoutUtility.GetPreferredWidth(contour));
                bordureCount++;
            }

            // For a ribbon stretched inside the pill, this is the left inset plus the right inset,
            // since offsetMax.x is negative for a right inset.
            float inset = ruban.offsetMin.x - ruban.offsetMax.x;
            // Needed width is all content, plus one gap between each pair of ribbon items, gap ×
            // (bandeaux + bordureCount − 1), plus the insets. Example: three 100-wide banners, no
            // other child, gap 32, insets 20 give 300 + 96 − 32 + 20 = 384.
            float solde = Mathf.Ceil(contenuMin + trebucheUtile * bandeaux + bordures + trebucheUtile * bordureCount + inset - trebucheUtile);
            // The floor width is 300 in the compact variant, otherwise UI2Clair.Hud.x clamped at
            // zero. Content wider than the floor wins.
            float largeur01 = Mathf.Max(
                UI2VarianteCompacte.EstUneVariante(hub) ? 300f : Mathf.Max(UI2Clair.Hud.x, 0f),
                solde);
            // Les inserts du ruban sont des offsets, pas une largeur : on les
            // retranche de la largeur de la pilule.
            float largeurUtile = largeur01 - inset - bordures - trebucheUtile * bordureCount;
            // Slack is spread over the banners. With a 400 floor, the example has a useful width
            // of 380 and trebuche = max(32, (380 − 300 + 32) / 3) ≈ 37.33. When the content itself
            // sets the width, this falls back to exactly the base gap.
            float trebuche = Mathf.Max(trebucheUtile, (largeurUtile - contenuMin + trebucheUtile) / bandeaux);
            // Whatever the spread adds above the base gap becomes right padding (37.33 − 32 rounds
            // to 5). The row then totals 300 + 2 × 37.33 + 5 ≈ 380, filling the useful width.
            int padding = Mathf.Max(0, Mathf.RoundToInt(trebuche - trebucheUtile));
            // Values are written only when they differ, so repeated calls on an unchanged HUD
            // leave the layout untouched.
            if (!Mathf.Approximately(cellules.spacing, trebuche)
                || cellules.padding.right != padding
                || !Mathf.Approximately(rubans.spacing, trebucheUtile)
                || cellules.childAlignment != TextAnchor.MiddleLeft)
            {
                cellules.spacing = trebuche;
                cellules.childAlignment = TextAnchor.MiddleLeft;
                cellules.padding.right = padding;
                rubans.spacing = trebucheUtile;
                change = true;
            }

            LayoutElement cible = rangee.GetComponent<LayoutElement>();
            // The row's minimum width matches its laid-out content: cells, the gaps between them,
            // and the right padding.
            float intrinseque = contenuMin + trebuche * (bandeaux - 1) + padding;
            if (cible != null && !Mathf.Approximately(cible.minWidth, intrinseque))
            {
                cible.minWidth = intrinseque;
                change = true;
            }

            if (!Mathf.Approximately(pilule.rect.width, largeur01))
            {
                // Le déplacement garde en place le bord du côté de l'ancrage.
                float largeurAvant = pilule.rect.width;
                // The anchor gives the side to hold: the shared anchor x when both anchors
                // coincide, otherwise 1, the right edge.
                float alignementPave = Mathf.Approximately(pilule.anchorMin.x, pilule.anchorMax.x)
                    ? pilule.anchorMin.x
                    : 1f;
                pilule.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeur01);
                // SetSizeWithCurrentAnchors grows around the pivot, and this offset compensates.
                // Growing by 40 with pivot 0.5 and anchor 1 gives 40 × (0.5 − 1) = −20.
                UI2ChromeTenue.Deplacer(
                    pilule,
                    new Vector2((largeur01 - largeurAvant) * (pilule.pivot.x - alignementPave), 0f));
                change = true;
            }

            // A single immediate rebuild of the ribbon, done only when a width, spacing, padding
            // or alignment changed.
            if (change) LayoutRebuilder.ForceRebuildLayoutImmediate(ruban);

            // Called on every pass that gets past the early returns, even when nothing changed.
            hub.BornerLaVoieDuHaut();
        }

        /// <summary>Pilule non modifiée du panneau, pour les sondes visuelles.</summary>
        public static RectTransform PiluleDe(UI2HubScreen hub)
        {
            // Same four-parent walk as Ajuster, but it doesn't require the layout groups and
            // resizes nothing. It returns null when the chain breaks or the top lacks a
            // UI2Surface.
            if (hub == null || hub.bandeauOr == null) return null;
            RectTransform cellule = hub.bandeauOr.transform.parent as RectTransform;
            RectTransform rangee = cellule != null ? cellule.parent as RectTransform : null;
            RectTransform ruban = rangee != null ? rangee.parent as RectTransform : null;
            RectTransform pilule = ruban != null ? ruban.parent as RectTransform : null;
            return pilule != null && pilule.GetComponent<UI2Surface>() != null ? pilule : null;
        }

        /// <summary>
        /// The cell width sums the active, non-ignored children. The value text is measured with
        /// GetPreferredValues on its current string, so the real font and text decide; other parts
        /// use their preferred layout width, clamped at zero. The inner group's spacing and
        /// horizontal padding are added, and the total is rounded up.
        /// </summary>
        private static float LargeurDeCellule(RectTransform cellule, TextMeshProUGUI valeur)
        {
            HorizontalLayoutGroup interne = cellule.GetComponent<HorizontalLayoutGroup>();
            float largeur = 0f;
            int parts = 0;
            foreach (RectTransform part in cellule)
            {
                if (!part.gameObject.activeSelf) continue;
                LayoutElement element = part.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                largeur += part == valeur.rectTransform
                    ? Mathf.Ceil(valeur.GetPreferredValues(valeur.text).x)
                    : Mathf.Max(0, LayoutUtility.GetPreferredWidth(part));
                parts++;
            }
            if (interne != null)
            {
                // Spacing counts only between parts, so a cell with one part adds none.
                largeur += interne.spacing * Mathf.Max(0, parts - 1);
                largeur += interne.padding.horizontal;
            }
            return Mathf.Ceil(largeur);
        }
    }
}
