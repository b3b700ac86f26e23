/*
 * Moves a kinematic load collider along a route of points in the parent's local XY plane. It
 * rejects routes whose points go beyond the reach or whose segments pass within 6 units of the
 * parent origin. On the authoritative side, FixedUpdate calls AdvanceSimulation, which uses up the
 * start and endpoint waits, steps toward the destination by at most 0.18 world units per tick, and
 * writes the pose to both the rigidbody and the transform. It then pushes interactive obstacles,
 * refreshes level obstacles and path graphs, and extinguishes cells under the load. Off the
 * server, Update drives looping audio from movementState, and LateUpdate poses the jib, trolley,
 * load sway and cables from the current local position.
 */
using System;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Deterministic rooftop crane head. Waypoints are relative to the prefab root, while
/// the rig (jib/trolley/load/cables) is visual-only. Gameplay is the kinematic box on the load.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(-15)]
[RequireComponent(typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(InterpolatedTransform))]
public sealed class Rooftop5CraneObstacle : MovingObstacle
{
    /// <summary>
    /// At an end of the route, PingPong reverses direction and Loop wraps to the other end. OneShot
    /// sets Completed and stops at the first end it reaches.
    /// </summary>
    public enum RouteMode
    {
        PingPong,
        Loop,
        OneShot
    }

    [Header("Crane route — relative to prefab root")]
    [Tooltip("Pause/resume in place, including the remaining delay. Collision stays enabled.")]
    public bool movementEnabled = true;
    /// <summary>
    /// AdvanceSimulation clamps this to 0–8 again and caps each tick's step at min(speed × dt,
    /// 0.18). At speed 2 with a 0.02 s tick the step is 0.04; at speed 8 with a 0.05 s tick, 0.4 is
    /// capped to 0.18.
    /// </summary>
    [Tooltip("World units/second; zero pauses. Maximum world step is 0.18 m.")]
    [Range(0f, 8f)] public float speed = 2f;
    [Min(0f)] public float startDelay = 1f;
    [Min(0f)] public float endpointWait = 1f;
    public RouteMode mode = RouteMode.PingPong;
    public bool reversePath;
    /// <summary>
    /// ResetRoute clamps this into 0..PointCount-1.
    /// </summary>
    [Min(0)] public int startingWaypoint;

    public Vector2 startPoint = new Vector2(7f, -4f);
    public Vector2 endPoint = new Vector2(7f, 4f);
    /// <summary>
    /// Used only when there are two or more entries. With zero or one entry, PointCount is 2 and
    /// GetPoint falls back to startPoint and endPoint.
    /// </summary>
    [Tooltip("Optional: two or more entries replace Start/End. Each wait is added to Endpoint Wait.")]
    public Waypoint[] waypoints = Array.Empty<Waypoint>();
    /// <summary>
    /// IsRouteValid raises values below 6 to 6 and uses 10.5 when the value is not finite.
    /// </summary>
    [Tooltip("The jib reaches 10.5 m; keep the complete route outside the 6 m mast/load clearance.")]
    [Min(ClearanceRadius)] public float maximumReach = 10.5f;

    [Header("Cosmetic rig (no gameplay colliders)")]
    public Transform jib;
    public Transform trolley;
    public Transform loadVisual;
    public Transform spreader;
    public Transform[] cables = Array.Empty<Transform>();
    public bool swingEnabled = true;
    [Range(0f, 2f)] public float swingDegrees = 1.2f;
    [Range(0.1f, 2f)] public float swingFrequency = 0.65f;
    [Range(0.01f, 1f)] public float swingDamping = 0.25f;

