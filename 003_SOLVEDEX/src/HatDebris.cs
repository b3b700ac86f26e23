/*
 * Hat debris that adds a ricochet sound to Debris3D. Each bounce, and each collision before
 * landing, plays ricoSoundName with velocityZ divided by a tenth of speedLimit as the "velocity"
 * parameter; for example, 3 against a limit of 20 gives 1.5. Landing plays the sound with 0. Reset
 * stops physics, restores the start pose and deactivates the object.
 */
using Rewired;
using UnityEngine;

public class HatDebris : Debris3D
{
	public override void Reset()
	{
		rb.simulated = false;
		rb.linearVelocity = Vector2.zero;
		debris.transform.localPosition = new Vector3(0f, 0f, debrisInitZ);
		debris.transform.localRotation = debrisInitRotation;
		debris.transform.localScale = Vector3.one;
		isVanishing = false;
		base.gameObject.SetActive(false);
	}

	protected override void OnBounce()
	{
		base.OnBounce();
		Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(ricoSoundName, "velocity", velocityZ / (speedLimit * 0.1f), base.transform);
	}

	protected override void OnLanded()
	{
		base.OnLanded();
		Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(ricoSoundName, "velocity", 0f, base.transform);
	}

	protected override void OnCollisionEnter2D(Collision2D collision)
	{
		base.OnCollisionEnter2D(collision);
		if (!isLanded)
		{
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(ricoSoundName, "velocity", velocityZ / (speedLimit * 0.1f), base.transform);
		}
	}

	[Header("Sound")]
	public string ricoSoundName = "event:/environment/crown_rico";
}
