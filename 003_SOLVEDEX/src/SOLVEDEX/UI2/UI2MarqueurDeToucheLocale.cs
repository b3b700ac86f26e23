#nullable disable
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Marque de sélection locale portée par la peau d'un bouton clair : son anneau est la marque.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2MarqueurDeToucheLocale : MonoBehaviour, IUI2MarqueDeSelectionLocale
    {
        [Tooltip("La peau du bouton : son anneau TuileSelection est la marque.")]
        public UI2BoutonClair peau;

        /// <summary>
        /// Counts as an active mark as soon as the skin has a ring, lit or not. That alone makes
        /// PorteeParLeSite true for the site.
        /// </summary>
        public bool MarqueDeSelectionActive => peau != null && peau.anneau != null;
    }
}
