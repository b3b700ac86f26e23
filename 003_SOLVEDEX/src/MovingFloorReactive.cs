/*
 * Moves a floor between the waypoints in positions each time it is toggled. Toggle and
 * ToggleTargetPosition choose the start and target, reverse a move that is in progress, and enter
 * a pre-move or spring pause. FixedUpdate waits out that delay, eases the transform forward by
 * movePercent and stops at arrival. An arrival at waypoint 1 on a spring floor triggers an
 * automatic move onward. Update drives the looping sound, ropes and pathfinding rescans. On online
 * clients FixedUpdate is skipped, and the ApplyOnline methods set state, progress and arrival from
 * server ticks through the shared presentation policy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using FMOD.Studio;
using SOLVEDEX.Net.Skeleton;

public class MovingFloorReactive : MovingFloor
{
	/// <summary>
	/// The online methods pass these values to the presentation policy as ints and cast them back,
	/// so reordering the members changes what the policy receives.
	/// </summary>
	public enum MovementState
	{
		Static,
		Moving,
		PreMoving,
		SpringPausing
	}

	[Header("Reactive Movement")]
	public MovingFloorReactive.MovementState movementState;

	/// <summary>
	/// True while the current move is an automatic spring move. It switches the move speed to
	/// springWindBackDur and scales the audio velocity by 0.6.
	/// </summary>
	private bool isSpringingBack = false;

	public float springPauseDur = 0.25f;

	public float springWindBackDur = 2f;

	[SerializeField]
	private bool isSpring = false;

	/// <summary>
	/// Set from the last activator with an as-cast, so it is null when that activator is not a
	/// Player. It is reused as the activator of the spring move.
	/// </summary>
	public Player moveOwner = null;

	public float preMoveDur = 0.35f;

	/// <summary>
	/// The pre-move delay, the spring pause and the audio curve are all timed from this TimeKeeper
	/// timestamp.
	/// </summary>
	private float toggleTimestamp = 0f;

	/// <summary>
	/// Set when a toggle sends an in-progress move back toward the previous waypoint. It selects
	/// EaseIn instead of EaseOut for the interpolation.
	/// </summary>
	private bool reverse = false;

	/// <summary>
	/// The x and y values are local positions, and z is the rotation angle in degrees used when
	/// useRotations is set.
	/// </summary>
	public Vector3[] positions;

	private Color initColor;

	private Color activatorColor;

	public Renderer[] renderers;

	private IEnumerator flashRoutine;

	private float flashDuration = 0.6f;

	public DynamicRope[] dynamicRopes;

	[Header("PFX")]
	public GameObject[] speedTrailPFX;

	[Header("Pathfinding")]
	private Bounds newBounds;

	private float scanTimer = 0f;

	/// <summary>
	/// This field is static, so every instance's Start writes the one shared value: 0.75 on Switch
	/// and 0.15 elsewhere.
	/// </summary>
	private static float scanRate = 0.15f;

	/// <summary>
	/// Holds quadrant bounds waiting to be rescanned. UpdatePaths adds four at a time, and Update
	/// removes one per frame.
	/// </summary>
	private Queue<Bounds> boundsQueue = new Queue<Bounds>(4);
	[Header("Audio")]
	[SerializeField]
	private AnimationCurve audioCurve;

	private EventInstance movingSound;

	private bool hasReachedEndAudio = false;

	protected override void Start()
	{
		base.Start();

		tr = transform;
		posIndex = 0;
		reverse = false;
		isSpringingBack = false;

		// Only the first renderer's colour is captured, and FlashColor fades all renderers back to
		// it.
		if (renderers.Length != 0)
			initColor = renderers[0].material.color;

		if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch)
			scanRate = 0.75f;
		else
			scanRate = 0.15f;
	}

	protected override void Update()
	{
		if(movementState == MovementState.Static || movementState == MovementState.SpringPausing)
		{
			if(movingSound.isValid())
				Singleton<AudioManager>.Instance.StopLooping(movingSound, true);
		}
		else
		{
			if(!movingSound.isValid())
				movingSound = Singleton<AudioManager>.Instance.PlayLooping(movingSoundEventName, transform);
			// hasReachedEndAudio limits the stop cue to once per Toggle, which resets it.
			if(movePercent > 0.9f && !hasReachedEndAudio)
			{
				hasReachedEndAudio = true;
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/environment/moving_obstacle_stop", transform.position);
			}
		}

		if(movingSound.isValid())
		{
			// Audio velocity follows the curve over the move's own timeline. For example, 0.85 s
			// after a toggle with preMoveDur 0.35 and a moveDur of 1, the curve is sampled at 0.5.
			float velCurveTime = audioCurve.Evaluate((Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) - preMoveDur) / moveDur);
			
			if(isSpringingBack)
				velCurveTime = audioCurve.Evaluate((Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) - springPauseDur) / springWindBackDur) * 0.6f;

			// During the pre-move window this overrides both curves with a QuartIn ramp capped at
			// 0.8.
			if(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) < preMoveDur)
				velCurveTime = Easing.QuartIn(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) / preMoveDur) * 0.8f;

			Singleton<AudioManager>.Instance.SetEventInstanceParameter(movingSound, "velocity", velCurveTime);
		}

		if(movementState != MovementState.Static)
			foreach(DynamicRope range in dynamicRopes)
				range.UpdateConnection();

		// Graph updates only run when bots, enemies or decoys exist. Each frame rescans at most
		// one queued area.
		if(Singleton<SettingsManager>.Instance.numBots != 0 || Singleton<LevelManager>.Instance.numEnemies != 0 || Singleton<GameManager>.Instance.decoysInMatch)
		{
			UpdateGraphPosition();
			if(useRotations && boundsQueue.Count > 0)
				Singleton<LevelManager>.Instance.RescanGraphArea(boundsQueue.Dequeue(), true, true);
		}
	}

	protected override void FixedUpdate()
	{
		// Online clients never simulate the motion. Their pose and state come from the ApplyOnline
		// methods.
		if(NetMode.PlayableOnline && NetMode.IsClient)
			return;
		// While the delay is running, velocity and angular velocity are held at zero. Once it has
		// passed, the state becomes Moving and the motion code below runs in the same step.
		if(movementState == MovementState.PreMoving)
		{
			if(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) >= preMoveDur)
			{
				movementState = MovementState.Moving;
				Singleton<LevelManager>.Instance.RecreatePathsNextOpportunity();
			}
			else
			{
				velocity = Vector2.zero;
				angularVelocityDegrees = 0f;
				return;
			}
		}
		else if(movementState == MovementState.SpringPausing)
		{
			if(Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) >= springPauseDur)
			{
				movementState = MovementState.Moving;
				Singleton<LevelManager>.Instance.RecreatePathsNextOpportunity();
			}
			else
			{
				velocity = Vector2.zero;
				angularVelocityDegrees = 0f;
				return;
			}
		}

		if(movementState == MovementState.Moving)
		{
			if(movePercent < 1f)
			{
				// For example, with a fixedDeltaTime of 0.02 and springWindBackDur 2, each step
				// adds 0.01, so the spring move takes 100 steps.
				if(isSpringingBack)
					movePercent += Time.fixedDeltaTime / springWindBackDur;
				else
					movePercent += Time.fixedDeltaTime / moveDur;
				// movePercent can pass 1 on the last step, so it is clamped here. The next step
				// sees a value of at least 1 and snaps to the target.
				if(reverse)
					tr.localPosition = Vector2.Lerp(startPos, targetPos, Easing.EaseIn(Mathf.Clamp01(movePercent)));
				else
					tr.localPosition = Vector2.Lerp(startPos, targetPos, Easing.EaseOut(Mathf.Clamp01(movePercent)));
				if(useRotations)
					tr.localRotation = Quaternion.Euler(0f, 0f, Mathf.LerpAngle(startRot, targetRot, Easing.EaseInOut(Mathf.Clamp01(movePercent))));
			}
			else
			{
				tr.localPosition = targetPos;
				if(useRotations)
					tr.localRotation = Quaternion.Euler(0f, 0f, targetRot);
				movementState = MovementState.Static;
				UpdatePaths();
				Singleton<LevelManager>.Instance.RecreatePathsNextOpportunity();
				Singleton<Camera3D>.Instance.Shake(0.2f, 0.25f);
				// A spring floor that arrives at waypoint 1 on a normal move starts a spring move
				// at once. That move uses the last owner as its activator.
				if(isSpring && !isSpringingBack && posIndex == 1)
					ToggleTargetPosition(moveOwner, true);
				reverse = false;
			}

			UpdateGraphPosition();
			Singleton<LevelManager>.Instance.level.UpdateObstacles();
			// Assigning a Vector2 result clears z, so zPos is added back after each pose update.
			tr.localPosition += new Vector3(0f, 0f, zPos);
			// Velocities come from the world-space change per fixed step. DeltaAngle handles
			// wrap-around: going from 350 to 10 degrees gives 20 degrees, which is 1000 deg/s at a
			// 0.02 s step.
			velocity = ((Vector2)tr.position - lastPos) / Time.fixedDeltaTime;
			lastPos = (Vector2)tr.position;
			float num = tr.eulerAngles.z;
			angularVelocityDegrees = Mathf.DeltaAngle(lastRot, num) / Time.fixedDeltaTime;
			lastRot = num;
			// Inside FixedUpdate, Time.deltaTime equals the fixed step, so UpdatePaths runs about
			// once every scanRate seconds while the floor moves.
			if(scanTimer < scanRate)
			{
				scanTimer += Time.deltaTime;
				return;
			}
			else
			{
				scanTimer = 0f;
				UpdatePaths();
			}
		}
	}

	/// <summary>
	/// A toggle during a spring pause only ends the pause early. Otherwise, a toggle during a move
	/// reverses it. If the move was already reversed, or there is one waypoint, the toggle advances
	/// instead, as it does from rest. movePercent is mirrored so the floor continues from where it
	/// is: a move 30% of the way from A to B becomes 0.7 on a lerp from B back to A.
	/// </summary>
	private void ToggleTargetPosition(Actor activator = null, bool springBack = false)
	{
		if(movementState == MovementState.SpringPausing)
		{
			movementState = MovementState.Moving;
		}
		else
		{
			startPos = positions[posIndex];
			if(useRotations)
				startRot = positions[posIndex].z;

			if(movementState == MovementState.Moving || movementState == MovementState.PreMoving)
			{
				if(!reverse && positions.Length > 1)
				{
					// In C#, % keeps the sign of the left operand, so index 0 gives -1, which the
					// next line wraps to the last waypoint.
					posIndex = (posIndex - 1) % positions.Length;
					if(posIndex < 0)
						posIndex = positions.Length - 1;
					reverse = true;
				}
				else
				{
					posIndex = (posIndex + 1) % positions.Length;
					reverse = false;

					// Only the trail whose index equals posIndex modulo the trail count is
					// enabled. This happens only on forward moves.
					if(speedTrailPFX.Length > 0)
					{
						for(int i = 0; i < speedTrailPFX.Length; i++)
						{
							if(i == posIndex % speedTrailPFX.Length)
								speedTrailPFX[i].SetActive(true);
							else
								speedTrailPFX[i].SetActive(false);
						}
					}
				}
			}
			else
			{
				posIndex = (posIndex + 1) % positions.Length;
				reverse = false;

				if(speedTrailPFX.Length > 0)
				{
					for(int i = 0; i < speedTrailPFX.Length; i++)
					{
						if(i == posIndex % speedTrailPFX.Length)
							speedTrailPFX[i].SetActive(true);
						else
							speedTrailPFX[i].SetActive(false);
					}
				}
			}
			
			targetPos = positions[posIndex];
			if(useRotations)
				targetRot = positions[posIndex].z;

			if((movementState == MovementState.Moving || movementState == MovementState.PreMoving) && positions.Length > 1)
				movePercent = 1 - movePercent;
			else
				movePercent = 0;
			
			prevBounds = collider.bounds;
			
			if(springBack)
				movementState = MovementState.SpringPausing;
			else
				movementState = MovementState.PreMoving;
		}

		toggleTimestamp = Singleton<TimeKeeper>.Instance.CurrentTime;
		if(activator != null)
		{
			// Only non-spring toggles that have an activator flash the floor in the activator's
			// colour.
			moveOwner = activator as Player;

			if(!springBack)
				PerformObstacleFlash(activator.character.Color);
		}

		// Any non-spring toggle clears the spring flag.
		isSpringingBack = springBack;
	}

	private void PerformObstacleFlash(Color color)
	{
		activatorColor = color;
		// Stopping the previous routine keeps two fades from writing the colour at once.
		if(flashRoutine != null)
			StopCoroutine(flashRoutine);
		
		flashRoutine = FlashColor();
		StartCoroutine(flashRoutine);
	}

	/// <summary>
	/// Sets every renderer's _Color to the activator colour, then eases it back to initColor over
	/// flashDuration. The final loop snaps to the exact colour, because t may overshoot on the last
	/// frame.
	/// </summary>
	private IEnumerator FlashColor()
	{
		for(int i = 0; i < renderers.Length; i++)
			renderers[i].material.SetColor("_Color", activatorColor);

		float t = 0;
		while(t < flashDuration)
		{
			t += Time.deltaTime;
			for(int i = 0; i < renderers.Length; i++)
				renderers[i].material.SetColor("_Color", Color.Lerp(activatorColor, initColor, Easing.EaseOut(t / flashDuration)));
			yield return null;
		}
		for(int i = 0; i < renderers.Length; i++)
			renderers[i].material.SetColor("_Color", initColor);
	}

	/// <summary>
	/// Empty, so this floor moves only when Toggle is called.
	/// </summary>
	public override void StartMoving()
	{
		
	}

	public void Toggle(Actor activator = null)
	{
		// Resets the one-shot end cue, then plays the cue as the toggle sound.
		hasReachedEndAudio = false;
		Singleton<AudioManager>.Instance.PlayOneShotAt("event:/environment/moving_obstacle_stop", transform.position);
		ToggleTargetPosition(activator);
	}

	public override Vector3 GetInverseTransformPoint(Vector3 point)
	{
		// With rotations, points pass through unchanged instead of going through the base
		// conversion.
		if(useRotations)
			return point;
		else
			return base.GetInverseTransformPoint(point);
	}

	public override Vector3 GetTransformPoint(Vector3 point)
	{
		if(useRotations)
			return point;
		else
			return base.GetTransformPoint(point);
	}

	private void UpdatePaths()
	{
		// Splits the collider bounds into four half-size quadrants centred at plus or minus a
		// quarter of the size. For example, an 8×4 box at the origin gives four 4×2 boxes at (±2,
		// ±1). The queue is trimmed to 16 before these are added.
		if(useRotations)
		{
			Bounds bounds = collider.bounds;
			while(boundsQueue.Count > 16)
				boundsQueue.Dequeue();
			
			Vector2 boundsSize = bounds.size * 0.5f;
			Vector2 boundsOffset = bounds.size * 0.25f;
			boundsQueue.Enqueue(new Bounds((Vector2)bounds.center - boundsOffset, boundsSize));
			boundsQueue.Enqueue(new Bounds(new Vector2(bounds.center.x - boundsOffset.x, bounds.center.y + boundsOffset.y), boundsSize));
			boundsQueue.Enqueue(new Bounds(new Vector2(bounds.center.x + boundsOffset.x, bounds.center.y + boundsOffset.y), boundsSize));
			boundsQueue.Enqueue(new Bounds(new Vector2(bounds.center.x + boundsOffset.x, bounds.center.y - boundsOffset.y), boundsSize));
		}
	}

	private void OnDisable()
	{
		if(movingSound.isValid())
			Singleton<AudioManager>.Instance.StopLooping(movingSound, true);
	}

	// Runs the toggle through the same code path as the local Toggle so the local pose
	// eases toward the seeded endpoint instead of teleporting.
	public void ApplyOnlineTogglePresentation(Actor activator, uint serverTick)
	{
		// The policy may first synthesise up to two pending arrivals that finished before
		// serverTick, each keeping the current posIndex. It can also end a spring pause that is
		// already over. Progress is then taken from the known course before Toggle runs, and a new
		// course is built from serverTick.
		if(!NetMode.PlayableOnline || !NetMode.IsClient) return;
		for(int bound = 0; bound < 2 && OnlineMovingObstaclePresentationPolicy.ShouldSynthesizeArrivalBeforeToggle(onlineCourse, (int)movementState, serverTick); bound++)
			ApplyOnlineArrivalPresentation(posIndex, onlineCourse.ArrivalTick);
		if(OnlineMovingObstaclePresentationPolicy.IsSpringPauseOverAtToggle(onlineCourse, (int)movementState, serverTick))
			movementState = MovementState.Moving;
		if(onlineCourse.Known && movementState != MovementState.Static)
			movePercent = OnlineMovingObstaclePresentationPolicy.PercentAt(onlineCourse, serverTick);
		Toggle(activator);
		onlinePresentationPreMovePending = true;
		onlinePresentationSpringPausePending = false;
		onlineCourse = ReconstructOnlineCourse(serverTick);
	}

	// Move-course evolution lives in the shared presentation policy.
	private OnlineMovingObstaclePresentationPolicy.CourseTimeline ReconstructOnlineCourse(uint startTick)
	{
		// Called after the toggle or spring move, so the current state and progress describe the
		// start of the new course.
		return OnlineMovingObstaclePresentationPolicy.CourseAfterToggle(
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
	/// The frame flags remember the previous frame's moving value. The pending flags track local
	/// pre-move and spring-pause timing. The failure flag limits the warning to one per instance.
	/// </summary>
	private bool onlinePresentationFrameKnown;
	private bool onlinePresentationFrameMoving;
	private bool onlinePresentationPreMovePending;
	private bool onlinePresentationSpringPausePending;
	private bool onlinePresentationFailureReported;
	private OnlineMovingObstaclePresentationPolicy.CourseTimeline onlineCourse;

	// Keeps the obstacle presentation bounded and idempotent. Pose convergence and
	// motion/pause/stop presentation are independent.
	public void ApplyOnlinePresentedMotion(bool frameMoving, double renderServerTick)
	{
		// True only when the previous frame was known to be moving. An arrival is searched for
		// only when a frame goes from moving to stopped.
		bool frameTransition = onlinePresentationFrameKnown && onlinePresentationFrameMoving;
		onlinePresentationFrameKnown = true;
		onlinePresentationFrameMoving = frameMoving;
		// Off the online client path, the state simply mirrors the frame flag.
		if(!NetMode.PlayableOnline || !NetMode.IsClient)
		{
			movementState = frameMoving ? MovementState.Moving : MovementState.Static;
			return;
		}
		try
		{
			Transform t = transform;
			Vector2 localPosition = t.localPosition;
			float localAngle = t.localEulerAngles.z;
			int arrivedAt = frameTransition && !frameMoving ? OnlineMovingObstaclePresentationPolicy.FindArrivalWaypoint(positions, useRotations, startPos, startRot, localPosition, localAngle) : -1;
			// NaN when nothing is pending or no TimeKeeper exists.
			float elapsed = (onlinePresentationPreMovePending || onlinePresentationSpringPausePending) &&
				Singleton<TimeKeeper>.InstanceExists ? Singleton<TimeKeeper>.Instance.TimeSince(toggleTimestamp) : float.NaN;
			OnlineMovingObstaclePresentationPolicy.PresentedMotionStep step = OnlineMovingObstaclePresentationPolicy.StepPresentedMotion(false, false, frameTransition, frameMoving, onlinePresentationPreMovePending, onlinePresentationSpringPausePending, arrivedAt, elapsed, preMoveDur, springPauseDur);
			onlinePresentationPreMovePending = step.PreMovePending;
			onlinePresentationSpringPausePending = step.SpringPausePending;
			movementState = (MovementState)step.State;
			if(step.EstimateMovePercent)
			{
				float percent = default;
				// Progress is estimated from the current translation first and falls back to
				// rotation. If neither estimate succeeds, movePercent is left unchanged.
				if(OnlineMovingObstaclePresentationPolicy.TryEstimateTranslationMovePercent(startPos, targetPos, localPosition, reverse, out percent) ||
					(useRotations && OnlineMovingObstaclePresentationPolicy.TryEstimateRotationMovePercent(startRot, targetRot, localAngle, out percent)))
					movePercent = percent;
			}
			if(step.Arrived)
				ApplyOnlineArrivalPresentation(arrivedAt, OnlineMovingObstaclePresentationPolicy.ResolveArrivalTick(onlineCourse, renderServerTick));
		}
		catch(Exception e)
		{
			// On any exception, the state falls back to mirroring the frame flag and the pending
			// flags are cleared.
			onlinePresentationPreMovePending = false;
			onlinePresentationSpringPausePending = false;
			movementState = frameMoving ? MovementState.Moving : MovementState.Static;
			if(!onlinePresentationFailureReported)
			{
				onlinePresentationFailureReported = true;
				Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MOVING_FLOOR_PRESENTATION_SKIPPED name=" + gameObject.name + " reason=" + e.GetType().Name);
			}
		}
	}

	// Completes arrival without entering the local motion loop. Only match-scoped
	// gameplay routes are touched.
	private void ApplyOnlineArrivalPresentation(int arrivedAt, uint arrivalTick)
	{
		posIndex = arrivedAt;
		// Plays the stop cue only if this toggle has not already played it.
		if(!hasReachedEndAudio)
		{
			hasReachedEndAudio = true;
			if(Singleton<AudioManager>.InstanceExists) Singleton<AudioManager>.Instance.PlayOneShotAt("event:/environment/moving_obstacle_stop", transform.position);
		}
		movePercent = 1f;
		movementState = MovementState.Static;
		if(Singleton<Camera3D>.InstanceExists) Singleton<Camera3D>.Instance.Shake(0.2f, 0.25f);
		// Rotation obstacles publish/rescan from Update only; arrival is a discrete event and this
		// path deliberately does not run the swept FixedUpdate motion loop.
		onlineCourse = default;
		if(isSpring && !isSpringingBack && posIndex == 1)
		{
			ToggleTargetPosition(moveOwner, true);
			onlinePresentationSpringPausePending = true;
			onlineCourse = ReconstructOnlineCourse(arrivalTick);
		}
		reverse = false;
	}
}
