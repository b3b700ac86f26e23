using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Le décalage visuel d'un disque qui revient à son lanceur : l'échantillon interpolé vise la
    /// position passée du lanceur; le décalage suit le déplacement du lanceur depuis, tant que le
    /// retour lui est visible, et s'efface avant une discontinuité annoncée (prise, mort).
    /// </summary>
    public sealed class PlayableOnlineDiscReturnOffsetModel
    {
        public const float SmoothingSeconds = 0.08f;
        public const float MaximumOffset = 2f;
        /// <summary>Ticks avant une discontinuité où le décalage fond jusqu'à zéro.</summary>
        public const int DiscontinuityFadeTicks = 6;

        private Vector2 offset;

        public Vector2 Offset => offset;

        public void Reset()
        {
            offset = Vector2.zero;
        }

        public Vector2 Step(bool retrieving, bool visibleToOwner, bool ownersAvailable, Vector2 ownerMotion,
            float deltaTime, uint upcomingDiscontinuityEventId, float ticksUntilDiscontinuity)
        {
            Vector2 target = retrieving && visibleToOwner && ownersAvailable
                ? Vector2.ClampMagnitude(ownerMotion, MaximumOffset)
                : Vector2.zero;
            if (upcomingDiscontinuityEventId != 0u && ticksUntilDiscontinuity >= 0f)
                target *= Mathf.Clamp01(ticksUntilDiscontinuity / DiscontinuityFadeTicks);
            float keep = deltaTime > 0f ? Mathf.Exp(-deltaTime / SmoothingSeconds) : 1f;
            offset = target + (offset - target) * keep;
            return offset;
        }

        /// <summary>Le décalage réellement montré (après les murs) devient l'état du modèle.</summary>
        public void ApplyPresentationConstraint(Vector2 shown)
        {
            offset = shown;
        }
    }
}
