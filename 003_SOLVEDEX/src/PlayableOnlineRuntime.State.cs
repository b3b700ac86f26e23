using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    public static PlayableOnlineRuntime Instance { get; private set; }

    public int LocalSlot => localSlot;
    public int SessionActorCount => ActorCount;
    public bool MatchStarted => initialized && !failed;
    public byte BotControlledMask => botControlledMask;
    public bool InRematchLobby => inRematchLobby;
    public byte RematchReadyMask => rematchReadyMask;
    public PlayableOnlineCustomGameSnapshot CustomGame => customGame;
    public PlayableOnlineParticipantRoster ParticipantRoster => participantRoster;
    public MatchTuningV28 MatchTuning => matchTuning;

    public bool PeerDepartureAnnounced => peerDepartureAnnounced;
    public uint LastReliableCriticalEventId => lastReliableCriticalEventId;
    public bool SingleHumanMatchFinished => singleHumanMatchFinished;
    public double ServerPresencePauseGraceSeconds => presencePauseGraceSeconds;
    public bool LocalPathEchoEnabled => localPathEchoEnabled;
    public bool LocalPredictionEnabled => predictionEnabled;

    /// <summary>
    /// True while the local seat is really predicted this round: prediction on and configured, not
    /// suspended by a powerup, and the simulation seeded.
    /// </summary>
    public bool LocalPredictionActive =>
        predictionEnabled && predictionConfiguredForRound && !powerupPredictionSuspended &&
        clientSimulation != null && clientSimulation.IsSeeded;

    public bool LocalPredictedActionsAvailable =>
        initialized && !failed && !isServer && LocalPredictionActive;
    public bool LocalPredictedActionPresentationEnabled => LocalPredictedActionsAvailable;

    /// <summary>The powers of the local actor and of the discs it owns, as of the last snapshot.</summary>
    public PowerupType LatestLocalActionPowerups => latestLocalActionPowerups;

    public bool ClientFractionalCushion => clientFractionalCushion;
    public bool ClientCushionCapAt20Hz => clientCushionCapAt20Hz;
    public string ClientCushionLeverSources =>
        "fractionnaire:" + clientFractionalCushionSource + ",plafond20Hz:" + clientCushionCapSource;
    public bool ClientCushionLeversFromDevelopmentEnvironment =>
        clientFractionalCushionSource == CushionLeverSourceDevelopment ||
        clientCushionCapSource == CushionLeverSourceDevelopment;

    public int[] CopyAuthoritativeMatchMapIds()
    {
        return authoritativeMatchMaps.Copy();
    }

    bool predictionEnabled => predictionMode != PlayableOnlinePredictionMode.Off;
    bool LocalPathEchoActive =>
        localPathEchoEnabled && localPathEchoConfiguredForRound && localPathEcho != null;
    bool LocalPathEchoMetricsEnabled => localPathEchoMetrics != null;

    PowerupType latestLocalActionPowerups;

    private const int MaximumWallClockTicksPerFrame = MaxTicksPerFrame;

    public int CriticalInboxCapacity => criticalEventInbox.Capacity;
    public int CriticalInboxPeakCount => criticalEventInbox.PeakCount;
    public int DiscTransitionTapPeakCount => discTransitionTapPeak;

    public long CommandsSent { get; private set; }
    public long CommandsCoalesced { get; private set; }
    public long CommandsReceived { get; private set; }
    public long SnapshotsSent { get; private set; }
    public long SnapshotsReceived { get; private set; }
    public long MalformedPackets { get; private set; }
    public long EventsSent { get; private set; }
    public long EventsReceived { get; private set; }
    public long EventGapsObserved { get; private set; }
    public long CriticalEventsSent { get; private set; }
    public long CriticalEventsReceived { get; private set; }
    public long CriticalEventsApplied { get; private set; }
    public long CriticalSendDeferrals { get; private set; }
    public long CommandBackpressureDrops { get; private set; }
    public long SnapshotBackpressureDrops { get; private set; }
    public long HeartbeatBackpressureDrops { get; private set; }
    public long SnapshotBytesSent { get; private set; }
    public long SnapshotBytesReceived { get; private set; }
    public long SnapshotLargestPacketBytes { get; private set; }
    public long SnapshotEventsTrimmed { get; private set; }
    public long SnapshotWireRefusals { get; private set; }
    public long SnapshotPowerupWordsDegraded { get; private set; }
    public long SnapshotsRejected { get; private set; }
    public long SnapshotSamplesDropped { get; private set; }
    public long PeerScopedSendFailures { get; private set; }
    public long CausalEdgesCaptured { get; private set; }
    public long CausalEdgeRecordsSent { get; private set; }
    public long CausalEdgesAcknowledged { get; private set; }
    public long CausalEdgesExpired { get; private set; }
    public long CriticalEventsDroppedUnderPressure { get; private set; }
    public long CriticalEventsForcedUnderPressure { get; private set; }
    public long TickStarvationEvents { get; private set; }
    public long TicksDropped { get; private set; }
    public long DiscCaptureTruncations { get; private set; }
    public long DiscFramesOmitted { get; private set; }
    public long DecoyCaptureTruncations { get; private set; }
    public long DecoyFramesOmitted { get; private set; }
    public long ActorWireFramesSanitized { get; private set; }
    public long ActorWireNonFiniteObservations { get; private set; }
    public long EntityWireFramesSanitized { get; private set; }
    public long EntityWireFramesSkipped { get; private set; }
    public long SnapshotCaptureRefusals { get; private set; }
    public long DecoyFramesSkipped { get; private set; }
    public long DecoyFramesUnregistered { get; private set; }
    public long DecoyFramesInvalid { get; private set; }
    public long DiscMultiBurstRefusals { get; private set; }
    public long PowerupCaptureTruncations { get; private set; }
    public long PowerupFramesOmitted { get; private set; }
    public long PowerupFramesUnregistered { get; private set; }
    public long PowerupFramesInvalid { get; private set; }
    public long ReliableTransitionSendDeferrals { get; private set; }
    public long ServerTransitionsDeferred { get; private set; }
    public long ServerDeferredTransitionsSent { get; private set; }
    public long RematchStartBarrierHolds { get; private set; }
    public long RoundStartBarrierRecoveries { get; private set; }
    public long PauseStreamsBroken { get; private set; }
    public long PausedCommandsDropped { get; private set; }
    public long ServerEventRefusals { get; private set; }
    public long ServerNoticesSent { get; private set; }
    public long ServerNoticesReceived { get; private set; }
    public long ClientIntentsSent { get; private set; }
    public long ClientIntentsSentImmediately { get; private set; }
    public long ClientIntentsReceived { get; private set; }
    public long SeatPausesObserved { get; private set; }
    public long InactivityTakeovers { get; private set; }
    public long InactivityRestorations { get; private set; }
    public long VictoryOffersMade { get; private set; }
    public long VictoryClaimsAccepted { get; private set; }
    public long ShutdownCountMismatches { get; private set; }
    public long ClosingConnectionsDisconnected { get; private set; }
    public long ClosingConnectionEventsDiscarded { get; private set; }
    public long ClientRejoinReportsReceived { get; private set; }
    public long ClientRejoinInvitesReceived { get; private set; }
    public long ClientSnapshotsDiscardedBeforeHandback { get; private set; }
    public long RejoinConnectionsAccepted { get; private set; }
    public long RejoinAdmissions { get; private set; }
    public long RejoinPromotions { get; private set; }
    public long RejoinPromotionFailures { get; private set; }
    public long RejoinInvitationsSent { get; private set; }
    public long RejoinDeferrals { get; private set; }
    public long RejoinWaitingEnded { get; private set; }
    public long RejoinCommandsDropped { get; private set; }
    public long RejoinHandshakesDisplaced { get; private set; }
    public long RejoinHandshakesRefused { get; private set; }
    public long RejoinHandshakesExpired { get; private set; }
    public long RejoinRejectionsCutShort { get; private set; }
    public long RejoinInternalFailures { get; private set; }
    public long RejoinStaleAcksIgnored { get; private set; }
    public long RejoinIntentsIgnored { get; private set; }
    public long RejoinLobbyTrailersTolerated { get; private set; }
    public long SeatHandbacksSent { get; private set; }
    public long DiscThrowTimeScalerForced { get; private set; }
    public long DiscPageCarriedTicks { get; private set; }
    public long DiscPageDroppedTicks { get; private set; }

    /// <summary>
    /// Takes the lease published by the lobby, builds the runtime on its own object and starts it.
    /// False when no lease is waiting or a runtime already runs.
    /// </summary>
    public static bool StartFromPendingHandoff()
    {
        if (Instance != null) return false;
        PlayableOnlineLease lease;
        if (!PlayableOnlineHandoff.TryTake(out lease)) return false;
        GameObject host = new GameObject("PlayableOnlineRuntime");
        DontDestroyOnLoad(host);
        PlayableOnlineRuntime runtime = host.AddComponent<PlayableOnlineRuntime>();
        Instance = runtime;
        try
        {
            runtime.Initialize(lease);
        }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_RUNTIME_START_FAILED side=" +
                (lease.IsServer ? "server" : "client") + " type=" + exception.GetType().Name +
                " message=" + exception.Message);
            Destroy(host);
            return false;
        }
        return true;
    }

    /// <summary>Discs thrown by a bot-controlled seat home in, on the server of a live match.</summary>
    public static bool ShouldArmBotHomingForOwner(Player owner)
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed || !owner) return false;
        int slot = owner.playerID;
        return slot >= 0 && slot < 8 && (r.botControlledMask & (1 << slot)) != 0;
    }

    uint GetOrAssignDiscEntityId(Disc disc)
    {
        int instanceId = disc.GetInstanceID();
        uint id;
        if (discEntityIds.TryGetValue(instanceId, out id)) return id;
        id = ++nextDiscEntityId;
        discEntityIds.Add(instanceId, id);
        return id;
    }

    PowerupType PredictionPowersForOwnedDiscs(
        PowerupType actorPowerup, int slot, PlayableOnlineDiscFrame[] discs, int discCount)
    {
        PowerupType powers = actorPowerup;
        for (int i = 0; i < discCount; i++)
        {
            if (discs[i].OwnerSlot == slot) powers |= discs[i].DiscPowerup;
        }
        latestLocalActionPowerups = powers;
        return powers;
    }

    void ReportRejoinInternalFailure(string site, Exception failure)
    {
        RejoinInternalFailures++;
        Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_INTERNAL_FAILURE site=" + site +
            " type=" + failure.GetType().Name + " message=" + failure.Message +
            " session=continuing");
    }

    void DisconnectRejoinQuietly(NetworkConnection connection)
    {
        try
        {
            transport.Disconnect(connection);
        }
        catch (Exception failure)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_REJOIN_DISCONNECT_FAILED type=" +
                failure.GetType().Name + " session=continuing");
        }
    }

    /// <summary>
    /// The server's match block as the game manager holds it now: state, round, event watermarks,
    /// the winner's seat and each seat's score row (net total and penalties).
    /// </summary>
    PlayableOnlineMatchFrame CaptureMatchFrame(GameManager mgr)
    {
        var frame = new PlayableOnlineMatchFrame
        {
            GameState = mgr.gameState,
            RoundNumber = mgr.roundNumber,
            WinnerSlot = mgr.matchWinners != null && mgr.matchWinners.Count > 0
                ? ResolveWinnerSeatForWire(mgr, mgr.matchWinners[0])
                : -1,
            LatestEventId = eventJournal != null ? eventJournal.LatestEventId : 0u,
            LatestCriticalEventId = latestCriticalEventId
        };
        for (int seat = 0; seat < ActorCount; seat++)
        {
            MatchScore score;
            if (mgr.matchScores == null ||
                !mgr.matchScores.TryGetValue(ResolveRowIdForSeat(mgr, seat), out score) ||
                score == null)
            {
                continue;
            }
            frame.SetScore(seat, score.Total);
            frame.SetPenalties(seat, score.Suicides, score.TeamKills);
        }
        return frame;
    }

    /// <summary>
    /// The score row of a seat: the game manager's row for the seat's player, or else the frozen
    /// team of the seat when teams are published, or else the seat itself.
    /// </summary>
    static int ResolveRowIdForSeat(GameManager mgr, int seat)
    {
        if (mgr != null && mgr.players != null)
        {
            for (int index = 0; index < mgr.players.Count; index++)
            {
                Player player = mgr.players[index];
                if (player != null && player.playerID == seat) return mgr.GetRowID(player);
            }
        }
        if (OnlineFrozenTeams.IsPublished && OnlineFrozenTeams.TeamCount >= 2 && seat >= 0 && seat < 6)
        {
            return OnlineFrozenTeams.GetTeamAssignment(seat);
        }
        return seat;
    }

    /// <summary>The lowest seat whose score row is the given row, or -1 when no seat has it.</summary>
    int ResolveWinnerSeatForWire(GameManager mgr, int rowId)
    {
        for (int seat = 0; seat < ActorCount; seat++)
        {
            if (ResolveRowIdForSeat(mgr, seat) == rowId) return seat;
        }
        return -1;
    }

    /// <summary>
    /// Builds the arrays that hold one entry per actor, once ActorCount is known.
    /// </summary>
    void InitializeActorStorage()
    {
        latestSnapshotActors = new PlayableOnlineActorFrame[ActorCount];
        clientActorFrameScratch = new PlayableOnlineActorFrame[ActorCount];
        serverActorFrameScratch = new PlayableOnlineActorFrame[ActorCount];
        serverDashObserved = new bool[ActorCount];
        serverMotorStateScratch = new PlayerMotorState[ActorCount];
        serverActionStateScratch = new PlayableOnlineActionState[ActorCount];
        serverInputSinkScratch = new NetInputSink[ActorCount];
        serverActorSeenScratch = new bool[ActorCount];
        serverWireActorScratch = new PlayableOnlineSnapshotActorWireV28[ActorCount];
        serverWirePackedScoreScratch = new int[ActorCount];
        serverEventScoreScratch = new int[ActorCount];
        serverEventSuicideScratch = new byte[ActorCount];
        serverEventTeamKillScratch = new byte[ActorCount];
        serverLastValidAimPower = new float[ActorCount];
        lastRecordedThrowInputTicks = new uint[ActorCount];
        lastRecordedAttackInputTicks = new uint[ActorCount];
        botSeatThrowCounts = new int[ActorCount];
        botSeatAttackCounts = new int[ActorCount];
        botActionAnchors = new uint[ActorCount];
        lastDeathTypeCodes = new byte[ActorCount];
        seatAckPublicationLedger = new OnlineSeatAckPublicationLedger(ActorCount);
        lastKillerSlots = new int[ActorCount];
        ClearKillerSlots();
        floorCauseEntityIds = new uint[ActorCount];
        floorCauseEventIds = new uint[ActorCount];
        floorCauseServerTicks = new uint[ActorCount];
        previousActorStates = new Actor.ActorState[ActorCount];
        rawPointsScratch = new int[ActorCount];
        previousRawPoints = new int[ActorCount];
        rejoinSeatAccountScratch = new string[ActorCount];
        clientActorFramePool = new PlayableOnlineExactArrayPool<PlayableOnlineActorFrame>(ActorCount, 256);
        clientSnapshotReception = new PlayableOnlineSnapshotReceptionV28();
        // One owned sample: a capture not yet drained gives way to the newest one (counted).
        serverSnapshotOutbox = new PlayableOnlineSnapshotOutbox<PlayableOnlineMatchFrame, PlayableOnlineActorFrame,
            PlayableOnlineDiscFrame, PlayerMotorState, PlayableOnlineActionState, PlayableOnlineEventFrame>(1);
        serverDiscFrameCache = new PlayableOnlineExactArrayCache<PlayableOnlineDiscFrame>(MaxDiscCount);
        serverDecoyFrameCache = new PlayableOnlineExactArrayCache<PlayableOnlineSnapshotDecoyWireV14>(6);
    }

    /// <summary>
    /// The input tick a server-driven seat's actions are filed under. Bots have no client input,
    /// so each action moves the anchor on to the current server tick, and at least one past the
    /// last one, so that a seat's causal ticks strictly increase.
    /// </summary>
    uint[] botActionAnchors;

    bool IsServerDrivenSeat(int slot)
    {
        int bit = 1 << slot;
        return ((botControlledMask | benchBotSeatMask | personaSeatMask | matchmadeAiSeatMask) & bit) != 0;
    }

    void AdvanceBotActionAnchor(int slot)
    {
        if (botActionAnchors == null || slot < 0 || slot >= ActorCount || !IsServerDrivenSeat(slot)) return;
        uint next = botActionAnchors[slot] + 1u;
        botActionAnchors[slot] = serverTick > next ? serverTick : next;
    }

    bool TryResolveBotEventAnchor(int slot, out uint causalTick)
    {
        causalTick = 0u;
        if (botActionAnchors == null || slot < 0 || slot >= ActorCount || !IsServerDrivenSeat(slot)) return false;
        causalTick = botActionAnchors[slot];
        return causalTick != 0u;
    }

    /// <summary>Counts a throw or an attack of a bot-controlled seat for the round summary.</summary>
    void CountBotSeatAction(int slot, bool isThrow)
    {
        if (slot < 0 || slot >= ActorCount || (botControlledMask & (1 << slot)) == 0) return;
        if (isThrow) botSeatThrowCounts[slot]++;
        else botSeatAttackCounts[slot]++;
    }

    /// <summary>
    /// Logs a bench bot's action, at most MaximumBenchBotActionLogsPerSeatPerRound per seat and
    /// round; the rest are only counted.
    /// </summary>
    void LogBenchBotSeatAction(int slot, bool isThrow, uint causalTick, uint eventId, int variant)
    {
        if (benchBotSeatActionLogCounts == null || slot < 0 || slot >= ActorCount ||
            (benchBotSeatMask & (1 << slot)) == 0)
        {
            return;
        }
        if (benchBotSeatActionLogCounts[slot] >= MaximumBenchBotActionLogsPerSeatPerRound)
        {
            benchBotSeatActionDroppedCounts[slot]++;
            return;
        }
        benchBotSeatActionLogCounts[slot]++;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_BENCH_BOT_ACTION slot=" + slot +
            " action=" + (isThrow ? "lancer" : "attaque") + " variant=" + variant +
            " inputTick=" + causalTick + " eventId=" + eventId + " serverTick=" + serverTick);
    }

    /// <summary>
    /// The throw of a disc, once per disc entity: the thrower's seat, the hand (1 or 2) as the
    /// other slot plus one, the movement as state code, the aim power, the disc position and its
    /// flight velocity in both vectors.
    /// </summary>
    public static void NotifyAuthoritativeDiscThrown(Disc disc, Player thrower, int discSlot)
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed || !disc || !thrower ||
            thrower.playerID < 0 || thrower.playerID >= r.ActorCount || !GameManager.InstanceExists)
        {
            return;
        }
        int slot = thrower.playerID;
        // Bot seats take the bot action anchor; a human seat takes its last throw input tick. A
        // tick that does not move past the last recorded one is not sent as causal.
        r.AdvanceBotActionAnchor(slot);
        if (!r.TryResolveBotEventAnchor(slot, out uint causalTick))
        {
            NetInputSink inputSink = NetInputSink.ForSeat(slot);
            causalTick = inputSink != null ? inputSink.LastThrowInputTick : 0u;
        }
        if (causalTick <= r.lastRecordedThrowInputTicks[slot]) causalTick = 0u;
        else r.lastRecordedThrowInputTicks[slot] = causalTick;
        r.CountBotSeatAction(slot, true);
        uint id = r.GetOrAssignDiscEntityId(disc);
        if (!r.recordedDiscThrows.Add(id)) return;
        Vector2 position = disc.transform.position;
        Vector2 velocity = disc.velocity;
        PlayableOnlineMatchFrame match = r.CaptureMatchFrame(GameManager.Instance);
        PlayableOnlineEventFrame evt = r.AppendServerEvent(
            PlayableOnlineEventType.DiscThrown, causalTick, slot, discSlot - 1, id, match,
            (byte)disc.movement, 0f, 0f, disc.aimPower, position.x, position.y,
            velocity.x, velocity.y, velocity.x, velocity.y);
        r.LogBenchBotSeatAction(slot, true, causalTick, evt.EventId, discSlot);
    }

    /// <summary>
    /// Records a throw for a disc first seen in flight without one, so that later events of the
    /// disc follow a known throw. Such a throw has no causal input tick.
    /// </summary>
    void RecordDiscThrowIfNeeded(uint id, int owner, Projectile.Movement movement, int discSlot, float aimPower)
    {
        if (!recordedDiscThrows.Add(id)) return;
        PlayableOnlineMatchFrame match = CaptureMatchFrame(GameManager.Instance);
        AppendServerEvent(PlayableOnlineEventType.DiscThrown, 0u, owner, discSlot - 1, id, match,
            (byte)movement, 0f, 0f, aimPower);
    }

    /// <summary>
    /// Sends ready bytes on the reliable control pipeline to a connection that holds no seat. A
    /// full send queue is backpressure; a connection the transport no longer knows is
    /// unreachable; anything else is a transport fault.
    /// </summary>
    JoinAdmissionSendResult TrySendRejoinBytes(NetworkConnection connection, NativeArray<byte> payload,
        int length, PlayableOnlineSendLane lane)
    {
        if (transport == null || !transport.IsCreated || length <= 0 || length > payload.Length)
        {
            return JoinAdmissionSendResult.RefusedBeforeSend;
        }
        DataStreamWriter writer;
        int begin = transport.BeginSendControlReliable(connection, out writer);
        JoinAdmissionSendResult beginResult = RejoinSendResult(
            PlayableOnlineBackpressurePolicy.ResolveBegin(lane, begin));
        if (beginResult != JoinAdmissionSendResult.Sent) return beginResult;
        writer.WriteBytes(payload.GetSubArray(0, length));
        if (writer.HasFailedWrites)
        {
            transport.AbortSend(writer);
            return JoinAdmissionSendResult.RefusedBeforeSend;
        }
        int end = transport.EndSend(writer);
        JoinAdmissionSendResult endResult = RejoinSendResult(
            PlayableOnlineBackpressurePolicy.ResolveEnd(lane, end));
        if (endResult == JoinAdmissionSendResult.Sent) rejoinFlushRequested = true;
        return endResult;
    }

    static JoinAdmissionSendResult RejoinSendResult(PlayableOnlineSendDisposition disposition)
    {
        if (disposition == PlayableOnlineSendDisposition.Sent) return JoinAdmissionSendResult.Sent;
        if (disposition == PlayableOnlineSendDisposition.RetainAndRetry ||
            disposition == PlayableOnlineSendDisposition.DropBestEffort)
        {
            return JoinAdmissionSendResult.Backpressure;
        }
        if (disposition == PlayableOnlineSendDisposition.FailPeer) return JoinAdmissionSendResult.PeerUnreachable;
        return JoinAdmissionSendResult.TransportFault;
    }

    /// <summary>
    /// Sends the lobby messages an admitted returnee needs before the runtime traffic, in order.
    /// A message goes out whole or stays at the head for the next tick; once all are sent the
    /// queue is dropped. A connection that cannot take them ends its attempt.
    /// </summary>
    void SendRejoinLaunchPacket(RejoinConnection entry, ref bool sendPending)
    {
        while (entry.LaunchMessages != null && entry.LaunchMessages.Count > 0)
        {
            byte[] message = entry.LaunchMessages.Peek();
            JoinAdmissionSendResult result;
            NativeArray<byte> payload = new NativeArray<byte>(message, Allocator.Temp);
            try
            {
                result = TrySendRejoinBytes(entry.Connection, payload, message.Length,
                    PlayableOnlineSendLane.ControlReliable);
            }
            finally
            {
                payload.Dispose();
            }
            if (result == JoinAdmissionSendResult.Backpressure) return;
            if (result != JoinAdmissionSendResult.Sent)
            {
                EndRejoinWaiting(entry, "paquet-de-lancement", true, false);
                return;
            }
            entry.LaunchMessages.Dequeue();
            sendPending = true;
        }
        entry.LaunchMessages = null;
    }

    /// <summary>Frees the admission of an attempt that ends without taking its seat.</summary>
    void ReleaseRejoinAttempt(RejoinConnection entry)
    {
        if (entry.Attempt == null) return;
        JoinAdmissionRegistry registry = RejoinRegistry;
        if (registry != null) registry.Release(entry.Attempt);
        entry.Attempt = null;
    }

    /// <summary>
    /// The server's fixed-step hooks, called by the player loop before and after each physics
    /// step. They reach the live server runtime, and a failure inside a step fails the runtime
    /// as one in Update does.
    /// </summary>
    static void DispatchServerFixedTickBegin()
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed) return;
        try
        {
            r.BeginServerFixedTick();
        }
        catch (Exception exception)
        {
            r.FailRuntime(exception.GetType().Name + ":" + exception.Message, exception);
        }
    }

    static void DispatchServerFixedTickEndCapture()
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed) return;
        try
        {
            r.EndServerFixedTickAndCapture();
        }
        catch (Exception exception)
        {
            r.FailRuntime(exception.GetType().Name + ":" + exception.Message, exception);
        }
    }

    /// <summary>
    /// One handshake message of a connection without a seat. A proof waits its turn in the
    /// verification budget; anything else goes through the join admission at once.
    /// </summary>
    void HandleRejoinHandshakeMessage(RejoinConnection entry, byte messageType,
        ref DataStreamReader stream, double now)
    {
        if (messageType == JoinAdmissionHandshake.ClientProofMessage && !entry.VerificationPending)
        {
            int length = stream.Length - stream.GetBytesRead();
            if (length > 0 && length <= JoinAdmissionHandshake.MaximumProofLength)
            {
                var proof = new byte[length];
                for (int i = 0; i < length; i++) proof[i] = stream.ReadByte();
                entry.PendingProof = proof;
                entry.VerificationPending = true;
                entry.VerificationOrder = ++rejoinVerificationOrder;
                return;
            }
        }
        var connection = new RejoinAdmissionConnection(this, entry, now);
        JoinAdmissionHandshake.Process(ref connection, RejoinRegistry, 35, rejoinCatalogFingerprint,
            messageType, ref stream);
    }

    /// <summary>
    /// Verifies the waiting proofs oldest first, as far as the verification budget allows; a
    /// proof the budget refuses stays for a later tick.
    /// </summary>
    void ServiceRejoinVerifications(double now)
    {
        while (true)
        {
            RejoinConnection next = null;
            foreach (RejoinConnection entry in rejoinHandshakes)
            {
                if (entry.Outcome == RejoinOutcome.None && entry.VerificationPending &&
                    (next == null || entry.VerificationOrder < next.VerificationOrder))
                {
                    next = entry;
                }
            }
            if (next == null || !rejoinVerificationBudget.TryTake(now)) return;
            byte[] proof = next.PendingProof;
            next.PendingProof = null;
            next.VerificationPending = false;
            NativeArray<byte> payload = new NativeArray<byte>(proof, Allocator.Temp);
            try
            {
                var reader = new DataStreamReader(payload);
                var connection = new RejoinAdmissionConnection(this, next, now);
                JoinAdmissionHandshake.Process(ref connection, RejoinRegistry, 35,
                    rejoinCatalogFingerprint, JoinAdmissionHandshake.ClientProofMessage, ref reader);
            }
            catch (Exception internalFailure)
            {
                ReportRejoinInternalFailure("verification", internalFailure);
                if (next.Outcome == RejoinOutcome.None)
                {
                    next.Outcome = RejoinOutcome.Release;
                    next.OutcomeReason = "defaillance-interne";
                }
            }
            finally
            {
                payload.Dispose();
            }
            SettleRejoinHandshake(next, now);
        }
    }

    /// <summary>
    /// Expires the attempts past their admission deadline (they are refused) and the
    /// connections that sent no hello within the handshake timeout (they are released).
    /// </summary>
    void ExpireRejoinHandshakes(double now)
    {
        JoinAdmissionRegistry registry = RejoinRegistry;
        for (int i = rejoinHandshakes.Count - 1; i >= 0; i--)
        {
            if (i >= rejoinHandshakes.Count) continue;
            RejoinConnection entry = rejoinHandshakes[i];
            if (entry.Outcome != RejoinOutcome.None) continue;
            var connection = new RejoinAdmissionConnection(this, entry, now);
            if (JoinAdmissionHandshake.ExpireIfNeeded(ref connection, registry))
            {
                RejoinHandshakesExpired++;
            }
            else if (entry.Attempt == null && !entry.VerificationPending &&
                now - entry.AcceptedAtSeconds >= JoinAdmissionRegistry.HandshakeTimeoutMilliseconds / 1000d)
            {
                RejoinHandshakesExpired++;
                entry.Outcome = RejoinOutcome.Release;
                entry.OutcomeReason = "poignee-expiree";
            }
            SettleRejoinHandshake(entry, now);
        }
    }

    void RefuseRejoinHandshake(RejoinConnection entry, JoinAdmissionReason reason, string detail, double now)
    {
        // The first sixteen refusals are logged in full, then one in a hundred.
        long refusal = ++rejoinRefusalLogCount;
        if (refusal <= 16 || refusal % 100 == 0)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_REJOIN_HANDSHAKE_REFUSED reason=" +
                JoinAdmissionReasonCode.Describe(reason) + " detail=" + detail + " count=" + refusal);
        }
        var connection = new RejoinAdmissionConnection(this, entry, now);
        JoinAdmissionHandshake.Reject(ref connection, reason);
    }

    /// <summary>
    /// Acts on a handshake's outcome once it has one: an admitted connection takes its seat on
    /// the waiting list, a refused one lingers in the closing list so its rejection is delivered,
    /// a released or dead one is dropped. Its admission is freed unless it was admitted.
    /// </summary>
    void SettleRejoinHandshake(RejoinConnection entry, double now)
    {
        if (entry.Outcome == RejoinOutcome.None) return;
        rejoinHandshakes.Remove(entry);
        if (entry.Outcome == RejoinOutcome.Admitted)
        {
            JoinAdmissionReason refusal;
            if (TryPlaceAdmittedReturnee(entry, now, out refusal))
            {
                RejoinAdmissions++;
                return;
            }
            entry.Outcome = RejoinOutcome.None;
            RefuseRejoinHandshake(entry, refusal, "siege", now);
        }
        ReleaseRejoinAttempt(entry);
        if (entry.Outcome == RejoinOutcome.Refused)
        {
            RejoinHandshakesRefused++;
            closingConnections.Add(new ClosingConnection
            {
                Connection = entry.Connection,
                Slot = entry.Seat,
                NoticePending = false,
                RejoinRejection = true,
                DisconnectAtSeconds = now + 0.5,
                Reason = "poignee:" + FirstToken(entry.OutcomeReason ?? "refus")
            });
            return;
        }
        DisconnectRejoinQuietly(entry.Connection);
    }

    /// <summary>
    /// The seat of an admitted returnee is the one its account held. It must still be a human
    /// seat that is gone and may come back; a newer return for the same seat displaces the one
    /// already waiting. The returnee then waits, counted, with the launch messages to replay.
    /// </summary>
    bool TryPlaceAdmittedReturnee(RejoinConnection entry, double now, out JoinAdmissionReason refusal)
    {
        refusal = JoinAdmissionReason.None;
        if (!ServerRejoinPossible || serverRejoinFoundations == null)
        {
            refusal = JoinAdmissionReason.RejoinMatchOver;
            return false;
        }
        int seat = -1;
        for (int slot = 0; slot < ActorCount && entry.Attempt != null; slot++)
        {
            JoinAdmissionAttempt held = serverRejoinFoundations.GetSeatAdmission(slot);
            if (held != null && held.AccountId == entry.Attempt.AccountId)
            {
                seat = slot;
                break;
            }
        }
        if (seat < 0)
        {
            refusal = JoinAdmissionReason.RejoinNotParticipant;
            return false;
        }
        ServerPeer peer = serverPeers[seat];
        if (peer.Presence == OnlineSeatPresence.Quit)
        {
            refusal = JoinAdmissionReason.RejoinSeatLeft;
            return false;
        }
        if (peer.Connected || !IsHumanSeat(peer))
        {
            refusal = JoinAdmissionReason.RejoinSeatBusy;
            return false;
        }
        for (int i = rejoinWaiting.Count - 1; i >= 0; i--)
        {
            if (rejoinWaiting[i].Seat != seat) continue;
            RejoinHandshakesDisplaced++;
            EndRejoinWaiting(rejoinWaiting[i], "deplace-par-un-retour-plus-recent", false, true);
        }
        entry.Seat = seat;
        entry.Phase = RejoinPhase.Waiting;
        entry.LastActivity = now;
        entry.Telemetry = new PlayableOnlinePeerTelemetry(now);
        entry.LaunchMessages = BuildRejoinLaunchMessages(seat);
        entry.Counted = true;
        serverAdmittedWaitingCount++;
        emptyShutdownPolicy?.PeerJoined();
        rejoinWaiting.Add(entry);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_ADMITTED slot=" + seat +
            " launchMessages=" + entry.LaunchMessages.Count + " waiting=" + rejoinWaiting.Count);
        return true;
    }

    /// <summary>
    /// RejoinAccepted for the seat, then the launch as the lobby sent it: roster, tuning,
    /// appearances, rewards, names and MatchStart.
    /// </summary>
    Queue<byte[]> BuildRejoinLaunchMessages(int seat)
    {
        var messages = new Queue<byte[]>();
        var accepted = new byte[RejoinAcceptedWireV28.MessageBytes];
        NativeArray<byte> buffer = new NativeArray<byte>(accepted.Length, Allocator.Temp);
        try
        {
            var writer = new DataStreamWriter(buffer);
            bool matchmade = customGame != null && customGame.Matchmade;
            if (!RejoinAcceptedWireV28.TryWrite(ref writer, seat, ActorCount, matchmade))
                throw new InvalidOperationException("rejoin-accepted-unwritable");
            buffer.CopyTo(accepted);
        }
        finally
        {
            buffer.Dispose();
        }
        messages.Enqueue(accepted);
        PlayableOnlineLaunchPacket packet = serverRejoinFoundations.Packet;
        Enqueue(messages, packet.RosterMessage);
        Enqueue(messages, packet.MatchTuningMessage);
        EnqueueAll(messages, packet.SeatAppearanceMessages);
        EnqueueAll(messages, packet.SeatRewardsV27Messages);
        EnqueueAll(messages, packet.SeatRewardsV28Messages);
        Enqueue(messages, packet.SeatNamesMessage);
        Enqueue(messages, packet.MatchStartMessage);
        return messages;
    }

    static void Enqueue(Queue<byte[]> messages, byte[] message)
    {
        if (message != null && message.Length > 0) messages.Enqueue(message);
    }

    static void EnqueueAll(Queue<byte[]> messages, byte[][] batch)
    {
        if (batch == null) return;
        for (int i = 0; i < batch.Length; i++) Enqueue(messages, batch[i]);
    }

    /// <summary>The join admission's view of a connection without a seat.</summary>
    struct RejoinAdmissionConnection : IJoinAdmissionConnection
    {
        readonly PlayableOnlineRuntime runtime;
        readonly RejoinConnection entry;
        readonly double now;

        public RejoinAdmissionConnection(PlayableOnlineRuntime runtime, RejoinConnection entry, double now)
        {
            this.runtime = runtime;
            this.entry = entry;
            this.now = now;
        }

        public string LogTag { get { return "PLAYABLE_REJOIN"; } }

        public JoinAdmissionAttempt Attempt
        {
            get { return entry.Attempt; }
            set { entry.Attempt = value; }
        }

        public JoinAdmissionSendResult SendVersionRejected(byte expectedVersion, byte receivedVersion)
        {
            return Send(new byte[] { JoinAdmissionHandshake.VersionRejectedMessage, expectedVersion, receivedVersion });
        }

        public JoinAdmissionSendResult SendCatalogRejected()
        {
            return Send(new byte[] { JoinAdmissionHandshake.CatalogRejectedMessage });
        }

        public JoinAdmissionSendResult SendServerChallenge(byte[] nonce)
        {
            NativeArray<byte> buffer = new NativeArray<byte>(1 + JoinAdmissionRegistry.NonceLength, Allocator.Temp);
            try
            {
                var writer = new DataStreamWriter(buffer);
                if (!JoinAdmissionHandshake.TryWriteServerChallenge(ref writer, nonce))
                    return JoinAdmissionSendResult.RefusedBeforeSend;
                return runtime.TrySendRejoinBytes(entry.Connection, buffer, writer.Length,
                    PlayableOnlineSendLane.Dead);
            }
            finally
            {
                buffer.Dispose();
            }
        }

        public JoinAdmissionSendResult SendAdmissionRejected(JoinAdmissionReason reason)
        {
            return Send(new byte[] { JoinAdmissionHandshake.AdmissionRejectedMessage, (byte)reason });
        }

        public void FlushSend()
        {
            runtime.rejoinFlushRequested = true;
        }

        public void BeginRejectionLinger()
        {
            entry.Outcome = RejoinOutcome.Refused;
            if (entry.OutcomeReason == null) entry.OutcomeReason = "refus";
        }

        public void ReleaseUnreachable(byte message)
        {
            entry.Outcome = RejoinOutcome.Dead;
            entry.OutcomeReason = "injoignable-" + message;
        }

        public void RequestRelease(string reason)
        {
            entry.Outcome = RejoinOutcome.Release;
            entry.OutcomeReason = reason;
        }

        public void Admit()
        {
            entry.Outcome = RejoinOutcome.Admitted;
        }

        JoinAdmissionSendResult Send(byte[] message)
        {
            NativeArray<byte> buffer = new NativeArray<byte>(message, Allocator.Temp);
            try
            {
                return runtime.TrySendRejoinBytes(entry.Connection, buffer, message.Length,
                    PlayableOnlineSendLane.Dead);
            }
            finally
            {
                buffer.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends one snapshot page to one peer on the snapshot stream: the wire frame is built and
    /// checked for the peer, backpressure drops it (the next sample supersedes it), a failure of
    /// the peer's connection closes that peer, anything else fails the runtime. pageSent is true
    /// for the first peer of a page.
    /// </summary>
    bool SendCapturedSnapshot(ServerPeer peer, in PlayableOnlineSnapshotFrame page, bool pageSent,
        ref bool sendPending)
    {
        if (!TryBuildSnapshotWireV28(peer, in page, out PlayableOnlineSnapshotWireFrameV28 wire))
            return false;
        int begin = transport.BeginSendSnapshotStream(peer.Connection, out DataStreamWriter writer);
        PlayableOnlineSendDisposition disposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.SimulationSnapshot, begin);
        if (disposition == PlayableOnlineSendDisposition.Drop)
        {
            RecordBestEffortBackpressureDrop(PlayableOnlineSendLane.SimulationSnapshot,
                peer.Telemetry, "begin", begin, peer.Slot);
            return false;
        }
        if (disposition == PlayableOnlineSendDisposition.FailAbsentPeerOrTransientBacklog &&
            TryAbsorbPeerScopedSendFailure(peer.Slot, PlayableOnlineSendLane.SimulationSnapshot,
                "begin", begin))
        {
            return false;
        }
        if (disposition != PlayableOnlineSendDisposition.Proceed)
        {
            throw new InvalidOperationException("snapshot-begin-send:" +
                PlayableOnlineBackpressurePolicy.DescribeUtpStatus(begin));
        }
        PlayableOnlineSnapshotWireV28.Write(ref writer, ref wire, ActorCount);
        int bytes = writer.Length;
        if (!TryCompleteBestEffortSend(writer, PlayableOnlineSendLane.SimulationSnapshot,
                "snapshot", peer.Slot, out int endStatus))
        {
            RecordBestEffortBackpressureDrop(PlayableOnlineSendLane.SimulationSnapshot,
                peer.Telemetry, "end", endStatus, peer.Slot);
            return false;
        }
        SnapshotsSent++;
        SnapshotBytesSent += bytes;
        EventsSent += wire.EventCount;
        sendPending = true;
        return true;
    }

    /// <summary>
    /// Message type bytes on the reliable control pipeline. They share one byte space with the
    /// lobby messages that can still arrive on the same connection (Ping 4, Pong 5, team
    /// configuration 15) and with OnlineProtocolV28 (94 to 99).
    /// </summary>
    enum ControlMessage : byte
    {
        LobbyPing = 4,
        Pong = 5,
        TeamConfiguration = 15,
        TransferStateReady = 16,
        DeterministicSkinDigest = 30,
        Heartbeat = 80,
        HeartbeatAcknowledged = 81,
        HeartbeatAckV15 = HeartbeatAcknowledged,
        LevelLoad = 82,
        LevelLoaded = 83,
        RoundStart = 84,
        ReturnToLobby = 85,
        RematchReady = 86,
        RematchState = 87,
        RematchStart = 88,
        CriticalEvent = 89,
        MatchAwards = 90,
        PeerLeft = 91,
        ServerHeartbeat = 92
    }

    enum DeferredTransitionKind : byte
    {
        MatchAwards,
        LevelLoad,
        RoundStart,
        ReturnToLobby,
        RematchState,
        RematchStart
    }

    struct DeferredTransition
    {
        public DeferredTransitionKind Kind;
        public uint Watermark;
        public uint Value;
        public byte ReadyMask;
        public PlayableOnlineLevelTransitionFrameV15 Level;
    }

    struct ServerEventMark
    {
        public PlayableOnlineEventType Type;
        public int SubjectSlot;
        public int OtherSlot;
        public uint ServerTick;
        public float Realtime;
    }

    struct LocalActionMark
    {
        public byte Kind;
        public float Realtime;
        public int Frame;
    }

    struct PendingPredictedAttack
    {
        public uint causalTick;
        public Vector2 direction;
        public float latchedAt;
        public int latchedFrame;
        public int variant;
    }

    enum RejoinPhase : byte
    {
        Handshake,
        Waiting
    }

    /// <summary>
    /// How a handshake ended: not yet, admitted to the waiting list, refused with a rejection
    /// that lingers to be delivered, released on request, or dead (unreachable or disconnected).
    /// </summary>
    enum RejoinOutcome : byte
    {
        None,
        Admitted,
        Refused,
        Release,
        Dead
    }

    /// <summary>
    /// One seat on the server: its connection, liveness, presence and the per-connection snapshot,
    /// dynamic-state and reliable-transition state. A promotion copies the connection fields over
    /// from a RejoinConnection and resets the rest.
    /// </summary>
    sealed class ServerPeer
    {
        public ServerPeer(double now)
        {
            Telemetry = new PlayableOnlinePeerTelemetry(now);
        }

        public NetworkConnection Connection;
        public int Slot;
        public bool Connected;
        public bool CountedForShutdown;
        public double LastActivity;
        public bool RuntimeTrafficObserved;
        public PlayableOnlinePeerTelemetry Telemetry;
        public PlayableOnlinePeerRateController RateController;
        public PlayableOnlinePeerLivenessDeadline LivenessDeadline;
        public uint HeartbeatSequence;
        public uint LastHeartbeatAcknowledged;
        public bool HasQualityFeedback;
        public double QualityFeedbackReceivedAtSeconds;
        public PlayableOnlineQualityFeedbackV15 QualityFeedback;
        public bool ClientCapabilitiesReceived;
        public uint ClientCapabilities;
        public PlayableOnlineAdaptiveInputQueuePolicyV28 InputQueuePolicy;
        public readonly PlayableOnlineCausalEdgeRecord[] CausalEdgeScratch =
            new PlayableOnlineCausalEdgeRecord[64];
        public uint LastCommandTick;
        public double InactiveSeconds;
        public uint InactiveBotLastIgnoredCommandTick;

        public OnlineSeatPresence Presence;
        public double NotPresentSinceSeconds = double.NaN;
        public double PausedAtSeconds = double.NaN;
        public double PauseDeadlineSeconds = double.NaN;
        public double PausedSecondsThisRound;
        public bool PausedTrafficReduced;
        public bool PauseStreamBroken;
        public bool DepartureRequested;
        public int IntentLogsThisRound;
        public int IntentLogsSuppressed;
        public readonly ServerNoticeCode[] PendingNotices =
            new ServerNoticeCode[MaximumServerNoticesPerPeer];
        public int PendingNoticeCount;

        public uint LoadedLevelEpoch;
        public uint LevelBarrierExcusedEpoch;
        public bool RematchReady;

        public readonly PlayableOnlineCriticalEventQueue CriticalEvents =
            new PlayableOnlineCriticalEventQueue(ServerPeerCriticalOutboxCapacity, "server-peer");
        public bool CriticalSendDeferred;
        public readonly DeferredTransition[] DeferredTransitions =
            new DeferredTransition[MaximumDeferredTransitionsPerPeer];
        public int DeferredTransitionCount;
        public readonly PlayableOnlineReliableTransitionOutbox DeferredTransitionOutbox =
            new PlayableOnlineReliableTransitionOutbox();

        public bool HandbackPending;
        public bool PromotionSeatRestorePending;
        public uint HandbackAck;
        public uint HandbackAnchor;
        public byte HandbackMask;

        public bool SnapshotDueForSample;
        public uint SnapshotTick;
        public uint SnapshotSequence;
        public readonly PlayableOnlineSnapshotEmissionStateV28 SnapshotEmission =
            new PlayableOnlineSnapshotEmissionStateV28();
        public PlayableOnlineSnapshotEmissionPlanV28 SnapshotPlan;
        public bool SnapshotExactSelf;

        public bool HasDynamicRegistryGeneration;
        public uint DynamicRegistryGeneration;
        public int DynamicCaptureCursor;
        public int PendingDynamicCaptureCursor;
        public bool DynamicSnapshotSentForSample;
        public bool DynamicEmissionInvalidWarned;
        public bool DynamicEmissionSkipWarned;
        public long DynamicEntriesSkippedTotal;
        public readonly PlayableOnlineDynamicStateWireV14[] DynamicStateScratch =
            new PlayableOnlineDynamicStateWireV14[MaxDynamicStatesPerSnapshot];
        public bool DynamicCoverageActive;
        public int DynamicCoverageRoundNumber;
        public uint DynamicCoverageGeneration;
        public int DynamicCoverageTotalCount;
        public int DynamicCoverageRateMask;
        public readonly bool[] DynamicEmittedIndices = new bool[256];
    }

    /// <summary>
    /// A connection that came back for a seat: first in the handshake table, then on the waiting
    /// list while it is invited, loads the level and is promoted onto its seat.
    /// </summary>
    sealed class RejoinConnection
    {
        public NetworkConnection Connection;
        public OnlineRejoinAddressKey Key;
        public double AcceptedAtSeconds;
        public RejoinPhase Phase;
        public RejoinOutcome Outcome;
        public string OutcomeReason;
        public bool VerificationPending;
        public byte[] PendingProof;
        public long VerificationOrder;
        public JoinAdmissionAttempt Attempt;
        public int Seat = -1;
        public bool Counted;
        public Queue<byte[]> LaunchMessages;
        public double LastActivity;
        public bool RuntimeTrafficObserved;
        public PlayableOnlinePeerTelemetry Telemetry;
        public PlayableOnlinePeerLivenessDeadline LivenessDeadline;
        public uint HeartbeatSequence;
        public uint LastHeartbeatAcknowledged;
        public bool HasQualityFeedback;
        public double QualityFeedbackReceivedAtSeconds;
        public PlayableOnlineQualityFeedbackV15 QualityFeedback;
        public bool ClientCapabilitiesReceived;
        public uint ClientCapabilities;
        /// <summary>0 not armed, 1 armed, 2 invite (99) sent, 3 level load (82) sent as well.</summary>
        public int InviteStage;
        public uint InvitedEpoch;
        public double InvitedAtSeconds;
        public uint LoadedEpoch;
        public uint DeferredEpoch;
        public int Deferrals;
        public bool DeferNoticePending;
    }

    /// <summary>
    /// A connection kept for a short while after its seat or attempt closed, so a last notice can
    /// go out before the disconnect.
    /// </summary>
    struct ClosingConnection
    {
        public NetworkConnection Connection;
        public int Slot;
        public bool NoticePending;
        public ServerNoticeCode NoticeCode;
        public double DisconnectAtSeconds;
        public string Reason;
        public bool RejoinRejection;
    }
}
