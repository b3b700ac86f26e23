/*
 * Builds, sends and tears down the lobby's reliable control traffic over a UtpDriverOwner, and
 * reads the shared ServerPeer array for free slots, counts and pending-leave states. Send helpers
 * follow one order: BeginSendControlReliable, write the payload, check HasFailedWrites (AbortSend
 * on failure), then EndSend. Transport errors are reported as a LobbySendResult rather than
 * thrown. The peer predicates feed the launch decision and the slot-indexed connection and account
 * arrays frozen at launch. For matchmade games, MasqueDesSiegesDestinataires picks the recipient
 * seats, DiffuserMatchStartMatchmade is called repeatedly until it returns true, and
 * TrancherLeLancementMatchmade then splits the served human seats from the AI seats.
 */
using System;
using System.Globalization;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using UnityEngine;
using Unity.Collections;
using Unity.Networking.Transport;
using SOLVEDEX.Simulation.Motor;

namespace SOLVEDEX.Net.Skeleton {
    internal static partial class TwoPlayerLobbyProcess {
        /// <summary>
        /// Frames one control message as a leading message byte plus a payload chosen by message
        /// type; message types outside the switch go out as that single byte. Begin and end
        /// transport errors go through ObserveLobbySendFailure. A bad fingerprint or a writer
        /// overflow aborts the pending send and throws. Example: Ping with sequence 7 writes 1 + 4
        /// = 5 bytes.
        /// </summary>
        private static LobbySendResult SendMessage(
            UtpDriverOwner owner,
            NetworkConnection connection,
            LobbyMessage message,
            byte firstByte = 0,
            byte secondByte = 0,
            uint sequence = 0,
            byte[] catalogFingerprint = null) {
            DataStreamWriter writer = default(DataStreamWriter);
            // The writer is only usable when the begin call returns Success; on any other status
            // nothing has been written and there is nothing to abort.
            int beginResult = owner.BeginSendControlReliable(connection, out writer);
            if (beginResult != (int)Unity.Networking.Transport.Error.StatusCode.Success) {
                return ObserveLobbySendFailure(message, beginResult, true);
            }

            writer.WriteByte((byte)message);
            switch (message) {
                case LobbyMessage.ClientHello:
                    // AbortSend must come before the throw so the send opened above is released
                    // rather than left pending on the driver.
                    if (!OnlineCastCatalogFingerprint.IsValid(catalogFingerprint)) {
                        owner.AbortSend(writer);
                        throw new InvalidOperationException(
                            "ClientHello requires an 8-byte cast catalog fingerprint.");
                    }
                    // For an 8-byte fingerprint the ClientHello frame is 1 (type) + 1 (firstByte)
                    // + 8 + 2 + 2 = 14 bytes.
                    writer.WriteByte(firstByte);
                    for (int index = 0; index < catalogFingerprint.Length; index++) {
                        writer.WriteByte(catalogFingerprint[index]);
                    }
                    // Two zero 16-bit fields close the ClientHello, so its length does not depend
                    // on the caller's arguments.
                    writer.WriteUShort(0);
                    writer.WriteUShort(0);
                    break;
                case LobbyMessage.ServerHello:
                case LobbyMessage.SlotAssigned:
                    writer.WriteByte(firstByte);
                    break;
                // Byte order on the wire is firstByte then secondByte; a reader must consume them
                // in that order.
                case LobbyMessage.VersionRejected:
                    writer.WriteByte(firstByte);
                    writer.WriteByte(secondByte);
                    break;
                // Ping and Pong carry only the 32-bit sequence; firstByte and secondByte are not
                // written.
                case LobbyMessage.Ping:
                case LobbyMessage.Pong:
                    writer.WriteUInt(sequence);
                    break;
            }
            // Un payload en debordement tronquerait la fin du message :
            // AbortSend libere l'envoi en cours.
            if (writer.HasFailedWrites) {
                owner.AbortSend(writer);
                throw new InvalidOperationException("UTP writer rejected " + message + ".");
            }
            // EndSend is tested with < 0 rather than against Success, because a non-negative value
            // is not an error here.
            int sendResult = owner.EndSend(writer);
            if (sendResult < 0) {
                return ObserveLobbySendFailure(message, sendResult, true);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Sends the admission challenge carrying the caller's nonce. A null nonce, or one that is
        /// not exactly 32 bytes, returns TransportFault before the driver is touched. A writer
        /// overflow also returns TransportFault instead of throwing, unlike SendMessage.
        /// </summary>
        private static LobbySendResult SendServerChallenge(
            UtpDriverOwner owner,
            NetworkConnection connection,
            byte[] nonce) {
            if (nonce == null || nonce.Length != 32) {
                return LobbySendResult.TransportFault;
            }
            DataStreamWriter writer = default(DataStreamWriter);
            int beginResult = owner.BeginSendControlReliable(connection, out writer);
            if (beginResult != (int)Unity.Networking.Transport.Error.StatusCode.Success) {
                return ObserveLobbySendFailure(
                    LobbyMessage.ServerChallenge, beginResult, true);
            }
            // Whether the challenge fit in the writer is judged through HasFailedWrites below.
            JoinAdmissionHandshake.TryWriteServerChallenge(ref writer, nonce);
            if (writer.HasFailedWrites) {
                owner.AbortSend(writer);
                return LobbySendResult.TransportFault;
            }
            int endResult = owner.EndSend(writer);
            if (endResult < 0) {
                return ObserveLobbySendFailure(
                    LobbyMessage.ServerChallenge, endResult, true);
            }
            return LobbySendResult.Sent;
        }

        // Jamais d'exception : transport mort ou ecriture en echec laissent la
        // connexion a fermer par l'appelant.
        private static LobbySendResult SendAdmissionRejected(
            UtpDriverOwner owner,
            NetworkConnection connection,
            JoinAdmissionReason reason) {
            // Same begin, write, check and end sequence as SendServerChallenge. Every failure path
            // returns a result, so the caller decides whether to close.
            DataStreamWriter writer = default(DataStreamWriter);
            int beginResult = owner.BeginSendControlReliable(connection, out writer);
            if (beginResult != (int)Unity.Networking.Transport.Error.StatusCode.Success) {
                return ObserveLobbySendFailure(
                    LobbyMessage.AdmissionRejected, beginResult, true);
            }
            // On overflow the send opened above is aborted so the driver is not left holding a
            // half-written rejection.
            JoinAdmissionHandshake.WriteAdmissionRejected(ref writer, reason);
            if (writer.HasFailedWrites) {
                owner.AbortSend(writer);
                return LobbySendResult.TransportFault;
            }
            int endResult = owner.EndSend(writer);
            if (endResult < 0) {
                return ObserveLobbySendFailure(
                    LobbyMessage.AdmissionRejected, endResult, true);
            }
            return LobbySendResult.Sent;
        }

        /// <summary>
        /// Closes one connection. It returns early when the owner is null, the owner is not
        /// created, or the connection is not created, so calling it twice is harmless. A failed
        /// Disconnect throws. side and slot appear only in the log line.
        /// </summary>
        private static void CloseConnection(
            UtpDriverOwner owner,
            NetworkConnection connection,
            string side,
            int slot) {
            if (owner == null || !owner.IsCreated || !connection.IsCreated) {
                return;
            }

            // Pending events for this connection are discarded before disconnecting, so data still
            // queued from the peer is not handled after the close.
            DrainConnection(owner, connection);
            int disconnectResult = owner.Disconnect(connection);
            if (disconnectResult != (int)Unity.Networking.Transport.Error.StatusCode.Success) {
                throw new InvalidOperationException(
                    "UTP Disconnect failed with result " + disconnectResult + ".");
            }

            // Pump runs the driver so the disconnect is processed. The second drain then throws
            // away whatever events that produced for this connection.
            owner.Pump();
            DrainConnection(owner, connection);
            Debug.Log(
                "[SOLVEDEXNet] SKELETON_CONNECTION_CLOSED side=" + side +
                " slot=" + slot +
                " result=" + disconnectResult);
        }

        /// <summary>
        /// Pops and discards every queued event for the connection until Empty, whatever its type;
        /// reader and pipeline contents are ignored.
        /// </summary>
        private static void DrainConnection(UtpDriverOwner owner, NetworkConnection connection) {
            DataStreamReader reader = default(DataStreamReader);
            NetworkPipeline pipeline = default(NetworkPipeline);
            while (owner.PopEventForConnection(connection, out reader, out pipeline) !=
                NetworkEvent.Type.Empty) {
            }
        }

        /// <summary>
        /// Returns the first null array index, or -1 when every entry is taken. Array position is
        /// unrelated to lobby slot.
        /// </summary>
        private static int FindFreePeerIndex(ServerPeer[] peers) {
            for (int index = 0; index < peers.Length; index++) {
                if (peers[index] == null) {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the lowest slot in 0..5 held by no peer, or -1 when all six are taken. Unseated
        /// peers (negative Slot) never block a slot. Example: peers on slots 0 and 2 return 1.
        /// </summary>
        private static int FindFreeSlot(ServerPeer[] peers) {
            for (int slot = 0; slot < 6; slot++) {
                bool slotUsed = false;
                for (int index = 0; index < peers.Length; index++) {
                    if (peers[index] != null && peers[index].Slot == slot) {
                        slotUsed = true;
                        break;
                    }
                }

                if (!slotUsed) {
                    return slot;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the peer with the smallest Slot that is at least minimumSlot; on a tie the
        /// earlier array entry wins; null when none qualifies. Example: slots 3, 1, 4 with minimum
        /// 2 return the peer on slot 3.
        /// </summary>
        private static ServerPeer FindPeerWithLowestSlotAtOrAbove(ServerPeer[] peers, int minimumSlot) {
            ServerPeer result = null;
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                if (peer == null || peer.Slot < minimumSlot) {
                    continue;
                }
                if (result == null || peer.Slot < result.Slot) {
                    result = peer;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts every non-null entry, including unseated peers and peers already leaving.
        /// </summary>
        private static int CountActive(ServerPeer[] peers) {
            int result = 0;
            for (int index = 0; index < peers.Length; index++) {
                if (peers[index] != null) {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// True when any peer has a release requested or a disconnect scheduled.
        /// </summary>
        private static bool HasPendingRelease(ServerPeer[] peers) {
            for (int index = 0; index < peers.Length; index++) {
                if (peers[index] != null &&
                    (peers[index].ReleaseRequested || peers[index].DisconnectScheduled)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts only close requests not already covered by a release or scheduled disconnect, so
        /// this and HasPendingRelease never report the same peer.
        /// </summary>
        private static bool HasPendingClose(ServerPeer[] peers) {
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                if (peer != null && peer.CloseRequested &&
                    !peer.ReleaseRequested && !peer.DisconnectScheduled) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Seated peers (Slot &gt;= 0) that are not being released or disconnected.
        /// </summary>
        private static int CountSeatedPresent(ServerPeer[] peers) {
            int result = 0;
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                if (peer != null && peer.Slot >= 0 &&
                    !peer.ReleaseRequested && !peer.DisconnectScheduled) {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Logs why the custom lobby closed. Uptime and held time use three decimals with the
        /// invariant culture, so the log text does not change with machine locale. Decisions
        /// outside the three cases log nothing.
        /// </summary>
        private static void JournaliserLaFermetureDuSalon(
            CustomLobbyCloseDecision fermeture,
            CustomLobbyLifecyclePolicy lifecycle) {
            string uptime = lifecycle.UptimeSeconds.ToString(
                "F3", CultureInfo.InvariantCulture);
            string heldSecondsSuffix =
                " heldSeconds=" +
                lifecycle.CloseHeldSeconds.ToString("F3", CultureInfo.InvariantCulture);
            switch (fermeture) {
                case CustomLobbyCloseDecision.NeverJoined:
                    Debug.Log(
                        "[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason=" +
                        "never-joined" +
                        " uptime=" + uptime +
                        " rule=custom-lobby" +
                        " graceSeconds=" +
                        75d.ToString(
                            "F0", CultureInfo.InvariantCulture) +
                        heldSecondsSuffix);
                    break;
                // The grace printed here depends only on lost departures. Example: LostDepartures
                // = 2 gives graceSeconds=30 lostPlayers=2; LostDepartures = 0 gives
                // graceSeconds=0.
                case CustomLobbyCloseDecision.Empty:
                    Debug.Log(
                        "[SOLVEDEXNet] SKELETON_EMPTY_SHUTDOWN reason=" +
                        "all-left" +
                        " uptime=" + uptime +
                        " rule=custom-lobby" +
                        " graceSeconds=" +
                        (lifecycle.LostDepartures > 0
                            ? 30d
                            : 0d).ToString("F0", CultureInfo.InvariantCulture) +
                        " lostPlayers=" +
                        lifecycle.LostDepartures.ToString() +
                        heldSecondsSuffix);
                    break;
                case CustomLobbyCloseDecision.Inactive:
                    Debug.Log(
                        "[SOLVEDEXNet] SKELETON_LOBBY_TIMEOUT side=server" +
                        " reason=inactive" +
                        " idleSeconds=" +
                        lifecycle.SecondsSinceLastAction.ToString(
                            "F3", CultureInfo.InvariantCulture) +
                        " uptime=" + uptime +
                        " rule=custom-lobby" +
                        heldSecondsSuffix);
                    break;
            }
        }

        // Seul le depart de ses propres pieds est explicite : tout ce qui coupe
        // le pair sans qu'il ait dit au revoir est un depart perdu.
        private static CustomLobbyDeparture ClasserLeDepartDuSalon(ServerPeer peer) {
            // Either a clean release or a remote-initiated close counts as Explicit. Example:
            // ReleaseClean false with ClosedByRemote true still returns Explicit.
            if (!peer.ReleaseClean && !peer.ClosedByRemote) {
                return CustomLobbyDeparture.Lost;
            }
            return CustomLobbyDeparture.Explicit;
        }

        // La coupure vient-elle du pair lui-meme ? Lue dans la raison que porte
        // l'evenement de deconnexion.
        private static bool LaCoupureVientDuPair(ref DataStreamReader reader) {
            // A reader that is missing or empty carries no reason and counts as not from the peer.
            // ReadByte advances the caller's reader, since it is passed by ref.
            if (!reader.IsCreated || reader.Length < 1) {
                return false;
            }
            return reader.ReadByte() ==
                (byte)Unity.Networking.Transport.Error.DisconnectReason.ClosedByRemote;
        }

        /// <summary>
        /// The outcome is always recorded. The reporter is called only while PlayableOnlineHandoff
        /// is armed.
        /// </summary>
        private static void FermerLeSalonAvecSaRaison(ServerCloseReason raison) {
            DedicatedLobbyOutcome.Record(raison);
            if (PlayableOnlineHandoff.IsArmed) {
                ServerCloseReasonReporter.ReportOnce(raison);
            }
        }

        /// <summary>
        /// Peers connected but not yet given a slot, excluding any already leaving.
        /// </summary>
        private static int CountUnseatedPeers(ServerPeer[] peers) {
            int result = 0;
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                if (peer != null && peer.Slot < 0 &&
                    !peer.ReleaseRequested && !peer.DisconnectScheduled) {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Gathers the lobby facts that OnlineLobbyLaunchTransaction.Evaluate decides on. The
        /// roster test is false for a null config. CountRoster counts seated peers even while they
        /// are leaving; leaving is passed separately through the pending-release and pending-close
        /// flags.
        /// </summary>
        private static OnlineLobbyLaunchDecision EvaluateLaunchTransaction(
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig,
            bool rejectionInFlight) {
            return OnlineLobbyLaunchTransaction.Evaluate(
                OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig),
                frozenConfig != null && CountRoster(peers) == frozenConfig.ActorCount,
                CountUnseatedPeers(peers),
                HasPendingRelease(peers),
                HasPendingClose(peers),
                rejectionInFlight);
        }

        /// <summary>
        /// Builds the cancellation text from only three of those facts: launchability, pending
        /// release and pending close.
        /// </summary>
        private static string DescribeLaunchCancellation(
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig) {
            return OnlineLobbyLaunchTransaction.DescribeCancellation(
                OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig),
                HasPendingRelease(peers),
                HasPendingClose(peers));
        }

        /// <summary>
        /// True when any entry holds a created connection; default entries count as empty.
        /// </summary>
        private static bool HasRejectedConnections(NetworkConnection[] rejectedConnections) {
            for (int index = 0; index < rejectedConnections.Length; index++) {
                if (rejectedConnections[index].IsCreated) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the connection of the first peer, in array order, seated on the slot. Throws
        /// when no peer is seated there, so a launch cannot continue with a human seat left
        /// unfilled.
        /// </summary>
        private static NetworkConnection FindConnectionForSlot(ServerPeer[] peers, int slot) {
            for (int index = 0; index < peers.Length; index++) {
                if (peers[index] != null && peers[index].Slot == slot) {
                    return peers[index].Connection;
                }
            }

            throw new InvalidOperationException(
                "Authoritative lobby slot " + slot + " is missing.");
        }

        /// <summary>
        /// Returns connections indexed by slot, not by peer array position. Example: actorCount 4
        /// with aiSeatMask 0b0100 (accepted by the mask check) leaves slot 2 as a default
        /// connection, and slots 0, 1 and 3 must each be found, or FindConnectionForSlot throws.
        /// </summary>
        private static NetworkConnection[] ConnectionsBySlot(ServerPeer[] peers, int actorCount, byte aiSeatMask) {
            if (!OnlineSessionPolicy.IsSupportedPlayerCount(actorCount)) {
                throw new ArgumentOutOfRangeException("actorCount");
            }
            // Any AI bit outside the occupied mask for this count is rejected before the array is
            // built.
            if ((aiSeatMask & ~OnlineSessionPolicy.OccupiedMaskForCount(actorCount)) != 0) {
                throw new ArgumentOutOfRangeException("aiSeatMask");
            }
            NetworkConnection[] result = new NetworkConnection[actorCount];
            for (int slot = 0; slot < actorCount; slot++) {
                if ((aiSeatMask & (1 << slot)) != 0) {
                    result[slot] = default(NetworkConnection);
                    continue;
                }
                result[slot] = FindConnectionForSlot(peers, slot);
            }
            return result;
        }

        /// <summary>
        /// Collects each seated peer's admitted account id by slot and freezes them. Peers outside
        /// 0..actorCount-1 are ignored, a peer without admission leaves null, and a later peer on a
        /// duplicate slot overwrites an earlier one. Any exception is logged and replaced by an
        /// unattestable roster, so the caller always gets a roster back.
        /// </summary>
        private static PlayableOnlineParticipantRoster FreezeParticipantRoster(
            ServerPeer[] peers,
            int actorCount,
            bool requireAccounts) {
            try {
                string[] occupancyPresentedAccounts = new string[actorCount];
                for (int index = 0; index < peers.Length; index++) {
                    ServerPeer peer = peers[index];
                    if (peer != null && peer.Slot >= 0 && peer.Slot < actorCount) {
                        occupancyPresentedAccounts[peer.Slot] =
                            peer.Admission == null ? null : peer.Admission.AccountId;
                    }
                }
                return PlayableOnlineParticipantRoster.Freeze(
                    occupancyPresentedAccounts, actorCount, requireAccounts);
            } catch (Exception) {
                Debug.LogError(
                    "[SOLVEDEXMatch] MATCH_RESULT_ROSTER_DEGRADED" +
                    " reason=participant-roster-invalid");
                return PlayableOnlineParticipantRoster.CreateUnattestableTotal(actorCount);
            }
        }

        /// <summary>
        /// Formats occupied slots as "slot:cast/hat@team" joined by commas, walking slots 0 to 5.
        /// Example: slots 0 and 3 occupied give
        /// "0:&lt;cast&gt;/&lt;hat&gt;@&lt;team&gt;,3:&lt;cast&gt;/&lt;hat&gt;@&lt;team&gt;", with
        /// no entry for slots 1 and 2.
        /// </summary>
        private static string FormatRoster(PlayableOnlineCustomGameSnapshot snapshot) {
            StringBuilder value = new StringBuilder();
            for (int slot = 0; slot < 6; slot++) {
                // occupiedMask est la seule autorite : la roster s'imprime slot
                // par slot (jamais 0..Count-1).
                if (snapshot.IsOccupied(slot)) {
                    if (value.Length > 0) {
                        value.Append(',');
                    }
                    value.Append(slot);
                    value.Append(':');
                    value.Append(snapshot.GetCastIndex(slot));
                    value.Append('/');
                    value.Append(snapshot.GetHatIndex(slot));
                    value.Append('@');
                    value.Append(snapshot.GetTeamAssignment(slot));
                }
            }

            return value.ToString();
        }

        /// <summary>
        /// Every seated peer, including ones whose release or disconnect is pending.
        /// </summary>
        private static int CountRoster(ServerPeer[] peers) {
            int result = 0;
            for (int index = 0; index < peers.Length; index++) {
                if (peers[index] != null && peers[index].Slot >= 0) {
                    result++;
                }
            }

            return result;
        }

        /// <summary>
        /// Seated peers whose Ready flag is set; unseated peers never count even if Ready.
        /// </summary>
        private static int CountReady(ServerPeer[] peers) {
            int result = 0;
            for (int index = 0; index < peers.Length; index++) {
                if (peers[index] != null && peers[index].Slot >= 0 && peers[index].Ready) {
                    result++;
                }
            }

            return result;
        }

        // Ready auto-startable scoped to this seat only. Absent or unusable -> 0.
        // An unusable value is announced (never a silent no-op, never persisted).
        internal static int ExpectedLobbySeats {
            // The flag is set before resolving, so the environment is read and its warning logged
            // only on the first access; later reads return the cached value.
            get {
                if (!expectedLobbySeatsResolved) {
                    expectedLobbySeatsResolved = true;
                    expectedLobbySeats = ResolveExpectedLobbySeats();
                }
                return expectedLobbySeats;
            }
        }

        /// <summary>
        /// Returns 0 when the variable cannot be read, is unset or empty, or is rejected by the
        /// parse policy. The first and last cases log a warning, and an accepted value logs an
        /// "armed" warning. The range [2,6] only appears in the log text; the parse policy decides
        /// what is accepted.
        /// </summary>
        private static int ResolveExpectedLobbySeats() {
            string raw;
            try {
                raw = Environment.GetEnvironmentVariable(
                    "SOLVEDEX_NET_LOBBY_EXPECT_SEATS");
            } catch (Exception error) {
                Debug.LogWarning(
                    "[SOLVEDEXNet] SKELETON_LOBBY_EXPECT_SEATS_IGNORED" +
                    " reason=environment-unreadable" +
                    " type=" + error.GetType().Name);
                return 0;
            }
            if (string.IsNullOrEmpty(raw)) {
                return 0;
            }
            int value;
            if (!OnlineLobbyExpectedSeatsPolicy.TryParseExpectedSeats(raw, out value)) {
                Debug.LogWarning(
                    "[SOLVEDEXNet] SKELETON_LOBBY_EXPECT_SEATS_IGNORED" +
                    " reason=value-unusable" +
                    " received=[" + raw + "]" +
                    " expected=integer-in-[" +
                    2.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) +
                    "," +
                    6.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "]");
                return 0;
            }
            Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_LOBBY_EXPECT_SEATS_ARMED" +
                " seats=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " scope=automatic-ready-of-this-seat" +
                " source=SOLVEDEX_NET_LOBBY_EXPECT_SEATS");
            return value;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. Example: "Normal" with a capital N is no known
        /// value and throws, while an unset variable gives Normal.
        /// </summary>
        private static ClientBehavior ResolveClientBehavior() {
            // Behavior selection is test-harness only. The actual client and
            // dedicated server code paths exercised here remain identical.
            string behavior = Environment.GetEnvironmentVariable(BehaviorEnvironment);
            if (string.IsNullOrEmpty(behavior) ||
                string.Equals(behavior, "normal", StringComparison.Ordinal)) {
                return ClientBehavior.Normal;
            }
            if (string.Equals(
                    behavior,
                    "leave-before-ready",
                    StringComparison.Ordinal)) {
                return ClientBehavior.LeaveBeforeReady;
            }
            if (string.Equals(
                    behavior,
                    "hold-after-match",
                    StringComparison.Ordinal)) {
                return ClientBehavior.HoldAfterMatch;
            }
            if (string.Equals(
                    behavior,
                    "remote-play",
                    StringComparison.Ordinal)) {
                return ClientBehavior.RemotePlay;
            }
            throw new InvalidOperationException(
                BehaviorEnvironment + " is invalid for a client.");
        }

        /// <summary>
        /// "remote-server" is accepted but gives false here. Client-only values such as
        /// "remote-play" throw.
        /// </summary>
        private static bool ResolveReassignmentScenario() {
            // Test-harness only: the transport, lobby, and motor code paths are
            // identical; this selects which deterministic scenario is driven.
            string behavior = Environment.GetEnvironmentVariable(BehaviorEnvironment);
            if (string.IsNullOrEmpty(behavior) ||
                string.Equals(behavior, "normal", StringComparison.Ordinal)) {
                return false;
            }
            if (string.Equals(
                    behavior,
                    "reassignment-server",
                    StringComparison.Ordinal)) {
                return true;
            }
            if (string.Equals(
                    behavior,
                    "remote-server",
                    StringComparison.Ordinal)) {
                return false;
            }
            throw new InvalidOperationException(
                BehaviorEnvironment + " is invalid for the server.");
        }

        // Test-harness only, like the other behavior switches: selects the
        // remote harness variant. Unset (normal or reassignment server) -> the
        // plain local dedicated path, untouched.
        private static bool ResolveRemoteServerScenario() {
            // Unlike the two resolvers above, no value throws here: anything other than the exact
            // string gives false.
            return string.Equals(
                Environment.GetEnvironmentVariable(BehaviorEnvironment),
                "remote-server",
                StringComparison.Ordinal);
        }

        /// <summary>
        /// timeoutMs is a fixed 3000 in the log text and is not read from the transport.
        /// </summary>
        private static void LogDisconnect(
            string side,
            int slot,
            string reason) {
            Debug.LogWarning(
                "[SOLVEDEXNet] SKELETON_DISCONNECT_DETECTED side=" + side +
                " slot=" + slot +
                " reason=" + reason +
                " timeoutMs=" + 3000);
        }

        // Destinataires du MATCH_START : sièges assignés, encore vivants et hors
        // fermeture, bornés par occupiedMask.
        private static byte MasqueDesSiegesDestinataires(
            ServerPeer[] peers, PlayableOnlineCustomGameSnapshot frozenConfig) {
            byte destinataires = 0;
            // A null peer array or config gives an empty mask, so nobody receives MATCH_START.
            if (peers == null || frozenConfig == null) {
                return destinataires;
            }
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                // Siège assigné, pas déjà en cours de fermeture, connexion
                // encore vivante.
                if (peer == null || peer.Slot < 0 || peer.Slot >= frozenConfig.ActorCount
                        || peer.Rejecting || peer.ReleaseRequested
                        || peer.DisconnectScheduled || !peer.Connection.IsCreated) {
                    continue;
                }
                // Slot < ActorCount is checked above, so the shift stays inside the byte for
                // supported counts.
                destinataires |= (byte)(1 << peer.Slot);
            }
            // Ceinture : jamais de bit hors occupiedMask, même face à une invariante
            // amont future.
            return (byte)(destinataires & frozenConfig.OccupiedMask);
        }

        // MATCH_START d'un pair : le réglage du match part d'abord, une seule
        // fois par pair, quand il diffère de la base.
        private static LobbySendResult EnvoyerMatchStart(
            UtpDriverOwner owner, ServerPeer peer, PlayableOnlineCustomGameSnapshot frozenConfig,
            bool crierChaqueEchec,
            out int utpStatus, out string sendStage) {
            // When the test seam is set, nothing goes on the network. The seam's int becomes the
            // result, status reads Success, the stage is "banc", and tuning delivery is not
            // attempted.
            Func<int, int> seamDeTest = matchStartSendForTests;
            if (seamDeTest != null) {
                // Banc d'essai : aucun envoi réel, le résultat vient du seam.
                utpStatus = (int)Unity.Networking.Transport.Error.StatusCode.Success;
                sendStage = "banc";
                return (LobbySendResult)seamDeTest(peer.Slot);
            }
            // The tuning is read once, so the base check and the send both use the same value.
            MatchTuningV28 frozenTuning = ReglageDuMatch;
            // If the tuning send fails, its result, status and stage are returned and MATCH_START
            // is not sent. MatchTuningDelivered stays false, so the next attempt resends the
            // tuning first.
            if (!frozenTuning.IsBase && !peer.MatchTuningDelivered) {
                LobbySendResult tuningSend = SendMatchTuning(
                    owner, peer.Connection, peer.Slot, frozenTuning,
                    crierChaqueEchec, out utpStatus, out sendStage);
                if (tuningSend != LobbySendResult.Sent) {
                    return tuningSend;
                }
                // Set only after a successful send, so a retried MATCH_START does not resend the
                // tuning.
                peer.MatchTuningDelivered = true;
            }
            return SendCustomGameMessage(
                owner, peer.Connection, LobbyMessage.MatchStart, frozenConfig,
                crierChaqueEchec, out utpStatus, out sendStage);
        }

        // Diffuse le MATCH_START matchmade aux sièges destinataires pendant la
        // grâce de lancement ; vrai quand la diffusion est terminée (le verdict
        // n'est journalisé qu'une fois).
        private static bool DiffuserMatchStartMatchmade(
            UtpDriverOwner owner,
            ServerPeer[] peers,
            PlayableOnlineCustomGameSnapshot frozenConfig,
            MatchmadeLobbyState matchmadeLobby,
            byte destinataires) {
            // Only a frozen, launchable matchmade config may be broadcast; anything else throws
            // before any send.
            if (frozenConfig == null || !frozenConfig.Matchmade ||
                !OnlineLobbyLaunchPolicy.IsLaunchable(frozenConfig)) {
                throw new InvalidOperationException(
                    "MATCH_START matchmade requires a frozen backend roster.");
            }
            int deliveredThisTick = 0;
            // Time and grace are read once, so every peer in this pass is judged against the same
            // instant.
            double broadcastNowSeconds = matchmadeLobby.NowSeconds;
            bool withinGrace = matchmadeLobby.IsWithinStartGrace;
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                // Skipped: unseated peers, seats outside the recipient mask, and seats already
                // served in an earlier call.
                if (peer == null || peer.Slot < 0
                        || (destinataires & (byte)(1 << peer.Slot)) == 0
                        || matchmadeLobby.EstServi(peer.Slot)) {
                    continue;
                }
                // The retry policy decides from the grace flag, current time and this peer's last
                // attempt whether an attempt is due now.
                if (!MatchmadeLobbyPolicy.ShouldRetryDuringLaunchGrace(
                        withinGrace, broadcastNowSeconds, peer.LaunchRetryLastAttemptSeconds)) {
                    continue;
                }
                // The attempt is stamped and counted before anything is sent, so a failed attempt
                // also waits its turn. deliveredThisTick counts attempts, not successes.
                peer.LaunchRetryLastAttemptSeconds = broadcastNowSeconds;
                peer.LaunchRetryAttempts++;
                deliveredThisTick++;
                // Les tenues des sièges partent avant le MATCH_START.
                if (!DeliverSeatLoadouts(owner, peer, matchmadeLobby, false)) {
                    NoterLEchecDuLancement(peer, "pair-relache-pendant-la-livraison-des-tenues");
                    continue;
                }
                // Sans toutes les tenues, pas de MATCH_START pour ce pair.
                if (!MatchmadeLobbyPolicy.AreLoadoutsFullyDelivered(
                        peer.LoadoutSeatsDelivered, matchmadeLobby.Roster.SeatCount)) {
                    NoterLEchecDuLancement(peer,
                        "tenues-incompletes,masque=" + peer.LoadoutSeatsDelivered.ToString(
                            CultureInfo.InvariantCulture));
                    continue;
                }
                int sendStatus;
                string sendStage;
                LobbySendResult sendResult = EnvoyerMatchStart(owner, peer, frozenConfig,
                    false, out sendStatus, out sendStage);
                // A served seat is skipped by later calls. The retry log closes only if a failure
                // had opened it.
                if (sendResult == LobbySendResult.Sent) {
                    matchmadeLobby.MarquerSiegeServi(peer.Slot);
                    CloreLeJournalDuLancement(peer, "servi");
                } else {
                    NoterLEchecDuLancement(peer, sendResult.ToString()
                        + ",stage=" + sendStage
                        + ",status=" + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(sendStatus));
                    // Only PeerUnreachable releases the peer; other failures leave it to retry
                    // later in the grace.
                    if (sendResult == LobbySendResult.PeerUnreachable) {
                        ReleaseUnreachablePeer(peer, LobbyMessage.MatchStart);
                    }
                }
            }

            // Un seul vidage d'envoi par tic.
            if (deliveredThisTick > 0 && owner != null) {
                owner.FlushSend();
            }
            // Grace is read again here instead of reusing withinGrace, so expiry during the pass
            // is seen by this check.
            bool diffusionTerminee = MatchmadeLobbyPolicy.LaDiffusionEstTerminee(
                destinataires, matchmadeLobby.SiegesDejaServis, matchmadeLobby.IsWithinStartGrace);
            // The verdict block runs only when MarquerLeVerdictUneFois returns true, so the
            // summary log is not repeated on later calls that are also finished.
            if (diffusionTerminee && matchmadeLobby.MarquerLeVerdictUneFois()) {
                // Sièges restés non servis : leur journal de lancement se ferme.
                for (int index = 0; index < peers.Length; index++) {
                    ServerPeer peer = peers[index];
                    if (peer == null || peer.Slot < 0
                            || (destinataires & (byte)(1 << peer.Slot)) == 0
                            || matchmadeLobby.EstServi(peer.Slot)) {
                        continue;
                    }
                    CloreLeJournalDuLancement(peer, "non-servi");
                }
                // nonServis = destinataires & ~servis. Example: destinataires 7 (0b0111) and
                // servis 5 (0b0101) log nonServis=2. cause is "tous-servis" while still inside the
                // grace.
                Debug.Log(
                    "[SOLVEDEXNet] MATCHMADE_MATCH_START_BROADCAST roster="
                    + frozenConfig.ActorCount.ToString(CultureInfo.InvariantCulture)
                    + " destinataires=" + destinataires.ToString(CultureInfo.InvariantCulture)
                    + " servis=" + matchmadeLobby.SiegesDejaServis.ToString(CultureInfo.InvariantCulture)
                    + " nonServis=" + ((byte)(destinataires & ~matchmadeLobby.SiegesDejaServis))
                        .ToString(CultureInfo.InvariantCulture)
                    + " cause=" + (matchmadeLobby.IsWithinStartGrace ? "tous-servis" : "grace-expiree")
                    + " detail=[" + DecrireLesEchecsDuLancement(peers, destinataires, matchmadeLobby) + "]");
            }
            return diffusionTerminee;
        }

        // Les sièges servis sont les humains du match ; les autres sièges
        // occupés reviennent à l'IA.
        private static bool TrancherLeLancementMatchmade(
            MatchmadeLobbyState matchmadeLobby,
            PlayableOnlineCustomGameSnapshot frozenMatchmade,
            byte destinataires,
            out byte humanSeatMask,
            out byte aiSeatMask) {
            // Human seats are exactly the seats that received MATCH_START. With none served there
            // is no launch and the AI mask is 0.
            humanSeatMask = matchmadeLobby.SiegesDejaServis;
            if (humanSeatMask == 0) {
                // Aucun humain servi : pas de lancement.
                aiSeatMask = 0;
                return false;
            }
            // The AI seats come from the occupied mask and the human seats.
            aiSeatMask = MatchmadeLobbyPolicy.ComputeAiSeatMask(frozenMatchmade.OccupiedMask, humanSeatMask);
            // Persona details are logged only when the roster has personas; this does not change
            // the returned masks.
            if (matchmadeLobby.Roster != null && matchmadeLobby.Roster.HasPersonas) {
                Debug.Log("[SOLVEDEXNet] MATCHMADE_LAUNCH_PERSONA_SEATS personaMask="
                    + matchmadeLobby.Roster.PersonaSeatMask.ToString(CultureInfo.InvariantCulture)
                    + " noShowMask="
                    + MatchmadeLobbyPolicy.ComputeNoShowMask(
                        frozenMatchmade.OccupiedMask, humanSeatMask,
                        matchmadeLobby.Roster.PersonaSeatMask).ToString(CultureInfo.InvariantCulture)
                    + " humanSeatMask=" + humanSeatMask.ToString(CultureInfo.InvariantCulture)
                    + " arrives=" + matchmadeLobby.FauxProfilsArrives.ToString());
            }
            return true;
        }

        // Échec d'un essai de MATCH_START : la dernière cause est gardée, le
        // journal ne s'ouvre qu'au premier échec.
        private static void NoterLEchecDuLancement(ServerPeer peer, string cause) {
            // The cause is overwritten on every failure, so the close log and summary show only
            // the latest one.
            peer.LaunchRetryLastCause = cause;
            if (peer.LaunchRetryOpenedLogged) {
                return;
            }
            // While the flag is set, later failures skip this log. The 50 ms cadence is fixed text
            // in the log.
            peer.LaunchRetryOpenedLogged = true;
            Debug.LogWarning(
                "[SOLVEDEXNet] MATCHMADE_LAUNCH_RETRY_OPENED slot=" + peer.Slot
                + " essai=" + peer.LaunchRetryAttempts
                + " cause=" + cause
                + " action=rejeu-cadence-"
                + 50.ToString(
                    CultureInfo.InvariantCulture)
                + "ms-jusqu-a-la-fin-de-la-grace");
        }

        /// <summary>
        /// Does nothing unless a retry log was opened. Clearing the flag lets a later failure open
        /// a new one; attempts and the last cause are kept.
        /// </summary>
        private static void CloreLeJournalDuLancement(ServerPeer peer, string issue) {
            if (!peer.LaunchRetryOpenedLogged) {
                return;
            }
            peer.LaunchRetryOpenedLogged = false;
            Debug.LogWarning(
                "[SOLVEDEXNet] MATCHMADE_LAUNCH_RETRY_CLOSED slot=" + peer.Slot
                + " issue=" + issue
                + " essais=" + peer.LaunchRetryAttempts
                + " derniereCause=" + (string.IsNullOrEmpty(peer.LaunchRetryLastCause)
                    ? "aucune" : peer.LaunchRetryLastCause));
        }

        // Bilan des sièges destinataires non servis : essais et dernière cause.
        private static string DecrireLesEchecsDuLancement(
            ServerPeer[] peers, byte destinataires, MatchmadeLobbyState matchmadeLobby) {
            // Uses the same skip rule as the broadcast loop. Example entry:
            // "slot2:essais=3,cause=aucune". When every recipient was served it returns "aucun".
            string description = string.Empty;
            for (int index = 0; index < peers.Length; index++) {
                ServerPeer peer = peers[index];
                if (peer == null || peer.Slot < 0
                        || (destinataires & (byte)(1 << peer.Slot)) == 0
                        || matchmadeLobby.EstServi(peer.Slot)) {
                    continue;
                }
                description += (description.Length == 0 ? string.Empty : " ")
                    + "slot" + peer.Slot.ToString(CultureInfo.InvariantCulture)
                    + ":essais=" + peer.LaunchRetryAttempts.ToString(CultureInfo.InvariantCulture)
                    + ",cause=" + (string.IsNullOrEmpty(peer.LaunchRetryLastCause)
                        ? "aucune" : peer.LaunchRetryLastCause);
            }
            return description.Length == 0 ? "aucun" : description;
        }
    }
}
