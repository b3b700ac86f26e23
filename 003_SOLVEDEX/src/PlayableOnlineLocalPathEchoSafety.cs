using UnityEngine;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Géométrie de la sonde de l'écho local : le déplacement d'un pas fixe devant le joueur, et la
/// présence de l'adversaire près de ce déplacement.
/// </summary>
public static class PlayableOnlineLocalPathEchoSafety
{
    /// <summary>
    /// Pas fixe suivant comme Actor l'intègre : marche ajoutée à la vitesse, traînée, plafond de
    /// vitesse (doublé en dash), puis vitesse fois le pas.
    /// </summary>
    public static Vector2 ForwardProbeDelta(in PlayerMotorState state, Vector2 intendedMove, in PlayerMotorConfig config)
    {
        float timeScaler = state.timeScaler > 0f ? state.timeScaler : 1f;
        Vector2 velocity = state.velocity * timeScaler;
        if (state.canWalk && !state.isStunned && !state.isFrozen && !state.isLunging && !state.isSpawningIn && !state.isShowingOff)
        {
            float walk = state.isDisarmed ? config.walkSpeedUnarmed : config.walkSpeed;
            velocity += Vector2.ClampMagnitude(intendedMove, 1f) * walk * timeScaler * state.slideFactor;
        }
        float drag = state.drag > 0f ? state.drag : config.defaultDrag;
        velocity *= Mathf.Clamp01(1f - drag * config.fixedDelta * Mathf.Clamp(timeScaler, 1f, 4f));
        velocity = Vector2.ClampMagnitude(velocity, config.speedLimit * (state.isDashing ? 2f : 1f) * timeScaler);
        return velocity * config.fixedDelta;
    }

    /// <summary>
    /// L'adversaire, avancé de son échantillon jusqu'au tick serveur estimé, puis sur un pas, passe
    /// à moins de deux rayons du déplacement local.
    /// </summary>
    public static bool IsOpponentNearPath(Vector2 position, Vector2 probeDelta, float radius, Vector2 remotePosition, Vector2 remoteVelocity, bool remoteCollidable, uint remoteSampleServerTick, uint estimatedServerTick, in PlayerMotorConfig config)
    {
        if (!remoteCollidable)
            return false;
        int elapsedTicks = unchecked((int)(estimatedServerTick - remoteSampleServerTick));
        if (elapsedTicks < 0) elapsedTicks = 0;
        Vector2 remoteNow = remotePosition + remoteVelocity * (config.fixedDelta * elapsedTicks);
        Vector2 remoteNext = remoteNow + remoteVelocity * config.fixedDelta;
        float reach = radius * 2f;
        Vector2 end = position + probeDelta;
        return DistanceToSegment(remoteNow, position, end) < reach
            || DistanceToSegment(remoteNext, position, end) < reach
            || DistanceToSegment(position, remoteNow, remoteNext) < reach
            || DistanceToSegment(end, remoteNow, remoteNext) < reach;
    }

    private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        float lengthSquared = ab.sqrMagnitude;
        if (lengthSquared <= 0f)
            return (point - a).magnitude;
        float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSquared);
        return (point - (a + ab * t)).magnitude;
    }
}
