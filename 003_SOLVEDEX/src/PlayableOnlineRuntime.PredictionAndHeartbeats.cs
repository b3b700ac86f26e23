/*
 * Part of the online runtime that covers client prediction, synthetic input, heartbeats and the
 * server tick clock. On the client it reseeds local prediction after a powerup, latches dash
 * presentation from replay, and logs prediction error and frame-budget statistics over rolling
 * windows. It also builds scripted input frames from the tick number, and sends heartbeats at a
 * fixed cadence on both the client and server sides. On the server the tick clock runs either in
 * wall-clock mode through AdvanceServerClock or in fixed-step mode through a
 * BeginServerFixedTick/EndServerFixedTickAndCapture pair. That pair shares the reservation fields,
 * so each Begin must be closed by its End before the next Begin. Per-frame observers turn the
 * accumulated timings and drop counters into budget, stall and starvation logs, then reset their
 * windows.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation.Motor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Re-seeds the client simulation from an authoritative state after a powerup. Any failure sets
    /// powerupPredictionSuspended, and later calls return at the first guard until that flag is
    /// cleared elsewhere.
    /// </summary>
    private void ReseedLocalPredictionAfterPowerup(
        in PlayerMotorState authoritative,
        in PlayableOnlineActionState authoritativeAction,
        in PlayableOnlineActorFrame remoteActor,
        uint snapshotServerTick)
    {
        if (!predictionEnabled || !predictionConfiguredForRound || powerupPredictionSuspended ||
            clientSimulation == null)
            return;
        // If the contamination flags make the restore unsafe, prediction is suspended and the
        // authoritative state is shown as is.
        if (PlayableOnlineSnapshotCausality.ShouldSkipPredictionRestore(
                authoritative.contaminationFlags))
        {
            powerupPredictionSuspended = true;
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_POWERUP_PREDICTION_RESEED_DEFERRED slot=" +
                localSlot + " serverTick=" + snapshotServerTick +
                " reason=input-phase-ambiguous fallback=authoritative");
            return;
        }
        // The remote actor is registered as an obstacle before the state is applied. It only
        // blocks while it is alive.
        clientSimulation.SetDynamicObstacle(remoteActor.Position, remoteActor.ActorState == Actor.ActorState.Alive);
        // The in parameter is read-only, so a copy is taken. Its fixedTick is restamped to the
        // client's own tick, so the seed sits on the client timeline rather than the server's.
        var reseedState = authoritative;
        reseedState.fixedTick = clientTick;
        var transition = clientSimulation.ApplyAuthoritativeState(
            in reseedState, in authoritativeAction, clientTick,
            clientTick, snapshotServerTick);
        // Both an accepted transition and a seeded simulation are required. On failure the
        // simulation is reset, so no partly applied state stays behind.
        if (!transition.accepted || !clientSimulation.IsSeeded)
        {
            powerupPredictionSuspended = true;
            clientSimulation.Reset();
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_POWERUP_PREDICTION_RESEED_FAILED slot=" +
                localSlot + " serverTick=" + snapshotServerTick +
                " fallback=authoritative");
            return;
        }
        // Records the input tick at which prediction resumed, together with the barrier flag, for
        // the other prediction code to consult.
        powerupPredictionReseedBarrierActive = true;
        powerupPredictionReseedInputTick = clientTick;
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_POWERUP_PREDICTION_RESUMED slot=" + localSlot +
            " serverTick=" + snapshotServerTick +
            " reseedTick=" + clientTick);
    }
    /// <summary>
    /// Turns a dash that started during replay into a pending dash presentation stamped with the
    /// current client tick.
    /// </summary>
    private void LatchReplayDashPresentation(
        in PlayableOnlineSimSnapshotResult result)
    {
        if (!result.dashStartedDuringReplay) return;
        // Deduplicates by causal tick, so a replay that re-simulates the same dash does not latch
        // it twice. A causal tick of zero is never treated as a duplicate.
        if (result.replayDashCausalTick != 0 &&
            result.replayDashCausalTick ==
                lastReplayDashLatchedCausalTick) return;
        lastReplayDashLatchedCausalTick = result.replayDashCausalTick;
        pendingPredictedDashPresentation = true;
        pendingPredictedDashTick = clientTick;
        pendingPredictedDashDirection = result.replayDashDirection;
        // The direction counts as valid only when its length is above 0.01, which is sqrMagnitude
        // above 0.0001. A near-zero vector has no usable heading.
        pendingPredictedDashDirectionValid =
            result.replayDashDirection.sqrMagnitude > 0.0001f;
    }
    /// <summary>
    /// Emits one metric line per window of at least 10 s of real time, or at once when forced. It
    /// then clears every counter and starts a new window.
    /// </summary>
    private void MaybeLogPredictionMetric(bool force = false)
    {
        float now = Time.realtimeSinceStartup;
        float elapsed = now - predictionMetricWindowStartedAt;
        if (!force && elapsed < 10f)
            return;
        // With no samples and no tick counts there is nothing to report. The window start is left
        // in place in that case.
        if (predictionErrors.Count == 0 && predictionActiveTicks == 0 &&
            predictionInactiveTicks == 0)
            return;

        float avg = 0f;
        float max = 0f;
        float p95 = 0f;
        // The samples are sorted so that the maximum is the last element and the 95th percentile
        // can be indexed directly.
        if (predictionErrors.Count > 0)
        {
            float[] samples = predictionErrors.ToArray();
            Array.Sort(samples);
            for (int i = 0; i < samples.Length; i++)
                avg += samples[i];
            avg /= samples.Length;
            max = samples[samples.Length - 1];
            // Nearest-rank percentile: index = ceil(n × 0.95) − 1, clamped to the array. For n =
            // 20 the index is 18, the 19th smallest value; for n = 1 it is 0.
            int p95Index = Mathf.Clamp(
                Mathf.CeilToInt(samples.Length * 0.95f) - 1, 0,
                samples.Length - 1);
            p95 = samples[p95Index];
        }
        float rawAvg = 0f;
        float rawMax = 0f;
        float rawP95 = 0f;
        // The same statistics are computed for the raw error samples, which are counted separately
        // from predictionErrors.
        if (predictionRawErrors.Count > 0)
        {
            float[] samples = predictionRawErrors.ToArray();
            Array.Sort(samples);
            for (int i = 0; i < samples.Length; i++)
                rawAvg += samples[i];
            rawAvg /= samples.Length;
            rawMax = samples[samples.Length - 1];
            int rawP95Index = Mathf.Clamp(
                Mathf.CeilToInt(samples.Length * 0.95f) - 1, 0,
                samples.Length - 1);
            rawP95 = samples[rawP95Index];
        }
        // Correction counts are multiplied by this factor to get the per-window rates. Elapsed is
        // floored at 1 ms, so a forced call right at the window start cannot divide by zero.
        float factor = LevelTransitionTimeout / Mathf.Max(elapsed, 0.001f);
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PREDICTION_METRIC slot=" + localSlot +
            " windowSeconds=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) +
            " samples=" + predictionErrors.Count +
            " errorAvg=" + avg.ToString("F4", CultureInfo.InvariantCulture) +
            " errorP95=" + p95.ToString("F4", CultureInfo.InvariantCulture) +
            " errorMax=" + max.ToString("F4", CultureInfo.InvariantCulture) +
            " rawSamples=" + predictionRawErrors.Count +
            " rawErrorAvg=" + rawAvg.ToString("F4", CultureInfo.InvariantCulture) +
            " rawErrorP95=" + rawP95.ToString("F4", CultureInfo.InvariantCulture) +
            " rawErrorMax=" + rawMax.ToString("F4", CultureInfo.InvariantCulture) +
            " silent=" + predictionSilentCorrections +
            " smooth=" + predictionSmoothCorrections +
            " snap=" + predictionSnapCorrections +
            " qualityRejected=" + predictionQualityRejected +
            " silentPerMin=" + (predictionSilentCorrections * factor).ToString("F2", CultureInfo.InvariantCulture) +
            " smoothPerMin=" + (predictionSmoothCorrections * factor).ToString("F2", CultureInfo.InvariantCulture) +
            " snapPerMin=" + (predictionSnapCorrections * factor).ToString("F2", CultureInfo.InvariantCulture) +
            " qualityRejectedPerMin=" + (predictionQualityRejected * factor).ToString("F2", CultureInfo.InvariantCulture) +
            " activeTicks=" + predictionActiveTicks +
            " inactiveTicks=" + predictionInactiveTicks +
            " unconfiguredTicks=" + predictionUnconfiguredTicks +
            " availabilityPct=" + FormatPredictionAvailabilityPct());

        // Every counter and sample list is reset together, so the next line only describes the new
        // window.
        predictionErrors.Clear();
        predictionRawErrors.Clear();
        predictionSilentCorrections = 0;
        predictionSmoothCorrections = 0;
        predictionSnapCorrections = 0;
        predictionQualityRejected = 0;
        predictionActiveTicks = 0;
        predictionInactiveTicks = 0;
        predictionUnconfiguredTicks = 0;
        predictionMetricWindowStartedAt = now;
    }
    /// <summary>
    /// Active ticks as a share of active plus inactive ticks; unconfigured ticks are left out of
    /// the base. For example, 30 active and 10 inactive give "75.00". When both are zero it returns
    /// "n/a" instead of dividing by zero.
    /// </summary>
    private string FormatPredictionAvailabilityPct()
    {
        int available = predictionActiveTicks + predictionInactiveTicks;
        if (available == 0)
            return "n/a";
        float pct = 100f * predictionActiveTicks / available;
        return pct.ToString("F2", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Formats with the invariant culture, so the decimal point is always a dot and the comma stays
    /// an unambiguous separator. For example, (1.5, −2) gives "1.500,-2.000".
    /// </summary>
    private static string FormatVector(Vector2 value)
    {
        return value.x.ToString("F3", CultureInfo.InvariantCulture) + "," +
               value.y.ToString("F3", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Builds scripted input from the tick and the slot alone, so both peers can produce the same
    /// frame deterministically. Button bit 1 is dash, as in BuildDiscProofFrame.
    /// </summary>
    private static NetProtocol.InputFrame BuildSyntheticFrame(
        uint tick,
        int slot)
    {
        // Four legal movement quarters, one second each.
        uint phase = ((tick - 1u) / 60u + (uint)slot) % 4u;
        Vector2 move;
        switch (phase)
        {
            case 0:
                move = Vector2.right;
                break;
            case 1:
                move = Vector2.up;
                break;
            case 2:
                move = Vector2.left;
                break;
            default:
                move = Vector2.down;
                break;
        }

        NetProtocol.InputFrame frame = new NetProtocol.InputFrame
        {
            moveX = NetProtocol.QuantizeAxis(move.x),
            moveY = NetProtocol.QuantizeAxis(move.y),
            buttons = 0
        };

        // Each slot dashes once per 240-tick cycle at a different offset. For example, slot 0
        // dashes on ticks 30, 270 and 510, and slot 1 on ticks 90 and 330.
        uint dashSecond = slot == 0 ? 30u : 90u;
        if ((tick % 240u) == dashSecond)
            frame.buttons |= 1;

        return frame;
    }
    /// <summary>
    /// Lays the combat pattern over the movement and dash frame. Attack is bit 2, throw-released is
    /// bit 4 and throw-held is bit 8.
    /// </summary>
    private static NetProtocol.InputFrame BuildSyntheticCombatFrame(
        uint tick,
        int slot)
    {
        NetProtocol.InputFrame frame = BuildSyntheticFrame(tick, slot);
        PlayableSyntheticCombatInputSample combat =
            PlayableSyntheticCombatInputPattern.Sample(tick, slot);
        if (combat.AttackPressed)
            frame.buttons |= 2;
        if (combat.ThrowHeld)
            frame.buttons |= 8;
        if (combat.ThrowReleased)
            frame.buttons |= 4;
        return frame;
    }
    /// <summary>
    /// Builds proof input that can aim from the latest snapshot positions. The peer is read at
    /// index 1 − slot, so slot must be 0 or 1.
    /// </summary>
    private NetProtocol.InputFrame BuildDiscProofFrame(uint tick, int slot)
    {
        // Without a snapshot both actors are default frames, and hasVisual = false is passed so
        // the pattern can tell their zero positions apart from real ones.
        bool hasVisual = hasLatestSnapshot;
        PlayableOnlineActorFrame self = hasVisual
            ? latestSnapshotActors[slot]
            : default(PlayableOnlineActorFrame);
        PlayableOnlineActorFrame remote = hasVisual
            ? latestSnapshotActors[1 - slot]
            : default(PlayableOnlineActorFrame);
        PlayableDiscProofInputSample sample =
            PlayableDiscProofInputPattern.Sample(
                tick, slot, hasVisual,
                self.Position.x, self.Position.y,
                remote.Position.x, remote.Position.y);

        NetProtocol.InputFrame frame = new NetProtocol.InputFrame
        {
            moveX = NetProtocol.QuantizeAxis(sample.MoveX),
            moveY = NetProtocol.QuantizeAxis(sample.MoveY),
            buttons = 0
        };
        if (sample.DashPressed)
            frame.buttons |= 1;
        if (sample.AttackPressed)
        {
            frame.buttons |= 2;
            // Attack and throw are logged per tick only under verbose network logging, to keep the
            // normal logs free of per-input noise.
            if (NetMode.VerboseNetworkLogging)
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_ATTACK_INPUT_SENT slot=" +
                    slot + " inputTick=" + tick +
                    " cycle=" + sample.Cycle);
            }
        }
        if (sample.ThrowHeld)
            frame.buttons |= 8;
        if (sample.ThrowReleased)
        {
            frame.buttons |= 4;
            if (NetMode.VerboseNetworkLogging)
            {
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_THROW_INPUT_SENT slot=" + slot +
                    " inputTick=" + tick +
                    " cycle=" + sample.Cycle +
                    " aimMode=" + sample.AimMode +
                    " move=" +
                    NetProtocol.DequantizeAxis(frame.moveX).ToString(
                        "0.000", CultureInfo.InvariantCulture) + "," +
                    NetProtocol.DequantizeAxis(frame.moveY).ToString(
                        "0.000", CultureInfo.InvariantCulture));
            }
        }
        return frame;
    }
    /// <summary>
    /// Lowers the reliable resend rate for a paused peer's connection. The flag only becomes true
    /// when the transport accepted the change, so a call that was not applied can be retried later.
    /// </summary>
    private void ReducePausedPeerTraffic(ServerPeer peer)
    {
        if (peer == null || peer.PausedTrafficReduced || transport == null ||
            !transport.IsCreated)
            return;
        bool applied = transport.TrySetPausedReliableResendTime(
            peer.Connection, PausedReliableResendMs);
        peer.PausedTrafficReduced = applied;
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PAUSED_TRAFFIC_REDUCED slot=" + peer.Slot +
            " reliableResendMs=" + PausedReliableResendMs +
            " applied=" + (applied ? 1 : 0) +
            " heartbeats=coupes snapshots=coupes");
    }
    /// <summary>
    /// Undoes ReducePausedPeerTraffic. The flag is cleared before the restore is attempted, so a
    /// restore that reports failure is not retried through this method.
    /// </summary>
    private void RestorePausedPeerTraffic(ServerPeer peer)
    {
        if (peer == null || !peer.PausedTrafficReduced || transport == null ||
            !transport.IsCreated)
            return;
        peer.PausedTrafficReduced = false;
        bool restored = transport.TryRestoreReliableResendTimes(
            peer.Connection);
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_PAUSED_TRAFFIC_RESTORED slot=" + peer.Slot +
            " restored=" + (restored ? 1 : 0));
    }
    /// <summary>
    /// Sends one heartbeat to each live, unpaused peer whenever the scheduler reports at least one
    /// emission for this frame. The leftover time is carried across frames in
    /// serverHeartbeatAccumulator.
    /// </summary>
    private void SendServerHeartbeatsAtCadence(ref bool sendPending)
    {
        var schedule = PlayableOnlineElapsedCadenceScheduler.Schedule(
            serverHeartbeatAccumulator,
            Time.unscaledDeltaTime,
            0.25,
            1);
        serverHeartbeatAccumulator = (float)schedule.RemainingSeconds;
        if (schedule.EmissionCount == 0)
            return;

        double now = Time.realtimeSinceStartupAsDouble;
        for (int i = 0; i < serverPeers.Length; i++)
        {
            ServerPeer peer = serverPeers[i];
            // Peers that do not accept runtime traffic, or whose seat is paused, get no heartbeat.
            // This matches the paused traffic reduction above.
            if (!AcceptsRuntimeTraffic(peer) ||
                peer.Presence == OnlineSeatPresence.Paused)
                continue;

            // Checked before the increment, so the sequence can never wrap to 0. Running out is a
            // hard error rather than a silent reuse.
            if (peer.HeartbeatSequence == uint.MaxValue)
                throw new InvalidOperationException(
                    "server-heartbeat-sequence-exhausted");
            uint sequence = ++peer.HeartbeatSequence;
            // A failed send skips only that peer. Its sequence number is used up but not recorded
            // in telemetry.
            if (!TrySendBestEffortControl(
                    peer.Connection,
                    ControlMessage.ServerHeartbeat,
                    sequence,
                    peer.Telemetry,
                    peer.Slot,
                    "server-heartbeat"))
                continue;
            // The send time is recorded against the sequence number. sendPending tells the caller
            // that there is outgoing data to flush.
            peer.Telemetry.RecordHeartbeatSent(sequence, now);
            sendPending = true;
        }
    }
    // Plancher de silence benché, résolu une seule fois (cf. OnlineBenchLevers).
    // 0 hors bench : la timeout de production inchangée s'applique intégralement,
    // sans aucune lecture par pulsation pour le chemin normal.
    private static double? benchSilenceFloorResolu;
    /// <summary>
    /// Resolved on first read and cached in the static field. Every later read, from any instance,
    /// returns the same value.
    /// </summary>
    private static double BenchSilenceFloorSeconds
    {
        get
        {
            if (!benchSilenceFloorResolu.HasValue)
                benchSilenceFloorResolu = OnlineBenchLevers.ResolveSeconds(
                    "SOLVEDEX_BENCH_CLIENT_SILENCE_S", 0f,
                    nameof(PlayableOnlineRuntime));
            return benchSilenceFloorResolu.Value;
        }
    }
    /// <summary>
    /// The effective timeout is the larger of the production timeout and the bench floor. For
    /// example, a production value of 8 s with a floor of 20 s gives 20 s; with the floor at 0 the
    /// production value passes through unchanged.
    /// </summary>
    private static double ResolveEffectivePeerTimeoutSeconds(
        PlayableOnlinePeerTelemetry telemetry,
        bool runtimeTrafficObserved,
        bool awaitingTransition,
        bool awaitingRoundTransition)
    {
        double productionTimeout = ResolveProductionPeerTimeoutSeconds(
            telemetry, runtimeTrafficObserved,
            awaitingTransition, awaitingRoundTransition);
        return productionTimeout < BenchSilenceFloorSeconds
            ? BenchSilenceFloorSeconds : productionTimeout;
    }
    /// <summary>
    /// Picks the timeout in priority order: a level transition gives 60 s; no runtime traffic seen
    /// yet gives 30 s; otherwise an adaptive value from RTT telemetry, raised to the
    /// round-transition floor while a round transition is pending. Telemetry is only read after
    /// both early returns.
    /// </summary>
    private static double ResolveProductionPeerTimeoutSeconds(
        PlayableOnlinePeerTelemetry telemetry,
        bool runtimeTrafficObserved,
        bool awaitingTransition,
        bool awaitingRoundTransition)
    {
        if (awaitingTransition)
            return 60d;
        if (!runtimeTrafficObserved)
            return 30d;

        double adaptive = PlayableOnlinePeerLivenessPolicy.ResolveTimeoutSeconds(
            telemetry.RttSamples,
            telemetry.SmoothedRttMilliseconds,
            telemetry.RttVariationMilliseconds);
        return awaitingRoundTransition
            ? PlayableOnlineTransitionLivenessPolicy.ApplyRoundTransitionFloor(adaptive)
            : adaptive;
    }
    /// <summary>
    /// Client-side counterpart of the server heartbeat, sent to the server connection on the same
    /// cadence arguments.
    /// </summary>
    private void SendHeartbeatAtCadence(ref bool sendPending)
    {
        var schedule = PlayableOnlineElapsedCadenceScheduler.Schedule(
            heartbeatAccumulator,
            Time.unscaledDeltaTime,
            0.25,
            1);
        heartbeatAccumulator = (float)schedule.RemainingSeconds;
        if (schedule.EmissionCount == 0)
            return;

        // The sequence is incremented before the send, so a failed send still consumes a sequence
        // number and the next heartbeat skips it.
        heartbeatSequence++;
        if (!TrySendBestEffortControl(
                serverConnection,
                ControlMessage.Heartbeat,
                heartbeatSequence,
                clientTelemetry,
                localSlot,
                "heartbeat"))
            return;
        // clientTelemetry may be null here; only the recording is skipped in that case.
        if (clientTelemetry != null)
        {
            clientTelemetry.RecordHeartbeatSent(
                heartbeatSequence,
                Time.realtimeSinceStartupAsDouble);
        }
        sendPending = true;
    }
    /// <summary>
    /// Wall-clock driver for the server tick. It drains every tick the clock has reserved for this
    /// frame, up to MaximumWallClockTicksPerFrame, and reports any surplus as starvation.
    /// </summary>
    private void AdvanceServerClock()
    {
        bool fixedStepDriven = IsServerTickFixedStepDriven();
        var schedule = serverTickClock.ScheduleWallClockFrame(
            fixedStepDriven,
            Time.unscaledDeltaTime,
            MaximumWallClockTicksPerFrame);
        PlayableOnlineServerTickReservation reservation;
        while (serverTickClock.TryTakeWallClockTick(out reservation))
        {
            // Order per tick: announce the reservation to trace and replay, then set serverTick so
            // the snapshot captures the reserved tick, then close trace and replay for that tick.
            MatchTraceTickReserved(reservation.ServerTick, true);
            ReplayTickReserved(reservation.ServerTick);
            serverTick = reservation.ServerTick;
            if (reservation.EmitSnapshot)
                CaptureSnapshotForCurrentTick();
            MatchTraceWallClockTick();
            ReplayStateAtTick(true);
        }
        // Ticks beyond the per-frame cap are dropped rather than carried over, and their pending
        // time is logged.
        if (schedule.DroppedTicks > 0)
        {
            LogTickStarvation(
                "server",
                (float)schedule.DroppedPendingSeconds);
        }
    }

    /// <summary>
    /// Runs once per frame. It diffs the outbox's cumulative drop counter against the last observed
    /// value to get this frame's dropped snapshot samples.
    /// </summary>
    private void ObserveServerSimulationClockFrame()
    {
        long cumulativeSamples = serverSnapshotOutbox.DroppedSamples;
        long sampleDelta = cumulativeSamples -
                           lastObservedSnapshotSamplesDropped;
        // A negative delta means the cumulative counter went backwards. A delta above int.MaxValue
        // could not be cast safely. Both cases throw.
        if (sampleDelta < 0 || sampleDelta > int.MaxValue)
            throw new InvalidOperationException(
                "snapshot-sample-drop-ledger-invalid");
        int droppedSamplesThisFrame = (int)sampleDelta;
        bool fixedStepDriven = IsServerTickFixedStepDriven();

        // In fixed-step mode the tracker reconciles frame time, fixed delta and the number of
        // fixed steps that ran. In wall-clock mode only sample drops are reported.
        if (simulationClockTracker.Active)
        {
            var ledger = simulationClockTracker.ObserveFrame(
                Time.unscaledDeltaTime,
                Time.fixedDeltaTime,
                Time.maximumDeltaTime,
                serverFixedStepsSinceLastUpdate,
                droppedSamplesThisFrame);
            if (ledger.HasDiscontinuity)
            {
                float unscaledNow = Time.unscaledTime;
                // Discontinuity logs are limited to one per second of unscaled time. The count of
                // suppressed entries is passed along with the next line that gets through.
                if (unscaledNow - lastClockLedgerLogTime >= 1f)
                {
                    LogSimulationClockFrame(
                        in ledger, suppressedClockLedgerLogs);
                    lastClockLedgerLogTime = unscaledNow;
                    suppressedClockLedgerLogs = 0;
                }
                else
                {
                    suppressedClockLedgerLogs++;
                }
            }
        }
        else if (droppedSamplesThisFrame > 0)
        {
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_SNAPSHOT_SAMPLE_DROP mode=wall-clock droppedSamples=" +
                droppedSamplesThisFrame +
                " totalDroppedSamples=" + cumulativeSamples +
                " frame=" + Time.frameCount);
        }

        // Activity is set after observing, so it applies to the next frame. The per-frame
        // fixed-step count and the drop baseline are reset for the same reason.
        simulationClockTracker.SetActive(fixedStepDriven);
        serverFixedStepsSinceLastUpdate = 0;
        lastObservedSnapshotSamplesDropped = cumulativeSamples;
    }

    /// <summary>
    /// Client frame-rate report, active only while the client frame cap is armed. A start timestamp
    /// of 0 marks a window that has not begun yet.
    /// </summary>
    private void ObserveClientFrameBudget()
    {
        if (!PlayableOnlineClientFrameCap.Armed)
            return;
        if (Time.unscaledDeltaTime > clientFrameBudgetMaximumDeltaSeconds)
            clientFrameBudgetMaximumDeltaSeconds = Time.unscaledDeltaTime;
        // Any single frame above 500 ms is logged as a stall on its own, separately from the
        // averaged report.
        if (Time.unscaledDeltaTime > 0.5f)
        {
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_CLIENT_FRAME_STALL stallMs=" +
                (Time.unscaledDeltaTime * 1000f).ToString(
                    "F1", CultureInfo.InvariantCulture) +
                " slot=" + localSlot +
                " frame=" + Time.frameCount);
        }
        long now = Stopwatch.GetTimestamp();
        // The first armed frame only opens the window and is not counted.
        if (clientFrameBudgetWindowStartTimestamp == 0L)
        {
            clientFrameBudgetWindowStartTimestamp = now;
            return;
        }
        clientFrameBudgetFrames++;
        double elapsedSeconds =
            (now - clientFrameBudgetWindowStartTimestamp) /
            (double)Stopwatch.Frequency;
        // Reports once at least 5 s have passed. For example, 300 frames over 5.0 s give fps 60.0
        // and frameMs 16.67. The window field prints the nominal 5.0 s, while fps and frameMs use
        // the measured time.
        if (elapsedSeconds < 5.0 || clientFrameBudgetFrames <= 0)
            return;
        double frameMs = elapsedSeconds * 1000.0 / clientFrameBudgetFrames;
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_CLIENT_FRAME_BUDGET" +
            " fps=" + (clientFrameBudgetFrames / elapsedSeconds).ToString("F1", CultureInfo.InvariantCulture) +
            " frameMs=" + frameMs.ToString("F2", CultureInfo.InvariantCulture) +
            " maxFrameMs=" + (clientFrameBudgetMaximumDeltaSeconds * 1000f).ToString("F1", CultureInfo.InvariantCulture) +
            " cap=" + (PlayableOnlineClientFrameCap.CapApplied
                ? PlayableOnlineClientFrameCap.Cap.ToString(CultureInfo.InvariantCulture)
                : "uncapped") +
            " slot=" + localSlot +
            " window=" + 5.0f.ToString("F1", CultureInfo.InvariantCulture));
        clientFrameBudgetWindowStartTimestamp = now;
        clientFrameBudgetFrames = 0;
        clientFrameBudgetMaximumDeltaSeconds = 0f;
    }

    /// <summary>
    /// Server frame report that also splits each frame's time into fixed-step work and the rest. On
    /// the first frame it logs a boot-phase line and only opens the window.
    /// </summary>
    private void ObserveServerFrameBudget()
    {
        if (Time.unscaledDeltaTime > frameBudgetMaximumDeltaSeconds)
            frameBudgetMaximumDeltaSeconds = Time.unscaledDeltaTime;
        bool premiereFrameObservee = frameBudgetWindowStartTimestamp == 0L;
        if (premiereFrameObservee)
        {
            UnityEngine.Debug.Log("[SOLVEDEXNet] BOOT_PHASE name=first-server-frame tMs=" +
                (Time.unscaledDeltaTime * 1000f).ToString("F1", CultureInfo.InvariantCulture));
        }
        // The per-frame fixed-step accumulator is read and zeroed each frame, so the network
        // recorder sees only this frame's share. frameBudgetFixedAccumulated keeps the sum for the
        // whole window.
        double fixedMilliseconds = networkFrameFixedAccumulated / (double)Stopwatch.Frequency;
        networkFrameFixedAccumulated = 0L;
        // The recorder skips the first frame, whose delta covers startup.
        if (!premiereFrameObservee && serverNetworkRecorder != null)
        {
            serverNetworkRecorder.ObserveFrame(
                Time.unscaledDeltaTime, fixedMilliseconds, IsServerTickFixedStepDriven());
            if (EstUnGelDeGameplay(false, Time.unscaledDeltaTime)) serverNetworkRecorder.ObserveStall();
        }
        if (EstUnGelDeGameplay(premiereFrameObservee, Time.unscaledDeltaTime))
        {
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_SERVER_FRAME_STALL stallMs=" +
                (Time.unscaledDeltaTime * 1000f).ToString("F1",
                    CultureInfo.InvariantCulture) +
                " gameState=" + previousGameState +
                " round=" + previousRoundNumber +
                " phase=" + RuntimePhaseLabel() +
                " connectedMask=" + UnvalidatedConnectedSlotMask() +
                " levelEpoch=" + levelEpoch);
        }
        long now = Stopwatch.GetTimestamp();
        if (premiereFrameObservee)
        {
            frameBudgetWindowStartTimestamp = now;
            return;
        }
        frameBudgetFrames++;
        double elapsedSeconds = (now - frameBudgetWindowStartTimestamp) /
            (double)Stopwatch.Frequency;
        if (elapsedSeconds < 5.0 || frameBudgetFrames <= 0)
            return;

        // fixedMs is averaged per frame. restMs is the average frame time minus that average,
        // which is the non-fixed-step cost. reliableDeferrals is the change in the global counter
        // since the window opened.
        double fixedMs = (double)frameBudgetFixedAccumulated * 1000d / Stopwatch.Frequency;
        double frameMs = elapsedSeconds * 1000.0 / frameBudgetFrames;
        double fixedAverageMs = fixedMs / frameBudgetFrames;
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_SERVER_FRAME_BUDGET" +
            " fps=" + (frameBudgetFrames / elapsedSeconds).ToString("F1", CultureInfo.InvariantCulture) +
            " frameMs=" + frameMs.ToString("F2", CultureInfo.InvariantCulture) +
            " maxFrameMs=" + (frameBudgetMaximumDeltaSeconds * 1000f).ToString("F1", CultureInfo.InvariantCulture) +
            " fixedMs=" + fixedAverageMs.ToString("F2", CultureInfo.InvariantCulture) +
            " restMs=" + (frameMs - fixedAverageMs).ToString("F2", CultureInfo.InvariantCulture) +
            " ticksPerFrame=" + ((double)frameBudgetTicks / frameBudgetFrames).ToString("F2", CultureInfo.InvariantCulture) +
            " reliableDeferrals=" +
                (ReliableTransitionSendDeferrals - frameBudgetReliableDeferralsAtWindowStart)
                    .ToString(CultureInfo.InvariantCulture) +
            " reliableDeferralsTotal=" + ReliableTransitionSendDeferrals
                .ToString(CultureInfo.InvariantCulture) +
            " window=" + elapsedSeconds.ToString("F1", CultureInfo.InvariantCulture));
        frameBudgetReliableDeferralsAtWindowStart = ReliableTransitionSendDeferrals;
        frameBudgetWindowStartTimestamp = now;
        frameBudgetFixedAccumulated = 0L;
        frameBudgetFrames = 0;
        frameBudgetTicks = 0;
        frameBudgetMaximumDeltaSeconds = 0f;
    }

    /// <summary>
    /// A gameplay stall is any frame longer than 500 ms, except the first observed frame, which is
    /// reported as a boot phase instead.
    /// </summary>
    private static bool EstUnGelDeGameplay(
        bool premiereFrameObservee, float unscaledDeltaSeconds)
    {
        return !premiereFrameObservee && unscaledDeltaSeconds > 0.5f;
    }

    /// <summary>
    /// Starts one fixed step. It first pumps the transport and drains incoming messages, so
    /// anything received is processed before the tick is reserved. It flushes only if draining
    /// queued a send.
    /// </summary>
    private void BeginServerFixedTick()
    {
        if (transport != null && transport.IsCreated)
        {
            bool receiveSent = false;
            transport.Pump();
            DrainServer(ref receiveSent);
            if (receiveSent)
                transport.FlushSend();
        }
        // The timestamp is taken whether or not a tick is reserved. EndServerFixedTickAndCapture
        // only consumes it when a reservation exists.
        frameBudgetFixedTimestamp = Stopwatch.GetTimestamp();
        bool fixedStepDriven = IsServerTickFixedStepDriven();
        simulationClockTracker.SetActive(fixedStepDriven);
        PlayableOnlineServerTickReservation reservation;
        if (!serverTickClock.TryReserveFixedStep(
                fixedStepDriven, out reservation))
            return;
        // A second Begin without an End means the pairing broke. The runtime is failed rather than
        // overwriting the reserved tick.
        if (serverFixedTickReserved)
        {
            FailRuntime("fixed-tick-begin-before-end");
            return;
        }
        serverFixedTickReserved = true;
        serverFixedTickSnapshotDue = reservation.EmitSnapshot;
        reservedServerFixedTick = reservation.ServerTick;
        MatchTraceTickReserved(reservation.ServerTick, false);
        ReplayTickReserved(reservation.ServerTick);
        serverTick = reservation.ServerTick;
        if (botBrainDriver != null)
        {
            // Allocation and time are measured around the bot step so the cost window can report
            // both per decision batch.
            long allocatedBefore = System.GC.GetAllocatedBytesForCurrentThread();
            long costBefore = Stopwatch.GetTimestamp();
            // Une frame peut rendre avant tout passage en temps fixe. Certains
            // comportements de mise à jour lisent alors la présentation plutôt
            // que la pose de tick canonique : la source authentifiée est étendue
            // à tous les corps automatiques avant la planification et restituée
            // aussitôt après, sans changer la correction temporelle des humains.
            if (appliedPersonaSeatMask != 0)
                InterpolatedTransform.RestaurerToutesLEtatFixe();
            // Bot decisions are made after serverTick is set, so they see the newly reserved tick.
            int botDecisions = botBrainDriver.TickAll(serverTick);
            ObserverLesEmotesDesFauxProfils();
            // Only steps that made at least one decision are recorded. When Record returns true,
            // the window is flushed with the "minute" trigger.
            if (botDecisions > 0 && botBrainCostWindow != null)
            {
                double elapsedMicros = (Stopwatch.GetTimestamp() - costBefore) *
                    1000000.0 / Stopwatch.Frequency;
                if (botBrainCostWindow.Record(
                        elapsedMicros,
                        System.GC.GetAllocatedBytesForCurrentThread() -
                        allocatedBefore))
                    FlushBotBrainCost("minute");
            }
        }
    }
    /// <summary>
    /// Writes the cost row only when the window produces one. The occupied seat count comes from
    /// the applied persona seat mask.
    /// </summary>
    private void FlushBotBrainCost(string trigger)
    {
        string logRow;
        if (botBrainCostWindow != null && botBrainDriver != null &&
            botBrainCostWindow.TryFlush(
                trigger,
                SOLVEDEX.Net.Skeleton.OnlineSessionPolicy.CountOccupiedSlots(
                    appliedPersonaSeatMask),
                out logRow))
            UnityEngine.Debug.Log(logRow);
    }

    /// <summary>
    /// Applies a seat profile through the game manager and attaches the resulting brain. A null
    /// profile array or an out-of-range slot falls back to the default profile.
    /// </summary>
    private void ApplyPersonaSeatProfile(GameManager gameManager, int slot)
    {
        BotSeatProfile profile = personaSeatProfiles != null &&
                                  slot >= 0 &&
                                  slot < personaSeatProfiles.Length
            ? personaSeatProfiles[slot]
            : default(BotSeatProfile);
        IBotBrain brain;
        // When the profile cannot be applied, only an error is logged and the session carries on
        // without attaching a brain.
        if (!gameManager.TryApplyPlayableOnlineBotSeatProfile(
                slot, in profile, out brain) || brain == null)
        {
            UnityEngine.Debug.LogError(
                "[SOLVEDEXNet] PERSONA_SEAT_PROFILE_NOT_APPLIED seat=" + slot +
                " action=bot-medium-a-l-image session=continuing");
            return;
        }
        if (botBrainDriver == null) return;
        // A different brain already on the slot is detached before the new one is attached. The
        // same instance is attached again without a detach.
        if (botBrainDriver.HasBrain(slot) &&
            !ReferenceEquals(botBrainDriver.BrainAt(slot), brain))
        {
            botBrainDriver.Detach(slot);
        }
        botBrainDriver.Attach(slot, brain, profile);
    }

    /// <summary>
    /// Closes the step opened by BeginServerFixedTick. It does nothing when no tick was reserved.
    /// </summary>
    private void EndServerFixedTickAndCapture()
    {
        if (!serverFixedTickReserved)
            return;
        // serverTick must not change between Begin and End. If it did, the runtime is failed and
        // the reservation cleared, so the next Begin is not blocked.
        if (serverTick != reservedServerFixedTick)
        {
            FailRuntime("fixed-tick-changed-before-capture");
            serverFixedTickReserved = false;
            return;
        }
        // Guards the cast-free increment below against wrapping past int.MaxValue.
        if (serverFixedStepsSinceLastUpdate == int.MaxValue)
            throw new InvalidOperationException(
                "fixed-step-frame-count-exhausted");
        long frameBudgetNow = Stopwatch.GetTimestamp();
        // The step's elapsed time feeds both the 5 s budget window and the per-frame network
        // accumulator.
        long elapsed = frameBudgetNow - frameBudgetFixedTimestamp;
        frameBudgetFixedAccumulated += elapsed;
        networkFrameFixedAccumulated += elapsed;
        frameBudgetTicks++;
        serverFixedStepsSinceLastUpdate++;
        // The reservation flags are cleared before capture. Capture, trace and replay then run in
        // the same order as in wall-clock mode.
        bool emitSnapshot = serverFixedTickSnapshotDue;
        serverFixedTickReserved = false;
        serverFixedTickSnapshotDue = false;
        if (emitSnapshot)
            CaptureSnapshotForCurrentTick();
        MatchTraceFixedTickEnd();
        ReplayStateAtTick(false);
    }
    private static bool IsServerTickFixedStepDriven()
    {
        // A zero scale is a hard stop of authoritative simulation.
        return Time.timeScale > 0f && IsAuthoritativeSimulationClockActive();
    }
    /// <summary>
    /// Without a GameManager instance there is no authoritative clock, so fixed-step driving is
    /// off.
    /// </summary>
    private static bool IsAuthoritativeSimulationClockActive()
    {
        if (!GameManager.InstanceExists)
            return false;
        return IsAuthoritativeSimulationState(GameManager.Instance.gameState);
    }
    /// <summary>
    /// Only Playing and TransitionIn advance authoritative simulation; every other state leaves the
    /// wall clock in charge.
    /// </summary>
    private static bool IsAuthoritativeSimulationState(
        GameManager.GameState state)
    {
        return state == GameManager.GameState.Playing ||
               state == GameManager.GameState.TransitionIn;
    }
    /// <summary>
    /// Converts pending time into dropped 60 Hz ticks, with at least one counted. For example, 0.04
    /// s gives floor(2.4) = 2, and 0.01 s gives floor(0.6) = 0, raised to 1. Both global counters
    /// are updated, and the liveness thresholds for that side are logged as well.
    /// </summary>
    private int LogTickStarvation(string side, float pendingSeconds)
    {
        int droppedTicks = Mathf.Max(
            1,
            Mathf.FloorToInt(pendingSeconds / (1f / 60f)));
        TickStarvationEvents++;
        TicksDropped += droppedTicks;
        UnityEngine.Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_TICK_STARVATION side=" + side +
            " pendingSeconds=" + pendingSeconds.ToString("F6", CultureInfo.InvariantCulture) +
            " droppedTicks=" + droppedTicks +
            " frame=" + Time.frameCount);
        LogLivenessThresholds(side);
        return droppedTicks;
    }
}
