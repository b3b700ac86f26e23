using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le point d’information « nouveau » : il est visible tant que son objet est actif, et
    /// <see cref="Poser"/> l’allume ou l’éteint.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2PointDInformation : MonoBehaviour
    {
        /// <summary>Le terme de l’invite « nouveau ».</summary>
        public const string Terme = "ui2_pc_nouveau";

        /// <summary>
        /// Reflects only the object's own active flag; an inactive parent can still hide a dot that
        /// reads as lit.
        /// </summary>
        public bool Allume => gameObject.activeSelf;

        public void Poser(bool allume)
        {
            // Changes the active state only when it differs, so repeated calls do not trigger
            // OnEnable or OnDisable again.
            if (gameObject.activeSelf != allume)
            {
                gameObject.SetActive(allume);
            }
        }
    }
}
