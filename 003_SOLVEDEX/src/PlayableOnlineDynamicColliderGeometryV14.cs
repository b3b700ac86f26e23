using UnityEngine;

/// <summary>
/// La forme d'un collisionneur dynamique, relevée une fois dans l'espace de pose de sa racine
/// (position et rotation z retirées) : des contours de polygone ou un cercle.
/// </summary>
public sealed class PlayableOnlineDynamicColliderGeometryV14
{
    private PlayableOnlineDynamicColliderGeometryV14(PlayableOnlineDynamicColliderKindV14 kind, Vector2[][] paths, Vector2 center, float radius)
    {
        Kind = kind;
        Paths = paths;
        Center = center;
        Radius = radius;
    }

    public PlayableOnlineDynamicColliderKindV14 Kind { get; }
    public Vector2[][] Paths { get; }
    public Vector2 Center { get; }
    public float Radius { get; }

    public static PlayableOnlineDynamicColliderGeometryV14 Polygon(Vector2[][] paths)
    {
        return new PlayableOnlineDynamicColliderGeometryV14(PlayableOnlineDynamicColliderKindV14.Polygon, paths ?? new Vector2[0][], Vector2.zero, 0f);
    }

    public static PlayableOnlineDynamicColliderGeometryV14 Circle(Vector2 center, float radius)
    {
        return new PlayableOnlineDynamicColliderGeometryV14(PlayableOnlineDynamicColliderKindV14.Circle, null, center, radius);
    }
}
