/*
 * Adds a cooldown-gated animation and sound to the base obstacle's Interact. After the base
 * reaction runs, hits within animationCooldown of the last accepted hit stop there. A force more
 * than 90 degrees from -transform.up fires Hit, otherwise HitBack, and soundEvent plays at the
 * obstacle if it is set.
 */
using UnityEngine;
using DG.Tweening;

public class AnimatedObstacle : InteractiveObstacle
{
    public Animator anim;
    public float animationCooldown;
    float lastAnimationTime;
    [FMODUnity.EventRef]
    public string soundEvent;

    public override void Interact(Vector2 force)
    {
        base.Interact(force);

        if (animationCooldown > 0 && Singleton<TimeKeeper>.Instance.TimeSince(lastAnimationTime) < animationCooldown)
        {
            return;
        }
        lastAnimationTime = Singleton<TimeKeeper>.Instance.CurrentTime;

        if (anim != null)
        {
            if (Vector2.Angle(force, -transform.up) > 90)
            {
                anim.SetTrigger("Hit");
            }
            else
            {
                anim.SetTrigger("HitBack"); 
            }
        }

        if (!string.IsNullOrEmpty(soundEvent))
        {
            Singleton<AudioManager>.Instance.PlayOneShotAt(soundEvent, transform.position);
        }
    }
}
