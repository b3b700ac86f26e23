/*
 * Turns authoritative server snapshots and event frames into the client's on-screen match.
 * RenderDiscs merges the discs of two snapshot frames into per-entity sample rings and evaluates
 * each ring at a fractional render tick. From that pose it creates, drives, defers or removes disc
 * puppets. ApplySnapshotEvents keeps only the best-effort events from a snapshot and passes them
 * to ApplyEventBatch, which reliable critical events also go through. ApplyEventBatch skips stale
 * event ids per delivery class, then dispatches each frame by type to puppets, disc puppets, world
 * replication, the level, powerups and round or match state. Per-entity pending throw data bridges
 * a DiscThrown event that arrives before its disc puppet exists.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;
using Unity.Jobs;
using Debug = UnityEngine.Debug;
using SOLVEDEX.Net.Skeleton;
using Random = System.Random;
using SOLVEDEX.Simulation.Motor;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Interpolates discs between two snapshots; alpha is the fraction from `from` toward `to`, and
    /// renderServerTick is the fractional server tick being displayed.
    /// </summary>
    private void RenderDiscs(
        in PlayableOnlineSnapshotFrame from,
        in PlayableOnlineSnapshotFrame to,
        float alpha,
        double renderServerTick)
    {
        // These four collections are members reused on every call, so all are cleared before use;
        // leftovers would carry discs marked active or removed from an earlier frame.
        var prev = renderPreviousDiscs;
        var next = renderNextDiscs;
        var active = renderActiveDiscIds;
        var removed = renderRemovedDiscIds;
        prev.Clear(); next.Clear(); active.Clear(); removed.Clear();
        // Discs from both frames feed their sample rings, so a ring holds both bracketing
        // snapshots whenever the disc appears in both.
        for (int i = 0; i < from.Discs.Length; i++)
        {
            var disc = from.Discs[i];
            prev[disc.EntityId] = disc;
            active.Add(disc.EntityId);
            // The ring is looked up or created by entity id, and the snapshot is stored at that
            // frame's server tick.
            GetOrCreateDiscSampleRing(disc.EntityId, from.ServerTick)
                .InsertSnapshot(from.ServerTick, disc.Position, disc.Velocity);
        }
        for (int i = 0; i < to.Discs.Length; i++)
        {
            var disc = to.Discs[i];
            next[disc.EntityId] = disc;
            active.Add(disc.EntityId);
            GetOrCreateDiscSampleRing(disc.EntityId, to.ServerTick)
                .InsertSnapshot(to.ServerTick, disc.Position, disc.Velocity);
        }
        // Each disc seen in either frame is evaluated once per call.
        foreach (uint id in active)
        {
            bool hasPrev = prev.TryGetValue(id, out var a);
            bool hasNext = next.TryGetValue(id, out var b);
            // A disc present in only one frame uses that record for both ends. For example, a disc
            // that first appears in `to` takes its `to` record as `a`, so the interpolation is
            // flat.
            if (!hasPrev) a = b;
            if (!hasNext) b = a;
            var cursor = GetOrCreateDiscSampleRing(id, to.ServerTick);
            PlayableOnlineDiscSampledPose pose = default;
            // When the ring cannot produce a pose at renderServerTick, the disc is skipped this
            // frame. It is not created, rendered or removed, and because it is in active the
            // absent-disc loop below also leaves it alone.
            if (cursor.TryEvaluate(renderServerTick, out pose))
            {
                if (pose.HermiteFallbackFirstObservation) discHermiteFallbacks++;
                // The owner comes from `a`, which is the `from` record whenever the disc was in
                // `from`.
                bool canUsePredictedHand = TryGetCurrentPredictedOwnerPosition(
                    a.OwnerSlot,
                    out var currentPredictedOwnerPosition);
                bool hasPuppet = discPuppets.TryGetValue(id, out var disc) && disc != null;
                // A disc whose pose is already terminal before any puppet exists never gets one.
                // Recording it in terminalDiscEntities keeps the next line from creating a puppet
                // for it on later frames.
                if (!hasPuppet && pose.Terminal) { terminalDiscEntities.Add(id); continue; }
                if (!hasPuppet && terminalDiscEntities.Contains(id)) continue;

                if (!hasPuppet)
                {
                    // Creating a puppet needs the game manager's disc prefab; without it this
                    // throws instead of skipping the disc.
                    if (gameManager == null || gameManager.discPrefab == null) throw new InvalidOperationException("client-disc-prefab-missing");
                    // The new puppet is built from `a`, so it starts at the earlier snapshot's
                    // state when both are known.
                    disc = PlayableOnlineDiscPuppet.Create(gameManager, a, runtime.LocalSlot);
                    discPuppets.Add(id, disc);
                    // Aim, spin and grenade-arm values from a DiscThrown event that arrived before
                    // this puppet existed (stored at the end of the DiscThrown branch) are applied
                    // once here and then dropped.
                    if (pendingDiscSpinAngles.TryGetValue(id, out float pendingSpin)) { disc.SetAuthoritativeSpinAngle(pendingSpin); pendingDiscSpinAngles.Remove(id); }
                    if (pendingDiscAimPowers.TryGetValue(id, out float pendingAim)) { disc.SetPresentationAimPower(pendingAim); pendingDiscAimPowers.Remove(id); }
                    if (pendingDiscGrenadeArmTicks.TryGetValue(id, out uint pendingGrenadeArmTick)) { disc.SetGrenadeArmServerTick(pendingGrenadeArmTick); pendingDiscGrenadeArmTicks.Remove(id); }
                    // If no cue handoff can begin or be deferred, the no-cue throw presentation
                    // runs. Either way, the pending throw origin is discarded after creation.
                    if (!TryBeginOrDeferCueHandoff(id, disc))
                    {
                        BeginNoCueThrowPresentation(
                            disc,
                            id,
                            canUsePredictedHand,
                            currentPredictedOwnerPosition,
                            "snapshot-creation");
                    }
                    pendingThrowOrigins.Remove(id);
                }
                // Charge comes from the owner's actor in the `from` frame; an owner slot outside
                // the actor array, such as a negative one, leaves it at 0.
                byte charge = 0; if (a.OwnerSlot >= 0 && a.OwnerSlot < from.Actors.Length) charge = from.Actors[a.OwnerSlot].RetrieveCharge;
                // The snapshot tick follows the same choice as `a`: `from` when the disc was in
                // `from`, otherwise `to`.
                uint snapshotTick = hasPrev ? from.SnapshotTick : to.SnapshotTick;
                // Frame interpolation is used only when both ends exist. For example, with alpha
                // 0.4 for a disc found only in `to`, localAlpha is 0.
                float localAlpha = hasPrev && hasNext ? alpha : 0f;
                Vector2 ownerRenderPosition = Vector2.zero;
                // The owner position is interpolated only when the slot indexes both actor arrays;
                // otherwise it stays at zero with hasOwnerActor false.
                bool hasOwnerActor = a.OwnerSlot >= 0 &&
                                     a.OwnerSlot < from.Actors.Length &&
                                     a.OwnerSlot < to.Actors.Length;
                if (hasOwnerActor)
                {
                    ownerRenderPosition = Vector2.Lerp(
                        from.Actors[a.OwnerSlot].Position,
                        to.Actors[a.OwnerSlot].Position,
                        localAlpha);
                }
                bool hasDeathRendered = causallyDeadOwnerSlots.Contains(a.OwnerSlot);
                double discontinuityTick = 0d;
                uint discontinuityEventId = 0u;
                // Asks the ring for its next discontinuity after renderServerTick. With none,
                // eventId is 0 and eventTick is positive infinity, so any later owner death wins
                // the comparison below.
                bool hasAcquisition = cursor.TryGetNextDiscontinuity(
                    renderServerTick,
                    ref discontinuityTick,
                    ref discontinuityEventId);
                uint eventId = hasAcquisition ? discontinuityEventId : 0u;
                double eventTick = hasAcquisition
                    ? discontinuityTick
                    : double.PositiveInfinity;
                // A pending death of the owner replaces the ring's discontinuity if it lies after
                // the render tick and comes earlier, with ties broken by the lower event id. For
                // example, a discontinuity at tick 120 with id 50 loses to a death at tick 120
                // with id 47.
                if (pendingOwnerDeathTransitions.TryGetValue(a.OwnerSlot, out var ownerDeath) &&
                    ownerDeath.ServerTick > renderServerTick &&
                    (ownerDeath.ServerTick < eventTick ||
                     (ownerDeath.ServerTick == eventTick && ownerDeath.EventId < eventId)))
                {
                    eventId = ownerDeath.EventId;
                    eventTick = ownerDeath.ServerTick;
                }
                // Time to the chosen event is measured in server ticks and clamped at 0; with no
                // event it is infinite. For example, render tick 117.5 and event tick 120 give
                // 2.5.
                float eventRemaining = eventId == 0u ?
                    float.PositiveInfinity :
                    Mathf.Max(0f, (float)(eventTick - renderServerTick));
                // With the local throw cue enabled, the return corridor radius depends on the
                // current presentation delay; otherwise it is fixed at 18.
                float returnRadius = localThrowCueEnabled
                    ? PlayableOnlineDiscCuePolicy.CalculateReturnCorridorRadius(
                        (float)CurrentPresentationDelaySeconds())
                    : 18f;
                disc.RenderAuthoritativeSample(
                    snapshotTick,
                    renderServerTick,
                    a,
                    b,
                    localAlpha,
                    in pose,
                    charge,
                    hasDeathRendered,
                    hasOwnerActor,
                    ownerRenderPosition,
                    canUsePredictedHand,
                    currentPredictedOwnerPosition,
                    returnRadius,
                    eventId,
                    eventRemaining);
                // A deferred cue handoff is cancelled once the registry no longer has a cue for
                // the entity. It starts and is cleared once it reports ready; until then it stays
                // pending for a later frame.
                if (disc.DeferredCueHandoffPending)
                {
                    if (!discCueRegistry.HasCueForEntity(id))
                    {
                        disc.CancelDeferredCueHandoff();
                    }
                    else if (disc.DeferredCueHandoffReady)
                    {
                        discCueRegistry.TryBeginAuthorityHandoff(
                            id,
                            disc,
                            canUsePredictedHand,
                            currentPredictedOwnerPosition);
                        disc.ClearDeferredCueHandoff();
                    }
                }
                // A terminal pose plays any queued pickup, marks the entity terminal and schedules
                // its removal. Otherwise a queued pickup plays when its deadline passes on
                // unscaled time.
                if (pose.Terminal) { FlushDiscPickupPresentation(disc, "cursor-terminal"); terminalDiscEntities.Add(id); removed.Add(id); }
                else if (disc.PendingPickupDeadlineReached(Time.unscaledTime)) FlushDiscPickupPresentation(disc, "deadline");
            }
        }
        // Puppets absent from both frames and not already scheduled for removal render as absent.
        // They are scheduled once they report ready for removal. Removal is collected into a set
        // and done afterwards, so discPuppets is not changed while it is enumerated.
        foreach (var pair in discPuppets)
            if (!active.Contains(pair.Key) && !removed.Contains(pair.Key))
            {
                if (pair.Value.PendingPickupDeadlineReached(Time.unscaledTime))
                    FlushDiscPickupPresentation(pair.Value, "deadline-absent");
                pair.Value.RenderAbsent();
                if (pair.Value.ReadyForRemoval) removed.Add(pair.Key);
            }
        // Each removed puppet gets a last chance to play a queued pickup before it leaves the
        // presentation and the dictionary.
        foreach (uint id in removed)
            if (discPuppets.TryGetValue(id, out var disc))
            {
                FlushDiscPickupPresentation(disc, "removal");
                disc.RemoveFromPresentation();
                discPuppets.Remove(id);
            }
    }

    /// <summary>
    /// Plays a queued disc-pickup presentation once. On success the collector
    /// drops its held disc visual and the local collector's controller vibrates.
    /// </summary>
    private void FlushDiscPickupPresentation(PlayableOnlineDiscPuppet puppet, string trigger)
    {
        // Nothing happens without a puppet or a queued pickup. The collector slot is taken before
        // the flush call, and the collector is touched only when the flush reports success.
        if (puppet == null || !puppet.HasPendingPickupPresentation) return;
        int subjectSlot = puppet.PendingPickupSubjectSlot;
        if (!puppet.TryFlushPickupPresentation(runtime.LocalSlot, trigger)) return;
        // A missing or destroyed collector puppet leaves the flush in place but skips releasing
        // the held visual.
        if (puppets.TryGetValue(subjectSlot, out var collector) && collector != null)
        {
            collector.ReleaseHeldDiscVisual();
            if (subjectSlot == runtime.LocalSlot &&
                collector.PresentationPlayer != null &&
                collector.PresentationPlayer.playerInput != null)
            {
                collector.PresentationPlayer.playerInput.StartVibration(0.7f, 0.1f);
            }
        }
    }

    /// <summary>
    /// Cancels a queued disc-pickup presentation and releases the collector's
    /// held disc visual.
    /// </summary>
    private void CancelDiscPickupPresentation(PlayableOnlineDiscPuppet puppet)
    {
        if (puppet == null) return;
        // A negative slot from the cancel call means there is no collector whose held disc visual
        // needs releasing.
        int subjectSlot = puppet.CancelPickupPresentation();
        if (subjectSlot < 0) return;
        if (puppets.TryGetValue(subjectSlot, out var collector) && collector != null)
        {
            collector.ReleaseHeldDiscVisual();
        }
    }

    /// <summary>
    /// The snapshot stream carries best-effort events only. Critical types are filtered out here
    /// because ApplyEventBatch throws when a critical frame arrives with reliableCritical false.
    /// The scratch list is a reused member, cleared on each call.
    /// </summary>
    private void ApplySnapshotEvents(uint snapshotTick, PlayableOnlineEventFrame[] snapshotEvents)
    {
        var scratch = snapshotBestEffortEventScratch;
        scratch.Clear();
        for (int i = 0; i < snapshotEvents.Length; i++)
        {
            if (PlayableOnlineEventDelivery.IsCritical(snapshotEvents[i].Type)) continue;
            scratch.Add(snapshotEvents[i]);
        }
        ApplyEventBatch(snapshotTick, scratch, false);
    }

    /// <summary>
    /// Applies one delivery class per call; a frame of the other class throws. Each class keeps its
    /// own highest applied id, and any frame at or below it is skipped. For example, with last
    /// critical id 40, a reliable batch of ids 39, 41, 41 applies only the first 41.
    /// lastAppliedEventId tracks the highest id across both classes.
    /// </summary>
    private void ApplyEventBatch(
        uint snapshotTick,
        IList<PlayableOnlineEventFrame> events,
        bool reliableCritical)
    {
        for (int i = 0; i < events.Count; i++)
        {
            var frame = events[i];
            bool criticalFrame = PlayableOnlineEventDelivery.IsCritical(frame.Type);
            if (criticalFrame != reliableCritical) throw new InvalidOperationException("presentation-event-delivery-class");
            if (reliableCritical)
            {
                if (frame.EventId <= lastAppliedCriticalEventId) continue;
                lastAppliedCriticalEventId = frame.EventId;
                // Only reliable critical frames are reported to the runtime, inserted as disc
                // transition samples and passed to combat observation.
                runtime.ObserveLocalPathEchoCriticalEventApplied(frame);
            }
            else
            {
                if (frame.EventId <= lastAppliedBestEffortEventId) continue;
                lastAppliedBestEffortEventId = frame.EventId;
            }
            if (frame.EventId > lastAppliedEventId) lastAppliedEventId = frame.EventId;
            eventsApplied++;
            if (reliableCritical) InsertDiscTransitionSample(frame);
            if (reliableCritical) OnlineCombatObservation.ObserveCriticalEvent(this, frame);
            if (NetMode.VerboseNetworkLogging) Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_EVENT_APPLIED slot=" + runtime.LocalSlot +
                " snapshotTick=" + snapshotTick + " eventId=" + frame.EventId +
                " type=" + frame.Type + " serverTick=" + frame.ServerTick +
                " inputTick=" + frame.CausalInputTick + " subject=" + frame.SubjectSlot +
                " other=" + frame.OtherSlot + " entity=" + frame.EntityId + " score=" +
                frame.Scores[0] + "-" + frame.Scores[1] + " round=" + frame.RoundNumber +
                " state=" + frame.StateCode + " stateVector=" +
                frame.StateX.ToString("0.000", CultureInfo.InvariantCulture) + "," +
                frame.StateY.ToString("0.000", CultureInfo.InvariantCulture) +
                " stateValue=" + frame.StateValue.ToString("0.000", CultureInfo.InvariantCulture) +
                " source=" + (reliableCritical ? "ControlReliable" : "SnapshotStream"));
            // A round start resets the per-puppet dash, teleport, pickup, showing-off, death and
            // death-camera presentation. It clears the round's world replication, powerups, disc
            // sample rings, dead-owner tracking and played-event id sets. Clearing
            // roundBoundaryRespawnPending makes later respawns play their normal animation.
            if (frame.Type == PlayableOnlineEventType.RoundStarted)
            {
                foreach (var puppetPair in puppets)
                {
                    if (puppetPair.Value == null) continue;
                    puppetPair.Value.ResetDashThrowOverlayPresentation();
                    puppetPair.Value.ResetAuthoritativeTeleportDiscontinuity();
                    puppetPair.Value.ResetOnlineDiscPickupPresentation();
                    if (puppetPair.Value.PresentationPlayer != null)
                    {
                        puppetPair.Value.PresentationPlayer.ResetOnlineShowingOffPresentation();
                    }
                    puppetPair.Value.ClearDeathPresentationAtRoundBoundary();
                    puppetPair.Value.ResetDeathCameraTargetPresentation();
                }
                roundBoundaryRespawnPending = false;
                ResetRemoteActorPlayheads();
                PlayableOnlineWorldReplication.ResetRound(
                    "client-" + runtime.LocalSlot,
                    frame.RoundNumber);
                ResetPowerupPresentation();
                ReleaseAllDiscSampleRings();
                causallyDeadOwnerSlots.Clear();
                pendingOwnerDeathTransitions.Clear();
                playedDiscTeleportEventIds.Clear();
                playedDiscExplosionEventIds.Clear();
                playedDiscMultiBurstEventIds.Clear();
                playedPlayerTeleportEventIds.Clear();
                earlyGestureEventIds.Clear();
                ResetFloorDeathPresentation();
                LogLocalRoundStartForDevice(frame.RoundNumber);
            }
            // The attacker must have a puppet, otherwise this throws. For the local player, the
            // predicted action is confirmed and a matching predicted attack at the same input tick
            // is consumed. A consumed prediction, or an event id already played as an early
            // gesture, skips the authoritative attack animation.
            if (frame.Type == PlayableOnlineEventType.PlayerAttacked)
            {
                if (!puppets.TryGetValue(frame.SubjectSlot, out var collector)) throw new InvalidOperationException("attack-presentation-seat");
                collector.ConfirmAttackPowerPresentation(
                    (int)frame.EntityId,
                    (PowerupType)frame.StateData,
                    frame.EventId,
                    frame.CausalInputTick);
                bool suppress = false;
                PlayableOnlinePredictedActionEntry suppressedIntent = default;
                if (frame.SubjectSlot == runtime.LocalSlot)
                {
                    ConfirmPredictedAction(frame);
                    suppress = predictedActionLedger.TryConsumeDeduplication(
                        PlayableOnlinePredictedActionKind.Attack,
                        frame.CausalInputTick,
                        ref suppressedIntent);
                }
                if (suppress) Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_DEDUPLICATED slot=" + runtime.LocalSlot +
                                        " type=Attack inputTick=" + frame.CausalInputTick + " eventId=" + frame.EventId);
                else if (!earlyGestureEventIds.Remove(frame.EventId))
                    collector.PlayAttackPresentationWithPowers(
                        (int)frame.EntityId,
                        frame.EventId,
                        frame.CausalInputTick,
                        PlayableOnlineAttackAnimatorProbeSource.AuthoritativeDeferred,
                        (PowerupType)frame.StateData);
            }
            else if (frame.Type == PlayableOnlineEventType.DiscThrown)
            {
                // The thrower must have a puppet, otherwise this throws. For the local player, the
                // predicted aim for the input tick is looked up only for the parity log, and a
                // predicted throw at that tick is consumed for deduplication.
                if (!puppets.TryGetValue(frame.SubjectSlot, out var thrower))
                    throw new InvalidOperationException("throw-presentation-seat");
                bool suppress = false;
                float predictedAim = float.NaN;
                PlayableOnlinePredictedActionEntry consumed = default;
                if (frame.SubjectSlot == runtime.LocalSlot)
                {
                    if (discCueRegistry.TryGetPredictedAimPower(frame.CausalInputTick, out float aim))
                    {
                        predictedAim = aim;
                    }
                    ConfirmPredictedAction(frame);
                    suppress = predictedActionLedger.TryConsumeDeduplication(
                        PlayableOnlinePredictedActionKind.Throw,
                        frame.CausalInputTick,
                        ref consumed);
                }
                // OtherSlot 1 selects hand 2; any other value selects hand 1.
                int hand = frame.OtherSlot == 1 ? 2 : 1;
                // When the throw animation plays here, the hand transform's position becomes the
                // disc's pending origin. Otherwise the origin recorded for the predicted throw at
                // that input tick is used and discarded. The deduplication log is written both for
                // a consumed prediction and for an early gesture.
                if (!suppress && !earlyGestureEventIds.Remove(frame.EventId))
                {
                    Transform origin = thrower.PlayThrowPresentation(hand);
                    pendingThrowOrigins[frame.EntityId] = origin.position;
                }
                else
                {
                    if (predictedThrowHandOrigins.TryGetValue(frame.CausalInputTick, out Vector3 predictedOrigin))
                    {
                        pendingThrowOrigins[frame.EntityId] = predictedOrigin;
                        predictedThrowHandOrigins.Remove(frame.CausalInputTick);
                    }
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_ACTION_DEDUPLICATED slot=" + runtime.LocalSlot +
                              " type=Throw inputTick=" + frame.CausalInputTick + " entity=" + frame.EntityId + " eventId=" + frame.EventId);
                }
                // Aim is clamped to 0..1 and spin to ±90. For example, StateValue 1.3 gives 1, and
                // StateX -120 gives -90.
                float aimPower = Mathf.Clamp01(frame.StateValue);
                float spin = Mathf.Clamp(frame.StateX, -90f, 90f);
                if (!float.IsNaN(predictedAim) && NetMode.VerboseNetworkLogging)
                {
                    float aimDelta = Mathf.Abs(predictedAim - aimPower);
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_THROW_AIM_PARITY slot=" + runtime.LocalSlot +
                        " inputTick=" + frame.CausalInputTick +
                        " predicted=" + F(predictedAim) +
                        " authoritative=" + F(aimPower) +
                        " delta=" + F(aimDelta));
                }
                // With a puppet present, aim, spin and arm tick apply now, and the handoff or
                // no-cue throw starts from the reliable event. Without one, they are stored for
                // RenderDiscs to apply when it creates the puppet. The arm tick is the event's
                // server tick.
                if (discPuppets.TryGetValue(frame.EntityId, out var disc))
                {
                    disc.SetPresentationAimPower(aimPower);
                    disc.SetAuthoritativeSpinAngle(spin);
                    disc.SetGrenadeArmServerTick(frame.ServerTick);
                    if (!TryBeginOrDeferCueHandoff(frame.EntityId, disc))
                    {
                        bool canUseThrowerHand = TryGetCurrentPredictedOwnerPosition(
                            frame.SubjectSlot,
                            out Vector2 currentThrowerHand);
                        BeginNoCueThrowPresentation(
                            disc,
                            frame.EntityId,
                            canUseThrowerHand,
                            currentThrowerHand,
                            "reliable-event");
                    }
                    pendingThrowOrigins.Remove(frame.EntityId);
                }
                else {
                    pendingDiscAimPowers[frame.EntityId] = aimPower;
                    pendingDiscSpinAngles[frame.EntityId] = spin;
                    pendingDiscGrenadeArmTicks[frame.EntityId] = frame.ServerTick;
                }
            }
            else if (frame.Type == PlayableOnlineEventType.DiscPickedUp)
            {
                // A pickup discards every pending throw value and the cue for the entity before
                // any presentation.
                pendingThrowOrigins.Remove(frame.EntityId);
                pendingDiscAimPowers.Remove(frame.EntityId);
                pendingDiscSpinAngles.Remove(frame.EntityId);
                pendingDiscGrenadeArmTicks.Remove(frame.EntityId);
                discCueRegistry.RemoveEntity(frame.EntityId, "authoritative-pickup");
                if (puppets.TryGetValue(frame.SubjectSlot, out var pickupCollector) &&
                    pickupCollector != null)
                {
                    pickupCollector.ObserveAuthoritativeDiscPickupPresentation(frame.EventId);
                }
                Vector2 position = new Vector2(frame.StatePositionX, frame.StatePositionY);
                Vector2 velocity = new Vector2(frame.StateVector0X, frame.StateVector0Y);
                // With a live disc puppet, the pickup is queued and played later by
                // FlushDiscPickupPresentation at a deadline, terminal pose or removal. While
                // queued, the collector holds the disc visual. Without a puppet, the catch sound
                // plays at once at the pickup position.
                if (discPuppets.TryGetValue(frame.EntityId, out var holder) && holder != null)
                {
                    if (holder.QueuePickupPresentation(
                            frame.EventId,
                            frame.ServerTick,
                            position,
                            velocity,
                            frame.SubjectSlot,
                            lastRenderServerTick,
                            CurrentArrivalQuantumSeconds(),
                            Time.unscaledTime) &&
                        puppets.TryGetValue(frame.SubjectSlot, out var holdCollector) &&
                        holdCollector != null)
                    {
                        holdCollector.HoldHeldDiscVisual();
                    }
                }
                else
                {
                    Singleton<AudioManager>.Instance.PlayOneShotAt(
                        "event:/combat/catch",
                        position);
                    if (frame.SubjectSlot == runtime.LocalSlot &&
                        puppets.TryGetValue(frame.SubjectSlot, out var collector) &&
                        collector.PresentationPlayer != null &&
                        collector.PresentationPlayer.playerInput != null)
                    {
                        collector.PresentationPlayer.playerInput.StartVibration(0.7f, 0.1f);
                    }
                }
            }
            else if (frame.Type == PlayableOnlineEventType.DiscTeleported)
            {
                // The source position comes from StatePosition, and the destination and outgoing
                // velocity from StateX/Y and StateVector1. The puppet is updated only if it
                // exists, but the teleport effect is requested either way, with a null disc when
                // there is no puppet.
                Vector2 sourcePosition = new Vector2(frame.StatePositionX, frame.StatePositionY);
                Vector2 destinationPosition = new Vector2(frame.StateX, frame.StateY);
                Vector2 destinationVelocity = new Vector2(frame.StateVector1X, frame.StateVector1Y);
                discPuppets.TryGetValue(frame.EntityId, out var teleportedDisc);
                if (teleportedDisc != null)
                {
                    teleportedDisc.ApplyAuthoritativeTeleportState(
                        destinationPosition,
                        destinationVelocity);
                }
                PlayDiscTeleportFxOnce(frame, teleportedDisc, sourcePosition, destinationPosition);
            }
            else if (frame.Type == PlayableOnlineEventType.DiscRicochet)
            {
                // With no puppet for the entity, a temporary one is built from the event (owner =
                // subject, free movement, not pickable). It is used only to apply the ricochet
                // state and play its effect, and is removed again without entering discPuppets.
                Vector2 ricochetPosition = new Vector2(frame.StatePositionX, frame.StatePositionY);
                Vector2 previousVelocity = new Vector2(frame.StateVector0X, frame.StateVector0Y);
                Vector2 ricochetVelocity = new Vector2(frame.StateVector1X, frame.StateVector1Y);
                discPuppets.TryGetValue(frame.EntityId, out var ricochetDisc);
                bool createdTransient = false;
                if (ricochetDisc == null)
                {
                    var transientFrame = new PlayableOnlineDiscFrame
                    {
                        EntityId = frame.EntityId,
                        OwnerSlot = frame.SubjectSlot,
                        Movement = Projectile.Movement.Free,
                        Position = ricochetPosition,
                        Velocity = ricochetVelocity,
                        RotationDegrees = 0f,
                        CanBePickedUp = false,
                    };
                    ricochetDisc = PlayableOnlineDiscPuppet.Create(
                        Singleton<GameManager>.Instance,
                        transientFrame,
                        runtime.LocalSlot);
                    createdTransient = true;
                }
                ricochetDisc.ApplyAuthoritativeRicochetState(
                    ricochetPosition,
                    previousVelocity,
                    ricochetVelocity,
                    out float previousVectorDelta,
                    out float vectorDelta);
                // The two deltas are reported by ApplyAuthoritativeRicochetState and are logged
                // only with verbose networking.
                if (NetMode.VerboseNetworkLogging)
                {
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_DISC_RICOCHET_VECTOR_METRIC entity=" + frame.EntityId +
                        " eventId=" + frame.EventId +
                        " ricochet_in_velocity_delta=" +
                        previousVectorDelta.ToString("F6", CultureInfo.InvariantCulture) +
                        " ricochet_out_velocity_delta=" +
                        vectorDelta.ToString("F6", CultureInfo.InvariantCulture));
                }
                ricochetDisc.PlayRicochetFxOnce(
                    frame.EventId,
                    new Vector2(frame.StateX, frame.StateY),
                    frame.StateValue,
                    frame.StateCode,
                    runtime.LocalSlot,
                    ricochetPosition);
                if (createdTransient)
                {
                    ricochetDisc.RemoveFromPresentation();
                }
            }
            else if (frame.Type == PlayableOnlineEventType.ObstacleStateChanged)
            {
                // When the obstacle change is not applied, it is logged as skipped instead of
                // triggering a world-state capture.
                if (PlayableOnlineWorldReplication.ApplyClientState(frame, runtime.LocalSlot))
                    RequestWorldStateCapture(frame);
                else LogWorldEventSkippedDuringLevelWindow(frame, "obstacle-state");
            }
            else if (frame.Type == PlayableOnlineEventType.FloorStateChanged)
            {
                if (!PlayableOnlineWorldReplication.ObserveClientFloorState(frame))
                    LogWorldEventSkippedDuringLevelWindow(frame, "floor-state");
            }
            else if (frame.Type == PlayableOnlineEventType.LevelBoundaryShrinkStarted)
            {
                // Elapsed time is the tick gap from the event to the latest snapshot at 60 ticks
                // per second. For example, event 1200 and snapshot 1260 give 1 second. A snapshot
                // older than the event gives 0.
                if (levelManager != null && levelManager.level != null)
                {
                    float roundElapsedSeconds = latestSnapshotServerTick >= frame.ServerTick
                        ? (latestSnapshotServerTick - frame.ServerTick) * (1f / 60f)
                        : 0f;
                    Singleton<LevelManager>.Instance.ApplyOnlineBoundaryShrink(
                        new Vector2(frame.StateX, frame.StateY),
                        roundElapsedSeconds,
                        frame.EventId,
                        runtime.LocalSlot);
                    RequestBoundaryCapture(frame);
                }
                else LogWorldEventSkippedDuringLevelWindow(frame, "boundary-shrink-start");
            }
            else if (frame.Type == PlayableOnlineEventType.LevelBoundaryShrinkStopped)
            {
                // Like the shrink start, the stop is applied only with a loaded level; otherwise
                // it is logged as skipped.
                if (levelManager != null && levelManager.level != null)
                {
                    Singleton<LevelManager>.Instance.ApplyOnlineBoundaryShrinkStop(
                        frame.StateValue,
                        frame.EventId,
                        runtime.LocalSlot);
                    RequestBoundaryCapture(frame);
                }
                else LogWorldEventSkippedDuringLevelWindow(frame, "boundary-shrink-stop");
            }
            else if (frame.Type == PlayableOnlineEventType.PowerupSpawned)
            {
                ApplyPowerupSpawned(frame);
            }
            else if (frame.Type == PlayableOnlineEventType.PowerupCollected)
            {
                ApplyPowerupCollected(frame);
            }
            else if (frame.Type == PlayableOnlineEventType.PowerupDestroyed)
            {
                ApplyPowerupDestroyed(frame);
            }
            else if (frame.Type == PlayableOnlineEventType.DiscExploded)
            {
                ApplyDiscExploded(frame);
            }
            else if (frame.Type == PlayableOnlineEventType.DiscMultiBurst)
            {
                ApplyDiscMultiBurst(frame);
            }
            else if (frame.Type == PlayableOnlineEventType.PlayerTeleported)
            {
                ApplyPlayerTeleported(frame);
            }
            // A floor death cause is looked for only on PlayerDied frames, through the protocol
            // helper.
            uint floorDeathCauseCode = 0u;
            uint floorDeathCauseValue = 0u;
            bool hasFloorDeathCause = frame.Type == PlayableOnlineEventType.PlayerDied &&
                PlayableOnlineEventProtocolV11.TryGetFloorDeathCause(
                    in frame,
                    out floorDeathCauseCode,
                    out floorDeathCauseValue);
            // A death with a nonzero entity and no floor cause is logged as a disc kill. The
            // victim's visual death state is read before the death presentation below, so the log
            // shows whether the victim already looked dead.
            if (frame.Type == PlayableOnlineEventType.PlayerDied &&
                frame.EntityId != 0 && !hasFloorDeathCause)
            {
                bool presentationDeadBefore = puppets.TryGetValue(
                    frame.SubjectSlot,
                    out var scoredPresentation) &&
                    scoredPresentation.IsDeathRendered;
                if (NetMode.VerboseNetworkLogging) Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_DISC_KILL_APPLIED slot=" + runtime.LocalSlot +
                    " snapshotTick=" + snapshotTick + " eventId=" + frame.EventId +
                    " serverTick=" + frame.ServerTick + " entity=" + frame.EntityId +
                    " victim=" + frame.SubjectSlot + " killer=" + frame.OtherSlot +
                    " score=" + frame.Scores[0] + "-" + frame.Scores[1] +
                    " visualDead=" + (presentationDeadBefore ? 1 : 0) +
                    " source=" + (reliableCritical ? "ControlReliable" : "SnapshotStream"));
            }
            // A floor death is queued when the helper accepts it. Any other death, or a floor
            // death that fails to queue, is presented immediately.
            if (frame.Type == PlayableOnlineEventType.PlayerDied)
            {
                if (!(hasFloorDeathCause &&
                    QueueFloorDeathPresentation(frame)))
                {
                    ApplyPlayerDeathPresentation(snapshotTick, frame, -1);
                }
            }
            else if (frame.Type == PlayableOnlineEventType.MeleeClash)
            {
                // A clash plays the sting and the clash presentation on the subject, scaled by the
                // count of standing puppets, and vibrates the local controller if the local player
                // is either party.
                Vector2 position = new Vector2(frame.StatePositionX, frame.StatePositionY);
                if (frame.StateCode == (int)PlayableOnlineMeleeFeedbackState.MeleeClash)
                {
                    Singleton<AudioManager>.Instance.PlaySting();
                    if (puppets.TryGetValue(
                            frame.SubjectSlot,
                            out var clashSubject) &&
                        clashSubject.PresentationPlayer != null)
                    {
                        clashSubject.PresentationPlayer.ApplyOnlineMeleeClashPresentation(
                            new Vector3(position.x, position.y, 0f),
                            StandingPuppetCount());
                    }
                    if ((frame.SubjectSlot == runtime.LocalSlot || frame.OtherSlot == runtime.LocalSlot) &&
                        puppets.TryGetValue(runtime.LocalSlot, out var localCollector) &&
                        localCollector.PresentationPlayer != null &&
                        localCollector.PresentationPlayer.playerInput != null)
                    {
                        localCollector.PresentationPlayer.playerInput.StartVibration(0.4f, 0.15f);
                    }
                }
                else if (puppets.TryGetValue(
                    frame.SubjectSlot,
                    out var subject) &&
                    subject.PresentationPlayer != null)
                {
                    // Other feedback uses the attacker's character colour, defaulting to white.
                    // The final flag is true only for a block against a projectile, marked by
                    // OtherSlot below 0.
                    var state = (PlayableOnlineMeleeFeedbackState)frame.StateCode;
                    Color hitColor = Color.white;
                    if (puppets.TryGetValue(
                            frame.OtherSlot,
                            out var attacker) &&
                        attacker.PresentationPlayer != null &&
                        attacker.PresentationPlayer.character != null)
                    {
                        hitColor = attacker.PresentationPlayer.character.Color;
                    }
                    subject.PresentationPlayer.ApplyOnlineMeleeFeedbackPresentation(
                        state,
                        new Vector3(position.x, position.y, 0f),
                        frame.StateValue,
                        hitColor,
                        (state == PlayableOnlineMeleeFeedbackState.DiscBlocked || state == PlayableOnlineMeleeFeedbackState.MeleeBlocked) &&
                            frame.OtherSlot < 0);
                    if ((state == PlayableOnlineMeleeFeedbackState.DiscBlocked || state == PlayableOnlineMeleeFeedbackState.MeleeBlocked) &&
                        frame.SubjectSlot == runtime.LocalSlot &&
                        subject.PresentationPlayer.playerInput != null)
                    {
                        // Local block vibration depends on source and charge, with StateValue ≥
                        // 0.5 counting as charged: projectile 0.4/0.15 charged or 0.2/0.1
                        // uncharged; melee 0.2/0.1 charged or 0.1/0.05 uncharged.
                        bool charged = frame.StateValue >= 0.5f;
                        bool projectile = frame.OtherSlot < 0;
                        subject.PresentationPlayer.playerInput.StartVibration(
                            projectile ? (charged ? 0.4f : 0.2f) : (charged ? 0.2f : 0.1f),
                            projectile ? (charged ? 0.15f : 0.1f) : (charged ? 0.1f : 0.05f));
                    }
                }
            }
            else if (frame.Type == PlayableOnlineEventType.PlayerRespawned)
            {
                // A respawn needs the player's puppet, otherwise this throws. It clears dead-owner
                // tracking and any queued floor death. After a round end, the death presentation
                // is just cleared; otherwise the respawn animation plays.
                if (!puppets.TryGetValue(frame.SubjectSlot, out var puppet))
                    throw new InvalidOperationException("respawn-presentation-seat");
                causallyDeadOwnerSlots.Remove(frame.SubjectSlot);
                ClearPendingFloorDeathPresentation(frame.SubjectSlot);
                puppet.ResetAuthoritativeFloorCausality();
                if (roundBoundaryRespawnPending)
                {
                    puppet.ClearDeathPresentationAtRoundBoundary();
                }
                else
                {
                    puppet.PlayRespawnPresentation(snapshotTick);
                }
            }
            // The match end is only recorded here, with its winner, for presentation elsewhere;
            // telemetry for the match is closed at once.
            if (frame.Type == PlayableOnlineEventType.MatchEnded)
            {
                hasPendingMatchEnd = true;
                pendingMatchEndWinnerSlot = frame.SubjectSlot;
                runtime.CompleteTelemetryMatch("match-ended");
                Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_END_RECEIVED slot=" + runtime.LocalSlot +
                          " eventId=" + frame.EventId + " winner=" + frame.SubjectSlot);
            }
            // Only one pending round end is kept. A newer one replaces it with a warning and
            // resets its deferred flag. roundBoundaryRespawnPending stays set until the next
            // RoundStarted clears it.
            if (frame.Type == PlayableOnlineEventType.RoundEnded)
            {
                PowerupReworkPresentation.SetTeleportTarget(null);
                if (pendingRoundEndAvailable)
                {
                    Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ROUND_END_PENDING_OVERWRITTEN previousRound=" +
                        pendingRoundEndEvent.RoundNumber + " newRound=" + frame.RoundNumber);
                    pendingRoundEndWasDeferred = false;
                }
                pendingRoundEndAvailable = true;
                pendingRoundEndEvent = frame;
                pendingRoundEndSnapshotTick = snapshotTick;
                roundBoundaryRespawnPending = true;
            }
            // These observers see every applied frame regardless of type.
            ObserveBotControlPresentation(frame);
            ObserveBotAlertRoundBoundary(frame);
            ObserveMultiKillPresentation(frame);
        }
        // Bot alerts are retried and the pending round end is presented only after the whole
        // batch, so later frames in the same batch are applied first.
        RetryPendingBotControlAlerts();
        TryPresentPendingRoundEnd();
    }
}
