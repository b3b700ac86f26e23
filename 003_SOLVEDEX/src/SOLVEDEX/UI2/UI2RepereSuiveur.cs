using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Repose le repère de l'écran d'ajustement à chaque fin de frame tant
    /// que l'écran est actif.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(202)]
    public sealed class UI2RepereSuiveur : MonoBehaviour
    {
        public UI2AjustementScreen ecran;

        private void LateUpdate()
        {
            // Runs late, with a high execution order, so the marker is placed after other updates
            // in the frame have moved things.
            if (ecran != null && ecran.isActiveAndEnabled)
            {
                ecran.PoserLeRepere(false);
            }
        }
    }
}
