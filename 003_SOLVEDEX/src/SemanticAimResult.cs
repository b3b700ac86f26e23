using UnityEngine;

/// <summary>
/// The aim chosen for a frame: which input gave it, its direction, and whether it aims apart
/// from the movement.
/// </summary>
public struct SemanticAimResult
{
	public SemanticAimSource Source { get; }
	public Vector2 Direction { get; }
	public bool IsIndependent { get; }

	public SemanticAimResult(SemanticAimSource source, Vector2 direction, bool isIndependent)
	{
		Source = source;
		Direction = direction;
		IsIndependent = isIndependent;
	}
}