    private const float ClearanceRadius = 6f;
    private const float MaximumStep = 0.18f;
    /// <summary>
    /// Reused buffer for overlap queries, so at most 16 overlapping colliders are handled per tick.
    /// </summary>
    private readonly Collider2D[] overlaps = new Collider2D[16];
    private Rigidbody2D body;
    private Collider2D loadCollider;
    private InterpolatedTransform interpolation;
    /// <summary>
    /// Position in the route root's local XY plane, not in world space.
    /// </summary>
    private Vector2 simulationPosition;
    /// <summary>
    /// Local z captured at Start and reused for every route point, so the whole route stays at one
    /// depth.
    /// </summary>
    private float localDepth;
    private float waitRemaining;
    private int destination;
    /// <summary>
    /// +1 or -1; PingPong flips it at either end.
    /// </summary>
    private int direction;
    private bool initialized;
    /// <summary>
    /// Throttles graph rescans to at most one per 0.15 s of moving time.
    /// </summary>
    private float rescanCountdown;
    /// <summary>
    /// Load bounds at the last rescan. They are merged with the current bounds so the rescan covers
    /// both the vacated area and the newly occupied area.
    /// </summary>
    private Bounds previousBounds;
    /// <summary>
    /// Smoothed sway strength in 0..1, driven by speed in PresentRig.
    /// </summary>
    private float swingEnvelope;
    private FMOD.Studio.EventInstance loopSound;
    private ContactFilter2D contactFilter;

    public bool Completed { get; private set; }
    public int CurrentWaypoint { get; private set; }
    public float RemainingWait => waitRemaining;
    public int PointCount => waypoints != null && waypoints.Length >= 2 ? waypoints.Length : 2;
    public Transform RouteRoot => transform.parent;

    public Vector2 GetPoint(int index)
    {
        // Out-of-range indices are clamped. With two points, index 5 becomes 1 and returns
        // endPoint.
        index = Mathf.Clamp(index, 0, PointCount - 1);
        return waypoints != null && waypoints.Length >= 2 ? waypoints[index].position : index == 0 ? startPoint : endPoint;
    }

    public Vector3 WorldPoint(Vector2 point)
    {
        var local = new Vector3(point.x, point.y, localDepth);
        // Without a parent, the local point is used directly as the world position.
        return RouteRoot != null ? RouteRoot.TransformPoint(local) : local;
    }

    static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    static float NonNegative(float f) => Finite(f) ? Mathf.Max(0f, f) : 0f;

    /// <summary>
    /// Finds the point on segment from→to closest to the origin and requires it to be at least 6
    /// away. For (7,-4)→(7,4): edge (0,8), dot = -32, t = 32/64 = 0.5, so the closest point is
    /// (7,0) with length 7, which clears. A zero-length segment tests only its start.
    /// </summary>
    static bool ClearsMast(Vector2 from, Vector2 to)
    {
        var edge = to - from;
        var t = edge.sqrMagnitude <= .000001f ? 0f : Mathf.Clamp01(-Vector2.Dot(from, edge) / edge.sqrMagnitude);
        return (from + edge * t).magnitude >= ClearanceRadius;
    }

