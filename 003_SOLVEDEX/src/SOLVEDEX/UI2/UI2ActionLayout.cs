/*
 * Sizes a UI action to fit its label and keeps it beside a neighbour. In LateUpdate, unless
 * hoteDEcran.EstCache reports it hidden, a pending flag or a change in the label's text or font
 * size triggers Ajuster. Ajuster takes the text size, sibling widths and insets from Mesurer and
 * writes them to the RectTransform and its LayoutElements. With voisinDroit set, SuivreLeVoisin
 * shifts the action so its right edge stays jourVoisin units left of the neighbour's left edge,
 * both read in the parent's space. The last text, font size and neighbour edge are cached, so a
 * frame where none of them changed does no layout work.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une action qui s'adapte à son propre texte : le texte est d'abord
    /// mesuré, puis le rectangle et les éléments de layout reçoivent cette mesure.
    /// Le voisin de droite n'est vu que par la géométrie des rectangles.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ActionLayout : MonoBehaviour
    {
        public UI2ButtonStyle style;
        public RectTransform contenu;
        /// <summary>
        /// Minimum horizontal and vertical insets around the measured content; Mesurer may raise
        /// them to the insets of contenu.
        /// </summary>
        public Vector2 marges = new Vector2(36f, 12f);
        public Vector2 minimum;

        string dernierTexte;
        float dernierCorps;
        /// <summary>
        /// Starts as NaN so the first comparison in LateUpdate fails and the neighbour is followed
        /// at least once.
        /// </summary>
        float dernierBordDuVoisin = float.NaN;

        // Voisin de droite, vu par la géométrie seule : notre bord droit reste
        // à jourVoisin de son bord gauche.
        public RectTransform voisinDroit;
        /// <summary>
        /// Gap, in parent units, kept between our right edge and the neighbour's left edge.
        /// </summary>
        public float jourVoisin;

        bool aRecalculer;
        UI2HoteDEcran hoteDEcran;

        private void OnEnable()
        {
            // Forces one Ajuster on the next LateUpdate after each enable, since the label may
            // have changed while disabled.
            aRecalculer = true;
        }

        private void LateUpdate()
        {
            if (hoteDEcran.EstCache(this))
            {
                return;
            }

            // The early return loses nothing, because Ajuster itself ends by following the
            // neighbour.
            if (aRecalculer || (style != null && style.label != null && (dernierTexte != style.label.text || dernierCorps != style.label.fontSize)))
            {
                aRecalculer = false;
                Ajuster();
                return;
            }

            // Otherwise only the neighbour is polled, so a neighbour that moves or resizes drags
            // this action along.
            if (voisinDroit != null && !Mathf.Approximately(BordGaucheDuVoisin(), dernierBordDuVoisin))
            {
                SuivreLeVoisin();
            }
        }

        // Le bord gauche du voisin vu depuis notre parent : on passe par le
        // repère monde et on le ramène chez soi. NaN sans voisin ou sans
        // parent RectTransform.
        float BordGaucheDuVoisin()
        {
            RectTransform parent = transform.parent as RectTransform;
            if (voisinDroit == null || parent == null)
            {
                return float.NaN;
            }

            // Takes the neighbour's left edge at its vertical centre in its own space, then goes
            // through world space into the parent's space, so nesting or scale differences do not
            // matter.
            Vector3 bord = voisinDroit.TransformPoint(new Vector3(voisinDroit.rect.xMin, voisinDroit.rect.center.y, 0f));
            return parent.InverseTransformPoint(bord).x;
        }

        // Pleine largeur du contenu (mesure + padding + retraits), en unités du
        // parent. 0 tant que le contenu n'a pas de libellé mesurable.
        public float LargeurDuContenu()
        {
            if (style == null || style.label == null || !style.label.gameObject.activeSelf || string.IsNullOrWhiteSpace(style.label.text))
            {
                return 0f;
            }

            // Passes false so the label's LayoutElement is left alone; the result is content plus
            // horizontal insets, without the minimum.x clamp that Ajuster applies.
            Mesurer(style.label, false, out float largeur, out float _, out Vector2 retraits);
            return largeur + retraits.x;
        }

        // Le bord gauche du voisin a bougé : on décale l'action pour que son
        // bord droit reste à jourVoisin de lui, dans le repère du parent.
        public void SuivreLeVoisin()
        {
            RectTransform parent = transform.parent as RectTransform;
            if (voisinDroit == null || parent == null)
            {
                return;
            }

            float gauche = BordGaucheDuVoisin();
            if (float.IsNaN(gauche))
            {
                return;
            }

            dernierBordDuVoisin = gauche;
            RectTransform monRect = (RectTransform)transform;
            Vector3 mon = monRect.TransformPoint(new Vector3(monRect.rect.xMax, monRect.rect.center.y, 0f));
            float monDroit = parent.InverseTransformPoint(mon).x;

            // Example: neighbour edge at 200, jourVoisin 8, our right edge at 180 gives ecart 12,
            // so we move right to 192; anchoredPosition is in parent units, so the shift applies
            // directly.
            float ecart = gauche - jourVoisin - monDroit;
            // The tolerance stops float noise from nudging the rect every frame.
            if (Mathf.Abs(ecart) > 0.01f)
            {
                monRect.anchoredPosition += new Vector2(ecart, 0f);
            }
        }

        public void Ajuster()
        {
            if (style == null || style.label == null || !style.label.gameObject.activeSelf)
            {
                return;
            }

            TextMeshProUGUI texte = style.label;
            if (string.IsNullOrWhiteSpace(texte.text))
            {
                return;
            }

            // With auto-size and wrapping off and overflow allowed, the preferred size is the
            // single-line width at the fixed font size.
            texte.enableAutoSizing = false;
            texte.enableWordWrapping = false;
            texte.overflowMode = TextOverflowModes.Overflow;

            HorizontalLayoutGroup horizontal = Mesurer(texte, true, out float largeurTexte, out float hauteurTexte, out Vector2 retraits);

            RectTransform rect = (RectTransform)transform;
            // Example: text 120 wide with insets 36 gives 156, unless minimum.x is larger.
            float largeur = Mathf.Max(minimum.x, largeurTexte + retraits.x);
            float hauteur = Mathf.Max(minimum.y, hauteurTexte + retraits.y);
            LayoutElement element = GetComponent<LayoutElement>();
            if (element != null)
            {
                // Equal min and preferred values make a parent layout group give the action
                // exactly this size.
                element.minWidth = element.preferredWidth = largeur;
                element.minHeight = element.preferredHeight = hauteur;
            }
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeur);
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteur);

            if (horizontal != null)
            {
                // The group places the label and its siblings, so an immediate rebuild lays them
                // out this frame; horizontal is non-null only when contenu is set.
                LayoutRebuilder.ForceRebuildLayoutImmediate(contenu);
            }
            else
            {
                // Without a group, the label rect is sized directly, to at least its text and
                // filling any room the minimum size left inside the insets.
                texte.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(largeurTexte, largeur - retraits.x));
                texte.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(hauteurTexte, hauteur - retraits.y));
            }

            dernierTexte = texte.text;
            dernierCorps = texte.fontSize;
            if (voisinDroit != null)
            {
                SuivreLeVoisin();
            }
        }

        // Mesure le texte, éventuellement mis en page avec ses voisins par un
        // HorizontalLayoutGroup, et arrondit l'ensemble au pixel supérieur.
        HorizontalLayoutGroup Mesurer(TMP_Text texte, bool poserLeLibelle, out float largeurMesuree, out float hauteurMesuree, out Vector2 retraits)
        {
            // Uses the larger of the preferred values and the rendered bounds after a forced mesh
            // update, then rounds up, e.g. 101.3 becomes 102.
            Vector2 preferee = texte.GetPreferredValues();
            texte.ForceMeshUpdate(true, false);
            Vector3 limites = texte.textBounds.size;
            Vector2 valeurs = Vector2.Max(preferee, new Vector2(limites.x, limites.y));
            float largeur = Mathf.Ceil(valeurs.x);
            float hauteur = Mathf.Ceil(valeurs.y);

            LayoutElement element = texte.GetComponent<LayoutElement>();
            if (element != null && poserLeLibelle)
            {
                element.minWidth = element.preferredWidth = largeur;
                element.minHeight = element.preferredHeight = hauteur;
            }

            HorizontalLayoutGroup horizontal = contenu != null ? contenu.GetComponent<HorizontalLayoutGroup>() : null;
            if (horizontal != null)
            {
                int actifs = 0;
                // Each other child that is itself active and not ignoreLayout adds its preferred
                // width, and the tallest one sets the height.
                foreach (RectTransform enfant in contenu)
                {
                    if (enfant == texte.rectTransform || !enfant.gameObject.activeSelf)
                    {
                        continue;
                    }

                    LayoutElement enfantElement = enfant.GetComponent<LayoutElement>();
                    if (enfantElement != null && enfantElement.ignoreLayout)
                    {
                        continue;
                    }

                    largeur += Mathf.Max(0f, LayoutUtility.GetPreferredWidth(enfant));
                    hauteur = Mathf.Max(hauteur, LayoutUtility.GetPreferredHeight(enfant));
                    actifs++;
                }

                // Adds one spacing per counted child, for the gaps between them and the label,
                // plus the side padding. Example: label 100, icon 24, spacing 8 and padding 10 per
                // side give 152.
                largeur += actifs * horizontal.spacing + horizontal.padding.horizontal;
                hauteur += horizontal.padding.vertical;
            }

            Vector2 retraitsMesures = marges;
            // Only a direct child that stretches across an axis has offsets that act as insets of
            // this rect.
            if (contenu != null && contenu.parent == transform)
            {
                if (Mathf.Approximately(contenu.anchorMin.x, 0f) && Mathf.Approximately(contenu.anchorMax.x, 1f))
                {
                    // offsetMin.x minus offsetMax.x is left plus right inset; for example, 20 and
                    // -20 give 40, which is larger than the default 36.
                    retraitsMesures.x = Mathf.Max(retraitsMesures.x, contenu.offsetMin.x - contenu.offsetMax.x);
                }
                if (Mathf.Approximately(contenu.anchorMin.y, 0f) && Mathf.Approximately(contenu.anchorMax.y, 1f))
                {
                    retraitsMesures.y = Mathf.Max(retraitsMesures.y, contenu.offsetMin.y - contenu.offsetMax.y);
                }
            }

            largeurMesuree = largeur;
            hauteurMesuree = hauteur;
            retraits = retraitsMesures;
            return horizontal;
        }
    }
}
