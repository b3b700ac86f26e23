/*
 * Reconciles the local client's predicted grapples and disc throws with authoritative events and
 * actor frames, and manages the presentation state around that reconciliation. Confirmation,
 * rejection and contradiction all end in ResetPredictedActionPresentation, which clears predicted
 * breaks, disc cues, the attack sequence and the local puppet's predicted look. The same shared
 * buffers also drive snapshot trimming, interpolation smoothness metrics and pooled per-disc
 * sample rings. Those rings are tracked by last-seen tick and terminal-disc sets and are either
 * retired, which also drops the terminal bookkeeping, or evicted, which only frees the ring.
 * Authoritative match frames are mirrored into the game manager's score rows and winner list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Returns true only for a local-slot grapple or throw event with a nonzero causal tick that
    /// the ledger confirms, either exactly or within a 21-tick window. Any other event returns
    /// false, as does a mismatch after it has been cancelled.
    /// </summary>
    private bool ConfirmPredictedAction(in PlayableOnlineEventFrame evt)
    {
        // Events for other slots, or with no causal input tick, cannot be matched to a local
        // prediction, so they are ignored here.
        if (evt.SubjectSlot != runtime.LocalSlot || evt.CausalInputTick == 0)
        {
            return false;
        }

        PlayableOnlinePredictedActionKind kind;
        if (evt.Type == PlayableOnlineEventType.GrappleFired)
        {
            kind = PlayableOnlinePredictedActionKind.Grapple;
        }
        else if (evt.Type == PlayableOnlineEventType.DiscThrown)
        {
            kind = PlayableOnlinePredictedActionKind.Throw;
        }
        else
        {
            return false;
        }

        // Grapples compare against the entity id cast to int, and throws against OtherSlot + 1.
        // For example, a throw whose OtherSlot is 2 is checked against a predicted variant of 3.
        int authoritativeVariant = kind == PlayableOnlinePredictedActionKind.Grapple
            ? (int)evt.EntityId
            : evt.OtherSlot + 1;
        PlayableOnlinePredictedActionEntry confirmedAction = default(PlayableOnlinePredictedActionEntry);
        bool exact = predictedActionLedger.TryConfirm(kind, evt.CausalInputTick, evt.EntityId, authoritativeVariant, ref confirmedAction);
        // The near match lets the ledger realign to an entry whose tick differs by up to 21 ticks.
        // The log then reports the ledger entry's tick rather than the event's causal tick.
        if (!exact && predictedActionLedger.TryConfirmNear(kind, evt.CausalInputTick, 21u, evt.EntityId, authoritativeVariant, ref confirmedAction))
        {
            exact = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_CONFIRMED_NEAR slot=" + runtime.LocalSlot + " type=" + kind + " realignedTick=" + confirmedAction.inputTick + " variant=" + authoritativeVariant);
        }
        if (!exact)
        {
            PlayableOnlinePredictedActionEntry cancelledAction = default(PlayableOnlinePredictedActionEntry);
            // A cancel happens only if the ledger holds an entry of this kind at the causal tick.
            // Otherwise nothing is reset and the method simply returns false.
            if (predictedActionLedger.TryCancel(kind, evt.CausalInputTick, ref cancelledAction))
            {
                if (kind == PlayableOnlinePredictedActionKind.Grapple)
                {
                    predictedAttackSequence.Reset();
                    // A cancelled grapple always restarts the attack sequence, but one predicted
                    // with variant 3 does not tear down the rest of the predicted presentation.
                    if (cancelledAction.variant != 3)
                    {
                        ResetPredictedActionPresentation("attack-variant-contradicted");
                    }
                }
                if (kind == PlayableOnlinePredictedActionKind.Throw)
                {
                    ResetPredictedActionPresentation("variant-contradicted");
                }
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ACTION_CANCELLED slot=" + runtime.LocalSlot + " type=" + kind + " inputTick=" + evt.CausalInputTick + " reason=variant-contradicted predictedVariant=" + cancelledAction.variant + " authoritativeVariant=" + authoritativeVariant + " fallback=authoritative");
            }
            // False is returned both after a cancel and when nothing was predicted, so callers
            // cannot tell these cases apart from the result.
            return false;
        }

        if (kind == PlayableOnlinePredictedActionKind.Throw)
        {
            // Only confirmed throws are reported to the disc cue registry. Contradicted throws
            // reach it only through its Reset inside ResetPredictedActionPresentation.
            discCueRegistry.ObserveReliableThrow(in evt, runtime.LocalSlot);
        }

        Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_CONFIRMED slot=" + runtime.LocalSlot + " type=" + kind + " inputTick=" + evt.CausalInputTick + " entity=" + evt.EntityId + " serverTick=" + evt.ServerTick);
        // The acknowledgement latency is logged only with verbose logging and when both the render
        // time and the render frame were recorded for this tick. Frames and milliseconds are
        // clamped at zero.
        if (NetMode.VerboseNetworkLogging
            && diagnosticActionRenderedAt.TryGetValue(evt.CausalInputTick, out float renderedAt)
            && diagnosticActionRenderedFrame.TryGetValue(evt.CausalInputTick, out int renderedFrame))
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DIAG_ACTION_ACK slot=" + runtime.LocalSlot
                + " type=" + kind
                + " inputTick=" + evt.CausalInputTick
                + " entity=" + evt.EntityId
                + " serverTick=" + evt.ServerTick
                + " frames=" + Mathf.Max(0, Time.frameCount - renderedFrame)
                + " deltaMs=" + (Mathf.Max(0f, (Time.unscaledTime - renderedAt) * 1000f)).ToString("F2", CultureInfo.InvariantCulture));
            // Removing both entries means a later event with the same causal tick will not log a
            // second acknowledgement.
            diagnosticActionRenderedAt.Remove(evt.CausalInputTick);
            diagnosticActionRenderedFrame.Remove(evt.CausalInputTick);
        }
        return true;
    }

    /// <summary>
    /// Runs for each authoritative frame of the local actor, in three stages: a full reset for a
    /// non-idle or stunned state, aim-power correction and aim contradiction, then ledger
    /// rejections. The last stage is skipped while a critical prefix is pending.
    /// </summary>
    private void ResolvePredictedActionAcknowledgements(in PlayableOnlineActorFrame actor, bool criticalPrefixPending)
    {
        if (actor.ActorState != 0 || actor.IsStunned)
        {
            // The reset runs only when some predicted state exists, so an actor that stays stunned
            // does not reset and log on every frame. preserveLedger follows criticalPrefixPending.
            if (predictedActionLedger.Count > 0 || predictedActionPresentationDirty || chargeThrowState.aimHeld || discCueRegistry.Count > 0)
            {
                ResetPredictedActionPresentation("authoritative-state-" + actor.ActorState + (actor.IsStunned ? "-stunned" : string.Empty), true, criticalPrefixPending);
            }
            return;
        }

        if (actor.AckedInputTick != 0 && chargeThrowState.aimHeld)
        {
            // Aim powers are kept in a ring indexed by tick modulo its length; for example, a
            // 64-entry ring stores tick 130 at index 2. The stored tick must equal the ack, or the
            // slot already holds a different tick.
            int index = (int)(actor.AckedInputTick % (uint)predictedAimPowerTicks.Length);
            if (predictedAimPowerTicks[index] == actor.AckedInputTick && actor.IsAiming)
            {
                // The correction is the authoritative power minus the predicted power, clamped to
                // ±0.25.
                predictedAimCorrection = Mathf.Clamp(actor.AimPower - predictedAimPowers[index], -0.25f, 0.25f);
            }
        }
        // The contradiction check needs a locally held aim, an acked tick with the server not
        // aiming, a self motor state that is unknown or not frozen, and a live local puppet.
        if (chargeThrowState.aimHeld && actor.AckedInputTick != 0 && !actor.IsAiming && (!hasLatestReceivedSelfMotorState || !latestReceivedSelfMotorState.isFrozen) && puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet aimPuppet) && aimPuppet != null)
        {
            // One authoritative tick is one sixtieth of a second scaled by the puppet's
            // presentation time scale.
            float authoritativeDelta = 0.016666668f * aimPuppet.PresentationTimeScale;
            float cutoffSeconds = aimPuppet.PredictedAimStartSeconds + 0.35f;
            float localHeldSeconds = chargeThrowState.aimAccumulatedTicks * authoritativeDelta;
            // Held ticks are counted inclusively; for example, a start at 100 and an ack at 120
            // give 21. The result is zero when no start is recorded or when the ack precedes it,
            // which avoids uint wraparound.
            uint authoritativeHeldTicks = actor.AckedInputTick >= chargeThrowState.aimStartTick && chargeThrowState.aimStartTick != 0
                ? actor.AckedInputTick - chargeThrowState.aimStartTick + 1u
                : 0u;
            float authoritativeHeldSeconds = authoritativeHeldTicks * authoritativeDelta;
            // Both the local and the authoritative hold must pass start + 0.35 s before the aim is
            // dropped. At time scale 1 and start 0, 21 ticks give exactly 0.35 s and qualify.
            if (localHeldSeconds >= cutoffSeconds && authoritativeHeldSeconds >= cutoffSeconds)
            {
                chargeThrowState.NotifyInterruption(predictedThrowHeldLevel);
                aimPuppet.SetPredictedAimPresentation(false, 0f, actor.AckedInputTick);
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PREDICTED_AIM_CONTRADICTED slot=" + runtime.LocalSlot
                    + " ack=" + actor.AckedInputTick
                    + " reason=server-not-aiming"
                    + " mirror=Player.StopAiming:1878-1882"
                    + " blocked=" + (chargeThrowState.throwBlocked ? 1 : 0));
            }
        }

        // While a critical prefix is pending, ledger rejections wait for a later frame; the aim
        // checks above still run.
        if (criticalPrefixPending)
        {
            return;
        }

        // The scratch list is reused, so it is cleared before the ledger fills it with entries
        // rejected by this ack tick and held-disc count.
        rejectedPredictedActions.Clear();
        predictedActionLedger.CollectRejected(actor.AckedInputTick, actor.HeldDiscCount, rejectedPredictedActions);
        bool cancelledThrow = false;
        bool cancelledAttackVariant = false;
        for (int index = 0; index < rejectedPredictedActions.Count; index++)
        {
            PlayableOnlinePredictedActionEntry entry = rejectedPredictedActions[index];
            if (entry.kind == PlayableOnlinePredictedActionKind.Throw)
            {
                cancelledThrow = true;
            }
            else if (entry.kind == PlayableOnlinePredictedActionKind.Grapple)
            {
                // Each rejected grapple restarts the attack sequence. Only a variant other than 3
                // causes the full presentation reset below.
                predictedAttackSequence.Reset();
                if (entry.variant != 3)
                {
                    cancelledAttackVariant = true;
                }
            }
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ACTION_CANCELLED slot=" + runtime.LocalSlot + " type=" + entry.kind + " inputTick=" + entry.inputTick + " ack=" + actor.AckedInputTick + " reason=server-contradicted fallback=authoritative");
        }
        // Every rejection is logged on its own, but at most one reset runs per frame.
        if (cancelledThrow || cancelledAttackVariant)
        {
            ResetPredictedActionPresentation("server-contradicted");
        }
    }

    /// <summary>
    /// Undoes all predicted action presentation. Broken destructibles are restored before the
    /// predicted-destroyed marks are cleared, because restoration depends on
    /// IsMarkedPredictedDestroyed still being true. preserveLedger keeps ledger entries so they can
    /// still be matched later.
    /// </summary>
    private void ResetPredictedActionPresentation(string reason, bool restoreAuthoritativeSnapshot = true, bool preserveLedger = false)
    {
        PlayableOnlineWorldReplication.ClearPredictedInteractions();
        for (int index = predictedBreaks.Count - 1; index >= 0; index--)
        {
            PredictedDestructibleBreak restoring = predictedBreaks[index];
            // Null targets and targets no longer marked are skipped; the list is cleared either
            // way.
            if (restoring.target != null && PlayableOnlineWorldReplication.IsMarkedPredictedDestroyed(restoring.target))
            {
                restoring.target.RestoreOnlinePredictedBreak();
            }
        }
        predictedBreaks.Clear();
        PlayableOnlineWorldReplication.ClearPredictedDestroyed();
        discCueRegistry.Reset(reason);
        if (!preserveLedger)
        {
            predictedActionLedger.Reset();
        }
        predictedAttackSequence.Reset();
        predictedAimCorrection = 0f;
        lastPredictedAimPower = 0f;
        predictedActionPresentationDirty = false;
        // Any held throw charge is interrupted at the current held level, even when this reset
        // came from a grapple contradiction.
        chargeThrowState.NotifyInterruption(predictedThrowHeldLevel);
        if (puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet localPuppet) && localPuppet != null)
        {
            localPuppet.ClearPredictedActionPresentation(restoreAuthoritativeSnapshot);
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_PREDICTION_RESET slot=" + runtime.LocalSlot + " reason=" + reason + " preserveLedger=" + (preserveLedger ? 1 : 0));
    }

    /// <summary>
    /// Compares the per-frame movement of raw snapshot positions with the puppets' rendered
    /// positions. The first sample of each slot only seeds the last position, and slots without a
    /// puppet add raw samples only.
    /// </summary>
    private void RecordRenderedInterpolationMetric(in PlayableOnlineSnapshotFrame zeroOrderHold)
    {
        for (int slot = 0; slot < runtime.SessionActorCount; slot++)
        {
            Vector2 rawPosition = zeroOrderHold.Actors[slot].Position;
            if (hasRawActorPosition[slot])
            {
                float rawStep = Vector2.Distance(lastRawActorPositions[slot], rawPosition);
                interpolationRawStepTotal += rawStep;
                interpolationRawMaxStep = Mathf.Max(interpolationRawMaxStep, rawStep);
                interpolationRawStepSamples++;
            }
            lastRawActorPositions[slot] = rawPosition;
            hasRawActorPosition[slot] = true;

            if (puppets.TryGetValue(slot, out PlayableOnlinePuppet puppet))
            {
                Vector2 renderedPosition = puppet.PresentationPosition;
                if (hasRenderedActorPosition[slot])
                {
                    float renderedStep = Vector2.Distance(lastRenderedActorPositions[slot], renderedPosition);
                    interpolationRenderedStepTotal += renderedStep;
                    interpolationRenderedMaxStep = Mathf.Max(interpolationRenderedMaxStep, renderedStep);
                    interpolationRenderedStepSamples++;
                }
                lastRenderedActorPositions[slot] = renderedPosition;
                hasRenderedActorPosition[slot] = true;
            }
        }

        interpolationMetricFrameCount++;
        // The window is at least 120 frames and extends until both raw and rendered samples exist,
        // so the averages below never divide by zero.
        if (interpolationMetricFrameCount < 120 || interpolationRawStepSamples == 0 || interpolationRenderedStepSamples == 0)
        {
            return;
        }

        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_INTERPOLATION_METRIC slot=" + runtime.LocalSlot
                + " delayMs=" + PresentationDelayMillisecondsText()
                + " adaptiveTargetTicks=" + adaptivePresentationClock.TargetDelayTicks.ToString("F3", CultureInfo.InvariantCulture)
                + " statisticalTargetTicks=" + adaptivePresentationClock.StatisticalTargetTicks.ToString("F3", CultureInfo.InvariantCulture)
                + " arrivalQuantumTicks=" + adaptivePresentationClock.ArrivalQuantumTicks.ToString("F3", CultureInfo.InvariantCulture)
                + " arrivalJitterP95Ms=" + adaptivePresentationClock.ArrivalJitterP95Milliseconds.ToString("F3", CultureInfo.InvariantCulture)
                + " cushionLean=" + (adaptivePresentationClock.LeanModeEnabled ? 1 : 0)
                + " bufferedSnapshots=" + presentationBuffer.Count
                + " zohFrameStepBefore=" + F(interpolationRawStepTotal / interpolationRawStepSamples)
                + " renderedFrameStepAfter=" + F(interpolationRenderedStepTotal / interpolationRenderedStepSamples)
                + " zohMaxStepBefore=" + F(interpolationRawMaxStep)
                + " renderedMaxStepAfter=" + F(interpolationRenderedMaxStep)
                + " sameCadence=true rawSamples=" + interpolationRawStepSamples
                + " renderedSamples=" + interpolationRenderedStepSamples);
        }

        // The accumulators are reset whether or not verbose logging printed them, so each window
        // starts fresh.
        interpolationMetricFrameCount = 0;
        interpolationRawStepTotal = 0f;
        interpolationRawStepSamples = 0;
        interpolationRawMaxStep = 0f;
        interpolationRenderedStepTotal = 0f;
        interpolationRenderedStepSamples = 0;
        interpolationRenderedMaxStep = 0f;
    }

    /// <summary>
    /// Always leaves at least three snapshots. The head is dropped only while the next entry is no
    /// later than both the last snapshot tick and the last render server tick, and each dropped
    /// frame is released back to the runtime.
    /// </summary>
    private void TrimPresentationBuffer()
    {
        while (presentationBuffer.Count > 3
            && presentationBuffer[1].Frame.SnapshotTick <= lastSnapshotTick
            && presentationBuffer[1].Frame.ServerTick <= lastRenderServerTick)
        {
            BufferedSnapshot consumed = presentationBuffer.RemoveFirst();
            runtime.ReleaseClientSnapshot(in consumed.Frame);
        }
    }

    /// <summary>
    /// The ledger operation chooses retirable rings from terminal events, last-seen ticks, the last
    /// applied critical event, the render tick, the absence threshold and the two veto delegates.
    /// Rings are released only after that selection returns, so the dictionaries are not changed
    /// while they are scanned.
    /// </summary>
    private void RetireSafeDiscSampleRings()
    {
        EnsureDiscRingVetoDelegates();
        List<uint> retiredEntityIds = discRingRetirementScratch;
        PlayableOnlineDiscRingLedgerOperations.CollectRetirableDiscSampleRings(
            discSampleRings,
            terminalDiscRetirementEvents,
            discSampleRingLastSeenTicks,
            lastAppliedCriticalEventId,
            lastRenderServerTick,
            DiscSampleRingAbsenceRetirementTicks,
            discRingHasLivePuppetVeto,
            discRingVeto.Retirement,
            retiredEntityIds);
        for (int index = 0; index < retiredEntityIds.Count; index++)
        {
            RetireDiscSampleRing(retiredEntityIds[index]);
        }
    }

    private bool IsDiscEntityTargetedByUnappliedCriticalEvent(uint entityId)
    {
        // Returns false when there is no runtime.
        return runtime != null && runtime.HasUnappliedCriticalEventForEntity(entityId);
    }

    /// <summary>
    /// Retirement also forgets the disc's terminal event and terminal status, unlike eviction,
    /// which frees only the ring.
    /// </summary>
    private void RetireDiscSampleRing(uint entityId)
    {
        ReleaseDiscSampleRingSlot(entityId);
        terminalDiscRetirementEvents.Remove(entityId);
        terminalDiscEntities.Remove(entityId);
    }

    private void EvictDiscSampleRing(uint entityId)
    {
        ReleaseDiscSampleRingSlot(entityId);
    }

    private void ReleaseDiscSampleRingSlot(uint entityId)
    {
        // The ring returns to the pool only if one is present, but the last-seen tick is dropped
        // in every case.
        if (discSampleRings.TryGetValue(entityId, out PlayableOnlineDiscSampleRing ring))
        {
            discSampleRings.Remove(entityId);
            discSampleRingPool.Return(ring);
        }
        discSampleRingLastSeenTicks.Remove(entityId);
    }

    /// <summary>
    /// Returns false and changes nothing when the selector finds no victim that passes both vetoes.
    /// Otherwise the chosen ring is evicted and counted.
    /// </summary>
    private bool TryEvictLeastRecentlySeenDiscSampleRing(uint requestedEntityId)
    {
        EnsureDiscRingVetoDelegates();
        if (!PlayableOnlineDiscRingLedgerOperations.TrySelectDiscSampleRingEvictionVictim(
            discSampleRings,
            discSampleRingLastSeenTicks,
            requestedEntityId,
            discRingHasLivePuppetVeto,
            discRingVeto.Eviction,
            out uint evictedEntityId))
        {
            return false;
        }

        discSampleRingEvictions++;
        // The warning is rate-limited to the 1st eviction and every 600th after it, such as 600
        // and 1200.
        if (discSampleRingEvictions == 1 || discSampleRingEvictions % 600 == 0)
        {
            Debug.LogWarning("[SOLVEDEXNet] DISC_RING_POOL_EVICTION slot=" + (runtime != null ? runtime.LocalSlot : -1)
                + " evictions=" + discSampleRingEvictions
                + " requested=" + requestedEntityId
                + " evicted=" + evictedEntityId
                + " renderTick=" + lastRenderServerTick.ToString("0.0", CultureInfo.InvariantCulture)
                + " leased=" + discSampleRingPool.LeasedCount
                + " max=" + DiscSampleRingMaximumCount
                + " rings=" + discSampleRings.Count
                + " puppets=" + discPuppets.Count
                + " buffer=" + presentationBuffer.Count);
        }
        EvictDiscSampleRing(evictedEntityId);
        return true;
    }

    /// <summary>
    /// Scans every buffered frame's discs and events, so the cost grows with buffer size times the
    /// per-frame disc and event counts.
    /// </summary>
    private bool IsDiscEntityReferencedByBufferedPresentation(uint entityId)
    {
        for (int index = 0; index < presentationBuffer.Count; index++)
        {
            PlayableOnlineSnapshotFrame frame = presentationBuffer[index].Frame;
            for (int disc = 0; disc < frame.Discs.Length; disc++)
            {
                if (frame.Discs[disc].EntityId == entityId)
                {
                    return true;
                }
            }
            for (int evt = 0; evt < frame.Events.Length; evt++)
            {
                if (frame.Events[evt].EntityId == entityId)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void ReleaseAllDiscSampleRings()
    {
        // Every leased ring is returned to the pool before the four bookkeeping collections are
        // cleared together.
        foreach (KeyValuePair<uint, PlayableOnlineDiscSampleRing> entry in discSampleRings)
        {
            discSampleRingPool.Return(entry.Value);
        }
        discSampleRings.Clear();
        terminalDiscRetirementEvents.Clear();
        terminalDiscEntities.Clear();
        discSampleRingLastSeenTicks.Clear();
    }

    private void ReleasePresentationSnapshots()
    {
        // The buffer is always emptied, but frames are released to the runtime only when one
        // exists.
        while (presentationBuffer.Count > 0)
        {
            BufferedSnapshot buffered = presentationBuffer.RemoveFirst();
            if (runtime != null)
            {
                runtime.ReleaseClientSnapshot(in buffered.Frame);
            }
        }
    }

    /// <summary>
    /// Mirrors the authoritative match frame into the game manager. While a client level follow is
    /// queued, the round number and winners are left unwritten, but the winner list is still
    /// cleared.
    /// </summary>
    private void ApplyMatchSnapshot(PlayableOnlineMatchFrame match)
    {
        latestMatch = match;
        hasMatchSnapshot = true;
        if (gameManager == null || gameManager.matchScores == null)
        {
            // Missing score targets fail hard rather than leaving scores partly mirrored.
            throw new InvalidOperationException("client-match-score-target-missing");
        }

        for (int slot = 0; slot < runtime.SessionActorCount; slot++)
        {
            int rowId = ResolveClientWinnerRowId(slot);
            WriteMirroredScore(gameManager, rowId, slot, in match);
        }

        if (!clientLevelFollowQueued)
        {
            gameManager.roundNumber = match.RoundNumber;
        }
        // Clearing here means that, while a level follow is queued, the winner list stays empty.
        gameManager.matchWinners.Clear();
        if (match.WinnerSlot >= 0)
        {
            if (!clientLevelFollowQueued)
            {
                gameManager.matchWinners.Add(ResolveClientWinnerRowId(match.WinnerSlot));
            }
            else if (!clientMatchWinnerWriteDeferredWarned)
            {
                // The deferred-winner warning is logged once, while its flag stays set.
                clientMatchWinnerWriteDeferredWarned = true;
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CLIENT_MATCH_WINNER_WRITE_DEFERRED slot=" + runtime.LocalSlot
                    + " winnerSlot=" + match.WinnerSlot
                    + " round=" + match.RoundNumber
                    + " cause=ordre-de-niveau-en-vol session=continuing");
            }
        }
        else
        {
            int scoreGoal = customGame.ScoreGoal;
            // Without a winner slot, all slots at the top score at or above the goal are
            // collected. For example, with goal 10 and scores 12, 12 and 9, slots 0 and 1 are
            // added.
            int bestTiedScore = int.MinValue;
            for (int slot = 0; slot < runtime.SessionActorCount; slot++)
            {
                int score = match.GetScore(slot);
                if (score >= scoreGoal && score > bestTiedScore)
                {
                    bestTiedScore = score;
                }
            }
            for (int slot = 0; slot < runtime.SessionActorCount; slot++)
            {
                if (match.GetScore(slot) >= scoreGoal && match.GetScore(slot) >= bestTiedScore)
                {
                    int rowId = ResolveClientWinnerRowId(slot);
                    // Slots that resolve to the same row id are added once, so teammates tied with
                    // each other count as one winner.
                    if (!gameManager.matchWinners.Contains(rowId))
                    {
                        gameManager.matchWinners.Add(rowId);
                    }
                }
            }
            // Fewer than two distinct rows is not a tie, so the list is cleared. Otherwise the
            // tie-breaker flag is set when the settings singleton exists.
            if (gameManager.matchWinners.Count < 2)
            {
                gameManager.matchWinners.Clear();
            }
            else
            {
                if (Singleton<SettingsManager>.InstanceExists)
                {
                    Singleton<SettingsManager>.Instance.tieBreaker = true;
                }
            }
        }
    }

    /// <summary>
    /// Maps a seat to the row id of the first player whose playerID matches, falling back when the
    /// players list is missing or has no match.
    /// </summary>
    private int ResolveClientWinnerRowId(int winnerSeat)
    {
        if (gameManager == null || gameManager.players == null)
        {
            return ResolveWinnerRowIdFallback(winnerSeat);
        }

        for (int index = 0; index < gameManager.players.Count; index++)
        {
            Player player = gameManager.players[index];
            if (player != null && player.playerID == winnerSeat)
            {
                return gameManager.GetRowID(player);
            }
        }
        return ResolveWinnerRowIdFallback(winnerSeat);
    }

    private static int ResolveWinnerRowIdFallback(int winnerSeat)
    {
        // A published frozen team layout with at least two teams maps seats 0 to 5 to their team.
        // Any other seat maps to itself.
        if (OnlineFrozenTeams.IsPublished && OnlineFrozenTeams.TeamCount >= 2 && winnerSeat >= 0 && winnerSeat < 6)
        {
            return OnlineFrozenTeams.GetTeamAssignment(winnerSeat);
        }
        return winnerSeat;
    }

    /// <summary>
    /// Throws if the row is missing. Points takes the raw points while Total takes GetScore, and
    /// slots that share a row overwrite each other, so the last slot written remains.
    /// </summary>
    private static void WriteMirroredScore(GameManager target, int rowId, int slot, in PlayableOnlineMatchFrame scoreFrame)
    {
        MatchScore score;
        if (!target.matchScores.TryGetValue(rowId, out score) || score == null)
        {
            throw new InvalidOperationException("client-match-score-row-missing-" + rowId + "-for-slot-" + slot);
        }
        int points = scoreFrame.GetScore(slot);
        int suicides = scoreFrame.GetSuicides(slot);
        int teamKills = scoreFrame.GetTeamKills(slot);
        score.Points = scoreFrame.GetRawPoints(slot); score.Suicides = suicides; score.TeamKills = teamKills; score.Total = points;
    }
    /// <summary>
    /// Applies only to the local slot with predicted presentation enabled. It prefers the predicted
    /// pose, then the local puppet's presentation position, and otherwise returns false with a zero
    /// position.
    /// </summary>
    private bool TryGetCurrentPredictedOwnerPosition(int ownerSlot, out Vector2 currentOwnerPosition)
    {
        currentOwnerPosition = Vector2.zero;
        if (ownerSlot != runtime.LocalSlot
            || !runtime.LocalPredictedActionPresentationEnabled)
        {
            return false;
        }
        if (runtime.TryGetLocalPredictedPose(out PlayableOnlinePredictedPose localPose))
        {
            currentOwnerPosition = localPose.position;
            return true;
        }
        if (puppets.TryGetValue(runtime.LocalSlot, out PlayableOnlinePuppet localPuppet) && localPuppet != null)
        {
            currentOwnerPosition = localPuppet.PresentationPosition;
            return true;
        }
        return false;
    }

    private void BeginNoCueThrowPresentation(PlayableOnlineDiscPuppet puppet, uint entityId, bool currentOwnerAvailable, Vector2 currentOwnerPosition, string pathTag)
    {
        if (currentOwnerAvailable && localThrowCueEnabled)
        {
            // The launch offset allowed is limited by the current action confirmation budget and
            // presentation delay.
            float maximumOffset = PlayableOnlineDiscCuePolicy.CalculateMaximumLaunchOffsetDistance(
                (float)CalculateCurrentActionConfirmationBudgetSeconds(),
                (float)CurrentPresentationDelaySeconds());
            puppet.BeginPredictedThrowPresentation(currentOwnerPosition, currentOwnerPosition, 0f, false, maximumOffset);
            if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] DISC_LAUNCH_FALLBACK_ANCHOR entity=" + entityId + " path=" + pathTag + " reason=no-cue-handoff");
            }
        }
        else if (pendingThrowOrigins.TryGetValue(entityId, out Vector3 origin))
        {
            // Without a current owner position or with local cues disabled, a recorded pending
            // origin is used. If there is none, no presentation begins.
            puppet.BeginThrowPresentation(origin);
        }
    }

    private bool TryBeginOrDeferCueHandoff(uint entityId, PlayableOnlineDiscPuppet puppet)
    {
        // Returns false and leaves the puppet untouched when no cue exists for this entity.
        if (!discCueRegistry.HasCueForEntity(entityId))
        {
            return false;
        }
        puppet.MarkDeferredCueHandoff();
        return true;
    }

    /// <summary>
    /// Places a predicted throw up to 0.75 units along the direction. A circle cast starts 0.1
    /// behind the center and reaches 1.5 units with the disc prefab's radius, then pulls a hit back
    /// 0.1 toward the center.
    /// </summary>
    private Vector3 ResolvePredictedThrowSpawnOrigin(Vector2 center, Vector2 direction)
    {
        const float MaxThrowOriginDistance = 0.75f;
        const float ObstacleProbeBackoff = 0.1f;
        const float ObstacleContactRadius = 0.1f;

        // A direction shorter than 0.01 is replaced with up. For example, center (0,0) and
        // direction (2,0) give (0.75,0) when nothing is hit.
        Vector2 traceDirection = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector2.up;
        Vector2 desiredOrigin = center + traceDirection * MaxThrowOriginDistance;
        Disc prefab = gameManager != null ? gameManager.discPrefab : null;
        if (prefab != null)
        {
            CircleCollider2D collider = prefab.GetComponent<CircleCollider2D>();
            // The radius is the collider radius times the prefab's x lossy scale, or the shared
            // projectile radius when the prefab has no circle collider.
            float radius = collider != null ? collider.radius * prefab.transform.lossyScale.x : Projectile.projectileColliderRadius;
            RaycastHit2D hit = Physics2D.CircleCast(center - traceDirection * ObstacleProbeBackoff, radius, traceDirection, 1.5f, prefab.obstacleLayer);
            if (hit)
            {
                // The offset follows the line from the center to the contact point, so the origin
                // sits just short of the hit circle's centroid.
                desiredOrigin = hit.centroid - (hit.point - center).normalized * ObstacleContactRadius;
            }
        }
        return new Vector3(desiredOrigin.x, desiredOrigin.y, 0f);
    }
}
