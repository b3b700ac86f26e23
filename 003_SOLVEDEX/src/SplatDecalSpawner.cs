using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Turns particle collisions into splat decals in the particle system's start colour.
/// </summary>
public class SplatDecalSpawner : MonoBehaviour
{
	public ParticleSystem ps;

	public List<ParticleCollisionEvent> collisionEvents = new List<ParticleCollisionEvent>();

	private void OnParticleCollision(GameObject other)
	{
		int num = ps.GetCollisionEvents(other, collisionEvents);
		// At most four collision events per call are considered, and only those faster than 5
		// units per second spawn a decal.
		num = Mathf.Min(num, 4);
		ParticleSystem.MainModule main = ps.main;
		for (int i = 0; i < num; i++)
		{
			if (collisionEvents[i].velocity.magnitude > 5f)
			{
				Singleton<DecalManager>.Instance.SpawnSplatDecal(null, collisionEvents[i].intersection, Quaternion.identity, main.startColor.color);
			}
		}
	}
}
