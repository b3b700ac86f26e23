/*
 * Server-side lobby bookkeeping for connected peers: draining one served peer's events during a
 * grace phase, releasing and disconnecting peers, compacting slots, broadcasting roster snapshots,
 * and encoding or decoding custom-game payloads on the reliable control pipeline. Releasing a peer
 * takes three steps: RequestRelease only sets flags on the ServerPeer,
 * ScheduleRequestedDisconnects calls UTP Disconnect on flagged peers, and
 * FinalizeScheduledDisconnects drains them, frees their admission, clears their array entry and
 * reports retired slots as a bitmask. The send helpers classify a failed UTP status as
 * Backpressure, PeerUnreachable or TransportFault through ObserveLobbySendFailure. An unreachable
 * peer becomes a release request instead of an immediate disconnect. Rejected connections wait in
 * a separate array between Disconnect and drain.
 */
using System;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Pops every pending event for one peer during grace. On Disconnect, Close or an
        /// unreachable heartbeat acknowledgement it forgets the matchmade served seat, clears
        /// CustomMatchStartDelivered, requests release and returns at once, leaving any later
        /// events unpopped. Pings and grace heartbeats are answered under the producer budget.
        /// Other data is only counted and logged once.
        /// </summary>
        private static void TraiterLesEvenementsDUnPairServi(UtpDriverOwner owner, ServerPeer peer, MatchmadeLobbyState matchmadeLobby)
        {
            DataStreamReader reader;
            NetworkPipeline pipeline;

            NetworkEvent.Type networkEvent;
            // Counts Data events that matched none of the recognised grace controls.
            // Sequence-rejected pings and heartbeats skip this counter through their continue.
            int runtimeBytesDropped = 0;
            // The loop ends only when this connection has no event left. Events of other
            // connections are not touched.
            while ((networkEvent = owner.PopEventForConnection(peer.Connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
            {
                // Released as not clean, so FinalizeScheduledDisconnects records this slot in
                // uncleanLeaveSlot instead of counting a clean close.
                if (networkEvent == NetworkEvent.Type.Disconnect)
                {
                    if (matchmadeLobby != null)
                    {
                        matchmadeLobby.OublierSiegeServi(peer.Slot);
                    }
                    peer.CustomMatchStartDelivered = false;
                    LogDisconnect("server", peer.Slot, "servi-deconnecte-pendant-la-grace");
                    RequestRelease(peer, "servi-deconnecte-pendant-la-grace", false);
                    Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_SERVED_PEER_LOST slot="
                        + peer.Slot.ToString() + " servis="
                        + (matchmadeLobby != null
                            ? matchmadeLobby.SiegesDejaServis : 0).ToString()
                        + " action=siege-rendu-a-l-ia");
                    return;
                }

                if (networkEvent != NetworkEvent.Type.Data)
                {
                    continue;
                }

                // Only the reliable control pipeline with at least the type byte is inspected. A
                // known type with the wrong length falls through every branch below and is counted
                // as dropped.
                if (pipeline == owner.ControlReliable && reader.Length >= 1)
                {
                    LobbyMessage runtimeMessage = (LobbyMessage)reader.ReadByte();
                    // A ping is 5 bytes: the type byte plus a uint sequence.
                    if (runtimeMessage == LobbyMessage.Ping && reader.Length == 5)
                    {
                        uint sequence = reader.ReadUInt();
                        // Pings must arrive in exact order. Example: with ExpectedSequence 7, ping
                        // 7 is accepted and moves it to 8, while ping 9 is ignored and never
                        // advances it.
                        if (sequence != peer.ExpectedSequence)
                        {
                            continue;
                        }
                        peer.ExpectedSequence++;
                        // The ping is always consumed, but a pong is queued only when the budget
                        // says Serve. PendingPongSequence 0 means nothing pending, so a stored
                        // sequence of 0 leaves nothing to send.
                        if (OnlineLobbyProducerBudget.ClassifyHeartbeat(
                            peer.ProducerNowSeconds, peer.HeartbeatLastServedSeconds)
                            == LobbyProducerDisposition.Serve)
                        {
                            peer.PendingPongSequence = sequence;
                        }
                        // RetenterLePong re-checks the budget itself and sends only if the queued
                        // pong is still allowed.
                        RetenterLePong(owner, peer);
                        continue;
                    }

                    // A Close is exactly the type byte. It is the only release here marked clean,
                    // which counts toward cleanCloseCount at finalization.
                    if (runtimeMessage == LobbyMessage.Close && reader.Length == 1)
                    {
                        if (matchmadeLobby != null)
                        {
                            matchmadeLobby.OublierSiegeServi(peer.Slot);
                        }
                        peer.CustomMatchStartDelivered = false;
                        RequestRelease(peer, "close-pendant-la-grace", true);
                        return;
                    }

                    // Grace heartbeats are answered only for a matchmade lobby or after the custom
                    // match start reached this peer. Otherwise the message counts as dropped.
                    if ((matchmadeLobby != null || peer.CustomMatchStartDelivered)
                        && runtimeMessage == LobbyMessage.Heartbeat && reader.Length == 5)
                    {
                        uint sequence = reader.ReadUInt();
                        // Unlike pings, gaps are allowed, but the sequence must grow strictly.
                        // Example: after 10, heartbeats 9 and 10 are ignored and 12 is accepted.
                        // The reply is also rate-limited by its own timestamp.
                        if (sequence <= peer.GraceHeartbeatLastSequence
                            || OnlineLobbyProducerBudget.ClassifyHeartbeat(
                                peer.ProducerNowSeconds,
                                peer.GraceHeartbeatLastReplySeconds)
                            != LobbyProducerDisposition.Serve)
                        {
                            continue;
                        }

                        // Sequence and reply time are recorded before sending, so a failed send
                        // still uses up this sequence and this budget slot.
                        peer.GraceHeartbeatLastSequence = sequence;
                        peer.GraceHeartbeatLastReplySeconds = peer.ProducerNowSeconds;
                        LobbySendResult graceSendResult =
                            AcquitterLeHeartbeatPendantLaGrace(owner, peer, sequence);
                        if (graceSendResult == LobbySendResult.Sent)
                        {
                            owner.FlushSend();
                        }

                        // Backpressure, PayloadRefused and TransportFault leave the peer in place.
                        // Only PeerUnreachable ends the grace for this peer.
                        if (graceSendResult != LobbySendResult.PeerUnreachable)
                        {
                            continue;
                        }

                        if (matchmadeLobby != null)
                        {
                            matchmadeLobby.OublierSiegeServi(peer.Slot);
                        }
                        peer.CustomMatchStartDelivered = false;
                        RequestRelease(peer, "heartbeat-grace-injoignable", false);
                        return;
                    }
                }

                // Reached for data on another pipeline, an empty payload, or an unknown type or
                // length.
                runtimeBytesDropped++;
            }

            // Retries after the loop so a pong held back by the budget or by backpressure in an
            // earlier poll gets another chance even when no ping arrived now.
            RetenterLePong(owner, peer);

            // A release requested elsewhere, such as by RetenterLePong on an unreachable peer,
            // frees the seat here too.
            if (peer.ReleaseRequested)
            {
                if (matchmadeLobby != null)
                {
                    matchmadeLobby.OublierSiegeServi(peer.Slot);
                }
                peer.CustomMatchStartDelivered = false;
            }

            // GraceRuntimeBytesLogged keeps this message to at most one per peer, whatever the
            // number of later polls.
            if (runtimeBytesDropped > 0 && !peer.GraceRuntimeBytesLogged)
            {
                peer.GraceRuntimeBytesLogged = true;
                Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_GRACE_RUNTIME_BYTES_DROPPED slot="
                    + peer.Slot + " messages=" + runtimeBytesDropped
                    + " cause=message-hors-des-controles-de-grace action=ignore-configuration-gelee");
            }
        }

        /// <summary>
        /// Sends a 5-byte HeartbeatAck (type byte plus the echoed uint sequence) on the reliable
        /// control pipeline. Failures are logged quietly for backpressure only. Failed writes are
        /// aborted and return PayloadRefused without logging or throwing.
        /// </summary>
        private static LobbySendResult AcquitterLeHeartbeatPendantLaGrace(
            UtpDriverOwner owner, ServerPeer peer, uint sequence)
        {
            DataStreamWriter writer;
            int sendResult = owner.BeginSendControlReliable(peer.Connection, out writer);
            if (sendResult != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.HeartbeatAck, sendResult, false);
            }

            writer.WriteByte((byte)LobbyMessage.HeartbeatAck);
            writer.WriteUInt(sequence);
            // Abort hands the unfinished writer back to the owner. The caller treats
            // PayloadRefused like backpressure and does not release the peer.
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                return LobbySendResult.PayloadRefused;
            }

            sendResult = owner.EndSend(writer);
            return sendResult >= 0
                ? LobbySendResult.Sent
                : ObserveLobbySendFailure(LobbyMessage.HeartbeatAck, sendResult, false);
        }

        /// <summary>
        /// Sends the queued pong when one is pending, the peer is neither being released nor
        /// closing, and the budget allows it. On Sent the queue is cleared and flushed.
        /// Backpressure or a transport fault keeps the sequence for a later call. An unreachable
        /// peer becomes a release request.
        /// </summary>
        private static void RetenterLePong(UtpDriverOwner owner, ServerPeer peer)
        {
            if (peer.PendingPongSequence == 0
                || peer.ReleaseRequested
                || peer.CloseRequested
                || OnlineLobbyProducerBudget.ClassifyHeartbeat(
                    peer.ProducerNowSeconds, peer.HeartbeatLastServedSeconds)
                != LobbyProducerDisposition.Serve)
            {
                return;
            }

            // Le taux est compté sur l'essai, pas sur sa victoire : sinon un pair
            // injoignable conserverait le budget vacant.
            peer.HeartbeatLastServedSeconds = peer.ProducerNowSeconds;
            LobbySendResult sendResult = SendMessage(
                owner,
                peer.Connection,
                LobbyMessage.Pong,
                0,
                0,
                peer.PendingPongSequence);
            // Only a successful send clears the pending sequence, so the retry in
            // TraiterLesEvenementsDUnPairServi can pick it up again.
            if (sendResult == LobbySendResult.Sent)
            {
                peer.PendingPongSequence = 0;
                owner.FlushSend();
                return;
            }

            // For Backpressure or TransportFault the pending sequence stays, and the recorded
            // attempt time makes the next retry wait for the budget.
            if (sendResult == LobbySendResult.PeerUnreachable)
            {
                ReleaseUnreachablePeer(peer, LobbyMessage.Pong);
            }
        }

        /// <summary>
        /// Only marks the peer. The UTP disconnect happens in ScheduleRequestedDisconnects. The
        /// first reason and cleanliness win: later calls, a null peer, or a peer whose disconnect
        /// is already scheduled change nothing.
        /// </summary>
        private static void RequestRelease(
            ServerPeer peer, string reason, bool clean)
        {
            if (peer == null || peer.ReleaseRequested || peer.DisconnectScheduled)
            {
                return;
            }

            peer.ReleaseRequested = true;
            peer.ReleaseReason = reason;
            peer.ReleaseClean = clean;
        }

        /// <summary>
        /// Calls UTP Disconnect once for each peer flagged but not yet scheduled. A non-zero result
        /// throws, which leaves that peer unscheduled and the peers after it in the array
        /// untouched.
        /// </summary>
        private static void ScheduleRequestedDisconnects(UtpDriverOwner owner, ServerPeer[] peers)
        {
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer candidate = peers[index];
                if (candidate == null || !candidate.ReleaseRequested || candidate.DisconnectScheduled)
                {
                    continue;
                }

                // The result is stored first so FinalizeScheduledDisconnects can log it.
                candidate.DisconnectResult = owner.Disconnect(candidate.Connection);
                if (candidate.DisconnectResult != 0)
                {
                    throw new InvalidOperationException(
                        "UTP Disconnect failed with result " +
                        candidate.DisconnectResult + ".");
                }
                candidate.DisconnectScheduled = true;
            }
        }

        /// <summary>
        /// For every scheduled peer it drains the connection, releases its admission, clears its
        /// array entry, notifies the empty-shutdown policy and logs. Peers with a slot set a bit in
        /// the returned mask. Example: retiring slots 0 and 2 returns 0b101 = 5. If two unclean
        /// peers leave in one pass, uncleanLeaveSlot keeps the one later in the array.
        /// </summary>
        private static int FinalizeScheduledDisconnects(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ref int cleanCloseCount,
            ref int uncleanLeaveSlot,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            JoinAdmissionRegistry admissionRegistry)
        {
            int retiredSlots = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer candidate = peers[index];
                if (candidate == null || !candidate.DisconnectScheduled)
                {
                    continue;
                }

                // Draining comes before the entry is cleared, while the connection handle is still
                // reachable through the candidate.
                DrainConnection(owner, candidate.Connection);
                if (admissionRegistry != null)
                {
                    admissionRegistry.Release(candidate.Admission);
                }

                // Cleared before CountRoster runs below, so the logged count already excludes the
                // leaving peer.
                peers[index] = null;
                if (emptyShutdownPolicy != null)
                {
                    emptyShutdownPolicy.PeerLeft();
                }

                int slot = candidate.Slot;
                Debug.Log(
                    "[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=server slot="
                    + slot + " result=" + candidate.DisconnectResult);
                // A negative slot (a peer still in admission) is freed without a mask bit and is
                // counted neither as clean nor as unclean.
                if (slot >= 0)
                {
                    retiredSlots |= 1 << slot;
                    if (candidate.ReleaseClean)
                    {
                        cleanCloseCount++;
                    }
                    else
                    {
                        uncleanLeaveSlot = slot;
                    }
                    Debug.Log(
                        "[SOLVEDEXNet] SKELETON_ROSTER_LEAVE slot=" + slot +
                        " count=" + CountRoster(peers) +
                        " reason=" + candidate.ReleaseReason);
                }
            }

            return retiredSlots;
        }

        /// <summary>
        /// Disconnects a refused connection and keeps it in the first free entry (IsCreated false)
        /// until FinalizeRejectedConnections drains it. A failed Disconnect throws and leaves the
        /// entry free. When every entry is taken, it disconnects and drains at once, logs, and
        /// returns the result without throwing.
        /// </summary>
        private static int ScheduleRejectedConnection(
            UtpDriverOwner owner,
            NetworkConnection[] rejectedConnections,
            NetworkConnection connection)
        {
            for (int index = 0; index < rejectedConnections.Length; index++)
            {
                if (rejectedConnections[index].IsCreated)
                {
                    continue;
                }

                int result = owner.Disconnect(connection);
                if (result != 0)
                {
                    throw new InvalidOperationException(
                        "UTP capacity rejection failed with result " + result + ".");
                }
                rejectedConnections[index] = connection;
                return result;
            }

            int immediateResult = owner.Disconnect(connection);
            DrainConnection(owner, connection);
            Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_CAPACITY_REJECTION_OVERFLOW side=server" +
                " cause=file-de-rejets-pleine capacity=" +
                8 +
                " action=rejet-en-place result=" + immediateResult);
            return immediateResult;
        }

        /// <summary>
        /// Drains every held rejected connection and resets its entry to default, so IsCreated is
        /// false and ScheduleRejectedConnection can reuse it.
        /// </summary>
        private static void FinalizeRejectedConnections(
            UtpDriverOwner owner, NetworkConnection[] rejectedConnections)
        {
            for (int index = 0; index < rejectedConnections.Length; index++)
            {
                NetworkConnection connection = rejectedConnections[index];
                if (!connection.IsCreated)
                {
                    continue;
                }

                DrainConnection(owner, connection);
                rejectedConnections[index] = default;
                Debug.Log(
                    "[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=server slot=-1 result=0");
            }
        }

        /// <summary>
        /// After a handoff, keeps peers whose slot is between 0 and actorCount - 1 and not marked
        /// in aiSeatMask. All others are released unclean and disconnected within this call.
        /// Example: with actorCount 4 and aiSeatMask 0b0100, slots 0, 1 and 3 stay, while slot 2
        /// and a slot -1 peer are finalized. The schedule and finalize steps also handle any peer
        /// flagged before this call.
        /// </summary>
        private static void FinaliserLesConnexionsNonTransferees(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            NetworkConnection[] rejectedConnections,
            int actorCount,
            byte aiSeatMask,
            DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy,
            JoinAdmissionRegistry admissionRegistry,
            ref int cleanCloseCount,
            ref int uncleanLeaveSlot,
            string mode)
        {
            int finalizedCount = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer candidate = peers[index];
                if (candidate == null)
                {
                    continue;
                }

                // A seat counts as transferred only if it is a real actor index and its bit is
                // clear in aiSeatMask. A negative slot marks a peer still in admission.
                bool transferred = candidate.Slot >= 0
                    && candidate.Slot < actorCount
                    && (aiSeatMask & (1 << candidate.Slot)) == 0;
                if (transferred)
                {
                    continue;
                }

                finalizedCount++;
                Debug.Log(
                    "[SOLVEDEXNet] HANDOFF_CONNECTION_FINALIZED side=server slot=" + candidate.Slot
                    + " mode=" + mode
                    + " cause=" + (candidate.Slot < 0 ? "admission-en-cours" : "siege-repris-en-ia")
                    + " action=disconnect+registre+compteur");
                RequestRelease(candidate, "handoff-non-transfere", false);
            }

            // With nothing to finalize, peers flagged earlier and rejected connections wait for
            // the regular schedule and finalize passes.
            if (finalizedCount == 0)
            {
                return;
            }

            ScheduleRequestedDisconnects(owner, peers);
            FinalizeScheduledDisconnects(owner, peers, ref cleanCloseCount,
                ref uncleanLeaveSlot, emptyShutdownPolicy, admissionRegistry);
            FinalizeRejectedConnections(owner, rejectedConnections);
        }

        /// <summary>
        /// Drains and releases every remaining peer and rejected connection, then runs the schedule
        /// and finalize steps in one go. Peers already flagged keep their earlier reason. The
        /// empty-shutdown policy is passed as null, so no PeerLeft notification fires, and the
        /// clean and unclean counters are local and discarded.
        /// </summary>
        private static void ShutdownServer(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            NetworkConnection[] rejectedConnections,
            JoinAdmissionRegistry admissionRegistry)
        {
            bool connectionsToFinalize = false;
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer peer = peers[index];
                if (peer == null)
                {
                    continue;
                }

                // Each peer is drained before its release is requested. Peers with a disconnect
                // already scheduled are still drained and finalized.
                DrainConnection(owner, peer.Connection);
                if (!peer.DisconnectScheduled)
                {
                    RequestRelease(peer, "server-shutdown", false);
                }
                connectionsToFinalize = true;
            }

            for (int index = 0; index < rejectedConnections.Length; index++)
            {
                if (rejectedConnections[index].IsCreated)
                {
                    DrainConnection(owner, rejectedConnections[index]);
                    connectionsToFinalize = true;
                }
            }

            if (!connectionsToFinalize)
            {
                return;
            }

            ScheduleRequestedDisconnects(owner, peers);
            // The owner's Pump runs once between the Disconnect calls and the final drain of each
            // connection.
            owner.Pump();
            int cleanCloseCount = 0;
            int uncleanLeaveSlot = -1;
            FinalizeScheduledDisconnects(owner, peers, ref cleanCloseCount,
                ref uncleanLeaveSlot, null, admissionRegistry);
            FinalizeRejectedConnections(owner, rejectedConnections);
        }

        /// <summary>
        /// Throws PeerProtocolException on the wrong pipeline or an empty payload. Otherwise it
        /// consumes the type byte, and the ref reader leaves the caller positioned on the body.
        /// </summary>
        private static LobbyMessage ReadMessageType(
            ref DataStreamReader reader,
            NetworkPipeline actualPipeline,
            NetworkPipeline expectedPipeline)
        {
            if (actualPipeline != expectedPipeline || reader.Length < 1)
            {
                throw new PeerProtocolException("Unexpected lobby pipeline or empty payload.");
            }

            return (LobbyMessage)reader.ReadByte();
        }

        /// <summary>
        /// Compares the whole payload length, type byte included, not the bytes left to read. The
        /// reader is passed by value, so its position does not matter here.
        /// </summary>
        private static void RequireLength(
            DataStreamReader reader,
            int expectedLength,
            LobbyMessage message)
        {
            if (reader.Length != expectedLength)
            {
                throw new PeerProtocolException(
                    "Lobby message " + message + " has length " + reader.Length +
                    " instead of " + expectedLength + ".");
            }
        }

        /// <summary>
        /// While PlayableOnlineHandoff is armed, the effective protocol is 35 whatever the
        /// configuration says. The log fires only when the configured value differs.
        /// </summary>
        private static byte ResolveLobbyProtocolVersion(byte configuredVersion)
        {
            if (PlayableOnlineHandoff.IsArmed)
            {
                if (configuredVersion != 35)
                {
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_PROTOCOL_PINNED configured="
                        + configuredVersion
                        + " effective=" + 35);
                }

                return 35;
            }

            return configuredVersion;
        }

        /// <summary>
        /// Clears Ready on every present peer and skips empty entries.
        /// </summary>
        private static void InvalidateReady(ServerPeer[] peers)
        {
            for (int index = 0; index < peers.Length; index++)
            {
                if (peers[index] != null)
                {
                    peers[index].Ready = false;
                }
            }
        }

        /// <summary>
        /// Makes occupied slots contiguous from 0 and keeps their relative order. For each target
        /// slot it takes the peer with the lowest slot at or above it. Example: if CountRoster
        /// reports 3 for peers at 0, 2 and 5, slot 0 stays, 2 moves to 1 and 5 moves to 2. If no
        /// such peer exists, it throws.
        /// </summary>
        private static void CompactLobbySlots(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerCustomGameState customGame)
        {
            int count = CountRoster(peers);
            for (int slot = 0; slot < count; slot++)
            {
                ServerPeer candidate = FindPeerWithLowestSlotAtOrAbove(
                    peers, slot);
                if (candidate == null)
                {
                    throw new InvalidOperationException("Lobby roster cannot be compacted.");
                }
                if (candidate.Slot == slot)
                {
                    continue;
                }

                int previousSlot = candidate.Slot;
                customGame.MoveSlot(previousSlot, slot);
                // Deux slots distincts peuvent se disputer la même valeur numérique au même
                // dispatch sérialisé (A : 1->0, B : 0->1). Le pair ne peut pas sauter l'un des
                // deux `SlotAssigned` qu'un index absolu lui permet d'observer.
                candidate.UnacknowledgedFormerSlotMask |= 1 << previousSlot;
                // A moved peer loses its Ready flag and is told its new slot. No flush happens
                // here.
                candidate.Slot = slot;
                candidate.Ready = false;
                // Only an unreachable peer is acted on. It is flagged for release but keeps its
                // new slot until finalization.
                if (SendMessage(
                    owner,
                    candidate.Connection,
                    LobbyMessage.SlotAssigned,
                    (byte)slot)
                    == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(candidate, LobbyMessage.SlotAssigned);
                }
                Debug.Log(
                    "[SOLVEDEXNet] SKELETON_SLOT_REASSIGNED side=server previous="
                    + previousSlot + " slot=" + slot);
            }
        }

        /// <summary>
        /// Sends the RosterSnapshot to every peer that has a slot and is neither rejecting nor
        /// leaving, or only to seulementVers when it is given. Failures are always logged. It
        /// returns the bitmask of slots that were actually sent. Example: sends to slots 0 and 3
        /// return 0b1001 = 9.
        /// </summary>
        private static byte BroadcastRoster(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot snapshot,
            string cause,
            ServerPeer seulementVers = null)
        {
            int sent = 0;
            byte recipientMask = 0;
            for (int index = 0; index < peers.Length; index++)
            {
                ServerPeer peer = peers[index];
                if (peer == null || peer.Slot < 0 || peer.Rejecting
                    || peer.ReleaseRequested || peer.DisconnectScheduled)
                {
                    continue;
                }

                if (seulementVers != null && peer != seulementVers)
                {
                    continue;
                }

                int utpStatus;
                string sendStage;
                LobbySendResult sendResult = SendCustomGameMessage(
                    owner, peer.Connection, LobbyMessage.RosterSnapshot,
                    snapshot, true, out utpStatus, out sendStage);
                if (sendResult == LobbySendResult.PeerUnreachable)
                {
                    ReleaseUnreachablePeer(peer, LobbyMessage.RosterSnapshot);
                    continue;
                }

                if (sendResult != LobbySendResult.Sent)
                {
                    continue;
                }

                sent++;
                recipientMask |= (byte)(1 << peer.Slot);
            }

            // At most one flush per broadcast, and none when nothing was sent. The null check
            // covers the test hook path in SendCustomGameMessage, which never touches the owner.
            if (sent > 0 && owner != null)
            {
                owner.FlushSend();
            }
            Debug.Log(
                "[SOLVEDEXNet] ROSTER_BROADCAST revision=" + snapshot.Revision +
                " readyMask=" + snapshot.ReadyMask +
                " occupiedMask=" + snapshot.OccupiedMask +
                " recipients=" + sent +
                " destinataires=" + recipientMask +
                " portee=" + (seulementVers == null ? "tous" : "admis-seul") +
                " cause=" + cause);
            return recipientMask;
        }

        /// <summary>
        /// A matchmade admission sends the roster to the admitted peer only. Any other admission
        /// sends it to every eligible peer.
        /// </summary>
        private static byte DiffuserLeRosterApresAdmission(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerPeer admis,
            PlayableOnlineCustomGameSnapshot snapshot,
            bool matchmade)
        {
            return BroadcastRoster(owner, peers, snapshot,
                matchmade ? "peer-joined-matchmade" : "peer-joined",
                matchmade ? admis : null);
        }

        /// <summary>
        /// Only -5 means a full send queue to retry later. Statuses -1, -2 and -3 mean the peer
        /// connection is unusable. Every other status, including other negative values, is a
        /// transport fault that is not blamed on the peer.
        /// </summary>
        private static LobbySendResult ClassifyLobbySendFailure(int status)
        {
            if (status == -5)
            {
                return LobbySendResult.Backpressure;
            }

            if (status == -1 ||
                status == -2 ||
                status == -3)
            {
                return LobbySendResult.PeerUnreachable;
            }

            return LobbySendResult.TransportFault;
        }

        /// <summary>
        /// Turns any result other than Sent into an InvalidOperationException that names the
        /// message and the cause.
        /// </summary>
        private static void RequireSent(LobbySendResult result, LobbyMessage message)
        {
            if (result != LobbySendResult.Sent)
            {
                throw new InvalidOperationException(
                    "UTP send failed for " + message + " : cause=" + result + ".");
            }
        }

        /// <summary>
        /// Classifies the status and returns that class unchanged. Callers passing crierChaqueEchec
        /// false stay silent only for backpressure. Unreachable peers and transport faults are
        /// always logged with the matching follow-up action.
        /// </summary>
        private static LobbySendResult ObserveLobbySendFailure(
            LobbyMessage message,
            int status,
            bool crierChaqueEchec)
        {
            LobbySendResult result = ClassifyLobbySendFailure(status);
            string cause;
            string action;
            if (result == LobbySendResult.Backpressure)
            {
                cause = "file-envoi-pleine";
                action = "retry-au-poll-suivant";
            }
            else if (result == LobbySendResult.PeerUnreachable)
            {
                cause = "etat-connexion-utp";
                action = "release-du-pair";
            }
            else
            {
                cause = "faute-de-transport-non-imputable-au-pair";
                action = "envoi-saute-roster-intact";
            }

            if (crierChaqueEchec || result != LobbySendResult.Backpressure)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] SKELETON_SEND_FAILED side=server message=" + message
                    + " cause=" + cause + " status=" + status + " action=" + action);
            }

            return result;
        }

        /// <summary>
        /// A connection whose handle was never created is only logged, because a departure cannot
        /// be inferred without a handle. Otherwise it requests an unclean release, which a peer
        /// already leaving ignores.
        /// </summary>
        private static void ReleaseUnreachablePeer(
            ServerPeer peer, LobbyMessage message)
        {
            if (!peer.Connection.IsCreated)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] SKELETON_SEND_FAILED_NO_HANDLE side=server slot=" + peer.Slot
                    + " message=" + message
                    + " cause=connexion-jamais-creee action=aucun-release"
                    + " (un depart ne s'infere pas d'un pair sans handle)");
                return;
            }

            Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_PEER_UNREACHABLE side=server slot=" + peer.Slot
                + " message=" + message + " action=release");
            RequestRelease(peer, "transport-send-unavailable", false);
        }

        /// <summary>
        /// Writes a RosterSnapshot or MatchStart on the reliable control pipeline. utpStatus and
        /// sendStage report where a failure happened (begin or end). On success utpStatus holds the
        /// non-negative EndSend result. Failed writes throw here, while the heartbeat
        /// acknowledgement returns PayloadRefused instead.
        /// </summary>
        private static LobbySendResult SendCustomGameMessage(
            UtpDriverOwner owner,
            NetworkConnection connection,
            LobbyMessage message,
            PlayableOnlineCustomGameSnapshot snapshot,
            bool crierChaqueEchec,
            out int utpStatus,
            out string sendStage)
        {
            utpStatus = 0;
            sendStage = "sent";
            // When customGameSendForTests is set, it replaces the whole send, and its int result
            // is cast to LobbySendResult with stage banc. The field is read once, so the null
            // check and the call use the same delegate.
            Func<int, int> override_ = customGameSendForTests;
            if (override_ != null)
            {
                sendStage = "banc";
                return (LobbySendResult)override_(
                    (int)message);
            }

            if (message != LobbyMessage.RosterSnapshot && message != LobbyMessage.MatchStart)
            {
                throw new InvalidOperationException(
                    "Custom-game payload is invalid for " + message + ".");
            }
            DataStreamWriter writer;
            int sendResult = owner.BeginSendControlReliable(connection, out writer);
            if (sendResult != 0)
            {
                utpStatus = sendResult;
                sendStage = "begin";
                return ObserveLobbySendFailure(message, sendResult, crierChaqueEchec);
            }

            // Every writer failure, including an undersized buffer, surfaces through
            // HasFailedWrites. The send is aborted before the exception so the writer goes back to
            // the owner.
            WriteCustomGameMessagePayload(ref writer, message, snapshot);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException(
                    "UTP writer rejected " + message + ".");
            }

            sendResult = owner.EndSend(writer);
            if (sendResult < 0)
            {
                utpStatus = sendResult;
                sendStage = "end";
                return ObserveLobbySendFailure(message, sendResult, crierChaqueEchec);
            }

            utpStatus = sendResult;
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Layout: type byte, uint revision, map, score goal, six pairs of cast and hat, ready
        /// mask, occupied mask, time-effects value, regime byte (1 means matchmade). That totals 23
        /// bytes, plus 7 when the team extension (count and six seat teams) is written.
        /// ReadCustomGameSnapshot mirrors this order.
        /// </summary>
        private static void WriteCustomGameMessagePayload(
            ref DataStreamWriter writer,
            LobbyMessage message,
            PlayableOnlineCustomGameSnapshot snapshot)
        {
            if ((message != LobbyMessage.RosterSnapshot && message != LobbyMessage.MatchStart)
                || snapshot == null)
            {
                throw new InvalidOperationException(
                    "Custom-game payload is invalid for " + message + ".");
            }

            writer.WriteByte((byte)message);
            writer.WriteUInt(snapshot.Revision);
            writer.WriteByte((byte)snapshot.MapId);
            writer.WriteByte((byte)snapshot.ScoreGoal);
            for (int seat = 0; seat < 6; seat++)
            {
                writer.WriteByte(ToWireCastIndex(
                    snapshot.GetCastIndex(seat), snapshot.MaximumCastIndex));
                writer.WriteByte((byte)snapshot.GetHatIndex(seat));
            }
            writer.WriteByte(snapshot.ReadyMask);
            writer.WriteByte(snapshot.OccupiedMask);
            writer.WriteByte((byte)snapshot.TimeEffectsWireValue);
            writer.WriteByte(snapshot.Matchmade ? (byte)1 : (byte)0);
            // A TeamCount of 0 is expressed only by leaving the extension out, because the reader
            // rejects an explicit count of 0.
            if (snapshot.TeamCount != 0)
            {
                writer.WriteByte((byte)snapshot.TeamCount);
                for (int seat = 0;
                    seat < 6;
                    seat++)
                {
                    writer.WriteByte((byte)snapshot.GetTeamAssignment(seat));
                }
            }
        }

        /// <summary>
        /// The caller has already read the type byte, so reading starts at the revision. The total
        /// length alone selects the plain or team form. Byte 255 decodes to cast -1, and seats
        /// without a team extension keep team 0. With requireFrozen, as for MATCH_START, the
        /// snapshot must also pass OnlineLobbyLaunchPolicy.IsLaunchable.
        /// </summary>
        internal static PlayableOnlineCustomGameSnapshot ReadCustomGameSnapshot(
            ref DataStreamReader reader,
            LobbyMessage message,
            bool requireFrozen,
            int maximumCastIndex)
        {
            bool teamRosterIsLawful = reader.Length == CustomGameTeamMessageLength;
            if (reader.Length != CustomGameMessageLength && !teamRosterIsLawful)
            {
                throw new PeerProtocolException(
                    "Lobby message " + message + " has length " + reader.Length +
                    " instead of " + CustomGameMessageLength + " or " +
                    CustomGameTeamMessageLength + ".");
            }

            uint revision = reader.ReadUInt();
            int mapId = reader.ReadByte();
            int scoreGoal = reader.ReadByte();
            int[] castIndices = new int[6];
            int[] hatIndices = new int[6];
            for (int seat = 0; seat < 6; seat++)
            {
                castIndices[seat] = FromWireCastIndex(reader.ReadByte());
                hatIndices[seat] = reader.ReadByte();
            }
            byte readyMask = reader.ReadByte();
            byte occupiedMask = reader.ReadByte();
            int timeEffectsWireValue = reader.ReadByte();
            int regimeWire = reader.ReadByte();
            // The regime byte is strict: any value other than 0 or 1 is a protocol error, not a
            // default.
            if (regimeWire != 0 && regimeWire != 1)
            {
                throw new PeerProtocolException(
                    "Lobby message " + message + " carries an unknown roster regime "
                    + regimeWire + " (expected " + (byte)0 + " or " + (byte)1 + ").");
            }

            bool matchmade = regimeWire == 1;
            int teamCount = 0;
            int[] teamIndices = new int[6];
            if (teamRosterIsLawful)
            {
                teamCount = reader.ReadByte();
                if (teamCount == 0)
                {
                    throw new PeerProtocolException(
                        "Custom-game team extension cannot encode TeamCount=0.");
                }

                for (int seat = 0; seat < 6; seat++)
                {
                    teamIndices[seat] = reader.ReadByte();
                }
            }

            PlayableOnlineCustomGameSnapshot snapshot =
                new PlayableOnlineCustomGameSnapshot(
                    revision, mapId, scoreGoal, castIndices, hatIndices,
                    readyMask, occupiedMask, timeEffectsWireValue, teamCount,
                    teamIndices, maximumCastIndex, matchmade);
            if (requireFrozen && !OnlineLobbyLaunchPolicy.IsLaunchable(snapshot))
            {
                throw new PeerProtocolException(
                    "MATCH_START custom-game is not launchable.");
            }
            return snapshot;
        }

        /// <summary>
        /// Revisions must never go backwards. A snapshot with the same revision is accepted only if
        /// its content is identical, which lets a resend through. The first snapshot is taken
        /// unconditionally. Example: with current revision 4, revision 3 throws, an identical 4 is
        /// accepted, and 5 replaces it.
        /// </summary>
        internal static void AcceptCustomGameSnapshot(
            ref PlayableOnlineCustomGameSnapshot current,
            PlayableOnlineCustomGameSnapshot received)
        {
            if (received == null)
            {
                throw new ArgumentNullException("received");
            }
            if (current != null)
            {
                if (received.Revision < current.Revision)
                {
                    throw new PeerProtocolException(
                        "RosterSnapshot revision moved backwards.");
                }
                if (received.Revision == current.Revision && !current.HasSameContent(received))
                {
                    throw new PeerProtocolException(
                        "RosterSnapshot changed without a new revision.");
                }
            }
            current = received;
        }

        /// <summary>
        /// An update is accepted only if the sender's own slot matches, the match has not started,
        /// the cast index passes the snapshot's selection rule, and the hat is valid and not 1.
        /// </summary>
        private static bool IsSelectionUpdateValid(
            int selectionSlot,
            int peerSlot,
            bool matchStarted,
            int castIndex,
            int hatIndex,
            int maximumCastIndex)
        {
            return selectionSlot == peerSlot &&
                !matchStarted &&
                PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(
                    castIndex, maximumCastIndex) &&
                PlayableOnlineCustomGameSnapshot.IsHatIndexValid(hatIndex) &&
                hatIndex != 1;
        }

        /// <summary>
        /// -1 is encoded as 255. Any other value must pass IsCastIndexSelected, or the server
        /// throws rather than put it on the wire.
        /// </summary>
        private static byte ToWireCastIndex(int castIndex, int maximumCastIndex)
        {
            if (castIndex == -1)
            {
                return 255;
            }
            if (!PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(
                castIndex, maximumCastIndex))
            {
                throw new InvalidOperationException(
                    "Server cast index is outside the wire allowlist.");
            }
            return (byte)castIndex;
        }

        /// <summary>
        /// Reverses ToWireCastIndex: only 255 maps back to -1, and bytes 0 to 254 pass through
        /// unchanged.
        /// </summary>
        private static int FromWireCastIndex(byte castIndex)
        {
            return castIndex == 255
                ? -1
                : castIndex;
        }

        /// <summary>
        /// Sends a 4-byte SelectionUpdate: type, slot, cast, hat. Backpressure is logged as well.
        /// Failed writes throw after an abort. There is no flush here.
        /// </summary>
        private static LobbySendResult SendSelectionUpdate(
            UtpDriverOwner owner,
            NetworkConnection connection,
            int slot,
            int castIndex,
            int hatIndex)
        {
            DataStreamWriter writer;
            int sendResult = owner.BeginSendControlReliable(connection, out writer);
            if (sendResult != 0)
            {
                return ObserveLobbySendFailure(
                    LobbyMessage.SelectionUpdate, sendResult, true);
            }

            writer.WriteByte((byte)LobbyMessage.SelectionUpdate);
            writer.WriteByte((byte)slot);
            writer.WriteByte((byte)castIndex);
            writer.WriteByte((byte)hatIndex);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected SelectionUpdate.");
            }

            sendResult = owner.EndSend(writer);
            if (sendResult < 0)
            {
                return ObserveLobbySendFailure(
                    LobbyMessage.SelectionUpdate, sendResult, true);
            }

            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Sends a 3-byte Ready message: type, slot, then 1 for ready or 0 for not ready. Failures
        /// are handled as in SendSelectionUpdate.
        /// </summary>
        private static LobbySendResult SendReadyUpdate(
            UtpDriverOwner owner, NetworkConnection connection, int slot, bool ready)
        {
            DataStreamWriter writer;
            int sendResult = owner.BeginSendControlReliable(connection, out writer);
            if (sendResult != 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.Ready, sendResult, true);
            }
            writer.WriteByte((byte)LobbyMessage.Ready);
            writer.WriteByte((byte)slot);
            writer.WriteByte(ready ? (byte)1 : (byte)0);
            if (writer.HasFailedWrites)
            {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected Ready.");
            }

            sendResult = owner.EndSend(writer);
            if (sendResult < 0)
            {
                return ObserveLobbySendFailure(LobbyMessage.Ready, sendResult, true);
            }

            return LobbySendResult.Sent;
        }
    }
}
