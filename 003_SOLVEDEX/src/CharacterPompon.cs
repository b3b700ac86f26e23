/*
 * Cuts up to three extra slices along the actor's down direction rotated by 0, 120 and 240
 * degrees, ignoring the incoming vector.
 */
using UnityEngine;
using UnityEngine.Events;

public class CharacterPompon : CharacterFano
{
    protected override void SliceExtraSlices(Vector3 sliceVector)
    {
        float[] angles = { 0, 120f, 240f };
        for (int i = 0; i < extraSlices.Length; ++i)
        {
            sliceVector = Quaternion.AngleAxis(angles[i], Vector3.forward) * -actor.transform.up;
            extraSlices[i].Slice(sliceVector);
        }
    }
}
