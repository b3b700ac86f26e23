/*
 * Runs a trap cycle from its trigger. While the trap is armed, anything staying in the trigger
 * disarms it, plays the charge animation and starts Attack. Attack waits 0.75 s, plays the attack
 * and puts the object on the Hazard layer for 0.25 s, returns it to Trap, and rearms after 0.5 s
 * more.
 */
using UnityEngine;
using System.Collections;

public class Trap : MonoBehaviour
{
    Animator animator;
    bool isSet = true;

    WaitForSeconds chargeDelay = new WaitForSeconds(0.75f);
    WaitForSeconds attackDelay = new WaitForSeconds(0.25f);
    WaitForSeconds cooldownDelay = new WaitForSeconds(0.5f);

    private void Start()
    {
        animator = GetComponent<Animator>();
    }

    private void OnTriggerStay2D(Collider2D collision)
    {
        // Clearing isSet before the coroutine starts means a collider that stays in the trigger
        // cannot start a second cycle until this one finishes.
        if (isSet == true)
        {
            isSet = false;
            animator.SetTrigger("Charge");
            StartCoroutine(Attack());
        }
    }

    IEnumerator Attack()
    {
        yield return chargeDelay;

        animator.SetTrigger("Attack");
        gameObject.layer = LayerMask.NameToLayer("Hazard");

        yield return attackDelay;

        gameObject.layer = LayerMask.NameToLayer("Trap");

        yield return cooldownDelay;
        isSet = true;
    }
}
