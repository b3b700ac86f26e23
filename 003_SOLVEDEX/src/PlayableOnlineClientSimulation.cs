using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

/// <summary>
/// Client prediction of the local actor. Each sent input is recorded and simulated at once with
/// Actor's fixed-step rules (dash start, walk and dash forces, dash cooldown, turning, drag, speed
/// limit, static collision); an authoritative snapshot re-bases the history at its acknowledged
/// input and the inputs sent since are replayed. Attacks are predicted against the attack count
/// and held as reservations until the server confirms or they expire.
/// </summary>
public sealed class PlayableOnlineClientSimulation
{
    private const int HistorySize = 128;
    /// <summary>Errors up to this distance only re-base the history; no visible correction.</summary>
    private const float RebaseErrorLimit = 0.05f;
    /// <summary>Errors beyond this distance make the presentation jump instead of blending.</summary>
    private const float SmoothErrorLimit = 2f;
    private const float RadToDeg = 57.29578f;

    private struct AttackReservation
    {
        public uint causalTick;
        public bool confirmed;
        public uint eventId;
    }

    private readonly PlayerMotorConfig config;
    private readonly PlayableOnlineActionConfig actionConfig;
    private readonly IPlayerMotorEnvironment environment;
    private readonly PlayableOnlineSimInput[] inputs = new PlayableOnlineSimInput[HistorySize];
    private readonly bool[] inputRecorded = new bool[HistorySize];
    private readonly PlayerMotorState[] states = new PlayerMotorState[HistorySize];
    private readonly bool[] stateRecorded = new bool[HistorySize];
    private readonly List<AttackReservation> reservations = new List<AttackReservation>(8);

    private PlayerMotorState current;
    private PlayerMotorState previous;
    private PlayableOnlineActionState action;
    private bool hasAction;
    private bool seeded;
    private uint lastSimulatedTick;
    private uint lastAcknowledgedTick;
    private Vector2 obstaclePosition;
    private bool obstacleActive;

    public PlayableOnlineClientSimulation(
        ref PlayerMotorConfig motorConfig,
        ref PlayableOnlineActionConfig actionRules,
        IPlayerMotorEnvironment motorEnvironment)
    {
        config = motorConfig;
        actionConfig = actionRules;
        environment = motorEnvironment;
    }

    public bool IsSeeded => seeded;
    public uint LastSimulatedTick => lastSimulatedTick;
    /// <summary>The predicted attack count, or -1 before an authoritative action state arrived.</summary>
    public int CurrentAttacksLeft => seeded && hasAction ? action.attacksLeft : -1;
    public float CurrentRetrieveCharge => seeded && hasAction ? action.retrieveCharge : 0f;
    public int PendingPredictedAttackCount => reservations.Count;
    public long ExpiredPredictedAttackReleases { get; private set; }

    public int UnconfirmedPredictedAttackCount
    {
        get
        {
            int count = 0;
            for (int i = 0; i < reservations.Count; i++)
                if (!reservations[i].confirmed) count++;
            return count;
        }
    }

    public void Reset()
    {
        seeded = false;
        hasAction = false;
        lastSimulatedTick = 0U;
        lastAcknowledgedTick = 0U;
        current = default;
        previous = default;
        action = default;
        obstacleActive = false;
        System.Array.Clear(inputRecorded, 0, HistorySize);
        System.Array.Clear(stateRecorded, 0, HistorySize);
        reservations.Clear();
    }

    /// <summary>The other actor's authoritative position; the motor keeps out of it while it is solid.</summary>
    public void SetDynamicObstacle(Vector2 position, bool active)
    {
        obstaclePosition = position;
        obstacleActive = active;
    }

    public PlayableOnlineSimTickResult RecordAndSimulate(ref PlayableOnlineSimInput input)
    {
        int slot = (int)(input.tick % HistorySize);
        inputs[slot] = input;
        inputRecorded[slot] = true;
        var result = new PlayableOnlineSimTickResult();
        // Before the first authoritative state the input is only recorded, for the replay.
        if (!seeded)
            return result;
        previous = current;
        SimulateTick(ref current, in input, ref result, true);
        states[slot] = current;
        stateRecorded[slot] = true;
        lastSimulatedTick = input.tick;
        return result;
    }

