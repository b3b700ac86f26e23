using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Les valeurs de disque que le client recalcule comme le joueur local les calcule : la
    /// puissance de visée (Actor.Aim) et l'alpha de départ de la traînée (Disc).
    /// </summary>
    public static class PlayableOnlineDiscParity
    {
        /// <summary>Zéro avant le début de visée, puis EaseIn de la charge jusqu'à la puissance maximale.</summary>
        public static float CalculateAimPower(float elapsedSeconds, float aimStartTime, float aimDuration, float aimMaxPower)
        {
            if (elapsedSeconds < aimStartTime || aimDuration <= 0f)
                return 0f;
            float progress = Mathf.Clamp01((elapsedSeconds - aimStartTime) / aimDuration);
            return Mathf.Clamp01(Mathf.Lerp(0f, aimMaxPower, Easing.EaseIn(progress)));
        }

        /// <summary>
        /// La couleur du personnage moins 1 d'alpha, ou moins 0,65 à pleine puissance : seul un
        /// lancer chargé part avec une traînée visible.
        /// </summary>
        public static float CalculateTrailAlpha(float aimPower)
        {
            return aimPower >= 1f ? 0.35f : 0f;
        }
    }
}
