/*
 * Sends server-to-client deferred transitions through reliable outboxes, and sends small control
 * messages (pongs, heartbeat acks, client capabilities) on the heartbeat lane. On that lane,
 * backpressure either drops the message, defers closing only the target peer, or throws. Each
 * heartbeat-lane send follows the same path: begin the send, classify the status with
 * PlayableOnlineBackpressurePolicy, write the payload, then classify the end status the same way
 * in TryCompleteBestEffortSend. Peer faults found mid-send are only marked in
 * pendingPeerFailureMask and pendingPeerFailureReasons; DrainDeferredPeerFailures later runs
 * FailClosedPeer for each marked slot. FailClosedPeer tears down the peer and chooses between
 * waiting for rejoin, ending the match and queueing a bot takeover. TryApplyPendingBotTakeovers
 * consumes those queued masks, initialises bot seats, announces each takeover once and finishes a
 * single-human match.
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
    /// Writes one deferred transition to a server peer through that peer's own
    /// DeferredTransitionOutbox. Returns false without writing when the peer is disconnected or
    /// refuses runtime traffic, or when the reliable begin does not succeed. The payload layout is
    /// chosen by next.Kind.
    /// </summary>
    private bool TrySendDeferredTransition(
        ServerPeer peer,
        in DeferredTransition next)
    {
        if (!peer.Connected || !AcceptsRuntimeTraffic(peer))
        {
            return false;
        }

        var outbox = peer.DeferredTransitionOutbox;
        int pairSlot = peer.Slot;
        var label = DeferredTransitionLabel(next.Kind);
        // Arms the outbox with this peer's single bit before the begin is attempted, e.g. slot 2
        // gives 1u << 2 = 4.
        outbox.Arm(1u << pairSlot);
        DataStreamWriter writer;
        if (!TryBeginReliableTransition(
                outbox,
                pairSlot,
                peer.Connection,
                label,
                out writer))
        {
            return false;
        }

        // RoundStart, ReturnToLobby, RematchState and RematchStart write a control byte followed
        // by next.Value, and RematchState adds ReadyMask as one more byte. MatchAwards and
        // LevelLoad delegate to their wire writers, and MatchAwards reads serverMatchAwards rather
        // than a field of next.
        switch (next.Kind)
        {
            case DeferredTransitionKind.MatchAwards:
                PlayableOnlineMatchAwardWireV19.Write(ref writer, ref serverMatchAwards);
                break;
            case DeferredTransitionKind.LevelLoad:
                PlayableOnlineLevelTransitionWireV15.Write(ref writer, in next.Level);
                break;
            case DeferredTransitionKind.RoundStart:
                writer.WriteByte((byte)ControlMessage.RoundStart);
                writer.WriteUInt(next.Value);
                break;
            case DeferredTransitionKind.ReturnToLobby:
                writer.WriteByte((byte)ControlMessage.ReturnToLobby);
                writer.WriteUInt(next.Value);
                break;
            case DeferredTransitionKind.RematchState:
                writer.WriteByte((byte)ControlMessage.RematchState);
                writer.WriteUInt(next.Value);
                writer.WriteByte(next.ReadyMask);
                break;
            case DeferredTransitionKind.RematchStart:
                writer.WriteByte((byte)ControlMessage.RematchStart);
                writer.WriteUInt(next.Value);
                break;
            default:
                // An unknown kind abandons the started send, breaks the peer's paused stream with
                // the kind in the reason, and returns false.
                transport.AbortSend(writer);
                BreakPausedStream(peer, $"genre-de-transition-differee-inconnu kind={next.Kind}");
                return false;
        }

        // Completion uses the same outbox, slot and label that began the send.
        return TryCompleteReliableTransition(
            outbox,
            pairSlot,
            writer,
            label);
    }

    /// <summary>
    /// Sends a one-byte control message followed by a 32-bit sequence on the heartbeat lane. A
    /// begin status resolved as Drop is counted as a backpressure drop and returns false. A
    /// peer-scoped status on the server defers closing the peer at pairSlot and returns false. Any
    /// other non-Proceed result throws with the label.
    /// </summary>
    private bool TrySendBestEffortControl(
        NetworkConnection connection,
        ControlMessage message,
        uint sequence,
        PlayableOnlinePeerTelemetry? telemetry,
        int pairSlot,
        string label)
    {
        DataStreamWriter writer = default;
        int status = transport.BeginSendControlReliable(connection, out writer);
        var disposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.ControlHeartbeat, status);
        if (disposition == PlayableOnlineSendDisposition.Drop)
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat, telemetry,
                "begin", status, pairSlot);
            return false;
        }
        // The absorb helper returns false on a client or for an out-of-range slot; execution then
        // falls through to the throw below.
        if (disposition == PlayableOnlineSendDisposition.FailAbsentPeerOrTransientBacklog &&
            TryAbsorbPeerScopedSendFailure(
                pairSlot, PlayableOnlineSendLane.ControlHeartbeat, "begin", status))
        {
            return false;
        }
        // Reaching this throw means the status was neither droppable nor absorbable as a
        // peer-scoped fault.
        if (disposition != PlayableOnlineSendDisposition.Proceed)
        {
            throw new InvalidOperationException(
                label + "-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
        }

        // The payload is five bytes: the message byte, then the sequence.
        writer.WriteByte((byte)message);
        writer.WriteUInt(sequence);
        int endStatus;
        if (!TryCompleteBestEffortSend(
                writer,
                PlayableOnlineSendLane.ControlHeartbeat,
                label,
                pairSlot,
                out endStatus))
        {
            // TryCompleteBestEffortSend returns false both for a Drop and for an absorbed
            // peer-scoped failure, so both end outcomes are counted here as a drop. The helper
            // itself has no telemetry to record with.
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat,
                telemetry, "end", endStatus, pairSlot);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Server heartbeat acknowledgement: a HeartbeatAckV15 byte, the echoed sequence, then the
    /// quality feedback block. Backpressure outcomes match TrySendBestEffortControl, but the labels
    /// are fixed.
    /// </summary>
    private bool TrySendBestEffortQualityFeedback(
        NetworkConnection connection,
        uint sequence,
        in PlayableOnlineQualityFeedbackV15 qualityFeedback,
        PlayableOnlinePeerTelemetry? telemetry,
        int pairSlot)
    {
        DataStreamWriter writer = default;
        int status = transport.BeginSendControlReliable(connection, out writer);
        var disposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.ControlHeartbeat, status);
        if (disposition == PlayableOnlineSendDisposition.Drop)
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat, telemetry,
                "begin", status, pairSlot);
            return false;
        }
        if (disposition == PlayableOnlineSendDisposition.FailAbsentPeerOrTransientBacklog &&
            TryAbsorbPeerScopedSendFailure(
                pairSlot, PlayableOnlineSendLane.ControlHeartbeat, "begin", status))
        {
            return false;
        }
        if (disposition != PlayableOnlineSendDisposition.Proceed)
        {
            throw new InvalidOperationException(
                "server-heartbeat-ack-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
        }

        writer.WriteByte((byte)ControlMessage.HeartbeatAckV15);
        writer.WriteUInt(sequence);
        PlayableOnlineQualityFeedbackWireV15.Write(ref writer, in qualityFeedback);
        int endStatus;
        if (!TryCompleteBestEffortSend(
                writer,
                PlayableOnlineSendLane.ControlHeartbeat,
                "server-heartbeat-ack",
                pairSlot,
                out endStatus))
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat,
                telemetry, "end", endStatus, pairSlot);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Client-side send of the capability bits to serverConnection, using localSlot and
    /// clientTelemetry. Because the absorb helper returns false when not on the server, a
    /// peer-scoped status at begin or at end throws here instead of being absorbed.
    /// </summary>
    private bool TrySendClientCapabilities()
    {
        DataStreamWriter writer = default;
        int status = transport.BeginSendControlReliable(serverConnection, out writer);
        var disposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.ControlHeartbeat, status);
        if (disposition == PlayableOnlineSendDisposition.Drop)
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat, clientTelemetry,
                "begin", status, localSlot);
            return false;
        }
        if (disposition == PlayableOnlineSendDisposition.FailAbsentPeerOrTransientBacklog &&
            TryAbsorbPeerScopedSendFailure(
                localSlot, PlayableOnlineSendLane.ControlHeartbeat, "begin", status))
        {
            return false;
        }
        if (disposition != PlayableOnlineSendDisposition.Proceed)
        {
            throw new InvalidOperationException(
                "client-capabilities-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
        }

        ClientCapabilitiesWireV28.Write(ref writer, clientCapabilities);
        int endStatus;
        if (!TryCompleteBestEffortSend(
                writer,
                PlayableOnlineSendLane.ControlHeartbeat,
                "client-capabilities",
                localSlot,
                out endStatus))
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat,
                clientTelemetry, "end", endStatus, localSlot);
            return false;
        }

        // Logged only after a successful end, with the mask in uppercase hex; e.g. a value of 10
        // prints caps=0xA.
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_CLIENT_CAPABILITIES_SENT slot=" + localSlot +
            " caps=0x" + clientCapabilities.ToString(
                "X", CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Lobby reply made of a Pong byte and the echoed sequence, with the same backpressure outcomes
    /// as the other heartbeat-lane sends.
    /// </summary>
    private bool TrySendBestEffortLobbyPong(
        NetworkConnection connection,
        uint sequence,
        PlayableOnlinePeerTelemetry? telemetry,
        int pairSlot)
    {
        DataStreamWriter writer = default;
        int status = transport.BeginSendControlReliable(connection, out writer);
        var disposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.ControlHeartbeat, status);
        if (disposition == PlayableOnlineSendDisposition.Drop)
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat, telemetry,
                "begin", status, pairSlot);
            return false;
        }
        if (disposition == PlayableOnlineSendDisposition.FailAbsentPeerOrTransientBacklog &&
            TryAbsorbPeerScopedSendFailure(
                pairSlot, PlayableOnlineSendLane.ControlHeartbeat, "begin", status))
        {
            return false;
        }
        if (disposition != PlayableOnlineSendDisposition.Proceed)
        {
            throw new InvalidOperationException(
                "lobby-pong-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status));
        }

        writer.WriteByte((byte)ControlMessage.Pong);
        writer.WriteUInt(sequence);
        int endStatus;
        if (!TryCompleteBestEffortSend(
                writer,
                PlayableOnlineSendLane.ControlHeartbeat,
                "lobby-pong",
                pairSlot,
                out endStatus))
        {
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.ControlHeartbeat,
                telemetry, "end", endStatus, pairSlot);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Finishes a started send and classifies its end status. A writer with failed writes is
    /// aborted and throws label-writer-overflow, so a truncated payload never reaches EndSend.
    /// Otherwise this returns false for a drop or an absorbed peer-scoped failure and throws for
    /// any other non-Proceed result. endResult holds the EndSend status so callers can log it.
    /// </summary>
    private bool TryCompleteBestEffortSend(
        DataStreamWriter writer,
        PlayableOnlineSendLane lane,
        string label,
        int pairSlot,
        out int endResult)
    {
        endResult = 0;
        if (writer.HasFailedWrites)
        {
            transport.AbortSend(writer);
            throw new InvalidOperationException(label + "-writer-overflow");
        }

        endResult = transport.EndSend(writer);
        var disposition = PlayableOnlineBackpressurePolicy.ResolveEnd(lane, endResult);
        if (disposition == PlayableOnlineSendDisposition.Drop)
        {
            return false;
        }
        if (disposition == PlayableOnlineSendDisposition.FailAbsentPeerOrTransientBacklog &&
            TryAbsorbPeerScopedSendFailure(pairSlot, lane, "end", endResult))
        {
            return false;
        }
        if (disposition != PlayableOnlineSendDisposition.Proceed)
        {
            throw new InvalidOperationException(
                label + "-end-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(endResult));
        }

        return true;
    }

    /// <summary>
    /// Counts a drop in the counter for the given lane, notifies the telemetry if present, and logs
    /// only when verbose network logging is on. Lanes other than the three tested increment no
    /// counter.
    /// </summary>
    private void RecordBestEffortBackpressureDrop(
        PlayableOnlineSendLane lane,
        PlayableOnlinePeerTelemetry? telemetry,
        string stage,
        int status,
        int pairSlot)
    {
        if (lane == PlayableOnlineSendLane.InputCommand)
        {
            CommandBackpressureDrops++;
        }
        else if (lane == PlayableOnlineSendLane.SimulationSnapshot)
        {
            SnapshotBackpressureDrops++;
        }
        else if (lane == PlayableOnlineSendLane.ControlHeartbeat)
        {
            HeartbeatBackpressureDrops++;
        }

        telemetry?.ObserveBackpressureDrop(lane);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.LogWarning(
                "[SOLVEDEXNet] PLAYABLE_BEST_EFFORT_BACKPRESSURE_DROP side=" +
                (isServer ? "server" : "client") + " slot=" + localSlot +
                " pairSlot=" + pairSlot + " lane=" + lane + " stage=" + stage +
                " status=" + status + " outcome=drop-coalesce-latest");
        }
    }

    /// <summary>
    /// Runs only on the server, with at least two actors and a live GameManager. It makes four
    /// passes: apply pending bot or persona takeovers, run pending bot-seat inits, announce each
    /// applied bot takeover once from round 1 on, and finish a single-human match when every
    /// condition holds.
    /// </summary>
    private void TryApplyPendingBotTakeovers()
    {
        if (!isServer || ActorCount < 2 || !Singleton<GameManager>.InstanceExists)
        {
            return;
        }

        GameManager mgr = Singleton<GameManager>.Instance;
        byte deferredInitMask = 0;
        for (int botSlot = 0; botSlot < ActorCount; botSlot++)
        {
            // Seats map onto the bits of a byte mask; e.g. seat 3 gives 0x08.
            byte seatBit = (byte)(1 << botSlot);
            bool personaDue =
                (pendingPersonaTakeoverMask & seatBit) != 0;
            // A seat with neither a pending bot takeover nor a pending persona takeover is
            // skipped.
            if ((pendingBotTakeoverMask & seatBit) == 0 && !personaDue)
            {
                continue;
            }

            bool initNow;
            // If the GameManager refuses the takeover, both pending bits stay set and the seat is
            // retried on the next call.
            if (!mgr.TryTakeOverPlayableOnlineSeatWithMediumBot(botSlot, out initNow))
            {
                continue;
            }
            if (personaDue)
            {
                ApplyPersonaSeatProfile(mgr, botSlot);
            }
            // A seat armed during this call is also recorded in deferredInitMask, which the init
            // log below prints as deferred=0; a seat armed in an earlier call prints deferred=1.
            if (initNow)
            {
                pendingBotSeatInitMask = OnlineSessionPolicy.ArmBotSeatInit(
                    ActorCount, botSlot, pendingBotSeatInitMask);
                deferredInitMask |= seatBit;
            }
            // The ledger must exist once a takeover has succeeded. A missing ledger throws after
            // the GameManager already took the seat, and the pending bits stay set.
            if ((object)seatAckPublicationLedger == null)
            {
                throw new InvalidOperationException(
                    "seat-ack-publication-ledger-missing");
            }
            seatAckPublicationLedger.ObserveBotControlled(botSlot);
            // Clears only the bot-takeover bit. A persona seat therefore ends up in
            // appliedPersonaSeatMask but never in appliedBotTakeoverMask, which keeps it out of
            // the BotControlled announcement pass.
            pendingBotTakeoverMask = (byte)(pendingBotTakeoverMask & ~seatBit);
            if (personaDue)
            {
                if (personaSeatProfiles != null &&
                    personaSeatProfiles[botSlot].IsDefined)
                {
                    // A persona with a defined profile gets an input clock seeded from its profile
                    // seed and the current serverTick.
                    seatAckPublicationLedger.UsePersonaInputClock(
                        botSlot,
                        new PersonaInputClock(
                            personaSeatProfiles[botSlot].Seed,
                            serverTick));
                }

                pendingPersonaTakeoverMask =
                    (byte)(pendingPersonaTakeoverMask & ~seatBit);
                appliedPersonaSeatMask |= seatBit;
                ArmerLEmoteDuFauxProfil(botSlot);
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_PERSONA_SEAT_APPLIED seat=" + botSlot +
                    " level=" + BotSeatProfile.LevelToken(
                        personaSeatProfiles[botSlot].Level) +
                    " brain=" + ((object)botBrainDriver != null && botBrainDriver.HasBrain(botSlot)
                        ? "server-tick"
                        : "absent") +
                    " announced=never authority=server-only");
            }
            else
            {
                // An ordinary takeover is marked applied so the announcement pass can publish it,
                // and the network recorder, if present, notes the takeover for that seat.
                appliedBotTakeoverMask |= seatBit;
                serverNetworkRecorder?.Peer(botSlot)?.ObserveBotTakeover();
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_BOT_TAKEOVER_APPLIED botSlot=" + botSlot +
                    " difficulty=medium authority=server-only");
            }
        }

        // Once the match has ended, any bot-seat init still pending is dropped instead of applied.
        if (matchEndedObserved || singleHumanMatchFinished)
        {
            pendingBotSeatInitMask = 0;
        }

        for (int botSlot = 0; botSlot < ActorCount; botSlot++)
        {
            if (!OnlineSessionPolicy.IsBotSeatInitPending(pendingBotSeatInitMask, botSlot))
            {
                continue;
            }

            // An init that fails stays pending and is retried on the next call.
            if (mgr.TryInitPlayableOnlineBotSeat(botSlot))
            {
                pendingBotSeatInitMask = OnlineSessionPolicy.CompleteBotSeatInit(
                    pendingBotSeatInitMask, botSlot);
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_BOT_SEAT_INIT_APPLIED botSlot=" + botSlot +
                    " deferred=" + ((deferredInitMask >> botSlot & 1) != 0 ? 0 : 1) +
                    " gameState=" + mgr.gameState +
                    " roundNumber=" + mgr.roundNumber);
            }
        }

        // Announcements wait until roundNumber reaches 1, so a takeover applied earlier stays
        // unannounced until then. The announced mask limits each seat to one BotControlled event.
        if (mgr.roundNumber >= 1)
        {
            for (int botSlot = 0; botSlot < ActorCount; botSlot++)
            {
                byte seatBit = (byte)(1 << botSlot);
                if ((appliedBotTakeoverMask & seatBit) != 0 &&
                    (announcedBotTakeoverMask & seatBit) == 0)
                {
                    PlayableOnlineMatchFrame botMatchFrame = CaptureMatchFrame(mgr);
                    // The event carries the seat together with a freshly captured match frame.
                    PlayableOnlineEventFrame botEvent = AppendServerEvent(
                        PlayableOnlineEventType.BotControlled,
                        0u,
                        botSlot,
                        -1,
                        0u,
                        botMatchFrame,
                        0);
                    announcedBotTakeoverMask |= seatBit;
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_BOT_CONTROLLED_SERVER botSlot=" + botSlot +
                        " eventId=" + botEvent.EventId +
                        " round=" + botEvent.RoundNumber +
                        " reliable=1 exactOnce=1");
                }
            }
        }

        // Finishing needs all of the following: the game is, or just was, Playing; a winner seat
        // is pending; no bot takeover is still pending; and the announced mask equals
        // botControlledMask exactly. Only then is the GameManager asked to finish. If it declines,
        // the pending winner stays and the check repeats on the next call.
        if ((mgr.gameState == GameManager.GameState.Playing ||
            previousGameState == GameManager.GameState.Playing) &&
            pendingSingleHumanWinnerSlot >= 0 &&
            pendingBotTakeoverMask == 0 &&
            announcedBotTakeoverMask == botControlledMask &&
            mgr.TryFinishPlayableOnlineForSingleHumanFromServerRuntime(
                pendingSingleHumanWinnerSlot))
        {
            // MatchEnded is appended at most once; if it was already observed, only the finish
            // flag and the log below run.
            if (!matchEndedObserved)
            {
                // The pending seat is converted to a row id and back to a wire seat. When that
                // conversion gives a negative seat, the pending seat is used instead.
                int singleHumanWinnerRowId =
                    ResolveRowIdForSeat(mgr, pendingSingleHumanWinnerSlot);
                int singleHumanWinnerSeat = ResolveWinnerSeatForWire(
                    mgr,
                    singleHumanWinnerRowId);
                if (singleHumanWinnerSeat < 0)
                {
                    singleHumanWinnerSeat = pendingSingleHumanWinnerSlot;
                }
                PlayableOnlineMatchFrame singleHumanMatchFrame =
                    CaptureMatchFrame(mgr);
                // On disagreement, matchWinners is rewritten to hold only the expected row id and
                // the frame is recaptured. A remaining mismatch is logged, and the event is still
                // sent with the expected seat.
                if (singleHumanMatchFrame.WinnerSlot != singleHumanWinnerSeat)
                {
                    Debug.LogError(
                        "[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_WINNER_DISAGREEMENT" +
                        " winnerSlotFromMatchWinners=" + singleHumanMatchFrame.WinnerSlot +
                        " pendingSingleHumanWinnerSlot=" +
                        pendingSingleHumanWinnerSlot +
                        " pendingWinnerRowId=" +
                        singleHumanWinnerRowId +
                        " expectedWinnerSeat=" + singleHumanWinnerSeat +
                        " matchWinnersCount=" +
                        (mgr.matchWinners != null
                            ? mgr.matchWinners.Count
                            : -1) +
                        " departedSlot=" + singleHumanTerminalDepartedSlot +
                        " gameState=" + mgr.gameState +
                        " verdict=recalculated" +
                        " session=continuing");
                    if (mgr.matchWinners != null)
                    {
                        mgr.matchWinners.Clear();
                        mgr.matchWinners.Add(singleHumanWinnerRowId);
                        singleHumanMatchFrame = CaptureMatchFrame(mgr);
                    }
                    if (singleHumanMatchFrame.WinnerSlot != singleHumanWinnerSeat)
                    {
                        Debug.LogError(
                            "[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_WINNER_UNRECOVERED" +
                            " winnerSlotFromMatchWinners=" +
                            singleHumanMatchFrame.WinnerSlot +
                            " pendingSingleHumanWinnerSlot=" +
                            pendingSingleHumanWinnerSlot +
                            " expectedWinnerSeat=" + singleHumanWinnerSeat +
                            " verdict=degraded" +
                            " session=continuing");
                    }
                }
                matchEndedObserved = true;
                AppendServerEvent(
                    PlayableOnlineEventType.MatchEnded,
                    0u,
                    singleHumanWinnerSeat,
                    -1,
                    0u,
                    singleHumanMatchFrame,
                    0);
            }
            // The finish flag also makes later calls drop pending bot-seat inits, and resetting
            // the winner to -1 stops this block from running again.
            singleHumanMatchFinished = true;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_MATCH_FINISH" +
                " winnerSlot=" +
                pendingSingleHumanWinnerSlot +
                " bots=" + OnlineSessionPolicy.CountOccupiedSlots(botControlledMask));
            pendingSingleHumanWinnerSlot = -1;
        }
    }

    /// <summary>
    /// La partie est-elle déjà tranchée localement (vainqueur fixé, MatchEnded servi) ?
    /// </summary>
    private bool MatchAlreadyDecidedForDeparture()
    {
        if (matchEndedObserved)
        {
            return true;
        }
        // Without a GameManager, the match counts as undecided unless MatchEnded was already
        // observed.
        GameManager g = Singleton<GameManager>.InstanceExists
            ? Singleton<GameManager>.Instance
            : null;
        // Table de fin dressée : un seul gagnant retenu, partie ni en cours ni en pause.
        return g != null &&
               g.matchWinners != null &&
               g.matchWinners.Count == 1 &&
               g.gameState != GameManager.GameState.Playing &&
               g.gameState != GameManager.GameState.Paused;
    }

    /// <summary>
    /// Counts every peer-scoped failure request, including repeats for a peer that is already
    /// marked, but logs only when the peer is newly marked. The actual close happens later in
    /// DrainDeferredPeerFailures. The peer still counts as connected here, hence the minus one in
    /// the survivors count.
    /// </summary>
    private void RequestFailClosedPeer(
        ServerPeer peer,
        string reason)
    {
        PeerScopedSendFailures++;
        if (!TryMarkPeerFailClosePending(peer, reason))
        {
            return;
        }
        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_PEER_SEND_FAILED" +
            " slot=" + peer.Slot +
            " reason=" + reason +
            " action=fail-close-peer-deferred" +
            " survivors=" + (ConnectedCount() - 1));
    }

    /// <summary>
    /// Marks a slot at most once per drain. It returns false for a null or disconnected peer, for a
    /// slot outside pendingPeerFailureReasons, or for a slot already marked, so the first recorded
    /// reason wins.
    /// </summary>
    private bool TryMarkPeerFailClosePending(
        ServerPeer peer,
        string reason)
    {
        if (peer == null || !peer.Connected)
        {
            return false;
        }
        int slot = peer.Slot;
        if (pendingPeerFailureReasons == null ||
            slot < 0 ||
            slot >= pendingPeerFailureReasons.Length)
        {
            return false;
        }
        int bit = 1 << slot;
        if ((pendingPeerFailureMask & bit) != 0)
        {
            return false;
        }
        pendingPeerFailureMask |= (byte)bit;
        pendingPeerFailureReasons[slot] = reason;
        return true;
    }

    private bool IsPeerFailClosePending(int slot)
    {
        // The bound of 8 matches the byte width of pendingPeerFailureMask.
        if (slot < 0 || slot >= 8)
        {
            return false;
        }
        return (pendingPeerFailureMask & (1 << slot)) != 0;
    }

    /// <summary>
    /// Closes every peer marked since the last drain, using the recorded reason or "transport-send"
    /// when none was stored.
    /// </summary>
    private void DrainDeferredPeerFailures()
    {
        if (pendingPeerFailureMask == 0 || serverPeers == null)
        {
            return;
        }
        // The mask is snapshotted and cleared before any peer is closed. A failure marked while
        // FailClosedPeer runs lands in the fresh mask for the next drain, and this loop never
        // revisits it.
        byte mask = pendingPeerFailureMask;
        pendingPeerFailureMask = 0;
        for (int slot = 0; slot < serverPeers.Length; slot++)
        {
            if ((mask & (1 << slot)) == 0)
            {
                continue;
            }
            string reason = pendingPeerFailureReasons[slot] ?? "transport-send";
            pendingPeerFailureReasons[slot] = null;
            FailClosedPeer(serverPeers[slot], reason);
        }
    }

    /// <summary>
    /// Résultat non-Proceed d'un envoi dirigé vers un pair : on le traite comme une faute
    /// de ce seul pair (fermeture différée), sans retarder l'envoi des autres pairs.
    /// </summary>
    private bool TryAbsorbPeerScopedSendFailure(
        int pairSlot,
        PlayableOnlineSendLane lane,
        string stage,
        int status)
    {
        // Only the server absorbs. On a client or for an out-of-range slot this returns false, so
        // the caller's throw path runs.
        if (!isServer || serverPeers == null ||
            pairSlot < 0 || pairSlot >= serverPeers.Length)
        {
            return false;
        }

        // The reason string carries the described transport status, the lane and the stage.
        RequestFailClosedPeer(
            serverPeers[pairSlot],
            "transport-send status=" +
            PlayableOnlineBackpressurePolicy.DescribeUtpStatus(status) +
            " predicat=connexion-non-Connected" +
            " lane=" + lane + " stage=" + stage);
        return true;
    }

    /// <summary>
    /// Returns at once for an already disconnected peer. The loss is recorded, coverage completed
    /// and paused traffic restored while the peer is still marked connected. Connection state is
    /// then cleared, outboxes and deferred transitions are released, the seat's input sink is
    /// failed, seat-loss effects are applied, and finally the match outcome is resolved.
    /// </summary>
    private void FailClosedPeer(ServerPeer peer, string reason)
    {
        if (!peer.Connected)
        {
            return;
        }

        serverNetworkRecorder?.Peer(peer.Slot)?.ObserveSeatLoss(
            reason,
            Time.realtimeSinceStartupAsDouble,
            peer.DepartureRequested);

        CompletePeerDynamicCoverage(peer, "peer-departed");
        RestorePausedPeerTraffic(peer);

        double currentTime = Time.realtimeSinceStartupAsDouble;
        bool rejoinPossible = ServerRejoinPossible;
        // DepartureRequested separates a voluntary leave (SelfDepart) from a loss handled with an
        // absence grace.
        OnlineSeatLossKind seatLoss = peer.DepartureRequested
            ? OnlineSeatLossKind.SelfDepart
            : OnlineSeatLossKind.AbsenceGrace;
        // From here on, ConnectedCount no longer includes this peer, which the survivor counts and
        // the disposition below rely on.
        peer.Connected = false;
        peer.RematchReady = false;
        peer.InactiveSeconds = 0.0;
        peer.InactiveBotLastIgnoredCommandTick = 0u;
        // The outbox field names the first outbox, in the order of the chain, that still has this
        // slot pending, or none.
        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_PEER_DEPARTED slot=" + peer.Slot +
            " reason=" + reason +
            " phase=" + RuntimePhaseLabel() +
            " roundTransitionOpen=" + (serverRoundTransitionOpen ? 1 : 0) +
            " connectedMask=" + UnvalidatedConnectedSlotMask() +
            " rematchReadyMask=" + rematchReadyMask +
            " levelEpoch=" + levelEpoch +
            " peerLoadedEpoch=" + peer.LoadedLevelEpoch +
            " rematchEpoch=" + rematchEpoch +
            " pendingTransitions=" + PendingServerTransitionMask() +
            " outboxPendingForDepartedSlot=" +
            (rematchStartTransitionOutbox.IsPending(peer.Slot)
                ? "rematch-start"
                : roundStartTransitionOutbox.IsPending(peer.Slot)
                    ? "round-start"
                    : levelLoadTransitionOutbox.IsPending(peer.Slot)
                        ? "level-load"
                        : matchAwardsTransitionOutbox.IsPending(peer.Slot)
                            ? "match-awards"
                            : rematchStateTransitionOutbox.IsPending(peer.Slot)
                                ? "rematch-state"
                                : returnLobbyTransitionOutbox.IsPending(peer.Slot)
                                    ? "return-lobby"
                                    : peerLeftTransitionOutbox.IsPending(peer.Slot)
                                        ? "peer-left"
                                        : "none") +
            " loss=" + (seatLoss == OnlineSeatLossKind.SelfDepart
                ? "depart"
                : "absence") +
            " rejoinPossible=" + (rejoinPossible ? 1 : 0));

        // Outbox cleanup runs after the departure log, so the log still shows what was pending for
        // this slot.
        ReleaseShutdownCount(peer, reason);
        // Le destinataire n'existe plus pour aucun outbox serveur.
        RemovePairFromServerTransitionOutboxes(peer.Slot);
        // Et ses propres effets pendants ne survivent pas au départ de l'invité.
        ClearDeferredServerTransitions(peer);
        peer.PauseStreamBroken = false;
        peer.LevelBarrierExcusedEpoch = 0u;
        // The departing seat's input sink is failed closed here; the EndMatch branch below does
        // the same for every survivor.
        NetInputSink inputSink = NetInputSink.ForSeat(peer.Slot);
        if (inputSink != null)
        {
            inputSink.FailClosed();
        }

        ApplySeatLossEffects(peer, seatLoss, reason, currentTime, rejoinPossible);

        Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_CLIENT_LOST slot=" + peer.Slot +
            " reason=" + reason +
            " failClosed=true survivorConnections=" + ConnectedCount());
        if (isServer && pendingSingleHumanWinnerSlot >= 0 &&
            pendingSingleHumanWinnerSlot == peer.Slot)
        {
            // Le réclamant de la victoire part avant la fin : la réclamation est annulée.
            pendingSingleHumanWinnerSlot = -1;
            // Cancelling the claim also resets the departed-slot marker and the accepted victory
            // offer.
            singleHumanTerminalDepartedSlot = -1;
            victoryOfferAccepted = false;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_VICTORY_CLAIM_CANCELLED slot=" + peer.Slot +
                " reason=reclamant-perdu-avant-la-fin" +
                " loss=" + (seatLoss == OnlineSeatLossKind.SelfDepart
                    ? "depart"
                    : "absence") +
                " rejoinPossible=" + (rejoinPossible ? 1 : 0));
        }

        // The disposition depends on the actor count, the loss kind, whether rejoin is possible,
        // the remaining connections, the absent human seats, and whether any persona seat exists.
        int remainingConnections = ConnectedCount();
        OnlineDepartureDisposition disposition =
            OnlineSeatPresencePolicy.ResolveSeatLoss(
                ActorCount,
                seatLoss,
                rejoinPossible,
                remainingConnections,
                CountAbsentHumanSeats(peer),
                personaSeatMask != 0);
        // Waiting for rejoin drops any pending single-human finish. The log reports the
        // empty-shutdown timeout, or 60 seconds when no policy is set.
        if (isServer && disposition == OnlineDepartureDisposition.WaitForRejoin)
        {
            pendingSingleHumanWinnerSlot = -1;
            singleHumanTerminalDepartedSlot = -1;
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_SERVER_EMPTY" +
                " action=await-shutdown" +
                " timeoutSeconds=" + (emptyShutdownPolicy != null
                    ? emptyShutdownPolicy.AllLeftTimeout
                    : 60.0));
        }
        else if (isServer && disposition == OnlineDepartureDisposition.EndMatch)
        {
            // Ending the match marks the seat abandoned and picks the only connected slot as the
            // pending winner unless the match is already decided. It also fails every survivor's
            // input sink and arms the peer-left outbox for all connected pairs.
            if (participantRoster != null &&
                !participantRoster.TryMarkAbandoned(peer.Slot))
            {
                Debug.LogError(
                    "[SOLVEDEXMatch] MATCH_RESULT_ABANDONMENT_DEGRADED" +
                    " reason=participant-roster-invalid");
            }
            if (MatchAlreadyDecidedForDeparture())
            {
                pendingSingleHumanWinnerSlot = -1;
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_ARBITRATION_SKIPPED" +
                    " reason=match-already-decided" +
                    " departedSlot=" + peer.Slot);
            }
            else
            {
                pendingSingleHumanWinnerSlot = FindOnlyConnectedSlot();
            }
            singleHumanTerminalDepartedSlot = peer.Slot;
            for (int slot = 0; slot < serverPeers.Length; slot++)
            {
                if (serverPeers[slot].Connected)
                {
                    NetInputSink survivorSink = NetInputSink.ForSeat(serverPeers[slot].Slot);
                    if (survivorSink != null)
                    {
                        survivorSink.FailClosed();
                    }
                }
            }
            pendingPeerLeftSlot = peer.Slot;
            peerLeftBroadcastPending = true;
            peerLeftTransitionOutbox.Arm(ConnectedPairMask());
            // The crown-hold deadline is 6 seconds after the departure time; e.g. a currentTime of
            // 120.0 gives 126.0.
            peerLeftCrownHoldDeadlineSeconds = currentTime + 6.0;
        }
        else if (isServer)
        {
            // A slot outside the roster yields bit 0, which makes seatWasBenchBot false.
            byte partantBit = peer.Slot >= 0 && peer.Slot < ActorCount
                ? (byte)(1 << peer.Slot)
                : (byte)0;
            // A bench or inactive seat that is already bot controlled keeps its bot, and no new
            // takeover is queued for it.
            bool seatWasBenchBot =
                partantBit != 0 &&
                ((benchBotSeatMask | inactiveBotSeatMask) & partantBit) != 0 &&
                (botControlledMask & partantBit) != 0;
            byte observedSeatMask = botControlledMask;
            // For any other seat, the policy decides whether this departure can be observed as a
            // single newly bot-controlled seat, and it returns the mask the final else branch
            // adopts.
            bool takeoverObservable =
                seatWasBenchBot ||
                OnlineSessionPolicy.TryObserveUniqueBotControlledSlot(
                    ActorCount,
                    peer.Slot,
                    botControlledMask,
                    out observedSeatMask);
            // Unobservable takeover: an in-roster seat gets its pending bit set and its applied
            // bit cleared, so TryApplyPendingBotTakeovers takes it over again. The announced bit
            // is left as is, so an already announced seat gets no second BotControlled event.
            if (takeoverObservable == false)
            {
                bool partialPromotionRestore =
                    peer.PromotionSeatRestorePending;
                peer.PromotionSeatRestorePending = false;
                bool cipherBotSeat = false;
                string cipherAnomalyReason;
                if (peer.Slot >= 0 && peer.Slot < ActorCount)
                {
                    byte partantBitPourReprise = (byte)(1 << peer.Slot);
                    pendingBotTakeoverMask |= partantBitPourReprise;
                    appliedBotTakeoverMask = (byte)(appliedBotTakeoverMask & ~partantBitPourReprise);
                    if (participantRoster != null)
                    {
                        participantRoster.TryMarkAbandoned(peer.Slot);
                    }

                    cipherBotSeat = true;
                }

                // The cause is checked in order: first a slot outside the roster, then a partial
                // promotion restore, and otherwise the seat was already a bot.
                cipherAnomalyReason = peer.Slot < 0 || peer.Slot >= ActorCount
                    ? "slot-hors-roster"
                    : partialPromotionRestore
                        ? "promotion-partielle-sans-seat-restored"
                        : "siege-deja-bot";
                string cipherBranchLine =
                    "botSlot=" + peer.Slot +
                    " cause=" + cipherAnomalyReason +
                    " botControlledMask=" + botControlledMask +
                    " announcedBotTakeoverMask=" + announcedBotTakeoverMask +
                    " pendingBotTakeoverMask=" + pendingBotTakeoverMask +
                    " actorCount=" + ActorCount +
                    " verdict=" + (cipherBotSeat
                        ? "bot-rearme-sans-annonce"
                        : "seat-fail-closed") +
                    " session=continuing";
                // A partial promotion restore logs only a warning; every other cause logs an
                // invariant error, and the session continues either way.
                if (partialPromotionRestore)
                {
                    Debug.LogWarning(
                        "[SOLVEDEXNet] PLAYABLE_BOT_TAKEOVER_REARMED " + cipherBranchLine);
                }
                else
                {
                    Debug.LogError(
                        "[SOLVEDEXNet] PLAYABLE_BOT_TAKEOVER_INVARIANT_VIOLATED " + cipherBranchLine);
                }
            }
            else if (seatWasBenchBot)
            {
                if (participantRoster != null &&
                    !participantRoster.TryMarkAbandoned(peer.Slot))
                {
                    Debug.LogError(
                        "[SOLVEDEXMatch] MATCH_RESULT_ABANDONMENT_DEGRADED" +
                        " reason=participant-roster-invalid");
                }

                // A seat in inactiveBotSeatMask is reported as an inactive-bot departure and
                // removed from that mask, while a bench seat keeps its bench bit.
                bool justDeparted = (inactiveBotSeatMask & partantBit) != 0;
                inactiveBotSeatMask = (byte)(inactiveBotSeatMask & ~partantBit);
                Debug.LogWarning(
                    "[SOLVEDEXNet] " +
                    (justDeparted
                        ? "PLAYABLE_INACTIVE_BOT_PEER_DEPARTED"
                        : "PLAYABLE_BENCH_BOT_PEER_DEPARTED") +
                    " botSlot=" + peer.Slot +
                    " action=keep-player-ai" +
                    " roster=abandoned");
            }
            else
            {
                // Normal path: adopt the observed mask and queue a takeover for this seat.
                peer.PromotionSeatRestorePending = false;
                botControlledMask = observedSeatMask;
                if (participantRoster != null &&
                    !participantRoster.TryMarkAbandoned(peer.Slot))
                {
                    Debug.LogError(
                        "[SOLVEDEXMatch] MATCH_RESULT_ABANDONMENT_DEGRADED" +
                        " reason=participant-roster-invalid");
                }
                pendingBotTakeoverMask = (byte)(pendingBotTakeoverMask | (1 << peer.Slot));
            }

            // For KeepAndNotify outside the rematch lobby, a single-human finish is armed the same
            // way as for EndMatch.
            if (disposition == OnlineDepartureDisposition.KeepAndNotify &&
                !inRematchLobby)
            {
                if (MatchAlreadyDecidedForDeparture())
                {
                    pendingSingleHumanWinnerSlot = -1;
                    Debug.Log(
                        "[SOLVEDEXNet] PLAYABLE_SINGLE_HUMAN_ARBITRATION_SKIPPED" +
                        " reason=match-already-decided" +
                        " departedSlot=" + peer.Slot);
                }
                else
                {
                    pendingSingleHumanWinnerSlot = FindOnlyConnectedSlot();
                }

                singleHumanTerminalDepartedSlot = peer.Slot;
            }

            // Bench-bot departures were already logged above, so they are left out of the queue
            // log.
            if (!seatWasBenchBot)
            {
                Debug.Log(
                    "[SOLVEDEXNet] PLAYABLE_BOT_TAKEOVER_QUEUED botSlot=" + peer.Slot +
                    " connectedHumans=" + remainingConnections +
                    " seatObserved=" + (takeoverObservable ? 1 : 0) +
                    " finishAfterTakeover=" +
                    (pendingSingleHumanWinnerSlot >= 0 ? 1 : 0) +
                    " disposition=" + disposition +
                    " inRematchLobby=" + (inRematchLobby ? 1 : 0) +
                    " rejoin=" +
                    (rejoinPossible && seatLoss == OnlineSeatLossKind.AbsenceGrace
                        ? "possible"
                        : "refuse"));
            }
        }

        // Only a voluntary leave while rejoin is possible reports the seat as left.
        if (isServer && rejoinPossible &&
            seatLoss == OnlineSeatLossKind.SelfDepart)
        {
            ServerReportSeatLeft(peer.Slot);
        }

        // Rematch lobby bookkeeping: the ready mask is refreshed after the departure. Unless a
        // peer-left broadcast or a departure announcement already covers it, a rematch-state
        // broadcast is armed for the connected pairs and a rematch start is reconsidered.
        if (isServer)
        {
            RefreshRematchReadyMask();
            if (inRematchLobby && QueueRematchRuleApplies)
            {
                queueRematchHumanDepartureObserved = true;
            }
            if (inRematchLobby &&
                !peerLeftBroadcastPending &&
                !peerDepartureAnnounced)
            {
                rematchStateBroadcastPending = true;
                rematchStateTransitionOutbox.Arm(ConnectedPairMask());
                LogRematchBarrier("departure-slot-" + peer.Slot);
                TryArmRematchStart("departure");
            }
        }
    }
}
