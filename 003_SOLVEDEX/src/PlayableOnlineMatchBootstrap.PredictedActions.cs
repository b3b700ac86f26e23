/*
 * Runs client-side prediction for the local player's throws and attacks, and reconciles the
 * predicted world changes with what the server later confirms. ConsumePredictedInputPresentations
 * and ConsumePredictedActionConfirmations each drain a runtime queue, with a guard of 128 items
 * per call. Input events step chargeThrowState, and its transition flags decide whether
 * PredictThrow runs. Both PredictThrow and PredictAttack register in predictedActionLedger, which
 * holds at most 32 entries, before playing puppet presentation. PredictAttack also pre-breaks
 * destructibles into predictedBreaks and pushes interactive obstacles through
 * PlayableOnlineWorldReplication marks, and UpdatePredictedWorldActionLedger restores any breaks
 * the server rejected. The remaining methods refresh per-puppet presentation and publish the local
 * aim state back to the runtime.
 */
using System;
using System.Globalization;
using SOLVEDEX;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Drains predicted input events in strictly rising tick order and steps the charge-throw state
    /// machine once per event. The resulting transition then drives throw prediction, the aim
    /// start, per-tick aim power and aim hiding. An event that arrives while prediction is
    /// unavailable still updates the held level, and it can notify a blocked release.
    /// </summary>
    private void ConsumePredictedInputPresentations()
    {
        var drained = 0;
        while (runtime.TryConsumePredictedInputPresentation(out var evt))
        {
            // Caps one call at 128 events and throws beyond that, so a queue that keeps refilling
            // cannot spin this loop without end.
            if (++drained > 128)
            {
                throw new InvalidOperationException("predicted-input-presentation-drain-guard");
            }
            // lastPredictedPresentationInputTick persists across calls, so ticks must rise across
            // frames as well as within one. For example, after tick 40, an event for tick 40 or 39
            // throws, and so does any tick of 0.
            if (evt.InputTick == 0u || evt.InputTick <= lastPredictedPresentationInputTick)
            {
                throw new InvalidOperationException("predicted-input-presentation-order");
            }
            lastPredictedPresentationInputTick = evt.InputTick;
            var held = (evt.Buttons & 8) != 0;
            var edge = (evt.Buttons & 4) != 0;
            // The held level is stored before the availability checks below, so
            // ObservePredictedThrowBlockMirror sees it even on ticks where the state machine is
            // not stepped.
            predictedThrowHeldLevel = held;
            var aliveForPrediction = hasLatestReceivedLocalActor
                && latestReceivedLocalActor.ActorState == Actor.ActorState.Alive;
            // Prediction is skipped when predicted actions are off, when the last received actor
            // is not Alive, or when it is stunned. In that case only a release edge on a living
            // actor whose throw is blocked is forwarded.
            if (!runtime.LocalPredictedActionsAvailable || !aliveForPrediction
                || latestReceivedLocalActor.IsStunned)
            {
                if (aliveForPrediction && edge && chargeThrowState.throwBlocked)
                {
                    chargeThrowState.NotifyReleaseWhileUnavailable();
                }
                continue;
            }
            // Past the availability checks, a live local puppet is required, and a missing one is
            // treated as a hard error.
            if (!puppets.TryGetValue(runtime.LocalSlot, out var localPuppet) || localPuppet == null)
            {
                throw new InvalidOperationException("predicted-action-puppet-missing");
            }
            // Prefers the disc count from the puppet's snapshot presentation and falls back to the
            // last received actor state.
            var chargeHeldDiscCount = localPuppet.HasSnapshotPresentation
                ? localPuppet.PresentationHeldDiscCount
                : latestReceivedLocalActor.HeldDiscCount;
            var throwAttemptsLeft = runtime.LocalPredictedAttacksLeft;
            // A non-negative LocalPredictedAttacksLeft decides the budget directly, where 0 means
            // none. A negative value defers to predictedAttackSequence for this tick and disc
            // count.
            var throwBudgetAvailable = throwAttemptsLeft >= 0
                ? throwAttemptsLeft > 0
                : predictedAttackSequence.HasThrowBudget(evt.InputTick, chargeHeldDiscCount);
            // An attack edge (bit 2) with at most one disc and no more than 6 aim ticks forces the
            // budget off for this step. For example, 1 disc, 4 aim ticks and the attack bit set
            // make Step see no throw budget.
            if ((evt.Buttons & 2) != 0 && chargeHeldDiscCount <= 1
                && chargeThrowState.aimAccumulatedTicks <= 6u)
            {
                throwBudgetAvailable = false;
            }
            // Read before Step runs, so PredictThrow receives the charge as it stood before this
            // tick's transition. For example, 30 ticks × 0.016666668 × time scale 1 gives 0.5 s of
            // charge.
            var predictedAimTicks = chargeThrowState.aimAccumulatedTicks;
            var predictedChargeSeconds = predictedAimTicks * 0.016666668f
                * localPuppet.PresentationTimeScale;
            var predictedAimPower = localPuppet.CalculatePredictedAimPower(
                predictedChargeSeconds);
            var input = new PlayableOnlineChargeThrowInput
            {
                tick = evt.InputTick,
                held = held,
                heldPreviousTick = evt.ThrowHeldPreviousTick,
                releaseEdge = edge,
                dashAccepted = evt.DashAcceptedMirror,
                frozen = hasLatestReceivedSelfMotorState
                         && latestReceivedSelfMotorState.isFrozen,
                discAvailable = chargeHeldDiscCount > 0,
                attackEdge = (evt.Buttons & 2) != 0,
                throwBudgetAvailable = throwBudgetAvailable,
                retrieveActive = runtime.LocalPredictedRetrieveCharge > 0f
            };
            // Step is the only place this method advances the charge-throw state. Its flags are
            // then handled in a fixed order: unblock log, refusal log, throw, aim start, ongoing
            // aim, dash close and release.
            var transition = chargeThrowState.Step(ref input);
            if (transition.throwUnblocked && NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_THROW_UNBLOCKED slot=" + runtime.LocalSlot
                    + " inputTick=" + evt.InputTick + " mirror=inputThrowIsBlocked");
            }
            if (transition.throwRefusedByServerGates)
            {
                // The reason text reports the attack budget when the budget was false and
                // otherwise reports frozen.
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_THROW_REFUSED slot=" + runtime.LocalSlot
                    + " inputTick=" + evt.InputTick + " reason="
                    + (!throwBudgetAvailable ? "attack-budget" : "frozen")
                    + " mirror=Player.ThrowDisc:1650 fallback=authoritative");
            }
            if (transition.throwPredicted)
            {
                PredictThrow(in evt, localPuppet, predictedAimPower, predictedAimTicks);
            }
            if (transition.aimStarted)
            {
                // Marks the presentation dirty and zeroes the correction, so a new aim starts from
                // the model's power alone.
                predictedActionPresentationDirty = true;
                predictedAimCorrection = 0f;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_RENDERED slot=" + runtime.LocalSlot
                    + " type=AimStart inputTick=" + evt.InputTick
                    + " source=predicted frames=0");
            }
            // While aim is held, power is recomputed from the tick count Step has just updated,
            // the decaying correction is added, and the sum is clamped to 0..1. The correction
            // shrinks by 0.85 each tick, so 0.2 becomes 0.17 and then 0.1445.
            if (chargeThrowState.aimHeld)
            {
                var chargeSeconds = chargeThrowState.aimAccumulatedTicks
                    * 0.016666668f * localPuppet.PresentationTimeScale;
                var predictedPower = localPuppet.CalculatePredictedAimPower(chargeSeconds);
                lastPredictedAimPower = Mathf.Clamp01(
                    predictedPower + predictedAimCorrection);
                predictedAimCorrection *= 0.85f;
                // This is a ring buffer indexed by tick modulo its length, and the owning tick is
                // stored beside each power. For example, with length 64, tick 130 writes slot 2
                // and tick 194 later overwrites it.
                var aimHistoryIndex = (int)(evt.InputTick % (uint)predictedAimPowerTicks.Length);
                predictedAimPowerTicks[aimHistoryIndex] = evt.InputTick;
                predictedAimPowers[aimHistoryIndex] = lastPredictedAimPower;
                // The aim is shown only once the accumulated charge reaches the puppet's
                // PredictedAimStartSeconds.
                localPuppet.SetPredictedAimPresentation(
                    chargeSeconds >= localPuppet.PredictedAimStartSeconds, lastPredictedAimPower,
                    evt.InputTick);
            }
            if (transition.aimClosedByDash)
            {
                localPuppet.SetPredictedAimPresentation(false, 0f, evt.InputTick);
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_AIM_INTERRUPTED slot=" + runtime.LocalSlot
                    + " inputTick=" + evt.InputTick + " reason=dash mirror=Actor.Dash:2189 blocked="
                    + (chargeThrowState.throwBlocked ? 1 : 0));
            }
            // Any release edge hides the predicted aim, whether or not a throw was predicted on
            // this tick.
            if (edge)
            {
                localPuppet.SetPredictedAimPresentation(false, 0f, evt.InputTick);
            }
        }
    }
    /// <summary>
    /// Refreshes out-of-bounds warnings on every non-null puppet and decoy, active only while the
    /// game state is Playing. Only the puppet in the local slot receives true for the local flag.
    /// </summary>
    private void UpdateOutOfBoundsWarnings()
    {
        var playing = gameManager != null
                      && gameManager.gameState == GameManager.GameState.Playing;
        foreach (var pair in puppets)
        {
            if (pair.Value == null)
            {
                continue;
            }
            pair.Value.UpdateOutOfBoundsWarningPresentation(
                playing, pair.Key == runtime.LocalSlot);
        }
        foreach (var pair in decoyPuppets)
        {
            if (pair.Value != null)
            {
                pair.Value.UpdateOutOfBoundsWarningPresentation(playing);
            }
        }
    }

    /// <summary>
    /// Covers player puppets only, not decoys, and is gated on the Playing state.
    /// </summary>
    private void UpdateWetFloorPresentations()
    {
        var playing = gameManager != null
                      && gameManager.gameState == GameManager.GameState.Playing;
        foreach (var pair in puppets)
        {
            if (pair.Value != null)
            {
                pair.Value.UpdateWetFloorPresentation(playing);
            }
        }
    }

    /// <summary>
    /// Debris runs only while Playing and after a render server tick above zero exists. Each puppet
    /// gets its own try/catch so one failure does not stop the rest, and decoys use the sweep
    /// variant, which takes no delta time.
    /// </summary>
    private void UpdateDebrisPresentations()
    {
        var playing = gameManager != null
                      && gameManager.gameState == GameManager.GameState.Playing
                      && lastRenderServerTick > 0d;
        var unscaledDeltaTime = Time.unscaledDeltaTime;
        foreach (var pair in puppets)
        {
            if (pair.Value == null)
            {
                continue;
            }
            try
            {
                pair.Value.UpdateDebrisPresentation(
                    playing, lastRenderServerTick, unscaledDeltaTime);
            }
            catch (Exception exception)
            {
                ReportDebrisPresentationFailure(exception);
            }
        }
        foreach (var pair in decoyPuppets)
        {
            if (pair.Value == null)
            {
                continue;
            }
            try
            {
                pair.Value.UpdateDebrisSweepPresentation(playing, lastRenderServerTick);
            }
            catch (Exception exception)
            {
                ReportDebrisPresentationFailure(exception);
            }
        }
    }

    /// <summary>
    /// Logs only the first failure. Once debrisPresentationFailureReported is true, later
    /// exceptions are absorbed without a log, and a null runtime is logged as slot -1.
    /// </summary>
    private void ReportDebrisPresentationFailure(Exception exception)
    {
        if (debrisPresentationFailureReported)
        {
            return;
        }
        debrisPresentationFailureReported = true;
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DEBRIS_PRESENTATION_SKIPPED slot="
            + (runtime != null ? runtime.LocalSlot : -1)
            + " reason=" + exception.GetType().Name);
    }

    /// <summary>
    /// Hands the runtime the aim visibility, the attack sequence and a held disc count clamped to
    /// 0..2. Without a local puppet it publishes not-aiming, a null sequence and 0.
    /// </summary>
    private void PublishSpeculativeAttackMirror()
    {
        if (!puppets.TryGetValue(runtime.LocalSlot, out var localPuppet) || localPuppet == null)
        {
            runtime.PublishSpeculativeAttackMirror(false, null, 0);
            return;
        }
        // Uses the same per-tick seconds and time scale as ConsumePredictedInputPresentations, so
        // the published visibility matches the aim start threshold used there.
        var aiming = chargeThrowState.IsAimVisible(
            0.016666668f, localPuppet.PresentationTimeScale,
            localPuppet.PredictedAimStartSeconds);
        var heldDiscCount = localPuppet.HasSnapshotPresentation
            ? localPuppet.PresentationHeldDiscCount
            : hasLatestReceivedLocalActor ? latestReceivedLocalActor.HeldDiscCount : 0;
        runtime.PublishSpeculativeAttackMirror(
            aiming, predictedAttackSequence, Mathf.Clamp(heldDiscCount, 0, 2));
    }

    /// <summary>
    /// Looks for the frame when the held disc count rises from 0 while the throw is still held and
    /// not yet blocked. The throw is blocked in both the state machine and the runtime only if a
    /// retrieve was active on the previous observation. Otherwise this only logs, and only in
    /// verbose mode.
    /// </summary>
    private void ObservePredictedThrowBlockMirror()
    {
        if (!puppets.TryGetValue(runtime.LocalSlot, out var localPuppet) || localPuppet == null)
        {
            return;
        }
        var heldDiscCount = localPuppet.HasSnapshotPresentation
            ? localPuppet.PresentationHeldDiscCount
            : hasLatestReceivedLocalActor ? latestReceivedLocalActor.HeldDiscCount : 0;
        if (lastPresentedLocalHeldDiscCount == 0 && heldDiscCount > 0
            && predictedThrowHeldLevel && !chargeThrowState.throwBlocked)
        {
            if (lastPresentedLocalRetrieveWasActive)
            {
                chargeThrowState.NotifyDiscRecoveredWhileHeld();
                runtime.NotifyLocalDiscRecoveredWhileHeld();
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_THROW_BLOCKED slot=" + runtime.LocalSlot
                    + " reason=disc-recovered-while-held mirror=Player.Aim retrievePrior=1");
            }
            else if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_THROW_BLOCK_SKIPPED slot="
                    + runtime.LocalSlot
                    + " reason=no-retrieve-accrued mirror=Player.Aim:1858");
            }
        }
        // Both values are stored after the check, so the next call compares against this call's
        // count and retrieve state.
        lastPresentedLocalHeldDiscCount = heldDiscCount;
        lastPresentedLocalRetrieveWasActive = localPuppet.HasSnapshotPresentation
            ? localPuppet.PresentationRetrieveWasActive
            : hasLatestReceivedLocalActor && latestReceivedLocalActor.RetrieveCharge > 0;
    }

    /// <summary>
    /// Reconciles predicted destructible breaks with the server. PlayableOnlineWorldReplication
    /// returns rejected actions based on the acked input tick, the current time, and whether a
    /// critical event prefix is still missing. Each rejected destructible is restored and dropped
    /// from predictedBreaks, and a final pass drops entries whose target is gone or no longer
    /// marked.
    /// </summary>
    private void UpdatePredictedWorldActionLedger()
    {
        var acknowledgedInputTick = hasLatestReceivedLocalActor
            ? latestReceivedLocalActor.AckedInputTick : 0u;
        var prefixIncomplete = PlayableOnlinePredictedActionLedger.HasUnappliedCriticalPrefix(
            lastAppliedCriticalEventId, runtime.LastReliableCriticalEventId,
            latestReceivedCriticalEventWatermark);
        // The list is reused across calls, so it is cleared before being filled.
        rejectedPredictedDestroyed.Clear();
        PlayableOnlineWorldReplication.CollectRejectedPredictedWorldActions(
            acknowledgedInputTick, Time.unscaledTime, prefixIncomplete,
            rejectedPredictedDestroyed);
        for (int i = 0; i < rejectedPredictedDestroyed.Count; i++)
        {
            var destroyed = rejectedPredictedDestroyed[i] as DestructableObstacle;
            if (destroyed == null)
            {
                continue;
            }
            destroyed.RestoreOnlinePredictedBreak();
            // Iterates backward so RemoveAt does not skip the entry that shifts into the removed
            // index.
            for (int b = predictedBreaks.Count - 1; b >= 0; b--)
            {
                if (predictedBreaks[b].target == destroyed)
                {
                    predictedBreaks.RemoveAt(b);
                }
            }
            if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_DESTRUCTIBLE_RESTORED target="
                    + destroyed.name + " ack=" + acknowledgedInputTick
                    + " reason=authority-unconfirmed");
            }
        }
        for (int i = predictedBreaks.Count - 1; i >= 0; i--)
        {
            var item = predictedBreaks[i];
            if (item.target == null
                || !PlayableOnlineWorldReplication.IsMarkedPredictedDestroyed(item.target))
            {
                predictedBreaks.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Builds the budget from a telemetry snapshot taken at the current real time plus the current
    /// arrival quantum. Both PredictAttack and PredictThrow use it.
    /// </summary>
    private double CalculateCurrentActionConfirmationBudgetSeconds()
    {
        var telemetry = runtime.CaptureClientTelemetry(Time.realtimeSinceStartupAsDouble);
        return ActionConfirmationBudget.CalculateSeconds(
            ref telemetry, CurrentArrivalQuantumSeconds());
    }

    /// <summary>
    /// Converts ticks to seconds by dividing by DiscSampleRingAbsenceRetirementTicks, the same
    /// divisor CurrentPresentationDelaySeconds uses.
    /// </summary>
    private double CurrentArrivalQuantumSeconds()
    {
        return adaptivePresentationClock.ArrivalQuantumTicks
             / DiscSampleRingAbsenceRetirementTicks;
    }

    private double CurrentPresentationDelaySeconds()
    {
        // A negative delay is clamped to 0 before conversion.
        return Math.Max(0d, currentPresentationDelayTicks) / DiscSampleRingAbsenceRetirementTicks;
    }

    /// <summary>
    /// Predicts one attack in three steps: a ledger capacity check, a variant choice and
    /// registration, then the attack presentation. Unless the variant is 3, it then predicts breaks
    /// and pushes inside a 2.2-radius circle centred 1.5 units ahead of the puppet.
    /// </summary>
    private void PredictAttack(
        uint causalTick, Vector2 simDirection, float latchedAt, int latchedFrame, int simVariant,
        PlayableOnlinePuppet localPuppet)
    {
        var heldDiscCount = localPuppet.HasSnapshotPresentation
            ? localPuppet.PresentationHeldDiscCount : latestReceivedLocalActor.HeldDiscCount;
        // When 32 entries are reached, prediction is suppressed for capacity and presentation is
        // reset to the authoritative snapshot without keeping the ledger.
        if (predictedActionLedger.Count >= 32)
        {
            runtime.SuppressLocalPredictedActionsForCapacity();
            ResetPredictedActionPresentation(
                "action-ledger-capacity",
                restoreAuthoritativeSnapshot: true,
                preserveLedger: false);
            return;
        }
        // A simulated variant of 1..3 is used as given. Otherwise the variant comes from the disc
        // count: 2 discs give 2, 0 discs give 3, and any other count gives 1, so 1 or 3 discs both
        // give 1.
        var predictedVariant = simVariant >= 1
                               && simVariant <= 3
            ? simVariant
            : heldDiscCount == 2 ? 2 : heldDiscCount == 0 ? 3 : 1;
        // If the ledger refuses registration, the attack sequence is reset and nothing is
        // presented.
        if (!predictedActionLedger.TryRegister(
                PlayableOnlinePredictedActionKind.Attack, causalTick, predictedVariant,
                heldDiscCount))
        {
            predictedAttackSequence.Reset();
            return;
        }
        localPuppet.PlayAttackPresentationWithPowers(
            predictedVariant, 0u, causalTick,
            PlayableOnlineAttackAnimatorProbeSource.Predicted,
            runtime.LatestLocalActionPowerups);
        // Variant 3 plays the animation and logs, but makes no prediction on destructibles or
        // interactive obstacles.
        if (predictedVariant == 3)
        {
            predictedActionPresentationDirty = true;
            LogPredictedActionRendered(
                "Attack", causalTick, latchedAt, latchedFrame,
                " variant=" + predictedVariant);
            return;
        }
        // Falls back to the puppet's presentation forward when the simulated direction is near
        // zero.
        var forward = simDirection.sqrMagnitude > .0001f
            ? simDirection.normalized : localPuppet.PresentationForward;
        var hitCenter = localPuppet.PresentationPosition + forward * 1.5f;
        var predictedAttackPosition = localPuppet.PresentationPosition;
        var obstacleMask = localPuppet.PresentationPlayer != null
            ? localPuppet.PresentationPlayer.obstacleLayer : default;
        var destructiblePredictionTime = Time.unscaledTime;
        var destructiblePredictionBudget = CalculateCurrentActionConfirmationBudgetSeconds();
        // One overlap query feeds both the destructible loop and the interactive loop below.
        var nearby = Physics2D.OverlapCircleAll(hitCenter, 2.2f);
        for (int i = 0; i < nearby.Length; i++)
        {
            var destructible = nearby[i].GetComponentInParent<DestructableObstacle>();
            if (destructible == null)
            {
                continue;
            }
            // The linear scan keeps a break from being predicted twice for the same object.
            var alreadyPredicted = false;
            for (int b = 0; b < predictedBreaks.Count; b++)
            {
                if (predictedBreaks[b].target == destructible)
                {
                    alreadyPredicted = true;
                    break;
                }
            }
            if (alreadyPredicted || !destructible.gameObject.activeSelf)
            {
                continue;
            }
            // Line of sight requires the masked ray from the attacker to hit this same collider
            // first. A collider at the attacker's own position skips the test.
            var toDestructible = (Vector2)nearby[i].transform.position - predictedAttackPosition;
            if (toDestructible.sqrMagnitude > .0001f)
            {
                var hit = Physics2D.Raycast(
                    predictedAttackPosition, toDestructible.normalized, toDestructible.magnitude,
                    obstacleMask);
                if (hit.collider != nearby[i])
                {
                    continue;
                }
            }
            // The visual break is applied and recorded only if replication accepts the mark for
            // this tick, time and budget.
            if (!PlayableOnlineWorldReplication.MarkPredictedDestroyed(
                    destructible, causalTick, destructiblePredictionTime,
                    destructiblePredictionBudget))
            {
                continue;
            }
            destructible.ApplyOnlinePredictedBreak(forward);
            predictedBreaks.Add(new PredictedDestructibleBreak { target = destructible });
            if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_DESTRUCTIBLE slot=" + runtime.LocalSlot
                    + " inputTick=" + causalTick + " target=" + destructible.name);
            }
        }

        // The push strength is the player's speedLimit, or 11 when the puppet has no player.
        var pushPredictionPosition = localPuppet.PresentationPosition;
        var pushPlayer = localPuppet.PresentationPlayer;
        var predictedPushSpeed = pushPlayer != null ? pushPlayer.speedLimit : 11f;
        var pushObstacleMask = pushPlayer != null ? pushPlayer.obstacleLayer : default;
        for (int i = 0; i < nearby.Length; i++)
        {
            var candidate = nearby[i];
            // Destructible and pushable obstacles are excluded, so only other interactive
            // obstacles are pushed here.
            if (candidate == null || !candidate.CompareTag("InteractiveObstacle"))
            {
                continue;
            }
            var interactive = candidate.GetComponent<InteractiveObstacle>();
            if (interactive == null || interactive is DestructableObstacle
                || interactive is PushableObstacle)
            {
                continue;
            }
            var toInteractive = (Vector2)candidate.transform.position - pushPredictionPosition;
            // Unlike the destructible loop, a candidate at the attacker's exact position is
            // skipped, because it gives no push direction.
            if (toInteractive.sqrMagnitude <= .0001f)
            {
                continue;
            }
            var interactiveHit = Physics2D.Raycast(
                pushPredictionPosition, toInteractive.normalized,
                toInteractive.magnitude, pushObstacleMask);
            if (interactiveHit.collider != candidate)
            {
                continue;
            }
            if (!PlayableOnlineWorldReplication.MarkPredictedInteraction(
                    interactive, causalTick, destructiblePredictionTime,
                    destructiblePredictionBudget))
            {
                continue;
            }
            // The impulse is the unit direction times the push speed. For example, a target 2
            // units along +x at speed 11 gets (11, 0).
            interactive.Interact(toInteractive.normalized * predictedPushSpeed);
            if (interactive is WobblyObstacle)
            {
                // Wobbly obstacles play a one-shot sound chosen by material, and any material not
                // listed keeps the stone path.
                var eventPath = "event:/environment/disc_rico_stone";
                switch (interactive.obstacleMaterial)
                {
                    case InteractiveObstacle.ObstacleMaterial.Bamboo:
                        eventPath = "event:/environment/disc_rico_bamboo";
                        break;
                    case InteractiveObstacle.ObstacleMaterial.Tree:
                        eventPath = "event:/environment/disc_rico_tree";
                        break;
                    case InteractiveObstacle.ObstacleMaterial.Wood:
                        eventPath = "event:/environment/disc_rico_wood";
                        break;
                    case InteractiveObstacle.ObstacleMaterial.Shrub:
                        eventPath = "event:/environment/disc_rico_shrub";
                        break;
                }
                Singleton<AudioManager>.Instance.PlayOneShotAt(
                    eventPath, candidate.transform.position);
            }
            if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_INTERACTION slot=" + runtime.LocalSlot
                    + " inputTick=" + causalTick + " target=" + interactive.name);
            }
        }
        // The dirty flag and the rendered log come after all world effects for this attack.
        predictedActionPresentationDirty = true;
        LogPredictedActionRendered(
            "Attack", causalTick, latchedAt, latchedFrame, " variant=" + predictedVariant);
    }

    /// <summary>
    /// Predicts one throw. It returns early with no discs, at ledger capacity or on refused
    /// registration. Otherwise it picks an aim, plays the throw, records the hand origin by tick,
    /// optionally creates a flight cue, vibrates the pad and presents one fewer held disc.
    /// </summary>
    private void PredictThrow(
        in PlayableOnlinePredictedInputPresentation input, PlayableOnlinePuppet localPuppet,
        float aimPowerAtRelease, uint aimTicksAtRelease)
    {
        var heldDiscCount = localPuppet.HasSnapshotPresentation
            ? localPuppet.PresentationHeldDiscCount : latestReceivedLocalActor.HeldDiscCount;
        if (heldDiscCount <= 0)
        {
            return;
        }
        // Two discs give variant 2, and any other positive count gives 1.
        var predictedVariant = heldDiscCount == 2 ? 2 : 1;
        if (predictedActionLedger.Count >= 32)
        {
            runtime.SuppressLocalPredictedActionsForCapacity();
            ResetPredictedActionPresentation(
                "action-ledger-capacity",
                restoreAuthoritativeSnapshot: true,
                preserveLedger: false);
            return;
        }
        if (!predictedActionLedger.TryRegister(
                PlayableOnlinePredictedActionKind.Throw, input.InputTick, predictedVariant,
                heldDiscCount))
        {
            return;
        }
        // Aim priority runs from the explicit aim vector when bit 32 is set and the vector is
        // non-zero, to the move vector, then to the puppet's forward.
        var aim = (input.Buttons & 32) != 0 && input.Aim.sqrMagnitude > .0001f
            ? input.Aim.normalized
            : input.Move.sqrMagnitude > .0001f
                ? input.Move.normalized
                : localPuppet.PresentationForward;
        var predictedPosition = localPuppet.PresentationPosition;
        // Uses the position predicted at the input tick when the event carries one, otherwise the
        // current presentation position.
        var throwHandPosition = input.HasPredictedPositionAtInputTick
            ? input.PredictedPositionAtInputTick
            : predictedPosition;
        var predictedSpinAngle = runtime.PredictLocalSpinAngle(aim);
        localPuppet.PlayThrowPresentation(predictedVariant, aimPowerAtRelease);
        var spawnOrigin = ResolvePredictedThrowSpawnOrigin(throwHandPosition, aim);
        // Keyed by input tick, so a second throw at the same tick overwrites the earlier origin.
        predictedThrowHandOrigins[input.InputTick] = spawnOrigin;
        var throwerPlayer = localPuppet.PresentationPlayer;
        var launchCueStartedThisFrame = false;
        if (localThrowCueEnabled)
        {
            // The flight model starts from the thrower's velocity and timeScaler, or zero and 1
            // without a player. Only its velocity is passed on to the cue.
            var predictedFlight = PlayableOnlineDiscFlightModel.Begin(
                aim, aimPowerAtRelease,
                throwerPlayer != null ? throwerPlayer.velocity : Vector2.zero,
                throwerPlayer != null ? throwerPlayer.timeScaler : 1f,
                predictedSpinAngle, false, Time.fixedDeltaTime);
            launchCueStartedThisFrame = discCueRegistry.TryCreate(
                gameManager, throwerPlayer, input.InputTick, heldDiscCount,
                throwHandPosition, spawnOrigin, aim, predictedFlight.velocity,
                aimPowerAtRelease, predictedSpinAngle,
                (float)CalculateCurrentActionConfirmationBudgetSeconds(),
                (float)CurrentPresentationDelaySeconds(),
                runtime.LatestLocalActionPowerups);
        }
        if (throwerPlayer != null && throwerPlayer.playerInput != null)
        {
            throwerPlayer.playerInput.StartVibration(0.2f, MinimumForcedMovingFloorDebrisCadenceSeconds);
        }

        // For example, 2 held discs are presented as 1 after the throw.
        var predictedHeldAfterThrow = heldDiscCount - 1;
        localPuppet.SetPredictedHeldDiscPresentation(
            true, predictedHeldAfterThrow, input.InputTick, heldDiscCount);
        LogPredictedActionRendered(
            "Throw", input.InputTick, input.ThrowLatchedAt, input.ThrowLatchedFrame,
            " variant=" + predictedVariant + " cue=" + (launchCueStartedThisFrame ? 1 : 0) + " aimPower="
            + F(aimPowerAtRelease) + " releaseTicks=" + aimTicksAtRelease
            + " mode=bounded-cue");
        predictedActionPresentationDirty = true;
    }

    /// <summary>
    /// Logs the frame and millisecond delay from the input latch to now, each clamped at zero.
    /// Throw entries repeat the millisecond value as an extra field.
    /// </summary>
    private void LogPredictedActionRendered(
        string type, uint inputTick, float latchedAt, int latchedFrame, string details)
    {
        var deltaFrames = Mathf.Max(0, Time.frameCount - latchedFrame);
        var deltaMilliseconds = Mathf.Max(0f, Time.realtimeSinceStartup - latchedAt) * 1000f;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_RENDERED slot=" + runtime.LocalSlot
            + " type=" + type + " inputTick=" + inputTick + " source=predicted frames="
            + deltaFrames + " deltaMs=" + deltaMilliseconds.ToString("F2", CultureInfo.InvariantCulture)
            + (type == "Throw"
                ? " launch_input_to_cue_ms=" + deltaMilliseconds.ToString("F2",
                    CultureInfo.InvariantCulture)
                : string.Empty)
            + details);
        // In verbose mode it also records the render time and frame for each tick, plus the last
        // rendered pose.
        if (NetMode.VerboseNetworkLogging)
        {
            diagnosticActionRenderedAt[inputTick] = Time.unscaledTime;
            diagnosticActionRenderedFrame[inputTick] = Time.frameCount;
            diagnosticActionPoseTick = inputTick;
            diagnosticActionPoseType = type;
        }
    }

    /// <summary>
    /// Drains confirmations with the same 128-per-call guard. Any confirmation that matches no
    /// prediction is offered to TryPresentEarlyActionGesture.
    /// </summary>
    private void ConsumePredictedActionConfirmations()
    {
        var drained = 0;
        while (runtime.TryConsumePredictedActionConfirmation(out var evt))
        {
            if (++drained > 128)
            {
                throw new InvalidOperationException("predicted-confirmation-drain-guard");
            }
            if (!ConfirmPredictedAction(in evt))
            {
                TryPresentEarlyActionGesture(in evt);
            }
        }
    }

    /// <summary>
    /// Handles only local-slot events that have a non-zero causal tick and event id. An attack
    /// plays with the entity id as variant and the state data as powerups. A throw plays variant 2
    /// when OtherSlot is 1, otherwise 1, and stores the spawn position under the entity id.
    /// </summary>
    private void TryPresentEarlyActionGesture(in PlayableOnlineEventFrame evt)
    {
        if (evt.SubjectSlot != runtime.LocalSlot || evt.CausalInputTick == 0
            || evt.EventId == 0)
        {
            return;
        }
        if (evt.Type == PlayableOnlineEventType.PlayerAttacked)
        {
            if (puppets.TryGetValue(evt.SubjectSlot, out var localPuppet)
                && localPuppet != null && earlyGestureEventIds.Add(evt.EventId))
            {
                localPuppet.PlayAttackPresentationWithPowers(
                    (int)evt.EntityId, evt.EventId, evt.CausalInputTick,
                    PlayableOnlineAttackAnimatorProbeSource.EarlyReliable,
                    (PowerupType)evt.StateData);
                LogEarlyActionGesture("Attack", in evt);
            }
            return;
        }
        if (evt.Type != PlayableOnlineEventType.DiscThrown
            || !puppets.TryGetValue(evt.SubjectSlot, out var localThrower)
            || localThrower == null || !earlyGestureEventIds.Add(evt.EventId))
        {
            return;
        }
        var variant = evt.OtherSlot == 1 ? 2 : 1;
        var spawn = localThrower.PlayThrowPresentation(variant);
        pendingThrowOrigins[evt.EntityId] = spawn.position;
        LogEarlyActionGesture("Throw", in evt);
    }

    /// <summary>
    /// Logs only when verbose network logging is on.
    /// </summary>
    private void LogEarlyActionGesture(string type, in PlayableOnlineEventFrame evt)
    {
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_RENDERED slot=" + runtime.LocalSlot
                + " type=" + type + " inputTick=" + evt.CausalInputTick + " source="
                + "early-reliable" + " eventId=" + evt.EventId + " entity="
                + evt.EntityId);
        }
    }
}
