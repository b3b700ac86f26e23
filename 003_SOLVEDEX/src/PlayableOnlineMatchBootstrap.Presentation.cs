/*
 * Turns the buffered snapshot stream into what is on screen each frame. RenderBufferedPresentation
 * drives the path: it limits the buffer to snapshots whose critical events have arrived reliably,
 * picks a render tick (newest snapshot, an adaptive clock, or a fixed delay), applies each
 * snapshot's match metadata and events once the render tick reaches it, then interpolates actors,
 * decoys and discs between the two snapshots around that tick. Remote actors can then be moved by
 * a per-slot playhead model, and the local actor is drawn from a path echo or from a two-pose
 * predicted history. Puppet dictionaries for powerups and decoys are kept in step with each
 * snapshot, and the reset methods empty them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Called once per rendered frame; it reads and updates presentationBuffer,
    /// lastRenderServerTick and lastSnapshotTick, which persist between calls.
    /// </summary>
    private void RenderBufferedPresentation()
    {
        // latestReady ends as the highest buffer index that can be shown, or -1 when none can;
        // firstBlockedCritical stays 0 when nothing is blocked.
        int latestReady = -1;
        uint firstBlockedCritical = 0;
        // Stops at the first snapshot whose critical-event watermark is nonzero and above what has
        // been reliably received; that snapshot and all later ones wait. Example: watermarks 0, 5,
        // 7 with reliable id 5 give latestReady = 1 and firstBlockedCritical = 7.
        for (int i = 0; i < presentationBuffer.Count; i++)
        {
            uint boundary = presentationBuffer[i].Frame.Match.LatestCriticalEventId;
            if (boundary != 0
                && boundary > runtime.LastReliableCriticalEventId)
            {
                firstBlockedCritical = boundary;
                break;
            }
            latestReady = i;
        }
        // Runs every frame, including with 0, so the tracker can see a stall end as well as begin.
        ObserveCriticalWatermarkStall(firstBlockedCritical);
        double now = Time.realtimeSinceStartupAsDouble;
        // Each ready snapshot is reported to the runtime and the adaptive clock only once, guarded
        // by ReadyObserved.
        for (int i = 0; i <= latestReady; i++)
        {
            BufferedSnapshot buffered = presentationBuffer[i];
            if (!buffered.ReadyObserved)
            {
                runtime.ObserveSnapshotReady(buffered.Frame, now);
                if (interpolationEnabled)
                {
                    bool arrivalResetCushion = adaptivePresentationClock.ObserveReadySnapshot(
                        buffered.Frame.SnapshotSequence,
                        buffered.Frame.ServerTick,
                        buffered.Frame.RawReceivedAtSeconds,
                        now);
                    // Capacity is refreshed after every newly observed snapshot, because the
                    // clock's cadence estimate may have just moved.
                    RefreshPresentationCapacityFromObservedCadence();
                    if (adaptivePresentationClock.SnapshotCadenceChanged)
                    {
                        Debug.Log("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_CADENCE_CHANGED" +
                         " slot=" + runtime.LocalSlot +
                         " observedHz=" + adaptivePresentationClock.ObservedSnapshotRateHz.ToString(
                             "F0", CultureInfo.InvariantCulture) +
                         " cushionReset=0" +
                         " sequence=" + buffered.Frame.SnapshotSequence +
                         " serverTick=" + buffered.Frame.ServerTick);
                    }
                    // A reset caused by arrival is only counted when adaptive presentation is on;
                    // the runtime call passes true here and false for the local-hitch reset
                    // further down, which tells the two causes apart.
                    if (adaptivePresentationEnabled && arrivalResetCushion)
                    {
                        adaptivePresentationHitchResets++;
                        runtime.ObservePresentationHitchReset(true);
                        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_RESET" +
                         " slot=" + runtime.LocalSlot +
                         " reason=server-tick-discontinuity" +
                         " sequence=" + buffered.Frame.SnapshotSequence +
                         " serverTick=" + buffered.Frame.ServerTick);
                    }
                }
                // Stored back into the buffer so the next frame skips this entry.
                buffered.ReadyObserved = true;
                presentationBuffer[i] = buffered;
            }
        }
        // Interpolation needs at least three buffered snapshots. An underrun is reported only
        // after rendering has started, meaning lastRenderServerTick is no longer negative, so
        // waiting for the first snapshots does not count as an underrun.
        if (interpolationEnabled && presentationBuffer.Count < 3)
        {
            if (lastRenderServerTick >= 0.0)
            {
                runtime.ObservePresentationUnderrun(true, Time.unscaledDeltaTime);
            }
            return;
        }

        // With interpolation, index 2 or later must be ready, which keeps two older snapshots
        // behind the newest ready one.
        int firstRenderable = interpolationEnabled ? 2 : 0;
        if (latestReady < firstRenderable)
        {
            if (lastRenderServerTick >= 0.0)
            {
                runtime.ObservePresentationUnderrun(true, Time.unscaledDeltaTime);
            }
            return;
        }

        BufferedSnapshot latestBuffered = presentationBuffer[latestReady];
        double renderServerTick;
        bool underrun;
        // Without interpolation the newest ready snapshot is shown as is, with no delay and a
        // playback rate of 1.
        if (!interpolationEnabled)
        {
            renderServerTick = latestBuffered.Frame.ServerTick;
            underrun = false;
            currentPresentationDelayTicks = 0.0;
            currentPresentationPlaybackRate = 1.0;
        }
        else if (adaptivePresentationEnabled)
        {
            // The clock is given the oldest and newest ready ticks together with real-time values,
            // and it returns the tick to render along with the delay and rate it used.
            PlayableOnlinePresentationClockStep step =
                adaptivePresentationClock.Advance(
                    presentationBuffer[0].Frame.ServerTick,
                    latestBuffered.Frame.ServerTick,
                    Time.realtimeSinceStartupAsDouble,
                    Time.unscaledDeltaTime);
            renderServerTick = step.RenderTick;
            underrun = step.Underrun;
            currentPresentationDelayTicks = step.EffectiveDelayTicks;
            currentPresentationPlaybackRate = step.PlaybackRate;

            if (step.TargetChanged)
            {
                adaptivePresentationTargetChanges++;
                if (NetMode.VerboseNetworkLogging)
                {
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_TARGET" +
                        " slot=" + runtime.LocalSlot +
                        " targetTicks=" + step.TargetDelayTicks +
                        " statisticalTargetTicks=" + adaptivePresentationClock.StatisticalTargetTicks.ToString("F3", CultureInfo.InvariantCulture) +
                        " arrivalQuantumTicks=" + adaptivePresentationClock.ArrivalQuantumTicks.ToString("F3", CultureInfo.InvariantCulture) +
                        " effectiveDelayTicks=" + step.EffectiveDelayTicks.ToString("F3", CultureInfo.InvariantCulture) +
                        " playbackRate=" + step.PlaybackRate.ToString("F3", CultureInfo.InvariantCulture) +
                        " arrivalJitterP95Ms=" + adaptivePresentationClock
                            .ArrivalJitterP95Milliseconds.ToString("F3", CultureInfo.InvariantCulture) +
                        " newestLagSpreadTicks=" + adaptivePresentationClock
                            .NewestLagSpreadTicks.ToString("F3", CultureInfo.InvariantCulture) +
                        " estimator=" + PlayableOnlineCushionEstimatorPolicy
                            .LogToken(adaptivePresentationClock.CushionEstimator) +
                        " cushionLean=" + (adaptivePresentationClock.LeanModeEnabled ? 1 : 0));
                }
            }

            if (step.ResetByHitch)
            {
                adaptivePresentationHitchResets++;
                runtime.ObservePresentationHitchReset(false);
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_RESET" +
                    " slot=" + runtime.LocalSlot +
                    " reason=local-hitch" +
                    " targetTicks=" + step.TargetDelayTicks);
            }

            if (step.DegradedChanged)
            {
                adaptivePresentationWasDegraded = true;
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ADAPTIVE_BUFFER_DEGRADED" +
                    " slot=" + runtime.LocalSlot +
                    " targetTicks=" + step.TargetDelayTicks +
                    " capTicks=" + adaptivePresentationClock.MaximumDelayTicks +
                    " outcome=hold-safe");
            }
        }
        else
        {
            // Fixed-delay mode scales seconds since the newest snapshot arrived by 60 to express
            // them in ticks, then subtracts the fixed delay. Example: newest tick 100, arrival
            // 0.05 s ago and a delay of 6 give 100 + 3 - 6 = 97, which is no underrun.
            float elapsed = Time.unscaledTime - latestBuffered.ReceivedAt;
            double locallyEstimatedServerTick = latestBuffered.Frame.ServerTick
                + elapsed
                    * 60f
                - adaptivePresentationClock.FixedDelayTicks;
            // Underrun means the estimate has reached or passed the newest snapshot, so nothing
            // newer is left to interpolate toward.
            underrun = locallyEstimatedServerTick
                >= latestBuffered.Frame.ServerTick;
            renderServerTick = locallyEstimatedServerTick;
            // The result is clamped to the range of buffered ticks, oldest to newest.
            renderServerTick = Math.Min(
                renderServerTick,
                latestBuffered.Frame.ServerTick);
            renderServerTick = Math.Max(
                renderServerTick,
                presentationBuffer[0].Frame.ServerTick);
            currentPresentationDelayTicks =
                adaptivePresentationClock.FixedDelayTicks;
            currentPresentationPlaybackRate = 1.0;
        }
        // The third argument counts the cushion as at its floor whenever adaptive mode is off,
        // because fixed delay has no cushion to shrink.
        runtime.ObservePresentationUnderrun(
            underrun,
            Time.unscaledDeltaTime,
            !adaptivePresentationEnabled || adaptivePresentationClock.CushionAtFloor,
            adaptivePresentationClock.ArrivalJitterP95Milliseconds);
        if (interpolationEnabled)
        {
            runtime.ObservePresentationCushion(
                adaptivePresentationEnabled
                    ? adaptivePresentationClock.TargetDelayTicks
                    : currentPresentationDelayTicks,
                currentPresentationDelayTicks,
                adaptivePresentationClock.SnapshotIntervalTicks,
                !adaptivePresentationEnabled
                    || adaptivePresentationClock.CushionAtFloor,
                adaptivePresentationClock.ObservedSnapshotRateHz,
                DiscSampleRingAbsenceRetirementTicks,
                Time.unscaledDeltaTime);
        }
        // While interpolating, the render tick never moves backward, even when the clock or
        // estimate drops; this keeps motion from rewinding.
        if (interpolationEnabled && lastRenderServerTick >= 0.0)
        {
            renderServerTick = Math.Max(renderServerTick, lastRenderServerTick);
        }
        lastRenderServerTick = renderServerTick;

        // Metadata and events are applied before the floor and actors are driven, so match state
        // matches the render tick used below.
        ApplyPresentedSnapshotMetadata(renderServerTick, latestReady);
        // Critical events the runtime releases outside the normal snapshot path are applied
        // against the last applied snapshot tick.
        if (runtime.TryRelieveCriticalInboxPressure(criticalEventScratch) > 0)
        {
            ApplyEventBatch(lastSnapshotTick, criticalEventScratch, true);
        }
        if (levelManager != null && levelManager.level != null)
        {
            PlayableOnlineWorldReplication.DriveFloorClient(
                renderServerTick,
                floorActionScratch
            );
            ApplyFloorPresentationActions();
        }
        // Finds the snapshots that bracket the render tick: lower is the last index at or below
        // it, upper the first at or above it. Example: ticks 10, 12, 14 with render 13 give lower
        // 1 and upper 2, and render 12 gives 1 for both.
        int lowerState = -1;
        int upperState = -1;
        if (interpolationEnabled)
        {
            for (int i = 0; i <= latestReady; i++)
            {
                if (presentationBuffer[i].Frame.ServerTick <= renderServerTick)
                {
                    lowerState = i;
                }

                if (presentationBuffer[i].Frame.ServerTick >= renderServerTick)
                {
                    upperState = i;
                    break;
                }
            }

            // When the render tick is past every ready snapshot, the pair collapses onto the lower
            // one.
            if (upperState < 0)
            {
                upperState = lowerState;
            }
        }
        PlayableOnlinePresentationSelection selection = default;
        // When selection fails the method returns here, so the buffer is not trimmed and disc
        // rings are not retired this frame.
        if (!PlayableOnlineInterpolationPolicy.TrySelect(
                interpolationEnabled,
                latestReady,
                latestBuffered.Frame.ServerTick,
                lowerState,
                upperState,
                renderServerTick,
                ref selection))
        {
            return;
        }

        int fromIndex = selection.FromIndex;
        int toIndex = selection.ToIndex;
        // The policy may adjust the render tick, and alpha uses the adjusted value.
        renderServerTick = selection.RenderServerTick;
        PlayableOnlineSnapshotFrame from = presentationBuffer[fromIndex].Frame;
        PlayableOnlineSnapshotFrame to = presentationBuffer[toIndex].Frame;
        // Equal ticks would make the divisor zero, so alpha is 0. Example: from 12, to 14 and
        // render 13 give alpha 0.5.
        float alpha = from.ServerTick == to.ServerTick
            ? 0.0f
            : Mathf.Clamp01(
                (float)((renderServerTick - from.ServerTick)
                    / (to.ServerTick - from.ServerTick)));
        // Dynamic world objects are driven only during Playing or TransitionIn with a loaded
        // level.
        if ((from.Match.GameState == GameManager.GameState.Playing
            || from.Match.GameState == GameManager.GameState.TransitionIn)
            && levelManager != null
            && levelManager.level != null)
        {
            // While interpolating, the second tick is the newest snapshot tick plus real time
            // since its arrival scaled by 60 and never negative, so it runs ahead of the delayed
            // render tick.
            double locallyEstimatedServerTick = interpolationEnabled
                ? latestBuffered.Frame.ServerTick
                    + Math.Max(
                        0.0,
                        (Time.unscaledTime - latestBuffered.ReceivedAt) *
                        60f)
                : renderServerTick;
            PlayableOnlineWorldReplication.DriveDynamicClient(
                renderServerTick,
                locallyEstimatedServerTick,
                runtime.LocalPredictionEnabled ||
                runtime.LocalPathEchoEnabled
            );
        }
        // The remote playhead runs after RenderActors, so its extrapolated pose is applied after
        // the interpolated pose for this frame.
        RenderActors(from, to, alpha);
        RenderDecoys(from, to, alpha);
        ApplyRemoteActorPlayhead(from, latestReady);
        RenderDiscs(from, to, alpha, renderServerTick);
        RenderTeleportTarget(from);
        RecordRenderedInterpolationMetric(from);
        // Trimming and retirement come last because every step above reads buffer indices found
        // earlier in this call.
        TrimPresentationBuffer();
        RetireSafeDiscSampleRings();
    }

    /// <summary>
    /// Sets the highlighted teleport target on each call. Any failed condition passes null, which
    /// clears the highlight.
    /// </summary>
    private void RenderTeleportTarget(in PlayableOnlineSnapshotFrame frame)
    {
        Disc target = null;
        PlayableOnlineDiscPuppet targetPuppet;
        // A highlight needs all of the following: round transition not covered, Playing state, a
        // nonzero target id, a live local actor and an existing puppet for that disc.
        if (!clientRoundTransitionCovered
            && frame.Match.GameState == GameManager.GameState.Playing
            && frame.SelfTeleportTargetDiscId != 0
            && puppets.TryGetValue(
                runtime.LocalSlot,
                out PlayableOnlinePuppet localPuppet)
            && localPuppet != null
            && localPuppet.PresentationPlayer != null
            && localPuppet.PresentationPlayer.actorState == Actor.ActorState.Alive
            && discPuppets.TryGetValue(
                frame.SelfTeleportTargetDiscId,
                out targetPuppet)
            && targetPuppet != null)
        {
            target = targetPuppet.PresentationDisc;
        }
        PowerupReworkPresentation.SetTeleportTarget(target);
    }

    /// <summary>
    /// The tracker returns true only when it reports a stall, along with its watermark and
    /// duration; otherwise nothing is recorded.
    /// </summary>
    private void ObserveCriticalWatermarkStall(uint firstBlockedWatermark)
    {
        if (!criticalWatermarkStallTracker.Observe(
                firstBlockedWatermark,
                runtime.LastReliableCriticalEventId,
                Time.unscaledTime,
                out uint watermark,
                out double durationMilliseconds))
        {
            return;
        }
        criticalWatermarkStallCount++;
        // Tracks the longest reported stall next to the running count.
        criticalWatermarkStallMaxMilliseconds = Math.Max(
            criticalWatermarkStallMaxMilliseconds,
            durationMilliseconds);
        runtime.ObserveCriticalWatermarkStall(durationMilliseconds);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_CRITICAL_WATERMARK_STALL" +
            " slot=" + runtime.LocalSlot +
            " watermark=" + watermark +
            " critical_watermark_stall_ms=" + durationMilliseconds
                .ToString("F3", CultureInfo.InvariantCulture) +
            " outcome=released");
    }

    /// <summary>
    /// Applies, in buffer order, every ready snapshot whose server tick has been reached by the
    /// render tick and whose snapshot tick is newer than the last one applied. lastSnapshotTick is
    /// what stops a snapshot from being applied twice across frames.
    /// </summary>
    private void ApplyPresentedSnapshotMetadata(
        double renderServerTick,
        int latestReadyIndex)
    {
        for (int i = 0; i <= latestReadyIndex; i++)
        {
            PlayableOnlineSnapshotFrame frame =
                presentationBuffer[i].Frame;
            // A frame ahead of the render tick is skipped for now and gets applied on a later
            // frame, once the render tick reaches it.
            if (frame.SnapshotTick <= lastSnapshotTick ||
                frame.ServerTick > renderServerTick)
            {
                continue;
            }

            // The BEGIN and END logs fire only around the very first snapshot applied.
            bool firstApplication = snapshotPacketsApplied == 0;
            if (firstApplication)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PRESENTATION_APPLY_BEGIN" +
                 " slot=" + runtime.LocalSlot +
                 " snapshotTick=" + frame.SnapshotTick +
                 " events=" + frame.Events.Length +
                 " discs=" + frame.Discs.Length +
                 " delayMs=" + PresentationDelayMillisecondsText());
            }
            latestMatch = frame.Match;
            hasMatchSnapshot = true;
            latestSnapshotServerTick = frame.ServerTick;
            // Critical events up to this snapshot's watermark are drained into the scratch list
            // and applied before the snapshot's own state and events.
            runtime.ConsumeCriticalEventsInto(
                frame.ServerTick,
                frame.Match.LatestCriticalEventId,
                criticalEventScratch);
            ApplyEventBatch(
                frame.SnapshotTick,
                criticalEventScratch,
                true);
            // Powerups come before the match snapshot, combat observation and ordinary events, in
            // that order.
            SynchronizePowerupPuppets(frame.Powerups);
            ApplyMatchSnapshot(frame.Match);
            OnlineCombatObservation.ObserveSnapshot(
                this,
                runtime,
                gameManager,
                consumedRematchEpoch,
                in frame
            );
            ApplySnapshotEvents(
                frame.SnapshotTick,
                frame.Events);
            // The applied tick and counters move forward only after every apply step for this
            // frame has returned.
            lastSnapshotTick = frame.SnapshotTick;
            snapshotPacketsApplied++;
            actorFramesApplied += frame.Actors.Length;
            discFramesApplied += frame.Discs.Length;
            RequestDiscFlightCapture(frame);
            RequestMilestoneCaptures(frame.SnapshotTick);
            if (firstApplication)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_PRESENTATION_APPLY_END" +
                 " slot=" + runtime.LocalSlot +
                 " snapshotTick=" + frame.SnapshotTick +
                 " causalCritical=" + frame.Match.LatestCriticalEventId);
            }
        }
    }

    /// <summary>
    /// Updates or creates a puppet for each powerup in the snapshot, then removes every puppet
    /// whose id is absent. A null array throws instead of being read as empty, which would remove
    /// all powerups.
    /// </summary>
    private void SynchronizePowerupPuppets(
        PlayableOnlineSnapshotPowerupWireV14[] frames)
    {
        if (frames == null)
        {
            throw new InvalidOperationException(
                "presentation-powerup-frame-null");
        }
        powerupSnapshotIds.Clear();
        for (int i = 0; i < frames.Length; i++)
        {
            PlayableOnlineSnapshotPowerupWireV14 frame = frames[i];
            powerupSnapshotIds.Add(frame.EntityId);
            PlayableOnlinePowerupPuppet puppet = GetOrCreatePowerupPuppet(
                in frame
            );
            puppet.ApplySnapshot(in frame);
        }
        powerupRemovalScratch.Clear();
        // Ids are collected before removal because a Dictionary cannot be modified while it is
        // being enumerated.
        foreach (KeyValuePair<uint, PlayableOnlinePowerupPuppet> entry in
                 powerupPuppets)
        {
            if (!powerupSnapshotIds.Contains(entry.Key))
            {
                powerupRemovalScratch.Add(entry.Key);
            }
        }
        for (int i = 0; i < powerupRemovalScratch.Count; i++)
        {
            RemovePowerupPuppet(powerupRemovalScratch[i]);
        }
    }

    /// <summary>
    /// Returns the stored puppet for the id. A missing id or a null entry creates a new puppet from
    /// the level's prefab and overwrites the entry.
    /// </summary>
    private PlayableOnlinePowerupPuppet GetOrCreatePowerupPuppet(
        in PlayableOnlineSnapshotPowerupWireV14 frame)
    {
        if (powerupPuppets.TryGetValue(
                frame.EntityId,
                out PlayableOnlinePowerupPuppet existing) &&
            existing != null)
        {
            return existing;
        }
        if (levelManager == null ||
            levelManager.powerupPrefab == null)
        {
            throw new InvalidOperationException(
                "client-powerup-prefab-missing");
        }
        PlayableOnlinePowerupPuppet created =
            PlayableOnlinePowerupPuppet.Create(
                levelManager.powerupPrefab,
                in frame
            );
        powerupPuppets[frame.EntityId] = created;
        return created;
    }

    /// <summary>
    /// An unknown id is ignored. A null entry is still removed from the dictionary.
    /// </summary>
    private void RemovePowerupPuppet(uint entityId)
    {
        if (!powerupPuppets.TryGetValue(
                entityId,
                out PlayableOnlinePowerupPuppet puppet))
        {
            return;
        }
        if (puppet != null)
        {
            puppet.RemoveFromPresentation();
        }
        powerupPuppets.Remove(entityId);
    }

    /// <summary>
    /// Decoys are shown from the from frame's list and interpolated toward the to frame by entity
    /// id. A decoy that exists only in to is not created until it appears in a from frame, and
    /// puppets whose id is missing from from are removed.
    /// </summary>
    private void RenderDecoys(
        in PlayableOnlineSnapshotFrame from,
        in PlayableOnlineSnapshotFrame to,
        float alpha)
    {
        // Null decoy arrays throw rather than being treated as empty, which would remove every
        // decoy.
        if (from.Decoys == null || to.Decoys == null)
        {
            throw new InvalidOperationException(
                "presentation-decoy-frame-null");
        }
        renderNextDecoys.Clear();
        for (int i = 0; i < to.Decoys.Length; i++)
        {
            // Indexes the to decoys by id; with duplicate ids the last one wins.
            renderNextDecoys[to.Decoys[i].EntityId] = to.Decoys[i];
        }
        renderActiveDecoyIds.Clear();
        for (int i = 0; i < from.Decoys.Length; i++)
        {
            PlayableOnlineSnapshotDecoyWireV14 frame = from.Decoys[i];
            renderActiveDecoyIds.Add(frame.EntityId);
            if (!decoyPuppets.TryGetValue(
                    frame.EntityId,
                    out PlayableOnlineDecoyPuppet puppet) ||
                puppet == null)
            {
                // A new decoy puppet needs its owner's puppet and player and the decoy prefab; any
                // of them missing throws.
                if (!puppets.TryGetValue(
                        frame.OwnerSlot,
                        out PlayableOnlinePuppet owner) ||
                    owner == null ||
                    owner.PresentationPlayer == null ||
                    gameManager == null ||
                    gameManager.decoyPrefab == null)
                {
                    throw new InvalidOperationException(
                        "client-decoy-owner-or-prefab-missing");
                }
                puppet = PlayableOnlineDecoyPuppet.Create(
                    gameManager.decoyPrefab,
                    in frame,
                    owner.PresentationPlayer
                );
                decoyPuppets[frame.EntityId] = puppet;
            }
            bool hasNext = renderNextDecoys.TryGetValue(
                frame.EntityId,
                out PlayableOnlineSnapshotDecoyWireV14 next);
            // With no matching to entry the decoy is held in place: next is the same frame and
            // alpha is 0.
            if (!hasNext)
            {
                next = frame;
            }
            puppet.Render(
                from.SnapshotTick,
                from.ServerTick,
                to.ServerTick,
                in frame,
                in next,
                hasNext ? alpha : 0.0f
            );
        }
        decoyRemovalScratch.Clear();
        foreach (KeyValuePair<uint, PlayableOnlineDecoyPuppet> entry in
                 decoyPuppets)
        {
            if (!renderActiveDecoyIds.Contains(entry.Key))
            {
                decoyRemovalScratch.Add(entry.Key);
            }
        }
        // The removal call is told whether the match is still in Playing state. The full reset
        // below always passes false.
        bool matchStillPlaying = from.Match.GameState
            == GameManager.GameState.Playing;
        for (int i = 0; i < decoyRemovalScratch.Count; i++)
        {
            uint entityId = decoyRemovalScratch[i];
            if (decoyPuppets.TryGetValue(
                    entityId,
                    out PlayableOnlineDecoyPuppet puppet) &&
                puppet != null)
            {
                puppet.RemoveFromPresentation(matchStillPlaying);
            }
            decoyPuppets.Remove(entityId);
        }
    }

    /// <summary>
    /// Clears the teleport highlight, takes every powerup and decoy puppet out of presentation and
    /// empties all related collections, so the next snapshot rebuilds them from scratch.
    /// </summary>
    private void ResetPowerupPresentation()
    {
        PowerupReworkPresentation.SetTeleportTarget(null);
        foreach (KeyValuePair<uint, PlayableOnlinePowerupPuppet> entry in
                 powerupPuppets)
        {
            if (entry.Value != null)
            {
                entry.Value.RemoveFromPresentation();
            }
        }
        powerupPuppets.Clear();
        powerupSnapshotIds.Clear();
        powerupRemovalScratch.Clear();
        foreach (KeyValuePair<uint, PlayableOnlineDecoyPuppet> entry in
                 decoyPuppets)
        {
            if (entry.Value != null)
            {
                entry.Value.RemoveFromPresentation(false);
            }
        }
        decoyPuppets.Clear();
        renderNextDecoys.Clear();
        renderActiveDecoyIds.Clear();
        decoyRemovalScratch.Clear();
    }

    /// <summary>
    /// Renders every session slot from the bracketing snapshots, indexing Actors by slot, so both
    /// frames must hold at least SessionActorCount actors. A slot with no puppet entry throws.
    /// </summary>
    private void RenderActors(
            in PlayableOnlineSnapshotFrame from,
            in PlayableOnlineSnapshotFrame to,
            float alpha
        )
    {
        for (int subjectSlot = 0;
            subjectSlot < runtime.SessionActorCount;
            subjectSlot++)
        {
            if (!puppets.TryGetValue(
                    subjectSlot,
                    out PlayableOnlinePuppet puppet))
            {
                throw new InvalidOperationException(
                    "presentation-actor-missing"
                );
            }

            // Only the local slot is flagged, and only while local prediction is active.
            bool trustedLocalPrediction = subjectSlot == runtime.LocalSlot
                && runtime.LocalPredictionActive;
            puppet.RenderSnapshot(
                from.SnapshotTick,
                from.ServerTick,
                to.ServerTick,
                from.Actors[subjectSlot],
                to.Actors[subjectSlot],
                alpha,
                trustedLocalPrediction);
        }

        // Read later by the local echo and prediction renderers to decide whether to report a
        // rendered pose.
        actorsRenderedThisFrame = true;
    }

    /// <summary>
    /// Records a pending teleport for a remote slot. The local slot, out-of-range slots, event id 0
    /// and ids not newer than the one already pending are ignored, so an older event cannot replace
    /// a newer one.
    /// </summary>
    private void RequestRemoteActorPlayheadDiscontinuity(
        int subjectSlot,
        uint serverTick,
        uint eventId,
        Vector2 positionAfter)
    {
        if (subjectSlot < 0 ||
            subjectSlot >= runtime.SessionActorCount ||
            subjectSlot == runtime.LocalSlot ||
            eventId == 0 ||
            eventId <= pendingRemoteActorTeleportEventIds[subjectSlot])
            return;

        pendingRemoteActorTeleportServerTicks[subjectSlot] = serverTick;
        pendingRemoteActorTeleportEventIds[subjectSlot] = eventId;
        pendingRemoteActorTeleportPositionsAfter[subjectSlot] =
            positionAfter;
    }

    /// <summary>
    /// Returns true once, when the newest snapshot has reached the teleport tick, and then clears
    /// the pending entry.
    /// </summary>
    private bool ConsumeRemoteActorPlayheadDiscontinuity(
        int subjectSlot,
        uint newestServerTick,
        Vector2 newestPosition)
    {
        if (subjectSlot < 0 ||
            subjectSlot >= runtime.SessionActorCount ||
            pendingRemoteActorTeleportEventIds[subjectSlot] == 0)
            return false;

        // Before the teleport tick the result is false. At that exact tick the position must also
        // be within 0.5 units (squared distance 0.25), and after it any position passes. Example:
        // teleport at tick 50 to (10,0) with newest tick 50 at (10.3,0) gives a squared distance
        // of 0.09, so it is consumed.
        if (newestServerTick < pendingRemoteActorTeleportServerTicks[subjectSlot] ||
            (newestServerTick == pendingRemoteActorTeleportServerTicks[subjectSlot] &&
             Vector2.SqrMagnitude(
                 newestPosition -
                 pendingRemoteActorTeleportPositionsAfter[subjectSlot]) > 0.25f))
            return false;

        pendingRemoteActorTeleportServerTicks[subjectSlot] = 0;
        pendingRemoteActorTeleportEventIds[subjectSlot] = 0;
        pendingRemoteActorTeleportPositionsAfter[subjectSlot] =
            Vector2.zero;
        return true;
    }

    /// <summary>
    /// Moves each alive remote actor to a pose extrapolated from the newest ready snapshot instead
    /// of the interpolated one. The local slot and slots without puppets are skipped.
    /// </summary>
    private void ApplyRemoteActorPlayhead(
        in PlayableOnlineSnapshotFrame interpolatedFrom,
        int latestReadyIndex)
    {
        if (!remoteExtrapolationEnabled || latestReadyIndex < 0)
        {
            return;
        }
        BufferedSnapshot latest = presentationBuffer[latestReadyIndex];
        // capped and held are declared once before the loop and passed by reference to every
        // slot's Observe and Step calls.
        bool capped = false;
        bool held = false;
        for (int subjectSlot = 0;
            subjectSlot < runtime.SessionActorCount;
            subjectSlot++)
        {
            if (subjectSlot == runtime.LocalSlot ||
                !puppets.TryGetValue(subjectSlot, out PlayableOnlinePuppet puppet) ||
                puppet == null)
                continue;

            PlayableOnlineRemoteActorPlayheadModel playhead =
                remoteActorPlayheads[subjectSlot];
            PlayableOnlineActorFrame newestActor = latest.Frame.Actors[subjectSlot];
            bool discontinuityConsumed =
                ConsumeRemoteActorPlayheadDiscontinuity(
                    subjectSlot,
                    latest.Frame.ServerTick,
                    newestActor.Position);
            // A consumed teleport resets the playhead, so it does not glide from the old position
            // to the new one.
            if (discontinuityConsumed)
            {
                playhead.Reset();
            }
            // The playhead is reset and the slot skipped when the actor is not alive in the newest
            // snapshot or in the interpolated from snapshot, which leaves the interpolated pose as
            // rendered.
            if (newestActor.ActorState != Actor.ActorState.Alive ||
                interpolatedFrom.Actors[subjectSlot].ActorState !=
                    Actor.ActorState.Alive)
            {
                playhead.Reset();
                continue;
            }

            playhead.Observe(
                latest.Frame.ServerTick,
                newestActor.Position,
                newestActor.Velocity,
                newestActor.RotationDegrees,
                latest.ReceivedAt,
                ref capped);
            // Steps the playhead with unscaled time, so it keeps moving when the game's time scale
            // changes.
            Vector2 position = playhead.Step(
                Time.unscaledTime,
                Time.unscaledDeltaTime,
                ref held);
            puppet.ApplyRemoteExtrapolatedPose(
                position,
                playhead.FacingDegrees);

            if ((capped || held) && NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_REMOTE_PLAYHEAD" +
                 " slot=" + subjectSlot +
                 " serverTick=" + latest.Frame.ServerTick +
                 (discontinuityConsumed ? " teleport=1" : "") +
                 (capped ? " snap=1" : "") +
                 (held ? " held=1" : "") +
                 " marginTicks=" +
                 playhead.MarginTicks.ToString("F2", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Fixed at six entries, indexed by slot; loops index it up to runtime.SessionActorCount, so
    /// that count must not exceed six.
    /// </summary>
    private static PlayableOnlineRemoteActorPlayheadModel[] CreateRemoteActorPlayheads()
    {
        PlayableOnlineRemoteActorPlayheadModel[] result =
            new PlayableOnlineRemoteActorPlayheadModel[6];
        for (int slot = 0; slot < result.Length; slot++)
        {
            result[slot] = new PlayableOnlineRemoteActorPlayheadModel();
        }
        return result;
    }

    /// <summary>
    /// Resets every playhead and clears all pending teleport records, so nothing from a previous
    /// session survives.
    /// </summary>
    private void ResetRemoteActorPlayheads()
    {
        for (int slot = 0; slot < remoteActorPlayheads.Length; slot++)
        {
            remoteActorPlayheads[slot].Reset();
        }

        Array.Clear(pendingRemoteActorTeleportServerTicks, 0,
            pendingRemoteActorTeleportServerTicks.Length);
        Array.Clear(pendingRemoteActorTeleportEventIds, 0,
            pendingRemoteActorTeleportEventIds.Length);
        Array.Clear(pendingRemoteActorTeleportPositionsAfter, 0,
            pendingRemoteActorTeleportPositionsAfter.Length);
    }

    private void RenderLocalPathEchoPresentation()
    {
        // Both the policy and the runtime flag must allow the echo.
        if (!PlayableOnlineLocalPathEchoPresentationPolicy
            .AllowsEchoPresentation(
                runtime.LocalPathEchoEnabled))
        {
            return;
        }
        if (!runtime.LocalPathEchoEnabled)
        {
            return;
        }
        if (!puppets.TryGetValue(
                runtime.LocalSlot,
                out PlayableOnlinePuppet localPuppet) ||
            localPuppet == null)
        {
            // With no puppets at all, nothing has spawned yet and the method returns quietly.
            // Missing only the local puppet throws.
            if (puppets.Count == 0)
            {
                return;
            }
            throw new InvalidOperationException(
                "local-path-echo-puppet-missing");
        }

        bool echoAvailable = runtime.TryGetLocalPathEchoPose(
            out PlayableOnlineLocalPathEchoPose echo);
        if (echoAvailable)
        {
            localPuppet.RenderLocalPathEchoPose(in echo);
        }
        // The runtime is told a non-predicted pose was rendered whenever snapshot actors or the
        // echo were drawn this frame.
        if (actorsRenderedThisFrame || echoAvailable)
        {
            runtime.NotifyLocalPoseRendered(
                localPuppet.PresentationDashing,
                false);
        }
    }

    /// <summary>
    /// Does nothing while path echo is enabled, so for the local actor this method and the echo
    /// renderer are used one at a time.
    /// </summary>
    private void RenderLocalPredictionPresentation()
    {
        if (runtime.LocalPathEchoEnabled)
        {
            return;
        }
        if (!puppets.TryGetValue(
                runtime.LocalSlot,
                out PlayableOnlinePuppet localPuppet) ||
            localPuppet == null)
        {
            if (puppets.Count == 0)
            {
                return;
            }
            throw new InvalidOperationException(
                "local-prediction-puppet-missing");
        }

        // When prediction is off, the snapshot-rendered pose is reported if actors were drawn this
        // frame.
        if (!runtime.LocalPredictionEnabled)
        {
            if (actorsRenderedThisFrame)
            {
                runtime.NotifyLocalPoseRendered(
                    localPuppet.PresentationDashing,
                    false);
            }
            return;
        }

        if (runtime.TryGetLocalPredictedPose(out PlayableOnlinePredictedPose predicted))
        {
            // The history is updated before blending so the render pose lies between the last two
            // predicted ticks, at the command cadence fraction.
            UpdatePredictedPoseHistory(predicted, runtime.LocalPredictedPoseTick);
            PlayableOnlinePredictedPose renderPose =
                BuildFractionalPredictedPose(runtime.CommandCadenceFraction);
            localPuppet.RenderPredictedMotorPose(renderPose);
            runtime.NotifyLocalPoseRendered(
                localPuppet.PresentationDashing,
                true);
        }
        else
        {
            // A missing prediction drops the history, so the next pose starts fresh with no blend.
            hasPredictedPoseHistory = false;
            if (actorsRenderedThisFrame)
            {
                localPuppet.RenderPredictionFallback();
                runtime.NotifyLocalPoseRendered(
                    localPuppet.PresentationDashing,
                    false);
            }
        }
    }

    /// <summary>
    /// Copies the showing-off flag from the latest received self motor state onto the local player.
    /// It does nothing before such a state has arrived or while the local puppet is missing.
    /// </summary>
    private void ApplyLocalShowingOffPresentation()
    {
        if (!hasLatestReceivedSelfMotorState ||
            !puppets.TryGetValue(
                runtime.LocalSlot,
                out PlayableOnlinePuppet localPuppet) ||
            localPuppet == null)
        {
            return;
        }

        if (localPuppet.PresentationPlayer != null)
        {
            localPuppet.PresentationPlayer.ApplyOnlineShowingOffPresentation(
                latestReceivedSelfMotorState.isShowingOff);
        }
    }

    /// <summary>
    /// Keeps a previous and current predicted pose one tick apart for BuildFractionalPredictedPose.
    /// With no history, or when the tick goes backward, both are set to the new pose.
    /// </summary>
    private void UpdatePredictedPoseHistory(
        in PlayableOnlinePredictedPose pose,
        uint tick)
    {
        if (!hasPredictedPoseHistory || tick < predictedPoseHistoryTick)
        {
            hasPredictedPoseHistory = true;
            predictedPoseHistoryTick = tick;
            predictedPosePrevious = pose;
            predictedPoseCurrent = pose;
            return;
        }

        // A repeated tick replaces only the current pose.
        if (tick == predictedPoseHistoryTick)
        {
            predictedPoseCurrent = pose;
            return;
        }

        // Cannot wrap, because tick is at least predictedPoseHistoryTick at this point.
        uint elapsedTicks = tick - predictedPoseHistoryTick;
        if (elapsedTicks == 1)
        {
            predictedPosePrevious = predictedPoseCurrent;
        }
        else
        {
            // After a gap of several ticks, previous is rebuilt as the pose one tick before the
            // new one, on the line from the old current pose. Example: ticks 10 to 13 give
            // fraction 2/3, which stands in for tick 12.
            float elapsed = elapsedTicks - 1.0f;
            float fraction = elapsed / elapsedTicks;
            predictedPosePrevious.position = Vector2.Lerp(
                predictedPoseCurrent.position,
                pose.position,
                fraction);
            predictedPosePrevious.rotation = Quaternion.Slerp(
                predictedPoseCurrent.rotation,
                pose.rotation,
                fraction);
            predictedPosePrevious.velocity = Vector2.Lerp(
                predictedPoseCurrent.velocity,
                pose.velocity,
                fraction);
            // Dashing cannot be interpolated, so it keeps the old current value.
            predictedPosePrevious.isDashing = predictedPoseCurrent.isDashing;
        }

        predictedPoseHistoryTick = tick;
        predictedPoseCurrent = pose;
    }

    /// <summary>
    /// Blends previous toward current by alpha clamped to 0..1, taking dashing from current.
    /// Without history the current pose is returned unblended.
    /// </summary>
    private PlayableOnlinePredictedPose BuildFractionalPredictedPose(
        float alpha)
    {
        if (!hasPredictedPoseHistory)
        {
            return predictedPoseCurrent;
        }

        alpha = Mathf.Clamp01(alpha);
        PlayableOnlinePredictedPose result;
        result.position = Vector2.Lerp(
            predictedPosePrevious.position,
            predictedPoseCurrent.position,
            alpha);
        result.rotation = Quaternion.Slerp(
            predictedPosePrevious.rotation,
            predictedPoseCurrent.rotation,
            alpha);
        result.velocity = Vector2.Lerp(
            predictedPosePrevious.velocity,
            predictedPoseCurrent.velocity,
            alpha);
        result.isDashing = predictedPoseCurrent.isDashing;
        return result;
    }

    private void ConsumePredictedAttackPresentations()
    {
        // The drain throws on the seventeenth entry in one frame.
        const int maximumPredictedAttackExecutionsPerFrame = 16;
        uint ordinal;
        Vector2 origin;
        float rotation;
        int animationVariant;
        int actionId;
        int drained = 0;
        // Each queued entry is consumed whether or not it is executed; with predicted actions
        // unavailable, a dead or stunned local actor, or no local puppet, the entry is dropped.
        while (runtime.TryConsumePredictedAttackPresentation(
                   out ordinal,
                   out origin,
                   out rotation,
                   out animationVariant,
                   out actionId))
        {
            if (++drained > maximumPredictedAttackExecutionsPerFrame)
            {
                throw new InvalidOperationException(
                    "predicted-attack-presentation-drain-guard");
            }
            bool localCanAct = hasLatestReceivedLocalActor &&
                latestReceivedLocalActor.ActorState == Actor.ActorState.Alive;
            if (runtime.LocalPredictedActionsAvailable)
            {
                if (localCanAct &&
                    !latestReceivedLocalActor.IsStunned &&
                    puppets.TryGetValue(
                        runtime.LocalSlot,
                        out PlayableOnlinePuppet localPuppet) &&
                    localPuppet != null)
                {
                    PredictAttack(
                        ordinal,
                        origin,
                        rotation,
                        animationVariant,
                        actionId,
                        localPuppet);
                }
            }
        }
    }
}