    /// <summary>Same data the validator and sim share: every edge remains outside the mast radius.</summary>
    public bool IsRouteValid(out string reason)
    {
        if (PointCount > 64) { reason = "Use at most 64 waypoints."; return false; }
        if (RouteRoot != null)
        {
            var s = RouteRoot.lossyScale;
            // The checks require scale that is finite, positive and equal on all axes, and a
            // forward axis that stays on world +Z, so only rotation about Z passes.
            if (!Finite(s.x) || !Finite(s.y) || !Finite(s.z) || s.x <= 0f || !Mathf.Approximately(s.x, s.y) || !Mathf.Approximately(s.x, s.z) || Vector3.Dot(RouteRoot.forward, Vector3.forward) < .999f)
            { reason = "Use positive uniform root scale and Z-only rotation (SOLVEDEX's XY plane)."; return false; }
        }
        var reach = Finite(maximumReach) ? Mathf.Max(ClearanceRadius, maximumReach) : 10.5f;
        for (var i = 0; i < PointCount; i++)
        {
            var p = GetPoint(i);
            if (!Finite(p.x) || !Finite(p.y)) { reason = "A waypoint is not finite."; return false; }
            if (p.magnitude > reach) { reason = "A waypoint is beyond the jib reach."; return false; }
            var next = i + 1;
            // Non-loop routes stop at the last point. Loop also checks the closing segment back to
            // index 0, which it actually travels.
            if (next == PointCount)
            {
                if (mode != RouteMode.Loop) break;
                next = 0;
            }
            var other = GetPoint(next);
            if (!Finite(other.x) || !Finite(other.y)) { reason = "A waypoint is not finite."; return false; }
            if (!ClearsMast(p, other)) { reason = "A segment enters the 6 m mast/load clearance circle."; return false; }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Caches components and forces a kinematic, gravity-free body with continuous detection, full
    /// kinematic contacts and no rigidbody interpolation. AdvanceSimulation calls this itself if it
    /// ticks before Start has run.
    /// </summary>
    protected override void Start()
    {
        body = GetComponent<Rigidbody2D>();
        loadCollider = GetComponent<Collider2D>();
        interpolation = GetComponent<InterpolatedTransform>();
        localDepth = transform.localPosition.z;
        isRotatingObstacle = false;
        body.bodyType = RigidbodyType2D.Kinematic;
        body.gravityScale = 0f;
        body.useFullKinematicContacts = true;
        body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
        body.interpolation = RigidbodyInterpolation2D.None;
        // Seeds the first rescan area with the load's starting bounds.
        previousBounds = loadCollider.bounds;
        contactFilter.SetLayerMask(obstacleLayer);
        contactFilter.useTriggers = false;
        ResetRoute();
    }

    [ContextMenu("Restart route")]
    public void ResetRoute()
    {
        // Online clients keep their route state untouched; only the authoritative side runs the
        // route.
        if (NetMode.PlayableOnline && NetMode.IsClient) return;
        CurrentWaypoint = Mathf.Clamp(startingWaypoint, 0, PointCount - 1);
        direction = reversePath ? -1 : 1;
        destination = CurrentWaypoint;
        Completed = false;
        waitRemaining = NonNegative(startDelay);
        simulationPosition = GetPoint(CurrentWaypoint);
        velocity = Vector2.zero;
        movementState = MovementState.Static;
        // Set before the validity check, so an invalid route does not rerun Start on every tick;
        // the pose is simply left where it is.
        initialized = true;
        if (!IsRouteValid(out _)) return;
        WritePose(simulationPosition);
        if (interpolation != null) interpolation.ForgetPreviousTransforms();
        // Picks the first target from the starting waypoint. In OneShot, starting at the last
        // index (or at 0 with reversePath) marks the route Completed at once.
        ChooseNextDestination();
    }

    bool ChooseNextDestination()
    {
        // PingPong with 3 points at index 2 going +1: next is 3, direction becomes -1, next is 1.
        // Loop wraps 3 to 0 and -1 to PointCount-1.
        var next = CurrentWaypoint + direction;
        if (next < 0 || next >= PointCount)
        {
            if (mode == RouteMode.OneShot) { Completed = true; return false; }
            if (mode == RouteMode.PingPong) { direction = -direction; next = CurrentWaypoint + direction; }
            else next = next < 0 ? PointCount - 1 : 0;
        }
        destination = next;
        return true;
    }

    void WritePose(Vector2 point)
    {
        var world = WorldPoint(point);
        // Sets both the body and the transform, so physics queries and this frame's rendering
        // agree on the pose.
        if (body != null) body.position = world;
        transform.position = world;
    }

    protected override void FixedUpdate() => AdvanceSimulation(Time.fixedDeltaTime);

    /// <summary>Deterministic owner tick.</summary>
    public void AdvanceSimulation(float deltaTime)
    {
        if (NetMode.PlayableOnline && NetMode.IsClient) return;
        if (!initialized) Start();
        velocity = Vector2.zero;
        movementState = MovementState.Static;
        // Velocity and state are cleared first, so paused, finished or waiting ticks report
        // Static.
        if (!movementEnabled || Completed || !Finite(deltaTime) || deltaTime <= 0f) return;
        // Keeps the full tick length. Velocity is divided by it even when part of the tick went to
        // waiting: with a 0.02 s tick and 0.01 s of wait left, the movement over 0.01 s is divided
        // by 0.02.
        float remainingStepTime = deltaTime;
        var worldSpeed = Mathf.Clamp(NonNegative(speed), 0f, 8f);
        if (worldSpeed <= 0f || !IsRouteValid(out _)) return;
        // Catches stale indices after the waypoint array shrinks and restarts the route.
        if (destination >= PointCount || CurrentWaypoint >= PointCount) { ResetRoute(); return; }
        // Skips the tick if the current position to the destination would cross the clearance
        // circle.
        if (!ClearsMast(simulationPosition, GetPoint(destination))) return; // defence in depth
        if (waitRemaining > 0f)
        {
            // The wait takes time from this tick first. Only time left over, above a tiny epsilon,
            // is spent moving.
            float waitStep = Mathf.Min(deltaTime, waitRemaining);
            waitRemaining -= waitStep;
            deltaTime -= waitStep;
            if (deltaTime <= .000001f) return;
        }
        var previousWorld = WorldPoint(simulationPosition);
        // Bounded by PointCount, so a run of coincident points cannot loop without end.
        for (var consumed = 0; consumed < PointCount; consumed++)
        {
            var target = GetPoint(destination);
            var targetWorld = WorldPoint(target);
            // Distance is measured in world space, and step / distance is applied as a local lerp
            // fraction. Under uniform root scale this moves exactly step world units.
            var distance = Vector2.Distance(previousWorld, targetWorld);
            if (distance > .0001f)
            {
                var step = Mathf.Min(worldSpeed * deltaTime, MaximumStep);
                simulationPosition = Vector2.Lerp(simulationPosition, target, Mathf.Min(1f, step / distance));
                WritePose(simulationPosition);
                velocity = ((Vector2)WorldPoint(simulationPosition) - (Vector2)previousWorld) / remainingStepTime;
                movementState = MovementState.Moving;
                // A partial step ends the tick; reaching the target falls through to arrival.
                if (step < distance) break;
            }
            CurrentWaypoint = destination;
            waitRemaining = NonNegative(endpointWait);
            // A per-waypoint wait is added on top of endpointWait.
            if (waypoints != null && waypoints.Length >= 2) waitRemaining += NonNegative(waypoints[CurrentWaypoint].waitTime);
            // Moves on to another segment in the same tick only when there is no wait and this
            // segment had zero length. Time left after reaching a real point is not carried over.
            if (!ChooseNextDestination() || waitRemaining > 0f || distance > .0001f) break;
        }
        // Side effects run only on ticks where the load actually moved.
        if (velocity.sqrMagnitude > 0f) MaintainWorld(deltaTime);
    }

    void MaintainWorld(float deltaTime)
    {
        if (obstacleLayer != 0)
        {
            var count = Physics2D.OverlapCollider(loadCollider, contactFilter, overlaps);
            for (var i = 0; i < count; i++)
            {
                var other = overlaps[i];
                // Only colliders tagged InteractiveObstacle receive the load's velocity.
                if (other == null || !other.CompareTag("InteractiveObstacle")) continue;
                var interactive = other.GetComponent<InteractiveObstacle>();
                if (interactive != null) interactive.Interact(velocity);
            }
        }
        if (Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null)
        {
            Singleton<LevelManager>.Instance.level.UpdateObstacles();
            rescanCountdown -= deltaTime;
            // Rescans the merged old and new bounds, then waits 0.15 s of moving time before the
            // next rescan.
            if (rescanPathsAfterMoving && rescanCountdown <= 0f)
            {
                var rescan = previousBounds;
                rescan.Encapsulate(loadCollider.bounds);
                Singleton<LevelManager>.Instance.RescanGraphArea(rescan, true, false);
                previousBounds = loadCollider.bounds;
                rescanCountdown = .15f;
            }
        }
        if (Singleton<CellManager>.InstanceExists)
            Singleton<CellManager>.Instance.ExtinguishCellsTouchingCollider2D(loadCollider, false);
    }

    public override void Toggle(Actor activator = null)
    {
        if (NetMode.PlayableOnline && NetMode.IsClient) return;
        // Pausing keeps waitRemaining, because AdvanceSimulation returns before consuming any
        // wait.
        movementEnabled = !movementEnabled;
        moveOwner = activator as Player;
    }

    public override void ApplyOnlineTogglePresentation(Actor activator, uint serverTick) { }
    /// <summary>
    /// Clients take movementState from presented motion, so Update's audio also follows motion
    /// there.
    /// </summary>
    public override void ApplyOnlinePresentedMotion(bool frameMoving, double renderServerTick) => movementState = frameMoving ? MovementState.Moving : MovementState.Static;
    protected override void Update()
    {
        if (NetMode.IsServer || !Singleton<AudioManager>.InstanceExists) return;
        var moving = movementState == MovementState.Moving;
        // Starts the loop when motion begins. When motion ends, it stops the loop, clears the
        // handle so the next move creates a new instance, and plays the optional stop sound.
        if (moving && !loopSound.isValid()) loopSound = Singleton<AudioManager>.Instance.PlayLooping(movingSoundEventName, transform);
        else if (!moving && loopSound.isValid())
        {
            Singleton<AudioManager>.Instance.StopLooping(loopSound, true);
            loopSound = default;
            if (!string.IsNullOrEmpty(stopSoundEventName)) Singleton<AudioManager>.Instance.PlayOneShotAt(stopSoundEventName, transform.position);
        }
    }

    private void LateUpdate()
    {
        // Render interpolated state without writing authoritative root state.
        if (!NetMode.IsServer) PresentRig(Time.deltaTime, Time.time);
    }

    public void PresentRig(float deltaTime, float time)
    {
        var local = transform.localPosition;
        // The jib angle and trolley radius come from the local XY position. (7,0) gives 0° and
        // radius 7; (0,7) gives 90°.
        var jibAngle = Mathf.Atan2(local.y, local.x) * Mathf.Rad2Deg;
        var radius = new Vector2(local.x, local.y).magnitude;
        if (jib != null) jib.localRotation = Quaternion.Euler(0f, 0f, jibAngle);
        if (trolley != null) trolley.localPosition = new Vector3(radius, 0f, 0.25f);
        // Sway demand reaches full strength at 2 units/s or faster.
        var demand = swingEnabled ? Mathf.Clamp01(velocity.magnitude / 2f) : 0f;
        var damping = Mathf.Max(.01f, NonNegative(swingDamping));
        // Frame-rate-independent smoothing. With damping 0.25 and a 0.25 s frame, the envelope
        // moves 1 - e^-1 ≈ 63% toward demand.
        swingEnvelope = Mathf.Lerp(swingEnvelope, demand, 1f - Mathf.Exp(-Mathf.Max(0f, deltaTime) / damping));
        var sway = Mathf.Sin(time * Mathf.PI * 2f * Mathf.Clamp(NonNegative(swingFrequency), .1f, 2f)) * Mathf.Clamp(NonNegative(swingDegrees), 0f, 2f) * swingEnvelope;
        if (loadVisual != null) loadVisual.localRotation = Quaternion.Euler(sway, sway * .35f, 0f);
        if (spreader != null) spreader.localRotation = loadVisual != null ? loadVisual.localRotation : Quaternion.identity;
        if (cables == null || trolley == null || spreader == null) return;
        for (var i = 0; i < cables.Length; i++)
        {
            var cable = cables[i];
            if (cable == null) continue;
            // Even-indexed cables hang on the -0.22 side and odd-indexed ones on +0.22.
            var side = i % 2 == 0 ? -.22f : .22f;
            var from = trolley.TransformPoint(new Vector3(0f, side, .5f));
            var to = spreader.TransformPoint(new Vector3(0f, side, -4.65f));
            var delta = to - from;
            cable.position = from;
            // Points the cable's local -Z from the trolley anchor toward the spreader anchor.
            cable.rotation = Quaternion.FromToRotation(Vector3.back, delta);
            var parentScale = cable.parent != null ? cable.parent.lossyScale : Vector3.one;
            var scaleZ = Mathf.Max(.0001f, Mathf.Abs(parentScale.z));
            // Divides by the parent's z scale, so the inherited scale times this local z scale
            // equals the anchor distance.
            cable.localScale = new Vector3(1f, 1f, delta.magnitude / scaleZ);
        }
    }

    private void OnDisable()
    {
        // Clears motion and releases the looping sound so a disabled crane stays silent and
        // reports Static.
        velocity = Vector2.zero;
        movementState = MovementState.Static;
        if (loopSound.isValid() && Singleton<AudioManager>.InstanceExists) Singleton<AudioManager>.Instance.StopLooping(loopSound, true);
        loopSound = default;
    }

    /// <summary>
    /// One route point in root-local XY, plus an extra wait added to endpointWait on arrival.
    /// </summary>
    [Serializable]
    public struct Waypoint
    {
        public Vector2 position;
        [Min(0f)] public float waitTime;
    }
}
