/*
 * Animator event target that makes the parent Character's actor emit a footstep; it is skipped
 * when either is missing.
 */
using UnityEngine;

public class AnimatorFootsteps : MonoBehaviour
{
    Character character;

    void Start()
    {
        character = GetComponentInParent<Character>();
    }

    public void Footstep()
    {
        if (character != null && character.actor != null)
        {
            character.actor.EmitFootstep(1, 1f, true);
        }
    }
}
