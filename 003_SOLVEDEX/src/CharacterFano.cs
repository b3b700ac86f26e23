/*
 * A player character with extra debris pieces and hair that hats can hide. Slicing runs the base
 * slice, then throws each extra piece at a direction turned a further step from the last one, with
 * the sign of the step picked at random. Setting the sliced flag swaps the normal and sliced body
 * parts. The hat methods show or hide the hair according to ShouldCurrentHatHideHair.
 * InitCharacter records the pieces' local positions, which Reset restores, so it must run first.
 */
using UnityEngine;

public class CharacterFano : CharacterPlayer
{
    public DeathSlice[] extraSlices;
    private Vector3[] extraSlicesInitPos;
    public GameObject[] hair;

    public override bool IsSliced
    {
        get
        {
            return base.IsSliced;
        }
        set
        {
            base.IsSliced = value;

            for (int i = 0; i < bodyNormal.Length; ++i)
            {
                bodyNormal[i].SetActive(!value);
            }

            for (int i = 0; i < bodySliced.Length; ++i)
            {
                bodySliced[i].SetActive(value);
            }

            // On un-slicing, a hair-hiding hat is shown again, which also hides the hair once
            // more.
            if (!value)
            {
                if (ShouldCurrentHatHideHair())
                    ShowCurrentHat();
            }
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
    }

    public override void InitCharacter(CharacterMode mode)
    {
        extraSlicesInitPos = new Vector3[extraSlices.Length];
        for (int i = 0; i < extraSlices.Length; i++)
        {
            extraSlicesInitPos[i] = extraSlices[i].transform.localPosition;
        }

        base.InitCharacter(mode);

        for (int i = 0; i < extraSlices.Length; i++)
        {
            extraSlices[i].InitDebris(Color);
            // Debris ignores collisions with the actor's own collider, but only when there is an
            // actor.
            if (actor != null)
                Physics2D.IgnoreCollision(extraSlices[i].GetComponent<Collider2D>(), actor.physicsCollider);
        }
    }

    public override void Slice(Vector3 sliceVector)
    {
        base.Slice(sliceVector);

        SliceExtraSlices(sliceVector);
    }

    protected virtual void SliceExtraSlices(Vector3 sliceVector)
    {
        float offset;
        if (Chance.PercentageTrue(50.0f))
        {
            offset = 5.0f;
        }
        else
        {
            offset = -5.0f;
        }

        for (int i = 0; i < extraSlices.Length; i++)
        {
            // Each rotation builds on the last vector. With offset 5, piece 0 turns 5 degrees,
            // piece 1 turns a further 10 to reach 15, and piece 2 turns a further 15 to reach 30.
            sliceVector = Quaternion.AngleAxis(offset * (i + 1), Vector3.forward) * sliceVector;
            extraSlices[i].Slice(sliceVector);
        }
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

    public override void AddHat(HatType targetHatType)
    {
        base.AddHat(targetHatType);

        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(!ShouldCurrentHatHideHair());
        }
    }
    
    public override void RemoveCurrentHat()
    {
        base.RemoveCurrentHat();

        // Removing a hat always shows the hair again.
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(true);
        }
    }
    
    public override void ShowCurrentHat()
    {
        base.ShowCurrentHat();
        
        for (int i = 0; i < hair.Length; ++i)
        {
            hair[i].SetActive(!ShouldCurrentHatHideHair());
        }
    }

    /// <summary>
    /// Hair is hidden only for a hat on the hat joint that is marked hideHair. No hat, no hair
    /// array, a crown or the None type all leave the hair shown.
    /// </summary>
    private bool ShouldCurrentHatHideHair()
    {
        if (_currentHat == null || hair == null)
        {
            return false;
        }
            
        if (_currentHat.hatType == HatType.Crown || _currentHat.hatType == HatType.None)
        {
            return false;
        }

        if (_currentHat.hatAttachment == Hat.HatAttachment.HatJoint && _currentHat.hideHair)
        {
            return true;
        }

        return false;
    }
}
