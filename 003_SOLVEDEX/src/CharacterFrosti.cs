/*
 * A player character whose slice just runs the base slice.
 */
using UnityEngine;

public class CharacterFrosti : CharacterPlayer
{
	public override void Slice(Vector3 sliceVector)
	{
		base.Slice(sliceVector);
	}
}
