/*
 * Child trigger of a Player that passes entering colliders to that Player only when no
 * Obstacle-layer collider blocks the straight line between them.
 */
using UnityEngine;

public class DisarmCollider : CollisionBehaviour
{
    private Player parent;
    private RaycastHit2D hit;

    void Start()
    {
        // Requires a parent transform carrying a Player component.
        parent = transform.parent.GetComponent<Player>();
    }
    public override void OnTriggerEnter2D(Collider2D collider)
    {
        // The ray stops at the other collider's centre, so obstacles beyond it do not block.
        hit = Physics2D.Raycast(transform.position,
            (collider.transform.position - transform.position).normalized,
            (collider.transform.position - transform.position).magnitude,
            1 << LayerMask.NameToLayer("Obstacle"));

        if (!hit)
        {
            parent.OnDisarmColliderTriggered(collider);
        }
    }

}
