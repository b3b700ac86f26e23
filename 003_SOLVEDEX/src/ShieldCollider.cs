/*
 * Passes trigger enter and stay events from a shield child object on to its parent Player.
 * Projectile.ContactBlocked is given an Obstacle-layer mask, and events are dropped when it
 * reports a blocked contact.
 */
using UnityEngine;

public class ShieldCollider : CollisionBehaviour
{
	private Player parentPlayer;

	private void Start()
	{
		// parentPlayer is only assigned when the parent is tagged Player. The trigger handlers
		// below call it without a null check.
		if (base.transform.parent.CompareTag("Player"))
		{
			parentPlayer = base.transform.parent.GetComponent<Player>();
		}
	}

	public override void OnTriggerEnter2D(Collider2D collider)
	{
		if (!Projectile.ContactBlocked(base.transform.position, collider, 1 << LayerMask.NameToLayer("Obstacle")))
		{
			parentPlayer.OnShieldColliderTriggered(collider);
		}
	}

	public override void OnTriggerStay2D(Collider2D collider)
	{
		if (!Projectile.ContactBlocked(base.transform.position, collider, 1 << LayerMask.NameToLayer("Obstacle")))
		{
			parentPlayer.OnShieldColliderStay(collider);
		}
	}
}
