/*
 * A piece of a sliced body that rides under its parent until Slice detaches it and launches it
 * through the Debris3D flight. Reset then snaps it back under the parent.
 */
using UnityEngine;

public class DeathSlice : Debris3D {
    [SerializeField]
    private Transform parent;
    private Color sliceColor;
    public bool isSticky;
    public bool orientUpwards;
    public bool orientRandom;

    protected override void Awake()
    {
        base.Awake();
        InitDebris();
    }

    public void InitDebris(Color sliceColor) {
        initPos = transform.localPosition;
        debrisInitRotation = debris.localRotation;
        this.sliceColor = sliceColor;
    }

    public void Slice(Vector3 sliceDirection) {
        transform.SetParent(null, true);
        transform.rotation = parent.transform.rotation;

        if (orientUpwards)
        {
            // Keeps only the Y and Z Euler angles, zeroing any tilt about X.
            transform.rotation = Quaternion.Euler(0, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z);
        }

        if (orientRandom)
        {
            // Rotate takes degrees, so this is a tilt of at most 0.4 degrees.
            transform.Rotate(new Vector3(0, 0, UnityEngine.Random.Range(-.4f, .4f)));
        }

        gameObject.SetActive(true);
        ApplyForce(sliceDirection.normalized);
    }

    public override void Reset()
    {
        // Re-parenting happens before base.Reset so that the stored local start position is
        // applied relative to the parent.
        transform.rotation = parent.transform.rotation;
        transform.SetParent(parent, true);
        base.Reset();
    }

    protected override void OnBounce()
    {
        base.OnBounce();
        if (isSticky)
        {
            // Applied after the base bounce, so each bounce keeps 30% of planar speed; for
            // example, 10 becomes 3.
            rb.linearVelocity *= .3f;
        }
    }

    public override void GetSquished() {
        Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CorpseDust, transform.position, null);
        Singleton<AudioManager>.Instance.PlayOneShotAt("event:/death/squished_small", transform.position);
        base.GetSquished();
    }
}
