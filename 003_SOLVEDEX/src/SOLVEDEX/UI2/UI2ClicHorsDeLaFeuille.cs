using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le plan du clic-dehors, posé sous la feuille : un appui dessus ferme
    /// la feuille de l'écrin, ou replie le chrome déplié (sinon ferme sa
    /// feuille).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ClicHorsDeLaFeuille : MonoBehaviour, IPointerDownHandler
    {
        public const string ObjectName = "ClicHorsDeLaFeuille";

        /// <summary>L'écran dont la feuille se ferme à l'appui (cf.
        /// <see cref="UI2EcrinScreen.FermerLaFeuille"/>) ; nul pour un chrome.</summary>
        public UI2EcrinScreen ecran;

        /// <summary>Le chrome qui se replie ou ferme sa feuille à l'appui,
        /// quand <see cref="ecran"/> est nul.</summary>
        public UI2ChromeDuPc chrome;

        public void OnPointerDown(PointerEventData eventData)
        {
            // The screen takes precedence; the chrome is used only when no screen is set.
            if (ecran != null) ecran.FermerLaFeuille();
            else if (chrome != null)
            {
                // A first press folds the chrome back; only a press on a chrome that is already
                // folded closes its sheet.
                if (chrome.Deplie) chrome.Replier(true, false);
                else chrome.FermerLaFeuille();
            }
        }
    }
}
