/*
 * Runs the fuse of a grenade carried by a disc. OnEnable arms a 1.33 s countdown, and Update ticks
 * it down while the blink speeds up. At zero, Explode notifies the online runtime, spawns the
 * explosion that matches the disc's powerup, tells the disc to explode and deactivates the
 * grenade. Blink alternates the disc renderer's colour through a MaterialPropertyBlock, and every
 * "on" beat also plays a particle and a sound. The online presentation methods replay the same
 * countdown from elapsed time but never explode while onlinePresentationOnly is set.
 */
using UnityEngine;

public class Grenade : MonoBehaviour
{
	private void Start()
	{
		blinkShaderPropertyID = Shader.PropertyToID("_Color");
	}

	private void OnEnable()
	{
		blinkRate = blinkRateInit;
		blinkCounter = 0;
		explosiveTimer = 1.33f;
	}

	private void Update()
	{
		RunExplosiveTimer();
	}

	private void RunExplosiveTimer()
	{
		if (explosiveTimer > 0f)
		{
			explosiveTimer -= Time.deltaTime;
			// The countdown starts at 1.33 while the divisor is 1.5, so the eased ratio starts
			// near 0.89. The blink interval then shrinks toward 0.03 s as the timer nears 0.
			blinkRate = Mathf.Lerp(0.03f, blinkRateInit, Easing.EaseIn(explosiveTimer / 1.5f));
		}
		else
		{
			explosiveTimer = 0f;
			// In presentation mode the timer stays at 0 and blinking continues at the last rate
			// until StopOnlineCountdownPresentation runs.
			if (!onlinePresentationOnly)
			{
				Explode();
			}
		}
		if (blinkTimer < blinkRate)
		{
			blinkTimer += Time.deltaTime;
			return;
		}
		Blink();
		blinkTimer = 0f;
	}

	public void PrepareOnlineCountdownPresentation(Disc disc)
	{
		if (!onlinePresentationOnly)
		{
			// The component is disabled before the object is activated, so OnEnable and Update
			// wait until BeginOnlineCountdownPresentation switches it on.
			base.enabled = false;
		}
		onlinePresentationOnly = true;
		parentDisc = disc;
		gameObject.SetActive(true);
	}

	public bool BeginOnlineCountdownPresentation(float elapsedSeconds)
	{
		if (!onlinePresentationOnly || parentDisc == null
			|| float.IsNaN(elapsedSeconds) || float.IsInfinity(elapsedSeconds))
		{
			return false;
		}
		// Setting enabled triggers OnEnable on an active object, which resets the timer to 1.33
		// and the blink counter. The lines below then overwrite the timer and rate with values
		// based on elapsed time.
		enabled = true;
		// Negative elapsed time counts as 0. For example, 0.5 s gives 0.83 s left, and anything
		// past 1.33 s gives 0.
		explosiveTimer = Mathf.Max(0f, 1.33f - Mathf.Max(0f, elapsedSeconds));
		blinkRate = Mathf.Lerp(0.03f, blinkRateInit, Easing.EaseIn(explosiveTimer / 1.5f));
		return true;
	}

	public bool StopOnlineCountdownPresentation()
	{
		bool wasPublished = onlinePresentationOnly;
		onlinePresentationOnly = false;
		enabled = false;
		gameObject.SetActive(false);
		blinkOn = false;
		blinkTimer = 0f;
		return wasPublished;
	}

	private void Explode()
	{
		float num = 1.75f;
		if (parentDisc != null)
		{
			PlayableOnlineRuntime.NotifyAuthoritativeDiscExploded(parentDisc);
		}
		if (parentDisc != null)
		{
			Explosion explosion;
			// Slime is checked before Fire, so a disc carrying both gets the freeze explosion.
			if (parentDisc.discPowerup.HasPowerup(PowerupType.SlimeDisc))
			{
				explosion = Singleton<GameManager>.Instance.explosionFreezePrefab.Spawn(base.transform.position + new Vector3(0f, 0f, -1f), Quaternion.identity);
				if (parentDisc.isMiniDisc)
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionFreezeMini, base.transform.position, null);
				}
				else
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionFreeze, base.transform.position, null);
				}
			}
			else if (parentDisc.discPowerup.HasPowerup(PowerupType.FireDisc))
			{
				explosion = Singleton<GameManager>.Instance.explosionFirePrefab.Spawn(base.transform.position + new Vector3(0f, 0f, -1f), Quaternion.identity);
				if (parentDisc.isMiniDisc)
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionMini, base.transform.position, null);
				}
				else
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Explosion, base.transform.position, null);
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionFire, base.transform.position, null);
				}
			}
			else
			{
				explosion = Singleton<GameManager>.Instance.explosionPrefab.Spawn(base.transform.position + new Vector3(0f, 0f, -1f), Quaternion.identity);
				if (parentDisc.isMiniDisc)
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionMini, base.transform.position, null);
				}
				else
				{
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Explosion, base.transform.position, null);
					Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionDebris, base.transform.position, null);
				}
			}
			Singleton<GameManager>.Instance.activeExplosives.Add(explosion.gameObject);
			explosion.owner = discOwner;
			explosion.Init(parentDisc.isMiniDisc, false);
		}
		if (parentDisc != null)
		{
			parentDisc.Explode(num);
		}
		gameObject.SetActive(false);
	}

	private void Blink()
	{
		// One property block is kept and cleared on each blink instead of being allocated every
		// time.
		if (blinkPropertyBlock == null)
		{
			blinkPropertyBlock = new MaterialPropertyBlock();
		}
		else
		{
			blinkPropertyBlock.Clear();
		}
		bool flag = blinkOn;
		// Off beats restore the disc's projectile colour. On beats show white and emit one
		// particle, tinted for Fire before Slime; with neither powerup the particle keeps its
		// previous start colour.
		if (flag)
		{
			blinkOn = false;
			blinkPropertyBlock.SetColor(blinkShaderPropertyID, parentDisc.projectileColor);
		}
		else
		{
			blinkOn = true;
			if (blinkPFX != null)
			{
				ParticleSystem.MainModule main = blinkPFX.main;
				if (parentDisc.discPowerup.HasPowerup(PowerupType.FireDisc))
				{
					main.startColor = blinkColorFire;
				}
				else if (parentDisc.discPowerup.HasPowerup(PowerupType.SlimeDisc))
				{
					main.startColor = blinkColorSlime;
				}
				blinkPFX.Emit(1);
			}
			blinkPropertyBlock.SetColor(blinkShaderPropertyID, Color.white);
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/powerups/grenade_blink", "counter", blinkCounter, base.transform);
			blinkCounter++;
		}
		parentDisc.discRenderer.SetPropertyBlock(blinkPropertyBlock);
	}

	public Disc parentDisc;

	private Renderer grenadeRenderer;

	[HideInInspector]
	public float explosiveTimer;

	private bool blinkOn;

	private float blinkTimer;

	private float blinkRate;

	private int blinkCounter;

	public ParticleSystem blinkPFX;

	public Color blinkColorFire;

	public Color blinkColorSlime;

	private MaterialPropertyBlock blinkPropertyBlock;

	private int blinkShaderPropertyID;

	private bool onlinePresentationOnly;

	private float blinkRateInit = 0.25f;

	public Player discOwner;
}
