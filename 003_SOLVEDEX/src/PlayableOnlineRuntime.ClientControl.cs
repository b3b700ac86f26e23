/*
 * Handles the client's side of the reliable control channel and drains the outgoing transition
 * flags for both the server and the client. ReadClientControl reads one message type byte and
 * checks its payload length and the current session state. It then updates client fields such as
 * level load, round start, the rematch lobby, critical events and rejoin, and throws
 * InvalidOperationException when a message is malformed or arrives out of order.
 * SendPendingServerTransitions and SendPendingClientTransitions send pending transitions in a
 * fixed order and clear each flag only after its send succeeds, so a failed send is retried on a
 * later call. LatchLocalEdges turns local button presses into latched edges, and
 * SendCommandsAtCadence sends commands at a paced rate while counting any that were coalesced or
 * dropped.
 */
using System;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Consumes exactly one control message. Each recognised type returns at the end of its branch,
    /// and an unrecognised type falls through to the final throw. Callers pass sendPending by
    /// reference; a branch sets it only when it actually queued outgoing data (the heartbeat
    /// branch) and never clears it.
    /// </summary>
    void ReadClientControl(ref DataStreamReader reader, ref bool sendPending)
    {
        // An empty payload has no type byte, so it is rejected before any read.
        if (reader.Length < 1)
            throw new InvalidOperationException("client-control-empty");
        var message = reader.ReadByte();
        // The kind is recorded before any validation, so a message that throws later still leaves
        // its type here.
        lastServerActivityKind = message;
        if (message == (byte)ControlMessage.ServerHeartbeat)
        {
            // The heartbeat tick must be read by TryReadExactUInt and must be nonzero, because
            // zero is refused as a tick.
            if (!TryReadExactUInt(ref reader, out var serverHeartbeatTick) || serverHeartbeatTick == 0)
                throw new InvalidOperationException("server-heartbeat-payload");
            clientRuntimeTrafficObserved = true;
            // With no quality window, a default feedback struct is sent instead of a captured one.
            var feedback = clientQualityWindow == null
                ? new PlayableOnlineQualityFeedbackV15()
                : clientQualityWindow.Capture(Time.realtimeSinceStartupAsDouble);
            // The redundancy tracker is required. It is checked after the capture but before the
            // send, so if it is missing the message throws and no feedback goes out.
            if (clientInputRedundancy == null)
                throw new InvalidOperationException("client-input-redundancy-missing");
            // The current redundancy level is folded into the existing flags, so the feedback
            // carries both the window's flags and the redundancy value.
            feedback.Flags = PlayableOnlineQualityFeedbackWireV15.EncodeInputRedundancy(
                feedback.Flags,
                (int)clientInputRedundancy.CurrentRedundancy(Time.realtimeSinceStartupAsDouble));
            // The feedback is best effort: a failed send is ignored, and sendPending is raised
            // only when the send reports success.
            if (TrySendBestEffortQualityFeedback(serverConnection, serverHeartbeatTick, in feedback,
                clientTelemetry, localSlot))
                sendPending = true;
            // Capabilities ride on heartbeats until one send succeeds. After that the flag stops
            // them, and a failed attempt is simply retried on the next heartbeat.
            if (!clientCapabilitiesSent && TrySendClientCapabilities())
            {
                clientCapabilitiesSent = true;
                sendPending = true;
            }
            return;
        }
        if (message == (byte)ControlMessage.PeerLeft)
        {
            // The payload must be exactly 5 bytes, one slot byte and one uint watermark. A second
            // peer-left message is rejected while the previous one is still marked available.
            if (reader.Length - reader.GetBytesRead() != 5
                || clientPeerLeftAvailable)
                throw new InvalidOperationException("peer-left-payload");
            int departedSlot = reader.ReadByte();
            var criticalWatermark = reader.ReadUInt();
            // The departed slot must lie inside the roster and must not be the local player's own
            // slot.
            if (departedSlot < 0 || departedSlot >= ActorCount
                || departedSlot == localSlot)
                throw new InvalidOperationException("peer-left-slot");
            // The watermark cannot name a critical event this client has not accepted yet. For
            // example, with lastReliableCriticalEventId at 40, a watermark of 41 throws and a
            // watermark of 40 passes.
            if (criticalWatermark > lastReliableCriticalEventId)
                throw new InvalidOperationException("peer-left-critical-watermark");
            clientPeerLeftSlot = departedSlot;
            clientPeerLeftCriticalWatermark = criticalWatermark;
            clientPeerLeftAvailable = true;
            clientPeerLeftReceivedSlot = departedSlot;
            clientRuntimeTrafficObserved = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_RECEIVED slot=" + localSlot
                + " departedSlot=" + departedSlot
                + " criticalWatermark=" + criticalWatermark + " reliable=1");
            return;
        }
        if (message == (byte)ControlMessage.HeartbeatAcknowledged)
        {
            // Acknowledgements must strictly increase, so a repeated or older value is rejected
            // rather than ignored.
            if (!TryReadExactUInt(ref reader, out var acknowledged)
                || acknowledged <= lastHeartbeatAcknowledged)
                throw new InvalidOperationException("heartbeat-ack-invalid");
            lastHeartbeatAcknowledged = acknowledged;
            if (clientTelemetry != null)
                clientTelemetry.RecordHeartbeatAcknowledged(
                    acknowledged, Time.realtimeSinceStartupAsDouble);
            clientRuntimeTrafficObserved = true;
            return;
        }
        if (message == (byte)ControlMessage.MatchAwards)
        {
            var awards = default(PlayableOnlineMatchAwardFrameV19);
            // Awards are accepted only after a MatchEnded critical event has set
            // clientMatchEndedEventId, and only when they carry that same event id. They are
            // accepted once per match: already-stored awards (a nonzero MatchEventId) or the
            // available flag cause a rejection.
            if (!PlayableOnlineMatchAwardWireV19.TryReadPayload(
                    ref reader, ActorCount, ref awards)
                || clientMatchEndedEventId == 0
                || awards.MatchEventId != clientMatchEndedEventId
                || clientMatchAwards.MatchEventId != 0
                || clientMatchAwardsAvailable)
                throw new InvalidOperationException("match-awards-payload");
            clientMatchAwards = awards;
            clientMatchAwardsAvailable = true;
            clientRuntimeTrafficObserved = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_RECEIVED slot=" + localSlot
                + " matchEventId=" + awards.MatchEventId
                + " actors=" + awards.ActorCount
                + " bytes=" + PlayableOnlineMatchAwardWireV19.PacketBytes(
                    (int)awards.ActorCount)
                + " reliable=1");
            return;
        }
        if (message == (byte)ControlMessage.LevelLoad)
        {
            var wireTransition = default(PlayableOnlineLevelTransitionFrameV15);
            if (!PlayableOnlineLevelTransitionWireV15.TryReadPayload(
                    ref reader, ref wireTransition))
                throw new InvalidOperationException("level-load-length");
            // The wire frame is copied field by field into the runtime transition type that the
            // rest of the client consumes.
            var transition = new PlayableOnlineLevelTransition
            {
                Epoch = wireTransition.Epoch,
                RoundNumber = wireTransition.RoundNumber,
                MapId = wireTransition.MapId,
                RoundSeed = wireTransition.RoundSeed
            };
            // A new load needs a nonzero epoch strictly above the loaded one. No earlier load may
            // still be pending, either by flag or by a pending epoch above the loaded epoch. The
            // client must not be waiting for round start, and the round must be at least 1. For
            // example, with loaded epoch 3, epoch 3 throws and epoch 4 passes if nothing is
            // pending.
            if (transition.Epoch == 0
                || transition.Epoch <= clientLoadedLevelEpoch
                || clientLevelLoadAvailable
                || pendingClientLevelLoad.Epoch > clientLoadedLevelEpoch
                || clientAwaitingRoundStart
                || transition.RoundNumber < 1)
                throw new InvalidOperationException("level-load-payload");
            // A rejoining client that has not been seated yet may only load the level its invite
            // announced. Both epoch and round must match the stored invite.
            if (clientRejoinMode && !clientRejoinSeated)
            {
                if (!clientRejoinInviteReceived
                    || clientRejoinInvite.Epoch != transition.Epoch
                    || clientRejoinInvite.RoundNumber != transition.RoundNumber)
                    throw new InvalidOperationException(
                        "rejoin-level-load-without-invite : epoch=" + transition.Epoch
                        + " round=" + transition.RoundNumber
                        + " invite=" + (clientRejoinInviteReceived ? 1 : 0)
                        + " inviteEpoch=" + clientRejoinInvite.Epoch
                        + " inviteRound=" + clientRejoinInvite.RoundNumber);
            }
            // The load is stored for later consumption; this method only raises the availability
            // flag.
            pendingClientLevelLoad = transition;
            clientLevelLoadAvailable = true;
            clientRuntimeTrafficObserved = true;
            // Before the new level applies, local command input is neutralised and prediction is
            // reset under a label that carries the epoch.
            NeutralizeLocalCommandInputForLevelTransition();
            ResetLocalPrediction("level-load-epoch-" + transition.Epoch);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_LOAD_RECEIVED slot=" + localSlot
                + " epoch=" + transition.Epoch
                + " round=" + transition.RoundNumber
                + " mapId=" + transition.MapId
                + " roundSeed=" + transition.RoundSeed);
            OnlineStartupTimeline.Mark(
                "level-load-received",
                "round-" + transition.RoundNumber + "-map-" + transition.MapId);
            return;
        }
        if (message == (byte)ControlMessage.RoundStart)
        {
            // Round start must name exactly the epoch that is already loaded, and it is refused
            // while a previous round start is still pending.
            if (!TryReadExactUInt(ref reader, out var epoch)
                || epoch == 0
                || epoch != clientLoadedLevelEpoch
                || clientRoundStartAvailable)
                throw new InvalidOperationException("round-start-payload");
            pendingClientRoundStartEpoch = epoch;
            clientRoundStartAvailable = true;
            clientRuntimeTrafficObserved = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_START_RECEIVED slot=" + localSlot + " epoch=" + epoch);
            OnlineStartupTimeline.Mark("round-start-received", "epoch-" + epoch);
            return;
        }
        if (message == (byte)ControlMessage.ReturnToLobby)
        {
            // Entering the lobby needs a nonzero epoch strictly above the current rematch epoch,
            // and the client must not already be in the lobby.
            if (!TryReadExactUInt(ref reader, out var epoch)
                || epoch == 0
                || epoch <= rematchEpoch
                || inRematchLobby)
                throw new InvalidOperationException("return-lobby-payload");
            rematchEpoch = epoch;
            // Ready state from any earlier lobby is discarded on entry.
            rematchReadyMask = 0;
            inRematchLobby = true;
            clientRuntimeTrafficObserved = true;
            ResetLocalPrediction("return-lobby-epoch-" + epoch);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_RETURN_LOBBY_RECEIVED slot=" + localSlot + " epoch=" + epoch);
            return;
        }
        if (message == (byte)ControlMessage.RematchState)
        {
            // The payload is exactly 5 bytes: a uint epoch followed by a one-byte ready mask.
            if (reader.Length - reader.GetBytesRead() != 5)
                throw new InvalidOperationException("rematch-state-length");
            var epoch = reader.ReadUInt();
            var mask = reader.ReadByte();
            // Any bit set in the received mask but absent from the roster mask for ActorCount
            // rejects the message. The state must also belong to the current lobby epoch.
            var rosterMask = OnlineSessionPolicy.OccupiedMaskForCount(ActorCount);
            if (!inRematchLobby || epoch != rematchEpoch || (mask & ~rosterMask) != 0)
                throw new InvalidOperationException("rematch-state-payload");
            rematchReadyMask = mask;
            clientRuntimeTrafficObserved = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_STATE slot=" + localSlot
                + " epoch=" + epoch + " readyMask=" + mask);
            return;
        }
        if (message == (byte)ControlMessage.RematchStart)
        {
            // The start is checked against the ready mask most recently accepted from
            // RematchState, and it is refused if a start is already pending.
            if (!TryReadExactUInt(ref reader, out var epoch)
                || !inRematchLobby
                || epoch != rematchEpoch
                || !OnlineSessionPolicy.IsPlausibleRematchReadyMask(
                    ActorCount, rematchReadyMask)
                || rematchStartAvailable)
                throw new InvalidOperationException("rematch-start-payload");
            pendingRematchStartEpoch = epoch;
            rematchStartAvailable = true;
            clientRuntimeTrafficObserved = true;
            ResetLocalPrediction("rematch-start-epoch-" + epoch);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_START_RECEIVED slot=" + localSlot
                + " epoch=" + epoch);
            return;
        }
        if (message == (byte)ControlMessage.CriticalEvent)
        {
            // Critical event payloads have a fixed size that depends only on ActorCount, so any
            // other remaining length is rejected before decoding.
            var payloadBytes = PlayableOnlineEventProtocolV11.EventPayloadBytes(ActorCount);
            if (reader.Length - reader.GetBytesRead() != payloadBytes)
                throw new InvalidOperationException("critical-event-length");
            var criticalEvent = ReadEventPayload(ref reader);
            // The event must follow lastReliableCriticalEventId. The diagnostic separates a gap in
            // ids from a bad payload: with a last id of 12, an event id of 15 reports a contiguity
            // break, while id 13 with invalid fields reports an out-of-contract payload.
            if (!PlayableOnlineEventProtocolV11.IsValidAfter(
                    ref criticalEvent, lastReliableCriticalEventId, ActorCount))
                throw new InvalidOperationException(
                    "critical-event-payload : cause="
                    + (criticalEvent.EventId != lastReliableCriticalEventId + 1u ? "rupture-de-contiguite" : "charge-hors-contrat")
                    + " eventIdRecu=" + criticalEvent.EventId
                    + " ancreAttendue=" + (lastReliableCriticalEventId + 1u)
                    + " lastReliableCriticalEventId=" + lastReliableCriticalEventId
                    + " type=" + criticalEvent.Type
                    + " subject=" + criticalEvent.SubjectSlot
                    + " other=" + criticalEvent.OtherSlot
                    + " entityId=" + criticalEvent.EntityId
                    + " round=" + criticalEvent.RoundNumber
                    + " scores=" + (criticalEvent.Scores == null ? -1 : criticalEvent.Scores.Length)
                    + " actorCount=" + ActorCount);
            // This causal check runs only once a snapshot exists. The event must not lie ahead of
            // that snapshot's server tick and critical watermark.
            if (hasLatestSnapshot
                && !PlayableOnlineEventProtocolV11.IsCausallyValidAtSnapshot(
                    ref criticalEvent, latestSnapshotServerTick, latestSnapshotCriticalEventId))
                throw new InvalidOperationException(
                    "critical-event-future-of-watermark : cause=evenement-devant-le-watermark"
                    + " eventId=" + criticalEvent.EventId
                    + " type=" + criticalEvent.Type
                    + " eventServerTick=" + criticalEvent.ServerTick
                    + " snapshotServerTick=" + latestSnapshotServerTick
                    + " criticalWatermark=" + latestSnapshotCriticalEventId
                    + " actorCount=" + ActorCount);
            if (criticalEvent.Type == PlayableOnlineEventType.BotControlled)
            {
                // The policy returns the updated bot mask. A failure means either a slot outside
                // the roster or a seat that is already bot-controlled, and the message reports
                // which one.
                if (!OnlineSessionPolicy.TryObserveUniqueBotControlledSlot(
                        ActorCount, criticalEvent.SubjectSlot, botControlledMask,
                        out var updated))
                    throw new InvalidOperationException(
                        "bot-controlled-duplicate-or-slot"
                        + " : cause=" + (criticalEvent.SubjectSlot < 0
                        || criticalEvent.SubjectSlot >= ActorCount
                            ? "slot-hors-roster" : "siege-deja-bot")
                        + " botSlot=" + criticalEvent.SubjectSlot
                        + " botControlledMask=" + botControlledMask
                        + " eventId=" + criticalEvent.EventId
                        + " actorCount=" + ActorCount);
                botControlledMask = updated;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_BOT_CONTROLLED_RECEIVED slot=" + localSlot
                    + " botSlot=" + criticalEvent.SubjectSlot
                    + " eventId=" + criticalEvent.EventId + " reliable=1");
            }
            else if (criticalEvent.Type == PlayableOnlineEventType.SeatRestored)
            {
                // The inverse of the bot case: the seat must currently be bot-controlled for it to
                // be restored, and the policy returns the mask with that seat released.
                if (!OnlineSessionPolicy.TryObserveSeatRestoredSlot(
                        ActorCount, criticalEvent.SubjectSlot, botControlledMask,
                        out var updated))
                    throw new InvalidOperationException(
                        "seat-restored-without-bot-or-slot"
                        + " : cause=" + (criticalEvent.SubjectSlot < 0
                        || criticalEvent.SubjectSlot >= ActorCount
                            ? "slot-hors-roster" : "siege-pas-bot")
                        + " seatSlot=" + criticalEvent.SubjectSlot
                        + " botControlledMask=" + botControlledMask
                        + " eventId=" + criticalEvent.EventId
                        + " actorCount=" + ActorCount);
                botControlledMask = updated;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_RESTORED_RECEIVED slot="
                    + localSlot + " seatSlot=" + criticalEvent.SubjectSlot
                    + " eventId=" + criticalEvent.EventId
                    + " botControlledMask=" + botControlledMask + " reliable=1");
            }
            // The MatchEnded id is kept so that a later MatchAwards message can be matched against
            // it.
            if (criticalEvent.Type == PlayableOnlineEventType.MatchEnded)
                clientMatchEndedEventId = criticalEvent.EventId;
            // The event is queued only after every check has passed. The id then becomes the new
            // anchor for the next contiguity check and for PeerLeft watermark validation.
            criticalEventInbox.Enqueue(criticalEvent);
            lastReliableCriticalEventId = criticalEvent.EventId;
            CriticalEventsReceived++;
            clientRuntimeTrafficObserved = true;
            // The round-transition flag is recomputed from the previous value and this event's
            // type.
            clientRoundTransitionOpen = PlayableOnlineTransitionLivenessPolicy
                .ObserveCriticalEvent(
                    clientRoundTransitionOpen,
                    criticalEvent.Type);
            ObserveLocalPathEchoAuthoritativeEvent(in criticalEvent);
            // A new round re-arms the match summary telemetry, so it can be logged again for this
            // round.
            if (criticalEvent.Type == PlayableOnlineEventType.RoundStarted
                && telemetryMatchSummaryLogged)
            {
                telemetryMatchSummaryLogged = false;
            }
            if (criticalEvent.Type == PlayableOnlineEventType.RoundStarted)
                BeginClientNetworkMatch();
            if (criticalEvent.Type == PlayableOnlineEventType.RoundEnded)
                ResetLocalPrediction(
                    "round-ended-event-" + criticalEvent.EventId);
            // Disc-related events also go to a separate tap queue. CarrierDetached counts only
            // when its StateCode is 1.
            if (criticalEvent.Type == PlayableOnlineEventType.DiscCollected
                || criticalEvent.Type == PlayableOnlineEventType.DiscThrown
                || criticalEvent.Type == PlayableOnlineEventType.PassRejected
                || criticalEvent.Type == PlayableOnlineEventType.StunCollision
                || (criticalEvent.Type == PlayableOnlineEventType.CarrierDetached
                    && criticalEvent.StateCode == 1)
                || criticalEvent.Type == PlayableOnlineEventType.DiscCaught)
            {
                // The queue is capped at 128. Oldest entries are dropped until there is room, so
                // after the enqueue the count is at most 128. Every drop is counted, but the
                // warning is logged only the first time, because the warned flag is never cleared
                // here.
                while (reliableDiscTransitionTaps.Count >= 128)
                {
                    var dropped = reliableDiscTransitionTaps.Dequeue();
                    discTransitionTapsDropped++;
                    if (!discTransitionTapDropWarned)
                    {
                        // Une seule trace le jour où la saturation survient.
                        discTransitionTapDropWarned = true;
                        Debug.LogWarning(
                            "[SOLVEDEXNet] PLAYABLE_DISC_TRANSITION_TAPS_SATURATED slot="
                            + localSlot + " count=" + reliableDiscTransitionTaps.Count
                            + " capacity=" + 128
                            + " jete=oldest typeJete=" + dropped.Type
                            + " eventIdJete=" + dropped.EventId
                            + " entityIdJete=" + dropped.EntityId
                            + " typeEntrant=" + criticalEvent.Type
                            + " eventIdEntrant=" + criticalEvent.EventId
                            + " session=continuing");
                    }
                }
                reliableDiscTransitionTaps.Enqueue(criticalEvent);
                // The high-water mark of the tap queue is kept for diagnostics.
                if (reliableDiscTransitionTaps.Count > discTransitionTapPeak)
                    discTransitionTapPeak = reliableDiscTransitionTaps.Count;
            }
            // The retained-discs flag is cleared whenever the policy classifies this event type as
            // ending a disc's lifetime.
            if (OnlineDiscPageCarryOverPolicy.EndsDiscLifetime(criticalEvent.Type))
                clientHasRetainedDiscs = false;
            // Every accepted critical event, whatever its type, is offered to the predicted-action
            // confirmation step.
            EnqueuePredictedActionConfirmation(in criticalEvent);
            if (NetMode.VerboseNetworkLogging)
                Debug.Log("[SOLVEDEXNet] PLAYABLE_CRITICAL_EVENT_RECEIVED slot=" + localSlot
                    + " eventId=" + criticalEvent.EventId
                    + " type=" + criticalEvent.Type
                    + " serverTick=" + criticalEvent.ServerTick
                    + " pipeline=ControlReliable");
            return;
        }
        if (message == OnlineProtocolV28.RejoinInviteMessage)
        {
            var invite = default(RejoinInviteV28);
            string invitalCause = null;
            // An invite is valid only in rejoin mode, while not yet seated, with no invite already
            // held, with a wire read that succeeds, and with an epoch above the loaded level. The
            // reported cause is the wire decoder's own cause when it gives one, otherwise the
            // first state condition that failed.
            if (!clientRejoinMode
                || clientRejoinSeated
                || clientRejoinInviteReceived
                || !RejoinInviteWireV28.TryRead(
                    ref reader, ActorCount, ref invite, ref invitalCause)
                || invite.Epoch <= clientLoadedLevelEpoch)
                throw new InvalidOperationException(
                    "rejoin-invite-invalid : cause="
                    + (invitalCause ?? (!clientRejoinMode ? "pas-un-retour"
                        : clientRejoinSeated ? "deja-assis"
                        : clientRejoinInviteReceived ? "invitation-en-cours"
                        : "epoque-perimee")));
            clientRejoinInvite = invite;
            clientRejoinInviteReceived = true;
            // A fresh invite starts out unconsumed.
            clientRejoinInvitationConsumed = false;
            clientRuntimeTrafficObserved = true;
            ClientRejoinInvitesReceived++;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_INVITE_RECEIVED slot=" + localSlot
                + " epoch=" + invite.Epoch + " round=" + invite.RoundNumber
                + " botMask=" + invite.BotMask + " winner=" + invite.WinnerSlot
                + " reports=" + ClientRejoinReportsReceived);
            return;
        }
        if (message == OnlineProtocolV28.SeatHandbackMessage)
        {
            var handback = default(SeatHandbackV28);
            string handbackCause = null;
            // A handback is valid only for a rejoining client that is not yet seated and is
            // waiting for round start, and only when the decoded seat equals the local slot.
            if (!clientRejoinMode
                || clientRejoinSeated
                || !clientAwaitingRoundStart
                || !SeatHandbackWireV28.TryRead(
                    ref reader, ActorCount, out handback, out handbackCause)
                || handback.Seat != localSlot)
                throw new InvalidOperationException(
                    "seat-handback-invalid : cause="
                    + (handbackCause ?? (!clientRejoinMode ? "pas-un-retour"
                        : clientRejoinSeated ? "deja-assis"
                        : !clientAwaitingRoundStart ? "niveau-non-accuse"
                        : "siege-etranger")));
            ApplySeatHandback(in handback);
            return;
        }
        if (message == OnlineProtocolV28.ServerNoticeMessage)
        {
            var notice = default(ServerNoticeCode);
            string noticeCause = null;
            // Decoding failures carry the decoder's cause into the exception. A valid notice is
            // handed to ObserveServerNotice.
            if (!ServerNoticeWireV28.TryRead(
                    ref reader, out notice, out noticeCause))
                throw new InvalidOperationException(
                    "server-notice-invalid cause=" + noticeCause);
            clientRuntimeTrafficObserved = true;
            ObserveServerNotice(notice);
            return;
        }
        if (message == (byte)ControlMessage.Pong)
        {
            // The uint payload is read only to check its size and is then discarded. The message
            // is logged but changes no state.
            if (!TryReadExactUInt(ref reader, out _))
                throw new InvalidOperationException("lobby-pong-invalid");
            Debug.Log("[SOLVEDEXNet] PLAYABLE_LOBBY_TRAILER_TOLERATED slot="
                + localSlot);
            return;
        }
        // Emote messages are decoded entirely by ClientRecevoirLEmote, which reads from the same
        // reader.
        if (message == EmoteWireV29.DiffusionMessageType)
        {
            ClientRecevoirLEmote(ref reader);
            return;
        }
        // Any type not matched above is treated as a protocol error, and the exception carries the
        // type number.
        throw new InvalidOperationException("client-control-type-" + message);
    }
    /// <summary>
    /// Sends at most one pass of server transitions, in this order: peer left, match awards, level
    /// load, round start, return to lobby, rematch state, then rematch start. A failed send returns
    /// at once, so every later transition waits for a future call, and each pending flag is cleared
    /// only after its send succeeds.
    /// </summary>
    void SendPendingServerTransitions(ref bool sendPending)
    {
        if (peerLeftBroadcastPending)
        {
            // While the departure is held, nothing else in this method is sent either.
            if (PeerLeftHeldForSurvivorCrown())
                return;
            if (!TrySendPeerLeftTransition(ref sendPending))
                return;
            peerLeftBroadcastPending = false;
            peerDepartureAnnounced = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_BROADCAST departedSlot="
                + pendingPeerLeftSlot
                + " survivorConnections=" + ConnectedCount()
                + " criticalWatermark=" + latestCriticalEventId);
            return;
        }
        // Once a departure has been announced, this method sends no further server transitions.
        if (peerDepartureAnnounced)
            return;
        if (matchAwardsBroadcastPending)
        {
            if (!TrySendMatchAwardsTransition(ref sendPending))
                return;
            matchAwardsBroadcastPending = false;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_BROADCAST matchEventId="
                + serverMatchAwards.MatchEventId
                + " actors=" + serverMatchAwards.ActorCount
                + " bytes=" + PlayableOnlineMatchAwardWireV19.PacketBytes(
                    (int)serverMatchAwards.ActorCount));
        }
        // Level load is held back while a rematch start is pending, whether as a flag or still
        // waiting in its outbox.
        if (levelLoadBroadcastPending
            && !rematchStartBroadcastPending
            && !rematchStartTransitionOutbox.HasPending)
        {
            if (!TrySendLevelLoadTransition(ref sendPending))
                return;
            levelLoadBroadcastPending = false;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_LOAD_BROADCAST epoch=" + levelEpoch
                + " round=" + pendingClientLevelLoad.RoundNumber
                + " mapId=" + pendingClientLevelLoad.MapId
                + " roundSeed=" + pendingClientLevelLoad.RoundSeed
                + " path=" + (string.IsNullOrEmpty(pendingLevelLoadPath) ? "unknown" : pendingLevelLoadPath));
        }
        if (roundStartBroadcastPending)
        {
            // With no connected slots, the round start either waits or, when only returning
            // players are awaited, is completed without any send. Completion clears every slot's
            // outbox pair and records the epoch as broadcast.
            if (ConnectedSlotMask() == 0)
            {
                if (!ServerAwaitsOnlyReturnees)
                    return;
                for (int slot = 0; slot < ActorCount; slot++)
                    roundStartTransitionOutbox.RemovePair(slot);
                roundStartBroadcastPending = false;
                lastRoundStartBroadcastEpoch = levelEpoch;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_START_VACUOUS epoch="
                    + levelEpoch + " waiting=" + rejoinWaiting.Count
                    + " reason=aucun-humain-revenant-en-attente");
            }
            else
            {
                // If not every client has loaded, unloaded armed seats are deferred and the
                // recovery is counted and logged. The broadcast is still attempted right after
                // rather than aborted.
                if (!ServerAllClientsLoaded(levelEpoch))
                {
                    string cause = "round-start-peer-state-changed";
                    byte deferredByFirst = DeferRoundStartForUnloadedArmedSeats(levelEpoch);
                    RoundStartBarrierRecoveries++;
                    Debug.LogWarning(
                        "[SOLVEDEXNet] PLAYABLE_ROUND_START_BARRIER_MOVED cause=" + cause
                        + " epoch=" + levelEpoch + " deferredMask=" + deferredByFirst
                        + " connectedMask=" + UnvalidatedConnectedSlotMask()
                        + " loadedMask=" + LevelLoadedMask(levelEpoch)
                        + " action=differe-sans-quit-70");
                }
                if (!TrySendUIntTransition(
                        roundStartTransitionOutbox, ControlMessage.RoundStart,
                        DeferredTransitionKind.RoundStart, levelEpoch,
                        "round-start", ref sendPending))
                    return;
                roundStartBroadcastPending = false;
                // The epoch is recorded as broadcast only after a successful send, or in the
                // vacuous branch above.
                lastRoundStartBroadcastEpoch = levelEpoch;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_START_BROADCAST epoch=" + levelEpoch);
            }
        }
        if (returnLobbyBroadcastPending)
        {
            // Return to lobby carries the rematch epoch, which becomes the lobby epoch that
            // clients check on later RematchState and RematchStart messages.
            if (!TrySendUIntTransition(
                    returnLobbyTransitionOutbox, ControlMessage.ReturnToLobby,
                    DeferredTransitionKind.ReturnToLobby, rematchEpoch,
                    "return-lobby", ref sendPending))
                return;
            returnLobbyBroadcastPending = false;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_RETURN_LOBBY_BROADCAST epoch="
                + rematchEpoch);
        }
        if (rematchStateBroadcastPending)
        {
            if (!TrySendRematchStateTransition(ref sendPending))
                return;
            rematchStateBroadcastPending = false;
        }
        if (rematchStartBroadcastPending)
        {
            // The ready mask is refreshed before the barrier decision, so the decision sees
            // current readiness.
            RefreshRematchReadyMask();
            byte connectedMask = ConnectedSlotMask();
            var gate = OnlineSessionPolicy.ResolveRematchStartBarrier(
                connectedMask, rematchReadyMask,
                rematchStartArmedConnectedMask, pendingRematchStartEpoch,
                rematchEpoch);
            // Wait leaves everything pending for a later call. Any other result that is not Full
            // hands the start to HoldRematchStartForRecompute instead of sending it.
            if (gate == OnlineRematchBarrierDecision.Wait)
                return;
            if (gate != OnlineRematchBarrierDecision.Full)
            {
                HoldRematchStartForRecompute(gate, connectedMask);
                return;
            }
            if (!TrySendUIntTransition(
                    rematchStartTransitionOutbox, ControlMessage.RematchStart,
                    DeferredTransitionKind.RematchStart, pendingRematchStartEpoch,
                    "rematch-start", ref sendPending))
                return;
            rematchStartBroadcastPending = false;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_START_BROADCAST epoch="
                + pendingRematchStartEpoch);
            LogRematchBarrier("start-sent");
        }
    }
    /// <summary>
    /// Sends the client's own reliable transitions to the server through slot 0 of each outbox: the
    /// level-loaded acknowledgement first, then rematch readiness. A failed begin or complete
    /// returns with the flag still set, so a stuck acknowledgement also delays the ready message
    /// until a later call.
    /// </summary>
    void SendPendingClientTransitions(ref bool sendPending)
    {
        if (levelLoadedAckPending)
        {
            if (!TryBeginReliableTransition(
                    levelLoadedTransitionOutbox, 0, serverConnection, "level-loaded",
                    out var writer))
                return;
            // The layout is one type byte followed by the acknowledged epoch as a uint.
            writer.WriteByte(83);
            writer.WriteUInt(levelLoadedAckEpoch);
            if (!TryCompleteReliableTransition(
                    levelLoadedTransitionOutbox, 0, writer, "level-loaded"))
                return;
            levelLoadedAckPending = false;
            sendPending = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_LOADED_SENT slot=" + localSlot + " epoch=" + levelLoadedAckEpoch);
        }
        if (rematchReadySendPending)
        {
            if (!TryBeginReliableTransition(
                    rematchReadyTransitionOutbox, 0, serverConnection, "rematch-ready",
                    out var writer))
                return;
            // The layout is one type byte, the uint lobby epoch, and then one byte holding 1 for
            // ready or 0 for not ready.
            writer.WriteByte(86);
            writer.WriteUInt(rematchEpoch);
            writer.WriteByte(requestedRematchReady ? (byte)1 : (byte)0);
            if (!TryCompleteReliableTransition(
                    rematchReadyTransitionOutbox, 0, writer, "rematch-ready"))
                return;
            rematchReadySendPending = false;
            sendPending = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_READY_SENT slot=" + localSlot
                + " epoch=" + rematchEpoch
                + " ready=" + (requestedRematchReady ? 1 : 0));
        }
    }
    /// <summary>
    /// Stores the action in a ring of 24 entries at index count modulo 24, overwriting the oldest
    /// entry once full. For example, the 25th action (count 24) lands at index 0. The count itself
    /// keeps growing.
    /// </summary>
    void RecordLocalAction(byte kind)
    {
        localActionRing[localActionRingCount % 24] = new LocalActionMark
        {
            Kind = kind,
            Realtime = Time.realtimeSinceStartup,
            Frame = Time.frameCount
        };
        localActionRingCount++;
    }
    /// <summary>
    /// Maps the kinds written by LatchLocalEdges: 1 dash, 2 attack, 3 throw; any other value shows
    /// as "?".
    /// </summary>
    static string LocalActionLabel(byte kind)
    {
        if (kind == 1) return "dash";
        if (kind == 2) return "attaque";
        if (kind == 3) return "lancer";
        return "?";
    }
    /// <summary>
    /// Converts this frame's raw button flags into latched presses. Skipped for synthetic input or
    /// when there is no input source.
    /// </summary>
    void LatchLocalEdges()
    {
        if (syntheticInput || localInputSource == null)
            return;
        var dash = localInputSource.inputDash;
        // Only a rising edge is timed and recorded: pressed now and not already latched. Holding
        // the button across frames therefore records one action until the latch is cleared
        // elsewhere.
        if (dash && !latchDash)
        {
            dashLatchMetricAvailable = true;
            dashLatchedAt = Time.realtimeSinceStartup;
            dashLatchedFrame = Time.frameCount;
            RecordLocalAction(1);
        }
        var attack = localInputSource.inputAttack;
        if (attack && !latchAttack)
        {
            attackLatchMetricAvailable = true;
            attackLatchedAt = Time.realtimeSinceStartup;
            attackLatchedFrame = Time.frameCount;
            RecordLocalAction(2);
        }
        var throwInput = localInputSource.inputThrow;
        if (throwInput && !latchThrow)
        {
            throwLatchMetricAvailable = true;
            throwLatchedAt = Time.realtimeSinceStartup;
            throwLatchedFrame = Time.frameCount;
            RecordLocalAction(3);
        }
        // The latches are ORed, so a press seen in any frame survives until something else clears
        // it.
        latchDash |= dash;
        latchAttack |= attack;
        latchThrow |= throwInput;
        // The source flags are cleared so that the same press is not read twice on the next frame.
        localInputSource.inputDash = false;
        localInputSource.inputAttack = false;
        localInputSource.inputThrow = false;
    }
    void SendCommandsAtCadence(ref bool sendPending)
    {
        // The scheduler receives the leftover accumulator, the unscaled frame time, a 1/60 s step
        // and 8 as its last argument. It returns how many emissions are due, the seconds left
        // over, and any dropped or starved time.
        var cadence = PlayableOnlineElapsedCadenceScheduler.Schedule(
            commandAccumulator,
            Time.unscaledDeltaTime,
            1f / 60f,
            8);
        // The leftover time is carried into the next frame, so the rate does not drift with frame
        // length.
        commandAccumulator = (float)cadence.RemainingSeconds;
        // The burst policy may allow fewer sends than are due; the difference is counted as
        // coalesced commands.
        var sent = ClientCommandEmissions(cadence.EmissionCount);
        for (var send = 0; send < sent; send++)
        {
            if (SendCommand())
                sendPending = true;
        }
        var collapsed = cadence.EmissionCount - sent;
        if (collapsed > 0)
            CommandsCoalesced += collapsed;
        // Dropped emissions report an input gap and log the starvation time. Coalescing alone
        // reports only the gap.
        if (cadence.DroppedEmissionCount > 0)
        {
            NotifyLocalPathEchoInputGap(clientTick);
            LogTickStarvation("client", (float)cadence.StarvationSeconds);
        }
        else if (collapsed > 0)
        {
            NotifyLocalPathEchoInputGap(clientTick);
        }
    }

    /// <summary>
    /// The number of due emissions is limited by the configured burst maximum and by whether
    /// prediction is enabled.
    /// </summary>
    int ClientCommandEmissions(int due)
    {
        return PlayableOnlineCommandBurstPolicy.Emissions(
            due, clientCommandBurstMaximum, predictionEnabled);
    }
}
