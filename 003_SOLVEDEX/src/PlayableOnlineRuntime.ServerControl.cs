/*
 * Handles reliable control traffic on both ends of a session. ReadServerControl runs on the server
 * and dispatches one peer message on its leading type byte. DrainClient runs on the client: it
 * empties the transport queue for the server connection, sends snapshots and control messages to
 * their readers by pipeline, and then enforces a silence timeout. Malformed server-side input goes
 * to RejectMalformed and the method returns without changing peer state. The ref sendPending flag
 * is raised only when a reply was actually queued, so the caller knows a flush is needed.
 */
using System;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Each branch returns after handling its type, so at most one handler runs per message. A type
    /// byte that no branch matches falls through to the rejection at the end.
    /// </summary>
    private void ReadServerControl(ServerPeer peer, ref DataStreamReader reader, ref bool sendPending)
    {
        // Without a type byte, ReadByte would read past the end of the message, so an empty
        // message is rejected first.
        if (reader.Length < 1) { RejectMalformed(peer, "control-empty"); return; }
        byte type = reader.ReadByte();
        if (type == (byte)ControlMessage.Heartbeat)
        {
            uint sequence;
            // Sequence zero is invalid. The acknowledgement echoes the received sequence. It is
            // sent best-effort, so a failed send does not reject the peer.
            if (!TryReadExactUInt(ref reader, out sequence) || sequence == 0u) { RejectMalformed(peer, "heartbeat-payload"); return; }
            peer.RuntimeTrafficObserved = true;
            if (TrySendBestEffortControl(peer.Connection, ControlMessage.HeartbeatAcknowledged, sequence, peer.Telemetry, peer.Slot, "heartbeat-ack")) sendPending = true;
            return;
        }
        if (type == (byte)ControlMessage.HeartbeatAcknowledged)
        {
            uint ackSequence;
            PlayableOnlineQualityFeedbackV15 feedback = default(PlayableOnlineQualityFeedbackV15);
            if (reader.Length - reader.GetBytesRead() != MaxEventsPerSnapshot)
            {
                RejectMalformed(peer, "server-heartbeat-ack-length"); return;
            }
            ackSequence = reader.ReadUInt();
            // The ack must be strictly newer than the last one and no newer than the last
            // heartbeat sent. For example, with LastHeartbeatAcknowledged 4 and HeartbeatSequence
            // 7, acks 5 to 7 pass, while 4 (a duplicate) or 8 (never sent) are rejected.
            if (!PlayableOnlineQualityFeedbackWireV15.TryRead(ref reader, out feedback) || ackSequence == 0u || ackSequence <= peer.LastHeartbeatAcknowledged || ackSequence > peer.HeartbeatSequence) { RejectMalformed(peer, "server-heartbeat-ack-payload"); return; }
            peer.LastHeartbeatAcknowledged = ackSequence;
            double rttMilliseconds;
            // Telemetry derives the round-trip time from the acknowledged sequence and the current
            // time. That RTT is then fed to the rate controller below.
            peer.Telemetry.RecordHeartbeatAcknowledged(ackSequence, Time.realtimeSinceStartupAsDouble, out rttMilliseconds);
            peer.QualityFeedback = feedback;
            peer.HasQualityFeedback = true;
            peer.QualityFeedbackReceivedAtSeconds = Time.realtimeSinceStartupAsDouble;
            // A missing rate controller is a server-side invariant failure, not bad peer input, so
            // it throws instead of rejecting the peer.
            if (peer.RateController == null) throw new InvalidOperationException("peer-rate-controller-missing-slot-" + peer.Slot);
            // Observe returns true only when the send rate changed, so the log line records rate
            // changes rather than every ack.
            if (peer.RateController.Observe(feedback, peer.Telemetry.SnapshotBackpressureDropCount, peer.QualityFeedbackReceivedAtSeconds, rttMilliseconds)) LogPeerRateChanged(peer, feedback.SnapshotLossBasisPoints);
            // The network recorder is optional. Measurements are recorded only when both the
            // recorder and this slot's entry exist.
            PlayableOnlineServerPeerNetworkRecorder measurementPeer = serverNetworkRecorder == null ? null : serverNetworkRecorder.Peer(peer.Slot);
            if (measurementPeer != null)
            {
                measurementPeer.ObserveQualityFeedback(feedback.SnapshotLossBasisPoints);
                measurementPeer.ObserveRate(peer.RateController.CurrentRateHz);
            }
            peer.RuntimeTrafficObserved = true;
            return;
        }
        if (type == (byte)ControlMessage.LevelLoaded)
        {
            uint acknowledgedEpoch;
            // The epoch must equal the server's current levelEpoch. Because the stored epoch may
            // equal the ack, a repeated ack for the same level passes and is idempotent; only an
            // older epoch is rejected.
            if (!TryReadExactUInt(ref reader, out acknowledgedEpoch) || acknowledgedEpoch == 0u || acknowledgedEpoch != levelEpoch || peer.LoadedLevelEpoch > acknowledgedEpoch) { RejectMalformed(peer, "level-loaded-payload"); return; }
            peer.LoadedLevelEpoch = acknowledgedEpoch;
            peer.RuntimeTrafficObserved = true;
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_LEVEL_LOADED_ACK slot=" + peer.Slot + " epoch=" + acknowledgedEpoch + " readyMask=" + LevelLoadedMask(acknowledgedEpoch));
            return;
        }
        if (type == OnlineProtocolV28.ClientCapabilitiesMessage)
        {
            uint capabilities;
            string rejection;
            // Capabilities are accepted once per peer, and a second copy is rejected.
            if (peer.ClientCapabilitiesReceived) { RejectMalformed(peer, "client-capabilities cause=deja-recues"); return; }
            if (!ClientCapabilitiesWireV28.TryRead(ref reader, out capabilities, out rejection)) { RejectMalformed(peer, "client-capabilities cause=" + rejection); return; }
            peer.ClientCapabilities = capabilities;
            peer.ClientCapabilitiesReceived = true;
            peer.RuntimeTrafficObserved = true;
            // Bit 0 of the capability mask is logged separately as soiExact.
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_CAPABILITIES slot=" + peer.Slot + " caps=0x" + capabilities.ToString("X", CultureInfo.InvariantCulture) + " soiExact=" + ((capabilities & 1u) != 0 ? 1 : 0));
            return;
        }
        if (type == OnlineProtocolV28.ClientIntentMessage)
        {
            ClientIntentCode intent;
            string rejection;
            if (!ClientIntentWireV28.TryRead(ref reader, out intent, out rejection)) { RejectMalformed(peer, "client-intent cause=" + rejection); return; }
            peer.RuntimeTrafficObserved = true;
            HandleClientIntent(peer, intent);
            return;
        }
        if (type == (byte)ControlMessage.RematchReady)
        {
            // The payload must be exactly 5 bytes: a uint epoch followed by a one-byte ready flag.
            if (reader.Length - reader.GetBytesRead() != 5)
            {
                RejectMalformed(peer, "rematch-ready-length"); return;
            }
            uint readyEpoch = reader.ReadUInt();
            byte ready = reader.ReadByte();
            // If the rematch start for this epoch is already committed in any form (broadcast
            // pending, available, queued in the outbox or recorded as pending), a well-formed
            // ready message is logged and ignored. This keeps a late toggle that races the start
            // from being treated as malformed.
            if (readyEpoch != 0u && readyEpoch == rematchEpoch && ready <= 1 && (rematchStartBroadcastPending || rematchStartAvailable || rematchStartTransitionOutbox.HasPending || pendingRematchStartEpoch == rematchEpoch))
            {
                peer.RuntimeTrafficObserved = true;
                UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_READY_IGNORED_START_COMMITTED slot=" + peer.Slot + " epoch=" + readyEpoch + " ready=" + ready + " inRematchLobby=" + (inRematchLobby ? 1 : 0) + " broadcastPending=" + (rematchStartBroadcastPending ? 1 : 0) + " available=" + (rematchStartAvailable ? 1 : 0) + " outboxPending=" + (rematchStartTransitionOutbox.HasPending ? 1 : 0) + " pendingEpoch=" + pendingRematchStartEpoch);
                return;
            }
            // Outside that case, the peer must be in the rematch lobby, the epoch must be non-zero
            // and current, and the flag must be 0 or 1.
            if (!inRematchLobby || readyEpoch == 0u || readyEpoch != rematchEpoch || ready > 1)
            {
                RejectMalformed(peer, "rematch-ready-payload cause=" + (!inRematchLobby ? "hors-lobby-de-revanche" : readyEpoch == 0u ? "epoch-nul" : readyEpoch != rematchEpoch ? "epoch-hors-epoque" : "ready-hors-borne") + " epochRecu=" + readyEpoch + " epochAttendu=" + rematchEpoch + " readyRecu=" + ready + " (borne 1) pendingEpoch=" + pendingRematchStartEpoch);
                return;
            }
            peer.RuntimeTrafficObserved = true;
            peer.RematchReady = ready != 0;
            // The ready mask is recomputed from every peer, and the new state is armed for
            // broadcast to the connected pair.
            RefreshRematchReadyMask();
            rematchStateBroadcastPending = true;
            rematchStateTransitionOutbox.Arm(ConnectedPairMask());
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_READY_ACCEPTED slot=" + peer.Slot + " epoch=" + readyEpoch + " ready=" + ready + " readyMask=" + rematchReadyMask);
            // Only readying up resets the post-match idle timer; un-readying leaves it unchanged.
            if (ready != 0) postMatchIdleSince = Time.realtimeSinceStartupAsDouble;
            LogRematchBarrier("ready-slot-" + peer.Slot);
            TryArmRematchStart("ready");
            return;
        }
        if (type == (byte)ControlMessage.LobbyPing)
        {
            uint pingId;
            // Any ping id, including zero, is accepted and echoed in a best-effort pong.
            if (!TryReadExactUInt(ref reader, out pingId)) { RejectMalformed(peer, "lobby-ping-payload"); return; }
            if (TrySendBestEffortLobbyPong(peer.Connection, pingId, peer.Telemetry, peer.Slot)) sendPending = true;
            return;
        }
        if (type == (byte)ControlMessage.TeamConfiguration)
        {
            // The three bytes are read only so they can be logged. Team configuration is always
            // ignored here, whatever the payload.
            if (reader.Length - reader.GetBytesRead() != 3)
            {
                RejectMalformed(peer, "lobby-team-configuration-length");
                return;
            }
            int claimedSource = reader.ReadByte();
            int operation = reader.ReadByte();
            int claimedTransferId = reader.ReadByte();
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] TEAM_CONFIGURATION_REJECTED slot=" + peer.Slot + " claimedSource=" + claimedSource + " operation=" + operation + " received=" + claimedTransferId + " reason=partie-deja-lancee action=ignored-after-match-start");
            return;
        }
        // This range check assumes the message types from TransferStateReady to
        // DeterministicSkinDigest have contiguous values. Such messages are logged and dropped
        // rather than rejected.
        if (type >= (byte)ControlMessage.TransferStateReady && type <= (byte)ControlMessage.DeterministicSkinDigest)
        {
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_LOBBY_TRAILER_TOLERATED slot=" + peer.Slot + " type=" + type);
            return;
        }
        if (type == EmoteWireV29.DemandeMessageType)
        {
            ServerRecevoirLaDemandeDEmote(peer, ref reader, ref sendPending);
            return;
        }
        RejectMalformed(peer, "control-type-" + type);
    }
    private void DrainClient(ref bool sendPending)
    {
        // The time is captured once, so every event drained in this call is stamped with the same
        // activity time.
        double now = Time.realtimeSinceStartupAsDouble;
        DataStreamReader reader;
        NetworkPipeline receivedPipeline;
        NetworkEvent.Type receivedEvent;
        // Events are popped until the queue is empty. Event types other than Data and Disconnect
        // are skipped without action.
        while ((receivedEvent = transport.PopEventForConnection(serverConnection, out reader, out receivedPipeline)) != NetworkEvent.Type.Empty)
        {
            if (receivedEvent == NetworkEvent.Type.Disconnect) throw new InvalidOperationException(ClientServerDisconnectedMessage);
            if (receivedEvent == NetworkEvent.Type.Data)
            {
                lastServerActivity = now;
                // The kind -2 marks a snapshot as the last activity, so the silence log can report
                // it.
                if (receivedPipeline == transport.SnapshotStream) { lastServerActivityKind = -2; ReadSnapshot(ref reader); }
                else if (receivedPipeline == transport.ControlReliable) ReadClientControl(ref reader, ref sendPending);
                else throw new InvalidOperationException("client-unexpected-pipeline");
            }
        }
        bool matchTransitionActive = ClientAwaitsTransition();
        double effectiveTimeoutSeconds = ResolveEffectivePeerTimeoutSeconds(clientTelemetry, clientRuntimeTrafficObserved, matchTransitionActive, false);
        bool silenceExpired;
        // While a transition is pending, or before runtime traffic has been seen, silence is a
        // plain elapsed-time comparison. Otherwise the liveness deadline is re-armed from the last
        // activity. For example, with last activity at 10.0 s, a 5 s timeout and now at 15.0 s,
        // the session has expired.
        if (matchTransitionActive || !clientRuntimeTrafficObserved)
            silenceExpired = now - lastServerActivity >= effectiveTimeoutSeconds;
        else
            silenceExpired = clientLivenessDeadline.Arm(lastServerActivity, effectiveTimeoutSeconds) <= now;
        if (silenceExpired)
        {
            UnityEngine.Debug.LogError("[SOLVEDEXNet] PLAYABLE_CLIENT_SERVER_SILENCE slot=" + localSlot + " timeoutSeconds=" + effectiveTimeoutSeconds.ToString("F3", CultureInfo.InvariantCulture) + " silenceSeconds=" + (now - lastServerActivity).ToString("F3", CultureInfo.InvariantCulture) + " awaitingTransition=" + (matchTransitionActive ? 1 : 0) + " roundTransitionOpen=" + (clientRoundTransitionOpen ? 1 : 0) + " runtimeTrafficObserved=" + (clientRuntimeTrafficObserved ? 1 : 0) + " lastMessage=" + DescribeServerActivityKind(lastServerActivityKind) + " phase=" + RuntimePhaseLabel() + " levelEpoch=" + clientLoadedLevelEpoch + " pendingLevelEpoch=" + pendingClientLevelLoad.Epoch + " rematchEpoch=" + rematchEpoch);
            // The state is logged in full before the throw, because the exception ends the client
            // session loop with only a short reason.
            throw new InvalidOperationException("server-activity-timeout");
        }
    }
}
