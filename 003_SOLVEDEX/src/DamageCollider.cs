/*
 * Forwards 2D trigger contacts from a child hitbox to the owner on its parent: an Actor when the
 * parent is tagged Player, and an Enemy otherwise. Contacts that Projectile.ContactBlocked reports
 * as blocked by the Obstacle layer are skipped.
 */
using UnityEngine;

public class DamageCollider : CollisionBehaviour {
    private Actor parentActor;
    private Enemy parentEnemy;
    public bool isEnemy;

    void Start()
    {
        // Overwrites the serialized isEnemy, so the parent's tag alone decides which handler is
        // called.
        if (transform.parent.CompareTag("Player"))
        {
            parentActor = transform.parent.GetComponent<Actor>();
            isEnemy = false;
        }
        else
        {
            parentEnemy = transform.parent.GetComponent<Enemy>();
            isEnemy = true;
        }
    }

    public override void OnTriggerEnter2D(Collider2D collider)
    {
        if (Projectile.ContactBlocked(transform.position, collider, 1 << LayerMask.NameToLayer("Obstacle")))
            return;

        if (isEnemy)
            parentEnemy.OnDamageColliderTriggered(collider);
        else
            parentActor.OnDamageColliderTriggered(collider);
    }

    public override void OnTriggerStay2D(Collider2D collider)
    {
        if (Projectile.ContactBlocked(transform.position, collider, 1 << LayerMask.NameToLayer("Obstacle")))
            return;

        if (isEnemy)
            parentEnemy.OnDamageColliderStay(collider);
        else
            parentActor.OnDamageColliderStay(collider);
    }
}
