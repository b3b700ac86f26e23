/*
 * Adds extra death-slice pieces to a player character. Their rest positions are recorded before
 * initialization and restored on Reset. The pieces are cut in a small random fan after the main
 * slice, and each still-active piece gives off dust on evaporation.
 */
using UnityEngine;

public class CharacterZiggy : CharacterPlayer
{
    public DeathSlice[] extraSlices;
    Vector3[] extraSlicesInitPos;

    public override void Reset()
    {
        base.Reset();

        for (int i = 0; i < extraSlices.Length; ++i)
        {
            extraSlices[i].Reset();
            extraSlices[i].transform.localPosition = extraSlicesInitPos[i];
        }
    }

    public override void InitCharacter(CharacterMode mode)
    {
        // Filled before base.InitCharacter because CharacterPlayer's UI mode calls Reset, which
        // indexes this array.
        extraSlicesInitPos = new Vector3[extraSlices.Length];
        for (int i = 0; i < extraSlices.Length; ++i)
        {
            extraSlicesInitPos[i] = extraSlices[i].transform.localPosition;
        }
        base.InitCharacter(mode);

        // Without an actor, the pieces get no debris color or collision setup.
        if (actor == null)
            return;

        for (int i = 0; i < extraSlices.Length; ++i)
        {
            extraSlices[i].InitDebris(this.Color);

            if (actor != null)
            {
                Physics2D.IgnoreCollision(extraSlices[i].GetComponent<Collider2D>(), actor.physicsCollider);
            }
        }
    }

    public override void Slice(Vector3 sliceVector)
    {
        base.Slice(sliceVector);
        
        // The fan turns one random way and the rotations accumulate, so at 5 degrees the pieces
        // sit 5, 15 and 30 degrees off the slice. The bound is re-rolled at each loop test, so the
        // last piece is cut half the time.
        float angle = (Chance.PercentageTrue(50f)) ? 5f : -5f;
        for (int i = 0; i < extraSlices.Length - ((Chance.PercentageTrue(50f)) ? 0 : 1) ; ++i)
        {
            sliceVector = Quaternion.AngleAxis(angle * (i + 1), Vector3.forward) * sliceVector;

            extraSlices[i].Slice(sliceVector);
        }
    }

    public override void EvaporateSlice()
    {
        base.EvaporateSlice();

        for (int i = 0; i < extraSlices.Length; ++i)
        {
            if (extraSlices[i].gameObject.activeSelf)
                ParticleManager.Instance.PlayPFX(PFXType.CorpseDust, extraSlices[i].transform.position);
        }
    }
}
