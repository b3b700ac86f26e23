/*
 * Runs the playable online runtime's per-frame networking on both server and client. Update pumps
 * the transport and takes one of two paths. The server path drains peer events, enforces pause and
 * silence timeouts, may close the session early, and then sends its queues in a fixed order. The
 * client path drains, then sends transitions, intents, commands and heartbeats. Every sender
 * raises a shared sendPending flag, so FlushSend runs at most once per frame. Critical events are
 * peeked, written and dequeued only after the transport accepts them. Incoming commands are
 * validated and deduplicated by client tick, then routed to bench, inactive-seat, paused or live
 * input handling.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Arms server-side persona seats from the lease mask. A mask is refused if it overlaps
    /// matchmade AI seats or bot-controlled seats, or if it sets any bit outside
    /// OccupiedMaskForCount(ActorCount). A refused mask leaves all existing persona state
    /// untouched.
    /// </summary>
    void ConfigurePersonaSeats(PlayableOnlineLease lease)
    {
        byte mask = lease.PersonaSeatMask;
        // A zero mask means the lease has no persona seats, so every field keeps its earlier
        // value.
        if (mask == 0)
        {
            return;
        }

        if ((mask & matchmadeAiSeatMask) != 0
            || (mask & botControlledMask) != 0
            || (mask & ~OnlineSessionPolicy.OccupiedMaskForCount(ActorCount)) != 0)
        {
            Debug.LogError("[SOLVEDEXNet] PERSONA_SEATS_REFUSED reason=state-inconsistent personaSeatMask=" + mask
                           + " aiSeatMask=" + matchmadeAiSeatMask
                           + " botControlledMask=" + botControlledMask
                           + " actorCount=" + ActorCount);
            return;
        }

        personaSeatMask = mask;
        // Profiles are indexed by slot. Slots outside the mask keep their default entry, so a mask
        // of 0b0101 fills only slots 0 and 2.
        personaSeatProfiles = new BotSeatProfile[ActorCount];
        for (int slot = 0; slot < ActorCount; slot++)
        {
            if ((mask & (1 << slot)) != 0)
            {
                personaSeatProfiles[slot] = lease.PersonaProfile(slot);
            }
        }

        // Every persona seat starts out pending takeover. A new brain driver and cost window
        // replace any earlier ones each time a valid mask is armed.
        pendingPersonaTakeoverMask = mask;
        botBrainDriver = new BotBrainTickDriver(ActorCount);
        botBrainCostWindow = new BotBrainTickCostWindow(3600);
        Debug.Log("[SOLVEDEXNet] PERSONA_SEATS_ARMED mask=" + personaSeatMask + " count="
                  + OnlineSessionPolicy.CountOccupiedSlots(personaSeatMask) + " actorCount=" + ActorCount
                  + " authority=server-only clients=absent announced=never brain=server-tick");
    }

    /// <summary>
    /// Clients always read 0, even if the field was set.
    /// </summary>
    public byte ServerPersonaSeatMask
    {
        get { return isServer ? personaSeatMask : (byte)0; }
    }

    /// <summary>
    /// Returns null on clients and when no persona seats have been armed, because botBrainDriver is
    /// only created in ConfigurePersonaSeats.
    /// </summary>
    public IBotBrain ServerPersonaBrain(int slot)
    {
        if (!isServer || botBrainDriver == null)
        {
            return null;
        }

        return botBrainDriver.BrainAt(slot);
    }

    /// <summary>
    /// Only true on the server in a matchmade custom game. A null customGame yields null from ?.,
    /// and null == true is false.
    /// </summary>
    bool QueueRematchRuleApplies => isServer && customGame?.Matchmade == true;

    /// <summary>
    /// The frame is skipped entirely until the runtime is initialized and the transport exists. It
    /// is also skipped once the runtime has failed.
    /// </summary>
    void Update()
    {
        if (!initialized || failed || transport == null || !transport.IsCreated)
        {
            return;
        }

        // A client with the black hole active does not even pump the transport, so nothing is read
        // or sent that frame.
        if (!isServer && OnlineDevBlackHole.IsActive)
        {
            return;
        }

        // Allocation is measured around the whole try block and recorded in finally. It is
        // therefore logged on exceptions and on the early returns below.
        long allocBefore = GC.GetAllocatedBytesForCurrentThread();
        bool sendPending = false;
        try
        {
            transport.Pump();

            if (isServer)
            {
                DrainServer(ref sendPending);
                DrainDeferredPeerFailures();
                // These three early returns exit the method from inside the try. The rest of the
                // server work, the flush and StartDeferredServerMatchEnd are skipped, while
                // finally still records the allocation.
                if (TryShutdownEmptyDedicatedServer())
                {
                    return;
                }
                if (TryClosePostMatchIdle())
                {
                    return;
                }
                if (TryCloseQueueRematchLobby())
                {
                    return;
                }
                TryApplyPendingBotTakeovers();
                ServerUpdatePresence();
                SendPendingSeatHandbacks(ref sendPending);
                // Critical events go out before the PeerLeft broadcast and the transitions, so
                // those can only follow once the critical queues are empty.
                SendPendingCriticalEvents(ref sendPending);
                // PeerLeft is only processed when no accepting peer has queued critical events and
                // the survivor-crown hold is released. The second send pushes out, in the same
                // frame, whatever critical events are queued after the capture.
                if (peerLeftBroadcastPending && !HasPendingCriticalEvents()
                    && !PeerLeftHeldForSurvivorCrown())
                {
                    CapturePeerLeftCausalPrefix();
                    SendPendingCriticalEvents(ref sendPending);
                }
                // Transitions wait while any accepting peer still has critical events queued,
                // which keeps them ordered behind those events.
                if (!HasPendingCriticalEvents())
                {
                    SendPendingServerTransitions(ref sendPending);
                }
                FlushDeferredServerTransitions(ref sendPending);
                SendPendingServerNotices(ref sendPending);
                ServiceRejoinConnections(ref sendPending);
                ServiceClosingConnections(ref sendPending);
                SendServerHeartbeatsAtCadence(ref sendPending);
                AdvanceServerClock();
                ObserveServerSimulationClockFrame();
                ObserveServerFrameBudget();
                DrainSnapshotOutbox(ref sendPending);
            }
            else
            {
                DrainClient(ref sendPending);
                ServiceClientRejoin();
                SendPendingClientTransitions(ref sendPending);
                MaybeRequestBenchClientIntents();
                SendPendingClientIntents(ref sendPending);
                LatchLocalEdges();
                // During a rejoin, commands are withheld until the client is seated again.
                if (!clientRejoinMode || clientRejoinSeated)
                {
                    SendCommandsAtCadence(ref sendPending);
                }

                if (!clientRejoinHeartbeatsHeld)
                {
                    SendHeartbeatAtCadence(ref sendPending);
                }

                ClientEnvoyerLaDemandeDEmote(ref sendPending);
                ExpirePendingDashPoseMetric();
                MaybeLogLocalPathEchoMetric(false);
                ObserveClientFrameBudget();
                ObserveClientNetworkFrame();
                MaybeLogNetworkHealth();
            }

            // One flush covers every send made this frame. Frames that sent nothing skip it.
            if (sendPending)
            {
                transport.FlushSend();
            }

            MaybeLogPeerLivenessAtCadence();
        }
        catch (Exception exception)
        {
            // Any exception from either path becomes a runtime failure labelled with the exception
            // type name and its message.
            FailRuntime(exception.GetType().Name + ":" + exception.Message, exception);
        }
        finally
        {
            RecordHotPathAllocation(PlayableOnlineTelemetryHotPath.RuntimeUpdate,
                GC.GetAllocatedBytesForCurrentThread() - allocBefore);
        }

        // This is reached only when the try did not return early. It runs after the failure check,
        // so a frame that just failed does not start match-end work.
        if (isServer && !failed)
        {
            StartDeferredServerMatchEnd();
        }
    }

    /// <summary>
    /// Does nothing without a GameManager instance. Otherwise it asks for the pending end match
    /// before the pending round close.
    /// </summary>
    static void StartDeferredServerMatchEnd()
    {
        if (!Singleton<GameManager>.InstanceExists)
        {
            return;
        }

        GameManager manager = Singleton<GameManager>.Instance;
        manager.TryStartPendingPlayableOnlineEndMatch();
        manager.TryStartPendingPlayableOnlineRoundClose();
    }

    /// <summary>
    /// Handles closing and rejoin connections first. It then walks each connected peer's event
    /// queue and applies its pause or silence timeout, and finally runs the server emote step once
    /// for all peers.
    /// </summary>
    void DrainServer(ref bool sendPending)
    {
        NetworkEvent.Type networkEvent;
        NetworkPipeline pipeline = default;
        DataStreamReader reader = default;
        // One timestamp is used for the whole drain, so every peer's activity and deadlines are
        // compared against the same instant.
        double now = Time.realtimeSinceStartupAsDouble;
        DrainClosingConnections();
        rejoinFlushRequested = false;
        AcceptRejoinConnections(now);
        DrainRejoinConnections(now, ref sendPending);
        for (int i = 0; i < serverPeers.Length; i++)
        {
            ServerPeer peer = serverPeers[i];
            if (!peer.Connected)
            {
                continue;
            }

            NetworkConnection connection = peer.Connection;
            // Connected is re-checked on every iteration, so a peer closed by a handler in this
            // loop stops being read at once.
            while (peer.Connected
                   && (networkEvent = transport.PopEventForConnection(connection, out reader,
                       out pipeline)) != NetworkEvent.Type.Empty)
            {
                if (networkEvent == NetworkEvent.Type.Disconnect)
                {
                    FailClosedPeer(peer, "transport-disconnect");
                    continue;
                }
                if (networkEvent != NetworkEvent.Type.Data)
                {
                    continue;
                }

                // Only Data events refresh activity. Non-data, non-disconnect events are ignored
                // without touching LastActivity.
                peer.LastActivity = now;
                if (pipeline == transport.CommandStream)
                {
                    ReadCommand(peer, ref reader);
                }
                else if (pipeline == transport.ControlReliable)
                {
                    ReadServerControl(peer, ref reader, ref sendPending);
                }
                else
                {
                    // Data arriving on any pipeline other than the command stream or reliable
                    // control is treated as malformed.
                    RejectMalformed(peer, "unexpected-pipeline");
                }
            }

            if (!peer.Connected)
            {
                continue;
            }

            // A paused peer is judged by its pause deadline, not by the silence timeout used for
            // active peers.
            if (peer.Presence == OnlineSeatPresence.Paused)
            {
                double deadline = peer.PauseDeadlineSeconds;
                PlayableOnlineServerLivenessWindow pauseLivenessWindow = ServerPeerLivenessWindow(peer);
                if (pauseLivenessWindow != PlayableOnlineServerLivenessWindow.Ordinary)
                {
                    double transitionMinimum = ResolveEffectivePeerTimeoutSeconds(
                        peer.Telemetry,
                        peer.RuntimeTrafficObserved,
                        pauseLivenessWindow == PlayableOnlineServerLivenessWindow.Opening,
                        pauseLivenessWindow == PlayableOnlineServerLivenessWindow.LeadIn);
                    // Outside the ordinary window, the deadline is pushed to at least last
                    // activity plus the effective timeout. Example: pause deadline 100,
                    // LastActivity 95 and minimum 10 give 105.
                    deadline = Math.Max(deadline, peer.LastActivity + transitionMinimum);
                }

                // Only slots 0 through 7 are handled. Outside the rematch lobby, a seat that is
                // already an inactive bot seat is not taken over again.
                if (now >= deadline && peer.Slot >= 0 && peer.Slot < 8
                    && (inRematchLobby || (inactiveBotSeatMask & (1 << peer.Slot)) == 0))
                {
                    // The label follows the lobby flag first, then the window. Lead-in maps to
                    // "manche", Ordinary to "jeu", and every other window to "chargement".
                    string pauseWindow = inRematchLobby
                        ? "salon"
                        : pauseLivenessWindow == PlayableOnlineServerLivenessWindow.LeadIn
                            ? "manche"
                            : pauseLivenessWindow == PlayableOnlineServerLivenessWindow.Ordinary
                                ? "jeu"
                                : "chargement";
                    // In the rematch lobby the connection is closed. During play the seat is
                    // instead armed for inactivity takeover, and the connection is kept.
                    if (inRematchLobby)
                    {
                        FailClosedPeer(peer,
                            "pause-grace-expired pausedSeconds=" + TelemetryNumber(now - peer.PausedAtSeconds)
                            + " pausedThisRoundSeconds=" + TelemetryNumber(peer.PausedSecondsThisRound)
                            + " graceSeconds=" + TelemetryNumber(presencePauseGraceSeconds)
                            + " window=" + pauseWindow);
                    }
                    else
                    {
                        Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_PAUSE_GRACE_REACHED slot=" + peer.Slot
                                  + " pausedSeconds=" + TelemetryNumber(now - peer.PausedAtSeconds)
                                  + " pausedThisRoundSeconds=" + TelemetryNumber(peer.PausedSecondsThisRound)
                                  + " graceSeconds=" + TelemetryNumber(presencePauseGraceSeconds)
                                  + " window=" + pauseWindow
                                  + " action=bot-sur-place-connexion-gardee");
                        ArmInactivityTakeover(peer);
                    }
                }
            }
            else
            {
                PlayableOnlineServerLivenessWindow livenessWindow = ServerPeerLivenessWindow(peer);
                bool openingWindow = livenessWindow == PlayableOnlineServerLivenessWindow.Opening;
                bool leadInWindow = livenessWindow == PlayableOnlineServerLivenessWindow.LeadIn;
                double timeout = ResolveEffectivePeerTimeoutSeconds(
                    peer.Telemetry,
                    peer.RuntimeTrafficObserved,
                    openingWindow,
                    leadInWindow);
                // During opening or lead-in, or before any runtime traffic, silence is compared
                // directly. Otherwise the peer's armed liveness deadline is used. Example of the
                // direct compare: LastActivity 50, timeout 8 and now 58 means the timeout is
                // reached.
                bool reached = openingWindow || leadInWindow || !peer.RuntimeTrafficObserved
                    ? now - peer.LastActivity >= timeout
                    : peer.LivenessDeadline.Arm(peer.LastActivity, timeout) <= now;
                // Connected is checked again because the event loop above may already have closed
                // the peer.
                if (peer.Connected && reached)
                {
                    FailClosedPeer(peer, "activity-timeout window="
                        + PeerLivenessModeLabel(peer.Telemetry, peer.RuntimeTrafficObserved,
                            openingWindow, leadInWindow)
                        + " silenceSeconds=" + TelemetryNumber(now - peer.LastActivity)
                        + " timeoutSeconds=" + TelemetryNumber(timeout));
                }
            }
        }

        // Runs once after every peer has been drained and timed out.
        ServerJouerLesEmotesDesFauxProfils(ref sendPending);
    }

    /// <summary>
    /// Pure delegation: the window depends on lobby and transition state and on the peer's loaded
    /// level epoch and last activity.
    /// </summary>
    PlayableOnlineServerLivenessWindow ServerPeerLivenessWindow(ServerPeer peer)
    {
        return PlayableOnlineTransitionLivenessPolicy.ResolveServerPeerWindow(
            inRematchLobby, serverRoundTransitionOpen,
            levelEpoch, peer.LoadedLevelEpoch, levelLoadFollowsRoundTransition,
            levelLoadStartedAtSeconds, peer.LastActivity);
    }

    bool ClientAwaitsTransition()
    {
        return PlayableOnlineTransitionLivenessPolicy.ClientAwaitsTransition(
            inRematchLobby, clientRoundTransitionOpen, pendingClientLevelLoad.Epoch,
            clientLoadedLevelEpoch, clientAwaitingRoundStart);
    }

    /// <summary>
    /// Sends at most 8 critical events per peer per call, in queue order, through the reliable
    /// control pipeline.
    /// </summary>
    void SendPendingCriticalEvents(ref bool sendPending)
    {
        PlayableOnlineEventFrame evt = default;
        DataStreamWriter writer = default;
        int beginResult;
        PlayableOnlineSendDisposition disposition;
        PlayableOnlineEventFrame queuedEvent = default;
        for (int i = 0; i < serverPeers.Length; i++)
        {
            ServerPeer peer = serverPeers[i];
            // Peers that may not receive runtime traffic, or whose pause stream is broken, keep
            // their queue intact until a later frame.
            if (!AcceptsRuntimeTraffic(peer) || peer.PauseStreamBroken)
            {
                continue;
            }

            // The earliest deferred transition's watermark caps which event ids may leave now.
            // Example: with watermark 40, event 41 waits. With no deferred transitions,
            // uint.MaxValue lets every event through.
            uint maximumReleasedEventId = peer.DeferredTransitionCount > 0
                ? peer.DeferredTransitions[0].Watermark
                : uint.MaxValue;
            for (int drain = 0; drain < 8; drain++)
            {
                // An empty queue also clears the deferred flag, so the next deferral is logged
                // again.
                if (!peer.CriticalEvents.TryPeek(out evt))
                {
                    peer.CriticalSendDeferred = false;
                    break;
                }
                if (evt.EventId > maximumReleasedEventId)
                {
                    break;
                }

                beginResult = transport.BeginSendControlReliable(peer.Connection, out writer);
                disposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
                    PlayableOnlineSendLane.CriticalEvent, beginResult);
                // If the begin step fails, an absorbed peer-scoped rejection stops this peer, and
                // a flow-control deferral is recorded and stops this peer. Any other result
                // throws, which Update turns into a runtime failure.
                if (disposition != PlayableOnlineSendDisposition.Sent)
                {
                    if (disposition == PlayableOnlineSendDisposition.SendStateRejected
                        && TryAbsorbPeerScopedSendFailure(
                            peer.Slot,
                            PlayableOnlineSendLane.CriticalEvent,
                            "begin",
                            beginResult))
                    {
                        break;
                    }
                    if (disposition != PlayableOnlineSendDisposition.DeferredFlowControl)
                    {
                        throw new InvalidOperationException(
                            "critical-event-begin-send:"
                            + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(beginResult));
                    }

                    RecordCriticalSendDeferral(peer, evt, "begin", beginResult);
                    break;
                }

                // The message is the control type byte followed by the event payload.
                writer.WriteByte((byte)ControlMessage.CriticalEvent);
                WriteEventPayload(ref writer, evt);
                if (!CompleteCriticalSend(peer, writer, evt))
                {
                    break;
                }

                // The event is dequeued only after the transport accepts it. If the head no longer
                // matches the peeked id, the queue changed during the send, and the code throws
                // rather than dropping or duplicating an event.
                if (!peer.CriticalEvents.TryDequeue(out queuedEvent)
                    || queuedEvent.EventId != evt.EventId)
                {
                    throw new InvalidOperationException("critical-event-outbox-order");
                }

                peer.CriticalSendDeferred = false;
                CriticalEventsSent++;
                sendPending = true;
                if (NetMode.VerboseNetworkLogging)
                {
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_CRITICAL_EVENT_SENT slot=" + peer.Slot
                              + " eventId=" + evt.EventId + " type=" + evt.Type
                              + " serverTick=" + evt.ServerTick
                              + " pipeline=ControlReliable");
                }
            }
        }
    }

    /// <summary>
    /// Returns true only when EndSend reports Sent. A false return leaves the event queued for a
    /// later frame. Overflowing writes are aborted and throw.
    /// </summary>
    bool CompleteCriticalSend(ServerPeer peer, DataStreamWriter writer, in PlayableOnlineEventFrame evt)
    {
        if (writer.HasFailedWrites)
        {
            transport.AbortSend(writer);
            throw new InvalidOperationException("critical-event-writer-overflow");
        }

        int endResult = transport.EndSend(writer);
        PlayableOnlineSendDisposition disposition = PlayableOnlineBackpressurePolicy.ResolveEnd(
            PlayableOnlineSendLane.CriticalEvent, endResult);
        if (disposition == PlayableOnlineSendDisposition.DeferredFlowControl)
        {
            RecordCriticalSendDeferral(peer, evt, "end", endResult);
            return false;
        }

        // A rejected send state that is absorbed as a peer-scoped failure also leaves the event
        // queued and stops this peer. Any other non-Sent result throws.
        if (disposition == PlayableOnlineSendDisposition.SendStateRejected
            && TryAbsorbPeerScopedSendFailure(peer.Slot, PlayableOnlineSendLane.CriticalEvent, "end", endResult))
        {
            return false;
        }

        if (disposition != PlayableOnlineSendDisposition.Sent)
        {
            throw new InvalidOperationException(
                "critical-event-end-send:" + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(endResult));
        }

        return true;
    }

    /// <summary>
    /// Counts every deferral but warns only on the first one. The warning stays silenced until a
    /// successful send or an empty queue clears CriticalSendDeferred.
    /// </summary>
    void RecordCriticalSendDeferral(ServerPeer peer, in PlayableOnlineEventFrame evt,
        string stage, int result)
    {
        CriticalSendDeferrals++;
        if (peer.CriticalSendDeferred)
        {
            return;
        }

        peer.CriticalSendDeferred = true;
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CRITICAL_EVENT_DEFERRED slot=" + peer.Slot
                         + " eventId=" + evt.EventId + " type=" + evt.Type
                         + " stage=" + stage + " result=" + result + " retained=1");
    }

    /// <summary>
    /// A null peer, or one awaiting a seat handback, never accepts runtime traffic, whatever the
    /// handoff policy says.
    /// </summary>
    static bool AcceptsRuntimeTraffic(ServerPeer peer)
    {
        return peer != null
               && !peer.HandbackPending
               && OnlineRuntimeHandoffWindowPolicy.ServerMayEmitRuntimeTraffic(
                   peer.Connected, peer.RuntimeTrafficObserved);
    }

    /// <summary>
    /// Peers whose stream is held apart are ignored here. Their queued events do not block
    /// transitions or the PeerLeft broadcast.
    /// </summary>
    bool HasPendingCriticalEvents()
    {
        for (int i = 0; i < serverPeers.Length; i++)
        {
            if (AcceptsRuntimeTraffic(serverPeers[i])
                && !PeerStreamHeldApart(serverPeers[i])
                && serverPeers[i].CriticalEvents.Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The flag is set only for the duration of the capture and is cleared in finally, even if
    /// TryCaptureSnapshot throws. The log is written only when the capture returns true.
    /// </summary>
    void CapturePeerLeftCausalPrefix()
    {
        captureIsPeerLeftCausalScan = true;
        PlayableOnlineSnapshotFrame capture;
        bool producerClosed;
        try
        {
            producerClosed = TryCaptureSnapshot(out capture);
        }
        finally
        {
            captureIsPeerLeftCausalScan = false;
        }
        if (producerClosed)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_CAUSAL_SCAN departedSlot=" + pendingPeerLeftSlot
                      + " criticalWatermark=" + latestCriticalEventId
                      + " pendingCritical=" + (HasPendingCriticalEvents() ? 1 : 0)
                      + " dynamicRegistry=non-relu");
        }
    }

    // Retient le PeerLeft tant que la couronne du survivant unique n'a pas été
    // résolue.
    bool PeerLeftHeldForSurvivorCrown()
    {
        if (!isServer || !peerLeftBroadcastPending)
        {
            return false;
        }

        // Without a GameManager the state is treated as Menu when deciding the hold.
        GameManager.GameState gameState = Singleton<GameManager>.InstanceExists
            ? Singleton<GameManager>.Instance.gameState
            : GameManager.GameState.Menu;

        double now = Time.realtimeSinceStartupAsDouble;
        bool hold = OnlineSessionPolicy.ShouldHoldPeerLeftForSurvivorCrown(
            peerLeftBroadcastPending, pendingSingleHumanWinnerSlot >= 0,
            IsAuthoritativeSimulationState(gameState), now,
            peerLeftCrownHoldDeadlineSeconds);
        // NaN means no hold is in progress. The first held frame stamps the start time and logs
        // once. Release logs how long the hold lasted and resets to NaN.
        if (hold && double.IsNaN(peerLeftCrownHoldSinceSeconds))
        {
            peerLeftCrownHoldSinceSeconds = now;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_HELD reason=couronne-en-attente"
                      + " departedSlot=" + pendingPeerLeftSlot
                      + " winnerSlot=" + pendingSingleHumanWinnerSlot
                      + " gameState=" + gameState
                      + " deadlineInSeconds=" + TelemetryNumber(peerLeftCrownHoldDeadlineSeconds - now));
        }
        else if (!hold && !double.IsNaN(peerLeftCrownHoldSinceSeconds))
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_PEER_LEFT_HOLD_RELEASED departedSlot=" + pendingPeerLeftSlot
                      + " heldSeconds=" + TelemetryNumber(now - peerLeftCrownHoldSinceSeconds)
                      + " cause=" + (pendingSingleHumanWinnerSlot < 0 ? "couronne-posee"
                                     : !IsAuthoritativeSimulationState(gameState) ? "etat-" + gameState
                                     : "echeance")
                      + " matchEnded=" + (matchEndedObserved ? 1 : 0));
            peerLeftCrownHoldSinceSeconds = double.NaN;
        }
        return hold;
    }

    /// <summary>
    /// The first byte must be the command type 3. An empty payload is rejected before any read.
    /// </summary>
    void ReadCommand(ServerPeer peer, ref DataStreamReader reader)
    {
        if (reader.Length < 1 || reader.ReadByte() != 3)
        {
            RejectMalformed(peer, "command-type");
            return;
        }

        NetProtocol.Command command;
        // The whole payload must be consumed and the client tick must be non-zero. Each input
        // frame present may set only the low seven button bits.
        if (!NetProtocol.TryReadCommand(ref reader, peer.CausalEdgeScratch, out command)
            || reader.GetBytesRead() != reader.Length
            || command.clientTick == 0
            || (command.input0.buttons & ~0x7F) != 0
            || (command.inputCount >= 2 && (command.input1.buttons & ~0x7F) != 0)
            || (command.inputCount >= 3 && (command.input2.buttons & ~0x7F) != 0))
        {
            RejectMalformed(peer, "command-payload");
            return;
        }

        // Stale or duplicate ticks are dropped silently. No state changes and nothing is counted.
        if (command.clientTick <= peer.LastCommandTick)
        {
            return;
        }

        // The seat bit is zero for slots outside 0..ActorCount-1, which bypasses the bench and
        // inactive-seat branches. Example: slot 2 gives 0b100.
        byte seatBit = peer.Slot >= 0 && peer.Slot < ActorCount
            ? (byte)(1 << peer.Slot)
            : (byte)0;
        // Bench seats have their commands validated but never applied. Only the tick watermark and
        // counters advance.
        if (seatBit != 0 && (benchBotSeatMask & seatBit) != 0)
        {
            if (benchBotLastIgnoredCommandTicks == null
                || !IsValidIgnoredBenchCommand(command, peer.LastCommandTick))
            {
                RejectMalformed(peer, "bench-command-admission");
                return;
            }

            benchBotLastIgnoredCommandTicks[peer.Slot] = command.clientTick;
            peer.LastCommandTick = command.clientTick;
            peer.RuntimeTrafficObserved = true;
            CommandsReceived++;
            return;
        }

        bool activeCommand = IsActiveCommand(command);
        // An inactive bot seat is restored only by an active command from an unpaused peer, and
        // only when TryRestoreInactiveSeat succeeds. Otherwise the command is counted and its tick
        // consumed without applying input. A successful restore falls through to normal
        // application.
        if (seatBit != 0 && (inactiveBotSeatMask & seatBit) != 0)
        {
            if (!IsValidIgnoredBenchCommand(command, peer.LastCommandTick))
            {
                RejectMalformed(peer, "inactive-command-admission");
                return;
            }

            if (!activeCommand || peer.Presence == OnlineSeatPresence.Paused
                || !TryRestoreInactiveSeat(peer, peer.LastCommandTick))
            {
                peer.InactiveBotLastIgnoredCommandTick = command.clientTick;
                peer.LastCommandTick = command.clientTick;
                peer.RuntimeTrafficObserved = true;
                CommandsReceived++;
                return;
            }
        }

        // Paused peers advance their tick watermark, but their input is dropped and counted
        // separately.
        if (peer.Presence == OnlineSeatPresence.Paused)
        {
            peer.LastCommandTick = command.clientTick;
            peer.RuntimeTrafficObserved = true;
            PausedCommandsDropped++;
            return;
        }

        if (activeCommand)
        {
            peer.InactiveSeconds = 0;
        }

        // Without a sink the command is not consumed, and LastCommandTick stays where it was.
        NetInputSink sink = NetInputSink.ForSeat(peer.Slot);
        if (sink == null)
        {
            return;
        }

        uint previousThrowInput = sink.LastQueuedThrowInputTick;
        NetInputCommandApplyResult applyResult = sink.ApplyCommand(command);
        // A backpressured command does not advance LastCommandTick. A later command with the same
        // tick can therefore still be admitted.
        if (applyResult.Disposition == NetInputCommandApplyDisposition.Backpressured)
        {
            return;
        }

        if (applyResult.Disposition == NetInputCommandApplyDisposition.Rejected)
        {
            RejectMalformed(peer, "command-sink-admission");
            return;
        }

        // An unadmitted, non-rejected result is likewise left unconsumed.
        if (!applyResult.Admitted)
        {
            return;
        }

        peer.LastCommandTick = command.clientTick;
        peer.RuntimeTrafficObserved = true;
        CommandsReceived++;

        // Adaptive queue observation and base priming are alternatives. Each admitted command runs
        // exactly one of them.
        if (serverAdaptiveInputQueue)
        {
            ObserveAdaptiveInputQueue(peer, sink, command.clientTick);
        }
        else
        {
            ApplyBaseInputPriming(peer, sink);
        }

        if (sink.LastQueuedThrowInputTick > previousThrowInput && NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_THROW_INPUT_APPLIED slot=" + peer.Slot
                      + " inputTick=" + sink.LastQueuedThrowInputTick + " commandTick=" + command.clientTick);
        }

        // Verbose logging covers dash presses, the first five ticks and every 300th tick.
        if (NetMode.VerboseNetworkLogging && ((command.input0.buttons & 1) != 0
            || command.clientTick <= 5
            || command.clientTick % 300 == 0))
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_INPUT_APPLIED slot=" + peer.Slot
                      + " tick=" + command.clientTick
                      + " moveX=" + NetProtocol.DequantizeAxis(command.input0.moveX)
                          .ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                      + " moveY=" + NetProtocol.DequantizeAxis(command.input0.moveY)
                          .ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                      + " dash=" + ((command.input0.buttons & 1) != 0 ? 1 : 0));
        }
    }

    /// <summary>
    /// Checks the input count against the tick, and checks that the edge count lies within
    /// 0..InputRingSize and fits the edges array. Each edge must be valid at the command tick
    /// relative to the previous edge's tick.
    /// </summary>
    static bool IsValidIgnoredBenchCommand(in NetProtocol.Command command, uint acceptedWatermark)
    {
        if (!NetProtocol.IsValidCommandInputCount(command.clientTick, command.inputCount)
            || command.causalEdgeCount < 0
            || command.causalEdgeCount > InputRingSize
            || (command.causalEdgeCount > 0
                && (command.causalEdges == null || command.causalEdges.Length < command.causalEdgeCount)))
        {
            return false;
        }

        uint previousEdgeTick = 0;
        for (int i = 0; i < command.causalEdgeCount; i++)
        {
            PlayableOnlineCausalEdgeRecord edge = command.causalEdges[i];
            if (!PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(in edge, command.clientTick, previousEdgeTick))
            {
                return false;
            }

            previousEdgeTick = edge.Tick;
        }

        // Each frame the command carries is checked at its own tick. Example: clientTick 10 with
        // inputCount 3 checks input2 at 8, input1 at 9 and input0 at 10.
        return (command.inputCount < 3
                || IsValidIgnoredBenchInputFrame(command.clientTick - 2u, command.input2, command, acceptedWatermark))
               && (command.inputCount < 2
                   || IsValidIgnoredBenchInputFrame(command.clientTick - 1u, command.input1, command, acceptedWatermark))
               && IsValidIgnoredBenchInputFrame(command.clientTick, command.input0, command, acceptedWatermark);
    }

    /// <summary>
    /// A frame needs no matching edge when its tick is 0, when it sets none of the low three
    /// buttons, or when its tick is not strictly after the accepted watermark.
    /// </summary>
    static bool IsValidIgnoredBenchInputFrame(uint tick, in NetProtocol.InputFrame frame,
        in NetProtocol.Command command, uint acceptedWatermark)
    {
        if (tick == 0)
        {
            return true;
        }

        if ((frame.buttons & 7) == 0 || !PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(tick, acceptedWatermark))
        {
            return true;
        }

        // Otherwise the first edge at that tick must match the frame's movement, aim and buttons
        // exactly. A frame that has no edge at its tick fails.
        for (int i = 0; i < command.causalEdgeCount; i++)
        {
            PlayableOnlineCausalEdgeRecord edge = command.causalEdges[i];
            if (edge.Tick == tick)
            {
                return edge.MoveX == frame.moveX
                       && edge.MoveY == frame.moveY
                       && edge.AimX == frame.aimX
                       && edge.AimY == frame.aimY
                       && edge.Buttons == frame.buttons;
            }
        }

        return false;
    }
}
