using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>Selection locale d'une variante statutaire.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2FocusDeLigne : MonoBehaviour, IUI2MarqueDeSelectionLocale, ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Left null, every callback below does nothing, and MarqueDeSelectionActive reports false.
        /// </summary>
        public UI2LigneDAjustement ligne;

        public bool MarqueDeSelectionActive
        {
            get { return ligne != null && ligne.carteDeFocus != null; }
        }

        /// <summary>
        /// Only a real keyboard or controller focus lights the row; a mouse-driven selection passes
        /// false, so the row stays dark.
        /// </summary>
        public void OnSelect(BaseEventData evenement)
        {
            if (UI2MenuBase.EstSousUnHubCache(this))
            {
                return;
            }
            if (ligne != null)
            {
                ligne.PoserLeFocus(UI2FocusReel.EstUnFocus(evenement));
            }
        }

        public void OnDeselect(BaseEventData evenement)
        {
            if (UI2MenuBase.EstSousUnHubCache(this))
            {
                return;
            }
            if (ligne != null)
            {
                ligne.PoserLeFocus(false);
            }
        }

        /// <summary>
        /// Clearing focus here keeps a row that is switched off from staying lit the next time it
        /// shows.
        /// </summary>
        private void OnDisable()
        {
            // Le boutonMoins garde son objet actif sous le gabarit dormant
            // tandis que le panneau n'a plus le focus. Sans ce repli, une
            // selection Unity tenue sortait de la panoplie fermee.
            if (ligne != null)
            {
                ligne.PoserLeFocus(false);
            }
        }
    }
}