    public bool TryGetCurrentPose(float alpha, out Vector2 position, out Quaternion rotation, out PlayerMotorState state)
    {
        if (!seeded)
        {
            position = Vector2.zero;
            rotation = Quaternion.identity;
            state = default;
            return false;
        }
        float t = Mathf.Clamp01(alpha);
        position = Vector2.Lerp(previous.position, current.position, t);
        rotation = Quaternion.Slerp(previous.rotation, current.rotation, t);
        state = current;
        return true;
    }

    /// <summary>
    /// Re-bases the history on the authoritative state at the acknowledged input and replays the
    /// inputs recorded after it up to the client tick. The error is measured at the acknowledged
    /// tick against what was predicted there; the rendered delta is the move of the present pose.
    /// </summary>
    public PlayableOnlineSimSnapshotResult ApplyAuthoritativeState(
        in PlayerMotorState authoritative,
        in PlayableOnlineActionState authoritativeAction,
        uint acknowledgedInputTick,
        uint clientTick,
        uint serverTick)
    {
        var result = new PlayableOnlineSimSnapshotResult();
        if (!authoritative.HasFiniteCoreValues() || !authoritativeAction.HasFiniteValues())
            return result;
        // An older acknowledgement than one already applied comes from a reordered snapshot.
        if (seeded && IsTickAfter(lastAcknowledgedTick, acknowledgedInputTick))
            return result;

        bool wasSeeded = seeded;
        PlayerMotorState before = current;
        int ackSlot = (int)(acknowledgedInputTick % HistorySize);
        bool comparable = wasSeeded && stateRecorded[ackSlot] && states[ackSlot].fixedTick == acknowledgedInputTick;
        PlayerMotorState predictedAtAck = comparable ? states[ackSlot] : before;

        PlayerMotorState replay = authoritative;
        replay.fixedTick = acknowledgedInputTick;
        states[ackSlot] = replay;
        stateRecorded[ackSlot] = true;
        action = authoritativeAction;
        hasAction = true;
        lastAcknowledgedTick = acknowledgedInputTick;
        // Reservations after the acknowledgement are not in the authoritative count yet.
        for (int i = 0; i < reservations.Count; i++)
            if (IsTickAfter(reservations[i].causalTick, acknowledgedInputTick) && action.attacksLeft > 0)
                action.attacksLeft--;

        PlayerMotorState replayPrevious = replay;
        uint tick = acknowledgedInputTick;
        while (IsTickAfter(clientTick, tick))
        {
            tick++;
            int slot = (int)(tick % HistorySize);
            if (!inputRecorded[slot] || inputs[slot].tick != tick)
                continue;
            var tickResult = new PlayableOnlineSimTickResult();
            replayPrevious = replay;
            SimulateTick(ref replay, in inputs[slot], ref tickResult, false);
            states[slot] = replay;
            stateRecorded[slot] = true;
            result.replayedTicks++;
            if (tickResult.dashAccepted)
            {
                result.dashStartedDuringReplay = true;
                result.replayDashCausalTick = tick;
                result.replayDashDirection = tickResult.dashDirection;
            }
        }

        current = replay;
        previous = result.replayedTicks > 0 ? replayPrevious : replay;
        lastSimulatedTick = IsTickAfter(acknowledgedInputTick, clientTick) ? acknowledgedInputTick : clientTick;
        seeded = true;
        result.accepted = true;
        if (!wasSeeded)
        {
            result.band = PlayableOnlineSimCorrectionBand.HistoryRebase;
            return result;
        }

        result.positionError = Vector2.Distance(predictedAtAck.position, authoritative.position);
        result.rotationErrorDegrees = Quaternion.Angle(predictedAtAck.rotation, authoritative.rotation);
        result.renderedPositionDelta = current.position - before.position;
        result.renderedRotationDelta = Mathf.DeltaAngle(before.rotation.eulerAngles.z, current.rotation.eulerAngles.z);
        if (result.positionError <= RebaseErrorLimit)
            result.band = PlayableOnlineSimCorrectionBand.HistoryRebase;
        else if (result.positionError <= SmoothErrorLimit)
            result.band = PlayableOnlineSimCorrectionBand.SmoothCorrectionRequired;
        else
            result.band = PlayableOnlineSimCorrectionBand.HardTeleportRequired;
        return result;
    }

