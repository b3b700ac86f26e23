using UnityEngine;

namespace SOLVEDEX.Simulation.Motor
{
    public enum PlayerMotorOverlapStatus
    {
        Clear,
        Resolved,
        ResolvedDepthLimited,
        BoundedFault,
        Unsupported
    }

    /// <summary>
    /// Sortie d'un chevauchement statique. Hors Clear et Resolved, resolvedPosition reste la
    /// position d'origine.
    /// </summary>
    public struct PlayerMotorOverlapResult
    {
        public PlayerMotorOverlapStatus status;
        public Vector2 resolvedPosition;
        public int processedDepth;
        public int colliderId;
        public PlayerMotorColliderKind colliderKind;

        public static PlayerMotorOverlapResult Clear(Vector2 position)
        {
            return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.Clear, resolvedPosition = position };
        }

        public static PlayerMotorOverlapResult Resolved(Vector2 resolvedPosition, int processedDepth, int colliderId, PlayerMotorColliderKind colliderKind)
        {
            return new PlayerMotorOverlapResult
            {
                status = PlayerMotorOverlapStatus.Resolved,
                resolvedPosition = resolvedPosition,
                processedDepth = processedDepth,
                colliderId = colliderId,
                colliderKind = colliderKind
            };
        }
    }
}
