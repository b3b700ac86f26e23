/*
 * Throws a debris object out and up, applies gravity and spin each frame, and destroys it after
 * 1.8 seconds.
 */
using UnityEngine;

public class CosmeticTossDebris : MonoBehaviour
{
    private UnityEngine.Vector3 velocity;
    private float spinSpeed;
    private float life;

    private const float Gravity = 9f;
    private const float LifeSeconds = 1.8f;

    public void Launch(UnityEngine.Vector3 worldDir)
    {
        // A near-zero direction falls back to forward instead of being normalized.
        UnityEngine.Vector3 d = worldDir.sqrMagnitude > 0.0001f ? worldDir.normalized : UnityEngine.Vector3.forward;
        // For example, a direction of (1,0,0) gives a starting velocity of (2.6, 2.2, 0).
        velocity = d * 2.6f + UnityEngine.Vector3.up * 2.2f;
        // Spin is 180 to 420 degrees per second, with a random sign.
        spinSpeed = UnityEngine.Random.Range(180f, 420f) * (UnityEngine.Random.value > 0.5f ? 1f : -1f);
        life = LifeSeconds;
    }

    private void Update()
    {
        velocity += UnityEngine.Vector3.down * Gravity * UnityEngine.Time.deltaTime;
        transform.position += velocity * UnityEngine.Time.deltaTime;
        transform.Rotate(UnityEngine.Vector3.right, spinSpeed * UnityEngine.Time.deltaTime, UnityEngine.Space.Self);
        life -= UnityEngine.Time.deltaTime;
        if (life <= 0f) Destroy(gameObject);
    }
}
