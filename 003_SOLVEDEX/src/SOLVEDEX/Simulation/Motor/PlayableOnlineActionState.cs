using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Composants d'actions d'un acteur (attaque, fente, charge de retour) au même tick que son
    /// PlayerMotorState (Actor.G05CaptureActionState).
    /// </summary>
    public struct PlayableOnlineActionState
    {
        public bool isCoolingAttack;
        public float attackCooldownTimer;
        public float meleeTimer;
        public float lungeCooldownTimer;
        public float lungeTimer;
        public Vector2 lungeDirection;
        public bool stopLungeOnHazards;
        public Vector2 lastAimDirection;
        public int attacksLeft;
        public float retrieveCharge;

        public bool HasFiniteValues()
        {
            return IsFinite(attackCooldownTimer) && IsFinite(meleeTimer) &&
                   IsFinite(lungeCooldownTimer) && IsFinite(lungeTimer) &&
                   IsFinite(lungeDirection.x) && IsFinite(lungeDirection.y) &&
                   IsFinite(lastAimDirection.x) && IsFinite(lastAimDirection.y) &&
                   IsFinite(retrieveCharge);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
