/*
 * Character that slices exactly as CharacterPlayer does, forwarding the vector unchanged.
 */
using UnityEngine;

public class CharacterRayo : CharacterPlayer
{

    public override void Slice(Vector3 sliceVector)
    {
        base.Slice(sliceVector);
    }
}
