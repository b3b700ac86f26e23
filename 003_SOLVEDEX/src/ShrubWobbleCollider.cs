/*
 * Gives shrubs their collision response. Any Actor that hits one plays a sound, and an actor that
 * stays in contact pushes the linked WobblyObstacle away from itself.
 */
using FMODUnity;
using UnityEngine;

public class ShrubWobbleCollider : MonoBehaviour
{
	public WobblyObstacle wobblyObstacle;

	private Collision2D lastCollision2D;

	private Actor lastActor;

	[EventRef]
	public string soundEvent;

	private void OnCollisionEnter2D(Collision2D other)
	{
		Actor actor = other.gameObject.GetComponent<Actor>();
		if (actor != null && !string.IsNullOrEmpty(soundEvent))
		{
			// The velocity parameter is the actor's speed as a fraction of its speedLimit. For
			// example, a speed of 3 with a limit of 6 sends 0.5.
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(soundEvent, "velocity", actor.velocity.magnitude / actor.speedLimit, base.transform);
		}
	}

	private void OnCollisionStay2D(Collision2D other)
	{
		if (Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.HideAndSeek)
		{
			// The GetComponent lookup runs again only when the collision object changes or no
			// Actor was found last time. Otherwise the cached actor is reused.
			if (lastCollision2D == null || lastCollision2D != other || !(lastActor != null))
			{
				lastActor = other.gameObject.GetComponent<Actor>();
				lastCollision2D = other;
			}
			if (lastActor != null)
			{
				// The push points from the actor toward the shrub and has 0.3× the actor's speed.
				// Wobbling is turned off in HideAndSeek matches.
				wobblyObstacle.Interact((base.transform.position - other.transform.position).normalized * lastActor.velocity.magnitude * 0.3f);
			}
		}
	}
}
