/*
 * Drains and handles every pending transport event for one server-side lobby peer, one event at a
 * time. Disconnects are turned into release requests. A data event from a peer that has no seat
 * yet goes to the hello handshake. Data from a seated peer is decoded by message kind into lobby
 * changes: ready flags, cast and hat picks, host settings, teams, heartbeats and close handshakes.
 * Each accepted change that alters lobby state clears every ready flag, advances the game
 * revision, cancels a pending remote start and broadcasts a fresh roster. Malformed or
 * unauthorised messages throw PeerProtocolException, which stops the drain.
 */
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using System;
using System.Globalization;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess {
            /// <summary>
            /// Handles the queued events of one peer's connection until the driver reports Empty.
            /// Match and leave bookkeeping shared across all peers goes through the ref parameters,
            /// so a change made while handling one peer is seen by the caller and by later peers.
            /// The method has no path that returns true: it either finishes the drain and returns
            /// false or throws PeerProtocolException, and the throw leaves any later events of this
            /// connection unread.
            /// </summary>
            private static bool ProcessServerEvents(UtpDriverOwner owner, ServerPeer[] peers, int index, ServerPeer peer, byte protocolVersion, int[] assignmentCounts, ServerCustomGameState customGame, JoinAdmissionRegistry admissionRegistry, byte[] catalogFingerprint, MatchmadeLobbyState matchmadeLobby, bool remoteScenario, ref bool matchStarted, ref bool remoteStartPending, ref int readyReceivedCount, ref int cleanCloseCount, ref int uncleanLeaveSlot, ref bool survivorHealthLogged) {
                // Out targets reused on every pop. Each pop overwrites both before the event is
                // read.
                DataStreamReader data = default;
                NetworkPipeline pipeline = default;
                NetworkEvent.Type eventType;
                // The loop pops only this peer's connection, so events for other peers stay queued
                // for their own calls.
                while ((eventType = owner.PopEventForConnection(peer.Connection, out data, out pipeline)) != NetworkEvent.Type.Empty) {
                    // Once release is requested, every event left in the queue is drained without
                    // effect. A late Disconnect still updates ClosedByRemote so the release path
                    // sees who cut the link.
                    if (peer.ReleaseRequested) {
                        // A closed connection may remain visible for a few events. Never interpret,
                        // answer, or start anything from those stale events.
                        if (eventType == NetworkEvent.Type.Disconnect) {
                            peer.ClosedByRemote = LaCoupureVientDuPair(ref data);
                        }
                        // Skipping rather than breaking keeps popping, so the queue for this
                        // connection is emptied in the same call.
                        continue;
                    }
                    if (eventType == NetworkEvent.Type.Disconnect) {
                        // CloseRequested is set only after a Close was acknowledged (see the Close
                        // case). A Disconnect that follows a completed close handshake is
                        // therefore clean and is not logged as a drop.
                        bool cleanly = peer.CloseRequested;
                        peer.ClosedByRemote = LaCoupureVientDuPair(ref data);
                        string reason = cleanly ? "client-close" : "transport-event";
                        if (!cleanly) {
                            // Only unexpected disconnects are logged here. Clean ones are reported
                            // through RequestRelease with the client-close reason.
                            LogDisconnect("server", peer.Slot, reason);
                        }
                        RequestRelease(peer, reason, cleanly);
                        continue;
                    }
                    // Connect and other non-data events are ignored, and so is any data from a
                    // peer already being rejected. Nothing from a rejected peer reaches the
                    // handlers below.
                    if (eventType != NetworkEvent.Type.Data || peer.Rejecting) {
                        continue;
                    }
                    // A peer whose Close was acknowledged must send nothing more. Any data after
                    // that point is a protocol error, not a reopened session.
                    if (peer.CloseRequested) {
                        throw new PeerProtocolException("Data received after Close.");
                    }
                    // The activity timer restarts only for data that passed the release, reject
                    // and close guards.
                    peer.Activity.Restart();

                    // ReadMessageType consumes the kind byte, so every case below reads its
                    // payload starting right after it.
                    LobbyMessage kind = ReadMessageType(ref data, pipeline, owner.ControlReliable);
                    // A negative slot means the peer is not seated yet. Every message it sends,
                    // whatever its kind, goes to the hello handshake instead of the seated switch
                    // below.
                    if (peer.Slot < 0) {
                        ProcessClientHello(owner, peers, peer, protocolVersion, assignmentCounts, customGame, admissionRegistry, catalogFingerprint, matchmadeLobby, ref data, kind);
                        continue;
                    }
                    // En matchmade, le lobby tient des formats de commande precis.
                    // Toute commande inconnue est ecartee dans SA famille (custom |
                    // aleatoire) : ni aiguillee vers la valeur hote, ni kick (TICKET_5.19).
                    if (matchmadeLobby != null
                        && MatchmadeLobbyPolicy.ClassifyServerMessage((byte)kind)
                            == MatchmadeLobbyCommandDisposition.Ignored)
                    {
                        // Maps the message kind to one bit of a 32-bit mask so each ignored kind
                        // logs only once per peer. For example, kind 40 gives 40 & 31 = 8 and bit
                        // 256. Kinds whose values differ by 32 share a bit, so only the first of
                        // them logs.
                        int bit = 1 << ((byte)kind & 31);
                        if ((peer.IgnoredCustomCommandMask & bit) == 0)
                        {
                            peer.IgnoredCustomCommandMask |= bit;
                            Debug.LogWarning(
                                "[SOLVEDEXNet] MATCHMADE_LOBBY_COMMAND_IGNORED slot=" + peer.Slot
                                + " message=" + kind
                                + " reason=le-lobby-custom-n-existe-pas-en-matchmade"
                                + " action=ignore-sans-kick");
                        }
                        // The message is dropped and the peer stays connected. The switch below
                        // never sees it.
                        continue;
                    }

                    switch (kind) {
                        case LobbyMessage.ClientHello:
                            {
                                // For a seated peer, ClientHello is a replay of the handshake. The
                                // payload read is 1 + 8 + 2 + 2 = 13 bytes, one fewer than the 14
                                // required. Every case keeps that same one-byte margin: Close
                                // requires 1 and reads nothing.
                                RequireLength(data, 14, kind);
                                byte protocol = data.ReadByte();
                                byte[] received = new byte[8];
                                for (int i = 0; i < received.Length; i++) {
                                    received[i] = data.ReadByte();
                                }
                                // A replay is accepted only before ready and before match start,
                                // with the same protocol byte, a catalog fingerprint that matches
                                // the server's, and both trailing 16-bit fields equal to zero. Any
                                // other combination throws. Because of short-circuiting, the two
                                // ushorts are read only when every earlier check passed.
                                if (peer.Ready || matchStarted || protocol != protocolVersion
                                    || !OnlineCastCatalogFingerprint.Matches(received, catalogFingerprint)
                                    || data.ReadUShort() != 0 || data.ReadUShort() != 0) {
                                    throw new PeerProtocolException("Repeated ClientHello is invalid.");
                                }
                                // TICKET_5.8 : replay departemental du ClientHello seatedAccepted
                                // (le serveur expediteur porte le budget).
                                LobbyProducerDisposition replay = OnlineLobbyProducerBudget.ClassifySeatedHelloReplay(
                                    peer.HelloReplaysServed,
                                    peer.ProducerNowSeconds,
                                    peer.HelloReplayLastServedSeconds);
                                // The budget gives three outcomes. Refuse throws and drops the
                                // peer. Ignore skips the reply. Any other outcome serves the
                                // replay and counts against the cap.
                                if (replay == LobbyProducerDisposition.Refuse) {
                                    throw new PeerProtocolException(
                                        "Seated ClientHello replay budget exhausted : servis="
                                        + peer.HelloReplaysServed + " plafond="
                                        + OnlineLobbyProducerBudget.MaximumSeatedHelloReplies
                                        + " (la fenetre fiable de ce pair n'est pas un levier"
                                        + " de griefing du lobby).");
                                }
                                if (replay == LobbyProducerDisposition.Ignore) {
                                    // Throttled replays are counted every time, but only the first
                                    // one per peer produces a warning.
                                    peer.HelloReplaysIgnored++;
                                    if (!peer.HelloReplayThrottleLogged) {
                                        peer.HelloReplayThrottleLogged = true;
                                        Debug.LogWarning(
                                            "[SOLVEDEXNet] SKELETON_HELLO_REPLAY_THROTTLED side=server slot="
                                            + peer.Slot + " cause=hors-cadence intervalle="
                                            + OnlineLobbyProducerBudget.MinimumReplyIntervalSeconds
                                            .ToString("F3", CultureInfo.InvariantCulture)
                                            + " action=aucune-reponse-aucun-release");
                                    }
                                    // No reply is sent and no release happens. The peer just waits
                                    // for a later hello that falls inside the allowed cadence.
                                    continue;
                                }
                                peer.HelloReplaysServed++;
                                // The served count and time are recorded before sending. A replay
                                // that turns out to be unreachable still consumes budget.
                                peer.HelloReplayLastServedSeconds = peer.ProducerNowSeconds;
                                // TICKET_5.9 : seul un heritier sur un tir perdu part releve.
                                if (SendMessage(owner, peer.Connection,
                                        LobbyMessage.ServerHello, protocolVersion) == LobbySendResult.PeerUnreachable
                                    || SendMessage(owner, peer.Connection,
                                        LobbyMessage.SlotAssigned, (byte)peer.Slot) == LobbySendResult.PeerUnreachable
                                    || SendCustomGameMessage(owner, peer.Connection, LobbyMessage.RosterSnapshot,
                                        customGame.CreateSnapshot(peers), true, out int _,
                                        out string _) == LobbySendResult.PeerUnreachable) {
                                    // The three sends are chained with short-circuit ||. The first
                                    // send that reports PeerUnreachable stops the chain, so later
                                    // messages are never attempted, and the peer is released under
                                    // ClientHello.
                                    ReleaseUnreachablePeer(peer, LobbyMessage.ClientHello);
                                    continue;
                                }
                                // Flushing pushes ServerHello, SlotAssigned and the roster out
                                // together, before the next event is processed.
                                owner.FlushSend();
                                Debug.Log("[SOLVEDEXNet] SKELETON_HELLO_REPLAY side=server slot=" + peer.Slot);
                                break;
                            }
                        case LobbyMessage.Ready:
                            {
                                // Payload is slot byte plus value byte. NoteLobbyGesture runs
                                // before validation, so even a READY that then throws counts as a
                                // gesture.
                                RequireLength(data, 3, kind);
                                customGame.NoteLobbyGesture();
                                byte readySlot = data.ReadByte();
                                int readyValue = data.ReadByte();
                                // READY must name the sender's own slot and carry 0 or 1, and it
                                // must come before match start. Setting ready (1) also needs an
                                // existing selection. Clearing (0) needs no selection.
                                if (readySlot != peer.Slot
                                    || (readyValue != 0 && readyValue != 1)
                                    || matchStarted
                                    || (readyValue == 1 && !customGame.HasSelection(peer.Slot))) {
                                    throw new PeerProtocolException("READY slot or transition is invalid.");
                                }
                                bool ready = readyValue == 1;
                                // A cast conflict rejects the ready without throwing. Every peer's
                                // ready is cleared, the revision moves on and a pending remote
                                // start is dropped. The roster broadcast then shows the requester
                                // as not ready. peer.Ready is never set to true on this path.
                                if (ready && customGame.HasCastConflict(peer.Slot)) {
                                    int otherSlot = customGame.FindCastConflictSlot(peer.Slot);
                                    InvalidateReady(peers);
                                    customGame.AdvanceRevision();
                                    remoteStartPending = false;
                                    PlayableOnlineCustomGameSnapshot snapshot = customGame.CreateSnapshot(peers);
                                    Debug.LogWarning("[SOLVEDEXNet] READY_REJECTED slot=" + peer.Slot
                                        + " reason=cast-conflict cast=" + snapshot.GetCastIndex(peer.Slot)
                                        + " otherSlot=" + otherSlot
                                        + " readyMask=" + snapshot.ReadyMask
                                        + " revision=" + snapshot.Revision);
                                    // Customer-visible diagnostic semantics now require an
                                    // authoritative roster fan-out, not stale-ready silence.
                                    BroadcastRoster(owner, peers, snapshot, "ready-cast-conflict");
                                    continue;
                                }
                                // Only real transitions count. A repeated READY 1 from an
                                // already-ready peer changes nothing, broadcasts nothing and
                                // leaves readyReceivedCount alone.
                                bool changed = peer.Ready != ready;
                                peer.Ready = ready;
                                if (changed) {
                                    if (ready) {
                                        // readyReceivedCount counts transitions into ready and is
                                        // never decremented here. A set, clear, set sequence adds
                                        // 2.
                                        readyReceivedCount++;
                                    } else {
                                        // Clearing ready cancels any remote start that was waiting
                                        // for the match-context token.
                                        remoteStartPending = false;
                                    }
                                    customGame.AdvanceRevision();
                                    // The broadcast happens only when the flag actually flipped,
                                    // with the reason set to ready-set or ready-cleared.
                                    BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers),
                                        ready ? "ready-set" : "ready-cleared", null);
                                }
                                Debug.Log("[SOLVEDEXNet] SKELETON_READY_RECEIVED slot=" + peer.Slot
                                    + " value=" + readyValue + " readyCount=" + CountReady(peers));
                                // The launch snapshot is taken after the ready change and its
                                // roster broadcast, so the launch policy sees the new ready mask.
                                PlayableOnlineCustomGameSnapshot launchSnapshot = customGame.CreateSnapshot(peers);
                                // After the start check, two more outcomes are only logged. A
                                // ready from the launch authority slot on a frozen snapshot with
                                // no playable team population logs a rejection, and the ready flag
                                // set above remains. A launchable snapshot reached otherwise logs
                                // that slot 0 is awaited.
                                if (OnlineLobbyLaunchPolicy.ShouldStartMatch(peer.Slot, ready, launchSnapshot)) {
                                    // These three refs track an unclean leave during a match. They
                                    // are reset at every launch attempt so the survivor report
                                    // belongs to the match now starting.
                                    cleanCloseCount = 0;
                                    uncleanLeaveSlot = -1;
                                    survivorHealthLogged = false;
                                    // In the remote scenario the match is not started here. Only
                                    // the pending flag is raised, and any later lobby change in
                                    // this method clears it again.
                                    if (remoteScenario) {
                                        // The remote process owns the match-context token. When it arrives,
                                        // every connected peer receives the same revision-gated launch signal.
                                        remoteStartPending = true;
                                    } else if (EvaluateLaunchTransaction(peers, launchSnapshot, false)
                                        == OnlineLobbyLaunchDecision.CancelRosterChanged) {
                                        // The launch was cancelled because the roster changed.
                                        // Nothing else is reset, so matchStarted stays false and
                                        // the lobby continues.
                                        Debug.LogWarning("[SOLVEDEXNet] SKELETON_LAUNCH_CANCELLED reason="
                                            + DescribeLaunchCancellation(peers, launchSnapshot)
                                            + " readyMask=" + launchSnapshot.ReadyMask
                                            + " occupiedMask=" + launchSnapshot.OccupiedMask
                                            + " revision=" + launchSnapshot.Revision);
                                    } else {
                                        // matchStarted becomes true only when StartMatch returns a
                                        // nonzero value. A zero result leaves the lobby open.
                                        matchStarted = StartMatch(owner, peers, launchSnapshot) != 0;
                                    }
                                } else if (ready && OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(peer.Slot)
                                    && launchSnapshot.IsFrozen && !launchSnapshot.HasPlayableTeamPopulation) {
                                    // TICKET_7.2 : l'H0 collectif adopte l'equipe reste vide. Le lancement
                                    // est rejete et la salle est remise en attente, avec une raison.
                                    Debug.LogWarning("[SOLVEDEXNet] SKELETON_LAUNCH_REJECTED slot=" + peer.Slot
                                        + " reason=equipe-configuree-vide teamCount=" + launchSnapshot.TeamCount
                                        + " populatedTeams=" + launchSnapshot.PopulatedTeamCount
                                        + " occupiedMask=" + launchSnapshot.OccupiedMask
                                        + " revision=" + launchSnapshot.Revision
                                        + " action=retour-lobby");
                                } else if (OnlineLobbyLaunchPolicy.IsLaunchable(launchSnapshot)) {
                                    // The logged authority slot is the literal 0, the same seat
                                    // the host-only commands below demand.
                                    Debug.Log("[SOLVEDEXNet] SKELETON_LAUNCH_AWAITING_HOST slot=" + peer.Slot
                                        + " readyMask=" + launchSnapshot.ReadyMask
                                        + " occupiedMask=" + launchSnapshot.OccupiedMask
                                        + " authoritySlot=0");
                                }
                                break;
                            }
                        case LobbyMessage.SelectionUpdate:
                            {
                                // Payload is source slot, claimed cast index and hat, one byte
                                // each.
                                RequireLength(data, 4, kind);
                                customGame.NoteLobbyGesture();
                                int source = data.ReadByte();
                                int claimedCast = data.ReadByte();
                                // The source may differ from the sender's seat only when it is a
                                // former seat still set in the peer's unacknowledged mask. Such a
                                // revoked emitter is identified before validation.
                                int hat = data.ReadByte();
                                // TICKET_7.4 : emetteur = siege du pair, sauf siege revoque.
                                bool emitterRevoked = source != peer.Slot
                                    && OnlineTeamConfigurationPolicy.IsRevokedEmitterSlot(
                                        source, peer.UnacknowledgedFormerSlotMask);
                                // For a revoked emitter the peer's current slot is passed as
                                // source, so the source check passes while cast, hat and
                                // match-start checks still apply. A mismatched source that is not
                                // revoked fails and throws.
                                bool acceptedSelection = IsSelectionUpdateValid(
                                    emitterRevoked ? peer.Slot : source,
                                    peer.Slot, matchStarted, claimedCast, hat,
                                    customGame.MaximumCastIndex);
                                if (!acceptedSelection) {
                                    throw new PeerProtocolException(
                                        "SelectionUpdate values or authority are invalid.");
                                }
                                // Un emetteur revoque ne detient plus aucun siege : son evenement
                                // relaye n'a pas de proprietaire a retrouver, il est ecarte.
                                if (emitterRevoked) {
                                    // The revoked emitter's update is logged and dropped without a
                                    // kick. The unacknowledged mask is left as it was.
                                    Debug.LogWarning("[SOLVEDEXNet] SELECT_REJECTED slot=" + peer.Slot
                                        + " claimedSlot=" + source
                                        + " reason=emetteur-siege-revoque-par-compaction"
                                        + " action=ignored-after-slot-compaction");
                                    break;
                                }
                                // L'émetteur a repris pied : il n'est plus un témoin
                                // de position révoquée.
                                peer.UnacknowledgedFormerSlotMask = 0;
                                // Catalogue modifié → les slugs entrants sont comparés par
                                // NOM, jamais par bit (le catalogue courant les mappe).
                                if (MatchmadeLobbyPolicy.ReplaceRetiredSelection(
                                        claimedCast,
                                        OnlineCastCatalogSlugs.Current,
                                        OnlineCastCatalogSlugs.IsRetired,
                                        customGame.MaximumCastIndex,
                                        out int retiredReplacement))
                                {
                                    // A retired cast index is swapped for the replacement the
                                    // policy returns, and the replacement is what gets stored and
                                    // logged from here on.
                                    Debug.Log("[SOLVEDEXNet] SELECT_CAST_RETIRE slot=" + peer.Slot
                                        + " cast=" + claimedCast + " remplace="
                                        + retiredReplacement + " resolution="
                                        + MatchmadeCastResolution.DefaultedRetiredSlug);
                                    claimedCast = retiredReplacement;
                                }
                                // The selection is always stored under the sender's own slot,
                                // never under the claimed source.
                                bool selectionChanged = customGame.SetSelection(peer.Slot, claimedCast, hat);
                                Debug.Log("[SOLVEDEXNet] SELECT_ACCEPTED slot=" + peer.Slot + " cast=" + claimedCast
                                    + " hat=" + hat + " changed=" + (selectionChanged ? 1 : 0));
                                // Any real change to a pick invalidates every player's ready, not
                                // just the sender's. Everyone must confirm again against the new
                                // roster revision.
                                if (selectionChanged) {
                                    InvalidateReady(peers);
                                    customGame.AdvanceRevision();
                                    remoteStartPending = false;
                                    BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers), "selection");
                                }
                                break;
                            }
                        case LobbyMessage.HostSettingsUpdate:
                            {
                                // Payload is source, map id and score goal. Only seat 0, naming
                                // itself, may send it, and only before match start.
                                RequireLength(data, 4, kind);
                                customGame.NoteLobbyGesture();
                                int source = data.ReadByte();
                                int mapId = data.ReadByte();
                                int scoreGoal = data.ReadByte();
                                if (source != peer.Slot
                                    || peer.Slot != 0
                                    || matchStarted
                                    || !PlayableOnlineCustomGameSnapshot.IsMapIdValid(mapId)
                                    || !PlayableOnlineCustomGameSnapshot.IsScoreGoalValid(scoreGoal)) {
                                    throw new PeerProtocolException(
                                        "HostSettingsUpdate values or authority are invalid.");
                                }
                                // SetHostSettings reports whether anything changed. Resending the
                                // current map and goal is accepted but leaves ready flags and the
                                // revision untouched.
                                bool settingsChanged = customGame.SetHostSettings(mapId, scoreGoal);
                                Debug.Log("[SOLVEDEXNet] CONFIG_ACCEPTED slot=" + source
                                    + " mapId=" + mapId + " scoreGoal=" + scoreGoal
                                    + " changed=" + (settingsChanged ? 1 : 0));
                                if (settingsChanged) {
                                    InvalidateReady(peers);
                                    customGame.AdvanceRevision();
                                    remoteStartPending = false;
                                    BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers), "host-settings");
                                }
                                break;
                            }
                        case LobbyMessage.HostTimeEffectsUpdate:
                            {
                                // Payload is source and a single time-effects byte. Authority and
                                // value are checked separately so the error text says which one
                                // failed.
                                RequireLength(data, 3, kind);
                                customGame.NoteLobbyGesture();
                                int source = data.ReadByte();
                                int timeEffects = data.ReadByte();
                                if (source != peer.Slot
                                    || peer.Slot != 0
                                    || matchStarted) {
                                    throw new PeerProtocolException(
                                        "HostTimeEffectsUpdate authority is invalid : slot=" + source
                                        + " peerSlot=" + peer.Slot
                                        + " matchStarted=" + (matchStarted ? 1 : 0)
                                        + " (seul le siege 0 regle la partie, et jamais apres le lancement).");
                                }
                                // The wire value is checked only after authority passed, so a
                                // non-host never gets a value error.
                                if (!PlayableOnlineCustomGameSnapshot.IsTimeEffectsWireValueValid(timeEffects)) {
                                    throw new PeerProtocolException("HostTimeEffectsUpdate value is invalid : received="
                                        + timeEffects + " expected=0|1.");
                                }
                                // Same pattern as host settings: only a real change clears ready,
                                // bumps the revision and rebroadcasts.
                                bool stateChanged = customGame.SetHostTimeEffects(timeEffects);
                                Debug.Log("[SOLVEDEXNet] TIME_EFFECTS_ACCEPTED slot=" + source
                                    + " value=" + timeEffects + " changed=" + (stateChanged ? 1 : 0));
                                if (stateChanged) {
                                    InvalidateReady(peers);
                                    customGame.AdvanceRevision();
                                    remoteStartPending = false;
                                    BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers), "host-time-effects");
                                }
                                break;
                            }
                        case LobbyMessage.TeamConfigurationUpdate:
                            {
                                // Payload is source, operation code (1 = team assignment, 2 = team
                                // count) and a value.
                                RequireLength(data, 4, kind);
                                customGame.NoteLobbyGesture();
                                int source = data.ReadByte();
                                int operation = data.ReadByte();
                                int value = data.ReadByte();
                                // The revoked-seat mask is captured before it may be cleared just
                                // below. The stale-emitter check therefore still sees the seats
                                // this peer had before this message.
                                int ackEpoch = peer.UnacknowledgedFormerSlotMask;
                                // A message from the current seat shows the peer has caught up
                                // with earlier remaps, so its revoked-seat mask is cleared.
                                if (source == peer.Slot) {
                                    // TICKET_7.5 : un message issu de la position actuelle revele que le
                                    // pair a recu les remaps precedents et a repris une position sure.
                                    peer.UnacknowledgedFormerSlotMask = 0;
                                }
                                if (operation == 1) {
                                    // ValidateAssignment returns null when the assignment is
                                    // acceptable, or a reason code otherwise.
                                    string rejection = OnlineTeamConfigurationPolicy.ValidateAssignment(
                                        peer.Slot, source, matchStarted, customGame.TeamCount, value);
                                    if (rejection != null) {
                                        // TICKET_7.4 : source = position recue, validee contre la position
                                        // actuelle du pair (seat(peer)). Un emetteur ancien issu d'un pair
                                        // legitime mais revoque par compaction est refuse silencieusement,
                                        // jamais designe comme protocol error.
                                        bool staleEmitter = rejection == "emetteur-non-proprietaire"
                                            && OnlineTeamConfigurationPolicy.IsRevokedEmitterSlot(
                                                source, ackEpoch);
                                        // A foreign source is a protocol error unless it is one of
                                        // this peer's revoked former seats. Every other rejection
                                        // reason is handled softly below.
                                        if (rejection == "emetteur-non-proprietaire" && !staleEmitter) {
                                            throw new PeerProtocolException(
                                                "TeamConfigurationUpdate emitter does not speak this protocol : claimedSource="
                                                + source + " peerSlot=" + peer.Slot
                                                + " (le siege source est toujours le siege du pair).");
                                        }
                                        // The logged reason names slot compaction for stale
                                        // emitters and otherwise keeps the policy's own code.
                                        string reasonCode = staleEmitter ? "emetteur-siege-revoque-par-compaction" : rejection;
                                        Debug.LogWarning("[SOLVEDEXNet] TEAM_ASSIGNMENT_REJECTED slot=" + peer.Slot
                                            + " claimedSource=" + source
                                            + " reason=" + reasonCode
                                            + " received=" + value + " teamCount=" + customGame.TeamCount
                                            + " expected=1..TeamCount action="
                                            + (matchStarted ? "ignored-after-match-start"
                                                : staleEmitter ? "ignored-after-slot-compaction"
                                                : "authoritative-roster-rebroadcast"));
                                        // Before match start, a soft rejection from a non-stale
                                        // emitter still broadcasts the unchanged roster so the
                                        // requester drops its local change. Stale emitters and
                                        // post-start rejections get no broadcast.
                                        if (!matchStarted && !staleEmitter) {
                                            // No broadcast-able state changed, but every peer plus the
                                            // requester must converge on the authoritative repair.
                                            BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers),
                                                "team-assignment-rejected");
                                        }
                                        break;
                                    }
                                    // The team is set for the sender's own slot. Only a real
                                    // change triggers ready invalidation and a roster broadcast.
                                    bool teamChanged = customGame.SetTeamAssignment(peer.Slot, value);
                                    string commandType = "team-assignment";
                                    Debug.Log("[SOLVEDEXNet] TEAM_ASSIGNMENT_ACCEPTED slot=" + peer.Slot
                                        + " team=" + value + " changed=" + (teamChanged ? 1 : 0));
                                    if (teamChanged) {
                                        InvalidateReady(peers);
                                        customGame.AdvanceRevision();
                                        remoteStartPending = false;
                                        BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers), commandType);
                                    }
                                } else if (operation == 2) {
                                    string rejection = OnlineTeamConfigurationPolicy.ValidateTeamCount(
                                        peer.Slot, source, matchStarted, value);
                                    if (rejection != null) {
                                        // A foreign source, a non-host sender or an out-of-range
                                        // count is a protocol error. Any other reason the policy
                                        // returns is only logged, with a corrective roster
                                        // broadcast before match start.
                                        if (rejection == "emetteur-non-proprietaire"
                                            || rejection == "compte-equipes-reserve-au-siege-0"
                                            || rejection == "compte-equipes-hors-plage") {
                                            throw new PeerProtocolException(
                                                "TeamConfigurationUpdate authority or value is invalid : reason="
                                                + rejection + " claimedSource=" + source
                                                + " peerSlot=" + peer.Slot
                                                + " (seul le siege 0 regle le compte d'equipes,"
                                                + " et le siege source est toujours le siege du pair).");
                                        }
                                        Debug.LogWarning("[SOLVEDEXNet] TEAM_COUNT_REJECTED slot=" + peer.Slot
                                            + " claimedSource=" + source
                                            + " reason=" + rejection + " received=" + value
                                            + " expectedHost=0 expectedCount=0|2|3 action="
                                            + (matchStarted ? "ignored-after-match-start" : "authoritative-roster-rebroadcast"));
                                        if (!matchStarted) {
                                            BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers),
                                                "team-count-rejected");
                                        }
                                        break;
                                    }
                                    // The accepted count is applied without the seat-0 check here
                                    // because ValidateTeamCount already enforced it.
                                    bool teamCountChanged = customGame.SetHostTeamCount(value);
                                    string commandType = "host-team-count";
                                    Debug.Log("[SOLVEDEXNet] TEAM_COUNT_ACCEPTED slot=0"
                                        + " teamCount=" + value + " changed=" + (teamCountChanged ? 1 : 0)
                                        + " assignmentPolicy=seat-cycle-reset");
                                    if (teamCountChanged) {
                                        InvalidateReady(peers);
                                        customGame.AdvanceRevision();
                                        remoteStartPending = false;
                                        BroadcastRoster(owner, peers, customGame.CreateSnapshot(peers), commandType);
                                    }
                                } else {
                                    // Any operation code other than 1 or 2 throws before anything
                                    // is changed.
                                    throw new PeerProtocolException(
                                        "TeamConfigurationUpdate operation is invalid : received=" + operation
                                        + " expected=1|2.");
                                }
                                break;
                            }
                        case LobbyMessage.Ping:
                            // Payload is a 32-bit heartbeat sequence.
                            RequireLength(data, 5, kind);
                            uint incomingSequence = data.ReadUInt();
                            unchecked {
                                // The post-increment compares against the old value and then
                                // advances it, and unchecked lets the uint wrap to 0 after
                                // MaxValue. For example, with expected 7, an incoming 7 passes and
                                // expected becomes 8.
                                if (incomingSequence != peer.ExpectedSequence++) {
                                    throw new PeerProtocolException("Unexpected heartbeat sequence.");
                                }
                            }
                            // TICKET_5.8 : le Ping est du ping-pong, sa cadence est controlee.
                            LobbyProducerDisposition heartbeat = OnlineLobbyProducerBudget.ClassifyHeartbeat(
                                peer.ProducerNowSeconds,
                                peer.HeartbeatLastServedSeconds);
                            // The sequence was already checked and advanced above, so a throttled
                            // ping still uses up its number. The next ping must carry the
                            // following value. Only Ignore suppresses the pong.
                            if (heartbeat == LobbyProducerDisposition.Ignore) {
                                peer.HeartbeatsIgnored++;
                                if (!peer.HeartbeatThrottleLogged) {
                                    peer.HeartbeatThrottleLogged = true;
                                    Debug.LogWarning("[SOLVEDEXNet] SKELETON_HEARTBEAT_THROTTLED side=server slot="
                                        + peer.Slot + " sequence=" + incomingSequence
                                        + " cause=hors-cadence intervalle="
                                        + OnlineLobbyProducerBudget.MinimumReplyIntervalSeconds
                                        .ToString("F3", CultureInfo.InvariantCulture)
                                        + " action=aucun-pong-aucun-release");
                                }
                                // A throttled ping gets no pong, and the peer is not released.
                                break;
                            }
                            // The sequence to answer is stored on the peer before the send, so
                            // RetenterLePong can work from the peer's state alone.
                            peer.PendingPongSequence = incomingSequence;
                            RetenterLePong(owner, peer);
                            // Flushing sends the pong at once instead of leaving it queued until a
                            // later send.
                            owner.FlushSend();
                            if (NetVerboseLogging.Enabled) {
                                Debug.Log("[SOLVEDEXNet] SKELETON_HEARTBEAT_OK side=server slot=" + peer.Slot
                                    + " sequence=" + incomingSequence + " pipeline=ControlReliable");
                            }
                            // After an unclean leave during a match, the first heartbeat from a
                            // different slot is logged once as proof the survivor is still
                            // connected. survivorHealthLogged stops repeats until the next launch
                            // resets it.
                            if (matchStarted && uncleanLeaveSlot >= 0
                                && peer.Slot != uncleanLeaveSlot && !survivorHealthLogged) {
                                survivorHealthLogged = true;
                                Debug.Log("[SOLVEDEXNet] SKELETON_SURVIVOR_HEALTHY slot=" + peer.Slot
                                    + " afterLeaveSlot=" + uncleanLeaveSlot);
                            }
                            break;
                        case LobbyMessage.MatchPresentationAcknowledged:
                            // Payload is a single slot byte. The acknowledgement is valid only in
                            // a matchmade lobby and only for the sender's own slot.
                            RequireLength(data, 1 + 1, kind);
                            int acknowledgedSlot = data.ReadByte();
                            if (matchmadeLobby == null || acknowledgedSlot != peer.Slot) {
                                throw new PeerProtocolException(
                                    "MatchPresentationAcknowledged authority is invalid : claimed="
                                    + acknowledgedSlot + " peerSlot=" + peer.Slot
                                    + " matchmade=" + (matchmadeLobby == null ? 0 : 1) + ".");
                            }
                            // Repeated acknowledgements are idempotent and are not rebroadcast.
                            if (!peer.PresentationAcknowledged) {
                                // The flag only ever goes from false to true here, so later
                                // acknowledgements from the same peer have no effect.
                                peer.PresentationAcknowledged = true;
                                Debug.Log("[SOLVEDEXNet] MATCHMADE_PRESENTATION_ACK slot=" + peer.Slot);
                            }
                            break;
                        case LobbyMessage.Close:
                            // Close carries no payload. The acknowledgement is sent and flushed
                            // first, and CloseRequested is set only after that, so an unreachable
                            // peer is released instead of being marked as closing.
                            RequireLength(data, 1, kind);
                            if (SendMessage(owner, peer.Connection, LobbyMessage.CloseAcknowledged) == LobbySendResult.PeerUnreachable) {
                                ReleaseUnreachablePeer(peer, LobbyMessage.CloseAcknowledged);
                                continue;
                            }
                            owner.FlushSend();
                            // From now on any data from this peer throws, and its Disconnect is
                            // treated as a clean client-close.
                            peer.CloseRequested = true;
                            // The activity timer restarts again after the acknowledgement, so the
                            // wait for the peer to disconnect starts from the close itself.
                            peer.Activity.Restart();
                            Debug.Log("[SOLVEDEXNet] SKELETON_CLOSE_OK side=server slot=" + peer.Slot);
                            break;
                        default:
                            // Any kind with no case above, including one the matchmade filter let
                            // through, is a protocol error.
                            throw new PeerProtocolException("Unexpected server lobby message " + kind + ".");
                    }
                }
                // Reached only when the queue is empty. The drain itself never reports anything
                // else to the caller.
                return false;
            }
    }
}
