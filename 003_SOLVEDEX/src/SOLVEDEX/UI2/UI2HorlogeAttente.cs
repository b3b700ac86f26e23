/*
 * Keeps a real-time clock that grows each frame by the unscaled delta, capped at 0.1 s, and
 * publishes it as a global shader float. It pauses while UI2Mouvement.PiloteParLeBanc is true.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Publie le temps de repos continu, sauf quand le banc pilote le mouvement.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2HorlogeAttente : MonoBehaviour
    {
        public static readonly int IdHorlogeAttente = Shader.PropertyToID("_UI2HorlogeAttente");
        /// <summary>
        /// Static, so when several instances run, only the first to reach LateUpdate in a frame
        /// advances the clock.
        /// </summary>
        private static int derniereImage = -1;
        private static float horloge;

        public static void Publier(float temps)
        {
            Shader.SetGlobalFloat(IdHorlogeAttente, temps);
        }

        private void LateUpdate()
        {
            if (UI2Mouvement.PiloteParLeBanc || Time.frameCount == derniereImage) return;
            derniereImage = Time.frameCount;
            // The cap limits long frames: a 2 s hitch adds only 0.1.
            horloge += Mathf.Min(Time.unscaledDeltaTime, .1f);
            Publier(horloge);
        }
    }
}
