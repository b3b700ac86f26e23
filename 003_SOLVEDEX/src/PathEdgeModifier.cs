using Pathfinding;
using UnityEngine;

/// <summary>
/// Runs after the smoothing: a smoothed bot path may swing past the edge of the arena, so each
/// of its points is brought back inside the level bounds, one body radius from the edge.
/// </summary>
public class PathEdgeModifier : MonoModifier
{
	public Vector2 edgePadding = new Vector2(0.5f, 0.5f);

	public override int Order
	{
		get { return 60; }
	}

	public override void Apply(Path path)
	{
		if (path == null || path.vectorPath == null || !Singleton<LevelManager>.InstanceExists || Singleton<LevelManager>.Instance.level == null)
		{
			return;
		}
		LevelManager levelManager = Singleton<LevelManager>.Instance;
		for (int i = 0; i < path.vectorPath.Count; i++)
		{
			path.vectorPath[i] = levelManager.ClampPositionInBounds(path.vectorPath[i], edgePadding);
		}
	}
}
