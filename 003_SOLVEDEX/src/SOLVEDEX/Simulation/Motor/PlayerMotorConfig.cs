namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Configuration de mouvement d'un joueur, recopiée des champs qu'Actor lit en FixedUpdate
    /// (Actor.G05CaptureMotorConfig). Les valeurs par défaut sont celles d'Actor.
    /// </summary>
    public struct PlayerMotorConfig
    {
        public float fixedDelta;
        public float colliderLocalRadius;
        public float colliderLossyScaleX;
        public float physicsRadius;

        public float defaultDrag;
        public float speedLimit;
        public float turningSpeed;
        public float walkSpeed;
        public float walkSpeedUnarmed;
        public float dashSpeed;
        public float dashDuration;
        public float dashCooldown;
        public float dashCooldownMoveThreshold;
        public float dashDistanceInvulnerable;
        public float dashDistance;

        public int obstacleMask;
        public int playerMask;
        public int hazardMask;
        public int floorMask;
        public int destructablesMask;
        public int triggerMask;
        public int collisionMask;

        /// <summary>
        /// Retrait du rayon pour les requêtes de chevauchement : toucher un mur au repos n'est
        /// pas un chevauchement.
        /// </summary>
        public float overlapRadiusInset;
        /// <summary>Nombre maximal de poussées hors des collisionneurs statiques.</summary>
        public int overlapMaxProcessedDepth;

        public const float LegacyOverlapRadiusInset = 0.01f;
        public const int LegacyOverlapMaxProcessedDepth = 5;

        /// <summary>
        /// Valeurs d'Actor, avec le rayon physique calculé comme Actor le fait : rayon local du
        /// CircleCollider2D fois l'échelle x.
        /// </summary>
        public static PlayerMotorConfig CreateLegacyDefaults(float fixedDelta, float colliderLocalRadius, float colliderLossyScaleX)
        {
            return new PlayerMotorConfig
            {
                fixedDelta = fixedDelta,
                colliderLocalRadius = colliderLocalRadius,
                colliderLossyScaleX = colliderLossyScaleX,
                physicsRadius = colliderLocalRadius * colliderLossyScaleX,
                defaultDrag = 11f,
                speedLimit = 40f,
                turningSpeed = 12f,
                walkSpeed = 200f,
                walkSpeedUnarmed = 230f,
                dashSpeed = 660f,
                dashDuration = 0.2f,
                dashCooldown = 0.55f,
                dashCooldownMoveThreshold = 0.79f,
                dashDistanceInvulnerable = 9.45f,
                dashDistance = 11.06f,
                overlapRadiusInset = LegacyOverlapRadiusInset,
                overlapMaxProcessedDepth = LegacyOverlapMaxProcessedDepth
            };
        }

        /// <summary>
        /// Première valeur inutilisable dans l'ordre des champs; None si la configuration peut
        /// servir à la prédiction.
        /// </summary>
        public bool TryValidate(out PlayerMotorConfigValidationError error)
        {
            error = Validate();
            return error == PlayerMotorConfigValidationError.None;
        }

        private PlayerMotorConfigValidationError Validate()
        {
            if (!IsPositive(fixedDelta)) return PlayerMotorConfigValidationError.FixedDelta;
            if (!IsPositive(colliderLocalRadius)) return PlayerMotorConfigValidationError.ColliderLocalRadius;
            if (!IsPositive(colliderLossyScaleX)) return PlayerMotorConfigValidationError.ColliderLossyScale;
            if (!IsPositive(physicsRadius)) return PlayerMotorConfigValidationError.PhysicsRadius;
            if (!IsFinite(defaultDrag) || defaultDrag < 0f) return PlayerMotorConfigValidationError.Drag;
            if (!IsPositive(speedLimit) || !IsFinite(turningSpeed) || !IsFinite(walkSpeed) || !IsFinite(walkSpeedUnarmed))
                return PlayerMotorConfigValidationError.Speed;
            if (!IsFinite(dashSpeed) || !IsPositive(dashDuration) || !IsFinite(dashCooldown) ||
                !IsFinite(dashCooldownMoveThreshold) || !IsFinite(dashDistanceInvulnerable) || !IsFinite(dashDistance))
                return PlayerMotorConfigValidationError.Dash;
            if (!IsFinite(overlapRadiusInset) || overlapRadiusInset < 0f || overlapRadiusInset >= physicsRadius)
                return PlayerMotorConfigValidationError.OverlapRadiusInset;
            if (overlapMaxProcessedDepth <= 0) return PlayerMotorConfigValidationError.OverlapDepth;
            return PlayerMotorConfigValidationError.None;
        }

        private static bool IsPositive(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    public enum PlayerMotorConfigValidationError
    {
        None,
        FixedDelta,
        ColliderLocalRadius,
        ColliderLossyScale,
        PhysicsRadius,
        Drag,
        Speed,
        Dash,
        OverlapRadiusInset,
        OverlapDepth
    }
}
