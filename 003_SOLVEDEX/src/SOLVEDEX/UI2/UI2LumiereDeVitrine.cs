using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Éteint les lumières d'interface du jeu tant que le composant est actif et les rallume à sa désactivation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2LumiereDeVitrine : MonoBehaviour
    {
        /// <summary>
        /// Runs on every activation, always paired with a later OnDisable.
        /// </summary>
        private void OnEnable()
        {
            UI2EclairageDeVitrine.EteindreLesLumieresDInterfaceDuJeu();
        }

        /// <summary>
        /// Unity also calls this before the component is destroyed, so removing it turns the
        /// interface lighting back on.
        /// </summary>
        private void OnDisable()
        {
            UI2EclairageDeVitrine.RallumerLesLumieresDInterfaceDuJeu();
        }
    }
}
