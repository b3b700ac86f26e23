using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le defilement au focus : quand le joueur deplace le focus vers le haut depuis la premiere
    /// ligne visible, ou vers le bas depuis la derniere, la liste du volet defile d'un cran et le
    /// focus reste sur cette ligne.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2DefilementAuFocus : MonoBehaviour, IMoveHandler
    {
        public UI2PageDuProfil page;
        public int liste;
        public int rang;

        public void OnMove(AxisEventData donnees)
        {
            if (page == null || donnees == null)
            {
                return;
            }
            int direction = donnees.moveDir == MoveDirection.Down ? 1 : donnees.moveDir == MoveDirection.Up ? -1 : 0;
            // Le mouvement se fait dans le sens de sortie de la zone visible : ailleurs, le
            // focus va sur des lignes deja visibles.
            int sortie = direction > 0 ? page.RangeesVisibles(liste) - 1 : 0;
            // Moves elsewhere are left to normal navigation; only a move past the first or last
            // visible row scrolls.
            if (direction == 0 || rang != sortie)
            {
                return;
            }
            // Selection is restored only when the list actually scrolled, keeping the focus on
            // this same row.
            if (page.DefilerAuFocus(liste, direction)
                && EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject != gameObject)
            {
                // Le focus reste sur cette ligne.
                EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }
    }
}
