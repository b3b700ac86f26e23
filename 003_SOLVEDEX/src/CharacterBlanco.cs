/*
 * Gives a player character a milk-spill death. Slicing shows a liquid surface and starts a
 * coroutine. The coroutine turns on the pour and splat effects, prints milk decals 0.45 seconds
 * later, and hides the surface 0.1 seconds after that. Being squished prints the same decals at
 * once. While the actor is dead during play or a transition, the character reports a near-white
 * color instead of its base one.
 */
using System.Collections;
using UnityEngine;

public class CharacterBlanco : CharacterPlayer
{
	[Header("Death Effects")]
	public GameObject milkPourPFX;
	public GameObject milkSplatPFX;
	public GameObject liquidSurface;

	public Transform[] milkDecalPositions;
	

	public override bool IsSquished
	{
		get { return base.IsSquished;	}
		set
		{
			// Decals are printed before the base setter runs; PrintSpillDecals itself skips them
			// while the actor is still alive.
			if (value == true)
			{
				PrintSpillDecals();
			}
			
			base.IsSquished = value;
		}
	}

	public override Color Color
	{
		get
		{
			if (actor != null)
			{
				if (Singleton<GameManager>.Instance != null)
				{
					if (actor.actorState == Actor.ActorState.Dead)
					{
						if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing || 
							Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionOut ||
							Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionIn)
						{
							return new Color(0.98f, 0.98f, 0.98f);
						}
					}
				}
			}
			
			return base.Color;
		}
	}

	/// <summary>
	/// Both effect objects are used without a null check, so they must be assigned; the liquid
	/// surface is optional.
	/// </summary>
	protected void Start()
	{
		milkPourPFX.SetActive(false);
		milkSplatPFX.SetActive(false);

		if (liquidSurface != null)
		{
			liquidSurface.SetActive(false);
		}
	}

	public override void Reset()
	{
		base.Reset();
		milkPourPFX.SetActive(false);
		milkSplatPFX.SetActive(false);
	}

	public override void Slice(Vector3 sliceVector)
	{
		base.Slice(sliceVector);

		if (liquidSurface != null)
		{
			liquidSurface.SetActive(true);
		}

		StartCoroutine(SpillMilk());
	}

	private IEnumerator SpillMilk()
	{
		milkSplatPFX.SetActive(true);
		milkPourPFX.SetActive(true);

		yield return new WaitForSeconds(0.45f);
		
		PrintSpillDecals();

		yield return new WaitForSeconds(0.1f);

		if (liquidSurface != null)
		{
			liquidSurface.SetActive(false);
		}
	}

	protected virtual void PrintSpillDecals()
	{
		if (actor != null)
		{
			if (actor.actorState == Actor.ActorState.Alive)
			{
				return;
			}
		}
		
		// One decal is printed per marker transform. It is placed at the marker's x and y but at a
		// fixed depth of -0.022, is white, and grows in over one second.
		for (int i = 0; i < milkDecalPositions.Length; i++)
		{
			SplatDecal milkDecal = Singleton<DecalManager>.Instance.SpawnSplatDecal(
				null,
				new Vector3(milkDecalPositions[i].position.x, milkDecalPositions[i].position.y, -0.022f),
				milkDecalPositions[i].localRotation, Color.white);

			if (milkDecal != null)
			{
				milkDecal.SetLocalScale(milkDecalPositions[i].localScale);
				milkDecal.SetScaleInDuration(1.0f);

				if (Singleton<SettingsManager>.Instance.GetVictoryCondition == VictoryCondition.Survival)
				{
					// The decal's lifetime is set to zero in survival games, unless it is a team
					// match with team revives on.
					if (!Singleton<SettingsManager>.Instance.teamMatch || !Singleton<SettingsManager>.Instance.MatchSettings.teamRevives)
					{
						milkDecal.lifetime = 0.0f;
					}
				}
			}
		}
	}

	/// <summary>
	/// Replaces the base faceplant with the liquid-spill sound, played at the character's position.
	/// </summary>
	protected override void Faceplant()
	{
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/spill_liquid", transform.position);
	}
}