    /// <summary>
    /// The server started the attack of this input: its reservation is confirmed and waits for a
    /// snapshot whose critical watermark includes the event.
    /// </summary>
    public bool ConfirmPredictedAttack(uint causalInputTick, uint eventId)
    {
        for (int i = 0; i < reservations.Count; i++)
        {
            AttackReservation reservation = reservations[i];
            if (reservation.confirmed || reservation.causalTick != causalInputTick)
                continue;
            reservation.confirmed = true;
            reservation.eventId = eventId;
            reservations[i] = reservation;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Releases the reservations the authoritative state now holds: a confirmed attack once the
    /// snapshot's critical watermark reaches its event, an unconfirmed one once the acknowledgement
    /// is past it by the confirmation window (counted as expired). True when any was released.
    /// </summary>
    public bool ObserveAuthoritativeAttackState(uint criticalWatermark, in PlayableOnlineActionState authoritativeAction, uint acknowledgedInputTick)
    {
        bool released = false;
        for (int i = reservations.Count - 1; i >= 0; i--)
        {
            AttackReservation reservation = reservations[i];
            bool settled = reservation.confirmed
                ? !IsTickAfter(reservation.eventId, criticalWatermark)
                : IsTickAfter(acknowledgedInputTick, reservation.causalTick + actionConfig.predictedAttackConfirmationTicks);
            if (!settled)
                continue;
            if (!reservation.confirmed)
                ExpiredPredictedAttackReleases++;
            reservations.RemoveAt(i);
            released = true;
        }
        if (released && seeded && hasAction)
        {
            action.attacksLeft = authoritativeAction.attacksLeft;
            for (int i = 0; i < reservations.Count; i++)
                if (IsTickAfter(reservations[i].causalTick, acknowledgedInputTick) && action.attacksLeft > 0)
                    action.attacksLeft--;
        }
        return released;
    }

    /// <summary>A disc came back to the hand while the throw was held: the return charge ends.</summary>
    public void NotifyDiscRecoveredWhileHeld()
    {
        if (hasAction)
            action.retrieveCharge = 0f;
    }

    /// <summary>The facing, in degrees, that the aim would give, as Actor turns toward it; the current facing without aim.</summary>
    public float PredictSpinAngle(Vector2 semanticAim)
    {
        if (semanticAim.sqrMagnitude > 0.0001f)
            return Mathf.Atan2(semanticAim.y, semanticAim.x) * RadToDeg - 90f;
        return seeded ? current.rotation.eulerAngles.z : 0f;
    }

    private void SimulateTick(ref PlayerMotorState state, in PlayableOnlineSimInput input, ref PlayableOnlineSimTickResult result, bool predictActions)
    {
        state.fixedTick = input.tick;
        if (input.dashEdge && TryStartDash(ref state, in config, input.move, input.aim, input.aimExplicit))
        {
            result.dashAccepted = true;
            result.dashDirection = state.dashDirection;
        }
        if (predictActions && input.attackEdge && input.attackBudgetAvailable && hasAction &&
            state.actorState == Actor.ActorState.Alive && !state.isStunned && !state.isShowingOff && !state.isAiming)
        {
            result.attackAccepted = true;
            result.attackCausalTick = input.tick;
            result.attackVariant = action.attacksLeft == 1 ? 1 : (action.attacksLeft == 2 ? 2 : 0);
            Vector2 facing = input.aimExplicit && input.aim.sqrMagnitude > 0.0001f ? input.aim : state.lastRotation;
            result.attackDirection = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector2.up;
            if (action.attacksLeft > 0) action.attacksLeft--;
            reservations.Add(new AttackReservation { causalTick = input.tick });
        }
        Step(ref state, in config, environment, input.move, input.aim, input.aimExplicit, obstaclePosition, obstacleActive);
    }

    /// <summary>Actor.StartDash: along the move, else the explicit aim, else the facing.</summary>
    internal static bool TryStartDash(ref PlayerMotorState state, in PlayerMotorConfig config, Vector2 move, Vector2 aim, bool aimExplicit)
    {
        if (state.actorState == Actor.ActorState.Falling && state.fallTimer > state.fallAffordance)
            return false;
        if (state.isFrozen || !state.canDash || state.isStunned || state.isLunging || state.isShowingOff)
            return false;
        if (state.actorState == Actor.ActorState.Falling && state.fallsSaved != 0)
            return false;
        if (move.magnitude > 0f)
            state.dashDirection = move.normalized;
        else if (aimExplicit && aim.sqrMagnitude > 0.0001f)
            state.dashDirection = aim.normalized;
        else
            state.dashDirection = state.lastRotation.normalized;
        float timeScaler = TimeScaler(in state);
        state.canWalk = false;
        state.canRotate = false;
        state.canDash = false;
        state.isAiming = false;
        state.dashTimer = 0f;
        state.dashCooldownTimer = config.dashCooldown;
        state.dashForce = config.dashSpeed;
        if (state.isSlimed)
            state.dashCooldownTimer *= 1.5f;
        state.isDashing = true;
        state.velocity += config.speedLimit * 1.5f * state.dashDirection * timeScaler;
        state.velocityStored = state.velocity * Mathf.Clamp01(1f - Drag(in state, in config) * config.fixedDelta);
        state.lastRotation = state.dashDirection;
        state.rotation = Quaternion.AngleAxis(Mathf.Atan2(state.dashDirection.y, state.dashDirection.x) * RadToDeg - 90f, Vector3.forward);
        state.lastInputMove = state.dashDirection;
        return true;
    }

    /// <summary>
    /// One fixed step as Actor.ApplyForces then Actor.MoveActor run it: walk and dash forces scaled
    /// by time scale and slide, dash cooldown, turning toward aim or last move, then drag, the speed
    /// limit (doubled in a dash), the static sweep and the other actor. A null environment moves
    /// without static collision.
    /// </summary>
    internal static void Step(ref PlayerMotorState state, in PlayerMotorConfig config, IPlayerMotorEnvironment environment, Vector2 move, Vector2 aim, bool aimExplicit, Vector2 obstaclePosition, bool obstacleActive)
    {
        float dt = config.fixedDelta;
        float timeScaler = TimeScaler(in state);
        float slide = state.slideFactor > 0f ? state.slideFactor : 1f;
        if (state.actorState != Actor.ActorState.Dead)
        {
            // Walk (Actor.CalculateWalk, Player.GetMoveSpeed).
            if (state.canRotate)
            {
                if (move.magnitude > 0f) state.lastInputMove = move;
                else state.aimMoveLag = 0f;
            }
            if (state.canWalk && !state.isStunned && !state.isShowingOff && !state.isFrozen && !state.isLunging &&
                state.actorState == Actor.ActorState.Alive && !state.isSpawningIn)
            {
                float speed = state.isDisarmed ? config.walkSpeedUnarmed : config.walkSpeed;
                if (slide < 1f) speed *= slide;
                speed *= Mathf.Clamp(timeScaler, 1f, 1.75f);
                state.velocity += move * speed * timeScaler * slide;
            }
            // Dash force (Actor.CalculateDash).
            if (state.dashTimer < config.dashDuration)
            {
                state.currentDashAmt = Mathf.Lerp(state.dashForce, 0f, Easing.EaseIn(state.dashTimer / config.dashDuration));
                state.dashTimer += dt * timeScaler;
                state.velocity += state.dashDirection * state.currentDashAmt * timeScaler * slide;
            }
            else if (state.isDashing)
            {
                state.isDashing = false;
                state.dashTimer = config.dashDuration;
            }
            // Dash cooldown (Actor.CooldownDash).
            if (state.dashCooldownTimer > 0f)
            {
                state.dashCooldownTimer -= dt * timeScaler;
                if (state.dashCooldownTimer > config.dashCooldownMoveThreshold * config.dashCooldown)
                {
                    state.canWalk = false;
                    state.canRotate = false;
                }
                else if (state.dashCooldownTimer < config.dashDuration)
                {
                    state.canWalk = true;
                    state.canRotate = true;
                    state.canDash = true;
                }
            }
            else
            {
                state.dashCooldownTimer = 0f;
            }
            // Turning (Actor.RotateSmoothlyTo), stunned and show-off headings excepted.
            if (state.canRotate && !state.isLunging && !state.isFrozen && state.actorState == Actor.ActorState.Alive &&
                !state.isStunned && !state.isShowingOff)
            {
                Vector2 direction = aimExplicit && aim.sqrMagnitude > 0.0001f ? aim.normalized : state.lastInputMove;
                state.lastRotation = direction;
                Quaternion target = Quaternion.AngleAxis(Mathf.Atan2(direction.y, direction.x) * RadToDeg - 90f, Vector3.forward);
                state.rotation = Quaternion.Slerp(state.rotation, target, dt * timeScaler * config.turningSpeed);
            }
        }

        // Actor.MoveActor.
        state.velocity *= timeScaler;
        if (state.velocity.magnitude > 0f)
            state.velocity *= Mathf.Clamp01(1f - Drag(in state, in config) * dt * Mathf.Clamp(timeScaler, 1f, 4f));
        else
            state.velocity = Vector2.zero;
        state.velocity = Vector2.ClampMagnitude(state.velocity, config.speedLimit * (state.isDashing ? 2f : 1f) * timeScaler);
        Vector2 delta = state.velocity * dt;
        if (environment != null && delta.sqrMagnitude > 0f)
            delta = SweepAndSlide(ref state, in config, environment, delta);
        Vector2 next = state.position + delta;
        if (obstacleActive)
        {
            float reach = config.physicsRadius * 2f;
            Vector2 away = next - obstaclePosition;
            float distance = away.magnitude;
            if (distance < reach && distance > 0.0001f)
                next = obstaclePosition + away / distance * reach;
        }
        state.position = next;
        state.velocityStored = state.velocity;
        state.velocity /= timeScaler;
    }

    /// <summary>Stops at the first static hit and slides the rest of the move along the surface once.</summary>
    private static Vector2 SweepAndSlide(ref PlayerMotorState state, in PlayerMotorConfig config, IPlayerMotorEnvironment environment, Vector2 delta)
    {
        PlayerMotorSweepResult sweep = environment.SweepStaticCircle(state.position, config.physicsRadius, delta, config.collisionMask);
        if (sweep.status != PlayerMotorEnvironmentQueryStatus.Supported || !sweep.hit)
            return delta;
        float length = delta.magnitude;
        Vector2 direction = delta / length;
        float travel = Mathf.Max(0f, sweep.distance - 0.001f);
        Vector2 moved = direction * Mathf.Min(travel, length);
        Vector2 remaining = delta - moved;
        Vector2 slide = remaining - Vector2.Dot(remaining, sweep.normal) * sweep.normal;
        float into = Vector2.Dot(state.velocity, sweep.normal);
        if (into < 0f)
            state.velocity -= into * sweep.normal;
        if (slide.sqrMagnitude <= 0f)
            return moved;
        PlayerMotorSweepResult second = environment.SweepStaticCircle(state.position + moved, config.physicsRadius, slide, config.collisionMask);
        if (second.status == PlayerMotorEnvironmentQueryStatus.Supported && second.hit)
            slide = slide.normalized * Mathf.Max(0f, Mathf.Min(second.distance - 0.001f, slide.magnitude));
        return moved + slide;
    }

    private static float TimeScaler(in PlayerMotorState state)
    {
        return state.timeScaler > 0f ? state.timeScaler : 1f;
    }

    private static float Drag(in PlayerMotorState state, in PlayerMotorConfig config)
    {
        return state.drag > 0f ? state.drag : config.defaultDrag;
    }

    private static bool IsTickAfter(uint left, uint right)
    {
        return unchecked((int)(left - right)) > 0;
    }
}
