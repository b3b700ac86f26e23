/*
 * Runs both sides of the lobby handshake and match start. On the server, admitted peers are seated
 * from the matchmade roster or into the first free slot, the roster is broadcast, and a frozen
 * custom-game config is pushed as MatchStart to every seated peer, with repeated passes until each
 * peer is served or its grace period runs out. On the client, one polling loop waits for
 * ServerHello, SlotAssigned and a roster snapshot, then hands off to a lobby loop. That loop
 * tracks roster changes, re-sends Ready when needed, exchanges ping/pong heartbeats and accepts
 * MatchStart. It then hands off to a play mode, or closes with Close/CloseAcknowledged. Per-peer
 * flags on ServerPeer and the shared peers array carry server state from one call to the next.
 */
using System;
using System.Diagnostics;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Each call makes one pass over the peers and returns the bitmask of slots that have the
        /// start, counting deliveries from earlier passes. For example, with slots 0 and 2 served
        /// the result is 0b101 = 5. Slots are shifted into a byte, so they must stay below 8.
        /// Summary logs are written only once no seated peer is still pending.
        /// </summary>
        private static byte StartMatch(Net.Transport.UtpDriverOwner owner, ServerPeer[] peers, PlayableOnlineCustomGameSnapshot frozenConfig)
        {
            // The config is checked before any peer state changes, so an unlaunchable config
            // leaves every peer untouched.
            if (!OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig))
                throw new InvalidOperationException("MATCH_START custom-game is not launchable.");
            var readyCount = 0;
            byte deliveredMask = 0;
            // Holds the clock of the last peer that was examined. It stays 0 when every seated
            // peer was already served.
            var producerNowSeconds = 0d;
            var sentCustomStart = 0;
            // Grows across all peers in this call, so the final warning carries the details of
            // every failed send made in this pass.
            var startFailureDetail = string.Empty;

            foreach (var peer in peers)
            {
                // Empty entries, unseated peers (negative slot) and peers already leaving are
                // neither counted as ready nor treated as pending.
                if (peer == null || peer.Slot < 0 || peer.ReleaseRequested || peer.DisconnectScheduled)
                    continue;
                // Peers served on an earlier pass still add their bit and count, so the returned
                // mask and readyCount cover the whole match start, not just this pass.
                if (peer.CustomMatchStartDelivered)
                {
                    deliveredMask |= (byte)(1 << peer.Slot);
                    readyCount++;
                    continue;
                }
                producerNowSeconds = peer.ProducerNowSeconds;
                // The deadline is set once, on the first pass that reaches this peer, at 2 seconds
                // of that peer's producer clock. A first attempt at 10.0 gives 12.0, and a pass at
                // exactly 12.0 already gives up.
                if (!peer.CustomMatchStartAttempted)
                {
                    peer.CustomMatchStartAttempted = true;
                    peer.CustomMatchStartDeadlineSeconds =
                        producerNowSeconds + 2d;
                }
                // Once the grace period is over, the peer is released and logged as not served
                // instead of being retried.
                if (producerNowSeconds >= peer.CustomMatchStartDeadlineSeconds)
                {
                    RequestRelease(peer, "match-start-grace-expired", false);
                    CloreLeJournalDuLancement(peer, "non-servi-custom");
                    continue;
                }
                // The retry policy throttles sends against the last attempt time. A peer refused
                // here stays pending with no send, and is reconsidered on the next pass.
                if (!MatchmadeLobbyPolicy.ShouldRetryDuringLaunchGrace(
                    true,
                    producerNowSeconds,
                    peer.LaunchRetryLastAttemptSeconds))
                {
                    continue;
                }
                // The attempt time is stamped before the send, so failed sends also count toward
                // the throttle and are not retried on the very next pass.
                peer.LaunchRetryLastAttemptSeconds = producerNowSeconds;
                peer.LaunchRetryAttempts++;
                sentCustomStart++;
                var startResult = EnvoyerMatchStart(
                    owner,
                    peer,
                    frozenConfig,
                    false,
                    out int startUtpStatus,
                    out string startStage);
                // Send failures leave CustomMatchStartDelivered false, so the peer is retried on
                // later passes until its deadline. An unreachable peer is released at once
                // instead.
                if (startResult != LobbySendResult.Sent)
                {
                    startFailureDetail +=
                        " slot=" + peer.Slot + ",cause=" + startResult + ",stage=" + startStage +
                        ",status=" + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(startUtpStatus);
                    NoterLEchecDuLancement(peer, startFailureDetail);
                    if (startResult == LobbySendResult.PeerUnreachable)
                        ReleaseUnreachablePeer(peer, LobbyMessage.MatchStart);
                    continue;
                }
                // Marking delivery here keeps later passes from sending the start to this peer
                // again.
                peer.CustomMatchStartDelivered = true;
                deliveredMask |= (byte)(1 << peer.Slot);
                readyCount++;
                CloreLeJournalDuLancement(peer, "servi-custom");
            }
            // All queued sends of this pass go out with one flush, and there is no flush when
            // nothing was sent.
            if (sentCustomStart > 0) owner.FlushSend();
            // While any seated, non-leaving peer still lacks the start, this returns the partial
            // mask early and skips the summary logs below.
            if (HasPendingCustomStart(peers)) return deliveredMask;
            // Missing slots are OccupiedMask & ~deliveredMask. For example, occupied 0b011 with
            // delivered 0b001 logs 2, which means slot 1 was never served.
            if (readyCount != frozenConfig.ActorCount)
                Debug.LogWarning(
                    "[SOLVEDEXNet] MATCH_START incomplet : cause=destinataire-manquant" +
                    " attendu=" + frozenConfig.ActorCount +
                    " recu=" + readyCount +
                    " slotsManquants=" + (frozenConfig.OccupiedMask & ~deliveredMask) +
                    " deliveredMask=" + deliveredMask +
                    " revision=" + frozenConfig.Revision +
                    " detail=[" + startFailureDetail + "]" +
                    " action=grace-terminee-non-servis-en-ia");
            Debug.Log(
                "[SOLVEDEXNet] MATCH_CONFIG_FROZEN revision=" + frozenConfig.Revision +
                " mapId=" + frozenConfig.MapId +
                " scoreGoal=" + frozenConfig.ScoreGoal +
                " teamCount=" + frozenConfig.TeamCount +
                " populatedTeams=" + frozenConfig.PopulatedTeamCount +
                " roster=" + FormatRoster(frozenConfig) +
                " readyMask=" + frozenConfig.ReadyMask +
                " occupiedMask=" + frozenConfig.OccupiedMask);
            Debug.Log(
                "[SOLVEDEXNet] SKELETON_MATCH_START_BROADCAST roster=" + frozenConfig.ActorCount +
                " ready=" + readyCount);
            Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START side=server ready=" + readyCount);
            return deliveredMask;
        }

        /// <summary>
        /// Uses the same skip rules as the StartMatch loop, so a peer counts as pending only if it
        /// is seated, not leaving and not yet served. It returns on the first such peer.
        /// </summary>
        private static bool HasPendingCustomStart(ServerPeer[] peers)
        {
            for (var index = 0; index < peers.Length; index++)
            {
                var peer = peers[index];
                if (peer != null &&
                    peer.Slot >= 0 &&
                    !peer.ReleaseRequested &&
                    !peer.DisconnectScheduled &&
                    !peer.CustomMatchStartDelivered)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Wraps the server's lobby state in a LobbyAdmissionConnection and leaves parsing and
        /// answering of the hello to JoinAdmissionHandshake. The reader is passed by ref, so it
        /// advances past whatever the handshake consumes.
        /// </summary>
        private static void ProcessClientHello(UtpDriverOwner owner, ServerPeer[] peers, ServerPeer peer, byte protocolVersion, int[] assignmentCounts, ServerCustomGameState customGame, JoinAdmissionRegistry admissionRegistry, byte[] catalogFingerprint, MatchmadeLobbyState matchmadeLobby, ref DataStreamReader reader, LobbyMessage message)
        {
            var admissionConnection = new LobbyAdmissionConnection(
                owner,
                peers,
                peer,
                protocolVersion,
                assignmentCounts,
                customGame,
                matchmadeLobby);
            JoinAdmissionHandshake.Process(
                ref admissionConnection,
                admissionRegistry,
                protocolVersion,
                catalogFingerprint,
                (byte)message,
                ref reader);
        }

        /// <summary>
        /// A null peer has nothing to expire and returns false. Otherwise the short-form admission
        /// connection is built and the decision is left to JoinAdmissionHandshake.ExpireIfNeeded.
        /// </summary>
        private static bool ExpireAdmissionIfNeeded(UtpDriverOwner owner, ServerPeer peer, JoinAdmissionRegistry admissionRegistry)
        {
            if (peer == null) return false;
            var admissionConnection = new LobbyAdmissionConnection(owner, peer);
            return JoinAdmissionHandshake.ExpireIfNeeded(ref admissionConnection, admissionRegistry);
        }

        /// <summary>
        /// In a matchmade lobby the seat comes from the roster entry for the admitted account; a
        /// peer without Admission looks up a null account id. The seat is refused if another live
        /// peer holds it, but the same peer may take its own seat again. Without matchmaking, the
        /// first free slot is used.
        /// </summary>
        private static void AssignLobbySlot(UtpDriverOwner owner, ServerPeer[] peers, ServerPeer peer, byte protocolVersion, int[] assignmentCounts, ServerCustomGameState customGame, MatchmadeLobbyState matchmadeLobby)
        {
            int slot;
            LobbySendResult helloResult;
            LobbySendResult slotResult;

            if (matchmadeLobby != null)
            {
                var accountId = peer.Admission == null ? null : peer.Admission.AccountId;
                if (!matchmadeLobby.Roster.TryFindSeat(accountId, out slot))
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_ADMISSION_REFUSED reason=compte-hors-roster");
                    RejectAdmission(owner, peer, JoinAdmissionReason.LobbyFull);
                    return;
                }
                var occupant = FindSeatedPeer(peers, slot);
                if (occupant != null && !ReferenceEquals(occupant, peer))
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] MATCHMADE_ADMISSION_REFUSED seat=" + slot +
                        " reason=siege-deja-occupe");
                    RejectAdmission(owner, peer, JoinAdmissionReason.LobbyFull);
                    return;
                }
            }
            else
            {
                slot = FindFreeSlot(peers);
            }

            // Every refusal path answers with LobbyFull, whether the roster has no seat or the
            // peers array is full.
            if (slot < 0) { RejectAdmission(owner, peer, JoinAdmissionReason.LobbyFull); return; }
            // A peer not yet in the array takes the first free index. A peer already present keeps
            // its index, so re-admission does not add a duplicate.
            if (Array.IndexOf(peers, peer) < 0)
            {
                var peerIndex = FindFreePeerIndex(peers);
                if (peerIndex < 0) { RejectAdmission(owner, peer, JoinAdmissionReason.LobbyFull); return; }
                peers[peerIndex] = peer;
            }
            // The slot is set before the revision advances and before the snapshot is taken, so
            // the broadcast roster includes this peer. assignmentCounts is indexed by slot and
            // must be at least as long as the slot range.
            peer.Slot = slot;
            assignmentCounts[slot]++;
            customGame.AdvanceRevision();
            // Both replies are queued before the check, so SlotAssigned is still attempted when
            // ServerHello fails. Only an unreachable result releases the peer, and the roster
            // broadcast below runs either way.
            helloResult = SendMessage(owner, peer.Connection, LobbyMessage.ServerHello, protocolVersion);
            slotResult = SendMessage(owner, peer.Connection, LobbyMessage.SlotAssigned, (byte)slot);
            if (helloResult == LobbySendResult.PeerUnreachable || slotResult == LobbySendResult.PeerUnreachable)
                ReleaseUnreachablePeer(peer, LobbyMessage.ServerHello);

            DiffuserLeRosterApresAdmission(
                owner,
                peers,
                peer,
                customGame.CreateSnapshot(peers),
                matchmadeLobby != null);
            Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=server version=" + protocolVersion + " pipeline=ControlReliable");
            Debug.Log("[SOLVEDEXNet] SKELETON_SLOT_ASSIGNED side=server slot=" + slot);
            Debug.Log("[SOLVEDEXNet] SKELETON_ROSTER_JOIN slot=" + slot + " count=" + CountRoster(peers));
            if (peer.Admission != null)
                Debug.Log(
                    "[SOLVEDEXNet] SKELETON_SEAT_NAME slot=" + slot +
                    " disposition=" + peer.Admission.DisplayNameDisposition);

            // A matchmade seat restarts its presentation and loadout progress from zero.
            // NegativeInfinity as the last attempt time makes any elapsed-time comparison against
            // it pass on the first check.
            if (matchmadeLobby != null)
            {
                matchmadeLobby.AnchorOnFirstAdmission();
                matchmadeLobby.RetenirLeNomSigne(
                    slot, peer.Admission == null ? null : peer.Admission.DisplayName);
                peer.PresentationAcknowledged = false;
                peer.PresentationLastAttemptSeconds = double.NegativeInfinity;
                peer.LoadoutSeatsDelivered = 0;
                peer.AppearanceSeatsSent = 0;
                peer.RewardsSeatsSent = 0;
                peer.LoadoutLastAttemptSeconds = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// Returns the first live holder of the slot. Peers already released or disconnecting do
        /// not count, so a seat frees up as soon as its holder is marked as leaving.
        /// </summary>
        private static ServerPeer FindSeatedPeer(ServerPeer[] peers, int slot)
        {
            for (var index = 0; index < peers.Length; index++)
            {
                var candidate = peers[index];
                if (candidate != null && candidate.Slot == slot
                    && !candidate.ReleaseRequested && !candidate.DisconnectScheduled)
                    return candidate;
            }
            return null;
        }
        /// <summary>
        /// Builds the short-form admission connection for the peer and lets
        /// JoinAdmissionHandshake.Reject send the refusal with the given reason.
        /// </summary>
        private static void RejectAdmission(UtpDriverOwner owner, ServerPeer peer, JoinAdmissionReason reason)
        {
            var admissionConnection = new LobbyAdmissionConnection(owner, peer);
            JoinAdmissionHandshake.Reject(ref admissionConnection, reason);
        }
        /// <summary>
        /// Gives up after 3 seconds. ServerHello, SlotAssigned and the roster snapshot may arrive
        /// in any order and are collected across pumps. Once all three are present, the client
        /// selects cast equal to its slot with hat 0, readies if allowed, and runs the lobby.
        /// helloAttempts starts at 1, so the first retry here logs attempt=2.
        /// </summary>
        private static int RunClientHandshake(UtpDriverOwner owner, NetworkConnection connection, byte protocolVersion, ClientBehavior behavior, int maximumCastIndex, byte[] catalogFingerprint)
        {
            var serverHelloReceived = false;
            var slot = -1;
            PlayableOnlineCustomGameSnapshot lobbySnapshot = null;
            var stopwatch = Stopwatch.StartNew();
            var nextHelloRetry = 250L;
            var helloAttempts = 1;
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (stopwatch.ElapsedMilliseconds < 3000L)
            {
                owner.Pump();
                NetworkEvent.Type eventType;
                // All queued events for this connection are drained before progress is checked, so
                // a burst of messages is handled within one pump.
                while ((eventType = owner.PopEventForConnection(connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", slot, "transport-event-before-slot");
                        return FailureExitCode;
                    }
                    // Events other than Data and Disconnect are ignored.
                    if (eventType != NetworkEvent.Type.Data) continue;
                    var message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    if (message == LobbyMessage.ServerHello)
                    {
                        // A required length of 2 covers the type byte plus one version byte. A
                        // version mismatch throws instead of returning the failure code.
                        RequireLength(reader, 2, message);
                        if (reader.ReadByte() != protocolVersion) throw new InvalidOperationException("ServerHello is invalid.");
                        // Repeated hellos are accepted, but only the first one is logged.
                        if (!serverHelloReceived) { serverHelloReceived = true; Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_OK side=client version=" + protocolVersion + " pipeline=ControlReliable"); }
                    }
                    else if (message == LobbyMessage.SlotAssigned)
                    {
                        RequireLength(reader, 2, message);
                        int assignedSlot = reader.ReadByte();
                        // Valid seats are 0 to 5. A later SlotAssigned with a different value
                        // replaces the earlier one.
                        if (assignedSlot < 0 || assignedSlot >= 6) throw new InvalidOperationException("SlotAssigned is invalid.");
                        if (slot != assignedSlot)
                        {
                            var previousSlot = slot;
                            slot = assignedSlot;
                            Debug.Log("[SOLVEDEXNet] SKELETON_SLOT_ASSIGNED slot=" + slot + " previous=" + previousSlot);
                        }
                    }
                    else if (message == LobbyMessage.VersionRejected)
                    {
                        // Length 3 covers the type plus the expected and received version bytes.
                        RequireLength(reader, 3, message);
                        var expected = reader.ReadByte();
                        var received = reader.ReadByte();
                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_VERSION_REJECTED side=client expected=" + expected + " received=" + received + " action=refused");
                        return FailureExitCode;
                    }
                    else if (message == LobbyMessage.CatalogRejected)
                    {
                        // A required length of 1 means a bare type byte with no payload.
                        RequireLength(reader, 1, message);
                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_CATALOG_REJECTED side=client action=refused");
                        return FailureExitCode;
                    }
                    else if (message == LobbyMessage.RosterSnapshot)
                    {
                        // The false flag marks this as a lobby roster read. MatchStart reads the
                        // same format with true.
                        var snapshot = ReadCustomGameSnapshot(ref reader, message, false, maximumCastIndex);
                        AcceptCustomGameSnapshot(ref lobbySnapshot, snapshot);
                    }
                    else throw new InvalidOperationException("Unexpected client handshake message " + message + ".");
                }
                // The lobby starts only once all three pieces are in hand. The retry branch below
                // covers the time before that.
                if (serverHelloReceived && slot >= 0 && lobbySnapshot != null)
                {
                    // This behavior leaves before ever sending Ready, closing with a heartbeat
                    // count of 0.
                    if (behavior == ClientBehavior.LeaveBeforeReady)
                    {
                        Debug.Log("[SOLVEDEXNet] SKELETON_LEAVE_BEFORE_READY slot=" + slot);
                        return SendCloseAndWait(owner, connection, protocolVersion, slot, 0);
                    }
                    // Selection is always sent. Ready is sent only when the expected-seats policy
                    // already allows launch; otherwise it is held back for a later roster snapshot
                    // in RunClientLobby.
                    var defaultSeatLaunchEligible =
                        OnlineLobbyExpectedSeatsPolicy.AllowsLaunch(ExpectedLobbySeats, lobbySnapshot);
                    RequireSent(SendSelectionUpdate(owner, connection, slot, slot, 0), LobbyMessage.SelectionUpdate);
                    if (defaultSeatLaunchEligible)
                        RequireSent(SendReadyUpdate(owner, connection, slot, ready: true), LobbyMessage.Ready);
                    // One flush sends Selection and, if queued, Ready together.
                    owner.FlushSend();
                    Debug.Log("[SOLVEDEXNet] SKELETON_SELECTION_SENT slot=" + slot + " cast=" + slot + " hat=0");
                    if (defaultSeatLaunchEligible)
                        Debug.Log("[SOLVEDEXNet] SKELETON_READY_SENT slot=" + slot);
                    else
                        Debug.LogWarning(
                            "[SOLVEDEXNet] SKELETON_READY_WITHHELD slot=" + slot +
                            " expectedSeats=" + ExpectedLobbySeats +
                            " actorCount=" + lobbySnapshot.ActorCount);
                    // The eligibility flag is passed on as readySent, so the lobby can tell a
                    // first deferred Ready from a reasserted one.
                    var result = RunClientLobby(
                        owner,
                        connection,
                        protocolVersion,
                        slot,
                        behavior,
                        lobbySnapshot,
                        defaultSeatLaunchEligible,
                        maximumCastIndex);
                    return result;
                }
                // Hellos are re-sent only while the hello or the slot is missing. If only the
                // snapshot is late, the client waits without resending.
                if (!serverHelloReceived || slot < 0)
                {
                    if (stopwatch.ElapsedMilliseconds >= nextHelloRetry)
                    {
                        helloAttempts++;
                        RequireSent(
                            SendMessage(
                                owner,
                                connection,
                                LobbyMessage.ClientHello,
                                protocolVersion,
                                catalogFingerprint: catalogFingerprint),
                            LobbyMessage.ClientHello);
                        owner.FlushSend();
                        // The schedule moves from the previous due time, not from now, so a stall
                        // lets retries fire on consecutive iterations. A stall until 900 ms fires
                        // at dues 250, 500 and 750 back to back.
                        nextHelloRetry += 250L;
                        Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_RETRY side=client attempt=" + helloAttempts);
                    }
                }
                // The 1 ms sleep keeps the polling loop from spinning a core.
                System.Threading.Thread.Sleep(1);
            }
            Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_HANDSHAKE_TIMEOUT side=client timeoutMs=" +
                3000);
            return FailureExitCode;
        }

        /// <summary>
        /// Runs until a handoff, a close or a failure. requiredHeartbeats is 4, or
        /// HeldPostMatchHeartbeats for HoldAfterMatch, and counts only pongs received after
        /// MatchStart. The overall timeout is longer when the playable handoff is armed.
        /// </summary>
        private static int RunClientLobby(
            UtpDriverOwner owner,
            NetworkConnection connection,
            byte protocolVersion,
            int slot,
            ClientBehavior behavior,
            PlayableOnlineCustomGameSnapshot lobbySnapshot,
            bool readySent,
            int maximumCastIndex)
        {
            uint nextPingSequence = 1;
            uint pendingPingSequence = 0;
            var heartbeatCount = 0;
            var requiredHeartbeats = behavior == ClientBehavior.HoldAfterMatch ? HeldPostMatchHeartbeats : 4;
            var matchStarted = false;
            PlayableOnlineCustomGameSnapshot initialSnapshot = null;
            var matchTuning = MatchTuningV28.Base;
            // With nextPing at 0, the first ping goes out on the first pump, since no ping is
            // pending yet.
            var nextPing = 0L;
            var scenarioWatch = Stopwatch.StartNew();
            var heartbeatWatch = Stopwatch.StartNew();
            var scenarioTimeoutMilliseconds = PlayableOnlineHandoff.IsArmed
                ? PlayableScenarioTimeoutMilliseconds
                : ScenarioTimeoutMilliseconds;
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (scenarioWatch.ElapsedMilliseconds < scenarioTimeoutMilliseconds)
            {
                // These flags are recomputed by each roster snapshot in the drained batch, so only
                // the last snapshot of a pump decides what is sent.
                var readyDeclaredThisPump = false;
                var launchOrderedThisPump = false;
                owner.Pump();
                NetworkEvent.Type eventType;
                while ((eventType = owner.PopEventForConnection(connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", slot, "transport-event");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data) continue;
                    // Any data message resets the 3-second heartbeat timeout, not only Pong.
                    heartbeatWatch.Restart();
                    var message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    // Late ServerHello or SlotAssigned replays are absorbed here and may change
                    // the slot used from now on.
                    if (ConsumeAdmissionReplay(ref reader, message, protocolVersion, ref slot))
                        continue;
                    if (message == LobbyMessage.RosterSnapshot)
                    {
                        var snapshot = ReadCustomGameSnapshot(ref reader, message, false, maximumCastIndex);
                        // A seat whose own Ready completed the roster has already launched it.
                        var wasReady = lobbySnapshot != null && lobbySnapshot.IsReady(slot);
                        AcceptCustomGameSnapshot(ref lobbySnapshot, snapshot);
                        // The two outcomes are exclusive. Ready is declared when launch is allowed
                        // and the seat has a selection but is not ready. A launch is ordered when
                        // the seat was already ready before this snapshot and may order the
                        // launch.
                        var launchGeneralityPolicyReady =
                            OnlineLobbyExpectedSeatsPolicy.AllowsLaunch(ExpectedLobbySeats, lobbySnapshot);
                        readyDeclaredThisPump = launchGeneralityPolicyReady &&
                            lobbySnapshot.HasSelection(slot) && !lobbySnapshot.IsReady(slot);
                        launchOrderedThisPump =
                            !readyDeclaredThisPump && wasReady &&
                            OnlineLobbyLaunchPolicy.CanOrderLaunch(slot, lobbySnapshot) &&
                            launchGeneralityPolicyReady;
                    }
                    else if (message == LobbyMessage.Pong)
                    {
                        RequireLength(reader, 5, message);
                        var sequence = reader.ReadUInt();
                        // Only one ping is outstanding at a time, and sequence 0 means none is
                        // pending. Sequences start at 1, so a Pong with no ping pending, or with
                        // the wrong sequence, throws.
                        if (pendingPingSequence == 0 || sequence != pendingPingSequence)
                            throw new InvalidOperationException("Pong does not match the pending Ping.");
                        pendingPingSequence = 0;
                        // The next ping is due 250 ms after this pong arrives, which spaces
                        // heartbeats by round-trip plus 250 ms.
                        nextPing = scenarioWatch.ElapsedMilliseconds + 250L;
                        if (matchStarted) heartbeatCount++;
                        if (Net.Contracts.NetVerboseLogging.Enabled)
                            Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=client slot=" + slot + " sequence=" + sequence + " phase=" + (matchStarted ? "post-match" : "lobby") + " pipeline=ControlReliable");
                    }
                    else if (message == LobbyMessage.MatchTuning)
                    {
                        // An unreadable tuning payload falls back to the base tuning with a
                        // warning instead of failing the client.
                        if (MatchTuningWireV28.TryRead(ref reader, out var parsedTuning, out var refusalReason))
                        {
                            matchTuning = parsedTuning;
                        }
                        else
                        {
                            matchTuning = MatchTuningV28.Base;
                            Debug.LogWarning("[SOLVEDEXNet] SKELETON_MATCH_TUNING_REFUSED side=client slot=" + slot + " reason=" + refusalReason + " action=base");
                        }
                    }
                    else if (message == LobbyMessage.MatchStart)
                    {
                        // The payload is read before the duplicate check, so the reader is
                        // consumed even when the message is refused. The content must equal the
                        // last roster snapshot.
                        var snapshot = ReadCustomGameSnapshot(ref reader, message, true, maximumCastIndex);
                        if (matchStarted) throw new InvalidOperationException("Duplicate MatchStart.");
                        if (lobbySnapshot == null || !lobbySnapshot.HasSameContent(snapshot))
                            throw new InvalidOperationException("MatchStart does not match the last authoritative roster snapshot.");
                        initialSnapshot = snapshot;
                        matchStarted = true;
                        heartbeatCount = 0;
                        // Play modes that hand off right away skip the ping. Other modes start
                        // heartbeat counting at once, unless a ping is already outstanding.
                        if (behavior != ClientBehavior.RemotePlay && behavior != ClientBehavior.PlayableOnline && pendingPingSequence == 0)
                        {
                            pendingPingSequence = nextPingSequence++;
                            RequireSent(SendMessage(owner, connection, LobbyMessage.Ping, sequence: pendingPingSequence), LobbyMessage.Ping);
                            owner.FlushSend();
                        }
                        Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START_RECEIVED slot=" + slot);
                        Debug.Log("[SOLVEDEXNet] SKELETON_MATCH_START side=client slot=" + slot);
                    }
                    else if (OnlineRuntimeHandoffWindowPolicy.ShouldTolerateInLobby(
                        (byte)message,
                        matchStarted))
                    {
                        // Tolerated runtime messages must be 5 bytes long, but their payload is
                        // not read.
                        RequireLength(reader, 5, message);
                        Debug.Log(
                            "[SOLVEDEXNet] SKELETON_RUNTIME_LEADER_TOLERATED" +
                            " slot=" + slot +
                            " type=" + (byte)message);
                    }
                    else throw new InvalidOperationException("Unexpected client lobby message " + message + ".");
                }
                // Ready is sent after the batch is drained. readySent tells a first deferred
                // Ready, which sets the flag, from a reassertion after a roster change.
                if (!matchStarted && readyDeclaredThisPump)
                {
                    RequireSent(SendReadyUpdate(owner, connection, slot, ready: true), LobbyMessage.Ready);
                    owner.FlushSend();
                    if (readySent)
                        Debug.Log("[SOLVEDEXNet] SKELETON_READY_REASSERTED" +
                                  " slot=" + slot +
                                  " revision=" + lobbySnapshot.Revision);
                    else
                    {
                        readySent = true;
                        Debug.Log("[SOLVEDEXNet] SKELETON_READY_SENT" +
                                  " slot=" + slot +
                                  " deferred=1" +
                                  " revision=" + lobbySnapshot.Revision +
                                  " actorCount=" + lobbySnapshot.ActorCount);
                    }
                }
                else if (!matchStarted && launchOrderedThisPump)
                {
                    // Ordering the launch re-sends Ready for a seat that was already ready.
                    RequireSent(SendReadyUpdate(owner, connection, slot, ready: true), LobbyMessage.Ready);
                    owner.FlushSend();
                    Debug.Log("[SOLVEDEXNet] SKELETON_LAUNCH_ORDERED" +
                              " slot=" + slot +
                              " revision=" + lobbySnapshot.Revision +
                              " readyMask=" + lobbySnapshot.ReadyMask);
                }
                // The handoff happens after the pump that brought MatchStart, so messages later in
                // the same batch were still handled by this loop.
                if (matchStarted && behavior == ClientBehavior.RemotePlay)
                {
                    return RemotePlaySliceProcess.RunClient(owner, connection, slot);
                }
                if (matchStarted && behavior == ClientBehavior.PlayableOnline)
                {
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_HANDOFF_READY side=client slot=" + slot);
                    return PlayableOnlineHandoff.PublishClient(owner, connection, slot, initialSnapshot, matchTuning);
                }
                // Three seconds with no data message fails the client. Handoff modes have already
                // returned by now once the match has started.
                if (heartbeatWatch.ElapsedMilliseconds >= 3000L)
                {
                    LogDisconnect("client", slot, "heartbeat-timeout");
                    return FailureExitCode;
                }
                // After MatchStart the client closes once enough pongs arrive. With 4 required and
                // pongs spaced a little over 250 ms apart, that takes about one second plus
                // round-trips.
                if (matchStarted && heartbeatCount >= requiredHeartbeats)
                {
                    var closeResult = SendCloseAndWait(
                        owner,
                        connection,
                        protocolVersion,
                        slot,
                        heartbeatCount);
                    return closeResult;
                }
                // A new ping goes out only when none is outstanding and the due time has passed.
                if (pendingPingSequence == 0 && scenarioWatch.ElapsedMilliseconds >= nextPing)
                {
                    pendingPingSequence = nextPingSequence++;
                    RequireSent(SendMessage(owner, connection, LobbyMessage.Ping, sequence: pendingPingSequence), LobbyMessage.Ping);
                    owner.FlushSend();
                }
                System.Threading.Thread.Sleep(1);
            }
            Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_LOBBY_TIMEOUT side=client slot=" + slot +
                " timeoutMs=" + scenarioTimeoutMilliseconds);
            return FailureExitCode;
        }

        /// <summary>
        /// Sends Close and waits up to 3 seconds for CloseAcknowledged. It returns 0 on
        /// acknowledgement, absorbs admission replays, and throws on any other message.
        /// </summary>
        private static int SendCloseAndWait(UtpDriverOwner owner, NetworkConnection connection, byte protocolVersion, int slot, int heartbeats)
        {
            RequireSent(SendMessage(owner, connection, LobbyMessage.Close), LobbyMessage.Close);
            owner.FlushSend();
            var closeWatch = Stopwatch.StartNew();
            DataStreamReader reader = default;
            NetworkPipeline pipeline = default;
            while (closeWatch.ElapsedMilliseconds < 3000L)
            {
                owner.Pump();
                NetworkEvent.Type eventType;
                while ((eventType = owner.PopEventForConnection(connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
                {
                    if (eventType == NetworkEvent.Type.Disconnect)
                    {
                        LogDisconnect("client", slot, "transport-event-before-close-ack");
                        return FailureExitCode;
                    }
                    if (eventType != NetworkEvent.Type.Data) continue;
                    var message = ReadMessageType(ref reader, pipeline, owner.ControlReliable);
                    if (ConsumeAdmissionReplay(ref reader, message, protocolVersion, ref slot))
                        continue;
                    // The acknowledgement is a bare type byte.
                    RequireLength(reader, 1, message);
                    if (message != LobbyMessage.CloseAcknowledged)
                        throw new InvalidOperationException("Client expected CloseAcknowledged.");
                    Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=client slot=" + slot + " heartbeats=" + heartbeats);
                    return 0;
                }
                System.Threading.Thread.Sleep(1);
            }
            LogDisconnect("client", slot, "close-ack-timeout");
            return FailureExitCode;
        }

        /// <summary>
        /// Returns true when the message was a ServerHello or SlotAssigned replay and has been
        /// consumed, updating the slot when the replay names a different one. Bad replays throw
        /// PeerProtocolException. Any other message returns false with the reader untouched.
        /// </summary>
        private static bool ConsumeAdmissionReplay(
            ref DataStreamReader reader,
            LobbyMessage message,
            byte protocolVersion,
            ref int slot)
        {
            if (message == LobbyMessage.ServerHello)
            {
                RequireLength(reader, 2, message);
                if (reader.ReadByte() != protocolVersion)
                    throw new PeerProtocolException("Replayed ServerHello version is invalid.");
                return true;
            }
            if (message == LobbyMessage.SlotAssigned)
            {
                RequireLength(reader, 2, message);
                int assignedSlot = reader.ReadByte();
                if (assignedSlot < 0 || assignedSlot >= 6)
                    throw new PeerProtocolException("Replayed SlotAssigned is invalid.");
                if (assignedSlot != slot)
                {
                    var previousSlot = slot;
                    slot = assignedSlot;
                    Debug.Log(
                        "[SOLVEDEXNet] SKELETON_SLOT_REASSIGNED side=client previous=" +
                        previousSlot + " slot=" + slot);
                }
                return true;
            }
            return false;
        }

    }
}
