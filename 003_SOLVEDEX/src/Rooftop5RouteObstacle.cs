/*
 * Drives a kinematic carriage along the local XY waypoints in positions, relative to the parent.
 * Toggle, on the authority only, picks direction, current and target and starts a pre-move wait.
 * Each FixedUpdate then calls AdvanceSimulation, which spends that wait, turns or steps the
 * carriage, writes the pose to both the transform and the Rigidbody2D, and advances the waypoint
 * indices. Every step ends in MaintainWorld, which pushes interactive obstacles, refreshes level
 * obstacles and the path graph, and extinguishes touching cells. Clients only mirror
 * movementState, which Update turns into a looping sound.
 */
using UnityEngine;

/// <summary>
/// A kinematic rooftop carriage that follows an authored polyline at a bounded speed, in either direction. It
/// either turns toward each leg before travelling it, or with continuous steering blends its heading through
/// the bends without stopping at each waypoint. Only the authority simulates; clients present motion and sound.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-15)]
[RequireComponent(typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(InterpolatedTransform))]
public sealed class Rooftop5RouteObstacle : MovingObstacle
{
    [Header("Polyline route (positions are relative to the parent)")]
    [Range(0.1f, 8f)] public float travelSpeed = 7f;
    /// <summary>
    /// Degrees per second, clamped to 15..180 and capped at 3° per step, so 180 × 0.02 = 3.6
    /// becomes 3.
    /// </summary>
    [Range(15f, 180f)] public float turnSpeed = 180f;
    [Tooltip("Align with the route. Returning cargo backs up without turning around.")]
    public bool faceTravelDirection = true;
    [Tooltip("Follow densely sampled rounded bends without stopping at each waypoint, in either direction.")]
    public bool continuousSteering;

    private Rigidbody2D body;
    private Collider2D shape;
    private InterpolatedTransform interpolation;
    /// <summary>
    /// Carriage position in the parent's local XY; WritePose turns it into world space, and depth
    /// keeps the authored local Z.
    /// </summary>
    private Vector2 position;
    private float depth;
    private float heading;
    /// <summary>
    /// Seconds of pre-move delay still to spend before motion starts.
    /// </summary>
    private float wait;
    private float rescan;
    /// <summary>
    /// current is the waypoint last reached or departed, target is the one being approached, and
    /// direction (+1 or -1) is the index step between them.
    /// </summary>
    private int current;
    private int target;
    private int direction = 1;
    private bool initialized;
    private bool traversing;
    /// <summary>
    /// Set on arrival so movementState stays Moving for that step and only turns Static on the next
    /// AdvanceSimulation.
    /// </summary>
    private bool arrivalPending;
    /// <summary>
    /// Collider bounds at the last graph rescan; they are unioned with the current bounds so both
    /// the vacated and the newly occupied area get rescanned.
    /// </summary>
    private Bounds previousBounds;
    private readonly Collider2D[] overlaps = new Collider2D[32];
    private FMOD.Studio.EventInstance loop;
    private ContactFilter2D filter;

