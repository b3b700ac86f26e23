using UnityEngine;

/// <summary>
/// The arithmetic of aiming: the mouse reticle, the remembered right-stick direction, and the
/// choice between the aim sources.
/// </summary>
public static class CameraInputMath
{
	/// <summary>
	/// The delta, times the gain, moves the offset, held within the radius. The direction follows
	/// the offset only once the offset leaves the dead zone.
	/// </summary>
	public static RelativeReticleState UpdateRelativeReticle(RelativeReticleState state, Vector2 delta, float gain, float maximumRadius, float directionDeadZone)
	{
		Vector2 offset = Vector2.ClampMagnitude(state.Offset + delta * gain, maximumRadius);
		Vector2 direction = offset.magnitude > directionDeadZone ? offset.normalized : state.Direction;
		return new RelativeReticleState(offset, direction);
	}

	/// <summary>
	/// A stick beyond the dead zone sets the direction; a stick at rest keeps the last one. Off,
	/// the direction is cleared.
	/// </summary>
	public static Vector2 UpdatePersistentStickAim(bool enabled, Vector2 storedDirection, Vector2 stick, float deadZone)
	{
		if (!enabled)
		{
			return Vector2.zero;
		}
		if (stick.magnitude > deadZone)
		{
			return stick.normalized;
		}
		return storedDirection;
	}

	/// <summary>
	/// With independent aim, a right-stick direction wins, then the mouse seat's reticle; else the
	/// aim follows the movement, or the body when standing still.
	/// </summary>
	public static SemanticAimResult SelectSemanticAim(bool actorCanMove, bool independentAimEnabled, bool isMouseGameplaySeat,
		Vector2 fallbackFacingDirection, Vector2 rightStickAimDirection, float rightStickDeadZone, Vector2 inputMove, Vector2 bodyUp)
	{
		if (actorCanMove && independentAimEnabled && rightStickAimDirection.magnitude > rightStickDeadZone)
		{
			return new SemanticAimResult(SemanticAimSource.RightStick, rightStickAimDirection.normalized, true);
		}
		if (actorCanMove && isMouseGameplaySeat && fallbackFacingDirection.sqrMagnitude > 0.0001f)
		{
			return new SemanticAimResult(SemanticAimSource.Mouse, fallbackFacingDirection.normalized, true);
		}
		Vector2 legacy = inputMove.sqrMagnitude > 0.0001f ? inputMove.normalized : bodyUp;
		return new SemanticAimResult(SemanticAimSource.Legacy, legacy, false);
	}
}
