using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'annonce de création est un toast focussable : elle contient le bouton.
    /// </summary>
    public sealed class UI2CoutureDuToastDeCreation : MonoBehaviour
    {
        private UI2RegionDeFocus region;

        public void Armer(Selectable bouton)
        {
            // An existing region on the object is reused and its settings are overwritten.
            region = GetComponent<UI2RegionDeFocus>();
            if (region == null) region = gameObject.AddComponent<UI2RegionDeFocus>();
            region.nomRegion = "AnnonceDeCreation";
            // Low priority, and the toast does not take focus when it opens, so it never steals
            // the screen's opening focus.
            region.priorite = -20;
            region.OffreLeFocusDOuverture = false;
            region.premiereSelection = bouton;
            region.sortieVersLEcran = true;
        }

        // Relie l'annonce depuis l'entrée sélectionnée hors de l'annonce ;
        // délie quand rien n'est sélectionné, quand la sélection est dans
        // l'annonce ou pendant une saisie de texte.
        private void LateUpdate()
        {
            if (region == null) return;
            var courant = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            // Unlinking while typing keeps gamepad directions from pulling the selection out of a
            // text field.
            if (courant == null || courant.transform.IsChildOf(transform)
                || UI2MenuBase.UneSaisieDeTexteALaMain())
            {
                region.DelierEntreePonctuelle();
                return;
            }
            // Relinking happens every frame because the selection can change at any moment; the
            // entry may be null if the selection has no Selectable.
            region.RelierDepuis(courant.GetComponent<Selectable>());
        }

        /// <summary>
        /// Rend le focus ponctuel de la région.
        /// </summary>
        public void RendreLeFocus()
        {
            if (region != null) region.RendreLeFocusPonctuel();
        }

        private void OnDisable()
        {
            // Unlinking on disable means no entry keeps a link to a hidden toast.
            if (region != null) region.DelierEntreePonctuelle();
        }
    }
}
