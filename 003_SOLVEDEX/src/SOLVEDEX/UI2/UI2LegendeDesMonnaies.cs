/*
 * Fills three currency legend labels with localized text each time the component is enabled. The
 * baps line inserts the shop's name for baps in the current language. It also asks for the token
 * glyph and tints it blue once a sprite arrives.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Légende des monnaies (baps, crédits, jetons), traduite dans la langue
    /// courante à chaque activation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2LegendeDesMonnaies : MonoBehaviour
    {
        public TextMeshProUGUI baps;
        public TextMeshProUGUI credits;
        public TextMeshProUGUI jetons;
        /// <summary>Glyphe du jeton, posé en bleu une fois chargé.</summary>
        public Image glypheDesJetons;

        void OnEnable()
        {
            // Repainting on each enable picks up a language change made since the last display.
            Poser();
        }

        public void Poser()
        {
            var langue = UI2Strings.CurrentLanguageCode();
            // {0} reprend le nom des baps de la boutique.
            if (baps != null)
            {
                baps.text = UI2Strings.Format(
                    "ui2_legende_baps", langue, "{0} — earned by playing",
                    UI2Boutique.NomDesBaps(langue));
            }
            if (credits != null)
            {
                credits.text = UI2Strings.Resolve(
                    "ui2_legende_credits", langue, "Credits — the shop currency");
            }
            if (jetons != null)
            {
                jetons.text = UI2Strings.Resolve(
                    "ui2_legende_jetons", langue, "Tokens — creature or item");
            }
            if (glypheDesJetons != null)
            {
                var cible = glypheDesJetons;
                // The callback ignores a missing result or sprite, leaving the image as it was.
                UI2GlyphesDesJetons.Demander(glyphes =>
                {
                    if (cible != null && glyphes != null && glyphes.glyphe != null)
                    {
                        cible.sprite = glyphes.glyphe;
                        cible.color = UI2Clair.Bleu;
                    }
                });
            }
        }
    }
}
