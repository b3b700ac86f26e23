using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le selectionnable Unity porte a la fois le focus clavier/manette et,
    /// seulement avec un pointeur actif, la designation indirecte de la souris.
    /// </summary>
    public static class UI2FocusReel
    {
        public static bool EstUnFocus(BaseEventData evenement)
        {
            // Axis navigation always counts as focus. Pointer events never count. Any other event,
            // such as a Submit or a select made in code, counts only while a controller or
            // keyboard navigation is active.
            return evenement is AxisEventData ||
                   (!(evenement is PointerEventData) &&
                    (UI2Peripherique.ManetteActive || UI2Peripherique.NavigationClavier));
        }
    }
}
