/*
 * Enables or disables a set of graphics so they follow one TextMeshPro label: they show only while
 * the label's own object is active and its text is not blank. The check runs on enable and again
 * every LateUpdate. The graphics are written only when the visible state changes. While the label
 * is visible, any change in its font size is passed to UI2LigneRendue.Tenir.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2SurfaceSuiveuse : MonoBehaviour
    {
        [Tooltip("La phrase que l'ecran ecrit et allume ; la piece la suit.")]
        public TextMeshProUGUI texte;

        [Tooltip("Les graphiques de la piece (hors le texte), eteints quand la phrase l'est.")]
        public Graphic[] graphiques;

        /// <summary>
        /// Null means nothing has been applied yet, so the next Appliquer writes enabled to every
        /// graphic whatever the state.
        /// </summary>
        private bool? dernierEtat;

        private void OnEnable()
        {
            // Clearing the cache makes the first call after re-enabling push the state, even if it
            // equals the one held before the component was disabled.
            dernierEtat = null;
            Appliquer();
        }

        private void LateUpdate()
        {
            Appliquer();
        }

        public bool Visible
        {
            get
            {
                // Uses activeSelf, not activeInHierarchy, so an inactive parent alone does not
                // count as hidden; text of only spaces, such as "  ", counts as hidden.
                return texte != null && texte.gameObject.activeSelf && !string.IsNullOrWhiteSpace(texte.text);
            }
        }

        // Le graphique begaye quand il change chaque image.
        public void Appliquer()
        {
            bool visible = Visible;

            // This check sits before the early return, so a size change is caught even when
            // visibility holds; corpsTenu starts at -1, so the first visible frame always calls
            // Tenir.
            if (visible && texte != null && !Mathf.Approximately(corpsTenu, texte.fontSize))
            {
                corpsTenu = texte.fontSize;
                UI2LigneRendue.Tenir(texte);
            }

            if (dernierEtat.HasValue && dernierEtat.Value == visible)
            {
                return;
            }

            dernierEtat = visible;

            if (graphiques == null)
            {
                return;
            }

            for (int i = 0; i < graphiques.Length; i++)
            {
                // Null slots in the array are skipped rather than failing the loop.
                if (graphiques[i] != null)
                {
                    graphiques[i].enabled = visible;
                }
            }
        }
        // L'etat tenu du corps de phrase.
        private float corpsTenu = -1f;
    }
}
