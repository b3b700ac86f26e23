/*
 * Lets an object name, in its cadre field, the RectTransform that frames it when selected;
 * Declaree returns null when the object or component is missing.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Designe la case qui encadre l'entree selectionnee.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2FocusCadre : MonoBehaviour
    {
        public RectTransform cadre;

        public static RectTransform Declaree(GameObject cible)
        {
            if (cible == null) return null;
            var attribution = cible.GetComponent<UI2FocusCadre>();
            return attribution != null ? attribution.cadre : null;
        }
    }
}
