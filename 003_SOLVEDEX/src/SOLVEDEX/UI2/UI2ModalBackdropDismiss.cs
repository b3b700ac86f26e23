/*
 * Closes the top modal when its backdrop is left-clicked, but only if the linked screen is open
 * and topmost. Every transform under the screen, inactive ones included, first has its DOTween
 * tweens killed without completing them. The route is then logged and UI2Menus.CloseTop runs.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    public sealed class UI2ModalBackdropDismiss : MonoBehaviour, IPointerClickHandler
    {
        public UI2MenuBase Ecran { get; set; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null || eventData.button != PointerEventData.InputButton.Left ||
                Ecran == null || !Ecran.IsOpen || !Ecran.IsTopMenu())
            {
                return;
            }

            var transforms = Ecran.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < transforms.Length; i++)
            {
                if (transforms[i] != null)
                {
                    transforms[i].DOKill(false);
                }
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_GAME_ROUTE action=fermer-modale-clic-hors screen=" + Ecran.ScreenName);
            UI2Menus.CloseTop();
        }
    }
}
