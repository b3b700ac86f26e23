/*
 * Runs the client's local prediction for one player: it exposes the predicted pose and values read
 * from it, reconciles that prediction with authoritative snapshots, and drives an evidence-gated
 * "local path echo" presentation, together with its latency and continuity metrics.
 * ReconcileLocalPrediction sorts each accepted snapshot into a correction band and stores the
 * result in the shared pending-correction fields, which TryConsumeSimulationCorrection hands out
 * once and then clears. Most entry points return neutral values while prediction is suspended for
 * power-ups or no client simulation exists. Changing that suspension state resets the simulation
 * and clears all pending corrections, latches and input evidence. Echo transitions come from
 * snapshots, input gaps and critical events, and their metrics are flushed in windows of at least
 * ten seconds.
 */
using System;
using System.Globalization;
using System.Text;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

/// <summary>
/// Client-only playable transport mounted beside real Actor/PlayerMotor instances.
/// It never owns actor movement or action mutation.
/// </summary>
public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Returns false unless prediction is enabled, configured for this round, not suspended for
    /// power-ups and backed by a simulation. From the simulation state it copies only velocity and
    /// the dash flag.
    /// </summary>
    public bool TryGetLocalPredictedPose(out PlayableOnlinePredictedPose pose)
    {
        // Assigned first so the out value is a zeroed pose on every false path.
        pose = default;
        if (!predictionEnabled || !predictionConfiguredForRound || powerupPredictionSuspended || clientSimulation == null)
        {
            return false;
        }
        if (!clientSimulation.TryGetCurrentPose(alpha: 1f, out var position, out var rotation, out var state))
        {
            return false;
        }

        pose = new PlayableOnlinePredictedPose
        {
            position = position,
            rotation = rotation,
            velocity = state.velocity,
            isDashing = state.isDashing
        };
        return true;
    }

    /// <summary>
    /// Hands the pending correction to the next fixed tick and clears it: either a
    /// small position/rotation delta or a teleport request. Smooth corrections that
    /// arrive before consumption add up into the same pending delta. The pending
    /// correction is cleared at power-up prediction barriers.
    /// </summary>
    public bool TryConsumeSimulationCorrection(
        out Vector2 positionDelta,
        out float rotationDelta,
        out bool teleport)
    {
        // The outs are written before the availability check, so a false return hands back
        // whatever the fields hold; ClearPendingSimulationPresentation leaves those at zero and
        // false.
        positionDelta = pendingSimCorrectionPositionDelta;
        rotationDelta = pendingSimCorrectionRotationDelta;
        teleport = pendingSimCorrectionTeleport;
        if (!pendingSimCorrectionAvailable)
        {
            return false;
        }

        // Clearing after the read means each accumulated correction or teleport is applied once. A
        // second call before another reconcile returns false.
        ClearPendingSimulationPresentation();
        return true;
    }

    /// <summary>
    /// Unlike TryGetLocalPredictedPose, this does not check predictionEnabled or round
    /// configuration, only suspension and whether a simulation exists.
    /// </summary>
    public void NotifyLocalDiscRecoveredWhileHeld()
    {
        if (powerupPredictionSuspended || clientSimulation == null)
        {
            return;
        }

        clientSimulation.NotifyDiscRecoveredWhileHeld();
    }

    /// <summary>
    /// Resets all four pending-correction fields together. It runs after a correction is consumed
    /// and on every power-up suspension change, so a stale delta or teleport cannot outlive the
    /// trajectory it was computed for.
    /// </summary>
    private void ClearPendingSimulationPresentation()
    {
        pendingSimCorrectionAvailable = false;
        pendingSimCorrectionPositionDelta = Vector2.zero;
        pendingSimCorrectionRotationDelta = 0f;
        pendingSimCorrectionTeleport = false;
    }

    /// <summary>
    /// Fraction of a fixed tick accumulated by the command clock, clamped to [0, 1];
    /// 1 when the fraction is undefined.
    /// </summary>
    public float CommandCadenceFraction
    {
        get
        {
            // The divisor is the fixed tick length. For example, an accumulator of 0.008 gives
            // about 0.48, while values past one tick clamp to 1 and negative values clamp to 0.
            // NaN can only come from a NaN accumulator.
            var fraction = commandAccumulator / 0.016666668f;
            if (float.IsNaN(fraction))
            {
                return 1f;
            }

            return Mathf.Clamp01(fraction);
        }
    }

    public uint LocalPredictedPoseTick
    {
        get
        {
            // Zero is returned as the "no predicted tick" value whenever prediction is suspended
            // or there is no simulation.
            if (powerupPredictionSuspended || clientSimulation == null)
            {
                return 0;
            }

            return clientSimulation.LastSimulatedTick;
        }
    }

    public float LocalPredictedRetrieveCharge
    {
        get
        {
            // A suspended or missing simulation reports no retrieve charge instead of a stale
            // predicted value.
            if (powerupPredictionSuspended || clientSimulation == null)
            {
                return 0f;
            }

            return clientSimulation.CurrentRetrieveCharge;
        }
    }

    public float PredictLocalSpinAngle(Vector2 semanticAim)
    {
        // When prediction is unavailable the angle falls back to 0 instead of a predicted spin.
        if (powerupPredictionSuspended || clientSimulation == null)
        {
            return 0f;
        }

        return clientSimulation.PredictSpinAngle(semanticAim);
    }

    public void NotifyLocalPoseRendered(bool isDashing, bool predicted)
    {
        // Expiry runs first, so a metric armed more than three seconds ago is dropped with a
        // timeout before this frame can complete it.
        ExpirePendingDashPoseMetric();
        // A rising edge: the previous rendered frame was not dashing and this one is.
        var dashStarted = isDashing && !lastRenderedDashing;
        // Updated before the pending check, so edge detection stays correct even on frames where
        // no metric is armed.
        lastRenderedDashing = isDashing;
        if (!pendingDashPoseMetric)
        {
            return;
        }

        // Elapsed time is measured from the arm time, which can be the earlier dash-latch moment
        // (see ArmDashPoseMetric).
        var elapsed = Time.realtimeSinceStartup - pendingDashPoseStartedAt;
        if (!dashStarted)
        {
            return;
        }

        // Clamped so a start frame later than the current frame can never report a negative count.
        var frames = Mathf.Max(0, Time.frameCount - pendingDashPoseStartedFrame);
        clientNetworkRecorder?.ObserveInputToPose(elapsed * 1000d);
        Debug.Log($"[SOLVEDEXNet] PLAYABLE_INPUT_TO_POSE slot={localSlot} inputTick={pendingDashPoseInputTick} mode={(predicted ? "AFTER_PREDICTED" : "BEFORE_INTERPOLATED")} frames={frames} deltaMs={(elapsed * 1000f).ToString("F2", CultureInfo.InvariantCulture)}");
        // Only the first dash onset after arming is reported; frames without a rising edge leave
        // the metric pending until it completes or expires.
        pendingDashPoseMetric = false;
    }

    /// <summary>
    /// Calling this again overwrites any metric still pending, restarting its clock. When a dash
    /// latch was recorded, the measurement starts from that latch time and frame instead of now, so
    /// it covers the whole path from latched input to rendered pose.
    /// </summary>
    private void ArmDashPoseMetric(uint inputTick)
    {
        pendingDashPoseMetric = true;
        pendingDashPoseInputTick = inputTick;
        pendingDashPoseStartedAt = dashLatchMetricAvailable ? dashLatchedAt : Time.realtimeSinceStartup;
        pendingDashPoseStartedFrame = dashLatchMetricAvailable ? dashLatchedFrame : Time.frameCount;
    }

    private void ExpirePendingDashPoseMetric()
    {
        // The window is three seconds of real time, inclusive: an age of exactly 3 s is still
        // waiting.
        if (!pendingDashPoseMetric || Time.realtimeSinceStartup - pendingDashPoseStartedAt <= 3f)
        {
            return;
        }

        clientNetworkRecorder?.ObserveInputToPoseTimeout();
        Debug.LogWarning($"[SOLVEDEXNet] PLAYABLE_INPUT_TO_POSE_EXPIRED slot={localSlot} inputTick={pendingDashPoseInputTick} timeoutMs={3000f.ToString("F0", CultureInfo.InvariantCulture)}");
        pendingDashPoseMetric = false;
    }

    // -- Local path echo: evidence-gated presentation-only bridge --

    public bool TryGetLocalPathEchoPose(out PlayableOnlineLocalPathEchoPose pose)
    {
        pose = default;
        // Short-circuits, so when the echo is inactive the echo's TryGetPose is never called and
        // the pose stays default.
        return LocalPathEchoActive && localPathEcho.TryGetPose(out pose);
    }

    private void ObserveLocalPathEchoSnapshot(
        in PlayerMotorState selfMotorState,
        in PlayableOnlineActionState selfActionState,
        in PlayableOnlineActorFrame localActor,
        in PlayableOnlineActorFrame remoteActor,
        uint snapshotSequence,
        uint snapshotServerTick,
        uint ackedInputTick,
        uint criticalEventWatermark)
    {
        // Nothing is recorded when the echo is disabled, not configured for this round, or
        // missing.
        if (!localPathEchoEnabled || !localPathEchoConfiguredForRound || localPathEcho == null)
        {
            return;
        }

        // ObserveAnnounced is on the left of the ||, so the watermark is always recorded;
        // HasPending is consulted only when no new critical event was announced.
        var localCriticalEvent = localPathEchoCriticalPrefix.ObserveAnnounced(criticalEventWatermark)
                                 || localPathEchoCriticalPrefix.HasPending;
        // Each action flag is set when either the snapshot's actor frame or the reconciled
        // motor/action state shows the activity, so one side alone is enough.
        var actions = PlayableOnlineLocalPathEchoActionFlags.None;
        if (localActor.IsDashing || selfMotorState.isDashing)
        {
            actions |= PlayableOnlineLocalPathEchoActionFlags.DashAttack;
        }

        // Grab readiness, grab range, attack cooldown and the melee and lunge timers all count as
        // melee activity.
        if (localActor.CanGrabDisc
            || localActor.GrabRange > 0f
            || selfActionState.isCoolingAttack
            || selfActionState.attackCooldownTimer > 0f
            || selfActionState.meleeTimer > 0f
            || selfActionState.lungeCooldownTimer > 0f
            || selfActionState.lungeTimer > 0f
            || selfMotorState.isLunging)
        {
            actions |= PlayableOnlineLocalPathEchoActionFlags.Melee;
        }

        if (localActor.IsAiming || selfMotorState.isAiming)
        {
            actions |= PlayableOnlineLocalPathEchoActionFlags.DiscAim;
        }

        if (localActor.RetrieveCharge != 0 || selfActionState.retrieveCharge > 0f)
        {
            actions |= PlayableOnlineLocalPathEchoActionFlags.DiscReturn;
        }

        // The third argument folds the remote actor's stun, dash, aim, retrieve charge and status
        // flags into one boolean.
        var remoteState = PlayableOnlineLocalPathEchoRemoteState.FromAuthoritativeSnapshot(
            remoteActor.ActorState == Actor.ActorState.Alive,
            remoteActor.CharacterVisible,
            remoteActor.IsStunned || remoteActor.IsDashing || remoteActor.IsAiming || remoteActor.RetrieveCharge != 0 || remoteActor.StatusFlags != PlayableOnlineActorStatus.None,
            (uint)remoteActor.ActivePowerup != 0,
            remoteActor.Position,
            remoteActor.Velocity);
        var evidence = new PlayableOnlineLocalPathEchoSnapshot
        {
            snapshotSequence = snapshotSequence,
            serverTick = snapshotServerTick,
            ackedInputTick = ackedInputTick,
            motor = selfMotorState,
            actorAlive = localActor.ActorState == Actor.ActorState.Alive,
            characterVisible = localActor.CharacterVisible,
            statusActive = localActor.IsStunned || localActor.StatusFlags != PlayableOnlineActorStatus.None,
            powerupActive = (uint)localActor.ActivePowerup != 0,
            movingSupportActive = (selfMotorState.contaminationFlags & PlayerMotorContaminationFlags.MovingContactCorrectionRendered) != 0,
            authoritativeEvent = localCriticalEvent,
            teleported = (selfMotorState.contaminationFlags & PlayerMotorContaminationFlags.ReplayTeleport) != 0,
            actions = actions,
            remotePosition = remoteState.position,
            remoteVelocity = remoteState.velocity,
            remoteCollidable = remoteState.collidable,
            remoteStatusActive = remoteState.statusActive,
            remotePowerupActive = remoteState.powerupActive
        };

        // The current client tick goes with the evidence, so the echo can compare the snapshot's
        // acknowledged input tick against local progress.
        var transition = localPathEcho.ObserveSnapshot(in evidence, clientTick);
        ObserveLocalPathEchoTransition(in transition, "snapshot", snapshotServerTick);
    }

    private void NotifyLocalPathEchoInputGap(uint causalTick)
    {
        if (!localPathEchoEnabled || !localPathEchoConfiguredForRound || localPathEcho == null)
        {
            return;
        }

        // An input gap has no snapshot of its own, so the transition is logged against the latest
        // snapshot's server tick.
        var transition = localPathEcho.NotifyInputGap(causalTick);
        ObserveLocalPathEchoTransition(in transition, "input-gap", latestSnapshotServerTick);
    }

    private void ObserveLocalPathEchoAuthoritativeEvent(in PlayableOnlineEventFrame evt)
    {
        // When the echo is disabled the prefix tracker never sees the event, and a tripped echo
        // follows only when ObserveReceived returns true.
        if (!localPathEchoEnabled || !localPathEchoCriticalPrefix.ObserveReceived(evt.EventId))
        {
            return;
        }

        TripLocalPathEchoForCriticalEvent(in evt, "reliable-event");
    }

    public void ObserveLocalPathEchoCriticalEventApplied(in PlayableOnlineEventFrame evt)
    {
        // Only event ids after the last applied id trip the echo. The trip happens before
        // ObserveApplied records the id, so repeating the same event is ignored.
        if (!localPathEchoEnabled || !IsTickAfter(evt.EventId, localPathEchoCriticalPrefix.AppliedEventId))
        {
            return;
        }

        TripLocalPathEchoForCriticalEvent(in evt, "applied-event");
        localPathEchoCriticalPrefix.ObserveApplied(evt.EventId);
    }

    private void TripLocalPathEchoForCriticalEvent(in PlayableOnlineEventFrame evt, string origin)
    {
        // Callers check only the enabled flag, so round configuration and the echo's existence are
        // checked here.
        if (!localPathEchoConfiguredForRound || localPathEcho == null)
        {
            return;
        }

        // The event's own causal input tick is used only when it concerns the local slot and is
        // non-zero; otherwise the current client tick stands in as the cause.
        var causalInput = evt.SubjectSlot == localSlot && evt.CausalInputTick != 0
            ? evt.CausalInputTick
            : clientTick;
        // Only a game-over for the local slot is passed on as a restart.
        var gameOverRestart = evt.Type == PlayableOnlineEventType.GameOver && evt.SubjectSlot == localSlot;
        var transition = localPathEcho.NotifyAuthoritativeEvent(causalInput, gameOverRestart);
        ObserveLocalPathEchoTransition(in transition, origin, evt.ServerTick);
    }

    private void ObserveLocalPathEchoTransition(
        in PlayableOnlineLocalPathEchoTransition transition,
        string origin,
        uint serverTick)
    {
        // This gate also covers the metric updates and the input-delta reset below, so with
        // verbose logging off, exits and ack errors go uncounted.
        if (!localPathEchoEnabled || !NetMode.VerboseNetworkLogging)
        {
            return;
        }

        if (localPathEchoMetrics != null)
        {
            if (transition.exitedEcho)
            {
                localPathEchoMetrics.ObserveExit(transition.exitCause);
                // Commands already sent in the exited echo interval are outside the
                // echo-entry-to-directed-delta window when a later echo starts.
                localPathEchoInputDeltaPending = false;
            }

            if (transition.hasAckComparison)
            {
                localPathEchoMetrics.ObserveAck(
                    transition.ackPositionError,
                    transition.ackRotationErrorDegrees,
                    transition.ackVelocityError);
            }
        }

        // Transitions that neither entered nor exited the echo, carry no exit cause and have no
        // ack comparison are not logged.
        if (!transition.enteredEcho && !transition.exitedEcho &&
            transition.exitCause == PlayableOnlineLocalPathEchoExitCause.None && !transition.hasAckComparison)
        {
            return;
        }

        Debug.Log(
            $"[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_TRANSITION slot={localSlot} origin={origin} serverTick={serverTick} from={transition.previousPhase} to={transition.phase} cause={PlayableOnlineLocalPathEcho.ExitCauseToken(transition.exitCause)} ackPositionError={transition.ackPositionError.ToString("F6", CultureInfo.InvariantCulture)} ackRotationError={transition.ackRotationErrorDegrees.ToString("F3", CultureInfo.InvariantCulture)} ackVelocityError={transition.ackVelocityError.ToString("F6", CultureInfo.InvariantCulture)}");
    }

    private void ObserveLocalPathEchoInputDirection(uint inputTick, Vector2 move, PlayableOnlineLocalPathEchoPhase phase)
    {
        if (!LocalPathEchoMetricsEnabled)
        {
            return;
        }

        // Inputs shorter than 0.01 count as no direction. Otherwise the direction is normalized,
        // so only heading matters.
        var direction = move.sqrMagnitude > 0.0001f
            ? move.normalized
            : Vector2.zero;
        // For example, (0.6, 0.8) after (1, 0) differs by a squared distance of 0.8, which counts
        // as a change.
        var changed = !localPathEchoHasLastInputDirection ||
                      (direction - localPathEchoLastInputDirection).sqrMagnitude > 0.0001f;
        localPathEchoHasLastInputDirection = true;
        localPathEchoLastInputDirection = direction;
        if (!changed)
        {
            return;
        }

        // Any direction change cancels the measurement in progress. A new one starts only in the
        // Echo phase, with a non-zero direction and a rendered position to use as the baseline.
        localPathEchoInputDeltaPending = false;
        if (phase != PlayableOnlineLocalPathEchoPhase.Echo ||
            direction.sqrMagnitude <= 0.0001f ||
            !localPathEchoHasRenderedPosition)
        {
            return;
        }

        localPathEchoInputDeltaPending = true;
        localPathEchoInputDeltaTick = inputTick;
        localPathEchoInputDeltaDirection = direction;
        localPathEchoInputDeltaBaseline = localPathEchoLastRenderedPosition;
        localPathEchoInputDeltaStartedAt = Time.realtimeSinceStartup;
        localPathEchoInputDeltaStartedFrame = Time.frameCount;
    }

    public void ObserveLocalPathEchoPresentation(in PlayableOnlinePresentationContinuityResult result)
    {
        if (!LocalPathEchoMetricsEnabled)
        {
            return;
        }

        // Frames with no pose source are left out of the presentation counts and do not move the
        // baseline.
        if (result.source == PlayableOnlinePresentationPoseSource.None)
        {
            return;
        }

        var echoFrame = result.source == PlayableOnlinePresentationPoseSource.LocalPathEcho;
        localPathEchoMetrics.ObservePresentation(echoFrame);
        // A seam is recorded only when the source switches into or out of the echo; switches
        // between other sources are not.
        if (result.sourceChanged &&
            (result.previousSource == PlayableOnlinePresentationPoseSource.LocalPathEcho || result.source == PlayableOnlinePresentationPoseSource.LocalPathEcho))
        {
            localPathEchoMetrics.ObserveSeam(
                result.rawPositionDelta,
                result.rawAngleDelta,
                result.renderedPositionDelta,
                result.renderedAngleDelta);
            Debug.Log($"[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_SEAM slot={localSlot} from={result.previousSource} to={result.source} reset={(result.reset ? 1 : 0)} rawPositionDelta={result.rawPositionDelta.ToString("F6", CultureInfo.InvariantCulture)} rawAngleDelta={result.rawAngleDelta.ToString("F6", CultureInfo.InvariantCulture)} renderedPositionDelta={result.renderedPositionDelta.ToString("F6", CultureInfo.InvariantCulture)} renderedAngleDelta={result.renderedAngleDelta.ToString("F6", CultureInfo.InvariantCulture)}");
        }

        if (localPathEchoInputDeltaPending && echoFrame)
        {
            // Count only motion away from the pose visible when movement direction
            // changed.  A shared collidable pushback may be an unrelated negative
            // projection; it cannot erase a later frame where the actual heading
            // is now visible relative to the recorded baseline.
            var visibleDelta = result.position - localPathEchoInputDeltaBaseline;
            // Projection onto the input heading. With baseline (0, 0), direction (1, 0) and
            // position (0.02, -0.5), the directed delta is 0.02, which completes the measurement
            // despite the large sideways motion.
            var directedDelta = Vector2.Dot(visibleDelta, localPathEchoInputDeltaDirection);
            if (directedDelta > 0.0001f)
            {
                var elapsed = Mathf.Max(0f, Time.realtimeSinceStartup - localPathEchoInputDeltaStartedAt);
                Debug.Log($"[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_INPUT_TO_DELTA slot={localSlot} inputTick={localPathEchoInputDeltaTick} frames={Mathf.Max(0, Time.frameCount - localPathEchoInputDeltaStartedFrame)} deltaMs={(elapsed * 1000f).ToString("F2", CultureInfo.InvariantCulture)} direction={FormatVector(localPathEchoInputDeltaDirection)} visibleDelta={FormatVector(visibleDelta)} directedDelta={directedDelta.ToString("F6", CultureInfo.InvariantCulture)}");
                localPathEchoInputDeltaPending = false;
            }
        }
        // Updated on every frame with a source, echo or not, so the next direction change has a
        // current baseline.
        localPathEchoLastRenderedPosition = result.position;
        localPathEchoHasRenderedPosition = true;
    }

    private void MaybeLogLocalPathEchoMetric(bool force = false)
    {
        if (!LocalPathEchoMetricsEnabled)
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        // Expiry is checked on every call, independent of the ten-second window, so a stalled
        // input-to-delta measurement is dropped after three seconds.
        if (localPathEchoInputDeltaPending &&
            now - localPathEchoInputDeltaStartedAt > 3f)
        {
            Debug.LogWarning($"[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_INPUT_TO_DELTA_EXPIRED slot={localSlot} inputTick={localPathEchoInputDeltaTick} timeoutMs={3000f.ToString("F0", CultureInfo.InvariantCulture)}");
            localPathEchoInputDeltaPending = false;
        }

        var elapsed = Mathf.Max(0f, now - localPathEchoMetricWindowStartedAt);
        // Unless forced, a window is flushed only once at least ten seconds have passed.
        if (!force && elapsed < 10f)
        {
            return;
        }

        // A window with no frames, exits, ack samples or seam samples just restarts the timer, so
        // idle time does not stretch the next window.
        if (localPathEchoMetrics.TotalPresentationFrames == 0 &&
            localPathEchoMetrics.TotalExits == 0 &&
            localPathEchoMetrics.AckSamples == 0 &&
            localPathEchoMetrics.SeamSamples == 0)
        {
            localPathEchoMetricWindowStartedAt = now;
            return;
        }

        var line = $"[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_METRIC slot={localSlot} windowSeconds={elapsed.ToString("F2", CultureInfo.InvariantCulture)} authorityFrames={localPathEchoMetrics.AuthorityFrames} echoFrames={localPathEchoMetrics.EchoFrames} echoPct={localPathEchoMetrics.EchoPercentage.ToString("F2", CultureInfo.InvariantCulture)} exits={localPathEchoMetrics.TotalExits} exitsByCause={FormatLocalPathEchoExitCounts()} ackSamples={localPathEchoMetrics.AckSamples} ackPositionAvg={localPathEchoMetrics.AckPositionAverage.ToString("F6", CultureInfo.InvariantCulture)} ackPositionMax={localPathEchoMetrics.AckPositionMaximum.ToString("F6", CultureInfo.InvariantCulture)} ackRotationAvg={localPathEchoMetrics.AckRotationAverage.ToString("F3", CultureInfo.InvariantCulture)} ackRotationMax={localPathEchoMetrics.AckRotationMaximum.ToString("F3", CultureInfo.InvariantCulture)} ackVelocityAvg={localPathEchoMetrics.AckVelocityAverage.ToString("F6", CultureInfo.InvariantCulture)} ackVelocityMax={localPathEchoMetrics.AckVelocityMaximum.ToString("F6", CultureInfo.InvariantCulture)} seamSamples={localPathEchoMetrics.SeamSamples} rawSeamPositionAvg={localPathEchoMetrics.RawSeamPositionAverage.ToString("F6", CultureInfo.InvariantCulture)} rawSeamPositionMax={localPathEchoMetrics.RawSeamPositionMaximum.ToString("F6", CultureInfo.InvariantCulture)} rawSeamAngleAvg={localPathEchoMetrics.RawSeamAngleAverage.ToString("F3", CultureInfo.InvariantCulture)} rawSeamAngleMax={localPathEchoMetrics.RawSeamAngleMaximum.ToString("F3", CultureInfo.InvariantCulture)} renderedSeamPositionAvg={localPathEchoMetrics.RenderedSeamPositionAverage.ToString("F6", CultureInfo.InvariantCulture)} renderedSeamPositionMax={localPathEchoMetrics.RenderedSeamPositionMaximum.ToString("F6", CultureInfo.InvariantCulture)} renderedSeamAngleAvg={localPathEchoMetrics.RenderedSeamAngleAverage.ToString("F3", CultureInfo.InvariantCulture)} renderedSeamAngleMax={localPathEchoMetrics.RenderedSeamAngleMaximum.ToString("F3", CultureInfo.InvariantCulture)}";
        Debug.Log(line);
        // The window is folded into the network summary before ResetWindow, so the summary sees
        // this window's counts.
        FoldLocalPathEchoWindowIntoNetworkSummary();
        localPathEchoMetrics.ResetWindow();
        localPathEchoMetricWindowStartedAt = now;
    }

    private string FormatLocalPathEchoExitCounts()
    {
        var builder = new StringBuilder();
        // Walks exit-cause values 1 through 21, leaving out 0 and any cause with a zero count, and
        // joins the rest as token:count separated by commas.
        for (var causeValue = 1; causeValue <= 21; causeValue++)
        {
            var cause = (PlayableOnlineLocalPathEchoExitCause)causeValue;
            var count = localPathEchoMetrics.ExitCount(cause);
            if (count == 0)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(',');
            }

            builder.Append(PlayableOnlineLocalPathEcho.ExitCauseToken(cause));
            builder.Append(':');
            builder.Append(count);
        }

        // "none" stands in when no cause had any exits in the window.
        return builder.Length == 0 ? "none" : builder.ToString();
    }

    private void ReconcileLocalPrediction(
        in PlayerMotorState authoritative,
        in PlayableOnlineActionState authoritativeAction,
        uint acknowledgedInputTick,
        in PlayableOnlineActorFrame remoteActor,
        uint snapshotServerTick)
    {
        // Nothing is reconciled while prediction is off, unconfigured, suspended for power-ups or
        // without a simulation.
        if (!predictionEnabled || !predictionConfiguredForRound || powerupPredictionSuspended || clientSimulation == null)
        {
            return;
        }

        if (powerupPredictionReseedBarrierActive)
        {
            // A submitted power command may still be acknowledged by a snapshot
            // whose post-actor sync predates the room barrier.  It is trajectory
            // history, not proof that an idle or stunned actor did not consume
            // it, so field/counter/tick absence must not reopen real prediction.
            if (IsTickAfter(powerupPredictionReseedInputTick, acknowledgedInputTick))
            {
                if (NetMode.VerboseNetworkLogging)
                {
                    Debug.Log($"[SOLVEDEXNet] PLAYABLE_POWERUP_RESTORE_SKIPPED slot={localSlot} serverTick={snapshotServerTick} ack={acknowledgedInputTick} reseedTick={powerupPredictionReseedInputTick}");
                }

                return;
            }

            powerupPredictionReseedBarrierActive = false;
        }

        // We may be ahead of the ack, or the ack may be ahead of our predicted
        // timeline after reconnect/focus recovery.  Either way the authoritative
        // versioned snapshot re-bases the history.
        var restoreContamination = authoritative.contaminationFlags & (PlayerMotorContaminationFlags.AuthoritativeEvent
                                                                    | PlayerMotorContaminationFlags.ReplayTeleport
                                                                    | PlayerMotorContaminationFlags.MovingContactCorrectionRendered);
        if (PlayableOnlineSnapshotCausality.ShouldSkipPredictionRestore(authoritative.contaminationFlags))
        {
            if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log($"[SOLVEDEXNet] PLAYABLE_SIM_RESTORE_SKIPPED slot={localSlot} serverTick={snapshotServerTick} ack={acknowledgedInputTick} reason={restoreContamination}");
            }

            MaybeLogPredictionMetric();
            return;
        }

        // The remote actor's authoritative position is the replay's only dynamic
        // obstacle; it blocks only while that actor is alive.
        clientSimulation.SetDynamicObstacle(
            remoteActor.Position,
            remoteActor.ActorState == Actor.ActorState.Alive);

        var result = clientSimulation.ApplyAuthoritativeState(
            in authoritative,
            in authoritativeAction,
            acknowledgedInputTick,
            clientTick,
            snapshotServerTick);

        // A rejected state leaves the pending corrections untouched but still gives the metric log
        // its chance.
        if (!result.accepted)
        {
            MaybeLogPredictionMetric();
            return;
        }

        if (clientTelemetry != null)
        {
            // Counts inputs sent past the acknowledgement: client tick 120 with ack 115 gives 5,
            // and an ack at or ahead of the client tick gives 0. It is reported alongside the
            // simulation's own replayed tick count.
            var replayed = IsTickAfter(clientTick, acknowledgedInputTick) ? (int)(clientTick - acknowledgedInputTick) : 0;
            clientTelemetry.ObserveAckAndReplay((uint)replayed, result.replayedTicks);
        }

        switch (result.band)
        {
            case PlayableOnlineSimCorrectionBand.HistoryRebase:
                // A history rebase counts as a silent correction: the error is recorded, but
                // nothing is queued for display.
                predictionSilentCorrections++;
                predictionErrors.Add(result.positionError);
                predictionRawErrors.Add(result.positionError);
                if (clientTelemetry != null)
                {
                    clientTelemetry.ObserveCorrection(PlayableOnlineTelemetryCorrectionBand.Silent, result.positionError);
                }

                LatchReplayDashPresentation(in result);
                break;
            case PlayableOnlineSimCorrectionBand.SmoothCorrectionRequired:
                // The small authoritative delta becomes a pending display delta
                // consumed by the next fixed tick, while the predicted pose used for
                // sending/history/replay remains unchanged.
                predictionSmoothCorrections++;
                predictionErrors.Add(result.positionError);
                predictionRawErrors.Add(result.positionError);
                if (clientTelemetry != null)
                {
                    clientTelemetry.ObserveCorrection(PlayableOnlineTelemetryCorrectionBand.Smooth, result.positionError);
                }

                // A teleport flag that is already pending stays set, and the accumulated delta is
                // handed out with it.
                pendingSimCorrectionAvailable = true;
                pendingSimCorrectionPositionDelta += result.renderedPositionDelta;
                pendingSimCorrectionRotationDelta += result.renderedRotationDelta;
                LatchReplayDashPresentation(in result);
                break;
            case PlayableOnlineSimCorrectionBand.HardTeleportRequired:
            {
                // Take the authoritative value, clear any remaining display delta
                // and request a single teleport on the next fixed tick.
                predictionSnapCorrections++;
                LatchReplayDashPresentation(in result);
                predictionErrors.Add(result.positionError);
                predictionRawErrors.Add(result.positionError);
                if (clientTelemetry != null)
                {
                    clientTelemetry.ObserveCorrection(PlayableOnlineTelemetryCorrectionBand.Hard, result.positionError);
                }

                pendingSimCorrectionAvailable = true;
                pendingSimCorrectionPositionDelta = Vector2.zero;
                pendingSimCorrectionRotationDelta = 0f;
                pendingSimCorrectionTeleport = true;
                break;
            }
        }

        // History rebases are left out of this verbose log; smooth and hard corrections are logged
        // with their error and replay count.
        if (NetMode.VerboseNetworkLogging && result.band != PlayableOnlineSimCorrectionBand.HistoryRebase)
        {
            Debug.Log($"[SOLVEDEXNet] PLAYABLE_SIM_RECONCILE slot={localSlot} serverTick={snapshotServerTick} ack={acknowledgedInputTick} inputTick={clientTick} band={result.band} replayed={result.replayedTicks} error={result.positionError.ToString("F4", CultureInfo.InvariantCulture)} rotError={result.rotationErrorDegrees.ToString("F2", CultureInfo.InvariantCulture)}");
        }

        MaybeLogPredictionMetric();
    }

    private bool UpdatePowerupPredictionSuspension(
        bool shouldSuspend,
        int activePowerupMask,
        PlayerMotorContaminationFlags motorFlags,
        uint snapshotServerTick)
    {
        // Returns false and changes nothing when the requested state matches the current one.
        if (shouldSuspend == powerupPredictionSuspended)
        {
            return false;
        }

        powerupPredictionSuspended = shouldSuspend;
        // On every transition, either way, the reseed barrier and its tick are cleared, the
        // simulation is reset and all pending corrections and presentation latches are dropped.
        powerupPredictionReseedBarrierActive = false;
        powerupPredictionReseedInputTick = 0;
        if (clientSimulation != null)
        {
            clientSimulation.Reset();
        }

        ClearPendingSimulationPresentation();
        pendingPredictedDashPresentation = false;
        pendingDashPoseMetric = false;
        dashLatchMetricAvailable = false;
        attackLatchMetricAvailable = false;
        throwLatchMetricAvailable = false;
        // Input evidence from before this reset no longer applies to the new trajectory.
        predictedPresentationInputs.Clear();
        predictedActionConfirmations.Clear();
        pendingPredictedAttacks.Clear();
        lastReplayDashLatchedCausalTick = 0;
        Debug.Log($"[SOLVEDEXNet] PLAYABLE_POWERUP_PREDICTION_{(shouldSuspend ? "SUSPENDED" : "RESUMING")} slot={localSlot} mode={PlayableOnlinePredictionPolicy.LogToken(predictionMode)} serverTick={snapshotServerTick} powerups=0x{activePowerupMask.ToString("x", CultureInfo.InvariantCulture)} motorFlags=0x{((uint)motorFlags).ToString("x", CultureInfo.InvariantCulture)}");
        // True only on the transition that resumes prediction, so the caller can tell a resume
        // from a suspend or a no-op.
        return !shouldSuspend;
    }
}
