/*
 * A salt-and-pepper variant of the coffee character. Slicing reuses the coffee character's debris
 * layout but plays its own sound, pours two liquids and prints two layers of decals. The pour
 * coroutine turns on both pour effects, prints decals after 0.05 seconds, and plays the spill
 * sound 0.3 seconds after that. A second faceplate mirrors the first one's expression, with some
 * expressions swapped for sad ones.
 */
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;

public class CharacterDuetto : CharacterMoka
{
	[Header("Salt and Pepper")] 
	public Renderer faceplateTwo;
	protected MaterialPropertyBlock faceplatePropertyBlockTwo;
	
	public GameObject pepperPourPFX;
	public Transform[] pepperDecalPositions;

	public Color pepperLiquidColor;
	/// <summary>
	/// This is added to the inherited decal depth so that pepper decals sit at a different z from
	/// the coffee-colored ones: -0.07 against -0.02 with the default offset.
	/// </summary>
	protected float pepperDecalOffset = -0.05f;
	
	protected override void Start()
	{
		base.Start();
		pepperPourPFX.SetActive(false);
	}
	
	public override void Reset()
	{
		base.Reset();
		pepperPourPFX.SetActive(false);
	}
	
	public override void Slice(Vector3 sliceVector)
	{
		// The incoming vector is replaced by the first configured one, turned into world space.
		sliceVector = transform.TransformDirection(sliceVectors[0]);
		
		SliceWithoutSpill(sliceVector);

		Chance.PercentageTrue(50.0f);

		// Debris piece i uses configured vector i + 1, turned by up to 15 degrees either way
		// around z.
		for (int i = 0; i < extraSlices.Length; ++i)
		{
			extraSlices[i].Slice(transform.TransformDirection(VectorExt.RotatePointAroundPivot(sliceVectors[i+1], Vector3.zero,
				new Vector3(0.0f, 0.0f, Random.Range(-15.0f, 15.0f)))));
		}

		StartCoroutine(SpillCoffee());

		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/sliced_saltandpepper", transform.position);
	}
	
	protected override void PrintSpillDecals()
	{
		if (actor != null)
		{
			if (actor.actorState == Actor.ActorState.Alive)
			{
				return;
			}
		}
		
		// Decals at the milk markers take the coffee liquid color and grow in over 0.6 seconds.
		// Pepper decals follow in their own color over 0.5 seconds, and both obey the same
		// survival lifetime rule.
		for (int i = 0; i < milkDecalPositions.Length; i++)
		{
			SplatDecal milkDecal = Singleton<DecalManager>.Instance.SpawnSplatDecal(
				null,
				new Vector3(milkDecalPositions[i].position.x, milkDecalPositions[i].position.y, decalOffset),
				milkDecalPositions[i].localRotation, coffeeLiquidColor);

			if (milkDecal != null)
			{
				milkDecal.SetLocalScale(milkDecalPositions[i].localScale);
				milkDecal.SetScaleInDuration(0.6f);

				if (Singleton<SettingsManager>.Instance.GetVictoryCondition == VictoryCondition.Survival)
				{
					if (!Singleton<SettingsManager>.Instance.teamMatch || !Singleton<SettingsManager>.Instance.MatchSettings.teamRevives)
					{
						milkDecal.lifetime = 0.0f;
					}
				}
			}
		}
		
		for (int i = 0; i < pepperDecalPositions.Length; i++)
		{
			SplatDecal pepperDecal = Singleton<DecalManager>.Instance.SpawnSplatDecal(
				null,
				new Vector3(pepperDecalPositions[i].position.x, pepperDecalPositions[i].position.y, decalOffset + pepperDecalOffset),
				pepperDecalPositions[i].localRotation, pepperLiquidColor);

			if (pepperDecal != null)
			{
				pepperDecal.SetLocalScale(pepperDecalPositions[i].localScale);
				pepperDecal.SetScaleInDuration(0.5f);

				if (Singleton<SettingsManager>.Instance.GetVictoryCondition == VictoryCondition.Survival)
				{
					if (!Singleton<SettingsManager>.Instance.teamMatch || !Singleton<SettingsManager>.Instance.MatchSettings.teamRevives)
					{
						pepperDecal.lifetime = 0.0f;
					}
				}
			}
		}
	}

	protected override IEnumerator SpillCoffee()
	{
		pepperPourPFX.SetActive(true);
		milkPourPFX.SetActive(true);
		
		yield return new WaitForSeconds(0.05f);
		
		PrintSpillDecals();

		yield return new WaitForSeconds(0.3f);
		
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/spill_saltandpepper", transform.position);
	}
	
	public override void SetFaceSheetOffset(FacialExpression expression)
	{
		base.SetFaceSheetOffset(expression);

		// Only the second faceplate sees the swapped expression; the first has already been set by
		// the base call.
		switch (expression)
		{
			case FacialExpression.content:
				expression = FacialExpression.sad;
				break;
			
			case FacialExpression.blinkcontent: 
				expression = FacialExpression.blinksad;
				break;
			
			case FacialExpression.happy: 
				expression = FacialExpression.blinksad;
				break;
		}
		
		var assetSize = 4.0f;
		
		// The sheet is a 4 by 4 grid read from the top. An expression with value 6 gives column 2
		// and row 1, so an offset of (0.5, 0.5) with a tile scale of 0.25.
		float xOffset = ((int)expression) % assetSize;
		float yOffset = Mathf.Floor((int)expression / assetSize);
			
		Vector2 faceOffset = new Vector2(xOffset / assetSize, (assetSize - 1) / assetSize - yOffset / assetSize);

		if (faceplatePropertyBlockTwo == null)
			faceplatePropertyBlockTwo = new MaterialPropertyBlock();

		faceplatePropertyBlockTwo.SetVector("_MainTex_ST", new Vector4(0.25f, 0.25f, faceOffset.x, faceOffset.y));
		faceplateTwo.SetPropertyBlock(faceplatePropertyBlockTwo);
	}

	/// <summary>
	/// Left empty, so this character plays no faceplant sound.
	/// </summary>
	protected override void Faceplant()
	{
		
	}
}
