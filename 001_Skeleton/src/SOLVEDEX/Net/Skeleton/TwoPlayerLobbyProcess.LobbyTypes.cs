/*
 * Holds the lobby's wire message codes and send outcomes, plus three server-side helpers: mutable
 * custom-game state that produces snapshots, a per-address connection budget, and an adapter that
 * runs join admission for one peer. The ServerCustomGameState setters return true only when a
 * stored value actually changes, so a caller can tell whether a new revision is worth issuing.
 * LobbyConnectionBudget uses timed token buckets to ration pending-peer slots by remote address.
 * LobbyAdmissionConnection hands each admission step to the process's send, release and
 * slot-assignment helpers, turning lobby send outcomes into admission send outcomes.
 */
using System;
using System.Diagnostics;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        /// <summary>
        /// Every member has an explicit value, so the byte sent for a message depends on these
        /// numbers and not on declaration order; adding or reordering members leaves existing codes
        /// unchanged.
        /// </summary>
        internal enum LobbyMessage : byte
        {
            ClientHello = 1,
            ServerHello = 2,
            VersionRejected = 3,
            Ping = 4,
            Pong = 5,
            Close = 6,
            CloseAcknowledged = 7,
            SlotAssigned = 8,
            Ready = 9,
            MatchStart = 10,
            SelectionUpdate = 11,
            HostSettingsUpdate = 12,
            RosterSnapshot = 13,
            HostTimeEffectsUpdate = 14,
            TeamConfigurationUpdate = 15,
            ServerChallenge = 16,
            ClientProof = 17,
            AdmissionRejected = 18,
            CatalogRejected = 19,
            MatchPresentation = 20,
            MatchPresentationAcknowledged = 21,
            MatchmadeSeatLoadout = 22,
            MatchmadeSeatAppearance = 23,
            CustomSeatNames = 24,
            MatchTuning = 25,
            RejoinAccepted = 26,
            MatchmadeSeatRewards = 27,
            MatchmadeSeatEmoteWheel = 28,
            Heartbeat = 29,
            HeartbeatAck = 30,
        }

        /// <summary>
        /// ToJoinSendResult maps Sent, Backpressure and PeerUnreachable one to one; PayloadRefused
        /// has no case there and falls to TransportFault.
        /// </summary>
        private enum LobbySendResult : byte
        {
            Sent,
            Backpressure,
            PeerUnreachable,
            TransportFault,
            PayloadRefused,
        }

        private sealed partial class ServerCustomGameState
        {
            /// <summary>
            /// Any set bit in matchmadeSeatMask makes the game matchmade, and CreateSnapshot then
            /// builds occupancy from that mask instead of from the connected peers.
            /// </summary>
            public bool IsMatchmade
            {
                get { return matchmadeSeatMask != 0; }
            }

            public int MapId { get; private set; }
            public int TimeEffectsWireValue { get; private set; }
            public int TeamCount { get; private set; }

            public int MaximumCastIndex
            {
                get
                {
                    return maximumCastIndex;
                }
            }

            /// <summary>
            /// There is no range check on slot, so an index outside the arrays throws from the
            /// array access. If both the cast and hat already match, nothing is written and false
            /// is returned.
            /// </summary>
            public bool SetSelection(int slot, int castIndex, int hatIndex)
            {
                if (castIndices[slot] == castIndex && hatIndices[slot] == hatIndex)
                {
                    return false;
                }
                castIndices[slot] = castIndex;
                hatIndices[slot] = hatIndex;
                return true;
            }

            /// <summary>
            /// Succeeds only for an in-range seat whose bit is set in matchmadeSeatMask and a hat
            /// that IsHatIndexValid accepts. For example, with mask 0b000101, seat 2 passes because
            /// 4 &amp; 5 = 4, while seat 1 fails because 2 &amp; 5 = 0. Setting the same hat again
            /// returns false.
            /// </summary>
            public bool PoserLeChapeauDeGameplay(int seat, int hatIndex)
            {
                if (seat < 0 || seat >= hatIndices.Length || (matchmadeSeatMask & (1 << seat)) == 0
                    || !PlayableOnlineCustomGameSnapshot.IsHatIndexValid(hatIndex))
                {
                    return false;
                }
                if (hatIndices[seat] == hatIndex)
                {
                    return false;
                }
                hatIndices[seat] = hatIndex;
                return true;
            }

            public bool SetHostSettings(int mapId, int scoreGoal)
            {
                // The flag is set before the comparison, so even a call that changes nothing stops
                // CreateSnapshot from recomputing the default score goal from then on.
                scoreGoalCustomized = true;
                if (MapId == mapId && ScoreGoal == scoreGoal)
                {
                    return false;
                }
                MapId = mapId;
                ScoreGoal = scoreGoal;
                return true;
            }

            public bool SetHostTimeEffects(int timeEffectsWireValue)
            {
                if (TimeEffectsWireValue == timeEffectsWireValue)
                {
                    return false;
                }
                TimeEffectsWireValue = timeEffectsWireValue;
                return true;
            }

            /// <summary>
            /// Changing the team count resets every seat to DefaultTeamForSeat for the new count,
            /// which discards manual assignments. Passing the current count leaves the assignments
            /// alone.
            /// </summary>
            public bool SetHostTeamCount(int teamCount)
            {
                if (TeamCount == teamCount)
                {
                    return false;
                }
                TeamCount = teamCount;
                for (int slot = 0; slot < teamAssignments.Length; slot++)
                {
                    teamAssignments[slot] = TeamRosterPolicy.DefaultTeamForSeat(slot, teamCount);
                }
                return true;
            }

            public bool SetTeamAssignment(int slot, int team)
            {
                if (teamAssignments[slot] == team)
                {
                    return false;
                }
                teamAssignments[slot] = team;
                return true;
            }

            /// <summary>
            /// Only bits 0 to 5 of slotMask are examined. A cleared slot holds cast -1 and hat 0,
            /// the empty state MoveSlot requires at its destination. Team assignments are not
            /// touched.
            /// </summary>
            public bool ClearSlots(int slotMask)
            {
                bool changed = false;
                for (int slot = 0; slot < 6; slot++)
                {
                    if ((slotMask & (1 << slot)) == 0)
                    {
                        continue;
                    }
                    if (castIndices[slot] != -1
                        || hatIndices[slot] != 0)
                    {
                        castIndices[slot] = -1;
                        hatIndices[slot] = 0;
                        changed = true;
                    }
                }
                return changed;
            }

            /// <summary>
            /// Compacts toward lower indices: the destination must lie below the source and be
            /// empty, or the call throws. For example, moving slot 4 to an empty slot 1 copies the
            /// selection down and leaves slot 4 at cast -1, hat 0. Equal slots return before any
            /// check.
            /// </summary>
            public void MoveSlot(int sourceSlot, int destinationSlot)
            {
                if (sourceSlot == destinationSlot)
                {
                    return;
                }
                if (sourceSlot < 0 || sourceSlot >= 6
                    || destinationSlot < 0 || destinationSlot >= sourceSlot
                    || castIndices[destinationSlot] != -1
                    || hatIndices[destinationSlot] != 0)
                {
                    throw new InvalidOperationException("Lobby slot compaction is inconsistent.");
                }
                castIndices[destinationSlot] = castIndices[sourceSlot];
                hatIndices[destinationSlot] = hatIndices[sourceSlot];
                castIndices[sourceSlot] = -1;
                hatIndices[sourceSlot] = 0;
            }

            public bool HasSelection(int slot)
            {
                // Whether a cast counts as chosen is decided by the snapshot type against
                // maximumCastIndex, not by a simple -1 test.
                return PlayableOnlineCustomGameSnapshot.IsCastIndexSelected(castIndices[slot], maximumCastIndex);
            }

            public bool HasCastConflict(int slot)
            {
                return FindCastConflictSlot(slot) >= 0;
            }

            /// <summary>
            /// Scans from slot 0 and returns the lowest other slot holding the same selected cast.
            /// For example, if slots 1 and 3 both hold cast 7, asking about slot 3 returns 1. It
            /// returns -1 when this slot has no selection or nothing conflicts.
            /// </summary>
            public int FindCastConflictSlot(int slot)
            {
                if (!HasSelection(slot))
                {
                    return -1;
                }
                for (int other = 0; other < 6; other++)
                {
                    if (other != slot && HasSelection(other)
                        && castIndices[slot] == castIndices[other])
                    {
                        return other;
                    }
                }
                return -1;
            }

            public void AdvanceRevision()
            {
                // Throwing at uint.MaxValue keeps the revision from wrapping to 0, so revisions
                // only ever increase.
                if (Revision == uint.MaxValue)
                {
                    throw new InvalidOperationException("Custom-game revision exhausted.");
                }
                Revision++;
            }

            public PlayableOnlineCustomGameSnapshot CreateSnapshot(ServerPeer[] peers)
            {
                byte readyMask = 0;
                byte occupiedMask = 0;
                // In a matchmade game every seat in the mask is reported as both occupied and
                // ready, whatever the peers' own Ready flags say.
                if (IsMatchmade)
                {
                    occupiedMask = matchmadeSeatMask;
                    readyMask = matchmadeSeatMask;
                }
                else
                    for (int slot = 0; slot < peers.Length; slot++)
                    {
                        ServerPeer peer = peers[slot];
                        // Peers without an assigned slot (Slot below 0) are skipped, so pending or
                        // unassigned connections never count as occupied.
                        if (peer == null || peer.Slot < 0)
                        {
                            continue;
                        }
                        occupiedMask |= (byte)(1 << peer.Slot);
                        if (peer.Ready)
                        {
                            readyMask |= (byte)(1 << peer.Slot);
                        }
                    }
                // Until host settings arrive, the default score goal is recomputed from the
                // occupied-seat count on every snapshot, so it follows players joining and
                // leaving. This writes ScoreGoal as a side effect.
                if (!scoreGoalCustomized)
                {
                    ScoreGoal = OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(
                        OnlineSessionPolicy.CountOccupiedSlots(occupiedMask));
                }
                return new PlayableOnlineCustomGameSnapshot(
                    Revision, MapId, ScoreGoal, castIndices, hatIndices, readyMask, occupiedMask,
                    TimeEffectsWireValue, TeamCount, teamAssignments, maximumCastIndex, IsMatchmade);
            }
        }

        /// <summary>
        /// PendingPeers has 24 entries: indexes 0 to 11 are handed out first-come when the address
        /// still has a token, and indexes 12 to 23 only when the caller passes armed. Verifications
        /// carries its own rejoin-verification budget.
        /// </summary>
        private sealed class LobbyConnectionBudget
        {
            internal const int AnonymousCapacity = 12;
            internal const int TicketExaminationCapacity = 12;
            internal long HelloOrder;
            private readonly Func<double> monotonic;
            internal readonly ServerPeer[] PendingPeers = new ServerPeer[24];
            internal readonly OnlineRejoinVerificationBudget Verifications =
                new OnlineRejoinVerificationBudget(8.0, 8.0);
            private readonly Entry[] entries = new Entry[128];

            public LobbyConnectionBudget(Func<double> monotonic = null)
            {
                Stopwatch clock = Stopwatch.StartNew();
                // Without an injected clock, time is read from a Stopwatch started here, so Now
                // counts seconds since this budget was constructed.
                this.monotonic = monotonic
                    ?? (() => clock.Elapsed.TotalSeconds);
            }

            internal double Now
            {
                get { return monotonic(); }
            }

            internal int FindPendingSlot(OnlineRejoinAddressKey address, bool armed)
            {
                // TryTake spends a token even when all anonymous slots turn out to be full; the
                // call then falls through to the armed region.
                if (TryTake(address))
                {
                    for (int i = 0; i < AnonymousCapacity; i++)
                    {
                        if (PendingPeers[i] == null)
                        {
                            return i;
                        }
                    }
                }
                if (!armed)
                {
                    return -1;
                }
                // In the armed region the lowest free index is returned, but only while this
                // address holds fewer than 6 entries there. For example, an address with 6 held
                // entries gets -1 even if slots are free. If no slot is free, free stays -1.
                int free = -1;
                int held = 0;
                for (int i = AnonymousCapacity; i < PendingPeers.Length; i++)
                {
                    ServerPeer peer = PendingPeers[i];
                    if (peer == null)
                    {
                        if (free < 0) free = i;
                    }
                    else if (peer.AdmissionAddress.Equals(address))
                    {
                        held++;
                    }
                }
                return held < 6 ? free : -1;
            }

            /// <summary>
            /// Per-address token bucket: capacity 6, refill of 6 tokens every 3 seconds (2 per
            /// second), and each call costs 1. For example, 0.5 tokens plus 0.25 s of refill gives
            /// 1.0, so the call succeeds and leaves 0. An address seen for the first time is
            /// granted the call and starts at 5, which is full capacity minus this call's token.
            /// </summary>
            public bool TryTake(OnlineRejoinAddressKey address)
            {
                double now = monotonic();
                int empty = 0;
                double oldest = double.PositiveInfinity;
                for (int i = 0; i < entries.Length; i++)
                {
                    ref Entry e = ref entries[i];
                    if (e.Used && e.Address.Equals(address))
                    {
                        e.Tokens = Math.Min(6.0, e.Tokens + (now - e.Last) * 6.0 / 3.0);
                        e.Last = now;
                        if (e.Tokens < 1.0)
                        {
                            return false;
                        }
                        e.Tokens -= 1.0;
                        return true;
                    }
                    // Unused entries count as negative infinity, so they are replaced first. Once
                    // all 128 entries are used, the entry with the oldest Last is overwritten, and
                    // that address later starts again with a fresh bucket.
                    double last = e.Used ? e.Last : double.NegativeInfinity;
                    if (last < oldest)
                    {
                        empty = i;
                        oldest = last;
                    }
                }
                entries[empty] = new Entry { Used = true, Address = address, Tokens = 5.0, Last = now };
                return true;
            }

            private struct Entry
            {
                public bool Used;
                public OnlineRejoinAddressKey Address;
                public double Tokens, Last;
            }
        }

        /// <summary>
        /// The two-argument constructor leaves peers, assignmentCounts, customGame and
        /// matchmadeLobby null and protocolVersion 0; Admit forwards exactly these values to
        /// AssignLobbySlot.
        /// </summary>
        private struct LobbyAdmissionConnection : IJoinAdmissionConnection
        {
            private readonly UtpDriverOwner owner;
            private readonly ServerPeer[] peers;
            private readonly ServerPeer peer;
            private readonly byte protocolVersion;
            private readonly int[] assignmentCounts;
            private readonly ServerCustomGameState customGame;
            private readonly MatchmadeLobbyState matchmadeLobby;

            internal LobbyAdmissionConnection(UtpDriverOwner owner, ServerPeer peer)
                : this(owner, null, peer, 0, null, null, null) { }

            internal LobbyAdmissionConnection(
                UtpDriverOwner owner,
                ServerPeer[] peers,
                ServerPeer peer,
                byte protocolVersion,
                int[] assignmentCounts,
                ServerCustomGameState customGame,
                MatchmadeLobbyState matchmadeLobby)
            {
                this.owner = owner;
                this.peers = peers;
                this.peer = peer;
                this.protocolVersion = protocolVersion;
                this.assignmentCounts = assignmentCounts;
                this.customGame = customGame;
                this.matchmadeLobby = matchmadeLobby;
            }

            public string LogTag { get { return "SKELETON"; } }

            /// <summary>
            /// Admission state lives on the ServerPeer rather than in this struct, so it survives
            /// copies of the struct and later instances built for the same peer.
            /// </summary>
            public JoinAdmissionAttempt Attempt
            {
                get { return peer.Admission; }
                set { peer.Admission = value; }
            }

            public JoinAdmissionSendResult SendVersionRejected(byte expectedVersion, byte receivedVersion)
            {
                // The expected and received version bytes travel in the message's two leading byte
                // arguments.
                return ToJoinSendResult(SendMessage(
                    owner,
                    peer.Connection,
                    LobbyMessage.VersionRejected,
                    expectedVersion,
                    receivedVersion,
                    0,
                    null));
            }

            public JoinAdmissionSendResult SendCatalogRejected()
            {
                return ToJoinSendResult(SendMessage(
                    owner,
                    peer.Connection,
                    LobbyMessage.CatalogRejected,
                    0,
                    0,
                    0,
                    null));
            }

            public JoinAdmissionSendResult SendServerChallenge(byte[] nonce)
            {
                return ToJoinSendResult(TwoPlayerLobbyProcess.SendServerChallenge(owner, peer.Connection, nonce));
            }

            public JoinAdmissionSendResult SendAdmissionRejected(JoinAdmissionReason reason)
            {
                return ToJoinSendResult(
                    TwoPlayerLobbyProcess.SendAdmissionRejected(owner, peer.Connection, reason));
            }

            public void FlushSend()
            {
                owner.FlushSend();
            }

            /// <summary>
            /// Restarting the activity timer here means the rejection linger is measured from this
            /// call, not from the peer's last traffic.
            /// </summary>
            public void BeginRejectionLinger()
            {
                peer.Rejecting = true;
                peer.Activity.Restart();
            }

            public void ReleaseUnreachable(byte message)
            {
                // The raw byte is cast back to LobbyMessage, so callers must pass a LobbyMessage
                // code.
                ReleaseUnreachablePeer(peer, (LobbyMessage)message);
            }

            public void RequestRelease(string reason)
            {
                TwoPlayerLobbyProcess.RequestRelease(peer, reason, false);
            }

            public void Admit()
            {
                AssignLobbySlot(
                    owner,
                    peers,
                    peer,
                    protocolVersion,
                    assignmentCounts,
                    customGame,
                    matchmadeLobby);
            }

            private static JoinAdmissionSendResult ToJoinSendResult(LobbySendResult result)
            {
                switch (result)
                {
                    case LobbySendResult.Sent:
                        return JoinAdmissionSendResult.Sent;
                    case LobbySendResult.Backpressure:
                        return JoinAdmissionSendResult.Backpressure;
                    case LobbySendResult.PeerUnreachable:
                        return JoinAdmissionSendResult.PeerUnreachable;
                    default:
                        return JoinAdmissionSendResult.TransportFault;
                }
            }
        }

        private enum ClientBehavior
        {
            Normal,
            LeaveBeforeReady,
            HoldAfterMatch,
            RemotePlay,
            PlayableOnline,
        }

        internal enum TeamConfigurationOperation : byte
        {
            Assignment = 1,
            TeamCount = 2
        }
    }
}
