using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Sol mobile qui porte le joueur. supportId est l'indice du registre plus un; zéro veut dire
    /// aucun support.
    /// </summary>
    public struct PlayerMotorMovingSupportResult
    {
        public PlayerMotorEnvironmentQueryStatus status;
        public int supportId;
        public Vector2 transportedPosition;
        public float deltaRotationDegrees;

        public static PlayerMotorMovingSupportResult None(Vector2 position)
        {
            return new PlayerMotorMovingSupportResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                transportedPosition = position
            };
        }
    }
}
