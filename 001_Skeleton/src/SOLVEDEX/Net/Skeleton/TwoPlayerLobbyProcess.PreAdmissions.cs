/*
 * Admits new transport connections into a two-player lobby in stages. Each new connection is
 * parked in a pending slot of the connection budget, or rejected when no slot is free. A pending
 * peer's hello is either processed on arrival or queued with an order number. Queued hellos are
 * verified oldest first, only while the budget's verification allowance grants a token. Peers that
 * pass are moved into the first free entry of the peers array. Pending peers move through
 * requested release, scheduled disconnect and finalized disconnect across successive calls.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Networking.Transport;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Transport;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Runs one admission pass and returns true if at least one new connection was turned away
        /// for lack of a pending slot. Disconnects scheduled on an earlier pass are finalized
        /// first, before any events are read.
        /// </summary>
        private static bool AcceptConnections(UtpDriverOwner owner, ServerPeer[] peers, NetworkConnection[] rejectedConnections, bool admissionsClosed, DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy, JoinAdmissionRegistry admissionRegistry, bool matchmade, byte protocolVersion, int[] assignmentCounts, ServerCustomGameState customGame, byte[] catalogFingerprint, MatchmadeLobbyState matchmadeLobby, LobbyConnectionBudget admissionBudget)
        {
            int scheduled = 0;
            int lastScheduledSlot = -1;
            FinalizeScheduledDisconnects(owner, admissionBudget.PendingPeers, ref scheduled, ref lastScheduledSlot, emptyShutdownPolicy, admissionRegistry);
            bool rejectedNewConnection = false;
            // Peers already in the lobby array are read without a budget, so any hello they send
            // goes straight to ProcessClientHello rather than into the queue.
            for (int index = 0; index < peers.Length; index++)
            {
                ReadPendingLobbyAdmission(
                    owner,
                    peers,
                    peers[index],
                    protocolVersion,
                    assignmentCounts,
                    customGame,
                    admissionRegistry,
                    catalogFingerprint,
                    matchmadeLobby);
            }
            // Pending peers are read with the budget, so a first ClientHello is only queued here
            // and verified later in ServiceLobbyPreAdmissions.
            for (int index = 0; index < admissionBudget.PendingPeers.Length; index++)
                ReadPendingLobbyAdmission(
                    owner, peers, admissionBudget.PendingPeers[index],
                    protocolVersion, assignmentCounts, customGame, admissionRegistry,
                    catalogFingerprint, matchmadeLobby, admissionBudget);
            NetworkConnection inboundConnection;
            // Drains every connection the driver has ready this pass.
            while ((inboundConnection = owner.Accept()).IsCreated)
            {
                OnlineRejoinAddressKey address = ResolveLobbyAdmissionAddress(owner, inboundConnection);
                // When admissions are closed, the slot lookup is skipped and every new connection
                // is rejected.
                int pendingSlot = admissionsClosed ? -1 : admissionBudget.FindPendingSlot(address, admissionRegistry != null);
                if (pendingSlot < 0)
                {
                    int scheduled_slot = ScheduleRejectedConnection(owner, rejectedConnections, inboundConnection);
                    // The rejected connection's events are drained so they do not pile up in the
                    // driver.
                    DrainConnection(owner, inboundConnection);
                    rejectedNewConnection = true;
                    UnityEngine.Debug.LogWarning("[SOLVEDEXNet] SKELETON_CAPACITY_REJECTED side=server result=" + scheduled_slot);
                }
                else
                {
                    ServerPeer pending = new ServerPeer(inboundConnection);
                    pending.AdmissionAddress = address;
                    // The accept time on the budget clock is the start of the 3 second hello
                    // deadline used by both readers.
                    pending.AcceptedAtSeconds = admissionBudget.Now;
                    admissionBudget.PendingPeers[pendingSlot] = pending;
                    if (emptyShutdownPolicy != null) emptyShutdownPolicy.PeerJoined();
                    UnityEngine.Debug.Log("[SOLVEDEXNet] SKELETON_ACCEPTED side=server pending=" + pendingSlot);
                    // Le premier octet peut déjà attester en loopback ou dans les tests.
                    ReadPendingLobbyAdmission(
                        owner,
                        peers,
                        pending,
                        protocolVersion,
                        assignmentCounts,
                        customGame,
                        admissionRegistry,
                        catalogFingerprint,
                        matchmadeLobby,
                        admissionBudget);
                }
            }
            // Verification runs after all reads, so hellos queued during this pass can be serviced
            // in the same call.
            ServiceLobbyPreAdmissions(
                owner, peers, admissionBudget, protocolVersion, assignmentCounts,
                customGame, admissionRegistry, catalogFingerprint, matchmadeLobby);
            // Releases requested during this pass become scheduled disconnects, which the next
            // call finalizes at its start.
            ScheduleRequestedDisconnects(owner, admissionBudget.PendingPeers);
            return rejectedNewConnection;
        }
        /// <summary>
        /// Turns the remote endpoint into the address key used to pick a pending slot.
        /// </summary>
        private static OnlineRejoinAddressKey ResolveLobbyAdmissionAddress(
            UtpDriverOwner owner,
            NetworkConnection connection)
        {
            try
            {
                NetworkEndpoint endpoint = owner.GetRemoteEndpoint(connection);
                if (endpoint.IsValid)
                    using (NativeArray<byte> address = endpoint.GetRawAddressBytes())
                        return OnlineRejoinAddressKey.FromRawAddress(endpoint.Family, address.ToArray());
            }
            catch (Exception) { /* Adresse indisponible: l'épreuve cryptographique reste obligatoire. */ }
            // Reached when the endpoint is invalid or the lookup throws; all such connections
            // share this one fallback key.
            return new OnlineRejoinAddressKey(0, 0);
        }
        /// <summary>
        /// Reads the events of one peer that has not yet been given a slot. When budget is null,
        /// the hello is processed at once and age is measured on the peer's own stopwatch. With a
        /// budget, age is measured on the budget clock and a first ClientHello is queued.
        /// </summary>
        private static void ReadPendingLobbyAdmission(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            ServerPeer peer,
            byte protocolVersion,
            int[] assignmentCounts,
            ServerCustomGameState customGame,
            JoinAdmissionRegistry admissionRegistry,
            byte[] catalogFingerprint,
            MatchmadeLobbyState matchmadeLobby,
            LobbyConnectionBudget budget = null)
        {
            // A peer with a slot is already admitted and is read elsewhere.
            if (peer == null || peer.Slot >= 0) return;
            if (peer.Rejecting ||
                peer.ReleaseRequested ||
                peer.CloseRequested)
            {
                DrainConnection(owner, peer.Connection);
                // A rejected peer keeps being drained until 500 ms pass with no data, because
                // Activity is restarted on each data event, and only then is it released.
                if (peer.Rejecting &&
                    peer.Activity.ElapsedMilliseconds >= 500L)
                    RequestRelease(peer, "admission-rejected", false);
                return;
            }
            if (ExpireAdmissionIfNeeded(owner, peer, admissionRegistry))
            {
                DrainConnection(owner, peer.Connection);
                return;
            }
            double pendingAge = budget == null
                ? peer.Producteurs.Elapsed.TotalSeconds
                : budget.Now - peer.AcceptedAtSeconds;
            // A peer with no admission 3 seconds after being accepted is released, whether or not
            // its hello is still waiting in the queue.
            if (peer.Admission == null && pendingAge >= 3d)
            {
                RequestRelease(peer, "hello-timeout", false);
                DrainConnection(owner, peer.Connection);
                return;
            }
            DataStreamReader reader = default;
            NetworkPipeline receivePipeline = default;
            try
            {
                NetworkEvent.Type eventType;
                // Stops as soon as the peer gets a slot or is marked for rejection or release, so
                // later events stay for the normal reader or are drained.
                while (peer.Slot < 0 &&
                       !peer.Rejecting &&
                       !peer.ReleaseRequested &&
                       (eventType = owner.PopEventForConnection(
                           peer.Connection, out reader, out receivePipeline)) !=
                           NetworkEvent.Type.Empty)
                {
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        // Records whether the remote side closed the connection before the peer is
                        // released.
                        peer.ClosedByRemote = LaCoupureVientDuPair(ref reader);
                        RequestRelease(peer, "transport-event", false);
                        break;
                    }
                    if (eventType != NetworkEvent.Type.Data) continue;
                    peer.Activity.Restart();
                    LobbyMessage helloMessage = ReadMessageType(
                        ref reader, receivePipeline, owner.ControlReliable);
                    // Only a peer's first hello before admission is queued; other messages, and
                    // any hello when there is no budget, are processed directly.
                    if (budget != null &&
                        peer.Admission == null &&
                        helloMessage == LobbyMessage.ClientHello)
                        QueueLobbyHello(peer, budget, ref reader);
                    else
                        ProcessClientHello(owner, peers, peer, protocolVersion, assignmentCounts,
                            customGame, admissionRegistry, catalogFingerprint, matchmadeLobby,
                            ref reader, helloMessage);
                }
                // Events left after the peer was marked for rejection or release are discarded.
                if (peer.Rejecting || peer.ReleaseRequested)
                    DrainConnection(owner, peer.Connection);
            }
            catch (PeerProtocolException error)
            {
                UnityEngine.Debug.LogWarning("[SOLVEDEXNet] SKELETON_PEER_REJECTED slot=" +
                    peer.Slot + " reason=" + error.Message);
                DrainConnection(owner, peer.Connection);
                RequestRelease(peer, "protocol-error", false);
            }
        }
        /// <summary>
        /// Stores the rest of a hello for later verification. Hellos longer than 1417 bytes are
        /// refused.
        /// </summary>
        private static void QueueLobbyHello(
            ServerPeer peer,
            LobbyConnectionBudget budget,
            ref DataStreamReader reader)
        {
            int payloadLength = reader.Length - reader.GetBytesRead();
            if (payloadLength > 1417)
            {
                RequestRelease(peer, "hello-length", false);
                return;
            }
            // A repeated hello is accepted only if it matches the stored one byte for byte. For
            // example, a stored 10-byte hello followed by a 12-byte one reads all 12 bytes, marks
            // them as different, and releases the peer. An identical repeat is ignored and keeps
            // its original queue order.
            if (peer.PendingHello != null)
            {
                bool same = peer.PendingHello.Length == payloadLength;
                for (int index = 0; index < payloadLength; index++)
                {
                    byte value = reader.ReadByte();
                    if (index >= peer.PendingHello.Length ||
                        peer.PendingHello[index] != value)
                        same = false;
                }
                if (!same) RequestRelease(peer, "hello-different", false);
                return;
            }
            peer.PendingHello = new byte[payloadLength];
            for (int index = 0; index < payloadLength; index++)
                peer.PendingHello[index] = reader.ReadByte();
            // Order numbers come from a shared counter on the budget: the first queued hello gets
            // 1, the next 2, and so on. This gives the first-come order used by
            // ServiceLobbyPreAdmissions.
            peer.PendingHelloOrder = ++budget.HelloOrder;
        }
        /// <summary>
        /// Verifies queued hellos oldest first, at most one pass per pending slot. It stops early
        /// when nothing is queued or when the verification allowance has no token left this tick;
        /// in that case the remaining hellos wait for a later call.
        /// </summary>
        private static void ServiceLobbyPreAdmissions(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            LobbyConnectionBudget budget,
            byte protocolVersion,
            int[] assignmentCounts,
            ServerCustomGameState customGame,
            JoinAdmissionRegistry registry,
            byte[] catalogFingerprint,
            MatchmadeLobbyState matchmadeLobby)
        {
            for (int processed = 0; processed < budget.PendingPeers.Length; processed++)
            {
                int chosen = -1;
                long chosenOrder = long.MaxValue;
                for (int candidateIndex = 0;
                     candidateIndex < budget.PendingPeers.Length;
                     candidateIndex++)
                {
                    ServerPeer candidate = budget.PendingPeers[candidateIndex];
                    // Skips peers with nothing queued or already on their way out, and keeps the
                    // peer with the lowest order number seen so far.
                    if (candidate == null ||
                        candidate.PendingHello == null ||
                        candidate.ReleaseRequested ||
                        candidate.Rejecting ||
                        candidate.PendingHelloOrder >= chosenOrder)
                        continue;
                    chosen = candidateIndex;
                    chosenOrder = candidate.PendingHelloOrder;
                }
                if (chosen < 0) return;
                ServerPeer peer = budget.PendingPeers[chosen];
                // A hello that waited 3 seconds or more since accept is not verified; the peer is
                // released instead.
                if (budget.Now - peer.AcceptedAtSeconds >= 3d)
                {
                    RequestRelease(peer, "hello-timeout", false);
                    continue;
                }
                if (!budget.Verifications.TryTake(budget.Now)) return;
                using (NativeArray<byte> bytes = new NativeArray<byte>(
                           peer.PendingHello, Allocator.Temp))
                {
                    // The stored hello is cleared before it is processed, so the same peer is not
                    // picked again in this loop.
                    peer.PendingHello = null;
                    DataStreamReader reader = new DataStreamReader(bytes);
                    ProcessClientHello(owner, peers, peer, protocolVersion, assignmentCounts,
                        customGame, registry, catalogFingerprint, matchmadeLobby,
                        ref reader, LobbyMessage.ClientHello);
                }
                // If the peer already appears in the lobby array after processing, only its
                // pending slot is freed.
                int freeIndex = Array.IndexOf(peers, peer);
                if (freeIndex >= 0)
                {
                    budget.PendingPeers[chosen] = null;
                    continue;
                }
                // Rejected or released peers stay in their pending slot so their disconnect can be
                // scheduled and finalized.
                if (peer.Rejecting || peer.ReleaseRequested) continue;
                // A peer that is still neither admitted nor given a slot stays pending.
                if (peer.Admission == null && peer.Slot < 0) continue;
                freeIndex = FindFreePeerIndex(peers);
                if (freeIndex < 0)
                {
                    // An admitted peer that finds no free lobby entry is refused with LobbyFull
                    // and stays pending until it is released.
                    RejectAdmission(owner, peer, JoinAdmissionReason.LobbyFull);
                    continue;
                }
                peers[freeIndex] = peer;
                budget.PendingPeers[chosen] = null;
            }
        }
        /// <summary>
        /// Releases every pending peer and runs both disconnect stages at once, so the
        /// pre-admission slots are closed without waiting for another pass.
        /// </summary>
        private static void CloseLobbyPreAdmissions(
            UtpDriverOwner owner,
            LobbyConnectionBudget budget,
            DedicatedServerEmptyShutdownPolicy policy,
            JoinAdmissionRegistry registry)
        {
            foreach (ServerPeer peer in budget.PendingPeers)
                if (peer != null) RequestRelease(peer, "preadmission-closed", false);
            ScheduleRequestedDisconnects(owner, budget.PendingPeers);
            int scheduled = 0;
            int lastScheduledSlot = -1;
            FinalizeScheduledDisconnects(
                owner, budget.PendingPeers, ref scheduled, ref lastScheduledSlot,
                policy, registry);
        }
    }
}
