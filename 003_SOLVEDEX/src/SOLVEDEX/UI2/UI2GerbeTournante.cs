/*
 * Spins its transform about Z while the motion regime is Complet and otherwise holds it at
 * angleDeRepos; enabling always restarts from that rest angle.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2GerbeTournante : MonoBehaviour
    {
        public float angleDeRepos;
        private float angle;
        private UI2HoteDEcran hoteDEcran;

        private void OnEnable()
        {
            angle = angleDeRepos;
            transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        private void Update()
        {
            if (hoteDEcran.EstCache(this)) return;
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                if (!Mathf.Approximately(angle, angleDeRepos))
                {
                    angle = angleDeRepos;
                    transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                }
                return;
            }
            // Turns clockwise at 7.5°/s, one turn per 48 s of unscaled time so a paused timescale
            // does not stop it, wrapped into 0..360.
            angle = Mathf.Repeat(angle - 360f * Time.unscaledDeltaTime / 48f, 360f);
            transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }
    }
}
