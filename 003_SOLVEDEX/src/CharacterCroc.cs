/*
 * Gives a player character a delayed chip-scatter death. Slicing at once sets the sliced flag and
 * animation, drops the hat and starts the faceplant. After 0.9 seconds it hides the whole chips
 * and throws each extra debris slice along the actor's down direction. InitCharacter must run
 * before Reset, because it records the slices' starting local positions that Reset puts them back
 * to.
 */
using System.Collections;
using UnityEngine;

public class CharacterCroc : CharacterPlayer
{
    public GameObject chipsNormal;
    public DeathSlice[] extraSlices;
    private Vector3[] extraSlicesInitPos;
    public ParticleSystem slicedPFX;

    /// <summary>
    /// Handle of the pending delayed slice, kept so that a new slice or a reset can stop it.
    /// </summary>
    private IEnumerator sliceCoroutine;

    public override void Reset()
    {
        base.Reset();

        for (int i = 0; i < extraSlices.Length; i++)
        {
            extraSlices[i].Reset();
            extraSlices[i].transform.localPosition = extraSlicesInitPos[i];
        }
        // Stopping it here keeps a delayed slice from hiding the chips and throwing debris after
        // the character has been reset.
        if (sliceCoroutine != null)
            StopCoroutine(sliceCoroutine);

        chipsNormal.SetActive(true);
        slicedPFX.Clear();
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
            if (actor != null)
                Physics2D.IgnoreCollision(extraSlices[i].GetComponent<Collider2D>(), actor.physicsCollider);
        }
    }

    public override void Slice(Vector3 sliceVector)
    {
        // The base Slice is not called here, and the sliced animation flag is set only while the
        // actor is still alive.
        if (actor != null)
        {
            if (actor.actorState == Actor.ActorState.Alive)
            {
                anim.SetBool("IsSliced", true);
            }
        }

        IsSliced = true;
        LoseCurrentHat(sliceVector);
        StartCoroutine(DelayFaceplant());
        // A second slice within 0.9 seconds restarts the delay instead of running two delays side
        // by side.
        if (sliceCoroutine != null)
            StopCoroutine(sliceCoroutine);
        sliceCoroutine = SliceAfterDelay(0.9f);
        StartCoroutine(sliceCoroutine);
        slicedPFX.Play();
    }

    private IEnumerator SliceAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        chipsNormal.SetActive(false);
        // The debris is thrown along the actor's local down direction (the character's own when
        // there is no actor), whatever slice vector was passed in.
        Vector3 vel = actor != null ? -actor.transform.up : -transform.up;
        for (int i = 0; i < extraSlices.Length; i++)
        {
            extraSlices[i].Slice(vel);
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
}
