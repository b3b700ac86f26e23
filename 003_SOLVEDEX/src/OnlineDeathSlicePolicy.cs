using UnityEngine;

/// <summary>
/// The direction a dead player's body is sliced and thrown in the online presentation: away from
/// the disc or attacker that killed it when that source is known, else along the player's own
/// velocity, else straight up.
/// </summary>
public static class OnlineDeathSlicePolicy
{
    private const float MinimumSquaredLength = 0.0001f;

    public static Vector2 Resolve(Vector2 victimPosition, bool hasSource, Vector2 sourcePosition,
        Vector2 victimVelocity)
    {
        if (hasSource)
        {
            Vector2 away = victimPosition - sourcePosition;
            if (IsResolvedDirection(away))
            {
                return away.normalized;
            }
        }
        if (IsResolvedDirection(victimVelocity))
        {
            return victimVelocity.normalized;
        }
        return Vector2.up;
    }

    /// <summary>A usable direction is finite and not (nearly) zero.</summary>
    public static bool IsResolvedDirection(Vector2 direction)
    {
        return !float.IsNaN(direction.x) && !float.IsNaN(direction.y)
            && !float.IsInfinity(direction.x) && !float.IsInfinity(direction.y)
            && direction.sqrMagnitude > MinimumSquaredLength;
    }
}
