using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools of instances per prefab. Spawn takes a pooled instance (or makes one) and activates it;
/// Recycle puts it back, inactive, under the pool's root. A prefab without a pool is instantiated
/// and destroyed as usual.
/// </summary>
public sealed class ObjectPool : MonoBehaviour
{
	private static ObjectPool instance;

	private readonly Dictionary<GameObject, List<GameObject>> pooledObjects = new Dictionary<GameObject, List<GameObject>>();

	private readonly Dictionary<GameObject, GameObject> spawnedObjects = new Dictionary<GameObject, GameObject>();

	private static ObjectPool Instance
	{
		get
		{
			if (instance == null)
			{
				GameObject root = new GameObject("ObjectPool");
				DontDestroyOnLoad(root);
				instance = root.AddComponent<ObjectPool>();
			}
			return instance;
		}
	}

	/// <summary>Makes a pool for the prefab, filled with inactive instances; a second call keeps the existing pool.</summary>
	public static void CreatePool(GameObject prefab, int initialPoolSize)
	{
		if (prefab == null || Instance.pooledObjects.ContainsKey(prefab))
		{
			return;
		}
		List<GameObject> list = new List<GameObject>();
		Instance.pooledObjects.Add(prefab, list);
		if (initialPoolSize <= 0)
		{
			return;
		}
		bool active = prefab.activeSelf;
		prefab.SetActive(false);
		Transform parent = Instance.transform;
		while (list.Count < initialPoolSize)
		{
			GameObject obj = Object.Instantiate(prefab, parent);
			list.Add(obj);
		}
		prefab.SetActive(active);
	}

	public static GameObject Spawn(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation)
	{
		if (prefab == null)
		{
			return null;
		}
		List<GameObject> list;
		if (!Instance.pooledObjects.TryGetValue(prefab, out list))
		{
			GameObject plain = Object.Instantiate(prefab, parent, false);
			plain.transform.localPosition = position;
			plain.transform.localRotation = rotation;
			return plain;
		}
		GameObject obj = null;
		// Instances destroyed by someone else while pooled are dropped.
		while (list.Count > 0 && obj == null)
		{
			obj = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
		}
		Transform trans;
		if (obj != null)
		{
			trans = obj.transform;
			trans.SetParent(parent, false);
			trans.localPosition = position;
			trans.localRotation = rotation;
			obj.SetActive(true);
		}
		else
		{
			obj = Object.Instantiate(prefab, parent, false);
			trans = obj.transform;
			trans.localPosition = position;
			trans.localRotation = rotation;
		}
		Instance.spawnedObjects[obj] = prefab;
		return obj;
	}

	/// <summary>Puts a spawned instance back in its pool; anything else is destroyed.</summary>
	public static void Recycle(GameObject obj)
	{
		if (obj == null)
		{
			return;
		}
		GameObject prefab;
		if (instance != null && instance.spawnedObjects.TryGetValue(obj, out prefab))
		{
			Recycle(obj, prefab);
		}
		else
		{
			Object.Destroy(obj);
		}
	}

	private static void Recycle(GameObject obj, GameObject prefab)
	{
		instance.spawnedObjects.Remove(obj);
		List<GameObject> list;
		if (!instance.pooledObjects.TryGetValue(prefab, out list))
		{
			Object.Destroy(obj);
			return;
		}
		list.Add(obj);
		obj.transform.SetParent(instance.transform, false);
		obj.SetActive(false);
	}

	public static bool IsSpawned(GameObject obj)
	{
		return obj != null && instance != null && instance.spawnedObjects.ContainsKey(obj);
	}

	/// <summary>How many instances of the prefab are out of its pool.</summary>
	public static int CountSpawned(GameObject prefab)
	{
		if (prefab == null || instance == null)
		{
			return 0;
		}
		int count = 0;
		foreach (GameObject source in instance.spawnedObjects.Values)
		{
			if (source == prefab)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Removes the prefab's pool and destroys its pooled instances. Refused (false) while
	/// instances are still spawned; true when there was no pool.
	/// </summary>
	public static bool DestroyPool(GameObject prefab)
	{
		if (prefab == null || instance == null)
		{
			return true;
		}
		List<GameObject> list;
		if (!instance.pooledObjects.TryGetValue(prefab, out list))
		{
			return true;
		}
		if (CountSpawned(prefab) > 0)
		{
			return false;
		}
		for (int i = 0; i < list.Count; i++)
		{
			if (list[i] != null)
			{
				Object.Destroy(list[i]);
			}
		}
		instance.pooledObjects.Remove(prefab);
		return true;
	}
}
