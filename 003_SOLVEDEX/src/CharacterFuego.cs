/*
 * A hot-sauce variant of the coffee character: it slices the same way but with its own sound, and
 * it prints its spill decals at a depth of -0.26.
 */
using UnityEngine;

public class CharacterFuego : CharacterMoka
{
	public override void Slice(Vector3 sliceVector)
	{
		sliceVector = transform.TransformDirection(sliceVectors[0]);
		
		SliceWithoutSpill(sliceVector);

		Chance.PercentageTrue(50.0f);

		for (int i = 0; i < extraSlices.Length; ++i)
		{
			extraSlices[i].Slice(transform.TransformDirection(VectorExt.RotatePointAroundPivot(sliceVectors[i+1], Vector3.zero,
				new Vector3(0.0f, 0.0f, Random.Range(-15.0f, 15.0f)))));
		}

		StartCoroutine(SpillCoffee());

		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/sliced_hotsauce", transform.position);
	}
	
	protected override void PrintSpillDecals()
	{
		// The field keeps this value afterwards, so every later decal print on this character also
		// uses -0.26.
		decalOffset = -0.26f;
		base.PrintSpillDecals();
	}
}
