/*
 * Enemy actor carrying alert particle effects; its stun setter shows the stunned effect only for
 * push stuns longer than half a second and hides it again on recovery.
 */
using UnityEngine;

public class Enemy : Actor
{
	[Header("Enemy particle effects")]
	public ParticleSystem exclamPFX;

	public ParticleSystem questionPFX;

	public ParticleSystem stunnedPFX;

	public override bool IsStunned
	{
		get
		{
			return base.IsStunned;
		}
		set
		{
			// Acts only when the value changes, so setting the same value twice leaves the effects
			// alone.
			if (base.IsStunned != value)
			{
				base.IsStunned = value;
				if (value && pushStunDuration > 0.5f)
				{
					stunnedPFX.gameObject.SetActive(value: true);
				}
				if (!value)
				{
					stunnedPFX.gameObject.SetActive(value: false);
				}
			}
		}
	}
}
