/*
 * Tears down the online runtime when Unity destroys it, and declares much of its shared per-match
 * state plus the nested helpers that feed match traces and replays. OnDestroy clears match
 * collections and stops recorders first, then logs its summaries from counters that are still
 * live, and only after that disposes the transport and releases the Instance slot. The field block
 * holds buffers, pools, rings, outboxes and NaN or -1 sentinels used by the other parts of the
 * class. RuntimeMatchTraceWorld answers trace queries by reading the owning runtime directly.
 * MatchTraceSinkObserver is called by input sinks and forwards frames, edges, command results and
 * fixed steps into matchTrace, measuring each append. ReplayCaptureFrame is a fixed buffer of
 * doubles, and ReplayCaptureSink reports its recording state through flags read with
 * Volatile.Read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using SOLVEDEX.Replays;
using Debug = UnityEngine.Debug;
using Input = UnityEngine.Input;
using Mathf = UnityEngine.Mathf;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using Object = UnityEngine.Object;
using SleepMode = UnityEngine.SleepTimeout;
using SystemInfo = UnityEngine.SystemInfo;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Unity calls this once when the component is destroyed; the steps are ordered so that every
    /// summary line below is built before the transport is disposed and before Instance is cleared.
    /// </summary>
    void OnDestroy()
    {
        // The frozen-time, frozen-team and matchmade-loadout collections are emptied first so that
        // no per-match data carries into the next runtime.
        OnlineFrozenTimeEffects.Clear();
        OnlineFrozenTeams.Clear();
        OnlineMatchmadeLoadouts.Clear();
        OnlineSeatCorps.OublierLeMatch("runtime-detruit");
        OublierLesEmotes();
        // A parked server is unparked on teardown, so the parked state does not outlive this
        // runtime.
        if (serverParked) {
            SetServerParked(false);
        }
        // The recorder is stopped only when one exists, tagged with the same teardown reason
        // string as the seat-body call above.
        if (snapshotRecorder != null) {
            StopSnapshotRecorder("runtime-detruit");
        }
        DisposeMatchTrace();
        DisposeReplay();
        // Only a client that did not fail emits the network summary; the label is "quit" when the
        // application is quitting and "left" otherwise.
        if (!isServer && !failed) {
            EmitClientNetworkSummary(applicationQuitting ? "quit" : "left");
        }
        // The static observer slot is reset only while it still holds this runtime's provider, so
        // a provider installed later by another runtime stays in place.
        if (serverInputObserverProvider != null &&
            ReferenceEquals(NetInputSink.InputObserverForSeat, serverInputObserverProvider)) {
            NetInputSink.InputObserverForSeat = null;
            NetInputSink.RefreshInputObservers();
        }
        // The telemetry summary is written here only if it was not already logged during the
        // match, which avoids a duplicate line; the reason string reflects whether the runtime
        // failed.
        if (!telemetryMatchSummaryLogged) {
            LogTelemetrySummaries(failed ? "runtime-failed" : "runtime-destroy", false);
        }
        // On a client, the prediction and local-path-echo metrics are passed true, which the
        // "Maybe" helpers take as a request to log now.
        if (!isServer) {
            MaybeLogPredictionMetric(true);
            MaybeLogLocalPathEchoMetric(true);
        }

        // The reported peak is the largest of the client inbox peak and every server peer's
        // critical queue peak. For example, an inbox peak of 3 and peer peaks of 7 and 5 report 7.
        int criticalQueuePeak = criticalEventInbox.PeakCount;
        if (serverPeers != null) {
            for (int i = 0; i < serverPeers.Length; i++) {
                // Each peer's dynamic coverage is closed with the same failure-dependent reason,
                // in the same pass that folds its queue peak into the maximum.
                CompletePeerDynamicCoverage(
                    serverPeers[i],
                    failed ? "runtime-failed" : "runtime-destroy");
                criticalQueuePeak = Mathf.Max(
                    criticalQueuePeak, serverPeers[i].CriticalEvents.PeakCount);
            }
        }

        string side = isServer ? "server" : "client";
        // The two discard counters fall back to 0 when no client snapshot reception object exists,
        // as on a server, so the summary always has a number for them.
        long awaitingMatchBlock = clientSnapshotReception != null
            ? clientSnapshotReception.DiscardedAwaitingMatchBlock : 0L;
        long awaitingExactSelf = clientSnapshotReception != null
            ? clientSnapshotReception.DiscardedAwaitingExactSelf : 0L;
        // One space-separated key=value line holds all runtime counters. The criticalQueueCapacity
        // value of 128 matches the capacity criticalEventInbox is built with, so a change to one
        // needs the other.
        Debug.Log(
            "[SOLVEDEXNet] PLAYABLE_RUNTIME_SUMMARY side=" + side +
            " slot=" + localSlot.ToString() +
            " commandsSent=" + CommandsSent.ToString() +
            " commandsCoalesced=" + CommandsCoalesced.ToString() +
            " commandsReceived=" + CommandsReceived.ToString() +
            " snapshotsSent=" + SnapshotsSent.ToString() +
            " snapshotsReceived=" + SnapshotsReceived.ToString() +
            " malformed=" + MalformedPackets.ToString() +
            " eventsSent=" + EventsSent.ToString() +
            " eventsReceived=" + EventsReceived.ToString() +
            " eventGaps=" + EventGapsObserved.ToString() +
            " criticalSent=" + CriticalEventsSent.ToString() +
            " criticalReceived=" + CriticalEventsReceived.ToString() +
            " criticalApplied=" + CriticalEventsApplied.ToString() +
            " criticalDeferrals=" + CriticalSendDeferrals.ToString() +
            " commandBackpressureDrops=" + CommandBackpressureDrops.ToString() +
            " snapshotBackpressureDrops=" + SnapshotBackpressureDrops.ToString() +
            " snapshotWire=" + ((byte)95).ToString() +
            " snapshotBytesSent=" + SnapshotBytesSent.ToString() +
            " snapshotBytesReceived=" + SnapshotBytesReceived.ToString() +
            " snapshotLargestPacket=" + SnapshotLargestPacketBytes.ToString() +
            " snapshotEventsTrimmed=" + SnapshotEventsTrimmed.ToString() +
            " snapshotWireRefusals=" + SnapshotWireRefusals.ToString() +
            " snapshotPowerupDegraded=" + SnapshotPowerupWordsDegraded.ToString() +
            " snapshotsRejected=" + SnapshotsRejected.ToString() +
            " snapshotsAwaitingMatchBlock=" + awaitingMatchBlock.ToString() +
            " snapshotsAwaitingExactSelf=" + awaitingExactSelf.ToString() +
            " peerScopedSendFailures=" + PeerScopedSendFailures.ToString() +
            " causalEdgesCaptured=" + CausalEdgesCaptured.ToString() +
            " causalEdgeRecordsSent=" + CausalEdgeRecordsSent.ToString() +
            " causalEdgesAcked=" + CausalEdgesAcknowledged.ToString() +
            " causalEdgesExpired=" + CausalEdgesExpired.ToString() +
            " causalEdgesPending=" + causalEdgeLedger.PendingCount.ToString() +
            " criticalQueueCapacity=" + 128.ToString() +
            " criticalQueuePeak=" + criticalQueuePeak.ToString() +
            " criticalPressureDropped=" + CriticalEventsDroppedUnderPressure.ToString() +
            " criticalPressureForced=" + CriticalEventsForcedUnderPressure.ToString() +
            " discTapPeak=" + discTransitionTapPeak.ToString() +
            " discTapDropped=" + discTransitionTapsDropped.ToString() +
            " starvationEvents=" + TickStarvationEvents.ToString() +
            " ticksDropped=" + TicksDropped.ToString() +
            " simulationClockExpectedUnscaledSteps=" +
                simulationClockTracker.TotalExpectedUnscaledSteps.ToString() +
            " simulationClockExpectedExecutableSteps=" +
                simulationClockTracker.TotalExpectedExecutableSteps.ToString() +
            " simulationClockFixedSteps=" +
                simulationClockTracker.TotalFixedSteps.ToString() +
            " simulationClockDriftTicks=" +
                simulationClockTracker.CurrentDriftTicks.ToString() +
            " simulationClockResidualExecutionDriftTicks=" +
                simulationClockTracker.CurrentResidualExecutionDriftTicks.ToString() +
            " simulationClockMaxAbsDriftTicks=" +
                simulationClockTracker.MaximumAbsoluteDriftTicks.ToString() +
            " simulationClockClampEvents=" +
                simulationClockTracker.ClampEventCount.ToString() +
            " simulationStepsClamped=" +
                simulationClockTracker.TotalClampedSteps.ToString() +
            " snapshotSamplesDropped=" + serverSnapshotOutbox.DroppedSamples.ToString() +
            " failed=" + (failed ? 1 : 0).ToString());
        // The tuning summary follows the runtime summary and also runs before the transport is
        // disposed.
        LogNetTuningSummary();

        // The truncation summary is logged only when at least one of these ten counters is
        // positive. Companion counters such as the omitted, unregistered and invalid frame counts
        // do not gate the line but are printed with it.
        if (DiscCaptureTruncations > 0L || DecoyCaptureTruncations > 0L ||
            ActorWireFramesSanitized > 0L || ActorWireNonFiniteObservations > 0L ||
            EntityWireFramesSanitized > 0L || EntityWireFramesSkipped > 0L ||
            SnapshotCaptureRefusals > 0L || DecoyFramesSkipped > 0L ||
            DiscMultiBurstRefusals > 0L || PowerupCaptureTruncations > 0L) {
            Debug.Log(
                "[SOLVEDEXNet] PLAYABLE_CAPTURE_TRUNCATION_SUMMARY side=" + side +
                " slot=" + localSlot.ToString() +
                " discCaptureTruncations=" + DiscCaptureTruncations.ToString() +
                " discFramesOmitted=" + DiscFramesOmitted.ToString() +
                " decoyCaptureTruncations=" + DecoyCaptureTruncations.ToString() +
                " decoyFramesOmitted=" + DecoyFramesOmitted.ToString() +
                " actorWireFramesSanitized=" + ActorWireFramesSanitized.ToString() +
                " actorWireNonFiniteObservations=" + ActorWireNonFiniteObservations.ToString() +
                " entityWireFramesSanitized=" + EntityWireFramesSanitized.ToString() +
                " entityWireFramesSkipped=" + EntityWireFramesSkipped.ToString() +
                " snapshotCaptureRefusals=" + SnapshotCaptureRefusals.ToString() +
                " decoyFramesSkipped=" + DecoyFramesSkipped.ToString() +
                " decoyFramesUnregistered=" + DecoyFramesUnregistered.ToString() +
                " decoyFramesInvalid=" + DecoyFramesInvalid.ToString() +
                " discMultiBurstRefusals=" + DiscMultiBurstRefusals.ToString() +
                " powerupCaptureTruncations=" + PowerupCaptureTruncations.ToString() +
                " powerupFramesOmitted=" + PowerupFramesOmitted.ToString() +
                " powerupFramesUnregistered=" + PowerupFramesUnregistered.ToString() +
                " powerupFramesInvalid=" + PowerupFramesInvalid.ToString());
        }
        // The rejoin summary is the last log line and is still written while the transport exists.
        LogRejoinSummary();

        // The transport is disposed after all logging and the field is nulled, so later code that
        // checks for null sees it as gone.
        if (transport != null) {
            transport.Dispose();
            transport = null;
        }
        // Instance is cleared only when it still points at this object, so a replacement runtime
        // that has already set itself stays registered.
        if (Instance == this) {
            Instance = null;
        }
    }

    /// <summary>
    /// Starts from the Base tuning until other code in the class sets a match-specific one.
    /// </summary>
    MatchTuningV28 matchTuning = MatchTuningV28.Base;

    /// <summary>
    /// Serving starts as RejectAll, so no server input is accepted until other code in the class
    /// selects a serving mode.
    /// </summary>
    PlayableOnlineInputServing serverInputServing =
        PlayableOnlineInputServing.RejectAll;

    /// <summary>
    /// Both cushion-source labels start as "reglage" and are kept as plain strings.
    /// </summary>
    string clientFractionalCushionSource = "reglage";
    string clientCushionCapSource = "reglage";

    readonly List<ClosingConnection> closingConnections =
        new List<ClosingConnection>(8);

    /// <summary>
    /// Both presence delays start at 90 seconds; the fields are not readonly, so other code in the
    /// class can replace them.
    /// </summary>
    double presencePauseGraceSeconds = 90d;

    double presenceVictoryOfferDelaySeconds = 90d;

    /// <summary>
    /// Rejoin attempts are kept in two lists: handshakes in progress (initial capacity 12) and
    /// connections waiting (initial capacity 6).
    /// </summary>
    readonly List<RejoinConnection> rejoinHandshakes =
        new List<RejoinConnection>(12);
    readonly List<RejoinConnection> rejoinWaiting =
        new List<RejoinConnection>(6);
    readonly OnlineRejoinVerificationBudget rejoinVerificationBudget =
        new OnlineRejoinVerificationBudget(8d, 8d);
    /// <summary>
    /// -1 means no seat currently holds the victory offer.
    /// </summary>
    int victoryOfferSlot = -1;

    readonly ServerNoticeCode[] clientServerNotices =
        new ServerNoticeCode[8];

    readonly ClientIntentCode[] clientPendingIntents =
        new ClientIntentCode[4];
    /// <summary>
    /// These client timestamps use NaN to mean the moment has not happened yet, since any real time
    /// value would be a valid reading.
    /// </summary>
    double clientFirstRoundStartAtSeconds = double.NaN;
    double clientVictoryOfferReceivedAtSeconds = double.NaN;
    double clientRejoinHoldStartedAtSeconds = double.NaN;
    double clientRejoinWaitingSinceSeconds = double.NaN;
    readonly AuthoritativeMatchMapSequence authoritativeMatchMaps =
        new AuthoritativeMatchMapSequence();

    /// <summary>
    /// -1 until a seat is assigned, and it is printed as-is in the slot= field of the summaries.
    /// </summary>
    int localSlot = -1;

    int lastServerActivityKind = -1;
    /// <summary>
    /// The snapshot rate, the interval of 1/60 s and the server tick clock's 60 are all set to 60
    /// Hz; changing one without the others makes them disagree.
    /// </summary>
    int snapshotRateHz = 60;
    float snapshotIntervalSeconds =
        1f / 60f;
    /// <summary>
    /// Initial client snapshot queue capacity of 32, the same size pendingSnapshots is created
    /// with.
    /// </summary>
    int clientSnapshotQueueCapacity = 32;
    readonly PlayableOnlineServerTickClock serverTickClock =
        new PlayableOnlineServerTickClock(60);
    readonly PlayableOnlineSimulationClockTracker simulationClockTracker =
        new PlayableOnlineSimulationClockTracker();

    /// <summary>
    /// The ring length comes from InputRingSize, declared elsewhere in the class.
    /// </summary>
    NetProtocol.InputFrame[] inputRing =
        new NetProtocol.InputFrame[InputRingSize];

    /// <summary>
    /// The ledger's PendingCount is read directly by OnDestroy's summary as causalEdgesPending.
    /// </summary>
    readonly PlayableOnlineCausalEdgeLedger causalEdgeLedger =
        new PlayableOnlineCausalEdgeLedger();
    /// <summary>
    /// Fixed scratch of 64 records reused for outgoing causal edges, so no new array is needed per
    /// send.
    /// </summary>
    readonly PlayableOnlineCausalEdgeRecord[] outgoingCausalEdgeScratch =
        new PlayableOnlineCausalEdgeRecord[64];

    readonly Queue<PlayableOnlineSnapshotFrame> pendingSnapshots =
        new Queue<PlayableOnlineSnapshotFrame>(32);
    /// <summary>
    /// Exact-size array pools for client snapshot parts; each is constructed with a per-kind size
    /// followed by 256.
    /// </summary>
    readonly PlayableOnlineExactArrayPool<PlayableOnlineDiscFrame> clientDiscFramePool =
        new PlayableOnlineExactArrayPool<PlayableOnlineDiscFrame>(MaxAssembledDiscCount, 256);
    readonly PlayableOnlineExactArrayPool<PlayableOnlineEventFrame> clientEventFramePool =
        new PlayableOnlineExactArrayPool<PlayableOnlineEventFrame>(
            MaxEventsPerSnapshot, 256);
    readonly PlayableOnlineExactArrayPool<PlayableOnlineSnapshotPowerupWireV14> clientPowerupFramePool =
        new PlayableOnlineExactArrayPool<PlayableOnlineSnapshotPowerupWireV14>(
            1, 256);
    readonly PlayableOnlineExactArrayPool<PlayableOnlineSnapshotDecoyWireV14> clientDecoyFramePool =
        new PlayableOnlineExactArrayPool<PlayableOnlineSnapshotDecoyWireV14>(
            6, 256);
    readonly PlayableOnlineExactArrayPool<PlayableOnlineDynamicStateWireV14> clientDynamicStateFramePool =
        new PlayableOnlineExactArrayPool<PlayableOnlineDynamicStateWireV14>(
            2, 256);
    /// <summary>
    /// Scratch for up to MaxDiscCount discs, while page assembly and retained frames are sized to
    /// MaxAssembledDiscCount.
    /// </summary>
    readonly PlayableOnlineDiscFrame[] clientDiscFrameScratch =
        new PlayableOnlineDiscFrame[MaxDiscCount];

    readonly OnlineDiscPageAssembly<PlayableOnlineDiscFrame>
        clientDiscPageAssembly =
            new OnlineDiscPageAssembly<PlayableOnlineDiscFrame>(
                MaxAssembledDiscCount);
    readonly PlayableOnlineDiscFrame[] clientRetainedDiscFrames =
        new PlayableOnlineDiscFrame[MaxAssembledDiscCount];

    readonly PlayableOnlineSnapshotReadBuffersV28
        clientSnapshotReadBuffers =
            new PlayableOnlineSnapshotReadBuffersV28();
    /// <summary>
    /// One flag for each of 256 indices, so a given wire refusal on the server is reported once
    /// rather than every time it happens.
    /// </summary>
    readonly bool[] serverSnapshotWireRefusalReported = new bool[256];
    readonly PlayableOnlineLocalPathEchoCriticalPrefix localPathEchoCriticalPrefix =
        new PlayableOnlineLocalPathEchoCriticalPrefix();

    /// <summary>
    /// Both prediction error lists start with room for 256 samples.
    /// </summary>
    readonly List<float> predictionErrors = new List<float>(256);
    readonly List<float> predictionRawErrors = new List<float>(256);
    readonly Queue<PlayableOnlinePredictedInputPresentation>
        predictedPresentationInputs =
            new Queue<PlayableOnlinePredictedInputPresentation>(128);
    readonly Queue<PlayableOnlineEventFrame> predictedActionConfirmations =
        new Queue<PlayableOnlineEventFrame>(128);
    readonly Queue<PlayableOnlineEventFrame> reliableDiscTransitionTaps =
        new Queue<PlayableOnlineEventFrame>(128);
    /// <summary>
    /// Event journal constructed with 32.
    /// </summary>
    readonly PlayableOnlineEventJournal eventJournal =
        new PlayableOnlineEventJournal(32);
    /// <summary>
    /// Server-side caches and scratch arrays are reused each snapshot; the disc scratch holds 15
    /// entries and the powerup and dynamic-state scratch hold 1 and 2.
    /// </summary>
    readonly HashSet<int> serverActiveDiscInstanceIds = new HashSet<int>();
    readonly PlayableOnlineExactArrayCache<PlayableOnlineEventFrame>
        serverEventFrameCache =
            new PlayableOnlineExactArrayCache<PlayableOnlineEventFrame>(12);
    readonly PlayableOnlineExactArrayCache<PlayableOnlineSnapshotPowerupWireV14>
        serverPowerupFrameCache =
            new PlayableOnlineExactArrayCache<PlayableOnlineSnapshotPowerupWireV14>(
                1);
    readonly PlayableOnlineSnapshotDiscWireV14[] serverWireDiscScratch =
        new PlayableOnlineSnapshotDiscWireV14[15];
    readonly PlayableOnlineSnapshotPowerupWireV14[] serverPowerupFrameScratch =
        new PlayableOnlineSnapshotPowerupWireV14[1];
    readonly PlayableOnlineDynamicStateWireV14[] serverDynamicStateScratch =
        new PlayableOnlineDynamicStateWireV14[2];
    /// <summary>
    /// Maps a disc instance id to its wire entity id; RuntimeMatchTraceWorld.TryGetDiscEntity reads
    /// it directly.
    /// </summary>
    readonly Dictionary<int, uint> discEntityIds = new Dictionary<int, uint>();
    /// <summary>
    /// Powerups and decoys resolve instance ids through separate ledgers, which the trace world
    /// queries with TryResolve.
    /// </summary>
    readonly OnlineMonotonicEntityLifecycleLedger powerupEntityLifecycle =
        new OnlineMonotonicEntityLifecycleLedger();
    readonly OnlineMonotonicEntityLifecycleLedger decoyEntityLifecycle =
        new OnlineMonotonicEntityLifecycleLedger();
    readonly Dictionary<uint, PlayableOnlineDiscFrame> previousDiscs =
        new Dictionary<uint, PlayableOnlineDiscFrame>();
    /// <summary>
    /// Sets of entity ids already recorded per event kind, so each throw, pickup, explosion,
    /// multi-burst or teleport is recorded once per entity id.
    /// </summary>
    readonly HashSet<uint> recordedDiscThrows = new HashSet<uint>();
    readonly HashSet<uint> recordedDiscPickups = new HashSet<uint>();
    readonly HashSet<uint> recordedDiscExplosions = new HashSet<uint>();
    readonly HashSet<uint> recordedDiscMultiBursts = new HashSet<uint>();
    readonly HashSet<uint> recordedPlayerTeleports = new HashSet<uint>();
    readonly HashSet<int> exactDiscDeathSlots = new HashSet<int>();
    readonly PlayableOnlineSnapshotEventWindowTracker snapshotEventWindowTracker =
        new PlayableOnlineSnapshotEventWindowTracker();
    /// <summary>
    /// Client inbox capped at 128 entries; its PeakCount becomes one input to criticalQueuePeak in
    /// OnDestroy.
    /// </summary>
    readonly PlayableOnlineCriticalEventQueue criticalEventInbox =
        new PlayableOnlineCriticalEventQueue(
            128,
            "client-inbox");
    /// <summary>
    /// Built with the parameterless constructor, so round seeds do not come from a fixed value
    /// written here.
    /// </summary>
    readonly System.Random roundSeedSource = new System.Random();
    double returneeBarrierOthersReadyAtSeconds = double.NaN;
    double inactivityClockLastSeconds = double.NaN;

    /// <summary>
    /// Each reliable transition kind has its own outbox, so the level-load, round-start and
    /// level-loaded transitions do not share pending state.
    /// </summary>
    readonly PlayableOnlineReliableTransitionOutbox levelLoadTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();
    readonly PlayableOnlineReliableTransitionOutbox roundStartTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();
    readonly PlayableOnlineReliableTransitionOutbox levelLoadedTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();

    double postMatchIdleSince = double.NaN;
    readonly PlayableOnlineReliableTransitionOutbox matchAwardsTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();
    readonly PlayableOnlineReliableTransitionOutbox returnLobbyTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();
    readonly PlayableOnlineReliableTransitionOutbox rematchStateTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();
    readonly PlayableOnlineReliableTransitionOutbox rematchStartTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();
    readonly PlayableOnlineReliableTransitionOutbox rematchReadyTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();

    /// <summary>
    /// Negative infinity makes any real time count as past the last clock-ledger log.
    /// </summary>
    float lastClockLedgerLogTime = float.NegativeInfinity;

    readonly PlayableOnlineReliableTransitionOutbox peerLeftTransitionOutbox =
        new PlayableOnlineReliableTransitionOutbox();

    /// <summary>
    /// Peer-left and single-human slots use -1 for none, and their deadlines use NaN for unset.
    /// </summary>
    int pendingPeerLeftSlot = -1;
    int clientPeerLeftSlot = -1;
    int clientPeerLeftReceivedSlot = -1;
    double queueRematchPersonaDepartureAt = double.NaN;

    int pendingSingleHumanWinnerSlot = -1;
    int singleHumanTerminalDepartedSlot = -1;
    double peerLeftCrownHoldDeadlineSeconds = double.NaN;
    double peerLeftCrownHoldSinceSeconds = double.NaN;
    /// <summary>
    /// Client command bursts start at a maximum of 2.
    /// </summary>
    int clientCommandBurstMaximum = 2;
    /// <summary>
    /// Two health windows built with 10 and 1: the longer one for logs and the shorter one for the
    /// overlay.
    /// </summary>
    readonly PlayableOnlineNetworkHealthWindow networkHealthLogWindow =
        new PlayableOnlineNetworkHealthWindow(
            10d);
    readonly PlayableOnlineNetworkHealthWindow networkHealthOverlayWindow =
        new PlayableOnlineNetworkHealthWindow(
            1d);
    /// <summary>
    /// Fixed rings of 24 marks for local actions and server events; pending predicted attacks start
    /// with room for 8.
    /// </summary>
    readonly LocalActionMark[] localActionRing = new LocalActionMark[24];
    readonly Queue<PendingPredictedAttack> pendingPredictedAttacks =
        new Queue<PendingPredictedAttack>(8);
    double clientApplicationPausedAtSeconds = double.NaN;
    double clientApplicationResumedAtSeconds = double.NaN;
    readonly ServerEventMark[] serverEventRing = new ServerEventMark[24];

    /// <summary>
    /// Adapter that lets the trace recorder read seat, entity and network state straight from the
    /// owning runtime's fields without copying them.
    /// </summary>
    sealed class RuntimeMatchTraceWorld : IMatchTraceWorld
    {
        readonly PlayableOnlineRuntime runtime;

        public RuntimeMatchTraceWorld(PlayableOnlineRuntime owner)
        {
            runtime = owner;
        }

        public int SeatCount => runtime.ActorCount;

        /// <summary>
        /// Converts the runtime's seat presence value to uint for the trace interface.
        /// </summary>
        public uint SeatPresence(int seat)
        {
            return (uint)runtime.ServerSeatPresence(seat);
        }

        public byte BotControlledMask => runtime.botControlledMask;

        public byte AnnouncedTakeoverMask => runtime.announcedBotTakeoverMask;

        public bool TryGetDiscEntity(int instanceId, out uint entity)
        {
            return runtime.discEntityIds.TryGetValue(instanceId, out entity);
        }

        public bool TryGetPickupEntity(int instanceId, out uint entity)
        {
            return runtime.powerupEntityLifecycle.TryResolve(
                instanceId, out entity);
        }

        public bool TryGetDecoyEntity(int instanceId, out uint entity)
        {
            return runtime.decoyEntityLifecycle.TryResolve(
                instanceId, out entity);
        }

        /// <summary>
        /// Both outputs are zeroed first, so a false return always leaves 0 and 0. Data is returned
        /// only when the actor scratch was captured on the current server tick and the seat index
        /// fits the scratch array; a stale capture from an earlier tick is refused.
        /// </summary>
        public bool TryGetWireActor(
            int seat,
            out uint ackedInputTick,
            out uint teleportTargetDisc)
        {
            ackedInputTick = 0;
            teleportTargetDisc = 0;
            PlayableOnlineActorFrame[] scratch = runtime.serverActorFrameScratch;
            if (runtime.matchTraceWireCaptureTick != runtime.serverTick ||
                scratch == null || seat < 0 || seat >= scratch.Length) {
                return false;
            }

            ackedInputTick = scratch[seat].AckedInputTick;
            teleportTargetDisc = scratch[seat].TeleportTargetDiscId;
            return true;
        }

        /// <summary>
        /// Returns false with RTTs at ushort.MaxValue and depth 0 when the seat has no input sink.
        /// When a sink exists but its peer has no RTT samples, it returns true and both RTTs stay
        /// at ushort.MaxValue, which Milliseconds never produces, so "no sample" stays distinct
        /// from a measured value.
        /// </summary>
        public bool TryGetNet(
            int seat,
            out ushort srttMs,
            out ushort rttVarMs,
            out byte targetDepth)
        {
            srttMs = ushort.MaxValue;
            rttVarMs = ushort.MaxValue;
            targetDepth = 0;
            NetInputSink sink = NetInputSink.ForSeat(seat);
            if (sink == null) return false;

            // Priming depth is clamped into a byte before it is returned.
            targetDepth = MatchTraceRecords.ClampU8(
                sink.MotorInputPrimingDepth);
            ServerPeer[] peers = runtime.serverPeers;
            if (peers != null && seat >= 0 && seat < peers.Length &&
                peers[seat] != null && peers[seat].Telemetry != null &&
                peers[seat].Telemetry.RttSamples > 0L) {
                srttMs = Milliseconds(
                    peers[seat].Telemetry.SmoothedRttMilliseconds);
                rttVarMs = Milliseconds(
                    peers[seat].Telemetry.RttVariationMilliseconds);
            }
            return true;
        }

        /// <summary>
        /// NaN and non-positive values map to 0, and values of 65534 or more are capped at 65534.
        /// Everything else is rounded away from zero, so 12.5 becomes 13 and 12.4 becomes 12.
        /// </summary>
        static ushort Milliseconds(double value)
        {
            if (double.IsNaN(value) || value <= 0d) return 0;
            return value >= ushort.MaxValue - 1
                ? (ushort)((ushort.MaxValue - 1))
                : (ushort)Math.Round(value, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// Input-sink callback that copies demo-seat traffic into the current match trace. Each
    /// callback returns early unless a recorder exists and is recording, so tracing costs almost
    /// nothing when it is off.
    /// </summary>
    sealed class MatchTraceSinkObserver : INetInputSinkTraceObserver
    {
        readonly PlayableOnlineRuntime runtime;

        public MatchTraceSinkObserver(PlayableOnlineRuntime owner)
        {
            runtime = owner;
        }

        public void OnInputFrameAccepted(
            int seat,
            uint clientTick,
            in NetProtocol.InputFrame frame,
            byte rank)
        {
            // The recorder is read from the runtime on each call, so a recorder swapped or cleared
            // between calls is picked up at once.
            MatchTraceRecorder owner = runtime.matchTrace;
            if (owner == null || !owner.IsRecording || !owner.IsDemoSeat(seat)) {
                return;
            }
            // Stopwatch ticks and thread-allocated bytes are sampled around the append. AddCost
            // runs after the catch, so the cost of a failed append is still counted.
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            try {
                owner.AppendFrame(
                    runtime.serverTick,
                    clientTick,
                    seat,
                    frame.moveX,
                    frame.moveY,
                    frame.aimX,
                    frame.aimY,
                    frame.buttons,
                    rank);
            }
            catch (Exception ex) {
                // A throwing append goes to MatchTraceFault with the "frames" label instead of
                // escaping into the sink's input path.
                runtime.MatchTraceFault(owner, "frames", ex);
            }
            owner.AddCost(
                System.Diagnostics.Stopwatch.GetTimestamp() - start,
                GC.GetAllocatedBytesForCurrentThread() - allocated);
        }

        /// <summary>
        /// Causal edges are stamped with the current server tick as well as the record's own tick
        /// and the command tick, so both times are kept.
        /// </summary>
        public void OnCausalEdgeAdmitted(
            int seat,
            in PlayableOnlineCausalEdgeRecord record,
            byte origin,
            byte rank,
            uint commandTick)
        {
            MatchTraceRecorder owner = runtime.matchTrace;
            if (owner == null || !owner.IsRecording || !owner.IsDemoSeat(seat)) {
                return;
            }
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            try {
                owner.AppendEdge(
                    runtime.serverTick, record.Tick, seat,
                    record.MoveX, record.MoveY, record.AimX, record.AimY,
                    record.Buttons, origin, rank, commandTick);
            }
            catch (Exception ex) {
                runtime.MatchTraceFault(owner, "edges", ex);
            }
            owner.AddCost(
                System.Diagnostics.Stopwatch.GetTimestamp() - start,
                GC.GetAllocatedBytesForCurrentThread() - allocated);
        }

        /// <summary>
        /// Only records whether the command was Admitted as a boolean; unlike the other callbacks,
        /// this one does not measure its cost.
        /// </summary>
        public void OnCommandApplied(
            int seat,
            NetInputCommandApplyDisposition disposition)
        {
            MatchTraceRecorder owner = runtime.matchTrace;
            if (owner == null || !owner.IsRecording || !owner.IsDemoSeat(seat)) {
                return;
            }
            try {
                owner.NoteCommandResult(
                    seat,
                    disposition == NetInputCommandApplyDisposition.Admitted);
            }
            catch (Exception ex) {
                runtime.MatchTraceFault(owner, "commandes", ex);
            }
        }

        /// <summary>
        /// Gated by NeedsInput rather than IsDemoSeat, and the step is appended only when the
        /// recorder's current tick equals the server tick, so a step outside the tick being
        /// recorded is dropped but its cost is still added.
        /// </summary>
        public void OnFixedStep(int seat, in NetInputSinkTraceStep step)
        {
            MatchTraceRecorder owner = runtime.matchTrace;
            if (owner == null || !owner.IsRecording || !owner.NeedsInput(seat)) {
                return;
            }
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            try {
                if (owner.CurrentTick == runtime.serverTick) {
                    // Flag bits: 1 consumed or 8 not consumed, plus 2 armed and 16 purged. A
                    // consumed, armed step gives 3, and a step that was not consumed but purged
                    // gives 24.
                    byte flags = (byte)((step.Consumed ? 1 : 8) |
                        (step.Armed ? 2 : 0) | (step.Purged ? 16 : 0));
                    // Front flags are nonzero only when armed: 1 explicit aim, 2 aim changed, 4
                    // throw held, 8 wave. For example, an armed front with explicit aim and a held
                    // throw gives 5.
                    byte frontFlags = step.Armed
                        ? (byte)((step.FrontAimExplicit ? 1 : 0) |
                            (step.FrontAimChanged ? 2 : 0) |
                            (step.FrontThrowHeld ? 4 : 0) |
                            (step.FrontWave ? 8 : 0))
                        : (byte)0;
                    // Fields that depend on consumption or arming are written as zero when that
                    // condition is false, so a record never keeps stale front or consumed values.
                    owner.AppendInput(
                        seat,
                        flags,
                        MatchTraceRecords.ClampU8(step.Depth),
                        MatchTraceStateReader.Held(
                            step.ThrowHeld,
                            step.Wave,
                            step.AimExplicit),
                        step.Consumed ? step.ConsumedTick : 0u,
                        step.Consumed
                            ? NetProtocol.QuantizeAxis(step.ConsumedMove.x) : (sbyte)0,
                        step.Consumed
                            ? NetProtocol.QuantizeAxis(step.ConsumedMove.y) : (sbyte)0,
                        NetProtocol.QuantizeAxis(step.AimX),
                        NetProtocol.QuantizeAxis(step.AimY),
                        step.Armed ? step.FrontTick : 0u,
                        step.Armed ? step.FrontButtons : (byte)0,
                        step.Armed
                            ? NetProtocol.QuantizeAxis(step.FrontAimX) : (sbyte)0,
                        step.Armed
                            ? NetProtocol.QuantizeAxis(step.FrontAimY) : (sbyte)0,
                        frontFlags);
                }
            }
            catch (Exception ex) {
                runtime.MatchTraceFault(owner, "pas-du-puits", ex);
            }
            owner.AddCost(
                System.Diagnostics.Stopwatch.GetTimestamp() - start,
                GC.GetAllocatedBytesForCurrentThread() - allocated);
        }
    }

    /// <summary>
    /// Flat buffer of up to 12000 doubles filled in order; Length counts how many are used.
    /// </summary>
    public sealed class ReplayCaptureFrame
    {
        public const int Capacity = 12000;

        public readonly double[] Values = new double[Capacity];
        public int Length;

        /// <summary>
        /// Writes at Length and then advances it. Callers must stay within Capacity, because the
        /// array index check throws on the 12001st value.
        /// </summary>
        public void Put(double value)
        {
            Values[Length++] = value;
        }
    }

    public sealed partial class ReplayCaptureSink : IDisposable
    {
        /// <summary>
        /// Replay sink state: head and tail, round and tick counts, the open round and tick flags,
        /// the current block and the last score.
        /// </summary>
        readonly int protocol;
        readonly string release;
        int head;
        int tail;
        int roundCount;
        int totalTicks;
        /// <summary>
        /// aborted and finished are ints rather than bools so they can be read with Volatile.Read,
        /// which lets another thread see their current values.
        /// </summary>
        int aborted;
        int finished;
        bool roundOpen;
        bool tickOpen;
        bool captured;
        bool haveScore;
        Block current;
        PlayableOnlineMatchFrame lastScore;
        uint eventOrdinal;

        public readonly int Seats;
        public readonly Player[] Players;
        public int DynamicCount { get; private set; }
        public uint Tick { get; private set; }

        /// <summary>
        /// True only while neither flag is set; a single abort or finish stops recording for good
        /// as seen by readers.
        /// </summary>
        public bool Recording => Volatile.Read(ref aborted) == 0 &&
            Volatile.Read(ref finished) == 0;
        public bool Finished => Volatile.Read(ref finished) != 0;
        /// <summary>
        /// Exposes the task of the completion field, which resolves to the finished replay bytes.
        /// </summary>
        public Task<byte[]> Completion => completion.Task;
        public int WorkerThreadId { get; private set; }
    }
}
