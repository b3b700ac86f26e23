/*
 * Destroys its GameObject lifetime seconds after Start via a named Invoke.
 */
using UnityEngine;

public class DestroyAfterTime : MonoBehaviour
{
    public float lifetime;

    void Start()
    {
        Invoke("DestroyMe", lifetime);
    }

    void DestroyMe()
    {
        Destroy(gameObject);
    }
}
