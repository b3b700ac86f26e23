using UnityEngine;
/// <summary>
/// Spins a rotor about a local axis. Each instance gets its own speed and
/// starting angle, derived from its world position at startup, so several
/// rotors on one model do not turn in lockstep.
/// </summary>
public sealed class Rooftop5Spinner : MonoBehaviour
{
    [Tooltip("Rotation axis in this transform's local space.")]
    public Vector3 axis = Vector3.forward;

    [Tooltip("Base speed in degrees per second.")]
    public float degreesPerSecond = 600f;

    [Range(0f, 0.5f)]
    public float speedJitter = 0.2f;

    private float speed;

    private void Start()
    {
        // Hash of the position gives a stable per-instance value in [0, 1).
        Vector3 p = transform.position;
        float n = Mathf.Abs(Mathf.Sin(p.x * 12.9898f + p.y * 78.233f + p.z * 37.719f) * 43758.5453f) % 1f;
        // With speedJitter 0.2, n = 0 gives 480 and n = 0.99 gives about 718 degrees per second
        // around the 600 base.
        speed = degreesPerSecond * (1f + (n - 0.5f) * 2f * speedJitter);
        // The random starting angle offsets the phase as well, so two rotors with close positions
        // still start apart.
        transform.Rotate(axis, n * 360f, Space.Self);
    }

    private void Update()
    {
        // Rotation is relative and accumulates each frame; a zero or negative speed stops or
        // reverses the rotor.
        transform.Rotate(axis, speed * Time.deltaTime, Space.Self);
    }
}
