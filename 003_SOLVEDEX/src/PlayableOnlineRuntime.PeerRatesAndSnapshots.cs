/*
 * Handles three jobs for a networked round: periodic verbose logging of peer liveness and snapshot
 * rates, capturing one validated snapshot per server tick into an outbox, and fanning that outbox
 * out to peers. CaptureSnapshotForCurrentTick checks event and input causality, pushes the sample
 * into serverSnapshotOutbox and, when a recorder file is open, mirrors a reduced copy to disk.
 * DrainSnapshotOutbox then takes samples oldest first. It picks the peers due at their own rate,
 * splits discs into pages, sends one frame per page per due peer, and commits each peer's
 * dynamic-state cursor only after a successful send. Per-peer coverage fields track which dynamic
 * entries each peer actually received during a round.
 */
using System;
using System.Text;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Networking.Transport;
using Unity.Collections;
using UnityEngine.InputSystem;

/// <summary>
/// Server-authoritative three-player round. Both sides run the frozen motor;
/// a client applies host snapshots after matching by input tick and replaying
/// any newer confirmed inputs from its authoritative snapshot baseline.
/// </summary>
public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// The cadence runs on unscaled frame time, so a changed Time.timeScale neither speeds up nor
    /// stalls the log. Real time since startup then serves as the single "now" for every deadline
    /// computed in one pass.
    /// </summary>
    private void MaybeLogPeerLivenessAtCadence()
    {
        // Production never arms this emitter. The cadence destructively
        // advances its accumulator, so this exact verbose-mode gate must
        // precede it rather than being applied after the schedule executes.
        if (!NetMode.VerboseNetworkLogging) return;
        // The scheduler receives the carried-over accumulator plus this frame's delta. It returns
        // an emission count and the leftover seconds, and storing the leftover back keeps partial
        // intervals from being lost between frames.
        var step = PlayableOnlineElapsedCadenceScheduler.Schedule(peerLivenessMetricAccumulator, Time.unscaledDeltaTime, 5.0, 1);
        peerLivenessMetricAccumulator = (float)step.RemainingSeconds;
        // Most frames stop here because no emission is due yet.
        if (step.EmissionCount == 0) return;
        double nowSeconds = Time.realtimeSinceStartupAsDouble;
        // On the server, every connected peer gets one liveness line and one rate line. On the
        // client, a single liveness line describes the link to the host, with round-transition
        // priority always false and no rate line.
        if (isServer)
        {
            for (int slot = 0; slot < serverPeers.Length; slot++)
            {
                ServerPeer peer = serverPeers[slot];
                if (!peer.Connected) continue;
                // The peer's priority window is turned into the two booleans LogPeerLiveness
                // expects. A peer in neither priority window passes false for both.
                PlayableOnlineServerLivenessWindow priorityWindow = ServerPeerLivenessWindow(peer);
                LogPeerLiveness(
                    peer.Slot,
                    peer.Telemetry,
                    peer.RuntimeTrafficObserved,
                    priorityWindow == PlayableOnlineServerLivenessWindow.TransitionPriority,
                    priorityWindow == PlayableOnlineServerLivenessWindow.RoundTransitionPriority,
                    peer.LastActivity,
                    peer.LivenessDeadline.IsArmed,
                    peer.LivenessDeadline.DeadlineSeconds,
                    nowSeconds);
                LogPeerRate(peer, nowSeconds);
            }
            return;
        }
        LogPeerLiveness(
            localSlot,
            clientTelemetry,
            clientRuntimeTrafficObserved,
            ClientAwaitsTransition(),
            false,
            lastServerActivity,
            clientLivenessDeadline.IsArmed,
            clientLivenessDeadline.DeadlineSeconds,
            nowSeconds);
    }

    /// <summary>
    /// Labels are picked by precedence: a pending transition beats everything, then missing runtime
    /// traffic, then a round transition, and only steady traffic is split by RTT sample count.
    /// Example: traffic seen, no transition, RttSamples 2 gives "fallback" and 3 gives "adaptive".
    /// awaitingTransition true gives "transition" even before any traffic.
    /// </summary>
    private static string PeerLivenessModeLabel(
        PlayableOnlinePeerTelemetry telemetry,
        bool runtimeTrafficObserved,
        bool awaitingTransition,
        bool awaitingRoundTransition)
    {
        if (awaitingTransition) return "transition";
        if (!runtimeTrafficObserved) return "startup";
        if (awaitingRoundTransition) return "round-transition";
        return telemetry.RttSamples >= 3
            ? "adaptive"
            : "fallback";
    }

    private void LogPeerLiveness(
        int pairSlot,
        PlayableOnlinePeerTelemetry telemetry,
        bool runtimeTrafficObserved,
        bool awaitingTransition,
        bool awaitingRoundTransition,
        double lastActivitySeconds,
        bool deadlineArmed,
        double armedDeadlineSeconds,
        double nowSeconds)
    {
        // The effective timeout takes the same four inputs as the mode label, so the logged
        // timeout and mode always describe one decision.
        double timeoutSeconds = ResolveEffectivePeerTimeoutSeconds(
            telemetry, runtimeTrafficObserved, awaitingTransition, awaitingRoundTransition);
        // An armed deadline is reported only in the steady state: traffic seen, no transition of
        // either kind, deadline armed. Otherwise the deadline is rebuilt as last activity plus the
        // effective timeout. Example: last activity 10.0 s and timeout 3.0 s give a deadline of
        // 13.0 s.
        double deadlineSeconds = runtimeTrafficObserved
                                && !awaitingTransition
                                && !awaitingRoundTransition
                                && deadlineArmed
            ? armedDeadlineSeconds
            : lastActivitySeconds + timeoutSeconds;
        string mode = PeerLivenessModeLabel(
            telemetry, runtimeTrafficObserved, awaitingTransition, awaitingRoundTransition);
        // The remainder is clamped at zero, so an overdue peer logs 0 rather than a negative
        // value. With the example above, now 12.5 s logs 0.5 and now 14.0 s logs 0.
        double deadlineRemainingSeconds = Math.Max(0.0, deadlineSeconds - nowSeconds);
        // On the client, slot and pairSlot print the same value, because the client call passes
        // localSlot as the pair slot.
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PEER_LIVENESS side=" + (isServer ? "server" : "client") +
            " slot=" + localSlot +
            " pairSlot=" + pairSlot +
            " mode=" + mode +
            " rttSamples=" + telemetry.RttSamples +
            " rttMs=" + TelemetryNumber(telemetry.SmoothedRttMilliseconds) +
            " rttvarMs=" + TelemetryNumber(telemetry.RttVariationMilliseconds) +
            " rtoMs=" + TelemetryNumber(telemetry.RetransmissionTimeoutMilliseconds) +
            " timeoutS=" + TelemetryNumber(timeoutSeconds) +
            " deadlineRemainingS=" + TelemetryNumber(deadlineRemainingSeconds));
    }

    private void ObservePeerRatesRoundStarted()
    {
        ObservePeerRatesRoundBoundary(started: true);
    }

    private void ObservePeerRatesRoundEnded()
    {
        ObservePeerRatesRoundBoundary(started: false);
    }

    /// <summary>
    /// Every server peer's rate controller is told about the boundary with one shared timestamp, so
    /// all controllers see it at the same instant. The method returns at once when serverPeers is
    /// null. Empty seats and peers without a controller are skipped instead of throwing.
    /// </summary>
    private void ObservePeerRatesRoundBoundary(bool started)
    {
        if (serverPeers == null) return;
        double nowSeconds = Time.realtimeSinceStartupAsDouble;
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            ServerPeer peer = serverPeers[slot];
            if (peer == null || peer.RateController == null) continue;
            if (started) peer.RateController.ObserveRoundStarted(nowSeconds);
            else peer.RateController.ObserveRoundEnded(nowSeconds);
        }
    }

    /// <summary>
    /// Every field except the loss value is read from the controller at call time, so the line
    /// shows the controller's state after the change. lossBasisPoints is whatever the caller passes
    /// in.
    /// </summary>
    private void LogPeerRateChanged(ServerPeer peer, ushort lossBasisPoints)
    {
        // Controller truth is logged unconditionally so production replay
        // bundles can audit the peer's full adaptation trajectory offline.
        PlayableOnlinePeerRateController controller = peer.RateController;
        // A negative radio floor prints "-"; otherwise it is rounded to an integer with invariant
        // culture, so 237.6 prints 238. The three queue-delay fields use selectors 0 (base), 1
        // (last sample) and 2 (threshold).
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PEER_RATE_CHANGED" +
            " slot=" + peer.Slot +
            " rateHz=" + controller.CurrentRateHz +
            " reason=" + PlayableOnlinePeerRatePolicy.ReasonToken(controller.Reason) +
            " probe=" + controller.Probe +
            " lossBp=" + lossBasisPoints +
            " probesKept=" + controller.ProbesKept +
            " probesReverted=" + controller.ProbesReverted +
            " floorBp=" + (controller.RadioFloorBasisPoints < 0.0
                ? "-"
                : ((int)Math.Round(controller.RadioFloorBasisPoints)).ToString(
                    System.Globalization.CultureInfo.InvariantCulture)) +
            " descent=" + (controller.DescentContinues ? 1 : 0) +
            " probing=" + (controller.LossProbing ? 1 : 0) +
            " rttBaseMs=" + QueueDelayMilliseconds(controller.QueueDelay, 0) +
            " rttLastMs=" + QueueDelayMilliseconds(controller.QueueDelay, 1) +
            " queueThresholdMs=" + QueueDelayMilliseconds(controller.QueueDelay, 2));
    }

    /// <summary>
    /// Selector 0 reads the base, 1 reads the last sample, and any other value reads the threshold.
    /// A null tracker or a NaN reading prints "-". A reading of 0.0125 s is passed on as 12.5 ms.
    /// </summary>
    private static string QueueDelayMilliseconds(PlayableOnlinePeerQueueDelay queueDelay, int which)
    {
        if (queueDelay == null) return "-";
        double seconds;
        switch (which)
        {
            case 0: seconds = queueDelay.BaseSeconds; break;
            case 1: seconds = queueDelay.LastSampleSeconds; break;
            default: seconds = queueDelay.ThresholdSeconds; break;
        }
        return double.IsNaN(seconds) ? "-" : TelemetryNumber(seconds * 1000.0);
    }

    /// <summary>
    /// The verbose gate matches the cadence gate. Past it, a missing controller counts as a broken
    /// invariant and throws, unlike the round-boundary path, which skips such peers.
    /// </summary>
    private void LogPeerRate(ServerPeer peer, double nowSeconds)
    {
        if (!NetMode.VerboseNetworkLogging) return;
        if (peer == null || peer.RateController == null)
            throw new InvalidOperationException("peer-rate-telemetry-controller-missing");
        // With no feedback the default struct is used, so loss, jitter, underrun and burst fields
        // print their defaults while feedback=0 marks them as absent.
        PlayableOnlineQualityFeedbackV15 feedback = peer.HasQualityFeedback
            ? peer.QualityFeedback
            : default(PlayableOnlineQualityFeedbackV15);
        // The age is -1 when no feedback has arrived and is never negative otherwise. Example:
        // received at 20.0 s, now 20.3 s gives 0.3.
        double feedbackAgeSeconds = peer.HasQualityFeedback
            ? Math.Max(0.0, nowSeconds - peer.QualityFeedbackReceivedAtSeconds)
            : -1.0;
        // capacityCeilingHz depends only on the player count, while ceilingHz is the controller's
        // own current ceiling.
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PEER_RATE" +
            " side=server slot=" + localSlot +
            " pairSlot=" + peer.Slot +
            " players=" + serverPeers.Length +
            " rateHz=" + peer.RateController.CurrentRateHz +
            " capacityCeilingHz=" + PlayableOnlinePeerRatePolicy.CapacityRateHz(serverPeers.Length) +
            " ceilingHz=" + peer.RateController.CeilingRateHz +
            // Peer rates never mix: each session's ceiling is its own
            // capacity step, and its commanded rate never crosses a
            // sibling peer's ceiling. One number changes per session per
            // step; with players=1 this equals the former capacityRateHz,
            // and the historical token is kept for log continuity.
            " capacityScope=per-peer" +
            " reason=" + PlayableOnlinePeerRatePolicy.ReasonToken(peer.RateController.Reason) +
            " feedback=" + (peer.HasQualityFeedback ? 1 : 0) +
            " feedbackAgeS=" + TelemetryNumber(feedbackAgeSeconds) +
            " lossBp=" + feedback.SnapshotLossBasisPoints +
            " jitterP95Ms=" + feedback.ArrivalJitterP95Milliseconds +
            " underruns=" + feedback.UnderrunFrames +
            // Burst-loss evidence: each feedback's p95 run length, relayed
            // for network-eye triage (the v21 clamp reacts via its own
            // BURSTS cause; this token adds no authority).
            " burstP95=" + feedback.BurstLossP95 +
            " cushionFloor=" + (feedback.PresentationCushionAtFloor ? 1 : 0) +
            " snapshotBackpressureDrops=" + peer.Telemetry.SnapshotBackpressureDropCount +
            " inputR=" + (peer.HasQualityFeedback ? feedback.InputRedundancy : 0));
    }

    // The dedicated, rate-limited, warning-producing ledger.
    // The generic runtime line keeps the compact scheduler counters; this line
    // carries the frame sequence and signed timeline drift. It is exact replay
    // evidence, not a permission to coalesce scheduler ticks.
    private static void LogSimulationClockFrame(
        in PlayableOnlineSimulationClockFrameLedger ledger,
        int suppressedSinceLast)
    {
        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_SIMULATION_CLOCK_LEDGER" +
            " frameSequence=" + ledger.Sequence +
            " expectedUnscaledSteps=" + ledger.ExpectedUnscaledSteps +
            " expectedExecutableSteps=" + ledger.ExpectedExecutableSteps +
            " fixedSteps=" + ledger.FixedSteps +
            " clampedSteps=" + ledger.ClampedSteps +
            " snapshotSamplesDropped=" + ledger.SnapshotSamplesDropped +
            " driftTicks=" + ledger.DriftTicks +
            " residualExecutionDriftTicks=" + ledger.ResidualExecutionDriftTicks +
            " maxAbsDriftTicks=" + ledger.MaximumAbsoluteDriftTicks +
            " suppressedSinceLast=" + suppressedSinceLast +
            " action=timeline-ledger");
    }

    /// <summary>
    /// Each warning fires at most once while its flag stays set. The starvation threshold is fixed
    /// at 4 events, while the dropped-tick threshold comes from DroppedTickWarningThreshold. Both
    /// lines print both counters, so either one gives full context.
    /// </summary>
    private void LogLivenessThresholds(string side)
    {
        if (!starvationEventThresholdWarned && TickStarvationEvents >= 4)
        {
            starvationEventThresholdWarned = true;
            Debug.LogWarning(
                $"[SOLVEDEXNet] PLAYABLE_LIVENESS_WARN side={side} slot={localSlot} " +
                $"metric=starvationEvents value={TickStarvationEvents} threshold={4} " +
                $"starvationEvents={TickStarvationEvents} ticksDropped={TicksDropped} frame={Time.frameCount}");
        }

        if (!droppedTickThresholdWarned && TicksDropped >= DroppedTickWarningThreshold)
        {
            droppedTickThresholdWarned = true;
            Debug.LogWarning(
                $"[SOLVEDEXNet] PLAYABLE_LIVENESS_WARN side={side} slot={localSlot} " +
                $"metric=ticksDropped value={TicksDropped} threshold={DroppedTickWarningThreshold} " +
                $"starvationEvents={TickStarvationEvents} ticksDropped={TicksDropped} frame={Time.frameCount}");
        }
    }

    private void CaptureSnapshotForCurrentTick()
    {
        // A last-capture tick of zero means no capture has happened yet, so the guard only blocks
        // after a capture at a nonzero tick. Example: after capturing tick 120, a second call at
        // tick 120 or an earlier tick returns here.
        if (lastSnapshotCaptureServerTick != 0 && serverTick <= lastSnapshotCaptureServerTick)
        {
            return;
        }

        // The seat-ack ledger observes the tick before the capture attempt, so it still sees the
        // tick if the capture then fails.
        seatAckPublicationLedger?.ObserveServerTick(serverTick);
        // A failed capture returns without updating lastSnapshotCaptureServerTick, so a later call
        // at the same tick can try again.
        if (!TryCaptureSnapshot(out PlayableOnlineSnapshotFrame captured)) return;
        // The captured events must agree with the match's latest and latest-critical event IDs at
        // this tick. If they don't, the method throws before anything reaches the outbox.
        if (!PlayableOnlineSnapshotCausality.IsEventWindowCoherent(
                captured.Events, captured.Events.Length, serverTick, captured.Match.LatestEventId, captured.Match.LatestCriticalEventId, ActorCount))
            throw new InvalidOperationException("snapshot-event-window-causality");
        // Each actor's acked input tick must agree with its captured motor and action state. The
        // exception names the first slot that fails.
        for (int slot = 0; slot < ActorCount; slot++)
        {
            if (!PlayableOnlineSnapshotCausality.IsAckMotorAndActionCoherent(
                    captured.Actors[slot].AckedInputTick,
                    in captured.CapturedMotorStates[slot],
                    captured.CapturedActionStates[slot]))
                throw new InvalidOperationException("snapshot-input-state-causality-slot-" + slot);
        }

        // Reduce exactly one owned sample, drain that newest slot,
        // and publish only the sample's immutable retention crop. When no peer
        // crosses a 20/30/40/60 Hz boundary, the emitted-purity counters remain
        // unchanged.
        serverSnapshotOutbox.Capture(
            serverTick,
            in captured.Match,
            captured.Actors,
            captured.Discs,
            captured.Discs.Length,
            captured.CapturedMotorStates,
            captured.CapturedActionStates,
            captured.Events,
            captured.Events.Length,
            captured.DynamicStates,
            captured.DynamicStateCount,
            captured.DynamicTotalCount,
            captured.Powerups,
            captured.Powerups.Length,
            captured.Decoys,
            captured.Decoys.Length,
            captured.CapturedDynamicRegistryStates,
            captured.CapturedDynamicRegistryStateCount,
            captured.DynamicRegistryGeneration);
        // The tick is marked only after Capture returns, so an exception inside the outbox leaves
        // it unmarked.
        lastSnapshotCaptureServerTick = serverTick;
        // Recording happens after the outbox capture, so what is sent never depends on the
        // recorder.
        if (snapshotRecorder != null) RecordCapturedSnapshot(in captured);
    }

    // The capture window's evidence source (ADR-0006). Only editor and
    // debug builds honour the variable, and the path must be rooted
    // because the working directory cannot be assumed.
    private void TryOpenSnapshotRecorder()
    {
        // An unset or empty variable means no recording and no log line.
        string target = Environment.GetEnvironmentVariable(SnapshotRecordEnvironment);
        if (string.IsNullOrEmpty(target)) return;
        // Outside the editor and debug builds the variable is ignored with a warning.
        if (!Application.isEditor && !Debug.isDebugBuild)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RECORD_IGNORED " +
                             "cause=build-de-production");
            return;
        }
        // A relative path is rejected rather than resolved against the current directory.
        if (!System.IO.Path.IsPathRooted(target))
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RECORD_IGNORED " +
                             "cause=chemin-relatif");
            return;
        }
        try
        {
            // FileMode.Create truncates any existing file. FileShare.Read lets other readers open
            // the file while it is being written, and the last argument is a 64 KiB stream buffer.
            snapshotRecorder = new System.IO.BinaryWriter(new System.IO.FileStream(
                target, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.Read,
                65536));
            // The header holds the actor count, and every later capture writes exactly that many
            // actor records.
            PlayableOnlineSnapshotRecordingV28.WriteHeader(snapshotRecorder, ActorCount);
            // Both scratch arrays are allocated once here and reused on every capture. The disc
            // array holds at least one element, even when MaxCapturedDiscCount is zero.
            recorderActorScratch = new PlayableOnlineSnapshotActorWireV28[ActorCount];
            recorderDiscScratch = new PlayableOnlineSnapshotDiscWireV14[
                Math.Max(1, MaxCapturedDiscCount)];
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RECORD_OPEN" +
                      " actorCount=" + ActorCount +
                      " maxBytes=" + 268435456L);
        }
        catch (Exception openError)
        {
            // Any failure while opening or writing the header goes through StopSnapshotRecorder.
            // It disposes a writer that was already assigned, and the reason carries the
            // exception's type name.
            StopSnapshotRecorder("ouverture:" + openError.GetType().Name);
        }
    }

    // On the authoritative capture path, so every emission downstream
    // replays as the exact frame the client ingested (ADR-0006).
    private void RecordCapturedSnapshot(in PlayableOnlineSnapshotFrame snapshot)
    {
        try
        {
            for (int slot = 0; slot < ActorCount; slot++)
            {
                PlayableOnlineActorFrame actor = snapshot.Actors[slot];
                // Only position, velocity, rotation and the state flags of each actor are kept in
                // the recording.
                recorderActorScratch[slot] = new PlayableOnlineSnapshotActorWireV28
                {
                    Position = actor.Position,
                    Velocity = actor.Velocity,
                    RotationDegrees = actor.RotationDegrees,
                    ActorState = (byte)actor.ActorState,
                    IsDashing = actor.IsDashing,
                    IsStunned = actor.IsStunned,
                    IsAiming = actor.IsAiming
                };
            }
            // Discs beyond the scratch capacity are left out of the recording only; the sent
            // snapshot still contains them.
            int discCount = Math.Min(snapshot.Discs.Length, recorderDiscScratch.Length);
            for (int disc = 0; disc < discCount; disc++)
            {
                PlayableOnlineDiscFrame frame = snapshot.Discs[disc];
                recorderDiscScratch[disc] = new PlayableOnlineSnapshotDiscWireV14
                {
                    EntityId = frame.EntityId,
                    OwnerSlot = frame.OwnerSlot,
                    Position = frame.Position,
                    Velocity = frame.Velocity,
                    RotationDegrees = frame.RotationDegrees
                };
            }
            // The serverTick field is written rather than a tick stored in the frame. This matches
            // the frame because the call comes straight from the capture of this same tick.
            PlayableOnlineSnapshotRecordingV28.WriteCapture(snapshotRecorder,
                                  serverTick,
                                  (byte)snapshot.Match.GameState,
                                  recorderActorScratch,
                                  ActorCount,
                                  recorderDiscScratch,
                                  discCount,
                                  snapshot.CapturedDynamicRegistryStates,
                                  snapshot.CapturedDynamicRegistryStateCount);
            // The size check runs after the write, so the file can exceed 268435456 bytes (256
            // MiB) by one capture before recording stops.
            if (snapshotRecorder.BaseStream.Position >
                268435456L)
            {
                StopSnapshotRecorder("taille-maximale");
            }
        }
        catch (Exception recordError)
        {
            // Write errors end recording instead of propagating into the capture path.
            StopSnapshotRecorder("ecriture:" + recordError.GetType().Name);
        }
    }

    private void StopSnapshotRecorder(string reason)
    {
        // The field is cleared before flushing, so even if Flush or Dispose throws, recording
        // stays off and later captures skip it.
        System.IO.BinaryWriter recorder = snapshotRecorder;
        snapshotRecorder = null;
        // The value stays -1 when no recorder was open or when flushing failed before the position
        // was read.
        long finalBytes = -1;
        try
        {
            if (recorder != null)
            {
                recorder.Flush();
                finalBytes = recorder.BaseStream.Position;
                recorder.Dispose();
            }
        }
        catch (Exception)
        {
            // Recording never breaks the game loop.
        }
        // The CLOSED line is logged on every call, even when nothing was open.
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RECORD_CLOSED reason=" + reason +
                  " bytes=" + finalBytes);
    }

    private void DrainSnapshotOutbox(ref bool sendPending)
    {
        PlayableOnlineOwnedSnapshotSample<
            PlayableOnlineMatchFrame,
            PlayableOnlineActorFrame,
            PlayableOnlineDiscFrame,
            SOLVEDEX.Simulation.Motor.PlayerMotorState,
            SOLVEDEX.Simulation.Motor.PlayableOnlineActionState,
            PlayableOnlineEventFrame> sample = default;
        // TryPeek leaves the sample in the outbox. It is removed only after its full fan-out, so
        // an exception midway leaves the sample queued.
        while (serverSnapshotOutbox.TryPeek(out sample))
        {
            // Page capacity depends on actors, powerups, decoys and dynamic states. The page count
            // then splits the sample's discs across that capacity.
            int pageCapacity = OnlineDiscPaginationPolicy.PageCapacityForSnapshot(
                ActorCount,
                sample.PowerupCount,
                sample.DecoyCount,
                sample.DynamicStateCount,
                1);
            int pageCount = OnlineDiscPaginationPolicy.PageCount(sample.DiscCount, pageCapacity);
            bool anyDue = false;
            // sendPending becomes true only when one peer's SendToConnection
            // succeeds. A local skip or a Transport.Error return leaves the
            // due peer and all later due peers on this sample so an existing
            // next-tick send remains the only pending owner.
            for (int slot = 0; slot < serverPeers.Length; slot++)
            {
                ServerPeer peer = serverPeers[slot];
                // The flag is reset for every peer before any skip, so a due mark from the
                // previous sample never carries over.
                peer.SnapshotDueForSample = false;
                // Peers that don't accept runtime traffic, or whose seat is released, never
                // advance their snapshot tick or dynamic cursor here.
                if (!AcceptsRuntimeTraffic(peer) ||
                    peer.Presence == OnlineSeatPresence.Released)
                {
                    continue;
                }
                if (peer.RateController == null)
                    throw new InvalidOperationException(
                        "peer-rate-controller-missing-slot-" + peer.Slot);
                // Each peer's current rate decides whether this server tick is one of its emission
                // ticks. A peer that is not due keeps its tick, sequence and cursor unchanged.
                if (!PlayableOnlineTickEmissionScheduler.ShouldEmitSnapshotAtTick(
                        peer.RateController.CurrentRateHz, sample.ServerTick)) continue;
                // Coverage is refreshed first, so a round or registry change closes the old ledger
                // before PreparePeerDynamicEmission can reset the cursor.
                PreparePeerDynamicCoverage(peer, sample);
                if (!PreparePeerDynamicEmission(peer, sample))
                {
                    // A non-contiguous or malformed retained registry must not desynchronize the
                    // global snapshot sequence. It will be retried after the cursor is repaired.
                    if (!peer.DynamicEmissionInvalidWarned)
                    {
                        peer.DynamicEmissionInvalidWarned = true;
                        Debug.LogError(
                            "[SOLVEDEXNet] PLAYABLE_DYNAMIC_EMISSION_REJECTED" +
                            " slot=" + peer.Slot +
                            " serverTick=" + sample.ServerTick +
                            " dynamic=" + sample.DynamicTotalCount +
                            " retainedCursor=" + peer.DynamicCaptureCursor);
                    }
                    // A rejected peer is skipped for this sample only. The warning latch keeps the
                    // error to one line until a later sample passes.
                    continue;
                }
                peer.DynamicEmissionInvalidWarned = false;
                // Each page pre-increments SnapshotSequence once, so the check keeps the sequence
                // from reaching or wrapping past uint.MaxValue. Example: with 3 pages, the
                // sequence may be at most MaxValue-4 and ends at MaxValue-1.
                if (peer.SnapshotTick == uint.MaxValue ||
                    peer.SnapshotSequence > (uint.MaxValue - 1u - (uint)pageCount))
                {
                    throw new InvalidOperationException(
                        "snapshot-sequence-exhausted-slot-" + peer.Slot);
                }
                // SnapshotTick advances once per sample, while SnapshotSequence advances once per
                // page in the send loop below.
                peer.SnapshotTick += 1;
                peer.SnapshotDueForSample = true;
                anyDue = true;
            }
            // A sample no peer is due for is dropped straight away.
            if (!anyDue)
            {
                serverSnapshotOutbox.RemoveFirst();
                continue;
            }

            PlayableOnlineMatchFrame eventMatch = sample.Metadata;
            // Scores are packed once per sample into the shared scratch that every due peer's
            // Advance call reads.
            PackServerWireMatchScores(in eventMatch);
            for (int slot = 0; slot < serverPeers.Length; slot++)
            {
                ServerPeer peer = serverPeers[slot];
                if (!peer.SnapshotDueForSample) continue;
                // Each due peer's emission plan advances exactly once per sample, however many
                // pages follow.
                peer.SnapshotPlan = peer.SnapshotEmission.Advance(
                    sample.Metadata.LatestCriticalEventId,
                    sample.Events,
                    sample.EventCount,
                    sample.Metadata.RoundNumber,
                    sample.Metadata.WinnerSlot,
                    serverWirePackedScoreScratch,
                    ActorCount);
                peer.SnapshotExactSelf = ResolveExactSelf(peer);
            }

            // The retained event and powerup tails are also immutable. Copy
            // them once per captured sample; per-page only the side cursors
            // are changed, and the dynamic state is copied per emitted peer.
            PlayableOnlineEventFrame[] sharedEvents = serverEventFrameCache.Get(sample.EventCount);
            if (sample.EventCount > 0)
                Array.Copy(sample.Events, sharedEvents, sample.EventCount);
            PlayableOnlineSnapshotPowerupWireV14[] sharedPowerups =
                serverPowerupFrameCache.Get(sample.PowerupCount);
            if (sample.PowerupCount > 0)
                Array.Copy(sample.Powerups, sharedPowerups, sample.PowerupCount);
            PlayableOnlineSnapshotDecoyWireV14[] sharedDecoys =
                serverDecoyFrameCache.Get(sample.DecoyCount);
            if (sample.DecoyCount > 0)
                Array.Copy(sample.Decoys, sharedDecoys, sample.DecoyCount);
            for (int page = 0; page < pageCount; page++)
            {
                int discStart = OnlineDiscPaginationPolicy.PageStart(
                    sample.DiscCount, page, pageCapacity);
                int discPageSize = OnlineDiscPaginationPolicy.PageSize(
                    sample.DiscCount, page, pageCapacity);
                // Each page gets its own slice of discs, starting at discStart, copied into a
                // cached array.
                PlayableOnlineDiscFrame[] pageDiscs = serverDiscFrameCache.Get(discPageSize);
                if (discPageSize > 0)
                    Array.Copy(sample.Discs, discStart, pageDiscs, 0, discPageSize);

                PlayableOnlineSnapshotFrame pageFrame = new PlayableOnlineSnapshotFrame
                {
                    ServerTick = sample.ServerTick,
                    Match = sample.Metadata,
                    Actors = sample.Actors,
                    Discs = pageDiscs,
                    DiscTotalCount = sample.DiscCount,
                    DiscPageStart = discStart,
                    Powerups = sharedPowerups,
                    Decoys = sharedDecoys,
                    Events = sharedEvents,
                    DynamicTotalCount = sample.DynamicTotalCount,
                    DynamicStates = sample.DynamicStates,
                    DynamicStateCount = sample.DynamicStateCount,
                    CapturedMotorStates = sample.MotorStates,
                    CapturedActionStates = sample.ActionStates
                };
                bool pageSent = true;
                for (int slot = 0; slot < serverPeers.Length; slot++)
                {
                    ServerPeer peer = serverPeers[slot];
                    if (!peer.SnapshotDueForSample) continue;
                    // One frame object is reused for every due peer. Its tick, its freshly
                    // incremented sequence and its dynamic-state scratch are overwritten before
                    // each send.
                    pageFrame.SnapshotTick = peer.SnapshotTick;
                    pageFrame.SnapshotSequence = ++peer.SnapshotSequence;
                    pageFrame.DynamicStates = peer.DynamicStateScratch;
                    // The flag passed in is true only for the first due peer on each page and
                    // false for the rest.
                    if (SendCapturedSnapshot(peer, in pageFrame, pageSent, ref sendPending))
                    {
                        // One successful page is enough to mark this sample's dynamic state as
                        // delivered to the peer.
                        peer.DynamicSnapshotSentForSample = true;
                    }
                    pageSent = false;
                }
            }

            // The same complete page fan-out made each cadence-emitted
            // dynamic state observable. A Transport.Error full fan-out leaves
            // all due cursors on this sample instead.
            for (int slot = 0; slot < serverPeers.Length; slot++)
            {
                ServerPeer peer = serverPeers[slot];
                // The cursor is committed only for peers that were due and had at least one page
                // sent. Otherwise the pending cursor is dropped, and the same entries are copied
                // again at the peer's next due sample.
                if (peer.SnapshotDueForSample && peer.DynamicSnapshotSentForSample)
                {
                    peer.DynamicCaptureCursor = peer.PendingDynamicCaptureCursor;
                    RecordPeerDynamicEmission(peer, sample);
                }
            }
            serverSnapshotOutbox.RemoveFirst();
        }
    }

    private void PreparePeerDynamicCoverage(
        ServerPeer peer,
        PlayableOnlineOwnedSnapshotSample<
            PlayableOnlineMatchFrame,
            PlayableOnlineActorFrame,
            PlayableOnlineDiscFrame,
            SOLVEDEX.Simulation.Motor.PlayerMotorState,
            SOLVEDEX.Simulation.Motor.PlayableOnlineActionState,
            PlayableOnlineEventFrame> sample)
    {
        // A coverage ledger stays open only while play continues in the same round, registry
        // generation and registry size.
        bool playing = sample.Metadata.GameState == GameManager.GameState.Playing;
        bool sameMatch = peer.DynamicCoverageActive &&
                         playing &&
                         peer.DynamicCoverageRoundNumber == sample.Metadata.RoundNumber &&
                         peer.DynamicCoverageGeneration == sample.DynamicRegistryGeneration &&
                         peer.DynamicCoverageTotalCount == sample.DynamicTotalCount;
        // An open ledger is closed with "registry-changed" when play continues but any key
        // differs, and with "round-ended" once the sample is no longer Playing.
        if (peer.DynamicCoverageActive && !sameMatch)
        {
            CompletePeerDynamicCoverage(peer, playing ? "registry-changed" : "round-ended");
        }

        // After the check above, a sample that is not Playing always leaves coverage inactive. A
        // new ledger opens only on a Playing sample.
        if (!playing || peer.DynamicCoverageActive) return;

        // This boolean ledger scales with the captured registry's configured
        // capacity, not with the number of currently active powerup or decoy
        // entries, and carries no simulation or backpressure authority.
        Array.Clear(peer.DynamicEmittedIndices, 0, peer.DynamicEmittedIndices.Length);
        peer.DynamicEntriesSkippedTotal = 0;
        peer.DynamicCoverageActive = true;
        peer.DynamicCoverageRoundNumber = sample.Metadata.RoundNumber;
        peer.DynamicCoverageGeneration = sample.DynamicRegistryGeneration;
        peer.DynamicCoverageTotalCount = sample.DynamicTotalCount;
        // The rate mask restarts with each ledger, so it lists only the rates used during this
        // coverage period.
        peer.DynamicCoverageRateMask = 0;
    }

    private static void RecordPeerDynamicEmission(
        ServerPeer peer,
        PlayableOnlineOwnedSnapshotSample<
            PlayableOnlineMatchFrame,
            PlayableOnlineActorFrame,
            PlayableOnlineDiscFrame,
            SOLVEDEX.Simulation.Motor.PlayerMotorState,
            SOLVEDEX.Simulation.Motor.PlayableOnlineActionState,
            PlayableOnlineEventFrame> sample)
    {
        // Every peer cadence is a subset of the 60 Hz source rate and all
        // pages for one captured sample shared this state. Do not infer
        // coverage from UDP reception, serialized length, or a logging
        // decision. The active-match guard defends the separately
        // serialized main-thread writer against a round boundary.
        if (!peer.DynamicCoverageActive ||
            peer.DynamicCoverageRoundNumber != sample.Metadata.RoundNumber ||
            peer.DynamicCoverageGeneration != sample.DynamicRegistryGeneration ||
            peer.DynamicCoverageTotalCount != sample.DynamicTotalCount)
        {
            return;
        }
        for (int i = 0; i < sample.DynamicStateCount; i++)
        {
            int index = peer.DynamicStateScratch[i].Index;
            // GenerationSnapshot's emission guard enforces the same bound
            // and drops the whole state; this defends indexing regardless.
            if (index >= peer.DynamicCoverageTotalCount) continue;
            // An index counts as covered as soon as one emitted state carries it.
            peer.DynamicEmittedIndices[index] = true;
        }
        // The rate in force at emission time is added to the mask.
        peer.DynamicCoverageRateMask |= DynamicRateMask(peer.RateController.CurrentRateHz);
    }

    private void CompletePeerDynamicCoverage(ServerPeer peer, string reason)
    {
        if (peer == null || !peer.DynamicCoverageActive) return;

        // Entries are counted across the ledger's total size. With a total of zero, complete
        // prints 1 and indices prints "none".
        int emittedCount = 0;
        bool allEmitted = true;
        for (int index = 0; index < peer.DynamicCoverageTotalCount; index++)
        {
            if (peer.DynamicEmittedIndices[index]) emittedCount++;
            else allEmitted = false;
        }

        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_DYNAMIC_EMISSION_COVERAGE" +
            " side=server" +
            " slot=" + peer.Slot +
            " round=" + peer.DynamicCoverageRoundNumber +
            " dynamic=" + peer.DynamicCoverageTotalCount +
            " emitted=" + emittedCount +
            " indices=" + FormatDynamicEmissionIndices(peer) +
            " complete=" + (allEmitted ? 1 : 0) +
            " skippedEntries=" + peer.DynamicEntriesSkippedTotal +
            " ratesHz=" + FormatDynamicEmissionRates(peer.DynamicCoverageRateMask) +
            " generation=" + peer.DynamicCoverageGeneration +
            " reason=" + reason);
        peer.DynamicCoverageActive = false;
    }

    /// <summary>
    /// Each supported rate gets its own bit. Any other rate maps to 0 and leaves no trace in the
    /// mask.
    /// </summary>
    private static int DynamicRateMask(int rateHz)
    {
        switch (rateHz)
        {
            case 20: return 1;
            case 30: return 2;
            case 40: return 4;
            case 60: return 8;
            default: return 0;
        }
    }

    private static string FormatDynamicEmissionIndices(ServerPeer peer)
    {
        // This transition summary executes at most once per peer per
        // coverage lifecycle. One bounded allocation is preferable to a
        // retained per-peer scratch buffer.
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // Covered indices are listed in ascending order. Example: marks at 0, 2 and 5 give
        // "0,2,5".
        for (int index = 0; index < peer.DynamicCoverageTotalCount; index++)
        {
            if (!peer.DynamicEmittedIndices[index]) continue;
            if (builder.Length > 0) builder.Append(',');
            builder.Append(index);
        }
        return builder.Length == 0 ? "none" : builder.ToString();
    }

    /// <summary>
    /// The rates are listed from lowest to highest. Example: mask 10 (bits 2 and 8) gives "30,60",
    /// and mask 0 gives "none".
    /// </summary>
    private static string FormatDynamicEmissionRates(int rateMask)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        if ((rateMask & 1) != 0) builder.Append("20");
        if ((rateMask & 2) != 0)
        {
            if (builder.Length > 0) builder.Append(',');
            builder.Append("30");
        }
        if ((rateMask & 4) != 0)
        {
            if (builder.Length > 0) builder.Append(',');
            builder.Append("40");
        }
        if ((rateMask & 8) != 0)
        {
            if (builder.Length > 0) builder.Append(',');
            builder.Append("60");
        }
        return builder.Length == 0 ? "none" : builder.ToString();
    }

    private static bool PreparePeerDynamicEmission(
        ServerPeer peer,
        PlayableOnlineOwnedSnapshotSample<
            PlayableOnlineMatchFrame,
            PlayableOnlineActorFrame,
            PlayableOnlineDiscFrame,
            SOLVEDEX.Simulation.Motor.PlayerMotorState,
            SOLVEDEX.Simulation.Motor.PlayableOnlineActionState,
            PlayableOnlineEventFrame> sample)
    {
        // When the registry generation is new to this peer, the cursor resets to 0 and copying
        // starts again from the first registry entry.
        if (!peer.HasDynamicRegistryGeneration ||
            peer.DynamicRegistryGeneration != sample.DynamicRegistryGeneration)
        {
            peer.HasDynamicRegistryGeneration = true;
            peer.DynamicRegistryGeneration = sample.DynamicRegistryGeneration;
            peer.DynamicCaptureCursor = 0;
        }
        // If the registry state count differs from the total count, the method returns false
        // before copying and the cursor stays where it was.
        if (sample.DynamicRegistryStateCount != sample.DynamicTotalCount) return false;
        int emitted;
        int skipped;
        int nextCursor;
        int invalidSourceIndex;
        // The policy copies the next frame of entries from the peer's cursor into its scratch. It
        // reports how many entries were emitted and skipped, the next cursor, and the first
        // invalid source index, which is negative when none was found.
        bool copied = PlayableOnlineDynamicEmissionPolicyV14.TryCopyNextFrame(
            sample.DynamicRegistryStates,
            sample.DynamicRegistryStateCount,
            peer.DynamicCaptureCursor,
            peer.DynamicStateScratch,
            out emitted,
            out nextCursor,
            out skipped,
            out invalidSourceIndex);
        if (skipped > 0)
        {
            // Counts what every pair's budgeted state diff left outside its
            // cadence-due lane, through an incremental ledger the producer
            // advanced (MYSTERE-4398). Never backpressure feedback: the
            // controlled 500-ms pause and count-stall authorities own proven
            // dynamic loss. Cumulative on purpose — per-round readers
            // snapshot it, mirroring the skip warning's own lifecycle below.
            peer.DynamicEntriesSkippedTotal += skipped;
            // The warning needs an invalid source index. It is logged once and re-armed only after
            // a sample that skips nothing.
            if (!peer.DynamicEmissionSkipWarned && invalidSourceIndex >= 0)
            {
                peer.DynamicEmissionSkipWarned = true;
                Debug.LogWarning(
                    "[SOLVEDEXNet] PLAYABLE_DYNAMIC_ENTRY_SKIPPED" +
                    " slot=" + peer.Slot +
                    " serverTick=" + sample.ServerTick +
                    " dynamic=" + sample.DynamicTotalCount +
                    " skipped=" + skipped +
                    " cursor=" + peer.DynamicCaptureCursor +
                    " emitted=" + (copied ? 1 : 0) + " " +
                    PlayableOnlineDynamicFrameProtocolV14.DescribeInvalidState(
                        ref sample.DynamicRegistryStates[invalidSourceIndex],
                        invalidSourceIndex,
                        sample.DynamicRegistryStateCount));
            }
        }
        else
        {
            peer.DynamicEmissionSkipWarned = false;
        }
        // A failed copy, or an emitted count that differs from the sample's DynamicStateCount,
        // rejects the peer for this sample with its committed cursor unchanged.
        if (!copied || emitted != sample.DynamicStateCount) return false;
        // The next cursor is only staged here. DrainSnapshotOutbox commits it after a page reaches
        // this peer.
        peer.PendingDynamicCaptureCursor = nextCursor;
        // The flag is cleared so that only a send made for this sample can set it.
        peer.DynamicSnapshotSentForSample = false;
        return true;
    }
}
