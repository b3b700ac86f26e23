using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation.Motor;
using glTFast;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using Unity.Networking.Transport.Utilities;
using System;
using System.IO.Compression;
using System.Globalization;
using System.Runtime.ExceptionServices;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SOLVEDEX.Online;
#if UNITY_EDITOR
using UnityEditor;
#endif

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    private static bool IsValidMotorState(in PlayerMotorState state)
    {
        float rotationNorm = state.rotation.x * state.rotation.x +
                             state.rotation.y * state.rotation.y +
                             state.rotation.z * state.rotation.z +
                             state.rotation.w * state.rotation.w;
        return state.HasFiniteCoreValues() &&
               (int)state.actorState >= 0 &&
               (int)state.actorState <= 2 &&
               state.timeScaler > 0f &&
               rotationNorm > HeartbeatInterval &&
               rotationNorm < 4f &&
               ((int)state.contaminationFlags & unchecked((int)0xF8000000)) == 0;
    }

    private void WriteEventPayload(ref DataStreamWriter writer, in PlayableOnlineEventFrame evt)
    {
        PlayableOnlineEventProtocolV11.Write(ref writer, in evt, ActorCount);
    }

    private PlayableOnlineEventFrame ReadEventPayload(ref DataStreamReader reader)
    {
        return PlayableOnlineEventProtocolV11.Read(ref reader, ActorCount);
    }

    private void ReadSnapshot(ref DataStreamReader reader)
    {
        if (clientRejoinMode && !clientRejoinSeated)
        {
            ClientSnapshotsDiscardedBeforeHandback++;
            if (!clientSnapshotBeforeHandbackWarned)
            {
                clientSnapshotBeforeHandbackWarned = true;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_SNAPSHOT_BEFORE_HANDBACK slot=" +
                          localSlot +
                          " bytes=" +
                          reader.Length +
                          " phase=" +
                          OnlineRejoinClientPolicy.Label(ClientRejoinPhase) +
                          " action=jete-sans-echec-hors-des-30");
            }
            return;
        }
        double receiveStopwatch = Time.realtimeSinceStartupAsDouble;
        int packetBytes = reader.Length;
        clientNetworkRecorder?.ObserveSnapshotBytes(packetBytes, receiveStopwatch);
        var envelope = default(PlayableOnlineSnapshotWireFrameV28);
        var reject = default(PlayableOnlineSnapshotRejectV28);
        if (!PlayableOnlineSnapshotWireV28.TryRead(
                ref reader,
                ActorCount,
                localSlot,
                clientSnapshotReadBuffers,
                ref envelope,
                ref reject))
        {
            RejectClientSnapshot(reject, packetBytes, 0u, 0u);
            return;
        }
        uint snapshotTick = envelope.SnapshotTick;
        uint snapshotSequence = envelope.SnapshotSequence;
        uint serverTick = envelope.ServerTick;
        uint criticalWatermark = envelope.CriticalWatermark;
        uint compatibilityEventWatermark = criticalWatermark;
        if (clientTelemetry != null)
        {
            clientTelemetry.ObserveSnapshotSequence(snapshotSequence);
        }
        clientQualityWindow?.ObserveSnapshotSequence(snapshotSequence, receiveStopwatch);
        SnapshotBytesReceived += packetBytes;
        if (packetBytes > SnapshotLargestPacketBytes)
        {
            SnapshotLargestPacketBytes = packetBytes;
        }
        GameManager.GameState state = (GameManager.GameState)envelope.GameState;
        PlayerMotorState selfMotor = envelope.SelfMotorState;
        var selfAction = envelope.SelfActionState;
        if (snapshotTick < lastSnapshotTick ||
            !PlayableOnlineSnapshotProtocolV13.IsStrictlyAfter(snapshotSequence, lastSnapshotSequence) ||
            (hasLatestSnapshot &&
             (serverTick < latestSnapshotServerTick ||
              criticalWatermark < latestSnapshotCriticalEventId)) ||
            (snapshotTick == lastSnapshotTick && envelope.DiscPageStart == 0) ||
            (hasReceivedMotorInputTick && IsTickAfter(lastReceivedMotorInputTick, selfMotor.fixedTick)))
        {
            string monotonicCause = snapshotTick < lastSnapshotTick ? "snapshotTick-recule"
                : !PlayableOnlineSnapshotProtocolV13.IsStrictlyAfter(snapshotSequence, lastSnapshotSequence)
                    ? "sequence-non-strictement-posterieure"
                : hasLatestSnapshot && serverTick < latestSnapshotServerTick
                    ? "serverTick-recule"
                : hasLatestSnapshot && criticalWatermark < latestSnapshotCriticalEventId
                    ? "latestCriticalEventId-recule"
                : snapshotTick == lastSnapshotTick && envelope.DiscPageStart == 0
                    ? "page-0-rejouee"
                    : "fixedTick-recule";
            throw new InvalidOperationException(
                "snapshot-order-regression : cause=" + monotonicCause +
                " snapshotTick=" + snapshotTick +
                " lastSnapshotTick=" + lastSnapshotTick +
                " sequence=" + snapshotSequence +
                " lastSequence=" + lastSnapshotSequence +
                " serverTick=" + serverTick +
                " lastServerTick=" + latestSnapshotServerTick +
                " latestCriticalEventId=" + criticalWatermark +
                " lastLatestCriticalEventId=" + latestSnapshotCriticalEventId +
                " fixedTick=" + selfMotor.fixedTick +
                " lastFixedTick=" + lastReceivedMotorInputTick +
                " actorCount=" + ActorCount);
        }
        var classification = clientSnapshotReception.Classify(
            envelope.HasMatchBlock,
            envelope.SelfExact,
            clientExactSelfRequired);
        if (classification != PlayableOnlineSnapshotReceptionVerdictV28.AcceptComplete)
        {
            DiscardClientSnapshotAwaiting(classification, snapshotTick, snapshotSequence);
            return;
        }
        var acceptedMatch = PlayableOnlineSnapshotReceptionV28.ResolvePublishedMatchBlock(
            ref envelope,
            clientSnapshotReception.RetainedRoundNumber,
            clientSnapshotReception.RetainedWinnerSlot);
        int actorCount = ActorCount;
        var actorFrames = clientActorFrameScratch;
        for (int i = 0; i < actorCount; i++)
        {
            actorFrames[i] = ToActorFrame(i, in envelope.Actors[i],
                i == localSlot ? envelope.SelfAckedInputTick : 0u);
        }
        bool authoritativeState = IsAuthoritativeSimulationState(state);
        int dynamicTotalCount = envelope.DynamicTotalCount;
        int dynamicStateCount = envelope.DynamicStateCount;
        var snapshotReject = (PlayableOnlineSnapshotRejectV28)0;
        if (!criticalEventInbox.IsCausallyValidAtSnapshot(serverTick, criticalWatermark))
        {
            snapshotReject =
                (PlayableOnlineSnapshotRejectV28)SOLVEDEX.Net.Skeleton.PlayableOnlineSnapshotRejectCauseV25
                    .CriticalEventGap;
        }
        else if (IsTickAfter(actorFrames[localSlot].AckedInputTick, clientTick))
        {
            snapshotReject =
                (PlayableOnlineSnapshotRejectV28)SOLVEDEX.Net.Skeleton
                    .PlayableOnlineSnapshotRejectCauseV24.InvalidActorMap;
        }
        else if (authoritativeState)
        {
            if (dynamicTotalCount > 0 &&
                dynamicStateCount != PlayableOnlineDynamicRefreshPolicyV14.StateCountForEmission(
                    dynamicTotalCount))
            {
                snapshotReject = (PlayableOnlineSnapshotRejectV28)PlayableOnlineSnapshotDecodeFailureV14.ActorAggregate;
            }
        }
        else if (dynamicTotalCount != 0 || dynamicStateCount != 0)
        {
            snapshotReject = (PlayableOnlineSnapshotRejectV28)PlayableOnlineSnapshotDecodeFailureV14.ActorAggregate;
        }
        if (snapshotReject != 0)
        {
            RejectClientSnapshot(snapshotReject, packetBytes, snapshotTick, snapshotSequence);
            return;
        }
        clientSnapshotReception.CommitAccepted(in envelope);
        PlayableOnlineEventFrame[] events = envelope.Events;
        int evCount = envelope.EventCount;
        uint expectedPreviousEventId = 0;
        bool eventIsNew = false;
        for (int i = 0; i < evCount; i++)
        {
            snapshotEventWindowTracker.TryObserve(
                events[i],
                expectedPreviousEventId,
                i == 0,
                ActorCount,
                ref eventIsNew);
            expectedPreviousEventId = events[i].EventId;
            if (eventIsNew)
                EventsReceived++;

            // A consumed end event closes the immutable disc windows it names.
            // Drop the carry-over registry now, before stale owner/position
            // frames can reopen destroyed discs in later snapshots.
            if (eventIsNew && OnlineDiscPageCarryOverPolicy.EndsDiscLifetime(events[i].Type))
            {
                clientHasRetainedDiscs = false;
            }
        }

        int discTotalCount = envelope.DiscTotalCount;
        int discPageStart = envelope.DiscPageStart;
        int discCount = envelope.DiscCount;
        var discFrames = clientDiscFrameScratch;
        for (int i = 0; i < discCount; i++)
        {
            discFrames[i] = ToDiscFrame(in envelope.Discs[i]);
        }
        var discAssemblyDisposition = clientDiscPageAssembly.Observe(
            snapshotTick, discTotalCount, discPageStart, discFrames, discCount);
        if (discAssemblyDisposition == OnlineDiscPageAssemblyDisposition.Complete)
        {
            discFrames = clientDiscPageAssembly.Items;
            discCount = clientDiscPageAssembly.Count;
            uint previousDiscId = 0;
            for (int i = 0; i < discCount; i++)
            {
                if (discFrames[i].EntityId <= previousDiscId)
                {
                    throw new InvalidOperationException("snapshot-disc-page-order");
                }
                previousDiscId = discFrames[i].EntityId;
            }
        }
        var powerupFrames = envelope.Powerups;
        int powerupCount = envelope.PowerupCount;
        var decoyFrames = envelope.Decoys;
        int decoyCount = envelope.DecoyCount;
        var dynamicFrames = envelope.DynamicStates;
        lastSnapshotTick = snapshotTick;
        lastSnapshotSequence = snapshotSequence;
        clientRuntimeTrafficObserved = true;
        SnapshotsReceived++;
        var discPublication = OnlineDiscPageCarryOverPolicy.Resolve(
            discAssemblyDisposition,
            OnlineDiscPageCarryOverPolicy.IsFinalPage(discTotalCount, discPageStart, discCount),
            clientHasRetainedDiscs,
            clientRetainedDiscSnapshotTick,
            snapshotTick);
        if (discPublication == OnlineDiscPagePublication.CompleteFirstPageWithCarryOver)
        {
            discFrames = clientRetainedDiscFrames;
            discCount = clientRetainedDiscCount;
            discTotalCount = clientRetainedDiscCount;
            DiscPageCarriedTicks++;
        }
        else if (discPublication != OnlineDiscPagePublication.Publish)
        {
            if (discPublication == OnlineDiscPagePublication.DropCannotBound)
            {
                DiscPageDroppedTicks++;
            }
            if (NetMode.VerboseNetworkLogging)
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_PAGE_" +
                          (discAssemblyDisposition == OnlineDiscPageAssemblyDisposition.Buffered
                              ? "BUFFERED"
                              : "DROPPED") +
                          " slot=" + localSlot +
                          " snapshotTick=" + snapshotTick +
                          " sequence=" + snapshotSequence +
                          " serverTick=" + serverTick +
                          " total=" + discTotalCount +
                          " start=" + discPageStart +
                          " count=" + discCount +
                          " publication=" + discPublication);
            }
            return;
        }

        if (clientInputRedundancy == null ||
            !clientInputRedundancy.Observe(
                clientTick,
                actorFrames[localSlot].AckedInputTick,
                receiveStopwatch))
        {
            throw new InvalidOperationException("snapshot-input-ack-history-invalid");
        }
        if (clientNetworkRecorder != null)
        {
            clientNetworkRecorder.ObserveInputAcknowledged(
                actorFrames[localSlot].AckedInputTick,
                receiveStopwatch);
            if (((int)selfMotor.contaminationFlags & 0x04000000) != 0)
            {
                clientNetworkRecorder.ObserveContaminatedSnapshot();
            }
        }
        var localDiscPower = PredictionPowersForOwnedDiscs(
            actorFrames[localSlot].ActivePowerup,
            localSlot,
            discFrames,
            discCount);
        bool powerContaminationRequiresSuspension =
            authoritativeState &&
            ((powerupPredictionSuspended &&
              discPublication == OnlineDiscPagePublication.CompleteFirstPageWithCarryOver &&
              predictionMode != PlayableOnlinePredictionMode.Disabled) ||
             OnlinePowerupReplicationPolicy.ShouldSuspendPrediction(
                 predictionMode,
                 (int)localDiscPower,
                 selfMotor.contaminationFlags));
        bool predictionReseedRequired = UpdatePowerupPredictionSuspension(
            powerContaminationRequiresSuspension,
            (int)localDiscPower,
            selfMotor.contaminationFlags,
            serverTick);
        if (!powerupPredictionSuspended &&
            clientSimulation != null &&
            clientSimulation.ObserveAuthoritativeAttackState(
                criticalWatermark,
                in selfAction,
                actorFrames[localSlot].AckedInputTick) &&
            NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PREDICTED_ATTACK_LOCK_RELEASED slot=" +
                      localSlot + " snapshotSequence=" + snapshotSequence +
                      " criticalWatermark=" + criticalWatermark +
                      " attacksLeft=" + selfAction.attacksLeft +
                      " expiredReleases=" + clientSimulation.ExpiredPredictedAttackReleases);
        }
        lastReceivedMotorInputTick = selfMotor.fixedTick;
        hasReceivedMotorInputTick = true;
        CausalEdgesAcknowledged += causalEdgeLedger.Acknowledge(
            actorFrames[localSlot].AckedInputTick);
        if (clientTelemetry != null)
        {
            // Capture ground completion before the snapshot subscribers start
            // preparing intermissions. Their accumulated Unity time must not age
            // the first delivery of the immediately following snapshot.
            clientTelemetry.ObserveSnapshotArrival(serverTick, receiveStopwatch, 60d);
        }
        latestSelfMotorState = selfMotor;
        hasLatestSelfMotorState = true;
        if (authoritativeState &&
            PlayableOnlineWorldReplication.IsDynamicRegistryLevelLive)
        {
            PlayableOnlineWorldReplication.ObserveDynamicStateFrame(
                serverTick,
                acceptedMatch.RoundNumber,
                dynamicFrames,
                dynamicStateCount,
                dynamicTotalCount);
        }
        else if (authoritativeState && !dynamicWindowSkipWarned)
        {
            dynamicWindowSkipWarned = true;
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DYNAMIC_FRAME_SKIPPED_LEVEL_MISSING slot=" +
                             localSlot +
                             " serverTick=" + serverTick +
                             " round=" + acceptedMatch.RoundNumber +
                             " dynamicTotal=" + dynamicTotalCount +
                             " dynamicStates=" + dynamicStateCount +
                             " cause=niveau-absent session=continuing");
        }
        if (PlayableOnlineWorldReplication.IsDynamicRegistryLevelLive)
        {
            dynamicWindowSkipWarned = false;
        }
        bool supportsSingularRemote =
            OnlineSessionPolicy.SupportsSingularRemoteActorModel(ActorCount);
        if (authoritativeState &&
            localPathEchoEnabled &&
            supportsSingularRemote)
        {
            ObserveLocalPathEchoSnapshot(
                in selfMotor,
                in selfAction,
                in actorFrames[localSlot],
                in actorFrames[1 - localSlot],
                snapshotSequence,
                serverTick,
                actorFrames[localSlot].AckedInputTick,
                criticalWatermark);
        }

        // State-only packets are real liveness, but they carry no collision
        // evidence. Never infer an ownership verdict from missing discs.
        if (authoritativeState &&
            supportsSingularRemote)
        {
            if (!powerupPredictionSuspended &&
                predictionReseedRequired)
            {
                ReseedLocalPredictionAfterPowerup(
                    in selfMotor,
                    in selfAction,
                    in actorFrames[1 - localSlot],
                    serverTick);
            }
            else if (!powerupPredictionSuspended)
            {
                ReconcileLocalPrediction(
                    in selfMotor,
                    in selfAction,
                    selfMotor.fixedTick,
                    in actorFrames[1 - localSlot],
                    serverTick);
            }
        }
        else if (predictionConfiguredForRound)
        {
            ResetLocalPrediction("authoritative-game-state-" + state + "-snapshot-" +
                                 snapshotTick);
        }

        var actorPooled = clientActorFramePool.Rent(ActorCount);
        var discPooled = clientDiscFramePool.Rent(discCount);
        var eventPooled = clientEventFramePool.Rent(evCount);
        var powerupPooled = clientPowerupFramePool.Rent(powerupCount);
        var decoyPooled = clientDecoyFramePool.Rent(decoyCount);
        var dynamicPooled = clientDynamicStateFramePool.Rent(dynamicStateCount);
        Array.Copy(actorFrames, actorPooled, ActorCount);
        if (discCount > 0) Array.Copy(discFrames, discPooled, discCount);
        if (discPublication == OnlineDiscPagePublication.Publish)
        {
            if (discCount > 0)
            {
                Array.Copy(discFrames, clientRetainedDiscFrames, discCount);
            }
            clientRetainedDiscCount = discCount;
            clientRetainedDiscSnapshotTick = snapshotTick;
            clientHasRetainedDiscs = true;
        }
        if (evCount > 0) Array.Copy(events, eventPooled, evCount);
        if (powerupCount > 0) Array.Copy(powerupFrames, powerupPooled, powerupCount);
        if (decoyCount > 0) Array.Copy(decoyFrames, decoyPooled, decoyCount);
        if (dynamicStateCount > 0)
            Array.Copy(dynamicFrames, dynamicPooled, dynamicStateCount);
        Array.Copy(actorFrames, latestSnapshotActors, ActorCount);
        hasLatestSnapshot = true;
        latestSnapshotServerTick = serverTick;
        latestSnapshotEventId = compatibilityEventWatermark;
        latestSnapshotCriticalEventId = criticalWatermark;
        var match = new PlayableOnlineMatchFrame
        {
            GameState = state,
            RoundNumber = acceptedMatch.RoundNumber,
            WinnerSlot = acceptedMatch.WinnerSlot,
            LatestEventId = compatibilityEventWatermark,
            LatestCriticalEventId = criticalWatermark,
        };
        for (int slot = 0; slot < ActorCount; slot++)
        {
            int packedScore = clientSnapshotReception.RetainedPackedScore(slot);
            match.SetScore(slot, OnlineScorePenaltyWireV21.UnpackNetScore(packedScore));
            match.SetPenalties(
                slot,
                OnlineScorePenaltyWireV21.UnpackSuicides(packedScore),
                OnlineScorePenaltyWireV21.UnpackTeamKills(packedScore));
        }
        var snap = new PlayableOnlineSnapshotFrame
        {
            SnapshotTick = snapshotTick,
            SnapshotSequence = snapshotSequence,
            ServerTick = serverTick,
            Match = match,
            Actors = actorPooled,
            Discs = discPooled,
            DiscTotalCount = discTotalCount,
            // The acquired frame retains a complete actor-indexed aggregate.
            // Consumers must see its logical indices from zero even when the
            // source UDP packet carried only the second disc or dynamic page.
            DiscPageStart = 0,
            Powerups = powerupPooled,
            Decoys = decoyPooled,
            Events = eventPooled,
            DynamicTotalCount = dynamicTotalCount,
            DynamicStates = dynamicPooled,
            DynamicStateCount = dynamicStateCount,
            SelfMotorState = selfMotor,
            SelfTeleportTargetDiscId = envelope.SelfTeleportTargetDiscId,
            SelfActionState = selfAction,
            RawReceivedAtSeconds = receiveStopwatch,
        };

        if (pendingSnapshots.Count >= clientSnapshotQueueCapacity)
        {
            var overflow = pendingSnapshots.Dequeue();
            ReleaseClientSnapshotArrays(in overflow);
        }
        pendingSnapshots.Enqueue(snap);

        if (NetMode.VerboseNetworkLogging)
        {
            if (snapshotTick == 1 || snapshotTick % (uint)snapshotRateHz == 0)
                Debug.Log("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_RECEIVED slot=" + localSlot +
                          " tick=" + snapshotTick +
                          " sequence=" + snapshotSequence +
                          " serverTick=" + serverTick +
                          " p0=" + Format(actorFrames[0].Position) +
                          " p1=" + Format(actorFrames[1].Position) +
                          " ingressAck=" + actorFrames[localSlot].AckedInputTick +
                          " motorAck=" + selfMotor.fixedTick +
                          " discs=" + discCount +
                          " events=" + evCount +
                          " matchBlock=" + (envelope.HasMatchBlock ? 1 : 0) +
                          " round=" + acceptedMatch.RoundNumber +
                          " winner=" + acceptedMatch.WinnerSlot +
                          " selfExact=" + (envelope.SelfExact ? 1 : 0) +
                          " bytes=" + packetBytes +
                          " score=" + match.Score0 + "-" + match.Score1);
        }

        for (int i = 0; i < discCount; i++)
        {
            if (NetMode.VerboseNetworkLogging)
            {
                if (snapshotTick % 5 == 0 || evCount > 0)
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_SNAPSHOT_RECEIVED slot=" + localSlot +
                              " snapshotTick=" + snapshotTick +
                              " entity=" + discFrames[i].EntityId +
                              " owner=" + discFrames[i].OwnerSlot +
                              " state=" + discFrames[i].Movement +
                              " position=" + Format(discFrames[i].Position));
            }
        }
    }

    private void RejectClientSnapshot(
        PlayableOnlineSnapshotRejectV28 cause,
        int packetBytes,
        uint snapshotTick,
        uint snapshotSequence)
    {
        if (clientSnapshotReception.RegisterReject(cause, out bool persistent))
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_SNAPSHOT_REJECTED slot=" + localSlot +
                " cause=" + PlayableOnlineSnapshotWireV28.Describe(cause) +
                " bytes=" + packetBytes +
                " snapshotTick=" + snapshotTick +
                " sequence=" + snapshotSequence +
                " consecutive=" + clientSnapshotReception.ConsecutiveRejects +
                " total=" + clientSnapshotReception.RejectedTotal +
                " action=paquet-jete-sans-echec session=continuing");
        }
        if (persistent)
        {
            throw new InvalidOperationException(
                "snapshot-decode-persistent : cause=" + PlayableOnlineSnapshotWireV28.Describe(cause) +
                " consecutive=" + clientSnapshotReception.ConsecutiveRejects +
                " total=" + clientSnapshotReception.RejectedTotal +
                " bytes=" + packetBytes +
                " actorCount=" + ActorCount);
        }
    }

    private void DiscardClientSnapshotAwaiting(
        PlayableOnlineSnapshotReceptionVerdictV28 verdict,
        uint snapshotTick,
        uint snapshotSequence)
    {
        switch (verdict)
        {
            case PlayableOnlineSnapshotReceptionVerdictV28.FailMatchBlockMissing:
                throw new InvalidOperationException(
                    "snapshot-match-block-missing : jetes=" +
                    clientSnapshotReception.DiscardedAwaitingMatchBlock +
                    " limite=600");
            case PlayableOnlineSnapshotReceptionVerdictV28.FailExactSelfMissing:
                throw new InvalidOperationException(
                    "snapshot-self-exact-missing : jetes=" +
                    clientSnapshotReception.DiscardedAwaitingExactSelf +
                    " limite=600");
            case PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingMatchBlock:
                if (!clientSnapshotAwaitingMatchBlockWarned)
                {
                    clientSnapshotAwaitingMatchBlockWarned = true;
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_AWAITING_MATCH_BLOCK slot=" +
                              localSlot + " snapshotTick=" + snapshotTick +
                              " sequence=" + snapshotSequence +
                              " action=jete-sans-echec-hors-des-30");
                }
                break;
            case PlayableOnlineSnapshotReceptionVerdictV28.DiscardAwaitingExactSelf:
                if (!clientSnapshotAwaitingExactSelfWarned)
                {
                    clientSnapshotAwaitingExactSelfWarned = true;
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_AWAITING_EXACT_SELF slot=" +
                              localSlot + " snapshotTick=" + snapshotTick +
                              " sequence=" + snapshotSequence +
                              " caps=0x" + clientCapabilities.ToString("X", CultureInfo.InvariantCulture) +
                              " action=jete-sans-echec-hors-des-30");
                }
                break;
            default:
                break;
        }
    }

    private static PlayableOnlineActorFrame ToActorFrame(
        int slot,
        in PlayableOnlineSnapshotActorWireV28 actor,
        uint ackedInputTick)
    {
        OnlinePowerupReplicationPolicy.UnpackActorMetadata(
            actor.PowerupMetadata,
            out byte reverseTimer,
            out int disguise,
            out byte seed,
            out float counterchargeRemaining,
            out bool rescueSpent,
            out bool decoySpent,
            out float reviveProgress);
        return new PlayableOnlineActorFrame
        {
            Slot = slot,
            Position = actor.Position,
            RotationDegrees = actor.RotationDegrees,
            Velocity = actor.Velocity,
            ActorState = (Actor.ActorState)actor.ActorState,
            IsDashing = actor.IsDashing,
            IsStunned = actor.IsStunned,
            IsAiming = actor.IsAiming,
            AimPower = actor.AimPower,
            CharacterVisible = actor.CharacterVisible,
            HeldDiscCount = actor.HeldDiscCount,
            AckedInputTick = ackedInputTick,
            RetrieveCharge = actor.RetrieveCharge,
            StatusFlags = actor.StatusFlags,
            ActivePowerup = (PowerupType)actor.ActivePowerup,
            ReversePowerupTimer = reverseTimer,
            DisguiseIndex = disguise,
            DisguiseSeed = seed,
            CounterchargeRemaining = counterchargeRemaining,
            RescueSpentThisRound = rescueSpent,
            DecoySpentThisRound = decoySpent,
            ReviveProgressNormalized = reviveProgress,
            IsInvulnerable = actor.IsInvulnerable,
            IsSlimeTiming = actor.IsSlimeTiming,
        };
    }

    private static PlayableOnlineDiscFrame ToDiscFrame(in PlayableOnlineSnapshotDiscWireV14 disc)
    {
        return new PlayableOnlineDiscFrame
        {
            EntityId = disc.EntityId,
            OwnerSlot = disc.OwnerSlot,
            Movement = (Projectile.Movement)disc.Movement,
            Position = disc.Position,
            Velocity = disc.Velocity,
            RotationDegrees = disc.RotationDegrees,
            CanBePickedUp = disc.CanBePickedUp,
            IsGolden = disc.IsGolden,
            DiscPowerup = (PowerupType)disc.DiscPowerup,
            IsMiniDisc = disc.IsMiniDisc,
            PowerupTrailFlags = (byte)(disc.PowerupStateFlags & 3),
            BankShotSpent = (disc.PowerupStateFlags & 4) != 0,
        };
    }

    public bool TryConsumeSnapshot(ref uint consumedTick, out PlayableOnlineSnapshotFrame snapshot)
    {
        snapshot = default;
        if (pendingSnapshots.Count == 0) return false;
        snapshot = pendingSnapshots.Dequeue();
        if (snapshot.SnapshotTick <= consumedTick) throw new InvalidOperationException("client-snapshot-consume-order");
        consumedTick = snapshot.SnapshotTick;
        return true;
    }

    public void ReleaseClientSnapshot(in PlayableOnlineSnapshotFrame snapshot)
    {
        if (isServer) throw new InvalidOperationException("server-client-snapshot-release");
        ReleaseClientSnapshotArrays(in snapshot);
    }

    private void ReleaseClientSnapshotArrays(in PlayableOnlineSnapshotFrame snapshot)
    {
        clientActorFramePool.Return(snapshot.Actors);
        clientDiscFramePool.Return(snapshot.Discs);
        clientPowerupFramePool.Return(snapshot.Powerups);
        clientDecoyFramePool.Return(snapshot.Decoys);
        clientEventFramePool.Return(snapshot.Events);
        clientDynamicStateFramePool.Return(snapshot.DynamicStates);
    }

    public void ObserveSnapshotReady(in PlayableOnlineSnapshotFrame snapshot, double readyAtSeconds)
    {
        if (isServer || clientTelemetry == null || snapshot.RawReceivedAtSeconds <= 0d) return;
        clientTelemetry.ObserveSnapshotReady(
            snapshot.ServerTick,
            snapshot.RawReceivedAtSeconds,
            readyAtSeconds,
            60d);
    }
    public void ObservePresentationUnderrun(bool holdingAtRightEdge, double frameSeconds)
    {
        ObservePresentationUnderrun(holdingAtRightEdge, frameSeconds, false, 0d);
    }
    public void ObservePresentationUnderrun(
        bool holdingAtRightEdge,
        double frameSeconds,
        bool cushionAtFloor,
        double jitterP95Milliseconds)
    {
        if (!isServer)
        {
            clientTelemetry?.ObservePresentationUnderrun(holdingAtRightEdge, frameSeconds);
        }
        if (!isServer)
        {
            clientQualityWindow?.ObservePresentationState(
                holdingAtRightEdge,
                Time.realtimeSinceStartupAsDouble,
                cushionAtFloor,
                jitterP95Milliseconds);
        }
        if (!isServer && jitterP95Milliseconds > 0d)
        {
            lastPresentationJitterP95Milliseconds = jitterP95Milliseconds;
        }
    }
    public void ObserveCriticalWatermarkStall(double elapsedMilliseconds)
    {
        if (!isServer)
        {
            clientTelemetry?.ObserveCriticalWatermarkStall(elapsedMilliseconds);
        }
    }
    public void ObservePresentationAllocatedBytes(long allocatedBytes)
    {
        RecordHotPathAllocation(PlayableOnlineTelemetryHotPath.Presentation, allocatedBytes);
    }
    public PlayableOnlinePeerTelemetrySnapshot CaptureClientTelemetry(double nowSeconds)
    {
        return clientTelemetry != null
            ? clientTelemetry.Capture(nowSeconds, false)
            : default;
    }
    public void CompleteTelemetryMatch(string reason)
    {
        if (telemetryMatchSummaryLogged) return;
        telemetryMatchSummaryLogged = true;
        if (isServer) FinishServerNetworkSummary("completed");
        else EmitClientNetworkSummary("completed");
        LogTelemetrySummaries(reason, true);
        suppressRuntimeAllocationSample = true;
        suppressPresentationAllocationSample = true;
    }

    private static double NetworkSummaryClockSeconds()
    {
        return System.Diagnostics.Stopwatch.GetTimestamp() /
               (double)System.Diagnostics.Stopwatch.Frequency;
    }
    private IPlayerMotorInputQueueObserver ServerInputQueueObserver(int seat)
    {
        return serverNetworkRecorder?.Peer(seat);
    }
}
