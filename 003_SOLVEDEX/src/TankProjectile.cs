using UnityEngine;

public class TankProjectile : MonoBehaviour
{
    public float Speed;
    public float Lifetime;

    // Use this for initialization
    void Start ()
    {
        // Destroyed Lifetime seconds after Start. Speed is in units per second of scaled time.
        Invoke("DestroySelf", Lifetime);
    }

    void DestroySelf()
    {
        Destroy(gameObject);
    }
    // Update is called once per frame
    void Update ()
    {
        transform.position = transform.position + transform.forward * Speed * Time.deltaTime;
    }
}
