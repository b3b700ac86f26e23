/*
 * Generic accessor that finds the first scene object of type T and caches it for later calls.
 */
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
	private static T instance;

	public static T Instance
	{
		get
		{
			if (instance == null)
			{
				instance = (T)(object)Object.FindFirstObjectByType(typeof(T));
				if (instance == null)
				{
					// Instance then returns null, so it searches the scene again on each later
					// call until an object exists.
					Debug.LogError("An instance of " + typeof(T)?.ToString() + " is needed in the scene, but there is none.");
				}
			}
			return instance;
		}
	}

	public static bool InstanceExists
	{
		get
		{
			// Checks only the cached reference and never searches. It stays false until Instance
			// has found an object.
			if (instance != null)
			{
				return true;
			}
			return false;
		}
	}
}
