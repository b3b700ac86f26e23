/*
 * Makes an obstacle wobble on hits by driving a separate 3D spring rigidbody toward an anchor and
 * turning root to face along the line from the spring to root. Interact pushes the spring and
 * plays sound and particles; FixedUpdate then applies spring and drag forces until the body
 * sleeps.
 */
using FMODUnity;
using UnityEngine;

public class WobblyObstacle : InteractiveObstacle
{
    public Transform root;
    public Rigidbody spring;
    private Transform springTarget;

    [Space(12)]
    public float drag = 2.5f;
    public float springForce = 80f;
    public float maxSpringDistance = 10f;

    public bool scanForCollisions;
    public float inputForceModifier = 1f;

    [SerializeField]
    private bool isAtRest = true;

    [FMODUnity.EventRef]
    public string soundEvent;

    [Space(12)]
    [Header("Particle FX")]
    public PFXType pfxType;
    public Vector3 pfxPositionOffset = Vector3.zero;
    public Color pfxColor;
    public float pfxForceThreshold = 45;

    private Vector3 localDistance;
    private Vector3 localVelocity;

    protected override void Start()
    {
        base.Start();

        if (spring.transform.childCount == 0)
        {
            Debug.Log("spring needs at least one child");
        }
        // The spring's first child is moved under this obstacle so it stays as the fixed rest
        // point while the spring body moves.
        springTarget = spring.transform.GetChild(0);
        springTarget.SetParent(transform);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (scanForCollisions)
        {
            var projectile = other.GetComponent<Projectile>();
            Collider2D parentCol = GetComponent<Collider2D>();
            if (parentCol == null)
            {
                parentCol = GetComponentInChildren<Collider2D>();
            }

            if (projectile != null && !projectile.IgnoresObstacle(parentCol))
            {
                // The force points from the projectile toward the obstacle, with the projectile's
                // speed as its size.
                Interact((transform.position - other.transform.position).normalized * projectile.velocity.magnitude);
            }
        }
    }

    public override void Interact(Vector2 force)
    {
        base.Interact(force);

        // The wake check uses the force before inputForceModifier; an impulse of size 1 or less
        // still pushes the spring but does not restart the FixedUpdate simulation.
        if (force.sqrMagnitude > 1f)
        {
            isAtRest = false;
        }

        force = force * inputForceModifier;
        spring.AddForce(force, ForceMode.Impulse);

        if (!string.IsNullOrEmpty(soundEvent))
        {
            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(soundEvent, "velocity", 1f, transform);
        }

        if (pfxType != PFXType.None)
        {
            // The threshold is compared after scaling: with the default threshold of 45 and a
            // modifier of 1, a hit of 50 plays particles and a hit of 40 does not.
            if (force.magnitude > pfxForceThreshold)
            {
                Singleton<ParticleManager>.Instance.PlayPFX(pfxType, transform.TransformPoint(pfxPositionOffset), pfxColor);
            }
        }
    }

    void FixedUpdate()
    {
        if (isAtRest)
        {
            return;
        }

        spring.rotation = transform.rotation;
        localDistance = springTarget.InverseTransformDirection(springTarget.position - spring.position);
        // The pull grows with distance from the anchor; offsets under 0.05 get no force.
        if (localDistance.magnitude > 0.05f)
        {
            spring.AddRelativeForce(localDistance * springForce);
        }

        localVelocity = spring.transform.InverseTransformDirection(spring.linearVelocity);
        if (localVelocity.magnitude > 0.05f)
        {
            spring.AddRelativeForce(-localVelocity * drag);
        }

        // Beyond maxSpringDistance the body is moved back onto that radius and pulled again.
        if ((spring.position - springTarget.position).magnitude > maxSpringDistance)
        {
            spring.MovePosition(springTarget.position + Vector3.ClampMagnitude(spring.position - springTarget.position, maxSpringDistance));
            spring.AddRelativeForce(localDistance * springForce);
        }

        root.transform.rotation = Quaternion.LookRotation(root.transform.position - spring.position, root.transform.up);

        if (spring.IsSleeping())
        {
            isAtRest = true;
        }
    }
}
