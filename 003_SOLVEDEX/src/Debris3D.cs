/*
 * Simulates a 2D physics body with a fake height. The Rigidbody2D moves it across the plane, while
 * Update moves the child debris transform along Z by hand, with gravity, damping, bounces at
 * floorThreshold and a tumbling spin. ApplyForce launches it and Update runs the flight until it
 * lands. Reset is reached from a hazard fall, a squish or the end of VanishRoutine; it disables
 * physics, restores the start pose that InitDebris recorded and deactivates the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Debris3D : CollisionBehaviour {
    [Header("Components")]
    public Transform debris;
    public Rigidbody2D rb;
    protected float colliderRadius;
    protected Vector2 colliderSize;
    public bool hasCircleCollider = true;

    [Header("Movement")]
    public float speed = 10;
    public float speedZ = 20;
    public float gravityMod = 1;
    static float gravity = -9.82f;
    public float floorThreshold = 0;
    public float bounciness = 1;
    [SerializeField]
    protected float velocityZ;
    protected bool hasJustBounced;
    protected bool readyToBounce;
    [SerializeField]
    protected bool isLanded;
    [SerializeField]
    protected int numBounces;
    protected Vector3 spinAxis;
    protected float spinSpeed;
    public float speedLimit = 50;

    [Header("Spin")]
    public float spinSpeedStart = 350;
    public float spinSpeedBounce = 700;

    [Header("Lifetime")]
    public float lifetimeDuration;
    protected float landedTime;
    protected bool isVanishing;
    public float vanishDuration = .75f;

    //Protected variables
    protected Vector3 initPos;
    public float debrisInitZ;
    protected Quaternion debrisInitRotation;
    public bool ignorePlayerCollisions;

    protected virtual void Awake()
    {
        if (hasCircleCollider)
        {
            // Stored at 66% of the scaled size, and CheckForHazards probes with 75% of that. For
            // example, radius 1 at scale 2 gives 1.32 and a probe of 0.99.
            colliderRadius = GetComponent<CircleCollider2D>().radius * transform.localScale.x * .66f;
        }
        else
        {
            colliderSize = GetComponent<BoxCollider2D>().size * transform.localScale.x * .66f;
        }
    }

    public virtual void InitDebris()
    {
        initPos = transform.localPosition;
        debrisInitZ = debris.transform.localPosition.z;
        debrisInitRotation = debris.localRotation;
    }

    public void ApplyForce(Vector3 direction)
    {
        gameObject.SetActive(true);
        rb.simulated = true;
        rb.linearVelocity = direction * speed;
        // Z at or below floorThreshold counts as airborne, so a negative velocityZ such as -20
        // lifts the piece.
        velocityZ = -speedZ;
        isLanded = false;
        // The spin axis is the launch direction turned -90 degrees about Z, so the piece tumbles
        // end over end along its path.
        spinAxis = (Quaternion.AngleAxis(-90f, Vector3.forward) * direction.normalized).normalized;
        spinSpeed = spinSpeedStart;
        hasJustBounced = false;
        readyToBounce = false;
        numBounces = 0;
    }

    public virtual void Reset() {
        rb.simulated = false;
        rb.linearVelocity = Vector2.zero;
        transform.localPosition = initPos;
        debris.transform.localPosition = new Vector3(0, 0, debrisInitZ);
        debris.transform.localRotation = debrisInitRotation;
        debris.transform.localScale = Vector3.one;
        isVanishing = false;
        gameObject.SetActive(false);
    }

    protected void Update() {
        if (!isLanded)
        {
            // readyToBounce turns true the first time the piece passes the floor level, and in
            // that same frame the else branch bounces it.
            if (!readyToBounce && debris.position.z > floorThreshold)
            {
                readyToBounce = true;
            }

            if (debris.position.z <= floorThreshold)
            {
                // gravity is negative, so this adds 9.82 times gravityMod per second. Starting
                // from -20 with gravityMod 1 and no damping, the piece climbs for about 2 seconds.
                velocityZ = velocityZ - gravity * gravityMod * Time.deltaTime;
                hasJustBounced = false;
            }
            else
            {
                CheckForHazards();
                // hasJustBounced allows one bounce per pass through the floor and is cleared once
                // the piece is back above it.
                if (readyToBounce && !hasJustBounced) {
                    hasJustBounced = true;
                    OnBounce();
                }
            }
            // Rigidbody linear damping is applied to the height velocity too, clamped so that it
            // never reverses the sign.
            velocityZ *= Mathf.Clamp01(1f - rb.linearDamping * Time.deltaTime);

            debris.transform.position += new Vector3(0, 0, velocityZ * Time.deltaTime);

            // Landing needs a height velocity under 1 plus either a position within 0.2 of the
            // floor or a planar speed under 0.1.
            if (Mathf.Abs(debris.position.z - floorThreshold) < .2f || rb.linearVelocity.magnitude < .1f)
            {
                if (Mathf.Abs(velocityZ) < 1)
                {
                    velocityZ = 0;
                    isLanded = true;
                    // A random extra 0 to 0.5 seconds staggers when pieces that land together
                    // vanish.
                    landedTime = Singleton<TimeKeeper>.Instance.CurrentTime + Random.Range(0, .5f);
                    OnLanded();
                }
            }
        }

        if (numBounces > 0)
        {
            // After the first bounce, spin follows total 3D speed; for example, 700 times speed 2
            // gives 1400 degrees per second. Below 15, the rotation step is skipped.
            spinSpeed = spinSpeedBounce * new Vector3(rb.linearVelocity.x, rb.linearVelocity.y, velocityZ).magnitude;
        }

        if (Mathf.Abs(spinSpeed) > 15)
        {
            debris.RotateAround(debris.transform.position, spinAxis, spinSpeed * Time.deltaTime);
        }

        if (rb.linearVelocity.magnitude > speedLimit)
        {
            rb.linearVelocity = Vector2.ClampMagnitude(rb.linearVelocity, speedLimit);
        }

        if (isLanded)
        {
            // Landed pieces check for hazards only while still sliding or while the level is
            // falling apart.
            if (rb.linearVelocity.magnitude > .1f || (LevelManager.Instance.level != null && LevelManager.Instance.level.isFallingApart))
            {
                CheckForHazards();
            }
        }

        if (lifetimeDuration > 0 && !isVanishing && isLanded && Singleton<TimeKeeper>.Instance.TimeSince(landedTime) >= lifetimeDuration)
        {
            Vanish();
        }
    }

    protected virtual void OnBounce() {
        // Reverses height velocity, scaled by bounciness; for example, 8 with bounciness 0.5
        // becomes -4.
        velocityZ = -velocityZ * bounciness;
        numBounces++;
    }

    protected virtual void OnLanded() {
        
    }

    public virtual void CheckForHazards()
    {
        if (hasCircleCollider)
        {
            // With no floor layer under the probe, the piece is over a hazard and is removed.
            if (!Physics2D.OverlapCircle(transform.position, colliderRadius * .75f, LevelManager.Instance.floorLayers))
            {
                FallInHazard();
            }
        }
        else
        {
            if (!Physics2D.OverlapBox(transform.position, colliderSize * .75f, transform.eulerAngles.z, LevelManager.Instance.floorLayers))
            {
                FallInHazard();
            }
        }
    }

    public override void OnTriggerEnter2D(Collider2D hit) {
        if (ignorePlayerCollisions) {
            return;
        }

        if (hit.gameObject.layer == LayerMask.NameToLayer("Player"))
        {
            Actor player = hit.GetComponent<Actor>();
            if (player.IsDashing) {
                return;
            }
            Vector2 incomingDir = (hit.transform.position - transform.position).normalized;
            // The player's stored velocity is reversed, halved, scaled by how head-on the contact
            // is, then reflected about the line between them. A player moving straight at the
            // piece gives full weight, and a sideways one gives none.
            Vector2 refl = Vector2.Reflect(-player.velocityStored * 0.5f * Mathf.Clamp01(Vector2.Dot(incomingDir, -player.velocityStored.normalized)), incomingDir);
            rb.linearVelocity += refl;
        }

        if (isLanded)
        {
            if (hit.CompareTag("MeleeCollider") || hit.CompareTag("DisarmCollider"))
            {
                // Melee or disarm hits knock a landed piece away from the collider's parent at
                // 1.75 times speed, e.g. 17.5 by default.
                rb.linearVelocity = (transform.position - hit.transform.parent.transform.position).normalized * speed * 1.75f;
            }
            spinAxis = (Quaternion.AngleAxis(-90, Vector3.forward) * rb.linearVelocity.normalized).normalized;
        }
    }

    public override void OnTriggerStay2D(Collider2D hit)
    {
        // A landed piece whose centre lies on a MovingFloor is parented to it, so it rides along.
        if (isLanded && hit.CompareTag("MovingFloor") && hit.OverlapPoint(transform.position))
        {
            if (transform.parent == null || transform.parent != hit.transform) {
                Transform p = transform.parent;
                transform.SetParent(hit.transform, true);
            }
        }
    }

    public override void OnTriggerExit2D(Collider2D hit) {
        if (gameObject.activeSelf && hit.CompareTag("MovingFloor")) {
            if (!gameObject.activeInHierarchy || !hit.gameObject.activeInHierarchy)
                return;

            Transform p = transform.parent;
            transform.SetParent(null, true);
        }
    }

    protected virtual void OnCollisionEnter2D(Collision2D collision)
    {
        if (collision.collider.gameObject.layer == LayerMask.NameToLayer("Floor"))
        {
            Debug.Log("non-trigger floor detected: " + collision.gameObject.name);
            return;
        }
        if (collision.collider.gameObject.CompareTag("MovingObstacle"))
        {
            // Moving platform
            if (collision.collider.gameObject.GetComponent<MovingObstacle>() is MovingObstacle platform)
            {
                // && binds before ||, so the piece is squished when a moving platform's velocity
                // points toward it, or whenever the collider covers the piece's centre.
                if (platform.movementState == MovingObstacle.MovementState.Moving && 
                Vector2.Dot(platform.velocity.normalized, (collision.contacts[0].point - (Vector2)transform.position).normalized) <= 0 || collision.collider.OverlapPoint(transform.position))
                    GetSquished();
            }
        }

        spinAxis = (Quaternion.AngleAxis(-90, Vector3.forward) * rb.linearVelocity.normalized).normalized;
    }

    public virtual void GetSquished() {
        Reset();
    }

    protected void FallInHazard() {
        // Off a cliff, a puff plays raised 12 on Z; otherwise a splash plays in place. Both then
        // Reset.
        if (LevelManager.Instance.IsPositionOffCliff(transform.position)) {
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.CloudPuffMini, transform.position + new Vector3(0, 0, 12), null);
        }
        else {
            Singleton<ParticleManager>.Instance.PlayPFX(PFXType.SplashMini, transform.position, null);
        }
        Reset();
    }

    protected void Vanish() {
        if (!gameObject.activeSelf)
            return;
        
        isVanishing = true;
        StartCoroutine(VanishRoutine());
    }

    IEnumerator VanishRoutine() {
        float t = 0;
        while (t < vanishDuration) {
            t += Time.deltaTime;
            // CubicOut of the remaining fraction shrinks the debris from full size to zero over
            // vanishDuration, and Reset follows.
            debris.transform.localScale = Vector3.one * Easing.CubicOut(Mathf.Clamp01(1f - (t / vanishDuration)));
            yield return null;
        }
        Reset();
    }
}
