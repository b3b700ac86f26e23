using UnityEngine;

/// <summary>
/// The mouse reticle, relative to its player: an offset within the reticle radius, and the aim
/// direction it last gave.
/// </summary>
public struct RelativeReticleState
{
	public Vector2 Offset { get; }
	public Vector2 Direction { get; }

	public RelativeReticleState(Vector2 offset, Vector2 direction)
	{
		Offset = offset;
		Direction = direction;
	}
}
