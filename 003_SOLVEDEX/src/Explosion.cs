using System.Collections;
using UnityEngine;

/// <summary>
/// The blast of a grenade disc: a trigger that kills (or freezes, for the freeze blast) what it
/// touches during explosionDuration, then goes back to the pool. A presentation-only blast (an
/// online client showing the server's) has no trigger.
/// </summary>
public class Explosion : MonoBehaviour
{
	public Player owner;
	public bool isFireExplosion;
	public float explosionDuration = 0.25f;
	public float explosionRadius = 3f;
	public float miniScale = 0.5f;
	public Collider2D explosionCollider;
	public MeshFilter meshFilter;
	public LayerMask obstacleLayer;

	public void Init(bool isMini, bool presentationOnly)
	{
		float scale = isMini ? miniScale : 1f;
		transform.localScale = Vector3.one * scale;
		if (explosionCollider != null)
		{
			explosionCollider.enabled = !presentationOnly;
		}
		SOLVEDEX.Recompenses.VfxCosmetiques.DecorDExplosion(this, explosionRadius * scale);
		StartCoroutine(EndAfterDuration());
	}

	IEnumerator EndAfterDuration()
	{
		yield return new WaitForSeconds(explosionDuration);
		if (explosionCollider != null)
		{
			explosionCollider.enabled = false;
		}
		if (Singleton<GameManager>.InstanceExists)
		{
			Singleton<GameManager>.Instance.activeExplosives.Remove(gameObject);
		}
		owner = null;
		gameObject.Recycle();
	}
}
