using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the pooled particle effects by type, at a position, optionally tinted, parented and
/// turned.
/// </summary>
public class ParticleManager : Singleton<ParticleManager>
{
	[System.Serializable]
	public class PFXPrefab
	{
		public PFXType type;
		public ParticleSystem prefab;
	}

	public List<PFXPrefab> pfxPrefabs = new List<PFXPrefab>();

	Dictionary<PFXType, ParticleSystem> prefabsByType;
	readonly List<ParticleSystem> explosionPFXThisFrame = new List<ParticleSystem>();
	int explosionPFXFrame = -1;

	private void Awake()
	{
		prefabsByType = new Dictionary<PFXType, ParticleSystem>();
		for (int i = 0; i < pfxPrefabs.Count; i++)
		{
			if (pfxPrefabs[i] != null && pfxPrefabs[i].prefab != null && !prefabsByType.ContainsKey(pfxPrefabs[i].type))
			{
				prefabsByType.Add(pfxPrefabs[i].type, pfxPrefabs[i].prefab);
				pfxPrefabs[i].prefab.CreatePool();
			}
		}
	}

	ParticleSystem GetPrefab(PFXType type)
	{
		if (prefabsByType == null)
		{
			Awake();
		}
		ParticleSystem prefab;
		prefabsByType.TryGetValue(type, out prefab);
		return prefab;
	}

	public ParticleSystem PlayPFX(PFXType type, Vector3 position, Transform parent = null)
	{
		return Play(type, position, null, parent, Quaternion.identity);
	}

	public ParticleSystem PlayPFX(PFXType type, Vector3 position, Color color, Transform parent = null)
	{
		return Play(type, position, color, parent, Quaternion.identity);
	}

	public ParticleSystem PlayPFX(PFXType type, Vector3 position, Color color, Transform parent, Quaternion rotation)
	{
		return Play(type, position, color, parent, rotation);
	}

	/// <summary>
	/// The effect of an actor, in the actor's colour unless a colour is given.
	/// </summary>
	public ParticleSystem PlayPFXFor(Actor actor, PFXType type, Vector3 position)
	{
		Color? color = actor != null && actor.character != null ? actor.character.Color : (Color?)null;
		return Play(type, position, color, null, Quaternion.identity);
	}

	public ParticleSystem PlayPFXFor(Actor actor, PFXType type, Vector3 position, Color color)
	{
		return Play(type, position, color, null, Quaternion.identity);
	}

	ParticleSystem Play(PFXType type, Vector3 position, Color? color, Transform parent, Quaternion rotation)
	{
		ParticleSystem prefab = GetPrefab(type);
		if (prefab == null)
		{
			return null;
		}
		ParticleSystem pfx = prefab.Spawn(parent, position, rotation);
		if (pfx == null)
		{
			return null;
		}
		if (color.HasValue)
		{
			ParticleSystem.MainModule main = pfx.main;
			main.startColor = color.Value;
		}
		pfx.Play();
		if (IsExplosionPFX(type))
		{
			if (explosionPFXFrame != Time.frameCount)
			{
				explosionPFXFrame = Time.frameCount;
				explosionPFXThisFrame.Clear();
			}
			explosionPFXThisFrame.Add(pfx);
		}
		return pfx;
	}

	static bool IsExplosionPFX(PFXType type)
	{
		switch (type)
		{
			case PFXType.Explosion:
			case PFXType.ExplosionDebris:
			case PFXType.ExplosionMini:
			case PFXType.ExplosionFire:
			case PFXType.ExplosionFreeze:
			case PFXType.ExplosionFreezeMini:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Emission stops; the effect goes back to the pool once its last particles are gone.
	/// </summary>
	public void StopPFXAndRecycle(ParticleSystem pfx)
	{
		if (pfx == null)
		{
			return;
		}
		pfx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
		if (pfx.GetComponent<RecycleParticle>() == null)
		{
			pfx.gameObject.AddComponent<RecycleParticle>();
		}
	}

	/// <summary>
	/// The base explosion particles played for this blast this frame stay, unless a cosmetic
	/// décor took the blast over: then they stop.
	/// </summary>
	public void RendreLesPfxDExplosion(Vector3 position, bool decorPose)
	{
		if (!decorPose || explosionPFXFrame != Time.frameCount)
		{
			return;
		}
		for (int i = explosionPFXThisFrame.Count - 1; i >= 0; i--)
		{
			ParticleSystem pfx = explosionPFXThisFrame[i];
			if (pfx != null && ((Vector2)(pfx.transform.position - position)).sqrMagnitude < 1f)
			{
				StopPFXAndRecycle(pfx);
				explosionPFXThisFrame.RemoveAt(i);
			}
		}
	}
}
