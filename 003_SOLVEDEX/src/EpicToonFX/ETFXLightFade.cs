/*
 * Fades the Light on this GameObject from its starting intensity toward zero over `life` seconds.
 * Start caches the light and its intensity, and Update then lowers it each frame.
 */
using UnityEngine;

namespace EpicToonFX
{
    public class ETFXLightFade : MonoBehaviour
    {
        [Header ("Seconds to dim the light")]
        public float life = 0.2f;

        private Light li;
        private float initIntensity;
        public bool killAfterLife = true;

        private void Start()
        {
            if (gameObject.GetComponent<Light>())
            {
                li = gameObject.GetComponent<Light>();
                initIntensity = li.intensity;
            }
            else
            {
                print("No light object found on " + gameObject.name);
            }
        }


        private void Update()
        {
            if (gameObject.GetComponent<Light>())
            {
                // Each frame removes the share dt/life of the start intensity. For example, with
                // intensity 2, life 0.2 and dt 0.02, it drops 0.2 per frame and reaches zero after
                // ten frames.
                li.intensity -= initIntensity * (Time.deltaTime / life);
                if (killAfterLife)
                {
                    if (li.intensity <= 0)
                    {
                        // Only the Light component is removed, not the GameObject, so the next
                        // Update finds no light and does nothing.
                        Destroy(gameObject.GetComponent<Light>());
                    }
                }
            }
        }
    }
}
