using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>Balayage d'un cercle contre la géométrie statique.</summary>
    public struct PlayerMotorSweepResult
    {
        public PlayerMotorEnvironmentQueryStatus status;
        public bool hit;
        public Vector2 normal;
        public Vector2 centroid;
        public Vector2 point;
        public float distance;
        public int colliderId;
        public PlayerMotorColliderKind colliderKind;

        public static PlayerMotorSweepResult NoHit()
        {
            return new PlayerMotorSweepResult { status = PlayerMotorEnvironmentQueryStatus.Supported };
        }

        public static PlayerMotorSweepResult Hit(Vector2 normal, Vector2 centroid, Vector2 point, float distance, int colliderId, PlayerMotorColliderKind colliderKind)
        {
            return new PlayerMotorSweepResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Supported,
                hit = true,
                normal = normal,
                centroid = centroid,
                point = point,
                distance = distance,
                colliderId = colliderId,
                colliderKind = colliderKind
            };
        }

        /// <summary>Contact gardé avec sa géométrie, mais que le moteur ne sait pas résoudre.</summary>
        public static PlayerMotorSweepResult UnsupportedHit(Vector2 normal, Vector2 centroid, Vector2 point, float distance, int colliderId, PlayerMotorColliderKind colliderKind)
        {
            PlayerMotorSweepResult result = Hit(normal, centroid, point, distance, colliderId, colliderKind);
            result.status = PlayerMotorEnvironmentQueryStatus.Unsupported;
            return result;
        }
    }
}
