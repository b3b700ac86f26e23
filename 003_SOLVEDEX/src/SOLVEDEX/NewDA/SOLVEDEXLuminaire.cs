using UnityEngine;

namespace SOLVEDEX.NewDA
{
    /// <summary>
    /// Une lampe du decor : ses Light enfants s'allument et s'eteignent ensemble.
    /// <see cref="SOLVEDEXDayNightMode"/> l'allume la nuit et l'eteint le jour.
    /// </summary>
    public class SOLVEDEXLuminaire : MonoBehaviour
    {
        [Tooltip("Allumee : ses Light enfants sont actives.")]
        public bool illuminated;

        public void SetOn(bool on)
        {
            illuminated = on;
            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                {
                    light.enabled = on;
                }
            }
        }
    }
}
