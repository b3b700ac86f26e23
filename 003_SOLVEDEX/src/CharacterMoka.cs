/*
 * A coffee-cup player character whose death spills liquid. Slicing uses configured local slice
 * vectors instead of the one passed in and throws each extra debris piece. It also starts a
 * coroutine that turns on the pour and splat effects and prints coffee-colored decals 0.05 seconds
 * later, and it plays a coffee sound. Being squished prints the decals and plays the sound at
 * once. While the actor is dead during play or a transition, the character reports the coffee
 * color. Subclasses reuse this layout and can replace the spill, the decals and the decal depth.
 */
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

public class CharacterMoka : CharacterPlayer
{
	[Header("Death Effects")]
	public DeathSlice[] extraSlices;
	/// <summary>
	/// Entry 0 is the body's slice direction and entry i + 1 is that of debris piece i, so this
	/// array needs one more entry than extraSlices.
	/// </summary>
	public Vector2[] sliceVectors;
	private Vector3[] extraSlicesInitPos;
	public GameObject milkPourPFX;
	public GameObject milkSplatPFX;
	public Transform[] milkDecalPositions;
	/// <summary>
	/// The z depth of printed decals, which subclasses may change.
	/// </summary>
	protected float decalOffset = -0.02f;
	public Color coffeeLiquidColor;

	public override bool IsSquished
	{
		get { return base.IsSquished; }
		set
		{
			if (value == true)
			{
				PrintSpillDecals();
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/sliced_coffee", transform.position);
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
							return coffeeLiquidColor;
						}
					}
				}
			}
			
			return base.Color;
		}
	}

	protected virtual void Start()
	{
		milkPourPFX.SetActive(false);
		// The splat effect is optional, while the pour effect must be assigned.
		if (milkSplatPFX != null)
		{
			milkSplatPFX.SetActive(false);
		}
	}

	public override void Reset()
	{
		base.Reset();

		for (int i = 0; i < extraSlices.Length; i++)
		{
			extraSlices[i].Reset();
			extraSlices[i].transform.localPosition = extraSlicesInitPos[i];
		}
		
		milkPourPFX.SetActive(false);
		if (milkSplatPFX != null)
		{
			milkSplatPFX.SetActive(false);
		}
	}
	
	public override void InitCharacter(CharacterMode mode)
	{
		extraSlicesInitPos = new Vector3[extraSlices.Length];
		for (int i = 0; i < extraSlices.Length; i++)
		{
			extraSlicesInitPos[i] = extraSlices[i].transform.localPosition;
		}

		base.InitCharacter(mode);

		// Debris is colored and set to ignore the actor's collider only when an actor exists.
		if (actor != null)
		{
			for (int i = 0; i < extraSlices.Length; i++)
			{
				extraSlices[i].InitDebris(Color);
				
				Physics2D.IgnoreCollision(extraSlices[i].GetComponent<Collider2D>(), actor.physicsCollider);	
			}
		}
	}
	
	public override void Slice(Vector3 sliceVector)
	{
		sliceVector = transform.TransformDirection(sliceVectors[0]);
		
		base.Slice(sliceVector);

		Chance.PercentageTrue(50.0f);

		for (int i = 0; i < extraSlices.Length; ++i)
		{
			// Each piece's configured direction is turned by a random -15 to 15 degrees around z,
			// then turned into world space.
			extraSlices[i].Slice(transform.TransformDirection(VectorExt.RotatePointAroundPivot(sliceVectors[i+1], Vector3.zero,
				new Vector3(0.0f, 0.0f, Random.Range(-15.0f, 15.0f)))));
		}

		StartCoroutine(SpillCoffee());

		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/sliced_coffee", transform.position);
	}

	/// <summary>
	/// The character's own slice without this class's debris, spill and sound, for subclasses that
	/// slice, spill and sound their own.
	/// </summary>
	protected void SliceWithoutSpill(Vector3 sliceVector)
	{
		base.Slice(sliceVector);
	}

	public override void EvaporateSlice()
	{
		base.EvaporateSlice();
		for (int i = 0; i < extraSlices.Length; ++i)
		{
			if (extraSlices[i].gameObject.activeSelf)
			{
				Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CorpseDust, extraSlices[i].transform.position);
			}
		}
	}
	
	protected virtual IEnumerator SpillCoffee()
	{
		if (milkSplatPFX != null)
		{
			milkSplatPFX.SetActive(true);
		}
		milkPourPFX.SetActive(true);
		
		yield return new WaitForSeconds(0.05f);
		
		PrintSpillDecals();
	}

	protected override void Faceplant()
	{
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/spill_liquid", transform.position);
	}

	protected virtual void PrintSpillDecals()
	{
		if (actor != null)
		{
			// No decals are printed while the actor is alive, so a squish on a living actor prints
			// nothing.
			if (actor.actorState == Actor.ActorState.Alive)
			{
				return;
			}
		}
		
		for (int i = 0; i < milkDecalPositions.Length; i++)
		{
			SplatDecal milkDecal = Singleton<DecalManager>.Instance.SpawnSplatDecal(
				null,
				new Vector3(milkDecalPositions[i].position.x, milkDecalPositions[i].position.y, decalOffset),
				milkDecalPositions[i].localRotation, coffeeLiquidColor);

			if (milkDecal != null)
			{
				milkDecal.SetLocalScale(milkDecalPositions[i].localScale);
				// Decals grow in over 0.85 seconds. Their lifetime is set to zero in survival
				// games, unless it is a team match with team revives on.
				milkDecal.SetScaleInDuration(0.85f);

				if (Singleton<SettingsManager>.Instance.GetVictoryCondition == VictoryCondition.Survival)
				{
					if (!Singleton<SettingsManager>.Instance.teamMatch || !Singleton<SettingsManager>.Instance.MatchSettings.teamRevives)
					{
						milkDecal.lifetime = 0.0f;
					}
				}
			}
		}
	}
}
