/*
 * Drives one row of a list: `Poser` writes the sprite, disc tint, name, meta text and two flags
 * (current row, dimmed row) into the optional child widgets. It then sizes the disc, the emblem
 * and the row itself. Glow and check mark show only on a current row that is not dimmed, and the
 * text width narrows whenever the check mark or the chevron is visible. `MontrerLeChevron` can
 * change that mark after `Poser`, so both paths end by recomputing the label width. `Cacher` only
 * deactivates the row so it can be posed again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2LigneDeFeuille : MonoBehaviour
    {
        public UI2ButtonStyle bouton;
        public Image fond;
        public Image lueur;
        public Image disque;
        public Image embleme;
        public TextMeshProUGUI nom;
        public TextMeshProUGUI meta;
        public TextMeshProUGUI chiffre;
        public Image coche;
        public Image chevron;
        public UI2ButtonStyle plus;
        public Selectable entree;
        public float rayon = 18f;
        public float hauteurPleine = 104f;
        public float hauteurEteinte = 104f;
        public float disquePlein = 76f;
        public float disqueEteint = 76f;
        public float nomY = 15f;
        public float metaY = -19f;
        public Color fondPlein = Color.white;
        public Color nomPlein = Color.black;
        public Color emblemePlein = Color.white;
        public float largeurTextePleine;
        public float largeurTexteAvecMarque;
        public bool Eteinte { get; private set; }
        /// <summary>
        /// `Poser` sets `Eteinte` first, so the height read at its end already matches the new
        /// dimmed state.
        /// </summary>
        public float Hauteur => Eteinte ? hauteurEteinte : hauteurPleine;

        public void Poser(
            Sprite sprite,
            Color teinteDuDisque,
            string texteNom,
            string texteMeta,
            bool courante,
            bool eteinte)
        {
            Eteinte = eteinte;
            gameObject.SetActive(true);
            if (embleme != null)
            {
                // A null sprite keeps whatever sprite the emblem already had, and the emblem is
                // shown only while some sprite is assigned.
                if (sprite != null)
                {
                    embleme.sprite = sprite;
                }
                embleme.enabled = embleme.sprite != null;
                embleme.color = eteinte ? UI2Clair.Ecrin.EmblemeEteint : emblemePlein;
            }
            if (disque != null)
            {
                disque.color = eteinte ? UI2Clair.Ecrin.DisqueEteint : teinteDuDisque;
                var dim = eteinte ? disqueEteint : disquePlein;
                disque.rectTransform.sizeDelta = new Vector2(dim, dim);
                // The emblem scales by the ratio of the current disc size to the full size. For
                // example, `disqueEteint` 57 with `disquePlein` 76 gives 0.75, and the default
                // 76/76 gives 1. The guard avoids dividing by zero.
                if (embleme != null && disquePlein > 0f)
                {
                    embleme.rectTransform.localScale = Vector3.one * (dim / disquePlein);
                }
            }
            if (nom != null)
            {
                nom.text = texteNom ?? string.Empty;
                nom.color = eteinte ? UI2Clair.Ecrin.NomEteint : nomPlein;
            }
            var aDuTexte = !string.IsNullOrEmpty(texteMeta);
            if (meta != null)
            {
                meta.gameObject.SetActive(aDuTexte);
                meta.text = aDuTexte ? texteMeta : string.Empty;
                meta.color = eteinte ? UI2Clair.Ecrin.NomEteint : UI2Clair.EncreDouce;
            }
            // With meta text the name sits at `nomY`; without it the name moves to y 0 so it is
            // centred in the row.
            if (nom != null)
            {
                var p = nom.rectTransform.anchoredPosition;
                nom.rectTransform.anchoredPosition =
                    new Vector2(p.x, aDuTexte ? nomY : 0f);
            }
            if (fond != null)
            {
                var couleur = fondPlein;
                // Dimming halves the background alpha and keeps its colour, so an alpha of 1
                // becomes 0.5.
                couleur.a *= eteinte ? 0.5f : 1f;
                fond.color = couleur;
            }
            if (lueur != null)
            {
                lueur.gameObject.SetActive(courante && !eteinte);
            }
            if (coche != null)
            {
                coche.gameObject.SetActive(courante && !eteinte);
            }
            // This must run after the check mark is toggled, because the width it picks depends on
            // whether the check mark is active.
            PoserLaLargeurDuTexte();
            if (bouton != null)
            {
                bouton.SetUsable(!eteinte);
                // Besides the style's own state, any `Selectable` on the button object is made
                // non-interactable while the row is dimmed.
                var selectable = bouton.GetComponent<Selectable>();
                if (selectable != null)
                {
                    selectable.interactable = !eteinte;
                }
            }
            var rect = (RectTransform)transform;
            // Only the height changes; the row keeps the width its layout gave it.
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, Hauteur);
        }

        public void MontrerLeChevron(bool visible)
        {
            if (chevron != null)
            {
                chevron.gameObject.SetActive(visible);
            }
            PoserLaLargeurDuTexte();
        }

        private void PoserLaLargeurDuTexte()
        {
            // A zero or negative full width turns width management off, so the labels keep their
            // prefab sizes.
            if (largeurTextePleine <= 0f)
            {
                return;
            }
            // Either visible mark (check or chevron) takes space on the right, so both switch the
            // labels to the narrower width.
            var aLaMarque = (coche != null && coche.gameObject.activeSelf)
                || (chevron != null && chevron.gameObject.activeSelf);
            var largeur = aLaMarque ? largeurTexteAvecMarque : largeurTextePleine;
            foreach (var etiquette in new[] { nom, meta })
            {
                if (etiquette == null)
                {
                    continue;
                }
                // The width is written only when it differs by more than 0.01, so repeated calls
                // in the same state leave the rect untouched.
                if (Mathf.Abs(etiquette.rectTransform.sizeDelta.x - largeur) > 0.01f)
                {
                    etiquette.rectTransform.sizeDelta = new Vector2(
                        largeur,
                        etiquette.rectTransform.sizeDelta.y);
                }
            }
        }

        public void Cacher()
        {
            gameObject.SetActive(false);
        }
    }
}