    public int CurrentWaypoint => current;
    public bool Traversing => traversing;
    /// <summary>
    /// Checked on every Toggle and simulation step. Consecutive points closer than 0.01 fail, and
    /// the parent check matches WritePose's TransformPoint and the step's division by lossyScale.x;
    /// a forward dot of 0.999 allows a tilt of about 2.6°.
    /// </summary>
    public bool IsRouteValid(out string reason)
    {
        if (positions == null || positions.Length < 2 || positions.Length > 64)
        {
            reason = "Provide 2 to 64 local XY waypoints.";
            return false;
        }
        for (int i = 0; i < positions.Length; i++)
        {
            Vector2 value = positions[i];
            if (!Finite(value.x) || !Finite(value.y))
            {
                reason = "A waypoint is not finite.";
                return false;
            }
            if (i > 0 && (value - positions[i - 1]).sqrMagnitude < 0.0001f)
            {
                reason = "Consecutive waypoints must differ.";
                return false;
            }
        }
        if (transform.parent != null)
        {
            Vector3 scale = transform.parent.lossyScale;
            if (scale.x <= 0f || !Mathf.Approximately(scale.x, scale.y) || !Mathf.Approximately(scale.x, scale.z) || Vector3.Dot(transform.parent.forward, Vector3.forward) < 0.999f)
            {
                reason = "Use a positive uniform parent scale and Z-only rotation.";
                return false;
            }
        }
        reason = null;
        return true;
    }
    private static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }

    protected override void Start()
    {
        // Toggle and AdvanceSimulation can call Start early, so this guard keeps setup to a single
        // run. With an invalid route it logs and returns before placing the carriage.
        if (initialized) return;
        body = GetComponent<Rigidbody2D>();
        shape = GetComponent<Collider2D>();
        interpolation = GetComponent<InterpolatedTransform>();
        depth = transform.localPosition.z;
        // Locomotion is written directly to a kinematic body with no physics interpolation of its own.
        body.bodyType = RigidbodyType2D.Kinematic;
        body.gravityScale = 0f;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        body.useFullKinematicContacts = true;
        body.interpolation = RigidbodyInterpolation2D.None;
        isRotatingObstacle = false;
        filter.SetLayerMask(obstacleLayer);
        filter.useTriggers = false;
        initialized = true;
        current = 0;
        target = 1;
        direction = 1;
        traversing = false;
        arrivalPending = false;
        velocity = Vector2.zero;
        movementState = MovingObstacle.MovementState.Static;
        if (!IsRouteValid(out string reason)) { Debug.LogError($"[RooftopRoute] {name}: {reason}"); return; }
        position = positions[0];
        Vector2 first = positions[1] - position;
        // A first leg of (0,1) gives a heading of 90°; without faceTravelDirection the authored Z
        // rotation is kept.
        heading = faceTravelDirection ? Mathf.Atan2(first.y, first.x) * Mathf.Rad2Deg : transform.localEulerAngles.z;
        // Outside online client play, write the initial pose and clear the interpolation history so the first
        // visible frame does not blend from the prefab pose.
        if (!NetMode.PlayableOnline || !NetMode.IsClient) { WritePose(); interpolation.ForgetPreviousTransforms(); }
        previousBounds = shape.bounds;
    }

    public override void Toggle(Actor activator = null)
    {
        if (NetMode.PlayableOnline && !NetMode.IsServer) return;
        if (!initialized) Start();
        if (!IsRouteValid(out _)) return;
        // Remember who activated it.
        moveOwner = activator as Player;
        arrivalPending = false;
        // When reversed while resting on current (for example during pre-move), it heads to the
        // other neighbour. Mid-leg, the indices swap instead: current 2 heading to 3 becomes
        // current 3 heading to 2.
        if (traversing)
        {
            direction = -direction;
            if (Vector2.Distance(position, positions[current]) < 0.001f) target = current + direction;
            else { int old = current; current = target; target = old; }
            // Reversing at an end, such as sitting on waypoint 0 with the new target -1, stops the
            // carriage at once.
            if (target < 0 || target >= positions.Length) { traversing = false; movementState = MovingObstacle.MovementState.Static; return; }
        }
        else
        {
            // At rest on the last waypoint it travels back; anywhere else it travels forward.
            direction = current == positions.Length - 1 ? -1 : 1;
            target = current + direction;
        }
        traversing = true;
        velocity = Vector2.zero;
        // A non-finite or negative preMoveDur means no delay.
        wait = Finite(preMoveDur) ? Mathf.Max(0, preMoveDur) : 0;
        movementState = MovingObstacle.MovementState.PreMoving;
    }

    protected override void FixedUpdate()
    {
        AdvanceSimulation(Time.fixedDeltaTime);
    }

    /// <summary>Advances the carriage by one simulation step.</summary>
    public void AdvanceSimulation(float dt)
    {
        if (NetMode.PlayableOnline && !NetMode.IsServer) return;
        if (!initialized) Start();
        if (arrivalPending)
        {
            arrivalPending = false;
            if (!traversing) movementState = MovingObstacle.MovementState.Static;
        }
        // Zeroed each step, so every early return below reports a stationary carriage.
        velocity = Vector2.zero;
        if (!traversing || !Finite(dt) || dt <= 0 || !IsRouteValid(out _)) return;
        // Whatever part of dt the wait leaves over drives motion in the same step: a wait of 0.01
        // with dt 0.02 moves for 0.01.
        if (wait > 0)
        {
            float f = Mathf.Min(wait, dt);
            wait -= f;
            dt -= f;
            if (dt <= 0.000001f) return;
        }
        movementState = MovingObstacle.MovementState.Moving;
        Vector2 delta = positions[target] - position;
        if (faceTravelDirection && delta.sqrMagnitude > 0.000001f && !continuousSteering)
        {
            // Multiplying by direction makes a returning carriage face away from its target, so it
            // backs up. The turn-in-place below returns without moving until the heading is within
            // 0.01°.
            Vector2 travel = delta * direction;
            float desired = Mathf.Atan2(travel.y, travel.x) * Mathf.Rad2Deg;
            if (Mathf.Abs(Mathf.DeltaAngle(heading, desired)) > 0.01f)
            {
                float maximumTurn = Mathf.Min(Mathf.Clamp(Finite(turnSpeed) ? turnSpeed : 180f, 15f, 180f) * dt, 3f);
                heading = Mathf.MoveTowardsAngle(heading, desired, maximumTurn);
                WritePose();
                MaintainWorld(dt);
                return;
            }
        }
        Vector3 before = transform.position;
        float parentScale = transform.parent == null ? 1f : transform.parent.lossyScale.x;
        // Dividing by the parent's uniform scale turns the capped world distance into local units,
        // so a parent scale of 2 halves the local step.
        float worldStep = Mathf.Min(Mathf.Clamp(Finite(travelSpeed) ? travelSpeed : 0f, 0, 8) * dt, 0.18f) / parentScale;
        if (continuousSteering) AdvanceAlongRoute(worldStep);
        else position = Vector2.MoveTowards(position, positions[target], worldStep);
        if (continuousSteering && faceTravelDirection)
        {
            // Fraction of the current leg already covered, used to blend from the bend heading at
            // current to the one at target. Once the end is reached (traversing false), the end
            // waypoint's heading is held.
            float leg = Vector2.Distance(positions[current], position) / Mathf.Max(0.0001f, Vector2.Distance(positions[current], positions[target]));
            float desired = traversing ? Mathf.LerpAngle(WaypointHeading(current), WaypointHeading(target), leg) : WaypointHeading(current);
            heading = Mathf.MoveTowardsAngle(heading, desired, Mathf.Min(Mathf.Clamp(Finite(turnSpeed) ? turnSpeed : 180f, 15f, 180f) * dt, 3f));
        }
        WritePose();
        // World units per second, taken from the transform change, so turn-only steps report zero.
        velocity = ((Vector2)(transform.position - before)) / dt;
        if (!continuousSteering && (position - positions[target]).sqrMagnitude < 0.000001f)
        {
            current = target;
            int next = current + direction;
            if (next < 0 || next >= positions.Length) { traversing = false; arrivalPending = true; }
            else target = next;
        }
        MaintainWorld(dt);
    }

    private void AdvanceAlongRoute(float remaining)
    {
        // Carries leftover distance across waypoints so bends cost no stop: with 0.18 remaining
        // and 0.05 to the target, the carriage reaches it and moves 0.13 along the next leg. The
        // guard bounds the loop to one pass per waypoint.
        for (int guard = 0; guard < positions.Length && traversing && remaining > 0.000001f; guard++)
        {
            float leg = Vector2.Distance(position, positions[target]);
            if (leg > remaining) { position = Vector2.MoveTowards(position, positions[target], remaining); return; }
            position = positions[target];
            remaining -= leg;
            current = target;
            int next = current + direction;
            if (next < 0 || next >= positions.Length) { traversing = false; arrivalPending = true; }
            else target = next;
        }
    }
    private float WaypointHeading(int index)
    {
        int before = index - 1, after = index + 1;
        // Raw, unnormalised leg vectors, so a longer leg weighs more. Incoming (1,0) plus outgoing
        // (0,1) gives 45°; at an end only one vector exists, and if the two cancel the outgoing
        // one is used.
        Vector2 incoming = before >= 0 && before < positions.Length ? positions[index] - positions[before] : Vector2.zero;
        Vector2 outgoing = after >= 0 && after < positions.Length ? positions[after] - positions[index] : Vector2.zero;
        Vector2 combined = incoming + outgoing;
        if (combined.sqrMagnitude < 0.000001f) combined = outgoing.sqrMagnitude > 0.000001f ? outgoing : incoming;
        return Mathf.Atan2(combined.y, combined.x) * Mathf.Rad2Deg;
    }

    private void WritePose()
    {
        Vector3 local = new Vector3(position.x, position.y, depth);
        Vector3 world = transform.parent == null ? local : transform.parent.TransformPoint(local);
        // The body takes the world Z angle, so the parent's rotation is included; both body and
        // transform get the same position.
        transform.localRotation = Quaternion.Euler(0f, 0f, heading);
        body.rotation = transform.eulerAngles.z;
        body.position = world;
        transform.position = world;
    }

    private void MaintainWorld(float dt)
    {
        // A zero layer mask skips the overlap query entirely. Overlaps beyond the 32-slot buffer
        // are not returned.
        if (obstacleLayer.value != 0)
        {
            int count = Physics2D.OverlapCollider(shape, filter, overlaps);
            for (int i = 0; i < count; i++)
            {
                if (overlaps[i] != null && overlaps[i].CompareTag("InteractiveObstacle"))
                {
                    overlaps[i].GetComponent<InteractiveObstacle>()?.Interact(velocity);
                }
            }
        }
        if (Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null)
        {
            Singleton<LevelManager>.Instance.level.UpdateObstacles();
            rescan -= dt;
            // The graph rescans at most every 0.15 s while moving, plus on the step where travel
            // ends; the countdown only runs while a level exists.
            if (rescanPathsAfterMoving && (rescan <= 0 || !traversing))
            {
                Bounds bounds = previousBounds; bounds.Encapsulate(shape.bounds);
                Singleton<LevelManager>.Instance.RescanGraphArea(bounds, true, false);
                previousBounds = shape.bounds; rescan = 0.15f;
            }
        }
        if (Singleton<CellManager>.InstanceExists)
        {
            Singleton<CellManager>.Instance.ExtinguishCellsTouchingCollider2D(shape, false);
        }
    }

    public override void ApplyOnlineTogglePresentation(Actor activator, uint serverTick) { }
    /// <summary>
    /// Clients set only the state, which Update uses to start or stop the loop sound.
    /// </summary>
    public override void ApplyOnlinePresentedMotion(bool moving, double renderServerTick)
    {
        movementState = moving ? MovingObstacle.MovementState.Moving : MovingObstacle.MovementState.Static;
    }

    protected override void Update()
    {
        if (NetMode.IsServer || !Singleton<AudioManager>.InstanceExists) return;
        // PreMoving counts as moving, so the loop starts during the wait and the stop sound plays
        // once when the state leaves both.
        bool moving = movementState == MovingObstacle.MovementState.Moving || movementState == MovingObstacle.MovementState.PreMoving;
        // One transform-following loop covers pre-move and travel; its validity keeps it from being started or
        // stopped repeatedly.
        if (moving && !loop.isValid()) loop = Singleton<AudioManager>.Instance.PlayLooping(movingSoundEventName, transform);
        else if (!moving && loop.isValid())
        {
            Singleton<AudioManager>.Instance.StopLooping(loop, true);
            loop = default;
            if (!string.IsNullOrEmpty(stopSoundEventName)) Singleton<AudioManager>.Instance.PlayOneShotAt(stopSoundEventName, transform.position);
        }
    }
    private void OnDisable()
    {
        // Stop the loop so disabling the carriage or leaving the level does not leave it playing.
        if (loop.isValid() && Singleton<AudioManager>.InstanceExists) Singleton<AudioManager>.Instance.StopLooping(loop, true);
        loop = default;
        // Clears velocity so a disabled carriage does not report motion.
        velocity = Vector2.zero;
    }
}
