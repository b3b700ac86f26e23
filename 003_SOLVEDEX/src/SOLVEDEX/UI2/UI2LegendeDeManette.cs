using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La bande « A <i>Quitter</i>  B <i>Retour</i> » posée au bord du hub quand le joueur tient une
    /// manette ; elle se cache au clavier.
    ///
    /// <b>Le glyphe suit le matériel.</b> Chaque entrée porte l’<see cref="UI2PadElement"/> du bouton :
    /// on demande le sprite à <see cref="UI2PadGlyphes"/> selon la disposition reconnue.
    ///
    /// <para>
    /// La bande reste au même endroit, seul son contenu change. On s’abonne à la provenance
    /// d’entrée et à la langue, et on ne recompose que sur un changement.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2LegendeDeManette : MonoBehaviour
    {
        [System.Serializable]
        public struct Entree
        {
            public UI2PadElement bouton;
            public Image glyphe;
            public TextMeshProUGUI mot;
        }

        public Entree[] entrees = new Entree[0];
        public RectTransform bande;

        /// <summary>
        /// -1 : le matériel décide ; 0 ou 1 force le clavier ou la manette.
        /// </summary>
        [System.NonSerialized] public int appareilForce = -1;

        /// <summary>
        /// Subscribes and paints right away, so the strip matches the current device and language
        /// on activation without waiting for the first change event.
        /// </summary>
        private void OnEnable()
        {
            UI2Peripherique.Change += Poser;
            LocalizationManager.OnLocalizeEvent += Poser;
            Poser();
        }

        /// <summary>
        /// Unsubscribes from both static events; without this a disabled or destroyed strip would
        /// stay referenced and still be called.
        /// </summary>
        private void OnDisable()
        {
            UI2Peripherique.Change -= Poser;
            LocalizationManager.OnLocalizeEvent -= Poser;
        }

        /// <summary>Posée et visible.</summary>
        public bool Montree => bande != null && bande.gameObject.activeSelf;

        /// <summary>
        /// Voit le matériel (ou le forçage) et montre ou cache la bande ; visible, elle est recomposée.
        /// </summary>
        public void Poser()
        {
            // The Unity null check catches a destroyed component still reached through a static
            // event.
            if (this == null || bande == null)
            {
                return;
            }

            // A forced value of 0 or 1 overrides the hardware; any negative value defers to the
            // detected device.
            bool manette = appareilForce >= 0 ? appareilForce == 1 : UI2Peripherique.ManetteActive;
            if (bande.gameObject.activeSelf != manette)
            {
                bande.gameObject.SetActive(manette);
            }

            if (manette)
            {
                Composer();
            }
        }

        /// <summary>
        /// Repose chaque entrée de droite à gauche depuis le bord : le mot, puis son glyphe carré ;
        /// les positions suivent la largeur mesurée, sans recours au layout de Unity.
        /// </summary>
        private void Composer()
        {
            const float taille = 32f;     // le glyphe carré
            const float vide = 8f;        // entre le glyphe et son mot
            const float file = 24f;       // l’air entre deux entrées
            const float marge = 16f;      // entre le bord et la première entrée

            float position = -marge;
            // Lays out from the right edge leftwards, so the last entry sits closest to the edge.
            for (int i = entrees.Length - 1; i >= 0; i--)
            {
                var entree = entrees[i];
                // An entry missing its word or its glyph is skipped and takes no space in the
                // strip.
                if (entree.mot == null || entree.glyphe == null)
                {
                    continue;
                }

                Sprite palette = UI2PadGlyphes.Current != null
                    ? UI2PadGlyphes.Current.SpritePourElement(entree.bouton, UI2PadGlyphes.Disposition)
                    : null;
                // With no glyph palette, or no sprite for this button, the sprite already shown is
                // kept.
                if (palette != null && entree.glyphe.sprite != palette)
                {
                    entree.glyphe.sprite = palette;
                }

                // Rounded up to a whole pixel so the measured text is never clipped by a
                // fractional width.
                float largeur = Mathf.Ceil(entree.mot.GetPreferredValues(entree.mot.text).x);
                RectTransform texteRect = entree.mot.rectTransform;
                texteRect.sizeDelta = new Vector2(largeur, texteRect.sizeDelta.y);
                texteRect.anchoredPosition = new Vector2(position, texteRect.anchoredPosition.y);
                position -= largeur + vide;

                RectTransform glypheRect = entree.glyphe.rectTransform;
                glypheRect.sizeDelta = new Vector2(taille, taille);
                glypheRect.anchoredPosition = new Vector2(position, glypheRect.anchoredPosition.y);
                position -= taille + file;
            }

            // Worked example: one entry with a 40 px word gives position -16-48-56 = -120, so the
            // width is 120-24+16 = 112. With no entries drawn it comes to 24+16-24 = 16.
            float largeurDeLaBande = -position - file + marge;
            // The half-pixel tolerance avoids rewriting the size, and so avoids a layout rebuild,
            // over float noise.
            if (Mathf.Abs(bande.sizeDelta.x - largeurDeLaBande) > 0.5f)
            {
                bande.sizeDelta = new Vector2(largeurDeLaBande, bande.sizeDelta.y);
            }
        }
    }
}
