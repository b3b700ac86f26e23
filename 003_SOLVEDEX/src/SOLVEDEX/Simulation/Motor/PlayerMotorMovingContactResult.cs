using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Correction contre les obstacles mobiles répliqués. obstacleId est l'indice du registre plus
    /// un; zéro veut dire aucun obstacle.
    /// </summary>
    public struct PlayerMotorMovingContactResult
    {
        public PlayerMotorEnvironmentQueryStatus status;
        public Vector2 resolvedPosition;
        public Vector2 velocityDelta;
        public int processedDepth;
        public int obstacleId;
    }
}
