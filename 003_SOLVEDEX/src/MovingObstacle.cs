/*
 * Drives a 2D obstacle that either spins continuously or travels between authored waypoints,
 * optionally as a spring that returns on its own after reaching its second waypoint. Toggle is the
 * entry point: it advances the rotation-speed schedule, flips the spin direction, or sets a new
 * start/target pair and puts the obstacle into PreMoving. FixedUpdate then steps movePercent
 * through PreMoving, SpringPausing and Moving until the obstacle lands and goes Static. While
 * translating it pushes overlapping interactive obstacles, extinguishes touching cells and
 * periodically rescans the pathfinding graph over the swept bounds, while Update drives the
 * looping audio. On online clients FixedUpdate does nothing, and the ApplyOnline methods rebuild
 * the same state from server ticks and presented positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using FMODUnity;
using UnityEngine;

public class MovingObstacle : MonoBehaviour
{
    private static float updateError = 0.25f;

    /// <summary>
    /// Seconds between pathfinding rescans. Start overwrites this per platform, and because the
    /// field is static, the value written by the most recently started instance applies to every
    /// instance.
    /// </summary>
    private static float scanRate = 0.15f;

    [Header("Moving Obstacle Behaviour")]
    [SerializeField]
    private bool isSpring;

    public bool isRotatingObstacle;

    public bool randomizedStart;

    public bool isRotatingClockwise = true;

    private Collider2D[] touchingFires = new Collider2D[32];

    [Header("Movement")]
    [SerializeField]
    protected int posIndex;

    public Vector2[] positions;

    /// <summary>
    /// startPos and targetPos are the lerp endpoints of the current course, and
    /// ToggleTargetPosition rewrites both.
    /// </summary>
    private Vector2 startPos;

    protected Vector2 targetPos;

    /// <summary>
    /// Local z captured at Start. Writing a Vector2 to localPosition zeroes z, so FixedUpdate adds
    /// this back after each write.
    /// </summary>
    private float zPos;

    /// <summary>
    /// World position from the previous physics step, used to derive velocity by finite difference.
    /// </summary>
    private Vector2 lastPos;

    public Vector2 velocity;

    /// <summary>
    /// Reference velocity state that Mathf.SmoothDamp carries between steps while easing
    /// rotatingDur.
    /// </summary>
    private float angularVelocityAcceleration;

    private Transform obstacleTransform;

    private Collider2D collider;

    private Vector2 colliderSize;

    /// <summary>
    /// True when a toggle arrived mid-course and sent the obstacle back toward the previous
    /// waypoint. It selects EaseIn instead of EaseOut, and it is cleared on landing.
    /// </summary>
    private bool reverse;

    [SerializeField]
    private float movePercent;

    /// <summary>
    /// Only produces a warning in WarnIfRotatingDurationIsBelowTheAuthoringFloor, and no duration
    /// is clamped to it.
    /// </summary>
    public const float MinimumAuthoredRotatingDurationSeconds = 0.5f;

    /// <summary>
    /// Rotation periods in seconds. When there is more than one entry, each Toggle advances
    /// posIndex cyclically through them instead of reversing direction.
    /// </summary>
    public float[] rotatingDurations;

    [Header("Speed")]
    public float moveDur = 0.5f;

    public float springPauseDur = 0.25f;

    public float rotatingDur = 4f;

    public float springWindBackDur = 2f;

    public float preMoveDur = 0.35f;

    private float flashDuration = 0.6f;

    public bool rescanPathsAfterMoving = true;

    [Header("State")]
    public MovementState movementState;

    private bool isSpringingBack;

    private float toggleTimestamp;

    public Player moveOwner;

    public bool rescanInQuadrants;

    private float scanTimer;

    private Bounds newBounds;

    private Bounds prevBounds;

    private Queue<Bounds> boundsQueue;

    private Color initColor;

    private Color activatorColor;

    private Renderer[] renderers;

    private IEnumerator flashRoutine;

    [Header("Audio")]
    [SerializeField]
    private AnimationCurve audioCurve;

    public string movingSoundEventName = "event:/environment/moving_obstacle";

    public string stopSoundEventName = "event:/environment/moving_obstacle_stop";

    private FMOD.Studio.EventInstance movingSound;

    private bool hasReachedEndAudio;

    [Header("PFX")]
    public GameObject[] speedTrailPFX;

    [Header("Collisions")]
    [Tooltip("Opt into contact kills. Use moving-only contact for cargo; leave contact kills off for push rams.")]
    public bool lethalOnContact;

    [Tooltip("Contact kills require actual translation; idle, pre-move and paused cargo are safe to touch.")]
    public bool lethalOnlyWhileMoving;

    public LayerMask obstacleLayer;

    private Collider2D[] overlappingColliders = new Collider2D[16];

    private ContactFilter2D contactFilter2D;

    private bool onlinePresentationFrameKnown;
    private bool onlinePresentationFrameMoving;
    private bool onlinePresentationPreMovePending;
    private bool onlinePresentationSpringPausePending;
    private bool onlinePresentationFailureReported;
    private SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.CourseTimeline onlineCourse;

    /// <summary>
    /// The threshold is on squared speed, so 1e-6 means more than 0.001 units per second. PreMoving
    /// and SpringPausing set velocity to zero, so they never count.
    /// </summary>
    public bool IsActuallyMoving {
        get {
            return movementState == MovementState.Moving && velocity.sqrMagnitude > 1e-6f;
        }
    }

    /// <summary>
    /// With lethalOnlyWhileMoving off, a lethal obstacle kills even while Static. With it on, kills
    /// happen only while IsActuallyMoving is true.
    /// </summary>
    public bool HasLethalContact {
        get {
            return lethalOnContact && (!lethalOnlyWhileMoving || IsActuallyMoving);
        }
    }

    /// <summary>
    /// Converts the rotation period to radians per second. For example, rotatingDur 4 gives 90
    /// degrees per second, which is about 1.571 rad/s.
    /// </summary>
    public float angularVelocity => (360/ rotatingDur) * Mathf.Deg2Rad;

    /// <summary>
    /// Takes the smallest of rotatingDur and every scheduled duration, and logs only when that
    /// minimum is below the 0.5 s floor. For example, durations {2, 0.4} log 0.4 and 900 degrees
    /// per second, and nothing is changed.
    /// </summary>
    private void WarnIfRotatingDurationIsBelowTheAuthoringFloor()
    {
        if (!isRotatingObstacle)
            return;

        float effectiveDuration = rotatingDur;
        if (rotatingDurations != null)
        {
            for (int index = 0; index < rotatingDurations.Length; index++)
            {
                if (rotatingDurations[index] < effectiveDuration)
                    effectiveDuration = rotatingDurations[index];
            }
        }

        if (effectiveDuration >= MinimumAuthoredRotatingDurationSeconds)
            return;

        Debug.LogWarning(
            "[SOLVEDEXNet] ROTATING_OBSTACLE_DURATION_BELOW_FLOOR" +
            " name=" + gameObject.name +
            " scene=" + gameObject.scene.name +
            " rotatingDur=" + rotatingDur +
            " plusPetiteDuree=" + effectiveDuration +
            " plancher=" + MinimumAuthoredRotatingDurationSeconds +
            " degPerSeconde=" + (effectiveDuration > 0 ? 360 / effectiveDuration : float.PositiveInfinity) +
            " verdict=autorat session=continuing");
    }

    /// <summary>
    /// Needs a Collider2D and at least one child Renderer. A randomized start also needs at least
    /// two positions and an InterpolatedTransform component.
    /// </summary>
    protected virtual void Start()
    {
        obstacleTransform = transform;
        posIndex = 0;
        collider = GetComponent<Collider2D>();
        colliderSize = collider.bounds.size;
        zPos = obstacleTransform.localPosition.z;
        reverse = false;
        isSpringingBack = false;

        contactFilter2D.SetLayerMask(obstacleLayer);
        contactFilter2D.useTriggers = false;

        // On a coin flip above 0.5 the obstacle starts at waypoint 1. prevBounds is taken before
        // the jump so that the first rescan also covers the spot it left, and the interpolation
        // history is cleared after the teleport.
        if (randomizedStart && NetRoster.RoundValue() > 0.5f)
        {
            posIndex = 1;
            prevBounds = collider.bounds;
            obstacleTransform.localPosition = (Vector3)positions[posIndex];
            GetComponent<InterpolatedTransform>().ForgetPreviousTransforms();
        }

        lastPos = obstacleTransform.position;
        renderers = GetComponentsInChildren<Renderer>();
        initColor = renderers[0].material.color;
        // A spring needs exactly two waypoints, because its auto-return is tied to reaching index
        // 1. Any other count turns it into a plain mover.
        if (isSpring && positions.Length != 2)
        {
            Debug.LogWarning("Moving obstacle" + gameObject.name + "' is spring' but has " + positions.Length + " positions when it should have 2");
            isSpring = false;
        }
        // posIndex is 0 or 1 here, depending on the randomized start, so the first scheduled
        // period matches it.
        if(isRotatingObstacle && rotatingDurations != null && rotatingDurations.Length > 1)
        {
            rotatingDur = rotatingDurations[posIndex];
        }
        WarnIfRotatingDurationIsBelowTheAuthoringFloor();

        if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch)
        {
            scanRate = 0.5f;
            if (isRotatingObstacle)
            {
                scanRate = 0.75f;
            }
        }
        else
        {
            scanRate = 0.15f;
        }
        if(rescanInQuadrants)
        {
            // The queue exists only in quadrant mode, and Update and UpdatePaths touch it only
            // under the same flag.
            boundsQueue = new Queue<Bounds>(4);
        }
    }

    /// <summary>
    /// Runs the looping move sound and drains quadrant rescans. While Static or SpringPausing the
    /// sound is stopped and the rest of the method is skipped, including the queue drain, while
    /// PreMoving still plays the sound.
    /// </summary>
    protected virtual void Update()
    {
        if (movementState == MovementState.Static || movementState == MovementState.SpringPausing)
        {
            if(movingSound.isValid())
            {
                Singleton<AudioManager>.Instance.StopLooping(movingSound, true);
            }
            return;
        }

        if(!movingSound.isValid())
        {
            movingSound = Singleton<AudioManager>.Instance.PlayLooping(movingSoundEventName, this.transform);
        }

        // Fires once per toggle, because Toggle resets hasReachedEndAudio. OnReachedTarget runs
        // here at 90% progress, before FixedUpdate actually lands the obstacle.
        if(movePercent > 0.9f && !hasReachedEndAudio)
        {
            OnReachedTarget();
            hasReachedEndAudio = true;
            Singleton<AudioManager>.Instance.PlayOneShotAt(stopSoundEventName, transform.position);
        }

        if(isRotatingObstacle)
        {
            // The parameter is vel times (dot + 1). The dot of local up with world up ranges from
            // -1 to 1, so the value runs from 0 when upside down to 2 times vel when upright. For
            // rotatingDur 4, vel is about 0.063.
            float vel = (angularVelocity / 25);
            Singleton<AudioManager>.Instance.SetEventInstanceParameter(movingSound, "velocity", Vector2.Dot(obstacleTransform.up, Vector2.up) * vel + vel);
        }
        else
        {
            // After the pre-move phase, the curve is sampled by the fraction of moveDur elapsed.
            // During pre-move, a QuartIn ramp to 0.8 is used instead: with preMoveDur 0.35, at
            // 0.175 s the value is 0.5^4 × 0.8 = 0.05.
            var lerpVal = audioCurve.Evaluate((Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) - preMoveDur) / moveDur);
            if(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) < preMoveDur)
            {
                lerpVal = Easing.QuartIn(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) / preMoveDur) * 0.8f;
            }
            Singleton<AudioManager>.Instance.SetEventInstanceParameter(movingSound, "velocity", lerpVal);
        }


        // Only one queued quadrant is rescanned per frame, which spreads the graph update cost.
        if (rescanInQuadrants && boundsQueue.Count > 0)
        {
            Singleton<LevelManager>.Instance.RescanGraphArea(boundsQueue.Dequeue(), true, true);
        }
    }

    protected virtual void FixedUpdate()
    {
        // Online clients never simulate movement here; their state comes from the ApplyOnline
        // methods.
        if (NetMode.PlayableOnline && NetMode.IsClient) return;
        // ROTATING OBSTACLES
        if(isRotatingObstacle)
        {
            // Rotating obstacles report Moving at all times, so Update keeps their sound playing.
            movementState = MovementState.Moving;
            if (rotatingDurations != null && rotatingDurations.Length > 1)
            {
                // A shorter rotatingDur means faster spin. Slowing to a longer scheduled period is
                // eased over about 0.5 s, while speeding up snaps straight to the new period.
                if(rotatingDur < rotatingDurations[posIndex])
                {
                    rotatingDur = Mathf.SmoothDamp(rotatingDur, rotatingDurations[posIndex], ref angularVelocityAcceleration, 0.5f);
                }
                else
                {
                    rotatingDur = rotatingDurations[posIndex];
                }
            }
            // A negative z rotation turns clockwise when viewed down the camera's z axis. The step
            // is 360 / rotatingDur degrees per second times the fixed step.
            obstacleTransform.Rotate(new Vector3(0f, 0f, (isRotatingClockwise ? -1 : 1) * (360 / rotatingDur) * Time.fixedDeltaTime));

            if(scanTimer < scanRate)
            {
                scanTimer += Time.deltaTime;
                return;
            }
            scanTimer = 0f;
            UpdatePaths();
            return;
        }

        //Pre-Move
        if (movementState == MovementState.PreMoving)
        {
            if(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) >= preMoveDur)
            {
                movementState = MovementState.Moving;
            }
            else
            {
                velocity = Vector2.zero;
                return;
            }
        }

        //Spring Pause
        else if (movementState == MovementState.SpringPausing)
        {
            // This is the pause at the far end before a spring returns. Toggle can also end it
            // early through ToggleTargetPosition.
            if(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) >= springPauseDur)
            {
                movementState = MovementState.Moving;
            }
            else
            {
                velocity = Vector2.zero;
                return;
            }
        }


        if (movementState != MovementState.Moving)
        {
            return;
        }


        // Each step adds the fixed step divided by the phase duration. With moveDur 0.5 and a 0.02
        // s step, progress rises by 0.04 per step, so the course takes 25 steps. A spring's return
        // uses springWindBackDur instead.
        if (movePercent < 1f)
        {
            if (isSpringingBack)
            {
                movePercent += Time.fixedDeltaTime / springWindBackDur;
            }
            else
            {
                movePercent += Time.fixedDeltaTime / moveDur;
            }

            // A reversed course starts slowly, with EaseIn, while a normal course starts fast and
            // settles, with EaseOut. Clamp01 keeps the lerp on the segment.
            if (reverse)
            {
                obstacleTransform.localPosition = Vector2.Lerp(startPos, targetPos, Easing.EaseIn(Mathf.Clamp01(movePercent)));
            }
            else
            {
                obstacleTransform.localPosition = Vector2.Lerp(startPos, targetPos, Easing.EaseOut(Mathf.Clamp01(movePercent)));
            }
        }
        else
        {
            obstacleTransform.localPosition = targetPos;
            movementState = MovementState.Static;
            Singleton<Camera3D>.Instance.Shake(0.2f, 0.25f);
            if (isSpring && !isSpringingBack && posIndex == 1)
            {
                ToggleTargetPosition(moveOwner, true);
            }
            reverse = false;
            UpdatePaths();
        }
        // This runs on every moving step, including the landing step.
        Singleton<LevelManager>.Instance.level.UpdateObstacles();
        obstacleTransform.localPosition += new Vector3(0, 0, zPos);

        // calculate velocity
        velocity = ((Vector2)obstacleTransform.position - lastPos) / Time.fixedDeltaTime;
        lastPos = (Vector2)obstacleTransform.position;

        // A layer mask of 0 disables pushing. Otherwise, every non-trigger overlap tagged
        // InteractiveObstacle receives this step's velocity.
        if (obstacleLayer != 0)
        {
            var num = Physics2D.OverlapCollider(collider, contactFilter2D, overlappingColliders);
            for (int i = 0; i < num; i++)
            {
                if (overlappingColliders[i] != null && overlappingColliders[i].CompareTag("InteractiveObstacle"))
                {
                    overlappingColliders[i].GetComponent<InteractiveObstacle>().Interact(velocity);
                }
            }
        }

        Singleton<CellManager>.Instance.ExtinguishCellsTouchingCollider2D(collider, false);

        //update pathfinding
        if (scanTimer < scanRate)
        {
            scanTimer += Time.deltaTime;
            return;
        }
        else
        {
            UpdatePaths();
            scanTimer = 0f;
        }
    }

	/// <summary>
	/// Hook called when the obstacle reaches its target. Subclasses override it for effects, and it
	/// is called from Update at 90% progress and from ApplyOnlineArrivalPresentation.
	/// </summary>
	protected virtual void OnReachedTarget()
	{
	}

    /// <summary>
    /// Stops any running flash before starting a new one, so repeated toggles restart the fade from
    /// the new activator colour.
    /// </summary>
    private void PerformObstacleFlash(Color color)
    {
        activatorColor = color;
        if (flashRoutine != null)
        {
            StopCoroutine(flashRoutine);
        }
        flashRoutine = FlashColor();
        StartCoroutine(flashRoutine);
    }

    /// <summary>
    /// Plays the stop sound as feedback for the toggle and re-arms the end-of-move audio. It then
    /// picks one of three behaviours: step the speed schedule, flip the spin direction, or retarget
    /// the translation.
    /// </summary>
    public virtual void Toggle(Actor activator = null)
    {
        hasReachedEndAudio = false;
        Singleton<AudioManager>.Instance.PlayOneShotAt(stopSoundEventName, transform.position);
        if (isRotatingObstacle)
        {
            if (rotatingDurations != null && rotatingDurations.Length > 1)
            {
                SetNextRotationSpeed(rotatingDurations, activator);
            }
            else
            {
                ToggleRotationDirection(activator);
            }
        }
        else
        {
            ToggleTargetPosition(activator);
        }
    }

    /// <summary>
    /// Advances cyclically through the schedule, for example 2 → 0 with three entries. FixedUpdate
    /// then eases or snaps rotatingDur toward the newly selected period.
    /// </summary>
    private void SetNextRotationSpeed(float[] rotDurations, Actor activator = null)
    {
        posIndex = (posIndex + 1) % rotDurations.Length;
        if (activator != null && activator.character != null)
        {
            PerformObstacleFlash(activator.character.Color);
        }
    }

    /// <summary>
    /// The flash reads activator.character without a null check, unlike SetNextRotationSpeed.
    /// </summary>
    private void ToggleRotationDirection(Actor activator = null)
    {
        isRotatingClockwise = !isRotatingClockwise;
        toggleTimestamp = Singleton<TimeKeeper>.Instance.CurrentTime;
        if (activator != null)
        {
            moveOwner = activator as Player;
            PerformObstacleFlash(activator.character.Color);
        }
    }

    /// <summary>
    /// Sets a new course. If the toggle comes during a spring pause, the pending return simply
    /// starts now. Otherwise the obstacle reverses when it is mid-course and not already reversing,
    /// and in every other case it advances to the next waypoint.
    /// </summary>
    private void ToggleTargetPosition(Actor activator = null, bool springBack = false)
    {
        if(movementState == MovementState.SpringPausing)
        {
            movementState = MovementState.Moving;
        }
        else
        {
            // startPos becomes the waypoint currently being headed to.
            startPos = positions[posIndex];
            if (!reverse && (movementState == MovementState.Moving || movementState == MovementState.PreMoving ) && positions.Length > 1)
            {
                // C# % keeps the sign, so -1 % n is -1, hence the wrap. For example, with 3
                // waypoints and posIndex 0, the new index is 2.
                posIndex = (posIndex - 1) % positions.Length;
                if (posIndex < 0)
                {
                    posIndex = (positions.Length - 1);
                }
                reverse = true;
            }
            else
            {
                posIndex = (posIndex + 1) % positions.Length;
                reverse = false;
                // Enables only the trail whose index equals posIndex modulo the trail count. For
                // example, with 2 trails and posIndex 3, trail 1 is lit.
                if (speedTrailPFX.Length > 0)
                {
                    for (int i = 0; i < speedTrailPFX.Length; i++)
                    {
                        if (i == posIndex % speedTrailPFX.Length)
                            speedTrailPFX[i].SetActive(true);
                        else
                            speedTrailPFX[i].SetActive(false);
                    }
                }
            }

            targetPos = positions[posIndex];
            // A mid-course reversal mirrors progress so that the obstacle resumes near where it
            // is. For example, going from A to B and 30% along, it becomes a B to A course at 0.7.
            // A new course from rest starts at 0.
            if ((movementState == MovementState.Moving || movementState == MovementState.PreMoving) && positions.Length > 1)
            {
                movePercent = 1f - movePercent;
            }else
            {
                movePercent = 0f;
            }
            // The old bounds are recorded so that the next rescan covers the area being vacated.
            prevBounds = collider.bounds;
            if (springBack)
            {
                movementState = MovementState.SpringPausing;
            }else
            {
                movementState = MovementState.PreMoving;
            }
            
        }
        // This timestamp drives the pre-move and spring-pause timers and the audio ramp in Update.
        toggleTimestamp = Singleton<TimeKeeper>.Instance.CurrentTime;
        if (activator != null)
        {
            moveOwner = activator as Player;
            // The automatic spring return keeps the owner but skips the colour flash.
            if (!springBack)
                PerformObstacleFlash(activator.character.Color);
        }
        isSpringingBack = springBack;
    }

    /// <summary>
    /// Rescans the graph over the union of the previous and current collider bounds. Quadrant mode
    /// queues four tiles for Update to process one per frame. Otherwise it compares areas: for
    /// example, two 1×1 boxes overlapping by half give a 1.5 union, which is less than 2, so one
    /// union rescan is done, while distant boxes are rescanned separately.
    /// </summary>
    public void UpdatePaths()
    {
        if (!rescanPathsAfterMoving)
            return;

        newBounds = collider.bounds;
        Bounds bounds = newBounds;
        bounds.Encapsulate(prevBounds);
        
        if(rescanInQuadrants)
        {
            // Old entries are trimmed to 16 before four more are added, so at most 20 are pending.
            while(boundsQueue.Count > 16)
            {
                boundsQueue.Dequeue();
            }

            // Four half-size boxes centred at quarter offsets from the union's centre tile the
            // union exactly.
            Vector2 size = bounds.size * 0.5f;
            Vector2 quarterSize = bounds.size * 0.25f;
            boundsQueue.Enqueue(new Bounds((Vector2)bounds.center - quarterSize, size));
            boundsQueue.Enqueue(new Bounds(new Vector2(bounds.center.x - quarterSize.x, bounds.center.y + quarterSize.y), size));
            boundsQueue.Enqueue(new Bounds(new Vector2(bounds.center.x + quarterSize.x, bounds.center.y + quarterSize.y), size));
            boundsQueue.Enqueue(new Bounds(new Vector2(bounds.center.x + quarterSize.x, bounds.center.y - quarterSize.y), size));
        }
        else
        {
            if (BoundsVolume(bounds) < BoundsVolume(newBounds) + BoundsVolume(prevBounds))
            {
                Singleton<LevelManager>.Instance.RescanGraphArea(bounds, true, false);
            }
            else
            {
                Singleton<LevelManager>.Instance.RescanGraphArea(prevBounds, true, false);
                Singleton<LevelManager>.Instance.RescanGraphArea(newBounds, true, false);
            }
            prevBounds = newBounds;
        }
    }

    /// <summary>
    /// Bounds are treated as 2D, so this is the x×y area, and z is ignored.
    /// </summary>
    private static float BoundsVolume(Bounds b)
    {
        return Math.Abs(b.size.x * b.size.y);
    }

    /// <summary>
    /// Sets every renderer to the activator colour, then fades back to initColor with EaseOut over
    /// flashDuration, one step per frame. It finishes exactly on initColor even if the last step
    /// overshoots.
    /// </summary>
    private IEnumerator FlashColor()
    {
        // Set our initial color to what the player color is
        for (int n = 0; n < renderers.Length; n++)
        {
            renderers[n].material.SetColor("_Color", activatorColor);
        }

        float t = 0f;
        while (t < flashDuration)
        {
            t += Time.deltaTime;
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].material.SetColor("_Color", Color.Lerp(activatorColor, initColor, Easing.EaseOut(t / flashDuration)));
            }
            yield return null;
        }

        for (int m = 0; m < renderers.Length; m++)
        {
            renderers[m].material.SetColor("_Color", initColor);
        }
        yield break;
    }

    /// <summary>
    /// Stops the looping sound so that it does not keep playing while the object is disabled.
    /// </summary>
    private void OnDisable()
    {
        if(movingSound.isValid())
        {
            Singleton<AudioManager>.Instance.StopLooping(movingSound, true);
        }
    }

    /// <summary>
    /// Client-only replay of a server toggle at serverTick. Rotating obstacles just toggle. For
    /// translating obstacles, up to two arrivals the server would already have reached are applied
    /// first, covering for example an arrival and the spring return after it. A finished spring
    /// pause is released, movePercent is set to the course position at the tick, and only then is
    /// Toggle called and the course rebuilt from the new state.
    /// </summary>
    public virtual void ApplyOnlineTogglePresentation(Actor activator, uint serverTick)
    {
        if (!(NetMode.PlayableOnline && NetMode.IsClient)) return;
        if (isRotatingObstacle) { Toggle(activator); return; }

        for (int settled = 0;
            settled < 2 && SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.ShouldSynthesizeArrivalBeforeToggle(
                onlineCourse,
                (int)movementState,
                serverTick);
            settled++)
        {
            ApplyOnlineArrivalPresentation(posIndex, onlineCourse.ArrivalTick);
            ExtinguishCellsForOnlinePresentation();
        }
        if (SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.IsSpringPauseOverAtToggle(
            onlineCourse,
            (int)movementState,
            serverTick))
        {
            movementState = MovementState.Moving;
        }
        if (onlineCourse.Known && movementState != MovementState.Static)
        {
            movePercent = SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.PercentAt(onlineCourse, serverTick);
        }

        Toggle(activator);
        onlinePresentationPreMovePending = true;
        onlinePresentationSpringPausePending = false;
        onlineCourse = ReconstructOnlineCourse(serverTick);
    }

    /// <summary>
    /// Builds the expected timeline of the course that has just started, from the current state,
    /// progress and every phase duration.
    /// </summary>
    private SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.CourseTimeline ReconstructOnlineCourse(uint startTick)
    {
        return SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.CourseAfterToggle(
            startTick,
            OnlineTimeEffects.ServerSourcedFreezeAvailable,
            (int)movementState,
            movePercent,
            isSpringingBack,
            preMoveDur,
            springPauseDur,
            moveDur,
            springWindBackDur);
    }

    /// <summary>
    /// The host and offline paths just mirror the moving flag into the state. On clients, a change
    /// from moving to stopped looks for the waypoint reached. The time since the toggle is passed
    /// only while a pre-move or pause is pending, and NaN otherwise. The policy step then sets the
    /// pending flags, the state, the estimated progress, the arrival and cell extinguishing.
    /// </summary>
    public virtual void ApplyOnlinePresentedMotion(bool frameMoving, double renderServerTick)
    {
        // A transition means the previous presented frame was known and moving. It must be read
        // before the fields below are overwritten with this frame.
        bool presentationTransition = onlinePresentationFrameKnown &&
                                      onlinePresentationFrameMoving;
        onlinePresentationFrameKnown = true;
        onlinePresentationFrameMoving = frameMoving;
        if (!(NetMode.PlayableOnline && NetMode.IsClient))
        {
            movementState = frameMoving ? MovementState.Moving : MovementState.Static;
            return;
        }

        try
        {
            bool rotating = isRotatingObstacle;
            Vector2 currentPosition = (Vector2)transform.localPosition;
            int arrivedAt = presentationTransition && !frameMoving
                ? SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.FindArrivalWaypoint(
                    positions,
                    startPos,
                    currentPosition)
                : -1;
            float deadlineEvidence =
                (onlinePresentationPreMovePending || onlinePresentationSpringPausePending) &&
                Singleton<TimeKeeper>.InstanceExists
                ? Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp)
                : float.NaN;
            var step = SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.StepPresentedMotion(
                rotating,
                true,
                presentationTransition,
                frameMoving,
                onlinePresentationPreMovePending,
                onlinePresentationSpringPausePending,
                arrivedAt,
                deadlineEvidence,
                preMoveDur,
                springPauseDur);
            onlinePresentationPreMovePending = step.PreMovePending;
            onlinePresentationSpringPausePending = step.SpringPausePending;
            movementState = (MovementState)step.State;

            if (step.EstimateMovePercent &&
                SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.TryEstimateTranslationMovePercent(
                    startPos,
                    targetPos,
                    currentPosition,
                    reverse,
                    out float presentedMovePercent))
            {
                movePercent = presentedMovePercent;
            }

            if (step.Arrived)
            {
                ApplyOnlineArrivalPresentation(
                    arrivedAt,
                    SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.ResolveArrivalTick(
                        onlineCourse,
                        renderServerTick));
            }
            if (step.ExtinguishCells)
            {
                ExtinguishCellsForOnlinePresentation();
            }
        }
        catch (Exception exception)
        {
            onlinePresentationPreMovePending = false;
            onlinePresentationSpringPausePending = false;
            movementState = frameMoving ? MovementState.Moving : MovementState.Static;
            if (!onlinePresentationFailureReported)
            {
                onlinePresentationFailureReported = true;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_MOVING_OBSTACLE_PRESENTATION_SKIPPED" +
                    " name=" + gameObject.name +
                    " reason=" + exception.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Client version of the landing branch in FixedUpdate, guarded against missing singletons. It
    /// also clears the course timeline, and a spring reaching index 1 starts its return pause with
    /// a timeline based on the arrival tick.
    /// </summary>
    private void ApplyOnlineArrivalPresentation(int arrivedAt, uint arrivalTick)
    {
        posIndex = arrivedAt;
        if (!hasReachedEndAudio)
        {
            OnReachedTarget();
            hasReachedEndAudio = true;
            if (Singleton<AudioManager>.InstanceExists)
            {
                Singleton<AudioManager>.Instance.PlayOneShotAt(stopSoundEventName, transform.position);
            }
        }
        movePercent = 1f;
        movementState = MovementState.Static;
        if (Singleton<Camera3D>.InstanceExists)
        {
            Singleton<Camera3D>.Instance.Shake(0.2f, 0.25f);
        }

        onlineCourse = default(SOLVEDEX.Net.Skeleton.OnlineMovingObstaclePresentationPolicy.CourseTimeline);
        if (isSpring && !isSpringingBack && posIndex == 1)
        {
            ToggleTargetPosition(moveOwner, true);
            onlinePresentationSpringPausePending = true;
            onlineCourse = ReconstructOnlineCourse(arrivalTick);
        }
        reverse = false;
    }

    /// <summary>
    /// Falls back to GetComponent if Start has not yet cached the collider. It does nothing when
    /// the collider is missing or disabled, or when there is no CellManager.
    /// </summary>
    private void ExtinguishCellsForOnlinePresentation()
    {
        Collider2D presentationCollider = collider != null ? collider : GetComponent<Collider2D>();
        if (presentationCollider == null || !presentationCollider.enabled || !Singleton<CellManager>.InstanceExists)
            return;

        Singleton<CellManager>.Instance.ExtinguishCellsTouchingCollider2D(presentationCollider, false);
    }

    /// <summary>
    /// Values are cast to and from int when exchanged with the online presentation policy, so
    /// reordering these members changes what each number means there.
    /// </summary>
    public enum MovementState
    {
        Static,
        Moving,
        PreMoving,
        SpringPausing
    }
}
