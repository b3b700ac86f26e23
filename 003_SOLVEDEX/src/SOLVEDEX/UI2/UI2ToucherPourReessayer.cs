using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    // Un geste sur la scène recommence un essai qui s'est arrêté au réseau.
    [DisallowMultipleComponent]
    public sealed class UI2ToucherPourReessayer : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            // Any click on this object retries, whatever the button or position.
            UI2EtatDuReseau.Reessayer();
        }
    }
}
