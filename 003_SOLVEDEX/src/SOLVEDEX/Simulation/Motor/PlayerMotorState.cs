using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Mouvement d'un acteur à un tick fixe, tel que FixedUpdate le lit et l'écrit
    /// (Actor.G05CaptureMotorState). Valeur pure : aucune référence au moteur.
    /// </summary>
    public struct PlayerMotorState
    {
        public uint fixedTick;
        public Vector2 position;
        public Vector2 velocity;
        public Vector2 velocityStored;
        public Quaternion rotation;
        public Vector2 lastInputMove;
        public Vector2 lastRotation;
        public Actor.ActorState actorState;
        public bool colliderEnabled;
        public bool canWalk;
        public bool canDash;
        public bool canRotate;
        public bool isDashing;
        public float dashTimer;
        public float dashCooldownTimer;
        public float dashForce;
        public Vector2 dashDirection;
        public float currentDashAmt;
        public bool stopDashOnHazards;
        public float drag;
        public float slideFactor;
        public float timeScaler;
        public float aimMoveLag;
        public bool isDisarmed;
        public bool isStunned;
        public bool isFrozen;
        public bool isLunging;
        public bool isShowingOff;
        public bool isSpawningIn;
        public bool isAiming;
        public bool isWading;
        public bool isSlimed;
        public bool isFalling;
        public float fallTimer;
        public float fallAffordance;
        public int fallsSaved;
        public PlayerMotorContaminationFlags contaminationFlags;

        /// <summary>
        /// Vrai quand chaque vecteur, la rotation et chaque minuterie sont finis.
        /// </summary>
        public bool HasFiniteCoreValues()
        {
            return IsFinite(position) && IsFinite(velocity) && IsFinite(velocityStored) &&
                   IsFinite(rotation.x) && IsFinite(rotation.y) && IsFinite(rotation.z) && IsFinite(rotation.w) &&
                   IsFinite(lastInputMove) && IsFinite(lastRotation) && IsFinite(dashDirection) &&
                   IsFinite(dashTimer) && IsFinite(dashCooldownTimer) && IsFinite(dashForce) &&
                   IsFinite(currentDashAmt) && IsFinite(drag) && IsFinite(slideFactor) &&
                   IsFinite(timeScaler) && IsFinite(aimMoveLag) && IsFinite(fallTimer) &&
                   IsFinite(fallAffordance);
        }

        private static bool IsFinite(Vector2 value)
        {
            return IsFinite(value.x) && IsFinite(value.y);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
