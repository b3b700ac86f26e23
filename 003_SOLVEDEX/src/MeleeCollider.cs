/*
 * Checks line of sight for melee triggers. A trigger is passed to the parent Actor's
 * OnMeleeColliderTriggered only when no Obstacle-layer collider lies between this object and the
 * other collider's position.
 */
using UnityEngine;

public class MeleeCollider : CollisionBehaviour
{
    Actor parentActor;

    RaycastHit2D hit;


    void Start()
    {
        parentActor = transform.parent.GetComponent<Actor>();
    }

    void OnEnable()
    {
        transform.position += Vector3.zero;
    }

    public override void OnTriggerEnter2D(Collider2D collider)
    {
        hit = Physics2D.Raycast(transform.position, (collider.transform.position - this.transform.position).normalized, (collider.transform.position - this.transform.position).magnitude, 1 << LayerMask.NameToLayer("Obstacle"));
        // A ray that hits the entered collider itself still counts as clear, which matters when
        // the target is on the Obstacle layer.
        if (!hit || hit.collider == collider)
        {
            parentActor.OnMeleeColliderTriggered(collider);
        }
    }
}
