/*
 * Trigger collider on a child of a Player, which looks up that Player when it starts and checks
 * overlaps against discs and melee colliders.
 */
using UnityEngine;

public class DramaCollider : CollisionBehaviour
{
	private Player parent;

	private void Start()
	{
		// Expects the Player component on the direct parent; otherwise parent is null.
		parent = base.transform.parent.GetComponent<Player>();
	}

	public override void OnTriggerEnter2D(Collider2D hit)
	{
		if (!(!hit.gameObject.CompareTag("Disc") || !(hit.GetComponent<Disc>().DiscOwner != parent)) || hit.gameObject.CompareTag("MeleeCollider"))
		{
		}
	}
}
