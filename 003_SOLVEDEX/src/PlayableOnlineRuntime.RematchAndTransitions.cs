/*
 * Resets per-match state for a rematch and sends the server's paired transitions (match awards,
 * peer left, level load, rematch state and single-uint messages) to each connected peer over a
 * reliable lane. Each TrySend method walks serverPeers over the outbox's pending pairs: it drops
 * disconnected pairs, skips peers that are not accepting traffic or are held apart, and sends to
 * the rest with a begin, write, end sequence. A begin or end that must be retried stops the walk
 * and returns false, so the caller tries again on a later call. Once every pair still pending
 * belongs to a held-apart peer, CompleteDeferrableTransition moves those pairs into a per-peer
 * deferred queue stamped with latestCriticalEventId. FlushDeferredServerTransitions later sends
 * the head of each queue in order. A duplicate, overflowing or stale deferral breaks that peer's
 * pause stream instead.
 */
using System;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Online;
using DG.Tweening;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Called with the rematch epoch. It throws unless the runtime is initialized and not failed,
    /// and the epoch is nonzero and equal to rematchEpoch. The server also refuses while match
    /// awards still have to be delivered. Both sides clear the previous match's end ids and awards.
    /// The server then refreezes the roster and wipes every per-match record, while a client only
    /// resets its local prediction.
    /// </summary>
    public void PrepareRematchSimulation(uint epoch)
    {
        if (!initialized || failed || epoch == 0u || epoch != rematchEpoch)
        {
            throw new InvalidOperationException("rematch-simulation-epoch");
        }
        if (isServer && (matchAwardsBroadcastPending || matchAwardsTransitionOutbox.HasPending))
        {
            // Le rematch réutilise des slots, tours et transports ; il ne lave
            // jamais les verdicts d'un match non encore remis aux deux postes.
            throw new InvalidOperationException("rematch-before-match-awards-broadcast");
        }

        // Clearing serverMatchAwards to default leaves MatchEventId at 0, which makes
        // DescribeStaleDeferredTransition treat any still-deferred MatchAwards transition as stale
        // and break that peer's stream.
        serverMatchEndedEventId = 0u;
        clientMatchEndedEventId = 0u;
        serverMatchAwards = default;
        clientMatchAwards = default;
        clientMatchAwardsAvailable = false;
        if (isServer)
        {
            // The refrozen roster replaces the field, so the next match reads the new one.
            participantRoster = participantRoster.RefreezeForNextMatch();

            actorStatesInitialized = false;
            matchEndedObserved = false;
            serverMatchDecidedWithoutConnectedHuman = false;
            victoryOfferAccepted = false;
            serverRoundCloseRequested = false;
            serverRoundStartedThisMatch = false;
            // The previous-frame snapshot goes back to Menu and round 0, and the raw points and
            // disc lists are emptied, so nothing from the finished match is compared against the
            // first frame of the next.
            previousGameState = GameManager.GameState.Menu;
            previousRoundNumber = 0;
            Array.Clear(previousRawPoints, 0, previousRawPoints.Length);
            previousDiscs.Clear();
            discEntityIds.Clear();
            powerupEntityLifecycle.ResetRound();
            decoyEntityLifecycle.ResetRound();
            // Recorded throws, pickups, explosions, bursts, teleports, death slots and killer
            // slots belong to one match, so none of them may carry over.
            recordedDiscThrows.Clear();
            recordedDiscPickups.Clear();
            recordedDiscExplosions.Clear();
            recordedDiscMultiBursts.Clear();
            recordedPlayerTeleports.Clear();
            exactDiscDeathSlots.Clear();
            ClearKillerSlots();
            ClearFloorDeathCauses();
            // The per-seat input ticks and bot action counters are zeroed in place, which keeps
            // the arrays and their lengths unchanged.
            Array.Clear(lastRecordedThrowInputTicks, 0, lastRecordedThrowInputTicks.Length);
            Array.Clear(lastRecordedAttackInputTicks, 0, lastRecordedAttackInputTicks.Length);
            Array.Clear(botSeatThrowCounts, 0, botSeatThrowCounts.Length);
            Array.Clear(botSeatAttackCounts, 0, botSeatAttackCounts.Length);
            // The bench counters are optional. When the first array exists, both arrays are
            // cleared.
            if (benchBotSeatActionLogCounts != null)
            {
                Array.Clear(benchBotSeatActionLogCounts, 0, benchBotSeatActionLogCounts.Length);
                Array.Clear(benchBotSeatActionDroppedCounts, 0, benchBotSeatActionDroppedCounts.Length);
            }
        }
        else
        {
            // A client keeps no server bookkeeping. It only drops its prediction, and the reset
            // reason carries the epoch.
            ResetLocalPrediction("rematch-simulation-epoch-" + epoch);
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_SIMULATION_RESET side=" +
            (isServer ? "server" : "client") + " slot=" + localSlot +
            " epoch=" + epoch);
    }

    /// <summary>
    /// Builds a bit per slot for connected peers whose LoadedLevelEpoch equals epoch. For example,
    /// with slots 0 and 2 loaded the result is 0b101 = 5. It returns 0 when serverPeers is null.
    /// </summary>
    private byte LevelLoadedMask(uint epoch)
    {
        byte loaded = 0;
        if (serverPeers == null) return loaded;
        // The mask is built from each peer's Slot, so the slot invariant is checked before any bit
        // is set.
        ValidateServerPeerSlotInvariant();
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (serverPeers[i].Connected &&
                serverPeers[i].LoadedLevelEpoch == epoch)
            {
                loaded |= (byte)(1 << serverPeers[i].Slot);
            }
        }
        return loaded;
    }

    private void RefreshRematchReadyMask()
    {
        // The ready mask is rebuilt from zero on each call, so a peer that disconnected or
        // withdrew readiness loses its bit.
        rematchReadyMask = 0;
        ValidateServerPeerSlotInvariant();
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (serverPeers[i].Connected && serverPeers[i].RematchReady)
            {
                rematchReadyMask |= (byte)(1 << serverPeers[i].Slot);
            }
        }
    }

    private void TryArmRematchStart(string trigger)
    {
        // Arming is server-only and happens once per lobby. rematchStartAvailable or a pending
        // broadcast blocks re-arming, and a pending or announced departure blocks it as well.
        if (!isServer || !initialized || failed || !inRematchLobby ||
            rematchStartBroadcastPending || rematchStartAvailable ||
            peerLeftBroadcastPending || peerDepartureAnnounced)
        {
            return;
        }

        // Readiness is recomputed before the check so that it reflects the current connections.
        RefreshRematchReadyMask();
        byte connectedMask = ConnectedSlotMask();
        // The policy compares the connected slots against the ready mask. If it does not pass, the
        // method simply returns, and a later trigger can try again.
        if (!OnlineSessionPolicy.HaveAllConnectedSlotsReached(
                connectedMask, rematchReadyMask))
        {
            return;
        }
        // In queue matches, a further rule over humans, personas, bots and matchmade AI seats can
        // refuse the start. Refusals are logged with their trigger.
        if (QueueRematchRuleApplies &&
            !OnlineQueueRematchPolicy.CanArmQueueRematch(
                ActorCount, ConnectedHumanMask(), rematchReadyMask,
                personaSeatMask, botControlledMask, matchmadeAiSeatMask))
        {
            LogRematchBarrier("refused-queue-rule-" + trigger);
            return;
        }

        // Arming records the epoch and a snapshot of the connected mask. It then arms the outbox
        // for every connected pair and sets rematchStartAvailable, which makes the guard above
        // reject any further arming.
        pendingRematchStartEpoch = rematchEpoch;
        rematchStartArmedConnectedMask = connectedMask;
        rematchStartBroadcastPending = true;
        rematchStartTransitionOutbox.Arm(ConnectedPairMask());
        rematchStartAvailable = true;
        LogRematchBarrier("armed-" + trigger);
    }

    /// <summary>
    /// Logs the barrier state. sendBlockedBySlot is the slot of the first peer whose rematch-start
    /// pair is still pending, or -1 when none is pending.
    /// </summary>
    private void LogRematchBarrier(string stage)
    {
        if (!isServer || serverPeers == null) return;
        int sendBlockedBySlot = -1;
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (rematchStartTransitionOutbox.IsPending(i))
            {
                sendBlockedBySlot = serverPeers[i].Slot;
                break;
            }
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REMATCH_BARRIER stage=" + stage +
            " epoch=" + rematchEpoch +
            " connectedMask=" + ConnectedSlotMask() +
            " readyMask=" + rematchReadyMask +
            " armed=" + ((rematchStartBroadcastPending || rematchStartAvailable) ? 1 : 0) +
            " pendingEpoch=" + pendingRematchStartEpoch +
            " sendBlockedBySlot=" + sendBlockedBySlot +
            " botControlledMask=" + botControlledMask);
    }

    /// <summary>
    /// Counts every hold, but only logs when the pending epoch or the decision differs from the
    /// last logged pair. A hold repeated each frame for the same cause therefore logs once.
    /// </summary>
    private void HoldRematchStartForRecompute(
        OnlineRematchBarrierDecision decision, byte connectedMask)
    {
        RematchStartBarrierHolds++;
        if (rematchStartHoldLoggedEpoch == pendingRematchStartEpoch &&
            rematchStartHoldLoggedDecision == decision)
        {
            return;
        }

        rematchStartHoldLoggedEpoch = pendingRematchStartEpoch;
        rematchStartHoldLoggedDecision = decision;
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_REMATCH_BARRIER_HOLD reason=" +
            "rematch-start-peer-state-changed cause=" + decision +
            " epoch=" + rematchEpoch + " pendingEpoch=" +
            pendingRematchStartEpoch + " connectedMask=" + connectedMask +
            " readyMask=" + rematchReadyMask + " armedConnectedMask=" +
            rematchStartArmedConnectedMask + " holds=" +
            RematchStartBarrierHolds + " action=retry-next-frame session=continuing");
        LogRematchBarrier("hold-" + decision);
    }

    /// <summary>
    /// Maps an optional slot into a byte with 0 meaning none: -1 becomes 0 and slot 0 becomes 1.
    /// DecodeOptionalSlot reverses it.
    /// </summary>
    private static byte EncodeOptionalSlot(int slot)
    {
        return (byte)(slot + 1);
    }

    /// <summary>
    /// Compares ticks with wraparound by treating the unsigned difference as signed. For example,
    /// left=2 and right=0xFFFFFFFE give a difference of 4, so the result is true. Equal ticks give
    /// false.
    /// </summary>
    private static bool IsTickAfter(uint left, uint right)
    {
        return unchecked((int)(left - right)) > 0;
    }

    private static int DecodeOptionalSlot(byte encoded)
    {
        return encoded - 1;
    }

    /// <summary>
    /// Always false on a client. On the server it indexes serverPeers directly by the slot number
    /// and checks the bounds first.
    /// </summary>
    public bool IsSeatConnected(int slot)
    {
        return isServer && serverPeers != null && slot >= 0 &&
            slot < serverPeers.Length && serverPeers[slot].Connected;
    }

    private bool TrySendMatchAwardsTransition(ref bool sendPending)
    {
        // Each pending pair is handled in peer-array order. The bit index in the outbox is the
        // array index i.
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (!matchAwardsTransitionOutbox.IsPending(i)) continue;
            // A disconnected peer can never receive the transition, so its pair is dropped rather
            // than left blocking completion.
            if (!serverPeers[i].Connected)
            {
                matchAwardsTransitionOutbox.RemovePair(i);
                continue;
            }
            // Held-apart peers are skipped and stay pending. CompleteDeferrableTransition may move
            // them to their deferred queue.
            if (!AcceptsRuntimeTraffic(serverPeers[i]) ||
                PeerStreamHeldApart(serverPeers[i]))
            {
                continue;
            }
            // A false here or at the end stops the loop, so later peers wait for the next call.
            // Unrecoverable statuses throw inside the helpers.
            if (!TryBeginReliableTransition(
                    matchAwardsTransitionOutbox, i, serverPeers[i].Connection,
                    "match-awards", out var awardsWriter))
            {
                return false;
            }
            PlayableOnlineMatchAwardWireV19.Write(ref awardsWriter, ref serverMatchAwards);
            if (!TryCompleteReliableTransition(
                    matchAwardsTransitionOutbox, i, awardsWriter, "match-awards"))
            {
                return false;
            }
            sendPending = true;
        }
        // Returns true when nothing is pending, or when only held-apart peers remain and they were
        // just deferred.
        return CompleteDeferrableTransition(matchAwardsTransitionOutbox,
            DeferredTransitionKind.MatchAwards, 0u);
    }

    /// <summary>
    /// Peer-left uses its own rule. A held-apart peer still receives it unless it already has
    /// deferred transitions or queued critical events, and it is never deferred. The method returns
    /// true only once every pair has been sent or dropped.
    /// </summary>
    private bool TrySendPeerLeftTransition(ref bool sendPending)
    {
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (!peerLeftTransitionOutbox.IsPending(i)) continue;
            if (!serverPeers[i].Connected)
            {
                peerLeftTransitionOutbox.RemovePair(i);
                continue;
            }
            if (!AcceptsRuntimeTraffic(serverPeers[i])) continue;
            if (PeerStreamHeldApart(serverPeers[i]) &&
                (serverPeers[i].DeferredTransitionCount != 0 ||
                 serverPeers[i].CriticalEvents.Count != 0))
            {
                continue;
            }
            if (!TryBeginReliableTransition(
                    peerLeftTransitionOutbox, i, serverPeers[i].Connection,
                    "peer-left", out var writer))
            {
                return false;
            }
            // The payload is the message byte, the departed slot as a byte and the latest critical
            // event id.
            writer.WriteByte((byte)ControlMessage.PeerLeft);
            writer.WriteByte((byte)pendingPeerLeftSlot);
            writer.WriteUInt(latestCriticalEventId);
            if (!TryCompleteReliableTransition(
                    peerLeftTransitionOutbox, i, writer, "peer-left"))
            {
                return false;
            }
            sendPending = true;
        }
        return !peerLeftTransitionOutbox.HasPending;
    }

    /// <summary>
    /// Level-load sends use a stricter rule than peer-left: any held-apart peer is skipped and may
    /// later be deferred with levelEpoch as its value.
    /// </summary>
    private bool TrySendLevelLoadTransition(ref bool sendPending)
    {
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (!levelLoadTransitionOutbox.IsPending(i)) continue;
            if (!serverPeers[i].Connected)
            {
                levelLoadTransitionOutbox.RemovePair(i);
                continue;
            }
            if (!AcceptsRuntimeTraffic(serverPeers[i])) continue;
            if (PeerStreamHeldApart(serverPeers[i])) continue;
            if (!TryBeginReliableTransition(
                    levelLoadTransitionOutbox, i, serverPeers[i].Connection,
                    "level-load", out var writer))
            {
                return false;
            }
            // The frame is built at send time, so it reflects the current levelEpoch and pending
            // level data.
            var frame = CurrentLevelTransitionFrame();
            PlayableOnlineLevelTransitionWireV15.Write(ref writer, in frame);
            if (!TryCompleteReliableTransition(
                    levelLoadTransitionOutbox, i, writer, "level-load"))
            {
                return false;
            }
            sendPending = true;
        }
        return CompleteDeferrableTransition(levelLoadTransitionOutbox,
            DeferredTransitionKind.LevelLoad, levelEpoch);
    }

    /// <summary>
    /// Combines the server's current levelEpoch with the round number, map id and seed of the
    /// pending client level load. The same frame is stored in LevelLoad deferrals.
    /// </summary>
    private PlayableOnlineLevelTransitionFrameV15 CurrentLevelTransitionFrame()
    {
        return new PlayableOnlineLevelTransitionFrameV15
        {
            Epoch = levelEpoch,
            RoundNumber = pendingClientLevelLoad.RoundNumber,
            MapId = pendingClientLevelLoad.MapId,
            RoundSeed = pendingClientLevelLoad.RoundSeed
        };
    }

    private bool TrySendRematchStateTransition(ref bool sendPending)
    {
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (!rematchStateTransitionOutbox.IsPending(i)) continue;
            if (!serverPeers[i].Connected)
            {
                rematchStateTransitionOutbox.RemovePair(i);
                continue;
            }
            if (!AcceptsRuntimeTraffic(serverPeers[i]) ||
                PeerStreamHeldApart(serverPeers[i]))
            {
                continue;
            }
            if (!TryBeginReliableTransition(
                    rematchStateTransitionOutbox, i, serverPeers[i].Connection,
                    "rematch-state", out var writer))
            {
                return false;
            }
            // The payload is the message byte, rematchEpoch and the current ready mask.
            writer.WriteByte((byte)ControlMessage.RematchState);
            writer.WriteUInt(rematchEpoch);
            writer.WriteByte(rematchReadyMask);
            if (!TryCompleteReliableTransition(
                    rematchStateTransitionOutbox, i, writer, "rematch-state"))
            {
                return false;
            }
            sendPending = true;
        }
        // A deferred RematchState keeps both the epoch and the ready mask, and a later deferral of
        // the same kind overwrites them in place.
        return CompleteDeferrableTransition(rematchStateTransitionOutbox,
            DeferredTransitionKind.RematchState, rematchEpoch);
    }

    /// <summary>
    /// Shared sender for transitions whose payload is one message byte plus one uint. The same
    /// value is stored as the deferral value, which DescribeStaleDeferredTransition later compares
    /// against the current epochs.
    /// </summary>
    private bool TrySendUIntTransition(
        PlayableOnlineReliableTransitionOutbox outbox,
        ControlMessage message,
        DeferredTransitionKind deferredKind,
        uint value, string label, ref bool sendPending)
    {
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (!outbox.IsPending(i)) continue;
            if (!serverPeers[i].Connected)
            {
                outbox.RemovePair(i);
                continue;
            }
            if (!AcceptsRuntimeTraffic(serverPeers[i]) ||
                PeerStreamHeldApart(serverPeers[i]))
            {
                continue;
            }
            if (!TryBeginReliableTransition(
                    outbox, i, serverPeers[i].Connection, label, out var writer))
            {
                return false;
            }
            writer.WriteByte((byte)message);
            writer.WriteUInt(value);
            if (!TryCompleteReliableTransition(outbox, i, writer, label))
            {
                return false;
            }
            sendPending = true;
        }
        return CompleteDeferrableTransition(outbox, deferredKind, value);
    }

    private bool TryBeginReliableTransition(
        PlayableOnlineReliableTransitionOutbox outbox, int pairIndex,
        NetworkConnection connection, string label,
        out DataStreamWriter writer)
    {
        // The transport status goes through the outbox, which turns it into a disposition for this
        // pair.
        int status = transport.BeginSendControlReliable(connection, out writer);
        var disposition = outbox.ObserveBegin(pairIndex, status);
        // RetryLater is counted and returns false so the caller stops and retries on a later call.
        if (disposition == PlayableOnlineSendDisposition.RetryLater)
        {
            RecordReliableTransitionDeferral(pairIndex, label, "begin", status);
            return false;
        }
        // A peer-scoped failure returns false only if it could be absorbed for that peer.
        // Otherwise it falls through to the throw below.
        if (disposition == PlayableOnlineSendDisposition.RecoverPeerScopedFailure &&
            TryAbsorbPeerScopedSendFailure(
                pairIndex, PlayableOnlineSendLane.ReliableTransition, "begin", status))
        {
            return false;
        }
        // Any disposition other than Accepted ends in an exception that names the label and the
        // transport status.
        if (disposition != PlayableOnlineSendDisposition.Accepted)
        {
            throw new InvalidOperationException(label + "-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
        }
        return true;
    }

    private bool TryCompleteReliableTransition(
        PlayableOnlineReliableTransitionOutbox outbox, int pairIndex,
        DataStreamWriter writer, string label)
    {
        // Failed writes mean the payload did not fit in the writer. The begun send is aborted
        // before throwing, so it is not left open.
        if (writer.HasFailedWrites)
        {
            transport.AbortSend(writer);
            throw new InvalidOperationException(label + "-writer-overflow");
        }
        int status = transport.EndSend(writer);
        // The end status is interpreted exactly like the begin status, with retry, absorb or
        // throw.
        var disposition = outbox.ObserveEnd(pairIndex, status);
        if (disposition == PlayableOnlineSendDisposition.RetryLater)
        {
            RecordReliableTransitionDeferral(pairIndex, label, "end", status);
            return false;
        }
        if (disposition == PlayableOnlineSendDisposition.RecoverPeerScopedFailure &&
            TryAbsorbPeerScopedSendFailure(
                pairIndex, PlayableOnlineSendLane.ReliableTransition, "end", status))
        {
            return false;
        }
        if (disposition != PlayableOnlineSendDisposition.Accepted)
        {
            throw new InvalidOperationException(label + "-end-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
        }
        return true;
    }

    private void RecordReliableTransitionDeferral(
        int pairIndex, string label, string stage, int status)
    {
        // Deferrals are always counted. The warning is only logged in verbose network mode.
        ReliableTransitionSendDeferrals++;
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_RELIABLE_TRANSITION_DEFERRED side=" +
                (isServer ? "server" : "client") + " slot=" + localSlot +
                " pairSlot=" + pairIndex + " transition=" + label + " stage=" + stage +
                " status=" + status + " retained=1");
        }
    }

    /// <summary>
    /// A peer is held apart only when it is connected and is paused, already has deferred
    /// transitions, or has a broken pause stream. Because any queued deferral holds a peer apart,
    /// later transitions also queue behind it instead of overtaking it.
    /// </summary>
    private static bool PeerStreamHeldApart(ServerPeer peer)
    {
        return peer != null && peer.Connected &&
            (peer.Presence == OnlineSeatPresence.InkhavenPaused ||
             peer.DeferredTransitionCount != 0 || peer.PauseStreamBroken);
    }

    private static string DeferredTransitionLabel(DeferredTransitionKind kind)
    {
        // RematchStart and any unlisted kind fall to the default label.
        switch (kind)
        {
            case DeferredTransitionKind.MatchAwards: return "match-awards-differe";
            case DeferredTransitionKind.LevelLoad: return "level-load-differe";
            case DeferredTransitionKind.RoundStart: return "round-start-differe";
            case DeferredTransitionKind.ReturnToLobby: return "return-lobby-differe";
            case DeferredTransitionKind.RematchState: return "rematch-state-differe";
            default: return "rematch-start-differe";
        }
    }

    private static bool HasDeferredTransition(
        ServerPeer peer, DeferredTransitionKind kind)
    {
        for (int i = 0; i < peer.DeferredTransitionCount; i++)
        {
            if (peer.DeferredTransitions[i].Kind == kind) return true;
        }
        return false;
    }

    /// <summary>
    /// Matches only a RoundStart deferral whose stored value is the given level epoch.
    /// </summary>
    private static bool HasDeferredRoundStart(ServerPeer peer, uint epoch)
    {
        for (int i = 0; i < peer.DeferredTransitionCount; i++)
        {
            if (peer.DeferredTransitions[i].Kind ==
                    DeferredTransitionKind.RoundStart &&
                peer.DeferredTransitions[i].Value == epoch)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finishes a transition for the peers still pending. If any pending peer is not held apart, it
    /// returns false so a live send can still happen. For example, mask 0b0110 with peer 1 paused
    /// and peer 2 normal returns false. After peer 2 is sent, mask 0b0010 defers peer 1 and returns
    /// true.
    /// </summary>
    private bool CompleteDeferrableTransition(
        PlayableOnlineReliableTransitionOutbox outbox,
        DeferredTransitionKind kind, uint value)
    {
        uint pending = outbox.PendingPairMask;
        if (pending == 0u) return true;
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (((int)pending & (1 << i)) != 0 &&
                !PeerStreamHeldApart(serverPeers[i]))
            {
                return false;
            }
        }
        // Each remaining pair leaves the outbox before it is queued, so the transition is never
        // both pending and deferred.
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (((int)pending & (1 << i)) == 0) continue;
            outbox.RemovePair(i);
            DeferTransitionForPeer(serverPeers[i], kind, value);
        }
        return true;
    }

    /// <summary>
    /// Queues a transition on the peer and ignores null, disconnected or already broken peers. A
    /// second RematchState is merged into the existing entry. A second deferral of any other kind,
    /// or a full array, breaks the peer's stream instead.
    /// </summary>
    private void DeferTransitionForPeer(
        ServerPeer peer, DeferredTransitionKind kind, uint value)
    {
        if (peer == null || !peer.Connected || peer.PauseStreamBroken) return;
        for (int i = 0; i < peer.DeferredTransitionCount; i++)
        {
            if (peer.DeferredTransitions[i].Kind != kind) continue;
            if (kind == DeferredTransitionKind.RematchState)
            {
                peer.DeferredTransitions[i].Value = value;
                peer.DeferredTransitions[i].ReadyMask = rematchReadyMask;
                return;
            }
            BreakPausedStream(peer, "transition-differee-en-double kind=" + kind);
            return;
        }
        if (peer.DeferredTransitionCount >= peer.DeferredTransitions.Length)
        {
            BreakPausedStream(peer, "registre-des-transitions-differees-plein kind=" + kind);
            return;
        }
        // The watermark is the latest critical event id at deferral time. The flush holds this
        // entry until critical events up to that id have left the peer's queue. ReadyMask is
        // filled only for RematchState and Level only for LevelLoad.
        var transition = new DeferredTransition
        {
            Kind = kind,
            Watermark = latestCriticalEventId,
            Value = value,
            ReadyMask = kind == DeferredTransitionKind.RematchState ?
                rematchReadyMask : (byte)0,
            Level = kind == DeferredTransitionKind.LevelLoad ?
                CurrentLevelTransitionFrame() :
                default(PlayableOnlineLevelTransitionFrameV15)
        };
        peer.DeferredTransitions[peer.DeferredTransitionCount++] = transition;
        ServerTransitionsDeferred++;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_TRANSITION_DEFERRED slot=" + peer.Slot +
            " kind=" + kind + " value=" + value +
            " watermark=" + transition.Watermark + " presence=" +
            OnlineSeatPresencePolicy.Label(peer.Presence) + " pendingCritical=" +
            peer.CriticalEvents.Count + " deferred=" + peer.DeferredTransitionCount +
            " others=sans-attente");
    }

    /// <summary>
    /// Breaks the stream once per peer, with PauseStreamBroken as the guard. The steps run in
    /// order: excuse the seat from the current level barrier, drop its deferred queue, remove it
    /// from the outboxes, then drop its pending critical events. A paused peer keeps its seat. Any
    /// other peer is asked to fail closed.
    /// </summary>
    private void BreakPausedStream(ServerPeer peer, string reason)
    {
        if (peer == null || !peer.Connected || peer.PauseStreamBroken) return;
        peer.PauseStreamBroken = true;
        ExcuseSeatFromCurrentLevelBarrier(peer);
        ClearDeferredServerTransitions(peer);
        RemovePairFromServerTransitionOutboxes(peer.Slot);
        int droppedCritical = peer.CriticalEvents.DropPendingForAbsence();
        PauseStreamsBroken++;
        bool paused = peer.Presence == OnlineSeatPresence.InkhavenPaused;
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PAUSE_STREAM_BROKEN slot=" +
            peer.Slot + " reason=" + reason + " presence=" +
            OnlineSeatPresencePolicy.Label(peer.Presence) +
            " droppedCritical=" + droppedCritical + " action=" +
            (paused ? "siege-garde-en-pause-reprise-vaut-absence" : "absence"));
        if (!paused)
        {
            RequestFailClosedPeer(peer, "flux-de-rattrapage-rompu " + reason);
        }
    }

    // Un flux rompu ne garde aucun état remplacé : les transitions pairées
    // restantes ne pourraient plus sortir ensemble et inventeraient un faux état
    // global si un slot rentrait plus tard.
    private static void ClearDeferredServerTransitions(ServerPeer peer)
    {
        // Entries are reset to default before the count is zeroed, so no stale frame stays in the
        // array.
        for (int i = 0; i < peer.DeferredTransitionCount; i++)
        {
            peer.DeferredTransitions[i] = default;
        }
        peer.DeferredTransitionCount = 0;
        // RemovePair is only called for slots 0 to 31, matching a 32-bit pair mask.
        if (peer.Slot >= 0 && peer.Slot < 32)
        {
            peer.DeferredTransitionOutbox.RemovePair(peer.Slot);
        }
    }

    /// <summary>
    /// A peer that still holds a deferred LevelLoad or RoundStart when this runs is broken, not
    /// given a second round boundary.
    /// </summary>
    private void BreakStreamsBehindLevelLoad()
    {
        for (int i = 0; i < serverPeers.Length; i++)
        {
            var peer = serverPeers[i];
            if (peer == null || !peer.Connected || peer.PauseStreamBroken) continue;
            if (HasDeferredTransition(peer, DeferredTransitionKind.LevelLoad) ||
                HasDeferredTransition(peer, DeferredTransitionKind.RoundStart))
            {
                BreakPausedStream(peer,
                    "deux-frontieres-de-manche-manquees levelEpoch=" + levelEpoch);
            }
        }
    }

    /// <summary>
    /// Returns the slots, limited to 0–7 for the byte mask, that the level barrier should not wait
    /// for. Peers that loaded the epoch are never in it. Paused peers, broken streams, seats
    /// excused for this epoch and seats holding a deferred RoundStart for it are included. With
    /// epoch 0 the loaded and excused-epoch checks are skipped.
    /// </summary>
    private byte SeatsExcusedFromLevelBarrier(uint epoch)
    {
        byte excused = 0;
        if (serverPeers == null) return excused;
        for (int i = 0; i < serverPeers.Length; i++)
        {
            var peer = serverPeers[i];
            if (peer == null || !peer.Connected || peer.Slot < 0 || peer.Slot >= 8)
            {
                continue;
            }
            if (epoch != 0u && peer.LoadedLevelEpoch == epoch) continue;
            if (peer.Presence == OnlineSeatPresence.InkhavenPaused ||
                peer.PauseStreamBroken ||
                (epoch != 0u && peer.LevelBarrierExcusedEpoch == epoch) ||
                HasDeferredRoundStart(peer, epoch))
            {
                excused |= (byte)(1 << peer.Slot);
            }
        }
        return excused;
    }

    private void ExcuseSeatFromCurrentLevelBarrier(ServerPeer peer)
    {
        // The excuse is only recorded while a level epoch is active and the peer has not loaded
        // it.
        if (peer != null && levelEpoch != 0u && peer.LoadedLevelEpoch != levelEpoch)
        {
            peer.LevelBarrierExcusedEpoch = levelEpoch;
        }
    }

    /// <summary>
    /// For pending round-start pairs whose peer has not loaded epoch, excused or held-apart seats
    /// are removed from the outbox and given a deferred RoundStart. The returned mask lists those
    /// slots, and the others are sent without waiting.
    /// </summary>
    private byte DeferRoundStartForUnloadedHeldApartSeats(uint epoch)
    {
        byte deferred = 0;
        byte excused = SeatsExcusedFromLevelBarrier(epoch);
        for (int i = 0; i < serverPeers.Length; i++)
        {
            var peer = serverPeers[i];
            if (!roundStartTransitionOutbox.IsPending(i) ||
                peer.LoadedLevelEpoch == epoch || peer.Slot < 0 || peer.Slot >= 8)
            {
                continue;
            }
            if ((excused & (1 << peer.Slot)) != 0 || PeerStreamHeldApart(peer))
            {
                roundStartTransitionOutbox.RemovePair(i);
                DeferTransitionForPeer(peer, DeferredTransitionKind.RoundStart, epoch);
                deferred |= (byte)(1 << peer.Slot);
            }
        }
        if (deferred != 0)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_START_WITHOUT_PAUSED_SEATS epoch=" +
                epoch + " deferredMask=" + deferred + " connectedMask=" +
                UnvalidatedConnectedSlotMask() + " loadedMask=" +
                LevelLoadedMask(epoch) + " others=sans-attente");
        }
        return deferred;
    }

    /// <summary>
    /// Unlike the held-apart variant, this defers round start for every connected pending seat that
    /// has not loaded epoch, whatever its presence. It marks each one excused for that epoch so the
    /// barrier does not wait on it.
    /// </summary>
    private byte DeferRoundStartForUnloadedArmedSeats(uint epoch)
    {
        byte deferred = 0;
        for (int i = 0; i < serverPeers.Length; i++)
        {
            var peer = serverPeers[i];
            if (!roundStartTransitionOutbox.IsPending(i) || !peer.Connected ||
                peer.LoadedLevelEpoch == epoch || peer.Slot < 0 || peer.Slot >= 8)
            {
                continue;
            }
            roundStartTransitionOutbox.RemovePair(i);
            peer.LevelBarrierExcusedEpoch = epoch;
            DeferTransitionForPeer(peer, DeferredTransitionKind.RoundStart, epoch);
            deferred |= (byte)(1 << peer.Slot);
        }
        return deferred;
    }

    /// <summary>
    /// Returns a reason when the deferred entry no longer matches current state, or null when it is
    /// still valid. LevelLoad and RoundStart are compared with levelEpoch, and the three rematch
    /// kinds with rematchEpoch. MatchAwards becomes stale once the awards were cleared to
    /// MatchEventId 0, as PrepareRematchSimulation does.
    /// </summary>
    private string DescribeStaleDeferredTransition(in DeferredTransition next)
    {
        switch (next.Kind)
        {
            case DeferredTransitionKind.LevelLoad:
                if (next.Level.Epoch != levelEpoch)
                {
                    return "niveau-differe-perime epoch=" + next.Level.Epoch +
                        " levelEpoch=" + levelEpoch;
                }
                return null;
            case DeferredTransitionKind.RoundStart:
                if (next.Value != levelEpoch)
                {
                    return "roundstart-differe-perime epoch=" + next.Value +
                        " levelEpoch=" + levelEpoch;
                }
                return null;
            case DeferredTransitionKind.ReturnToLobby:
            case DeferredTransitionKind.RematchState:
            case DeferredTransitionKind.RematchStart:
                if (next.Value != rematchEpoch)
                {
                    return "revanche-differee-perimee epoch=" + next.Value +
                        " rematchEpoch=" + rematchEpoch;
                }
                return null;
            default:
                if (serverMatchAwards.MatchEventId == 0u)
                {
                    return "verdict-differe-perime";
                }
                return null;
        }
    }

    private void FlushDeferredServerTransitions(ref bool sendPending)
    {
        // Runs only on the server with a created transport, and not after a departure was
        // announced.
        if (!isServer || serverPeers == null || peerDepartureAnnounced ||
            transport == null || !transport.IsCreated) return;
        // Each peer sends at most its head deferral per call, which keeps the queue in FIFO order.
        for (int i = 0; i < serverPeers.Length; i++)
        {
            var peer = serverPeers[i];
            if (peer == null || peer.DeferredTransitionCount == 0 ||
                !peer.Connected || peer.PauseStreamBroken ||
                peer.Presence == OnlineSeatPresence.InkhavenPaused ||
                IsPeerFailClosePending(peer.Slot) ||
                !AcceptsRuntimeTraffic(peer))
            {
                continue;
            }
            var next = peer.DeferredTransitions[0];
            PlayableOnlineEventFrame pending = default;
            // Waits while the peeked critical event is at or below the watermark. For example,
            // with watermark 40 a queued event 38 blocks the flush, while 41 lets it proceed.
            if (peer.CriticalEvents.TryPeek(out pending) &&
                pending.EventId <= next.Watermark)
            {
                continue;
            }
            // A stale head cannot be sent in order, so the whole stream is broken rather than
            // skipped.
            var stale = DescribeStaleDeferredTransition(next);
            if (stale != null)
            {
                BreakPausedStream(peer, stale);
                continue;
            }
            // A deferred round start waits until the peer has loaded that level epoch.
            if (next.Kind == DeferredTransitionKind.RoundStart &&
                peer.LoadedLevelEpoch != next.Value)
            {
                continue;
            }
            // A failed send leaves the entry at the head for the next call.
            if (!TrySendDeferredTransition(peer, next)) continue;
            // Shifting down keeps the order. The vacated last cell is reset to default.
            for (int shift = 1; shift < peer.DeferredTransitionCount; shift++)
            {
                peer.DeferredTransitions[shift - 1] = peer.DeferredTransitions[shift];
            }
            peer.DeferredTransitionCount--;
            peer.DeferredTransitions[peer.DeferredTransitionCount] = default;
            ServerDeferredTransitionsSent++;
            sendPending = true;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_TRANSITION_DEFERRED_SENT slot=" +
                peer.Slot + " kind=" + next.Kind + " value=" + next.Value +
                " watermark=" + next.Watermark + " presence=" +
                OnlineSeatPresencePolicy.Label(peer.Presence) + " remaining=" +
                peer.DeferredTransitionCount);
        }
    }
}
