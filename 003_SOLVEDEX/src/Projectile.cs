/*
 * Moves a circular projectile by hand on each physics step instead of through a rigidbody.
 * FixedUpdate adds a force chosen by the Movement state. MoveProjectile then applies drag and the
 * speed cap, pushes the projectile out of overlapping obstacles, and casts ahead for obstacles and
 * triggers before it shifts the transform. A throw eases its force to zero over throwDuration,
 * then the projectile goes Free with a decaying push, and becomes Dropped on the Collectables
 * layer once its speed falls below 10. Solid hits go through CollisionEnter2D and Bounce; trigger
 * hits go through OnTriggerEnter2D, which handles teleportals, melee, shields and damage
 * colliders, and collisionsThisFrame keeps one collider from being handled twice in a step.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public class Projectile : CollisionBehaviour
{
    /// <summary>
    /// Reusable result buffers for the query path used when FiltersPhaseObstacles is true.
    /// phaseObstacleHits is shared by CastBlockingObstacle and HasBlockingObstacleBetween, and each
    /// call clears it first, so it only ever holds the latest query.
    /// </summary>
    private readonly System.Collections.Generic.List<RaycastHit2D> phaseObstacleHits = new System.Collections.Generic.List<RaycastHit2D>(16);
    private readonly System.Collections.Generic.List<RaycastHit2D> phaseTriggerHits = new System.Collections.Generic.List<RaycastHit2D>(16);
    private readonly System.Collections.Generic.List<Collider2D> phaseOverlaps = new System.Collections.Generic.List<Collider2D>(16);
    public Projectile.Movement movement;

    public float minDistanceFromOwner = 4.5f;
    /// <summary>
    /// Seconds that wasJustDeflected stays set after a deflection; Update counts
    /// wasJustDeflectedTimer down from this value using frame time.
    /// </summary>
    protected float wasJustDeflectedDuration = 0.15f;

    public Actor owner;
    public bool canCollideWithOwner;

    public bool wasJustDeflected;
    protected float wasJustDeflectedTimer;
    /// <summary>
    /// Set by StartDropped. While it is true, the trigger cast uses collisionLayersDropped, and
    /// CollisionEnter2D and OnTriggerEnter2D do not unlock canCollideWithOwner. FixedUpdate clears
    /// it once a Dropped projectile slows below 1.
    /// </summary>
    public bool projectileStartedDropped;

    public Vector2 velocity = Vector2.zero;
    /// <summary>
    /// Snapshot of velocity taken at the end of each move step. Another projectile reads it in
    /// CollisionEnter2D to get the relative velocity, so it reflects the last completed step rather
    /// than changes made partway through one.
    /// </summary>
    protected Vector2 _velocityStored = Vector2.zero;
    public Vector2 velocityStored
    {
        get => _velocityStored;
        set => _velocityStored = value;
    }

    protected float mass = 0.6f;
    protected float drag = 2.8f;
    public float bounciness = 0.8f;

    /// <summary>
    /// OnEnable resets it to 45, and each StartThrow without reset doubles it, e.g. 45 to 90.
    /// Besides capping speed, it is the divisor for the sound "velocity" parameter.
    /// </summary>
    public float speedLimit;
    public bool canBePickedUp = true;
    /// <summary>
    /// Scales throw forces and the initial throw velocity; when scaling drag, MoveProjectile clamps
    /// it to the range 1 to 2.
    /// </summary>
    public float timeScaler = 1f;
    public Color projectileColor;

    public Collider2D projectileCollider;

    /// <summary>
    /// Cleared at the start of every FixedUpdate step and in Init. Both hit handlers add to it, so
    /// a collider met by several casts in one step is processed once.
    /// </summary>
    protected List<Collider2D> collisionsThisFrame = new List<Collider2D>(32);
    /// <summary>
    /// Fixed buffers for the non-filtered queries; the non-allocating Physics2D overloads stop at
    /// 16 results, so any further contacts in a step are not seen.
    /// </summary>
    protected Collider2D[] touchingObstacles = new Collider2D[16];
    protected RaycastHit2D[] touchingTriggers = new RaycastHit2D[16];

    public LayerMask collisionLayers;
    public LayerMask collisionLayersDropped;
    public LayerMask playerLayer;
    public LayerMask obstacleLayer;

    protected Vector2 moveAmount;
    protected bool canUseTeleportal = true;

    /// <summary>
    /// Shared by every projectile and used as the radius of all casts and overlaps here; it is not
    /// read from projectileCollider.
    /// </summary>
    public static float projectileColliderRadius = 0.5f;

    public InterpolatedTransform interpolatedTransform;

    protected CircleCollider2D obstacleCircleCollider;
    protected BoxCollider2D obstacleBoxCollider;

    public float throwDuration = 0.45f;
    public float throwSpeed = 190f;

    /// <summary>
    /// When true, queries use list overloads on this object's physics scene and skip every collider
    /// that IgnoresObstacle accepts. When false, the first hit of a cast is taken as is.
    /// </summary>
    protected virtual bool FiltersPhaseObstacles => false;
    /// <summary>
    /// Queries made through this only see colliders in the physics scene of the scene this object
    /// belongs to.
    /// </summary>
    private PhysicsScene2D PhysicsSceneForQueries => gameObject.scene.GetPhysicsScene2D();

    public virtual bool IgnoresObstacle(Collider2D obstacle)
    {
        return false;
    }

    /// <summary>
    /// Returns true when something on layerMask lies between from and the incoming collider's
    /// transform position, and true for a null collider. For a collider under a Projectile, that
    /// projectile answers, so its own obstacle filtering applies; otherwise it uses a plain ray
    /// cast.
    /// </summary>
    public static bool ContactBlocked(Vector2 from, Collider2D incoming, int layerMask)
    {
        if (incoming == null) return true;
        var otherProjectile = incoming.GetComponentInParent<Projectile>();
        if (otherProjectile != null)
            return otherProjectile.HasBlockingObstacleBetween(
                from, incoming.transform.position, layerMask);
        var direction = (Vector2)incoming.transform.position - from;
        return Physics2D.Raycast(from, direction.normalized,
            direction.magnitude, layerMask);
    }

    /// <summary>
    /// Finds the nearest obstacle along a circle sweep. Unfiltered, it returns the cast's first
    /// hit. Filtered, it gathers every hit, drops ignored colliders and keeps the one with the
    /// smallest distance. It returns a default hit, which tests false, when nothing is left.
    /// </summary>
    public RaycastHit2D CastBlockingObstacle(Vector2 origin, float radius, Vector2 direction, float distance)
    {
        if (!FiltersPhaseObstacles)
            return PhysicsSceneForQueries.CircleCast(origin, radius, direction, distance, obstacleLayer);

        phaseObstacleHits.Clear();
        PhysicsSceneForQueries.CircleCast(origin, radius, direction, distance,
            PortPhysics2D.CreateLegacyFilter(obstacleLayer),
            phaseObstacleHits);
        RaycastHit2D nearest = new RaycastHit2D();
        for (var i = 0; i < phaseObstacleHits.Count; i++)
        {
            var hit = phaseObstacleHits[i];
            if (hit.collider == null || IgnoresObstacle(hit.collider)) continue;
            // A RaycastHit2D with no collider converts to false, so the first kept hit always
            // replaces the empty default.
            if (!nearest || hit.distance < nearest.distance) nearest = hit;
        }
        return nearest;
    }

    /// <summary>
    /// Points closer than about 0.0003 units (the square root of 1e-7) return false without a
    /// query, which avoids normalizing a zero vector. On the filtered path, any hit that is not
    /// ignored counts as blocking.
    /// </summary>
    public bool HasBlockingObstacleBetween(Vector2 from, Vector2 to, int layerMask)
    {
        var delta = to - from;
        if (delta.sqrMagnitude <= 0.0000001f) return false;
        if (!FiltersPhaseObstacles)
            return PhysicsSceneForQueries.Raycast(from, delta.normalized, delta.magnitude, layerMask);

        phaseObstacleHits.Clear();
        PhysicsSceneForQueries.Raycast(from, delta.normalized, delta.magnitude,
            PortPhysics2D.CreateLegacyFilter(layerMask), phaseObstacleHits);
        for (var i = 0; i < phaseObstacleHits.Count; i++)
            if (phaseObstacleHits[i].collider != null &&
                !IgnoresObstacle(phaseObstacleHits[i].collider))
                return true;
        return false;
    }

    /// <summary>
    /// GetPickedUp hands this object to ObjectPoolExtensions.Recycle. OnEnable restores the values
    /// an earlier flight may have changed, such as the doubled speedLimit and the Collectables
    /// layer.
    /// </summary>
    protected virtual void OnEnable()
    {
        gameObject.layer = LayerMask.NameToLayer("Projectile");
        speedLimit = 45f;
        minDistanceFromOwner = 4.5f;
        canBePickedUp = true;
        canCollideWithOwner = false;
        projectileStartedDropped = false;
    }

    /// <summary>
    /// Reads throwDirection and owner through StartThrow or StartDropped, so set those before
    /// calling. The steps run in order: clear interpolation history so the object does not streak
    /// from its old spot, zero the motion, start the throw or drop, resolve any overlap before the
    /// first step, then empty the per-step collision list.
    /// </summary>
    public virtual void Init(bool isDropped = false)
    {
        interpolatedTransform.ForgetPreviousTransforms();
        velocity = Vector2.zero;
        velocityStored = Vector2.zero;
        canUseTeleportal = true;
        wasJustDeflected = false;
        projectileCollider.enabled = true;
        canCollideWithOwner = false;
        if (!isDropped) StartThrow();
        else StartDropped();
        
        CheckForSquishing();
        collisionsThisFrame.Clear();
    }

    /// <summary>
    /// Deflection timing uses frame time here, while movement runs in FixedUpdate. With the default
    /// 0.15 s at 60 frames per second, the flag stays set for about nine frames.
    /// </summary>
    protected virtual void Update()
    {
        if (movement == Movement.Dropped) 
        { 
            canBePickedUp = true; 
        }
        if (wasJustDeflected && wasJustDeflectedTimer > 0)
        {
            wasJustDeflectedTimer -= Time.deltaTime;
        }
        else if (wasJustDeflected)
        {
            wasJustDeflected = false;
            wasJustDeflectedTimer = 0;
        }
    }

    /// <summary>
    /// Does nothing unless the game state is Playing. Otherwise it adds the state's force, clears
    /// the per-step collision list, moves, and finally unlocks owner collisions once the projectile
    /// is more than minDistanceFromOwner from the owner, which never happens for explosives.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing
            || Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionOut || Singleton<GameManager>.Instance.gameState == GameManager.GameState.TransitionIn || Singleton<GameManager>.Instance.gameState == GameManager.GameState.Loading)
        {
            return;
        }
        switch (movement)
        {
            case Movement.Throwing:
                // CalculateThrow can itself switch movement to Free through EndThrow, and on that
                // step it returns a zero force.
                velocity += VectorExt.AddForce(CalculateThrow(), ForceMode2D.Force, mass) * timeScaler;
                break;
            case Movement.Free:
                velocity += VectorExt.AddForce(CalculateFreeform(), ForceMode2D.Force, mass);
                // When the speed falls below 10, the projectile becomes a Dropped collectable. It
                // can collide with its owner again, and its new layer changes which trigger layers
                // the move cast uses.
                if (velocity.magnitude < 10f) 
                { 
                    movement = Movement.Dropped; 
                    canCollideWithOwner = true; 
                    gameObject.layer = LayerMask.NameToLayer("Collectables"); 
                }
                break;
            case Movement.Dropped:
                // Clearing the flag only changes the trigger layers after movement leaves Dropped,
                // but it does let later collisions unlock canCollideWithOwner.
                if (velocity.magnitude < 1.0f && projectileStartedDropped == true)
                {
                    projectileStartedDropped = false;
                }
                break;
        }

        collisionsThisFrame.Clear();

        MoveProjectile();

        if (!canCollideWithOwner && owner != null)
        {
            if (((transform.position - owner.transform.position).magnitude > minDistanceFromOwner) && !IsAnExplosive())
            {
                canCollideWithOwner = true;
            }
        }
    }

    /// <summary>
    /// Drag is applied as a per-step factor. With drag 2.8, a 0.02 s step and timeScaler 1,
    /// velocity is multiplied by 0.944; a timeScaler of 3 is clamped to 2, giving 0.888. Clamp01
    /// keeps the factor from going negative on long steps.
    /// </summary>
    protected virtual void MoveProjectile()
    {
        if (velocity.magnitude > 0f)
        {
            velocity *= Mathf.Clamp01(1f - (drag * Time.fixedDeltaTime) * Mathf.Clamp(timeScaler, 1f, 2f));
        }
        if (velocity.magnitude > speedLimit)
        {
            velocity = Vector2.ClampMagnitude(velocity, speedLimit);
        }
        // Overlaps are resolved before the casts so the casts start outside obstacles. Moving
        // obstacles may also add to velocity here, and that new value is what gets cast.
        CheckForSquishing();
        // The returned moveAmount is in units per second, so it is multiplied by the step length
        // here.
        moveAmount = CheckForCollisions(velocity);
        transform.position += (Vector3)moveAmount * Time.fixedDeltaTime;
        velocityStored = velocity;
    }

    /// <summary>
    /// Runs three casts in turn: a teleportal probe, an obstacle sweep that gives pushable
    /// obstacles the chance to move away, and a trigger sweep along the resulting movement. It
    /// returns the per-second movement to apply.
    /// </summary>
    protected Vector2 CheckForCollisions(Vector2 vel)
    {
        // A teleportal hit can move the transform to the exit, and the later casts in this method
        // read transform.position again, so they start from the exit.
        var hit = PhysicsSceneForQueries.CircleCast(transform.position, projectileColliderRadius, vel.normalized,
            (vel.magnitude) * Time.fixedDeltaTime, 1 << LayerMask.NameToLayer("Teleportal"));
        if (hit)
        {
            OnTriggerEnter2D(hit.collider);
        }

        hit = CastBlockingObstacle(transform.position, projectileColliderRadius, vel.normalized,
            (vel.magnitude) * Time.fixedDeltaTime);

        // The loop re-casts up to 8 times, each time after the hit obstacle is a PushableObstacle
        // that accepted the push. It stops at the first non-pushable obstacle or refused push, and
        // that hit becomes the blocking one.
        for (var guard = 0;
             guard < 8 && hit.collider != null &&
                 hit.collider.TryGetComponent(out PushableObstacle pushableAbsorber) &&
                 pushableAbsorber.TryPush(vel, PlayableOnlineWorldReplication.InteractionCause.Disc);
             guard++)
            hit = CastBlockingObstacle(transform.position, projectileColliderRadius,
                vel.normalized, vel.magnitude * Time.fixedDeltaTime);

        if (hit)
        {
            CollisionEnter2D(hit.normal, hit.collider);
            // The other side receives a normal pointing from this projectile toward its transform,
            // and this projectile's collider as the contact.
            CollisionBehaviour otherCollisionBehaviour = hit.collider.GetComponent<CollisionBehaviour>();
            if (otherCollisionBehaviour != null)
            {
                otherCollisionBehaviour.CollisionEnter2D(((Vector2)hit.collider.transform.position - (Vector2)transform.position).normalized, projectileCollider);
            }

            // The disc stops just short of the contact centroid, 0.001 back along its travel, so
            // the next cast does not start inside the obstacle. This distance is divided by the
            // step, because MoveProjectile multiplies it by the step again.
            moveAmount = (hit.centroid - (Vector2)transform.position - vel.normalized * 0.001f) / Time.fixedDeltaTime;
        }
        else
        {
            moveAmount = (vel);
        }
        
        // Dropped projectiles, and ones that started dropped, test against collisionLayersDropped;
        // all others use collisionLayers.
        var filter = PortPhysics2D.CreateLegacyFilter(movement == Movement.Dropped || projectileStartedDropped == true
                ? collisionLayersDropped
                : collisionLayers);
        // Sweeps along moveAmount, which after an obstacle hit is the shortened move, so triggers
        // beyond the obstacle are not reached.
        var collisionCount = FiltersPhaseObstacles
            ? PhysicsSceneForQueries.CircleCast(transform.position, projectileColliderRadius,
                moveAmount.normalized, moveAmount.magnitude * Time.fixedDeltaTime, filter, phaseTriggerHits)
            : Physics2D.CircleCast(transform.position, projectileColliderRadius, moveAmount.normalized,
                filter, touchingTriggers, (moveAmount.magnitude) * Time.fixedDeltaTime);
        if (collisionCount > 0)
        {
            for (var i = 0; i < collisionCount; i++)
            {
                var touching = FiltersPhaseObstacles ? phaseTriggerHits[i] : touchingTriggers[i];
                if (IgnoresObstacle(touching.collider)) continue;
                // Only trigger colliders are handled here; solid obstacles were dealt with by the
                // sweep above.
                if (!touching.collider.isTrigger) continue;
                CollisionBehaviour collisionBehaviour = touching.collider.GetComponent<CollisionBehaviour>();
                if (collisionBehaviour != null)
                {
                    // The check skips the owner's own MeleeCollider while owner collisions are
                    // locked. When that last comparison is reached, the trigger object must have a
                    // parent, since its parent is read.
                    if (canCollideWithOwner || !touching.collider.CompareTag("MeleeCollider") || owner == null ||
                        collisionBehaviour.transform.parent.GetComponent<Actor>() != owner)
                    {
                        // Triggers belonging to a Disc flagged isMiniDisc are passed over in this
                        // sweep.
                        if (collisionBehaviour is Disc touchingDisc && touchingDisc.isMiniDisc)
                        {
                            continue;
                        }
                        // Both sides are notified: the other object receives this collider, and
                        // this projectile receives theirs.
                        collisionBehaviour.OnTriggerEnter2D(projectileCollider);
                        OnTriggerEnter2D(touching.collider);
                        // For a melee collider with a clear line of sight, or a damage collider of
                        // a non-owner actor that is not an opponent, the movement is replaced. The
                        // new move heads to the contact centroid, plus vel reflected about the
                        // direction from that object to this one. The break keeps any later
                        // trigger from reshaping it again.
                        if ((touching.collider.CompareTag("MeleeCollider") &&
                             !HasBlockingObstacleBetween(transform.position,
                                 touching.collider.transform.position, obstacleLayer)) ||
                            (touching.collider.CompareTag("DamageCollider") &&
                             owner != null &&
                             collisionBehaviour.transform.parent.GetComponent<Actor>() != owner &&
                             !Singleton<GameManager>.Instance.AreOpponents(collisionBehaviour.transform.parent.GetComponent<Actor>(), this)))
                        {
                            moveAmount = (touching.centroid - (Vector2)transform.position) +
                                         Vector2.Reflect(vel,
                                             ((Vector2)(transform.position - collisionBehaviour.transform.position))
                                             .normalized);
                            break;
                        }
                    }
                }
            }
        }
        return moveAmount;
    }

    /// <summary>
    /// Overlaps use the radius minus 0.01, so merely touching surfaces do not count. Only the first
    /// overlapped collider is resolved, and the recursive call picks up any others from the new
    /// position. Recursion stops after depth 5, and a still-moving obstacle found deeper than depth
    /// 3 squishes the projectile.
    /// </summary>
    public virtual void CheckForSquishing(int recursionDepth = 0)
    {
        if (!projectileCollider.enabled || recursionDepth > 5) return;
        float inset = -0.01f;
        var filter = PortPhysics2D.CreateLegacyFilter(obstacleLayer);
        var overlapCount = FiltersPhaseObstacles
            ? PhysicsSceneForQueries.OverlapCircle(transform.position,
                projectileColliderRadius + inset, filter, phaseOverlaps)
            : Physics2D.OverlapCircle(transform.position,
                projectileColliderRadius + inset, filter, touchingObstacles);
        MovingObstacle movingObstacle = null;
        for (var i = 0; i < overlapCount; i++)
        {
            var collider = FiltersPhaseObstacles ? phaseOverlaps[i] : touchingObstacles[i];
            if (IgnoresObstacle(collider)) continue;
            ColliderDistance2D dist = collider.Distance(projectileCollider);
            if (collider.CompareTag("MovingObstacle"))
            {
                movingObstacle = collider.GetComponent<MovingObstacle>();
                if (movingObstacle.movementState == MovingObstacle.MovementState.Moving)
                {
                    // Carry from a moving obstacle is added only on the outermost call, so the
                    // recursive calls do not add it again.
                    if (recursionDepth == 0)
                    {
                        if (movingObstacle.isRotatingObstacle)
                        {
                            var rotatingObstacleDir = (Vector2.Lerp(dist.pointA, dist.pointB, 0.5f) -
                                                       (Vector2)movingObstacle
                                                           .transform.position);
                            // This is the tangential speed at the contact, the radius times
                            // angularVelocity; e.g. a contact 2 units from the centre at an
                            // angularVelocity of 3 adds 6. (y, -x) is the clockwise perpendicular
                            // of the radius, and (-y, x) the counter-clockwise one.
                            var angularVelocityInMPerS = rotatingObstacleDir.magnitude * movingObstacle.angularVelocity;
                            var direction = new Vector2(rotatingObstacleDir.y, -rotatingObstacleDir.x);
                            if (!movingObstacle.isRotatingClockwise)
                                direction = new Vector2(-rotatingObstacleDir.y, rotatingObstacleDir.x);
                            velocity += direction.normalized * angularVelocityInMPerS;
                        }
                        else
                        {
                            // Only the share of the obstacle's motion along the contact normal is
                            // added; when the dot product is zero or negative, nothing is added.
                            velocity += movingObstacle.velocity *
                                        Mathf.Clamp01(
                                            Vector3.Dot(movingObstacle.velocity.normalized, dist.normal));
                        }
                    }

                    if (recursionDepth > 3)
                    {
                        GetSquished();
                        return;
                    }
                }
            }

            if (dist.isOverlapped)
            {
                // The projectile is moved by the separation that ColliderDistance2D reports for
                // the overlap (-normal × distance). Any component into an obstacle found along
                // that path is removed so the push slides instead. When nothing is hit, the
                // default normal is zero and the full push is used.
                var vector2 = -dist.normal * dist.distance;
                var squishHit = CastBlockingObstacle(transform.position,
                    projectileColliderRadius + inset, vector2.normalized, vector2.magnitude);
                Vector2 vector2_2 = vector2 - squishHit.normal * Vector3.Dot(vector2, squishHit.normal);
                transform.position += (Vector3)vector2_2;
                velocity += vector2_2 * Time.fixedDeltaTime;
                // SyncTransforms makes the next overlap query see the new position before the
                // recursion.
                Physics2D.SyncTransforms();
                CheckForSquishing(recursionDepth + 1);
                return;
            }
        }
    }

    /// <summary>
    /// By default a squish returns the projectile to the pool through GetPickedUp.
    /// </summary>
    protected virtual void GetSquished()
    {
        GetPickedUp();
    }

    /// <summary>
    /// Passing reset true re-aims the throw without doubling speedLimit again, which is what an
    /// owner's melee re-throw does. With inheritOwnerVelocity, owner must be set. On the server,
    /// the combined speed is capped at WireSafetySpeedCap, 192, and the speedLimit clamp follows on
    /// the next move.
    /// </summary>
    public virtual void StartThrow(bool reset = false, bool inheritOwnerVelocity = false)
    {
        movement = Movement.Throwing;
        throwTimer = 0;
        throwStrength = throwSpeed;
        if (!reset)
        {
            speedLimit = speedLimit + speedLimit;
        }
        velocity = VectorExt.AddForce(throwDirection * throwStrength, ForceMode2D.Force, mass) * 9 * timeScaler;
        velocityStored = velocity;
        if (inheritOwnerVelocity)
        {
            velocity += owner.velocity;
            if (NetMode.IsServer && velocity.magnitude > WireSafetySpeedCap)
                velocity = Vector2.ClampMagnitude(velocity, WireSafetySpeedCap);
        }
    }

    public const float WireSafetySpeedCap = 192f;

    protected float throwStrength;
    protected float throwTimer;
    public Vector2 throwDirection;

    /// <summary>
    /// Each step advances throwTimer and scales the force from throwStrength down toward 0,
    /// following Easing.EaseIn of the elapsed fraction of throwDuration. Once the timer reaches the
    /// duration, it hands over to EndThrow.
    /// </summary>
    protected Vector2 CalculateThrow()
    {
        if (throwTimer < throwDuration)
        {
            throwTimer += Time.fixedDeltaTime;
            var valueFloat = Mathf.Lerp(throwStrength, 0, Easing.EaseIn(throwTimer / throwDuration));
            return throwDirection * valueFloat;
        }
        else
        {
            EndThrow();
            return Vector2.zero;
        }
    }

    protected Vector2 freeDirection;
    protected float freeStrength;

    /// <summary>
    /// Switches to Free and pins the throw timer at its end with zero strength.
    /// </summary>
    protected virtual void EndThrow()
    {
        freeDirection = velocity.normalized;
        freeStrength = velocity.magnitude * 0.1f;
        StartFreeform();
        throwTimer = throwDuration;
        throwStrength = 0;
    }
    
    /// <summary>
    /// Starts at half throwSpeed along throwDirection, e.g. 190 gives 95, which the next move
    /// clamps to 45. StartFreeform is called without stayDropped, so movement ends as Free.
    /// FixedUpdate sets it back to Dropped below speed 10, while projectileStartedDropped keeps the
    /// dropped trigger layers in use.
    /// </summary>
    protected virtual void StartDropped()
    {
        projectileStartedDropped = true;
        velocity = throwDirection * throwSpeed * 0.5f;
        gameObject.layer = LayerMask.NameToLayer("Collectables");
        movement = Movement.Dropped;
        StartFreeform();
    }

    /// <summary>
    /// freeStrength starts at the current speed times bounciness, e.g. 30 × 0.8 = 24. A positive
    /// speedBoost adds a push along the current direction, scaled by timeScaler and clamped to
    /// speedLimit, so the 2000 used by deflections ends up at the limit.
    /// </summary>
    protected virtual void StartFreeform(float speedBoost = 0, bool stayDropped = false)
    {
        freeDirection = velocity.normalized;
        freeStrength = velocity.magnitude * bounciness;
        if (!stayDropped)
        {
            movement = Movement.Free;
        }

        if (speedBoost > 0)
        {
            velocity += VectorExt.AddForce(freeDirection * speedBoost, ForceMode2D.Impulse, mass)*timeScaler;
            if (velocity.magnitude > speedLimit)
            {
                velocity = Vector2.ClampMagnitude(velocity, speedLimit);
            }
        }
    }

    /// <summary>
    /// With a 0.02 s step, t is 0.4, so strength keeps 60% each step: 24, 14.4, 8.64. The force
    /// always points along the current velocity.
    /// </summary>
    protected Vector2 CalculateFreeform()
    {
        freeStrength = Mathf.Lerp(freeStrength, 0, Time.fixedDeltaTime * 20f);
        return velocity.normalized * (freeStrength);
    }

    /// <summary>
    /// Incoming speed is raised to at least 5% of speedLimit (2.25 when the limit is 45) before it
    /// is reflected and scaled by bounciness; a zero vector stays zero. During a throw, a timer
    /// past 10% of throwDuration is pulled back 0.01 s. throwDirection also follows the rebound, so
    /// the throw force keeps pushing along it.
    /// </summary>
    public virtual void Bounce(Vector2 collisionVelocity, Vector2 collisionNormal)
    {
        if (collisionVelocity.magnitude < speedLimit * 0.05f) collisionVelocity = collisionVelocity.normalized * speedLimit * 0.05f;
        velocity = Vector2.Reflect(collisionVelocity, collisionNormal) * bounciness;
        if (movement == Movement.Throwing)
        {
            if (throwTimer > throwDuration * 0.1f)
            {
                throwTimer -= 0.01f;
            }
            throwDirection = velocity.normalized;
        }
    }

    /// <summary>
    /// Ignores repeat contacts in the same step. It unlocks owner collisions unless the projectile
    /// is an explosive, overlaps a teleportal or started dropped. It then plays effects and sounds
    /// and finally bounces with velocityTemp: the relative velocity against another projectile,
    /// damped by 0.8 after interacting with an obstacle.
    /// </summary>
    public override void CollisionEnter2D(Vector2 normal, Collider2D collider)
    {
        if (IgnoresObstacle(collider)) return;
        if (collisionsThisFrame.Contains(collider)) return;
        collisionsThisFrame.Add(collider);
        if (!canCollideWithOwner && !IsAnExplosive())
        {
            if (!Physics2D.OverlapCircle(transform.position, projectileColliderRadius, 1 << LayerMask.NameToLayer("Teleportal")) && projectileStartedDropped == false)
            {
                canCollideWithOwner = true;
            }
        }

        Vector2 normal_2 = normal;
        Vector2 velocityTemp = velocity;
        // When Ricochet returns true, the default ricochet effect is neither spawned nor emitted
        // anywhere in this method.
        var blocksRicochetVfx = SOLVEDEX.Recompenses.VfxCosmetiques.Ricochet(this, transform.position, normal);
        if (!blocksRicochetVfx) Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(transform.position, Quaternion.LookRotation(Vector3.forward, normal));
        if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
        {
            Projectile collidedProjectile = collider.gameObject.GetComponent<Projectile>();
            if (collidedProjectile != null)
            {
                // Relative speed drives the sound: this at (20, 0) against another at (-20, 0)
                // gives 40, divided by speedLimit for the parameter.
                velocityTemp -= collidedProjectile.velocityStored;
                wasJustDeflectedTimer = wasJustDeflectedDuration;
                wasJustDeflected = true;
                if (!blocksRicochetVfx) Singleton<GameManager>.Instance.newVFXRico.Emit(projectileColor, 90f);
                Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/environment/disc_rico_disc", "velocity", (velocityTemp.magnitude) / speedLimit, transform);
                if (collidedProjectile.owner != owner)
                {
                    if (!Singleton<TimeKeeper>.Instance.slowMo) Singleton<TimeKeeper>.Instance.SlowMoEffect(0.1f, 0.075f, 0.5f, false);
                    if (owner != null)
                    {
                        // When the projectile is within twice minDistanceFromOwner of its owner (9
                        // units by default) and nearer the owner than the other projectile, the
                        // owner deflects that projectile with DeflectColliderImmediately.
                        if ((transform.position - owner.transform.position).magnitude < minDistanceFromOwner * 2)
                        {
                            if ((transform.position - owner.transform.position).magnitude < (collidedProjectile.transform.position - owner.transform.position).magnitude)
                            {
                                owner.DeflectColliderImmediately(collider, 10);
                            }
                        }
                    }
                }
                // The normal's angle minus 90 degrees turns the spawned line so its local up
                // points along the normal; it sits 0.25 units out from the projectile.
                float value = Mathf.Atan2(normal_2.y, normal_2.x) * Mathf.Rad2Deg - 90;
                Vector2 trailPoint = (Vector2)transform.position + normal_2 * 0.25f;
                GameObject impactLine = Singleton<GameManager>.Instance.impactLineMini.Spawn((Vector3) trailPoint,
                        Quaternion.AngleAxis(value, Vector3.forward));
                
                impactLine.GetComponent<ImpactLine>().Play(this.projectileColor);
            }
        }
        else
        {
            if (!blocksRicochetVfx) Singleton<GameManager>.Instance.newVFXRico.Emit(projectileColor, Mathf.Clamp(velocity.magnitude, 0, 80));
            if (!collider.CompareTag("InteractiveObstacle"))
                Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/environment/disc_rico_stone", "velocity", (velocity.magnitude) / speedLimit, transform);
        }
        if (collider.tag == "InteractiveObstacle")
        {
            InteractiveObstacle interactiveObstacle = collider.GetComponent<InteractiveObstacle>();
            if (interactiveObstacle != null)
            {
                // Only moving, non-dropped projectiles faster than 15 interact. They pass a vector
                // aimed at the obstacle with the projectile's speed, and the rebound is damped to
                // 80%.
                if (movement != Movement.Dropped && velocity.magnitude > 15f)
                {
                    var relativeSpeed = (collider.transform.position - transform.position).normalized * velocity.magnitude;
                    PlayableOnlineWorldReplication.Interact(interactiveObstacle, relativeSpeed, PlayableOnlineWorldReplication.InteractionCause.Disc);
                    velocityTemp *= 0.8f;
                }
                string path = "event:/environment/disc_rico_stone";
                switch (interactiveObstacle.obstacleMaterial)
                {
                    case InteractiveObstacle.ObstacleMaterial.Bamboo:
                        path = "event:/environment/disc_rico_bamboo";
                        break;
                    case InteractiveObstacle.ObstacleMaterial.Tree:
                        path = "event:/environment/disc_rico_tree";
                        break;
                    case InteractiveObstacle.ObstacleMaterial.Wood:
                        path = "event:/environment/disc_rico_wood";
                        break;
                    case InteractiveObstacle.ObstacleMaterial.Shrub:
                        path = "event:/environment/disc_rico_shrub";
                        break;
                }
                Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(path, "velocity", (velocity.magnitude) / speedLimit, transform);
            }
        }
        Bounce(velocityTemp, normal);
    }

    /// <summary>
    /// A projectile-layer trigger is first routed through CollisionEnter2D, which records it, so
    /// the duplicate check right after returns. A teleportal moves the projectile to the exit
    /// without changing velocity and disables teleporting for two frames, so the exit cannot send
    /// it straight back.
    /// </summary>
    public virtual void OnTriggerEnter2D(Collider2D collider)
    {
        if (IgnoresObstacle(collider)) return;
        if (collider.gameObject.layer == LayerMask.NameToLayer("Projectile"))
        {
            CollisionEnter2D(((Vector2)(collider.transform.position - transform.position)).normalized, collider);
        }
        if (collisionsThisFrame.Contains(collider)) return;
        collisionsThisFrame.Add(collider);
        if (canUseTeleportal && collider.CompareTag("Teleportal"))
        {
            Vector2 previousProjectilePosition = transform.position;
            Vector2 previousProjectileVelocity = velocity;
            RemoveTrail();
            Teleportal teleportal = collider.GetComponent<Teleportal>();
            // The exit point lies along the exit's up axis, offset by the radius plus the exit
            // thickness so the projectile starts clear of it; the original z is kept.
            Vector2 newPosition = teleportal.exit.transform.position + teleportal.exit.transform.up * (projectileColliderRadius + teleportal.exit.thickness);
            transform.position = new Vector3(newPosition.x, newPosition.y, transform.position.z);
            interpolatedTransform.ForgetPreviousTransforms();
            var teleportedDisc = this as Disc;
            if (teleportedDisc != null && NetMode.IsServer && NetMode.PlayableOnline)
                PlayableOnlineRuntime.NotifyAuthoritativeDiscTeleported(
                    teleportedDisc, previousProjectilePosition, previousProjectileVelocity,
                    newPosition, velocity);
            teleportal.Flash(projectileColor);
            teleportal.exit.Flash(projectileColor);

            canUseTeleportal = false;
            StartCoroutine(EnableTeleportalCollisionAfterFrames(2));
            AddTrail();
            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/environment/teleportal_disc", transform.position);
            return;
        }
        else if (owner != null)
        {
            // Matches any MeleeCollider, a ShieldCollider of another actor, or a DamageCollider of
            // a non-owner actor that is not an opponent. Each of these needs a parent carrying an
            // Actor. Dead actors, and actors that already list this collider in
            // deflectedColliders, are ignored.
            if (collider.CompareTag("MeleeCollider") || ((collider.CompareTag("ShieldCollider") && (collider.transform.parent.GetComponent<Actor>() != owner) ||
                (collider.CompareTag("DamageCollider") &&
                collider.transform.parent.GetComponent<Actor>() != owner &&
                !Singleton<GameManager>.Instance.AreOpponents(collider.transform.parent.GetComponent<Actor>(), this)))))
            {
                Actor actor = collider.transform.parent.GetComponent<Actor>();
                if (actor.actorState == Actor.ActorState.Dead || actor.deflectedColliders.Contains(GetComponent<Collider2D>()))
                {
                    return;
                }

                // The owner's own melee is ignored while owner collisions are locked, and any
                // melee collider behind an obstacle is ignored too.
                if ((!canCollideWithOwner && collider.CompareTag("MeleeCollider") && owner != null && actor == owner) ||
                    (collider.CompareTag("MeleeCollider") && HasBlockingObstacleBetween(transform.position,
                        collider.transform.position, obstacleLayer)))
                {
                    return;
                }

                if (projectileStartedDropped == false && !IsAnExplosive())
                {
                    canCollideWithOwner = true;
                }
 
                // The normal is the unit direction from the actor to the projectile, and
                // velocityMax is the current speed aimed at the actor. A projectile moving away
                // from the actor gets velocityMax, and one grazing past (dot between -0.5 and 0)
                // gets a 25/75 blend. Bounce then reflects the result, so moving away at speed 20
                // ends up going straight out at 16.
                Vector2 rikoPoint = (Vector2)(transform.position - (collider.transform.parent as Transform).transform.position).normalized;
                Vector2 normalWithMaxY = rikoPoint;
                Vector2 velocityTemp = velocity;
                Vector2 velocityMax = velocity.magnitude * -normalWithMaxY;

                if (Vector2.Dot(velocityTemp.normalized, normalWithMaxY) > 0)
                {
                    velocityTemp = velocityMax;
                }
                else if (Vector2.Dot(velocityTemp.normalized, normalWithMaxY) > -0.5f)
                {
                    velocityTemp = velocityTemp * 0.25f + velocityMax * 0.75f;
                }
                // A nearly still projectile is given a unit vector toward the actor, which Bounce
                // raises to 5% of speedLimit and reflects outward.
                if (velocity.magnitude < 0.1f) velocityTemp = -normalWithMaxY;

                if (collider.CompareTag("MeleeCollider"))
                {
                    // A rebound within about 26 degrees of the owner (cosine 0.9) is turned by -45
                    // degrees about z. A rebound heading back into the swinging actor flips the
                    // normal instead.
                    if (Vector2.Dot((Vector2.Reflect(velocityTemp, normalWithMaxY)).normalized, (Vector2)(owner.transform.position - transform.position).normalized) > 0.9f)
                    {
                        velocityTemp = (Vector2)(Quaternion.AngleAxis(-45, Vector3.forward) * velocityTemp);
                    }
                    if (Vector2.Dot((Vector2.Reflect(velocityTemp, normalWithMaxY)).normalized, (Vector2)(collider.transform.parent.transform.position - transform.position).normalized) > 0.9f)
                    {
                        normalWithMaxY = normalWithMaxY * -1;
                    }
                    wasJustDeflectedTimer = wasJustDeflectedDuration;
                    wasJustDeflected = true;
                    Bounce(velocityTemp, normalWithMaxY);
                    // A hit from the owner's melee re-throws along the new direction without
                    // raising speedLimit. Another actor's melee sends the projectile Free with the
                    // capped 2000 boost. Dropped projectiles stay Dropped with a boost of 24, or
                    // 12 for explosives. The collider then goes off for 0.02 real seconds so the
                    // same swing cannot hit again.
                    if (movement != Movement.Dropped)
                    {
                        if (collider.transform.parent.GetComponent<Actor>() == owner)
                        {
                            throwDirection = velocity.normalized;
                            StartThrow(true);
                        }
                        else
                        {
                            StartFreeform(2000f);
                            if (owner != null)
                            {
                                if ((transform.position - owner.transform.position).magnitude < (collider.transform.position - owner.transform.position).magnitude)
                                {
                                    owner.DeflectColliderImmediately(collider, 10);
                                }
                            }
                        }
                    }
                    else if (!IsAnExplosive()) StartFreeform(24f, true);
                    else StartFreeform(12f, true);
                    if (gameObject.activeSelf) StartCoroutine(DisableColliderForOneFrame());
                }
                else if (collider.CompareTag("ShieldCollider"))
                {
                    // Shields and damage colliders bounce the projectile only while their actor is
                    // not dashing.
                    if (!actor.IsDashing) Bounce(velocityTemp, normalWithMaxY);
                }
                else if (collider.CompareTag("DamageCollider"))
                {
                    if (!actor.IsDashing) Bounce(velocityTemp, normalWithMaxY);
                }
                return;
            }
        }
        if (collider.CompareTag("Powerup"))
        {
            // Powerups bounce the projectile away from their centre; this is also reached when
            // owner is null or no tag branch above returned.
            Bounce(velocity, (transform.position - collider.transform.position).normalized);
        }

        if (collider.CompareTag("DamageCollider"))
        {
            Actor victim = collider.transform.parent.GetComponent<Actor>();
            if (owner != null && owner != victim && !Singleton<GameManager>.Instance.AreOpponents(victim, owner))
            {
                Singleton<GameManager>.Instance.newVFXRico = Singleton<GameManager>.Instance.VFXRico.Spawn(
                        transform.position,
                        Quaternion.LookRotation(Vector3.forward,
                            (collider.transform.position - transform.position).normalized));
                Singleton<GameManager>.Instance.newVFXRico.Emit(projectileColor, 90f);
            }
        }
    }

    /// <summary>
    /// A Dropped projectile whose centre lies over a MovingFloor is parented to it, keeping its
    /// world pose, so it rides along. Its interpolation history is remapped to the new parent so it
    /// does not jump.
    /// </summary>
    public override void OnTriggerStay2D(Collider2D collider)
    {
        if (IgnoresObstacle(collider)) return;
        if (collider.CompareTag("MovingFloor") && collider.OverlapPoint(transform.position) && movement == Movement.Dropped)
        {
            if (transform.parent == null || transform.parent != collider.transform)
            {
                var previousParent = transform.parent;
                transform.SetParent(collider.transform, true);
                interpolatedTransform.ReparentPreviousTransforms(previousParent, collider.transform);
            }
        }
    }

    public override void OnTriggerExit2D(Collider2D collider)
    {
        // Unparents when leaving a moving floor, but only while both objects are active in the
        // hierarchy.
        if (collider.CompareTag("MovingFloor") && gameObject.activeSelf)
        {
            if (!gameObject.activeInHierarchy || !collider.gameObject.activeInHierarchy)
                return;
            var previousParent = transform.parent;
            transform.SetParent(null, true);
            interpolatedTransform.ReparentPreviousTransforms(previousParent, null);
        }
    }

    /// <summary>
    /// Called after a teleport so the exit portal cannot catch the projectile again right away;
    /// Init also sets canUseTeleportal back to true.
    /// </summary>
    protected IEnumerator EnableTeleportalCollisionAfterFrames(int frames = 2)
    {
        for (int i = 0; i < frames; i++)
            yield return null;
        canUseTeleportal = true;
    }

    /// <summary>
    /// With vanish, the collider goes off for 0.5 s before the object is recycled. Otherwise every
    /// coroutine is stopped first, so pending ones such as the teleportal re-enable never run on
    /// the recycled object, and it is recycled at once.
    /// </summary>
    public virtual void GetPickedUp(bool vanish = false)
    {
        RemoveTrail();
        if (vanish)
        {
            StartCoroutine(Vanish());
        }
        else
        {
            StopAllCoroutines();
            ObjectPoolExtensions.Recycle(gameObject);
        }
    }

    public IEnumerator Vanish()
    {
        projectileCollider.enabled = false;
        yield return new WaitForSeconds(0.5f);
        // Re-enabling the collider before recycling means a reused object comes back with its
        // collider on, and Init enables it as well.
        projectileCollider.enabled = true;
        if (gameObject.activeSelf) ObjectPoolExtensions.Recycle(gameObject);
    }

    protected IEnumerator DisableColliderForOneFrame()
    {
        projectileCollider.enabled = false;
        yield return new WaitForSecondsRealtime(0.02f);
        projectileCollider.enabled = true;
    }

    protected virtual void RemoveTrail() { }

    protected virtual void AddTrail() { }

    public virtual bool IsAnExplosive() { return false; }

    public enum Movement
    {
        Throwing = 0,
        Returning = 1,
        Free = 2,
        Dropped = 3,
        Squished = 4,
        Controlled = 5,
    }
}
