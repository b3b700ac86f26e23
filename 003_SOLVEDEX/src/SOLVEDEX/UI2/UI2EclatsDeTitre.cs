/*
 * Places two decorations on either side of a TextMeshPro title, measured from the text's preferred
 * size. LateUpdate calls Appliquer every frame, but positions are recomputed only when the text or
 * font size changes.
 */
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2EclatsDeTitre : MonoBehaviour
    {
        public TextMeshProUGUI titre;
        public RectTransform gauche;
        public RectTransform droit;
        public float cote = 48f;
        public float air = 8f;

        [Tooltip("FEEDBACK F7 : la piece de GAUCHE est un disque a glyphe centre sur la ligne (pas un eclat au-dessus) — sa largeur propre decale le bord.")]
        public bool gaucheCentree;

        private string dernierTexte;
        private float derniereTaille = -1f;

        /// <summary>
        /// Clearing the stored text forces a full recompute on enable, because the title text is
        /// never null here.
        /// </summary>
        private void OnEnable()
        {
            dernierTexte = null;
            Appliquer();
        }

        private void LateUpdate()
        {
            Appliquer();
        }

        public void Appliquer()
        {
            if (titre == null)
            {
                return;
            }

            string texte = titre.text ?? string.Empty;
            if (texte == dernierTexte && Mathf.Abs(titre.fontSize - derniereTaille) < 0.01f)
            {
                return;
            }

            dernierTexte = texte;
            derniereTaille = titre.fontSize;

            // Example: a 200-wide text with air 8 and cote 48 gives an offset of 100 + 8 + 24 =
            // 132. The height is half the text height minus 19.2.
            Vector2 etendue = titre.GetPreferredValues(texte);
            float demi = etendue.x * 0.5f;

            // A cote of zero or less falls back to 48.
            float demiCote = cote > 0f ? cote : 48f;
            float decalage = demi + air + demiCote * 0.5f;
            float hauteur = etendue.y * 0.5f - demiCote * 0.4f;

            if (droit != null)
            {
                droit.anchoredPosition = new Vector2(decalage, hauteur);
            }

            if (gauche != null)
            {
                // When gaucheCentree is set, the left piece sits on the text's centre line, offset
                // by half its own width instead of using the shared offset and height.
                gauche.anchoredPosition = gaucheCentree
                    ? new Vector2(-(demi + air + gauche.rect.width * 0.5f), 0f)
                    : new Vector2(-decalage, hauteur);
            }
        }
    }
}
