/*
 * Builds one client input command per call, runs it through local prediction and the presentation
 * queues, and sends it under a backpressure policy. It also configures, resets and tears down the
 * client prediction simulation and the local path echo. SendCommand picks a frame, stores it in
 * the input ring and the causal-edge ledger, and runs the predicted simulation. Its results go
 * into single-slot and FIFO queues that other code drains through the TryConsume methods. The
 * command carries the current frame plus the two previous ring frames. ConfigureLocalPrediction or
 * ConfigureLocalPathEcho must run before prediction or echo does anything, and
 * ResetLocalPrediction disarms both while keeping cached configuration.
 */
using System;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Unity.Collections;
using Unity.Networking.Transport;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Returns true when the command was handed to the transport and false on a best-effort
    /// backpressure drop. It throws when the causal-edge ledger is full, when input redundancy is
    /// missing, or when the begin status is neither proceed nor drop. Everything up to the send has
    /// already happened by the time it returns false, including the tick advance, the ring write,
    /// the prediction step and the presentation enqueue. A dropped tick still reaches the server
    /// later, as input1 or input2 of the next commands.
    /// </summary>
    bool SendCommand()
    {
        // Advanced first, so the ring slot, path echo, ledger record, predicted input and outgoing
        // command all use the same tick number.
        clientTick++;
        // Source priority is disc proof, then synthetic combat, then synthetic input, then the
        // sampled local frame. Only the sampled path clears the dash, attack and throw latches.
        NetProtocol.InputFrame frame = syntheticDiscProof
            ? BuildDiscProofFrame(clientTick, localSlot)
            : syntheticCombat
                ? BuildSyntheticCombatFrame(clientTick, localSlot)
                : syntheticInput ? BuildSyntheticFrame(clientTick, localSlot) : SampleLocalFrame();
        // The slot is the tick modulo the ring size; with a ring of 128, tick 130 overwrites slot
        // 2, which held tick 2. The command below reads the two previous slots back out of this
        // ring.
        inputRing[(int)(clientTick % (uint)InputRingSize)] = frame;

        // Recorded before prediction runs. The callee repeats the enabled check and also requires
        // a configured round and an existing echo.
        if (localPathEchoEnabled)
            RecordLocalPathEchoCommand(clientTick, in frame);
        // Uses the quantized axes straight from the frame, so the ledger sees exactly the values
        // that go on the wire.
        var causalObservation = new PlayableOnlineCausalEdgeRecord
        {
            Tick = clientTick,
            MoveX = frame.moveX,
            MoveY = frame.moveY,
            AimX = frame.aimX,
            AimY = frame.aimY,
            Buttons = frame.buttons
        };
        // A failed capture aborts the send by throwing, after the tick and ring slot have already
        // advanced. The out flag only reports whether this call stored a new record, and only then
        // is the captured counter bumped.
        if (!causalEdgeLedger.TryCapture(ref causalObservation, out bool causalEdgeCaptured))
            throw new InvalidOperationException(
                "causal-edge-ledger-capacity pending=" + causalEdgeLedger.PendingCount +
                " capacity=" + InputRingSize);
        if (causalEdgeCaptured) CausalEdgesCaptured++;
        // Fills the shared scratch buffer with the ledger records to ship with this tick and
        // returns how many are valid. The command below carries both the buffer and this count.
        int causalEdgeCount = causalEdgeLedger.CopyForCommand(
            clientTick,
            outgoingCausalEdgeScratch);
        // ExpiredCount is cumulative, so only the growth since the last call is logged. For
        // example, ledger 7 and last seen 4 logs count=3 and stores 7.
        if (causalEdgeLedger.ExpiredCount > CausalEdgesExpired)
        {
            long expired = causalEdgeLedger.ExpiredCount - CausalEdgesExpired;
            CausalEdgesExpired = causalEdgeLedger.ExpiredCount;
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CAUSAL_EDGE_EXPIRED slot=" + localSlot +
                             " count=" + expired +
                             " pending=" + causalEdgeLedger.PendingCount +
                             " maxAgeTicks=" +
                             128U);
        }
        bool dash = (frame.buttons & NetProtocol.ButtonDash) != 0;
        // Unlike the block below, this also requires the simulation to be seeded. It only decides
        // whether an unpredicted dash may arm the dash pose metric.
        bool predictionLocal = predictionEnabled && predictionConfiguredForRound &&
                               !powerupPredictionSuspended && clientSimulation != null &&
                               clientSimulation.IsSeeded;
        bool predictedDashAccepted = false;
        bool predictedDashMirror = false;
        // Runs even when the simulation is not yet seeded. What RecordAndSimulate does in that
        // state is decided inside the simulation.
        if (predictionEnabled && predictionConfiguredForRound && !powerupPredictionSuspended &&
            clientSimulation != null)
        {
            var move = new Vector2(NetProtocol.DequantizeAxis(frame.moveX),
                                   NetProtocol.DequantizeAxis(frame.moveY));
            var aim = new Vector2(NetProtocol.DequantizeAxis(frame.aimX),
                                   NetProtocol.DequantizeAxis(frame.aimY));
            // The mirrored held-disc count is trusted only in the range 0..2; -1 or 3 both become
            // 0, which also makes discAvailable false.
            int heldDiscCount = speculativeAttackHeldDiscCount >= 0 &&
                                speculativeAttackHeldDiscCount <= 2
                ? speculativeAttackHeldDiscCount
                : 0;
            bool attack = (frame.buttons & NetProtocol.ButtonAttack) != 0;
            // A non-negative count from the simulation decides the budget directly. A negative
            // count defers to the published attack-sequence mirror, and with no mirror published
            // the budget is false.
            int predictedAttacksLeft = clientSimulation.CurrentAttacksLeft;
            bool attackBudgetAvailable = predictedAttacksLeft >= 0
                ? predictedAttacksLeft > 0
                : speculativeAttackSequenceMirror != null &&
                  speculativeAttackSequenceMirror.HasThrowBudget(
                      clientTick,
                      heldDiscCount);
            // With no attack press this equals the attack budget. With an attack press it also
            // needs two. For example, 1 attack left and attack pressed gives attackBudgetAvailable
            // true and throwBudgetAvailable false; with a negative simulation count it needs two
            // held discs instead.
            bool throwBudgetAvailable = attackBudgetAvailable &&
                (!attack ||
                 (predictedAttacksLeft >= 0
                     ? predictedAttacksLeft >= 2
                     : heldDiscCount >= 2));
            var predictedInput = new PlayableOnlineSimInput
            {
                tick = clientTick,
                move = move,
                aim = aim,
                aimExplicit = (frame.buttons & NetProtocol.ButtonAimExplicit) != 0,
                dashEdge = dash,
                attackEdge = attack,
                throwReleaseEdge = (frame.buttons & NetProtocol.ButtonThrowRelease) != 0,
                throwHeld = (frame.buttons & NetProtocol.ButtonThrowHeld) != 0,
                throwHeldPreviousTick = lastSentThrowHeld,
                attackBudgetAvailable = attackBudgetAvailable,
                discAvailable = heldDiscCount > 0,
                heldDiscCount = heldDiscCount,
                throwBudgetAvailable = throwBudgetAvailable
            };
            PlayableOnlineSimTickResult predictedTick =
                clientSimulation.RecordAndSimulate(ref predictedInput);
            // Both flags take the same value. The first gates the dash pose metric, and the second
            // is passed into the presentation queue entry.
            predictedDashAccepted = predictedTick.dashAccepted;
            predictedDashMirror = predictedTick.dashAccepted;
            // Single slot: a newer accepted dash overwrites one not yet consumed. The direction
            // counts as valid when its length exceeds 0.01, since its squared length must exceed
            // 0.0001.
            if (predictedTick.dashAccepted)
            {
                pendingPredictedDashPresentation = true;
                pendingPredictedDashTick = clientTick;
                pendingPredictedDashDirection = predictedTick.dashDirection;
                pendingPredictedDashDirectionValid =
                    predictedTick.dashDirection.sqrMagnitude > 0.0001f;
            }
            // At most 8 attacks wait for presentation; further accepted attacks this tick are not
            // queued while consumers lag.
            if (predictedTick.attackAccepted &&
                pendingPredictedAttacks.Count < 8)
            {
                // Without a latched press time the entry is stamped with the current time and
                // frame, so its latch-to-presentation span starts now.
                var metricNow = Time.realtimeSinceStartup;
                pendingPredictedAttacks.Enqueue(new PendingPredictedAttack
                {
                    causalTick = predictedTick.attackCausalTick,
                    direction = predictedTick.attackDirection,
                    latchedAt = attackLatchMetricAvailable ? attackLatchedAt : metricNow,
                    latchedFrame = attackLatchMetricAvailable ? attackLatchedFrame : Time.frameCount,
                    variant = predictedTick.attackVariant
                });
            }
        }

        // Per-command tallies, counted only when prediction is enabled: active when configured and
        // seeded, inactive when configured but unseeded, unconfigured otherwise.
        if (predictionEnabled)
        {
            if (predictionConfiguredForRound && clientSimulation != null)
            {
                if (clientSimulation.IsSeeded) predictionActiveTicks++;
                else predictionInactiveTicks++;
            }
            else predictionUnconfiguredTicks++;
        }

        // Only an accepted input uses the short held-intent proof. Rejected or
        // pre-seed presses remain open for their exact delayed response.
        if (dash && !pendingDashPoseMetric &&
            (predictedDashAccepted || (!predictionLocal && !lastRenderedDashing)))
            ArmDashPoseMetric(clientTick);
        // Any dash press consumes the dash latch metric, whether or not the pose metric was armed
        // above.
        if (dash) dashLatchMetricAvailable = false;
        // Captures the old hold state before the update so the presentation entry can see a hold
        // ending, and the next command reads the new value as its previous tick.
        bool throwHeldPrevious = lastSentThrowHeld;
        lastSentThrowHeld = (frame.buttons & NetProtocol.ButtonThrowHeld) != 0;
        // Must run before the attack and throw latch flags are cleared below, because the enqueue
        // copies the latched times only while those flags are set.
        EnqueuePredictedInputPresentation(clientTick, in frame, throwHeldPrevious,
            predictedDashMirror);
        if ((frame.buttons & NetProtocol.ButtonAttack) != 0)
            attackLatchMetricAvailable = false;
        if ((frame.buttons & NetProtocol.ButtonThrowRelease) != 0)
            throwLatchMetricAvailable = false;

        // Checked after prediction has already consumed this tick, so a missing redundancy object
        // throws with the simulation advanced.
        if (clientInputRedundancy == null) throw new InvalidOperationException("client-input-redundancy-missing");
        // input1 and input2 come from the ring, so after a level transition they are zeroed
        // frames. For ticks 1 and 2 the unsigned subtraction wraps; with a ring of 128, tick 1
        // reads slots 0 and 127.
        var command = new NetProtocol.Command
        {
            clientTick = clientTick,
            inputCount = clientInputRedundancy.ResolveInputCount(
                clientTick,
                Time.realtimeSinceStartupAsDouble),
            input0 = frame,
            input1 = inputRing[(int)((clientTick - 1U) % (uint)InputRingSize)],
            input2 = inputRing[(int)((clientTick - 2U) % (uint)InputRingSize)],
            causalEdges = outgoingCausalEdgeScratch,
            causalEdgeCount = causalEdgeCount
        };
        // The recorder is optional. It logs the send time and redundancy before the transport is
        // tried, so commands dropped below are still observed here.
        if (clientNetworkRecorder != null)
        {
            clientNetworkRecorder.ObserveInputSent(
                clientTick,
                Time.realtimeSinceStartupAsDouble);
            clientNetworkRecorder.ObserveRedundancy(command.inputCount);
        }
        int beginStatus = transport.BeginSendCommandStream(
            serverConnection,
            out DataStreamWriter commandWriter);
        // The policy turns the raw transport status into a disposition: drop-and-continue records
        // a drop and returns false, proceed writes the command, and anything else throws with the
        // described status.
        var beginDecision = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.Command,
            beginStatus);
        if (beginDecision == PlayableOnlineSendDisposition.DropAndContinue)
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.Command,
                clientTelemetry,
                "begin",
                beginStatus,
                localSlot);
            return false;
        }
        if (beginDecision != PlayableOnlineSendDisposition.Proceed)
            throw new InvalidOperationException(
                "command-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(beginStatus));
        // Serializes the whole command, including the shared causal-edge scratch buffer, into the
        // writer opened by BeginSendCommandStream.
        NetProtocol.WriteCommand(ref commandWriter, in command);
        // A failed end is treated like a begin drop: it is recorded and returns false, and the
        // sent counters are not touched.
        if (!TryCompleteBestEffortSend(
                commandWriter,
                PlayableOnlineSendLane.Command,
                "command",
                localSlot,
                out int endStatus))
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.Command,
                clientTelemetry,
                "end",
                endStatus,
                localSlot);
            return false;
        }
        // Sent counters grow only on full success, so they can trail the tick number when drops
        // occur.
        CommandsSent++;
        CausalEdgeRecordsSent += causalEdgeCount;
        // Verbose logging is sampled: dash ticks, tick 1 and every 300th tick, for example ticks
        // 300 and 600.
        if (NetMode.VerboseNetworkLogging && ((frame.buttons & NetProtocol.ButtonDash) != 0 || clientTick == 1U ||
                                              clientTick % 300U == 0U))
            Debug.Log("[SOLVEDEXNet] PLAYABLE_INPUT_SENT slot=" + localSlot + " tick=" + clientTick +
                      " moveX=" + NetProtocol.DequantizeAxis(frame.moveX).ToString("0.000", CultureInfo.InvariantCulture) +
                      " moveY=" + NetProtocol.DequantizeAxis(frame.moveY).ToString("0.000", CultureInfo.InvariantCulture) +
                      " dash=" + ((frame.buttons & NetProtocol.ButtonDash) != 0 ? 1 : 0));
        return true;
    }

    /// <summary>
    /// Turns the frame's button bits into path-echo action flags, hands the echo the tick, move
    /// vector and flags, then reports the resulting transition. It returns silently unless echo is
    /// enabled, configured for the round, and built.
    /// </summary>
    void RecordLocalPathEchoCommand(
        uint inputTick,
        in NetProtocol.InputFrame frame)
    {
        if (!localPathEchoEnabled || !localPathEchoConfiguredForRound ||
            localPathEcho == null)
            return;
        var actions =
            PlayableOnlineLocalPathEchoActionFlags.None;
        if ((frame.buttons & NetProtocol.ButtonDash) != 0)
            actions |= PlayableOnlineLocalPathEchoActionFlags.Dash;
        if ((frame.buttons & NetProtocol.ButtonAttack) != 0)
            actions |= PlayableOnlineLocalPathEchoActionFlags.Attack;
        if ((frame.buttons & NetProtocol.ButtonThrowRelease) != 0)
            actions |=
                PlayableOnlineLocalPathEchoActionFlags.ThrowRelease;
        if ((frame.buttons & NetProtocol.ButtonThrowHeld) != 0)
            actions |=
                PlayableOnlineLocalPathEchoActionFlags.ThrowHeld;
        // Either aim bit, explicit or changed, yields LocalDenial.
        if ((frame.buttons & (NetProtocol.ButtonAimExplicit | NetProtocol.ButtonAimChanged)) != 0)
            actions |=
                PlayableOnlineLocalPathEchoActionFlags.LocalDenial;
        if ((frame.buttons & NetProtocol.ButtonWave) != 0)
            actions |=
                PlayableOnlineLocalPathEchoActionFlags.Wave;

        var command = new PlayableOnlineLocalPathEchoInput
        {
            tick = inputTick,
            move = new Vector2(
                NetProtocol.DequantizeAxis(frame.moveX),
                NetProtocol.DequantizeAxis(frame.moveY)),
            actions = actions
        };
        PlayableOnlineLocalPathEchoTransition transition =
            localPathEcho.RecordCommand(in command);
        // The "command" tag and zero tick distinguish this source from other callers of the same
        // observer.
        ObserveLocalPathEchoTransition(in transition, "command", 0U);
        ObserveLocalPathEchoInputDirection(
            inputTick,
            command.move,
            transition.phase);
    }

    /// <summary>
    /// Reads the bound input source into a quantized frame. Move and aim are clamped to unit length
    /// first, so a diagonal of (1,1) is sent as about (0.707,0.707).
    /// </summary>
    NetProtocol.InputFrame SampleLocalFrame()
    {
        var frame = new NetProtocol.InputFrame();
        if (localInputSource != null)
        {
            var move = Vector2.ClampMagnitude(localInputSource.inputMove, 1f);
            var aim = Vector2.ClampMagnitude(localInputSource.inputAim, 1f);
            frame.moveX = NetProtocol.QuantizeAxis(move.x);
            frame.moveY = NetProtocol.QuantizeAxis(move.y);
            frame.aimX = NetProtocol.QuantizeAxis(aim.x);
            frame.aimY = NetProtocol.QuantizeAxis(aim.y);
            // Dash, attack and throw come from one-shot latches, while the hold, wave and aim bits
            // mirror the source's current state.
            if (latchDash) frame.buttons |= NetProtocol.ButtonDash;
            if (latchAttack) frame.buttons |= NetProtocol.ButtonAttack;
            if (latchThrow) frame.buttons |= NetProtocol.ButtonThrowRelease;
            if (localInputSource.inputThrowHeld)
                frame.buttons |= NetProtocol.ButtonThrowHeld;
            if (localInputSource.inputWave) frame.buttons |= NetProtocol.ButtonWave;
            if (localInputSource.inputAimIsExplicit) frame.buttons |= NetProtocol.ButtonAimExplicit;
            if (localInputSource.inputAimChanged) frame.buttons |= NetProtocol.ButtonAimChanged;
            // The aim-changed flag is cleared on read, so one aim change shows up in a single
            // frame.
            localInputSource.inputAimChanged = false;
        }

        // The latches clear on every call, even with no source bound, so a press latched while
        // unbound is dropped rather than carried over.
        latchDash = false;
        latchAttack = false;
        latchThrow = false;
        return frame;
    }

    /// <summary>
    /// Queues a presentation entry for frames with an attack, throw release or throw hold, and for
    /// the first frame after a hold ends, so a released hold still produces an entry. When 128
    /// entries are waiting, the whole predicted-action path is suppressed instead of dropping one
    /// entry.
    /// </summary>
    void EnqueuePredictedInputPresentation(
        uint inputTick,
        in NetProtocol.InputFrame frame,
        bool throwHeldPreviousTick,
        bool dashAcceptedMirror)
    {
        if (!LocalPredictedActionsAvailable)
            return;
        const int localPredictedActionMask =
            NetProtocol.ButtonAttack |
            NetProtocol.ButtonThrowRelease |
            NetProtocol.ButtonThrowHeld;
        if ((frame.buttons & localPredictedActionMask) == 0 &&
            !throwHeldPreviousTick)
            return;
        if (predictedPresentationInputs.Count >=
            128)
        {
            SuppressPredictedActions("input-presentation-queue-capacity");
            return;
        }

        var now = Time.realtimeSinceStartup;
        var frameNow = Time.frameCount;
        // The predicted position is attached only when the pose belongs to this exact input tick;
        // otherwise the entry carries a zero position and a false flag.
        bool hasPose = TryGetLocalPredictedPose(out PlayableOnlinePredictedPose pose);
        bool authoritativePose = hasPose && LocalPredictedPoseTick == inputTick;
        predictedPresentationInputs.Enqueue(new PlayableOnlinePredictedInputPresentation
        {
            InputTick = inputTick,
            Buttons = frame.buttons,
            ThrowHeldPreviousTick = throwHeldPreviousTick,
            DashAcceptedMirror = dashAcceptedMirror,
            Move = new Vector2(
                NetProtocol.DequantizeAxis(frame.moveX),
                NetProtocol.DequantizeAxis(frame.moveY)),
            Aim = new Vector2(
                NetProtocol.DequantizeAxis(frame.aimX),
                NetProtocol.DequantizeAxis(frame.aimY)),
            HasPredictedPositionAtInputTick = authoritativePose,
            PredictedPositionAtInputTick = authoritativePose ? pose.position : Vector2.zero,
            AttackLatchedAt = attackLatchMetricAvailable ? attackLatchedAt : now,
            AttackLatchedFrame = attackLatchMetricAvailable ? attackLatchedFrame : frameNow,
            ThrowLatchedAt = throwLatchMetricAvailable ? throwLatchedAt : now,
            ThrowLatchedFrame = throwLatchMetricAvailable ? throwLatchedFrame : frameNow
        });
    }

    /// <summary>
    /// Stores the presentation side's view of the attack sequence, aim visibility and held discs.
    /// The next SendCommand reads these and clamps the disc count to 0..2.
    /// </summary>
    public void PublishSpeculativeAttackMirror(
        bool aimVisible,
        PlayableOnlinePredictedAttackSequence attackSequence,
        int presentedHeldDiscCount)
    {
        speculativeAttackAimVisible = aimVisible;
        speculativeAttackSequenceMirror = attackSequence;
        speculativeAttackHeldDiscCount = presentedHeldDiscCount;
    }

    /// <summary>
    /// Dequeues the oldest predicted attack in FIFO order. The outputs are zeroed first, so a false
    /// return, on server, failed or uninitialized runtimes or an empty queue, leaves defaults.
    /// </summary>
    public bool TryConsumePredictedAttackPresentation(
        out uint causalTick,
        out Vector2 direction,
        out float latchedAt,
        out int latchedFrame,
        out int variant)
    {
        causalTick = 0U;
        direction = Vector2.zero;
        latchedAt = 0f;
        latchedFrame = 0;
        variant = 0;
        if (!initialized || failed || isServer || pendingPredictedAttacks.Count == 0)
            return false;

        PendingPredictedAttack pose = pendingPredictedAttacks.Dequeue();
        causalTick = pose.causalTick;
        direction = pose.direction;
        latchedAt = pose.latchedAt;
        latchedFrame = pose.latchedFrame;
        variant = pose.variant;
        return true;
    }

    public int LocalPredictedAttacksLeft
    {
        get
        {
            // -1 when the powerup suspension is active or no simulation exists; otherwise the
            // simulation's count, which may itself be negative.
            if (powerupPredictionSuspended || clientSimulation == null) return -1;
            return clientSimulation.CurrentAttacksLeft;
        }
    }

    /// <summary>
    /// Consumes the single pending dash slot. The duration comes from the cached motor config
    /// rather than the tick result.
    /// </summary>
    public bool TryConsumePredictedDashPresentation(
        out uint inputTick,
        out Vector2 direction,
        out bool directionValid,
        out float dashDurationSeconds)
    {
        inputTick = 0U;
        direction = Vector2.zero;
        directionValid = false;
        dashDurationSeconds = 0f;
        if (!initialized || failed || isServer || !pendingPredictedDashPresentation)
            return false;

        pendingPredictedDashPresentation = false;
        inputTick = pendingPredictedDashTick;
        direction = pendingPredictedDashDirection;
        directionValid = pendingPredictedDashDirectionValid;
        dashDurationSeconds = localPredictionConfig.dashDuration;
        return true;
    }

    /// <summary>
    /// First, for a local attack windup, confirms the predicted attack lock in the simulation. The
    /// operands are evaluated left to right and the verbose check comes last, so the confirmation
    /// runs whether or not logging is on. Then it queues local windup and dash-start events for
    /// presentation, suppressing predicted actions if 128 are already waiting.
    /// </summary>
    void EnqueuePredictedActionConfirmation(in PlayableOnlineEventFrame evt)
    {
        if (evt.Type == PlayableOnlineEventType.AttackWindupStarted &&
            evt.SubjectSlot == localSlot &&
            !powerupPredictionSuspended &&
            clientSimulation != null &&
            clientSimulation.ConfirmPredictedAttack(
                evt.CausalInputTick,
                evt.EventId) &&
            NetMode.VerboseNetworkLogging)
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_ATTACK_LOCK_CONFIRMED slot=" +
                      localSlot + " inputTick=" + evt.CausalInputTick +
                      " eventId=" + evt.EventId +
                      " pending=" + clientSimulation.UnconfirmedPredictedAttackCount +
                      " reservations=" + clientSimulation.PendingPredictedAttackCount);
        if (!LocalPredictedActionsAvailable ||
            evt.SubjectSlot != localSlot ||
            (evt.Type != PlayableOnlineEventType.AttackWindupStarted &&
             evt.Type != PlayableOnlineEventType.DashStarted))
            return;
        if (predictedActionConfirmations.Count >= 128)
        {
            SuppressPredictedActions("confirmation-queue-capacity");
            return;
        }
        predictedActionConfirmations.Enqueue(evt);
    }

    /// <summary>
    /// Suppression is one-way and idempotent: only the first reason is logged, and both
    /// presentation queues are emptied. pendingPredictedAttacks is left as is. The flag is cleared
    /// again only by prediction configure, clear or reset.
    /// </summary>
    void SuppressPredictedActions(string reason)
    {
        if (predictedActionsSuppressed) return;
        predictedActionsSuppressed = true;
        predictedPresentationInputs.Clear();
        predictedActionConfirmations.Clear();
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ACTION_PREDICTION_SUSPENDED slot=" + localSlot +
                         " reason=" + reason + " fallback=authoritative");
    }

    /// <summary>
    /// FIFO dequeue that returns default and false on server, failed or uninitialized runtimes, or
    /// when the queue is empty.
    /// </summary>
    public bool TryConsumePredictedInputPresentation(
        out PlayableOnlinePredictedInputPresentation presentation)
    {
        if (!initialized || failed || isServer || predictedPresentationInputs.Count == 0)
        {
            presentation = default;
            return false;
        }

        presentation = predictedPresentationInputs.Dequeue();
        return true;
    }

    /// <summary>
    /// Same guard and FIFO order as the input presentation queue, applied to the confirmation
    /// events queued above.
    /// </summary>
    public bool TryConsumePredictedActionConfirmation(
        out PlayableOnlineEventFrame evt)
    {
        if (!initialized || failed || isServer ||
            predictedActionConfirmations.Count == 0)
        {
            evt = default;
            return false;
        }

        evt = predictedActionConfirmations.Dequeue();
        return true;
    }

    /// <summary>
    /// Same guard and FIFO order for the reliable disc transition queue.
    /// </summary>
    public bool TryConsumeReliableDiscTransitionTap(
        out PlayableOnlineEventFrame evt)
    {
        if (!initialized || failed || isServer ||
            reliableDiscTransitionTaps.Count == 0)
        {
            evt = default;
            return false;
        }

        evt = reliableDiscTransitionTaps.Dequeue();
        return true;
    }

    /// <summary>
    /// External entry point to the same one-way suppression, ignored unless this is an initialized,
    /// non-failed client with prediction enabled.
    /// </summary>
    public void SuppressLocalPredictedActionsForCapacity()
    {
        if (!initialized || failed || isServer || !predictionEnabled)
            return;
        SuppressPredictedActions("action-ledger-capacity");
    }

    /// <summary>
    /// Binding null unbinds, clears the latches and latch metrics, and resets prediction; it is
    /// allowed in any state. A non-null source requires an initialized, non-failed client that is
    /// unbound or already bound to the same source, and anything else throws. Rebinding the same
    /// source clears its latches again.
    /// </summary>
    public void SetLocalInputSource(PlayerInput source)
    {
        if (source == null)
        {
            localInputSource = null;
            latchDash = false;
            latchAttack = false;
            latchThrow = false;
            attackLatchMetricAvailable = false;
            throwLatchMetricAvailable = false;
            ResetLocalPrediction("input-unbound");
            return;
        }
        if (!initialized || failed || isServer || (localInputSource != null && localInputSource != source))
            throw new InvalidOperationException("local-input-source");
        localInputSource = source;
        latchDash = false;
        latchAttack = false;
        latchThrow = false;
        attackLatchMetricAvailable = false;
        throwLatchMetricAvailable = false;
    }

    /// <summary>
    /// Cancels the source's pending input and independent aim, clears the latches, and zeroes the
    /// whole input ring. The next commands' input1 and input2 then carry default frames rather than
    /// pre-transition ones. clientTick is left unchanged.
    /// </summary>
    void NeutralizeLocalCommandInputForLevelTransition()
    {
        if (localInputSource != null)
        {
            localInputSource.CancelLocalInputForOwnershipLoss();
            localInputSource.ClearIndependentAim();
        }
        latchDash = false;
        latchAttack = false;
        latchThrow = false;
        Array.Clear(inputRing, 0, inputRing.Length);
    }

    /// <summary>
    /// Servers do nothing, and when path echo is enabled it replaces prediction entirely. A target
    /// outside the local slot clears all prediction configuration. The same owner with a live
    /// simulation only re-arms the round. Otherwise a config is validated, a fresh simulation is
    /// built, and the queues and suppression are cleared; any exception falls back to a cleared
    /// configuration.
    /// </summary>
    public void ConfigureLocalPrediction(Player target)
    {
        if (isServer) return;
        if (localPathEchoEnabled)
        {
            ConfigureLocalPathEcho(target);
            return;
        }
        if (!predictionEnabled) return;
        if (!initialized || failed || target == null || target.playerID != localSlot)
        {
            ClearLocalPredictionConfiguration();
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PREDICTION_SUSPENDED reason=InvalidTarget slot=" +
                             localSlot + " fallback=interpolated");
            return;
        }
        // Matches by object reference, so a different Player instance in the same slot counts as a
        // new owner and triggers a fresh capture.
        bool expectedOwner = hasLocalPredictionConfig &&
                             localPredictionConfigOwner == target;
        if (expectedOwner && clientSimulation != null)
        {
            if (!predictionConfiguredForRound)
            {
                predictionConfiguredForRound = true;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTION_READY slot=" + localSlot +
                          " ring=" + 128 +
                          " fixedDelta=" + localPredictionConfig.fixedDelta.ToString("F6", CultureInfo.InvariantCulture) +
                          " config=cached rearmed=1");
            }
            else if (NetMode.VerboseNetworkLogging)
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTION_CONFIG_REUSED slot=" + localSlot +
                          " mode=noop configured=1");
            return;
        }
        PlayerMotorConfigValidationError validation = default;
        try
        {
            // The cached config is reused when the owner matches but the simulation was dropped;
            // otherwise it is captured from the target.
            var captured = expectedOwner
                ? localPredictionConfig
                : target.G05CaptureMotorConfig();
            if (!captured.TryValidate(out validation))
            {
                ClearLocalPredictionConfiguration();
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PREDICTION_SUSPENDED reason=InvalidConfig slot=" +
                                 localSlot + " detail=" + validation +
                                 " localRadius=" + captured.colliderLocalRadius.ToString("R", CultureInfo.InvariantCulture) +
                                 " lossyScaleX=" + captured.colliderLossyScaleX.ToString("R", CultureInfo.InvariantCulture) +
                                 " physicsRadius=" + captured.physicsRadius.ToString("R", CultureInfo.InvariantCulture) +
                                 " fallback=interpolated");
                return;
            }
            // The old simulation is reset before it is replaced.
            if (clientSimulation != null) clientSimulation.Reset();
            var actionConfig = PlayableOnlineActionConfig.CreateLegacyDefaults();
            clientSimulation = new PlayableOnlineClientSimulation(
                ref captured,
                ref actionConfig,
                new ClientPredictionEnvironment(in captured));
            localPredictionConfig = captured;
            localPredictionConfigOwner = target;
            hasLocalPredictionConfig = true;
            // A new simulation starts with suppression lifted and both presentation queues empty,
            // so no entries from the old simulation reach the consumers.
            predictedActionsSuppressed = false;
            predictedPresentationInputs.Clear();
            predictedActionConfirmations.Clear();
            predictionConfiguredForRound = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTION_READY slot=" + localSlot +
                      " ring=" + 128 +
                      " fixedDelta=" + captured.fixedDelta.ToString("F6", CultureInfo.InvariantCulture) +
                      " config=" + (expectedOwner ? "cached" : "captured") + " rearmed=0");
        }
        catch (Exception ex)
        {
            ClearLocalPredictionConfiguration();
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PREDICTION_SUSPENDED reason=ConfigurationException slot=" +
                             localSlot + " type=" + ex.GetType().Name + " fallback=interpolated");
        }
    }

    /// <summary>
    /// Mirrors prediction configuration for the path echo. The same owner with an existing echo
    /// only resets it and re-arms the round. Otherwise the config is always captured fresh,
    /// validated, and used to build a new echo, and invalid input or an exception clears the echo
    /// configuration.
    /// </summary>
    void ConfigureLocalPathEcho(Player target)
    {
        if (!localPathEchoEnabled)
            return;
        if (!initialized || failed || target == null ||
            target.playerID != localSlot)
        {
            ClearLocalPathEchoConfiguration();
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_UNAVAILABLE reason=InvalidTarget slot=" +
                localSlot + " fallback=authoritative");
            return;
        }
        bool expectedOwner = hasLocalPathEchoConfig &&
                             localPathEchoConfigOwner == target;
        if (expectedOwner && localPathEcho != null)
        {
            if (!localPathEchoConfiguredForRound)
            {
                localPathEcho.Reset();
                localPathEchoConfiguredForRound = true;
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_READY slot=" + localSlot +
                    " config=cached rearmed=1");
            }
            else if (NetMode.VerboseNetworkLogging)
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_CONFIG_REUSED slot=" +
                    localSlot + " mode=noop configured=1");
            return;
        }

        PlayerMotorConfigValidationError validation = default;
        try
        {
            var captured = target.G05CaptureMotorConfig();
            if (!captured.TryValidate(out validation))
            {
                ClearLocalPathEchoConfiguration();
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_UNAVAILABLE reason=InvalidConfig slot=" +
                    localSlot + " detail=" + validation +
                    " fallback=authoritative");
                return;
            }

            var environment = new ClientPredictionEnvironment(in captured);
            localPathEcho = new PlayableOnlineLocalPathEcho(
                in captured,
                environment);
            localPathEchoConfigOwner = target;
            hasLocalPathEchoConfig = true;
            localPathEchoConfiguredForRound = true;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_READY slot=" + localSlot +
                " ring=" + InputRingSize +
                " bootstrapMax=" + MaxEventsPerSnapshot +
                " fixedDelta=" +
                captured.fixedDelta.ToString("F6", CultureInfo.InvariantCulture) +
                " config=captured rearmed=0");
        }
        catch (Exception ex)
        {
            ClearLocalPathEchoConfiguration();
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_UNAVAILABLE reason=ConfigurationException slot=" +
                localSlot + " type=" + ex.GetType().Name +
                " fallback=authoritative");
        }
    }

    /// <summary>
    /// Resets and drops the echo along with its owner, so the next configure must capture again.
    /// </summary>
    void ClearLocalPathEchoConfiguration()
    {
        if (localPathEcho != null)
            localPathEcho.Reset();
        localPathEcho = null;
        localPathEchoConfigOwner = null;
        hasLocalPathEchoConfig = false;
        localPathEchoConfiguredForRound = false;
    }

    /// <summary>
    /// A full teardown: unlike ResetLocalPrediction, it drops the simulation, the cached config and
    /// the owner. The next ConfigureLocalPrediction therefore has to capture and validate again.
    /// </summary>
    void ClearLocalPredictionConfiguration()
    {
        predictionConfiguredForRound = false;
        if (clientSimulation != null) clientSimulation.Reset();
        clientSimulation = null;
        powerupPredictionReseedBarrierActive = false;
        powerupPredictionReseedInputTick = 0U;
        ClearPendingSimulationPresentation();
        localPredictionConfig = default;
        localPredictionConfigOwner = null;
        hasLocalPredictionConfig = false;
        predictedActionsSuppressed = false;
        predictedPresentationInputs.Clear();
        predictedActionConfirmations.Clear();
        pendingPredictedAttacks.Clear();
        lastReplayDashLatchedCausalTick = 0U;
    }

    /// <summary>
    /// A per-round disarm. It keeps the simulation object, the cached config and the owner, so a
    /// later configure for the same owner only re-arms. It clears the reseed barrier, the pending
    /// dash and attack presentation, the latch metrics, the queues, suppression and the throw-hold
    /// history. Path echo is reset first, and the log is written only when prediction is enabled.
    /// </summary>
    public void ResetLocalPrediction(string reason)
    {
        if (localPathEchoEnabled)
            ResetLocalPathEcho(reason);
        predictionConfiguredForRound = false;
        if (clientSimulation != null) clientSimulation.Reset();
        powerupPredictionReseedBarrierActive = false;
        powerupPredictionReseedInputTick = 0U;
        ClearPendingSimulationPresentation();
        lastSentThrowHeld = false;
        hasLatestSelfMotorState = false;
        latestSelfMotorState = default;
        speculativeAttackSequenceMirror = null;
        speculativeAttackAimVisible = false;
        speculativeAttackHeldDiscCount = 0;
        pendingPredictedDashPresentation = false;
        lastReceivedMotorInputTick = 0U;
        hasReceivedMotorInputTick = false;
        pendingDashPoseMetric = false;
        dashLatchMetricAvailable = false;
        attackLatchMetricAvailable = false;
        throwLatchMetricAvailable = false;
        predictedPresentationInputs.Clear();
        predictedActionConfirmations.Clear();
        pendingPredictedAttacks.Clear();
        lastReplayDashLatchedCausalTick = 0U;
        predictedActionsSuppressed = false;
        lastRenderedDashing = false;
        if (!predictionEnabled) return;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTION_RESET slot=" + localSlot + " reason=" + reason);
    }

    /// <summary>
    /// Disarms the echo for the round but keeps the echo and its owner. Metric state is cleared
    /// only when echo metrics are enabled, and the reset is logged only if a round was configured.
    /// </summary>
    void ResetLocalPathEcho(string reason)
    {
        bool hadConfiguredRound = localPathEchoConfiguredForRound;
        localPathEchoConfiguredForRound = false;
        if (localPathEcho != null)
            localPathEcho.Reset();
        if (LocalPathEchoMetricsEnabled)
        {
            localPathEchoInputDeltaPending = false;
            localPathEchoHasLastInputDirection = false;
            localPathEchoHasRenderedPosition = false;
        }
        if (hadConfiguredRound)
            Debug.Log("[SOLVEDEXNet] PLAYABLE_LOCAL_PATH_ECHO_RESET slot=" +
                      localSlot + " reason=" + reason +
                      " fallback=authoritative");
    }
}
