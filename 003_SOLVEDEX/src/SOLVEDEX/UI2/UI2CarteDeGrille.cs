/*
 * Passes a grid card's input on to its grid. Arrow moves become one-step focus shifts, while a
 * click or a submit chooses the card. The grid turns the card's own RectTransform back into the
 * index it shows.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>La carte d'une grille des films : les flèches, le clic et la validation sont renvoyés à la
    /// grille.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDeGrille : MonoBehaviour, IMoveHandler, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Every handler does nothing while this is null.
        /// </summary>
        [HideInInspector] public UI2GrilleToutVoir grille;
        [HideInInspector] public RectTransform carte;

        public void OnMove(AxisEventData eventData)
        {
            if (grille == null) return;
            // Steps are (column, row); up is -1 because rows count downward.
            switch (eventData.moveDir)
            {
                case MoveDirection.Left: grille.DeplacerLeFocus(-1, 0); break;
                case MoveDirection.Right: grille.DeplacerLeFocus(1, 0); break;
                case MoveDirection.Up: grille.DeplacerLeFocus(0, -1); break;
                case MoveDirection.Down: grille.DeplacerLeFocus(0, 1); break;
            }
            eventData.Use(); // le déplacement reste dans la grille
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that ends a drag does not choose the card.
            if (grille != null && !eventData.dragging) grille.Choisir(grille.IndexDeLaCarte(carte));
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (grille != null) grille.Choisir(grille.IndexDeLaCarte(carte));
        }
    }
}
