/*
 * Trigger on a child of an Actor that reacts to colliders on the Obstacle layer. Entering one
 * plays debris in the character's colour with inverted rotation plus a pass-through sound, and
 * reverses the dash if the collider is tagged OOB. Leaving one plays debris with the current
 * rotation.
 */
using DG.Tweening;
using UnityEngine;

public class InsidesCollider : MonoBehaviour
{
    Actor actor;

    void Start()
    {
        // The Actor comes from the direct parent and is found in Start, before any trigger
        // callback can use it.
        actor = transform.parent.GetComponent<Actor>();
    }

    void OnTriggerEnter2D(Collider2D hit)
    {
        if (hit.gameObject.layer == LayerMask.NameToLayer("Obstacle"))
        {
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Debris, transform.position, actor.character.Color, null, Quaternion.Inverse(transform.rotation));
            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/dashthroughwalls_out", transform.position);

            if (hit.gameObject.CompareTag("OOB"))
                actor.ReverseDash();
        }
    }

    void OnTriggerExit2D(Collider2D hit)
    {
        if (hit.gameObject.layer == LayerMask.NameToLayer("Obstacle"))
        {
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Debris, transform.position, actor.character.Color, null, transform.rotation);
        }
    }

}
