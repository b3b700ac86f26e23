/*
 * Mirrors this component's enabled state onto linked panels, activating every listed panel on
 * enable and deactivating them on disable.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrataVex.CasualGame
{
    public class PanelView : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned in the Inspector, since both handlers read its Length.
        /// </summary>
        [SerializeField]
        private GameObject[] otherPanels = null;

        public void OnEnable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(true);
            }
        }

        public void OnDisable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(false);
            }
        }
    }
}
