using UnityEngine;

/// <summary>
/// Contact d'un cercle (le joueur prédit) avec une forme dynamique placée à une pose répliquée.
/// La correction pousse le cercle hors de la forme le long de la normale du contact.
/// </summary>
public static class PlayableOnlineDynamicContactSolverV14
{
    private const float Epsilon = 0.0001f;

    public static bool TryCirclePenetration(
        PlayableOnlineDynamicColliderGeometryV14 geometry,
        PlayableOnlineDynamicStateWireV14 state,
        Vector2 position,
        float radius,
        out PlayableOnlineDynamicPenetrationV14 penetration)
    {
        penetration = default(PlayableOnlineDynamicPenetrationV14);
        if (geometry == null || radius <= 0f)
            return false;
        // The circle is brought into the shape's pose space, solved there, and the result rotated
        // back to the world.
        Vector2 origin = state.Position;
        Vector2 local = Rotate(position - origin, -state.RotationDegrees);
        Vector2 correction;
        Vector2 normal;
        Vector2 contact;
        bool hit = geometry.Kind == PlayableOnlineDynamicColliderKindV14.Circle
            ? CircleCircle(geometry.Center, geometry.Radius, local, radius, out correction, out normal, out contact)
            : CirclePolygon(geometry.Paths, local, radius, out correction, out normal, out contact);
        if (!hit)
            return false;
        penetration.Correction = Rotate(correction, state.RotationDegrees);
        penetration.Normal = Rotate(normal, state.RotationDegrees);
        penetration.ContactMidpoint = origin + Rotate(contact, state.RotationDegrees);
        return true;
    }

    /// <summary>
    /// La vitesse que l'obstacle transmet au point de contact, le long de la normale, seulement
    /// quand il avance vers le joueur.
    /// </summary>
    public static Vector2 MovingObstacleVelocityDelta(
        PlayableOnlineDynamicStateWireV14 state,
        PlayableOnlineDynamicPenetrationV14 penetration)
    {
        Vector2 arm = penetration.ContactMidpoint - (Vector2)state.Position;
        float omega = state.AngularVelocityDegrees * Mathf.Deg2Rad;
        Vector2 pointVelocity = state.LinearVelocity + new Vector2(-arm.y, arm.x) * omega;
        float approach = Vector2.Dot(pointVelocity, penetration.Normal);
        return approach > 0f ? penetration.Normal * approach : Vector2.zero;
    }

    private static bool CircleCircle(Vector2 center, float shapeRadius, Vector2 position, float radius,
        out Vector2 correction, out Vector2 normal, out Vector2 contact)
    {
        correction = normal = contact = Vector2.zero;
        Vector2 offset = position - center;
        float distance = offset.magnitude;
        float depth = shapeRadius + radius - distance;
        if (depth <= 0f)
            return false;
        normal = distance > Epsilon ? offset / distance : Vector2.up;
        correction = normal * depth;
        contact = center + normal * (shapeRadius - depth * 0.5f);
        return true;
    }

    private static bool CirclePolygon(Vector2[][] paths, Vector2 position, float radius,
        out Vector2 correction, out Vector2 normal, out Vector2 contact)
    {
        correction = normal = contact = Vector2.zero;
        if (paths == null)
            return false;
        bool inside = false;
        float bestDistance = float.MaxValue;
        Vector2 bestPoint = Vector2.zero;
        for (int p = 0; p < paths.Length; p++)
        {
            Vector2[] path = paths[p];
            if (path == null || path.Length < 2)
                continue;
            for (int i = 0, j = path.Length - 1; i < path.Length; j = i++)
            {
                Vector2 a = path[j];
                Vector2 b = path[i];
                // Even-odd rule across every path, as PolygonCollider2D fills them.
                if ((a.y > position.y) != (b.y > position.y)
                    && position.x < (b.x - a.x) * (position.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
                Vector2 closest = ClosestOnSegment(a, b, position);
                float distance = (position - closest).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestPoint = closest;
                }
            }
        }
        if (bestDistance == float.MaxValue)
            return false;
        float edgeDistance = Mathf.Sqrt(bestDistance);
        if (!inside && edgeDistance >= radius)
            return false;
        Vector2 away = position - bestPoint;
        if (edgeDistance > Epsilon)
            normal = inside ? -away / edgeDistance : away / edgeDistance;
        else
            normal = Vector2.up;
        float depth = inside ? radius + edgeDistance : radius - edgeDistance;
        correction = normal * depth;
        contact = bestPoint;
        return true;
    }

    private static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 point)
    {
        Vector2 ab = b - a;
        float lengthSquared = ab.sqrMagnitude;
        if (lengthSquared <= 0f)
            return a;
        float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSquared);
        return a + ab * t;
    }

    private static Vector2 Rotate(Vector2 value, float degrees)
    {
        float radians = degrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(radians);
        float sin = Mathf.Sin(radians);
        return new Vector2(value.x * cos - value.y * sin, value.x * sin + value.y * cos);
    }
}
