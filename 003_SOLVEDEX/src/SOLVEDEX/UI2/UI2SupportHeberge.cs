using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Repère posé sur un support hébergé.
    /// </summary>
    public sealed class UI2SupportHeberge : MonoBehaviour
    {
        /// <summary>
        /// Transform d'origine du support.
        /// </summary>
        public Transform origine;
    }
}
