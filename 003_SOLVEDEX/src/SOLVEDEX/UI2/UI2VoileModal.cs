using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le voile modal d'un écran : le fond assombri derrière son cartouche. Un écran qui en porte un
    /// se présente en modale, avec sa propre transition ; le cartouche est le panneau qui glisse.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2VoileModal : MonoBehaviour
    {
        /// <summary>Le cartouche posé sur le voile.</summary>
        public RectTransform cartouche;
    }
}
