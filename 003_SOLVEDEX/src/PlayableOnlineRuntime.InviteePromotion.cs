/*
 * Handles a returning player on both ends of a match. On the server it promotes a waiting rejoin
 * connection back into its seat while a bot holds that seat. On the client it tracks rejoin state
 * and sends pause and departure intents. VerifyInviteePromotion gathers seat, connection and world
 * conditions into facts and lets OnlineRejoinAdmissionPolicy decide. CommitInviteePromotion then
 * moves the waiting connection into the seat's ServerPeer, resets its per-connection state and
 * hands the world back to the human. It also updates the ack ledger and appends a reliable
 * SeatRestored event, queueing a deferred fail-close if any step fails. SendPendingSeatHandbacks
 * later sends the seat's handback, which the client's ApplySeatHandback uses to reset its inbox,
 * input stream and snapshot state.
 */
using System;
using SOLVEDEX;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using UnityEngine;
using Unity.Collections;
using Unity.Networking.Transport;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour {
    /// <summary>
    /// Returns the policy's verdict for promoting this waiting entry, or "siege-hors-roster" when
    /// the seat is outside both ActorCount and the peer array. Ack and motor stay 0 when the ledger
    /// is absent or too small, which leaves AckPublished and WorldReady false.
    /// </summary>
    private string VerifyInviteePromotion(RejoinConnection entry, uint epoch, double now) {
        int seat = entry.Seat;
        if (seat < 0 || seat >= ActorCount || serverPeers == null || seat >= serverPeers.Length) {
            return "siege-hors-roster";
        }
        ServerPeer peer = serverPeers[seat];
        // The takeover masks are bytes with one bit per seat, so seat 2 maps to 4 (binary 100).
        byte bit = (byte)(1 << seat);
        uint ack = 0u;
        uint motor = 0u;
        bool botControlled = false;
        if (seatAckPublicationLedger != null && seat < seatAckPublicationLedger.SeatCount) {
            ack = seatAckPublicationLedger.PublishedAckedInputTick(seat);
            motor = seatAckPublicationLedger.PublishedMotorAppliedInputTick(seat);
            // A ledger entry counts as bot-controlled only once a non-zero ack has been published
            // for it.
            botControlled = ack != 0u && seatAckPublicationLedger.IsBotControlled(seat);
        }
        // Each field is one precondition read from current server state. ConnectionReady needs a
        // created connection, observed runtime traffic, launch messages already cleared and invite
        // stage 3. LoadedThisEpoch rejects epoch 0 and any epoch other than the current level's.
        // Because of the && short-circuit, WorldReady only queries the world when the seat's ack
        // is published and bot-controlled.
        OnlinePromotionFacts facts = new OnlinePromotionFacts {
            RejoinPossible = ServerRejoinPossible,
            ConnectionReady = entry.Connection.IsCreated && entry.RuntimeTrafficObserved &&
                entry.LaunchMessages == null && entry.InviteStage == 3,
            LoadedThisEpoch = epoch != 0u && epoch == levelEpoch && entry.LoadedEpoch == epoch,
            HeardWithinLiveness = !IsRejoinWaitingExpired(entry, now),
            SeatAbsent = !peer.Connected &&
                peer.Presence == OnlineSeatPresence.NotPresent && IsHumanSeat(peer),
            SeatBotControlled = (botControlledMask & bit) != 0,
            SeatBotAnnounced = (announcedBotTakeoverMask & bit) != 0,
            SeatTakeoverSettled = (pendingBotTakeoverMask & bit) == 0 &&
                (appliedBotTakeoverMask & bit) != 0,
            NoFailClosePending = !IsPeerFailClosePending(seat),
            AckPublished = botControlled,
            WorldReady = botControlled && CanReturnSeatWorld(seat, ack, motor),
            SeatRestoredValid = IsSeatRestoredCandidateValid(seat),
            NoHandbackPending = !peer.HandbackPending && !peer.PromotionSeatRestorePending
        };
        return OnlineRejoinAdmissionPolicy.VerifyPromotion(ref facts);
    }

    /// <summary>
    /// Picks the timeout from the entry's telemetry, traffic state and invitee grace, and treats
    /// reaching it as expired. With LastActivity 10.0, now 15.0 and a 5 s timeout, the entry has
    /// expired.
    /// </summary>
    private bool IsRejoinWaitingExpired(RejoinConnection entry, double now) {
        bool invitee = IsRejoinInviteeInGrace(entry);
        double timeout = ResolveEffectivePeerTimeoutSeconds(
            entry.Telemetry, entry.RuntimeTrafficObserved, invitee, false);
        return now - entry.LastActivity >= timeout;
    }

    /// <summary>
    /// Check-only world query. The test hook, called with true, takes precedence over GameManager,
    /// and a missing GameManager means the seat cannot be returned. Exceptions are reported and
    /// become false, so verification itself never throws from here.
    /// </summary>
    private bool CanReturnSeatWorld(int slot, uint ack, uint motor) {
        try {
            if (promotionWorldForTests != null) {
                return promotionWorldForTests(slot, ack, motor, true);
            }
            return GameManager.InstanceExists &&
                GameManager.Instance.CanReturnPlayableOnlineSeatToHuman(slot);
        } catch (Exception exception) {
            ReportRejoinInternalFailure("monde-verification", exception);
            return false;
        }
    }

    /// <summary>
    /// Performs the world switch with the same hook and failure handling as CanReturnSeatWorld,
    /// passing false to the hook. Ack and motor reach GameManager only on this path.
    /// </summary>
    private bool TryReturnSeatWorld(int slot, uint ack, uint motor) {
        try {
            if (promotionWorldForTests != null) {
                return promotionWorldForTests(slot, ack, motor, false);
            }
            return GameManager.InstanceExists &&
                GameManager.Instance.TryReturnPlayableOnlineSeatToHuman(slot, ack, motor);
        } catch (Exception exception) {
            ReportRejoinInternalFailure("monde-bascule", exception);
            return false;
        }
    }

    /// <summary>
    /// Dry-runs the SeatRestored event that TryEmitSeatRestored will append. The journal must agree
    /// with latestCriticalEventId, and every connected peer that is not failing or pause-broken
    /// must have enqueued up to that id. The candidate, built from current scores and penalties,
    /// must then pass the protocol check.
    /// </summary>
    private bool IsSeatRestoredCandidateValid(int slot) {
        try {
            if (eventJournal == null || eventJournal.LatestEventId != latestCriticalEventId ||
                latestCriticalEventId == uint.MaxValue) {
                return false;
            }
            // A null peer array throws here, and the catch below turns that into false.
            for (int other = 0; other < serverPeers.Length; other++) {
                ServerPeer peer = serverPeers[other];
                if (peer.Connected && !IsPeerFailClosePending(peer.Slot) &&
                    !peer.PauseStreamBroken &&
                    peer.CriticalEvents.LastEnqueuedEventId != latestCriticalEventId) {
                    return false;
                }
            }

            PlayableOnlineMatchFrame frame = CaptureRejoinMatchFrame();
            int[] scores = new int[ActorCount];
            byte[] suicides = new byte[ActorCount];
            byte[] teamKills = new byte[ActorCount];
            frame.CopyScoresTo(scores, ActorCount);
            frame.CopyScorePenaltiesTo(suicides, teamKills, ActorCount);
            // No sequence is consumed here; the later append emits the
            // complete restored event.
            PlayableOnlineEventFrame candidate = new PlayableOnlineEventFrame {
                EventId = latestCriticalEventId + 1u,
                Type = PlayableOnlineEventType.SeatRestored,
                ServerTick = serverTick,
                CausalInputTick = 0u,
                SubjectSlot = slot,
                OtherSlot = -1,
                EntityId = 0u,
                Scores = scores,
                Suicides = suicides,
                TeamKills = teamKills,
                RoundNumber = frame.RoundNumber
            };
            return PlayableOnlineEventProtocolV11.IsValidCriticalEvent(
                ref candidate, ActorCount);
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Assumes verification has just passed, so the seat is in range and the ledger exists.
    /// Everything before the first fault point only builds locals, so a throw there leaves the
    /// entry waiting. Once the entry leaves rejoinWaiting, later failures are never rolled back.
    /// They only queue a deferred fail-close on the now-connected peer.
    /// </summary>
    private void CommitInviteePromotion(RejoinConnection entry, uint epoch, double now) {
        int seat = entry.Seat;
        var peer = serverPeers[seat];
        byte bit = (byte)(1 << seat);
        uint ack = seatAckPublicationLedger.PublishedAckedInputTick(seat);
        uint motor = seatAckPublicationLedger.PublishedMotorAppliedInputTick(seat);
        // The anchor and mask are captured before SeatRestored is appended and its bit cleared.
        // The handback therefore names the last event id and bot mask from before the restore.
        uint anchor = latestCriticalEventId;
        byte poolAtAnchor = botControlledMask;
        PlayableOnlinePeerRateController freshController = new PlayableOnlinePeerRateController(
            snapshotRateHz, ActorCount, now, peerRateProbing);
        // A controller created outside Playing is told at once that the round has ended, matching
        // the current game state.
        if (previousGameState != GameManager.GameState.Playing) {
            freshController.ObserveRoundEnded(now);
        }
        if (InjectPromotionFault("E1-leve")) {
            throw new InvalidOperationException("panne-injectee-E1-leve");
        }
        rejoinWaiting.Remove(entry);

        // Connection-scoped transport, telemetry and capability state move from the waiting entry
        // to the seat's peer.
        peer.Connection = entry.Connection;
        peer.LastActivity = entry.LastActivity;
        peer.Telemetry = entry.Telemetry;
        // Heartbeat state is per connection.
        peer.HeartbeatSequence = entry.HeartbeatSequence;
        peer.LastHeartbeatAcknowledged = entry.LastHeartbeatAcknowledged;
        peer.HasQualityFeedback = entry.HasQualityFeedback;
        peer.QualityFeedbackReceivedAtSeconds = entry.QualityFeedbackReceivedAtSeconds;
        peer.QualityFeedback = entry.QualityFeedback;
        peer.ClientCapabilitiesReceived = entry.ClientCapabilitiesReceived;
        peer.ClientCapabilities = entry.ClientCapabilities;
        peer.RateController = freshController;
        // Snapshot, liveness and input-queue state restart from zero, because the bot era's values
        // describe no traffic to this connection.
        peer.LivenessDeadline = default(PlayableOnlinePeerLivenessDeadline);
        peer.SnapshotDueForSample = false;
        peer.SnapshotTick = 0u;
        peer.SnapshotSequence = 0u;
        peer.SnapshotEmission.Reset(matchTuning.EventWindow);
        if (peer.InputQueuePolicy != null) {
            peer.InputQueuePolicy.Reset();
        }
        peer.SnapshotPlan = default(PlayableOnlineSnapshotEmissionPlanV28);
        peer.SnapshotExactSelf = false;
        // Dynamic-state emission state belongs to the connection (the
        // candidate never participated), so it re-enters with every other
        // per-connection field.
        peer.HasDynamicRegistryGeneration = false;
        peer.DynamicRegistryGeneration = 0u;
        peer.DynamicCaptureCursor = 0;
        peer.PendingDynamicCaptureCursor = 0;
        peer.DynamicSnapshotSentForSample = false;
        peer.DynamicEmissionInvalidWarned = false;
        peer.DynamicEmissionSkipWarned = false;
        peer.DynamicEntriesSkippedTotal = 0;
        peer.DynamicCoverageActive = false;
        peer.DynamicCoverageRoundNumber = 0;
        peer.DynamicCoverageGeneration = 0u;
        peer.DynamicCoverageTotalCount = 0;
        peer.DynamicCoverageRateMask = 0;
        Array.Clear(peer.DynamicEmittedIndices, 0, peer.DynamicEmittedIndices.Length);
        peer.CriticalSendDeferred = false;
        peer.RematchReady = false;
        // Drops queued critical events up to the anchor; the returned count is only logged.
        int droppedStaleEvents = peer.CriticalEvents.ResetAnchor(anchor);
        peer.Presence = OnlineSeatPresence.Connected;
        peer.NotPresentSinceSeconds = double.NaN;
        peer.PausedAtSeconds = double.NaN;
        peer.PauseDeadlineSeconds = double.NaN;
        peer.DepartureRequested = false;
        peer.PendingNoticeCount = 0;
        // Whether the admission record was replaced only changes the log line.
        bool replaced = serverRejoinFoundations != null &&
            serverRejoinFoundations.ReplaceSeatAdmission(seat, entry.Attempt);
        peer.CountedForShutdown = entry.Counted;
        // The shutdown count moves from the entry to the peer. The waiting counter never goes
        // below zero, and clearing entry.Counted keeps the entry from being decremented a second
        // time.
        if (entry.Counted && serverAdmittedWaitingCount > 0) {
            serverAdmittedWaitingCount--;
        }
        entry.Counted = false;
        peer.LoadedLevelEpoch = epoch;
        peer.RuntimeTrafficObserved = true;
        // The new human's commands and the handback both resume at the last published ack tick.
        peer.LastCommandTick = ack;
        peer.HandbackAck = ack;
        peer.HandbackAnchor = anchor;
        peer.HandbackMask = poolAtAnchor;
        // HandbackPending is served by SendPendingSeatHandbacks. PromotionSeatRestorePending stays
        // set until TryEmitSeatRestored succeeds, and the failure log reads it to report whether
        // SeatRestored went out.
        peer.HandbackPending = true;
        peer.PromotionSeatRestorePending = true;
        // Connected must be set before any failure path, because RequestPromotionFailClose queues
        // nothing for a disconnected peer.
        peer.Connected = true;
        CheckShutdownCount("promotion-siege-" + seat);
        RejoinPromotions++;

        // Each later step can fail on its own. The order is world switch, then ledger, then
        // SeatRestored, and a failure at any point stops the remaining steps without undoing the
        // earlier ones.
        if (InjectPromotionFault("E1")) {
            RequestPromotionFailClose(peer, "promotion-e1-injectee");
            return;
        }
        if (InjectPromotionFault("E2-monde") || !TryReturnSeatWorld(seat, ack, motor)) {
            RequestPromotionFailClose(peer, "promotion-monde");
            return;
        }
        try {
            if (InjectPromotionFault("E2-registre")) {
                throw new InvalidOperationException("panne-injectee-E2-registre");
            }
            seatAckPublicationLedger.ObserveHumanRestored(seat);
        } catch (Exception exception) {
            ReportRejoinInternalFailure("promotion-registre", exception);
            RequestPromotionFailClose(peer, "promotion-registre");
            return;
        }
        if (InjectPromotionFault("E2-seat-restored") ||
            !TryEmitSeatRestored(peer, seat, bit)) {
            RequestPromotionFailClose(peer, "promotion-seat-restored");
            return;
        }
        // Reached only after all steps succeed; the network recorder is optional at both levels.
        ServerObserveSeatReturned(seat);
        serverNetworkRecorder?.Peer(seat)?.ObserveReturn(now);
        // A victory offer outlives none of its conditions across a seat
        // return; recomputing the offer beats serving stale hesitations.
        if (victoryOfferSlot >= 0) {
            WithdrawVictoryOffer("humain-promu");
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_PROMOTED slot=" + seat +
            " epoch=" + epoch + " round=" + pendingClientLevelLoad.RoundNumber +
            " ack=" + ack + " motor=" + motor + " anchor=" + anchor +
            " maskAtAnchor=" + poolAtAnchor +
            " botMask=" + botControlledMask + " staleDropped=" + droppedStaleEvents +
            " admission=" + (replaced ? "remplacee" : "inchangee") +
            " deferrals=" + entry.Deferrals + " counted=" +
            (peer.CountedForShutdown ? 1 : 0) + " handback=en-attente");
    }

    /// <summary>
    /// Validates again right before appending, then appends SeatRestored. A throw triggers the
    /// partial-append repair, and an id of 0 also counts as failure. On success it recomputes the
    /// bot mask and clears the seat's bit from every takeover mask.
    /// </summary>
    private bool TryEmitSeatRestored(ServerPeer peer, int slot, byte bit) {
        if (!IsSeatRestoredCandidateValid(slot)) {
            return false;
        }
        // Remembering the id before the append lets the repair tell whether anything reached the
        // journal.
        uint before = latestCriticalEventId;
        PlayableOnlineMatchFrame frame = CaptureRejoinMatchFrame();
        PlayableOnlineEventFrame eventFrame;
        try {
            eventFrame = AppendServerEvent(
                PlayableOnlineEventType.SeatRestored, 0u, slot, -1, 0u,
                frame, 0, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0);
        } catch (Exception exception) {
            ReportRejoinInternalFailure("seat-restored", exception);
            RepairAfterPartialCriticalAppend(before);
            return false;
        }
        if (eventFrame.EventId == 0u) {
            return false;
        }
        // When the policy declines, botControlledMask keeps its current value.
        if (OnlineSessionPolicy.TryObserveSeatRestoredSlot(
                ActorCount, slot, botControlledMask, out byte returned)) {
            botControlledMask = returned;
        }
        // A declined transfer may have restored the seat's ack-meta image at
        // its anchor; that stale image must not outlive the restore.
        appliedBotTakeoverMask = (byte)(appliedBotTakeoverMask & ~bit);
        announcedBotTakeoverMask = (byte)(announcedBotTakeoverMask & ~bit);
        pendingBotTakeoverMask = (byte)(pendingBotTakeoverMask & ~bit);
        // The staged instantiation dies on the same grounds the transfer can
        // (press controller absent, avatar absent or despawned at apply): a
        // later apply must not instantiate from a request version the
        // promotion has already answered with SeatRestored.
        pendingBotSeatInitMask = (byte)(pendingBotSeatInitMask & ~bit);
        // Set only after the event is appended and the masks are cleared, so a failure before this
        // point still shows the seat as not restored.
        peer.PromotionSeatRestorePending = false;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_RESTORED_SERVER slot=" + slot +
            " eventId=" + eventFrame.EventId + " round=" + eventFrame.RoundNumber +
            " botMask=" + botControlledMask + " reliable=1");
        return true;
    }

    /// <summary>
    /// Does nothing if no event id was consumed. Otherwise every connected, live, unbroken peer
    /// whose queue stops short of the new latest id is fail-closed, using the same test as
    /// IsSeatRestoredCandidateValid.
    /// </summary>
    private void RepairAfterPartialCriticalAppend(uint before) {
        if (latestCriticalEventId == before || serverPeers == null) {
            return;
        }
        for (int slot = 0; slot < serverPeers.Length; slot++) {
            ServerPeer peer = serverPeers[slot];
            if (peer.Connected && !IsPeerFailClosePending(peer.Slot) &&
                !peer.PauseStreamBroken &&
                peer.CriticalEvents.LastEnqueuedEventId != latestCriticalEventId) {
                RequestFailClosedPeer(peer, "critical-append-partiel slot=" + peer.Slot);
            }
        }
    }

    /// <summary>
    /// Always counts the failure and logs it. It records a deferred failure only for a connected
    /// peer with an in-range slot, and only the first reason per seat is kept because a set bit
    /// returns early.
    /// </summary>
    private void RequestPromotionFailClose(ServerPeer peer, string reason) {
        RejoinPromotionFailures++;
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SEAT_PROMOTION_FAILED slot=" + peer.Slot +
            " reason=" + reason + " seatRestoreEmitted=" +
            (peer.PromotionSeatRestorePending ? 0 : 1) +
            " action=absence-differee session=continuing");
        if (!peer.Connected || pendingPeerFailureReasons == null ||
            peer.Slot < 0 || peer.Slot >= pendingPeerFailureReasons.Length) {
            return;
        }
        // Computed as int and narrowed to the byte mask when stored.
        int bit = 1 << peer.Slot;
        if ((pendingPeerFailureMask & bit) != 0) {
            return;
        }
        pendingPeerFailureMask |= (byte)bit;
        pendingPeerFailureReasons[peer.Slot] = reason;
    }

    /// <summary>
    /// A hook that throws counts as no injected fault.
    /// </summary>
    private static bool InjectPromotionFault(string step) {
        try {
            return promotionFaultForTests != null && promotionFaultForTests(step);
        } catch (Exception) {
            return false;
        }
    }

    // ------------------------------------------------------------------ E3 ---
    // One reliable ControlSeatHandback per promoted peer, on the control
    // reserve. Retried each control beat until sent.
    private void SendPendingSeatHandbacks(ref bool sendPending) {
        // A pending flag on a disconnected peer is dropped. A peer not yet allowed runtime
        // traffic, or already failing, keeps its flag for a later beat. DeferredCapacity at either
        // begin or end also keeps it pending. Other send failures request a fail-close and leave
        // the flag set.
        if (serverPeers == null || transport == null || !transport.IsCreated) {
            return;
        }
        DataStreamWriter writer = default;
        for (int slot = 0; slot < serverPeers.Length; slot++) {
            ServerPeer peer = serverPeers[slot];
            if (!peer.HandbackPending) {
                continue;
            }
            if (!peer.Connected) {
                peer.HandbackPending = false;
                continue;
            }
            if (!OnlineRuntimeHandoffWindowPolicy.ServerMayEmitRuntimeTraffic(
                    peer.Connected, peer.RuntimeTrafficObserved) ||
                IsPeerFailClosePending(peer.Slot) || InjectPromotionFault("E3-retenue")) {
                continue;
            }
            if (InjectPromotionFault("E3")) {
                RequestPromotionFailClose(peer, "promotion-e3-injectee");
                continue;
            }
            SeatHandbackV28 handback = new SeatHandbackV28 {
                Seat = peer.Slot,
                AckTick = peer.HandbackAck,
                Anchor = peer.HandbackAnchor,
                BotMask = peer.HandbackMask
            };
            PlayableOnlineSendDisposition sendDisposition;
            int writeStatus = transport.BeginSendControlReliable(
                peer.Connection, out writer);
            sendDisposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
                PlayableOnlineSendLane.ControlSeatHandback, writeStatus);
            if (sendDisposition == PlayableOnlineSendDisposition.DeferredCapacity) {
                continue;
            }
            if (sendDisposition != PlayableOnlineSendDisposition.Sent) {
                RequestPromotionFailClose(peer, "promotion-e3 stage=begin status=" +
                    PlayableOnlineBackpressurePolicy.DescribeUtpStatus(writeStatus));
                continue;
            }
            // A rejected write or a full writer must abort the begun send so the reliable pipeline
            // is released. DescribeViolation returning null means the message itself was valid, so
            // the writer ran out of room.
            if (!SeatHandbackWireV28.TryWrite(ref writer, in handback, ActorCount) ||
                writer.HasFailedWrites) {
                transport.AbortSend(writer);
                RequestPromotionFailClose(peer, "promotion-e3 stage=ecriture cause=" +
                    (SeatHandbackWireV28.DescribeViolation(in handback, ActorCount) ??
                     "ecrivain-plein"));
                continue;
            }
            int status = transport.EndSend(writer);
            sendDisposition = PlayableOnlineBackpressurePolicy.ResolveEnd(
                PlayableOnlineSendLane.ControlSeatHandback, status);
            if (sendDisposition == PlayableOnlineSendDisposition.DeferredCapacity) {
                continue;
            }
            if (sendDisposition != PlayableOnlineSendDisposition.Sent) {
                RequestPromotionFailClose(peer, "promotion-e3 stage=end status=" +
                    PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
                continue;
            }
            // Cleared only after EndSend resolves to Sent. sendPending tells the caller something
            // was written this beat.
            peer.HandbackPending = false;
            SeatHandbacksSent++;
            sendPending = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_HANDBACK_SENT slot=" + peer.Slot +
                " ack=" + handback.AckTick + " anchor=" + handback.Anchor +
                " mask=" + handback.BotMask +
                " pendingCritical=" + peer.CriticalEvents.Count);
        }
    }

    /// <summary>
    /// Server-only one-line tally of every rejoin and promotion counter; clients skip it.
    /// </summary>
    private void LogRejoinSummary() {
        if (!isServer) {
            return;
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_SUMMARY accepted=" + RejoinConnectionsAccepted +
            " displaced=" + RejoinHandshakesDisplaced + " refused=" + RejoinHandshakesRefused +
            " expired=" + RejoinHandshakesExpired + " rejectionsCutShort=" + RejoinRejectionsCutShort +
            " verificationsGranted=" + rejoinVerificationBudget.Granted +
            " verificationsDenied=" + rejoinVerificationBudget.Denied +
            " admitted=" + RejoinAdmissions + " invited=" + RejoinInvitationsSent +
            " deferred=" + RejoinDeferrals + " promoted=" + RejoinPromotions +
            " promotionFailures=" + RejoinPromotionFailures +
            " handbacks=" + SeatHandbacksSent + " waitingEnded=" + RejoinWaitingEnded +
            " commandsDropped=" + RejoinCommandsDropped +
            " internalFailures=" + RejoinInternalFailures + " waiting=" + rejoinWaiting.Count +
            " handshakes=" + rejoinHandshakes.Count);
    }

    public bool IsRejoinClient => initialized && !isServer && clientRejoinMode;
    public bool RejoinSeated => clientRejoinSeated;
    public bool ClientDepartureRequested => clientDepartureRequested;
    /// <summary>
    /// Checked in priority order: not a rejoin client, then seated, then awaiting round start, then
    /// an invitation whose epoch matches a non-zero pending level load. For example, an invite for
    /// epoch 7 with pending load epoch 7 reads ConsumingInvitation, while a stored invite with no
    /// matching load reads InvitationStored.
    /// </summary>
    public OnlineRejoinClientPhase ClientRejoinPhase {
        get {
            if (isServer || !clientRejoinMode) {
                return OnlineRejoinClientPhase.RematchLobby;
            }
            if (clientRejoinSeated) {
                return OnlineRejoinClientPhase.Seated;
            }
            if (clientAwaitingRoundStart) {
                return OnlineRejoinClientPhase.AwaitingRoundStart;
            }
            if (clientRejoinInviteReceived &&
                pendingClientLevelLoad.Epoch == clientRejoinInvite.Epoch &&
                pendingClientLevelLoad.Epoch != 0u) {
                return OnlineRejoinClientPhase.ConsumingInvitation;
            }
            return clientRejoinInviteReceived
                ? OnlineRejoinClientPhase.InvitationStored
                : OnlineRejoinClientPhase.WaitingForInvitation;
        }
    }

    // One-shot consumption by the rematch load driver.
    public bool TryConsumeRejoinInvitation(
        ref uint consumedEpoch, out RejoinInviteV28 invite,
        out PlayableOnlineLevelTransition transition) {
        // The caller keeps consumedEpoch. The load must belong to the invite's epoch and differ
        // from the last consumed one, and both the level-load availability and the consumed flag
        // are latched, so the same invitation is handed out only once.
        invite = default(RejoinInviteV28);
        transition = default(PlayableOnlineLevelTransition);
        if (!initialized || failed || isServer || !clientRejoinMode ||
            clientRejoinSeated || !clientRejoinInviteReceived ||
            clientRejoinInvitationConsumed || !clientLevelLoadAvailable ||
            pendingClientLevelLoad.Epoch != clientRejoinInvite.Epoch ||
            pendingClientLevelLoad.Epoch == consumedEpoch) {
            return false;
        }
        invite = clientRejoinInvite;
        transition = pendingClientLevelLoad;
        consumedEpoch = transition.Epoch;
        clientLevelLoadAvailable = false;
        clientRejoinInvitationConsumed = true;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITATION_CONSUMED slot=" + localSlot +
            " epoch=" + transition.Epoch + " round=" + transition.RoundNumber +
            " mapId=" + transition.MapId);
        return true;
    }

    /// <summary>
    /// One-shot: ApplyRejoinReport sets the flag and the first call here clears it.
    /// </summary>
    public bool TryConsumeRejoinReport() {
        if (!clientRejoinReportPending) {
            return false;
        }
        clientRejoinReportPending = false;
        return true;
    }

    // E3: the promoted seat's authority handback, one-shot.
    public bool TryConsumeClientHandback(out SeatHandbackV28 handback) {
        // The last stored handback is written out even when none is pending; only the return value
        // says whether it is new.
        handback = clientHandback;
        if (!clientHandbackPending) {
            return false;
        }
        clientHandbackPending = false;
        return true;
    }

    /// <summary>
    /// Repeat calls do nothing once the heartbeats are released; the log records how long they were
    /// held.
    /// </summary>
    public void ReleaseRejoinHeartbeats(string cause) {
        if (!clientRejoinHeartbeatsHeld) {
            return;
        }
        clientRejoinHeartbeatsHeld = false;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_HEARTBEATS_RELEASED slot=" +
            localSlot +
            " cause=" + (cause ?? "aucune") + " heldSeconds=" +
            TelemetryNumber(Time.realtimeSinceStartupAsDouble -
                clientRejoinHoldStartedAtSeconds));
    }

    /// <summary>
    /// Runs only while a rejoin client is unseated. Held heartbeats are released after 20 s at
    /// most. Waiting past the policy cap without an invitation throws out of this method.
    /// </summary>
    private void ServiceClientRejoin() {
        if (!clientRejoinMode || clientRejoinSeated) {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        if (clientRejoinHeartbeatsHeld && now - clientRejoinHoldStartedAtSeconds >= 20.0) {
            ReleaseRejoinHeartbeats("borne-de-securite");
        }
        if (!clientRejoinInviteReceived &&
            OnlineRejoinClientPolicy.IsWaitingCapExceeded(
                clientRejoinWaitingSinceSeconds, now)) {
            throw new InvalidOperationException("rejoin-waiting-cap : waitedSeconds=" +
                TelemetryNumber(now - clientRejoinWaitingSinceSeconds));
        }
    }

    /// <summary>
    /// Returns the client from any invite or load stage to waiting for a fresh invitation while
    /// keeping the connection. The epoch and loaded flag are read before they are cleared, and the
    /// waiting clock restarts from now.
    /// </summary>
    private void ApplyRejoinReport() {
        uint epoch = clientRejoinInvite.Epoch;
        bool loaded = clientAwaitingRoundStart;
        clientRejoinInviteReceived = false;
        clientRejoinInvite = default(RejoinInviteV28);
        clientRejoinInvitationConsumed = false;
        // Retire only this handshake's level/outbox state.
        pendingClientLevelLoad = default(PlayableOnlineLevelTransition);
        clientLevelLoadAvailable = false;
        clientLoadedLevelEpoch = 0u;
        levelLoadedAckPending = false;
        levelLoadedAckEpoch = 0u;
        levelLoadedTransitionOutbox.RemovePair(0);
        clientAwaitingRoundStart = false;
        clientRoundStartAvailable = false;
        pendingClientRoundStartEpoch = 0u;
        clientRoundTransitionOpen = false;
        clientRejoinReportPending = true;
        clientRejoinWaitingSinceSeconds = Time.realtimeSinceStartupAsDouble;
        ClientRejoinReportsReceived++;
        ResetLocalPrediction("rejoin-report-epoch-" + epoch);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_REPORT_RECEIVED slot=" + localSlot +
            " epoch=" + epoch + " loaded=" + (loaded ? 1 : 0) + " reports=" +
            ClientRejoinReportsReceived +
            " connection=gardee etatDeChargement=remis-a-zero");
    }

    // At the handback anchor the client discards critical events up to the
    // anchor and restarts its input stream at the handback ack.
    private void ApplySeatHandback(in SeatHandbackV28 handback) {
        // Events up to the anchor are discarded and the reliable cursor moves to the anchor. The
        // input tick restarts at the handback ack, and input, redundancy and snapshot history are
        // wiped, so nothing from before the handback mixes with the resumed stream.
        int discarded = criticalEventInbox.ResetAnchor(handback.Anchor);
        lastReliableCriticalEventId = handback.Anchor;
        clientTick = handback.AckTick;
        causalEdgeLedger.Reset();
        clientInputRedundancy = new PlayableOnlineInputRedundancyController();
        System.Array.Clear(inputRing, 0, inputRing.Length);
        commandAccumulator = 0f;
        lastSentThrowHeld = false;
        // The bot mask is taken as the server recorded it at the anchor.
        botControlledMask = handback.BotMask;
        hasLatestSnapshot = false;
        lastSnapshotTick = 0u;
        lastSnapshotSequence = 0u;
        latestSnapshotServerTick = 0u;
        latestSnapshotEventId = 0u;
        latestSnapshotCriticalEventId = 0u;
        hasReceivedMotorInputTick = false;
        lastReceivedMotorInputTick = 0u;
        // Setting seated stops ServiceClientRejoin and makes ClientRejoinPhase report Seated; the
        // NaN wait start ends the waiting clock.
        clientRejoinSeated = true;
        OuvrirLesEmotesDuRevenant();
        clientRejoinWaitingSinceSeconds = double.NaN;
        clientHandback = handback;
        clientHandbackPending = true;
        clientRuntimeTrafficObserved = true;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_HANDBACK_RECEIVED slot=" + localSlot +
            " ack=" + handback.AckTick + " anchor=" + handback.Anchor +
            " mask=" + handback.BotMask + " epoch=" + clientLoadedLevelEpoch +
            " inboxDropped=" + discarded +
            " snapshotsDiscardedBefore=" +
            ClientSnapshotsDiscardedBeforeHandback);
    }

    // Sends the intention immediately, or queues it when the link cannot
    // take it. Returns whether the intention was handed to the link or the queue.
    public bool ClientSendIntentNow(ClientIntentCode code) {
        return ClientSendIntentNow(code, "demande");
    }

    /// <summary>
    /// Tries an immediate send and flush, and falls back to the fixed pending queue when that send
    /// returns false. An exception fails the whole runtime. A departure request sets its flag
    /// before the send, even if the intent is then neither sent nor queued. Only immediate sends
    /// raise the sent counters.
    /// </summary>
    private bool ClientSendIntentNow(ClientIntentCode code, string site) {
        if (!initialized || failed || isServer || transport == null ||
            !transport.IsCreated ||
            !SOLVEDEX.Net.Skeleton.ClientIntentWireV28.IsKnown((byte)code)) {
            return false;
        }
        if (code == ClientIntentCode.DepartureRequest) {
            clientDepartureRequested = true;
        }
        bool immediate;
        try {
            immediate = TrySendClientIntent(code);
            if (immediate) {
                transport.FlushSend();
            }
        } catch (Exception exception) {
            FailRuntime(exception.GetType().Name + ":" + exception.Message, exception);
            return false;
        }
        bool handed = immediate || ClientRequestIntent(code);
        if (immediate) {
            ClientIntentsSent++;
            ClientIntentsSentImmediately++;
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_INTENT_SENT_NOW slot=" + localSlot +
            " code=" + SOLVEDEX.Net.Skeleton.ClientIntentWireV28.Label(code) +
            " site=" + site +
            " immediate=" + (immediate ? 1 : 0) +
            " queued=" + (!immediate && handed ? 1 : 0));
        return handed;
    }

    // ------------------------------------------------------------ Pause ---
    // Mobile suspensions flow through Unity's pause callback.

    private void OnApplicationPause(bool paused) {
        // Forwards Unity's pause callback with whether the platform is mobile.
        ClientObserveApplicationPause(paused, MobilePlateforme.EstMobile);
    }

    private void OnApplicationFocus(bool focus) {
        if (!initialized || isServer) {
            return;
        }
        Debug.Log("[SOLVEDEXPartie] FOCUS_APPLI focus=" + (focus ? 1 : 0) +
            " siege=" + localSlot + " phase=" + RuntimePhaseLabel());
    }

    public double ClientLastApplicationResumeAtSeconds => clientApplicationResumedAtSeconds;

    /// <summary>
    /// On pause it stores the time. On resume it measures the suspension, which stays NaN if no
    /// pause was recorded; pausing at 100.0 and resuming at 130.5 gives 30.5 s. It then refreshes
    /// lastServerActivity. Both edges log, then send the pause intent only if the policy allows it.
    /// </summary>
    private void ClientObserveApplicationPause(bool paused, bool mobilePlatform) {
        if (!initialized || failed || isServer || transport == null ||
            !transport.IsCreated) {
            return;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        double suspendedSeconds = double.NaN;
        if (paused) {
            clientApplicationPausedAtSeconds = now;
        } else {
            if (!double.IsNaN(clientApplicationPausedAtSeconds)) {
                suspendedSeconds = now - clientApplicationPausedAtSeconds;
            }
            clientApplicationPausedAtSeconds = double.NaN;
            clientApplicationResumedAtSeconds = now;
            // The client heard nobody while suspended; its own suspension
            // must not count as server silence.
            lastServerActivity = now;
        }
        bool intended = OnlineRejoinClientPolicy.ShouldSendPauseIntent(
            true, mobilePlatform, clientRejoinMode, clientRejoinSeated,
            clientDepartureRequested);
        Debug.Log("[SOLVEDEXPartie] " + (paused ? "PAUSE_APPLI" : "REPRISE_APPLI") +
            " siege=" + localSlot +
            " telephone=" + (mobilePlatform ? 1 : 0) +
            " intention=" + (intended ? (paused ? "97-1" : "97-2") : "aucune") +
            (paused ? string.Empty : " pauseSecondes=" + TelemetryNumber(suspendedSeconds)) +
            " phase=" + RuntimePhaseLabel());
        if (!intended) {
            return;
        }
        ClientSendIntentNow(OnlineRejoinClientPolicy.ResolvePauseIntent(paused),
            paused ? "pause" : "reprise");
    }

    // A closed link reads as a connection failure. Once the player has chosen to
    // leave, or the server has told the client why the rejoin door is shut, the
    // same close is expected and deserves its real name in the log.
    private string ResolveClientLossReason(string reason) {
        // The first matching condition wins. A departure outranks the waiting-closed notice, which
        // outranks the peer-left slot, the absence notice and the match end in that order. Only
        // the peer-left label drops the original detail.
        if (clientDepartureRequested) {
            return "voluntary-departure detail=" + reason;
        }
        if (clientWaitingClosedNotice) {
            return "rejoin-waiting-closed detail=" + reason;
        }
        if (clientPeerLeftReceivedSlot >= 0) {
            return "peer-left-slot-" + clientPeerLeftReceivedSlot;
        }
        if (clientAbsenceNotice) {
            return "rejoin-absence-notice detail=" + reason;
        }
        if (ClientMatchEndSeen) {
            return "match-end-seen detail=" + reason;
        }
        return reason;
    }

    /// <summary>
    /// Any non-zero match-ended event id, or being in the rematch lobby, counts as having seen the
    /// match end.
    /// </summary>
    internal bool ClientMatchEndSeen => !isServer &&
        (clientMatchEndedEventId != 0u || inRematchLobby);

    // A server disconnect on a client that has already seen the match end is
    // the rematch window closing, not a connection failure.
    private bool IsClientSeenMatchEndServerClose(string reason) {
        // The reason must be the exact server-disconnect reason, and the loss resolution must land
        // on the match-end label. A departure, closed waiting, peer-left or absence notice
        // therefore keeps its own meaning instead.
        return ClientMatchEndSeen &&
            string.Equals(reason, ClientServerDisconnectedFailReason,
                StringComparison.Ordinal) &&
            ResolveClientLossReason(reason).StartsWith("match-end-seen ",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Appends to the fixed-size intent array and returns false once it is full. Unlike the
    /// immediate path, the departure flag is set only when the intent was actually queued.
    /// </summary>
    public bool ClientRequestIntent(ClientIntentCode code) {
        if (!initialized || failed || isServer ||
            !SOLVEDEX.Net.Skeleton.ClientIntentWireV28.IsKnown((byte)code) ||
            clientPendingIntentCount >= clientPendingIntents.Length) {
            return false;
        }
        clientPendingIntents[clientPendingIntentCount++] = code;
        if (code == ClientIntentCode.DepartureRequest) {
            clientDepartureRequested = true;
        }
        return true;
    }
}
