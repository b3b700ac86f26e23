/*
 * Throws every debris piece along the slice vector, except that from piece 1 onward the vector is
 * turned by -10 degrees.
 */
using UnityEngine;

public class CharacterKoko : CharacterFano
{
	protected override void SliceExtraSlices(Vector3 sliceVector)
	{
		for (int i = 0; i < extraSlices.Length; i++)
		{
			if (i == 1)
			{
				sliceVector = Quaternion.AngleAxis(-5f * (i + 1), Vector3.forward) * sliceVector;
			}

			extraSlices[i].Slice(sliceVector);
		}
	}
}
