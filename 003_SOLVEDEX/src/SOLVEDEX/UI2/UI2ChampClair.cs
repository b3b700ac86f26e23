using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La marque de selection d'un champ de texte saisi a la manette.
    //
    // Deux surfaces du champ : « Tuile » (le fond) et « TuileSelection » (la
    // marque). La marque est eteinte au repos et allumee quand le champ est
    // interactable ET qu'il a le focus. Un champ non interactable voit son
    // fond attenue.
    //
    // Aucune modification du TMP_InputField : tout passe par son etat public
    // (isFocused) et son champ interactable.
    [DisallowMultipleComponent]
    public sealed class UI2ChampClair : MonoBehaviour, IUI2MarqueDeSelectionLocale
    {
        [Tooltip("La marque de sélection vit AILLEURS (les cases du code) : ce composant ne peint rien mais la déclare.")]
        public bool marqueExterne;

        public TMP_InputField champ;
        [Tooltip("La tuile de fond (Tuile).")]
        public UI2Surface fond;
        [Tooltip("La surface TuileSelection, éteinte au repos.")]
        public UI2Surface selection;

        public bool MarqueDeSelectionActive =>
            champ != null && (selection != null || marqueExterne);

        /// <summary>
        /// -1 matches none of the states 0 to 3, so the first LateUpdate always paints.
        /// </summary>
        int etatPeint = -1;

        // A la reactivation, la marque est repeinte au prochain LateUpdate.
        void OnEnable() => etatPeint = -1;

        void LateUpdate()
        {
            if (champ == null) return;

            bool clair = champ.interactable;
            // Le focus : le champ edite, ou le champ selectionne par la
            // navigation.
            var orfevre = EventSystem.current;
            // The field counts as focused while editing, or when navigation has selected its
            // object without activating it.
            bool focus = champ.isFocused
                || (orfevre != null && orfevre.currentSelectedGameObject == champ.gameObject);
            // Bit 0 is interactable and bit 1 is focused, so there are four states from 0 to 3.
            // The panel is repainted only when this value changes.
            int etat = (clair ? 1 : 0) | (focus ? 2 : 0);
            if (etat == etatPeint) return;
            etatPeint = etat;

            if (selection != null
                && selection.gameObject.activeSelf != (focus && clair))
            {
                // The highlight is on only in state 3, meaning the field is both interactable and
                // focused.
                selection.gameObject.SetActive(focus && clair);
            }

            // Un champ non interactable a son fond a demi-transparent ; un
            // champ editable garde son fond plein.
            if (fond != null)
            {
                var photo = fond.GetComponent<Image>();
                if (photo != null)
                    photo.color = new Color(1f, 1f, 1f, clair ? 1f : 0.5f);
            }
        }
    }
}
