/*
 * Carries player emotes between clients and the server. On the server, InitialiserLesEmotes
 * creates the EmoteServeurV29 judge and the per-seat refusal counters. Each request then follows
 * one path: ServerRecevoirLaDemandeDEmote decodes the wheel index, ServerJugerEtDiffuserLEmote
 * judges it against the seat's rewards, the player's state and the real time, and an accepted
 * emote is encoded, handed to ReplayEmote and sent best-effort to every peer that accepts runtime
 * traffic. On a client, ClientEnvoyerLaDemandeDEmote forwards a request taken from OnlineEmotes,
 * and ClientRecevoirLEmote decodes a broadcast and passes it back to OnlineEmotes. Judging returns
 * false until InitialiserLesEmotes has run on the server and again after OublierLesEmotes drops
 * the judge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Present only on the server, between InitialiserLesEmotes and OublierLesEmotes. While it is
    /// null, ServerJugerEtDiffuserLEmote returns false before it judges, logs or sends anything.
    /// </summary>
    private SOLVEDEX.Net.Skeleton.EmoteServeurV29 serveurDesEmotes;

    /// <summary>
    /// Created with six entries on each server InitialiserLesEmotes and used only to thin out
    /// refusal logs. A seat outside 0..5 is not counted, so its refusals are always logged.
    /// </summary>
    private int[] refusDEmoteParSiege;

    /// Les huit premiers refus de chaque siège et chaque centième après.
    private const int RefusDEmoteJournalisesEnEntier = 8;

    /// <summary>
    /// Indexed by seat and read through ServerPersonaEmoteScript, which guards both null and
    /// out-of-range seats.
    /// </summary>
    private SOLVEDEX.Net.Skeleton.BotEmoteScript[] scriptsDEmoteDesFauxProfils;

    private SOLVEDEX.Net.Skeleton.EmoteCadenceV29[] miroirsDeCadenceDesFauxProfils;

    private int[] emotesDecideesDesFauxProfils;

    private int emotesDiffuseesDesFauxProfils;

    private MatchTraceRecorder matchTrace;
    private MatchTraceSinkObserver matchTraceSinkObserver;
    private RuntimeMatchTraceWorld matchTraceWorld;
    private Player[] matchTracePlayers;
    private uint matchTraceWireCaptureTick;
    private int matchTraceAwaitedRound;
    private bool matchTraceCodecLogged;
    /// <summary>
    /// Static, so the value is shared by every PlayableOnlineRuntime in the process and outlives
    /// any single instance.
    /// </summary>
    private static bool matchTraceOpenedInProcess;
    /// <summary>
    /// Static like the flag above, so it is shared across instances in the process.
    /// </summary>
    private static bool replayOpenedInProcess;
    /// <summary>
    /// Static and shared process-wide. The instance field on the next line is a separate,
    /// per-runtime value.
    /// </summary>
    private static ReplayDelivery replayDelivery;
    private ReplayDelivery ownReplayDelivery;
    private ReplayCaptureSink replayCapture;
    private IMatchTraceWorld replayWorld;
    private int replayAwaitedRound;
    private byte replayMapId;
    private string replayMapKey;
    private uint replaySeed;
    private bool replayMapReady;
    private bool replayRoundOpen;
    private bool replayClosed;
    private const byte LobbyPingMessage = 4;
    private const byte LobbyPongMessage = 5;
    private const byte LobbyReadyMessage = 9;
    private const byte LobbyRosterSnapshotMessage = 13;
    private const byte LobbyTeamConfigurationUpdateMessage = 15;
    /// <summary>
    /// Passed to the emote broadcast decoder in ClientRecevoirLEmote along with the payload.
    /// </summary>
    private int ActorCount;
    private const int MaxDiscCount = 15;
    private int MaxCapturedDiscCount;
    private int MaxCapturedDecoyCount;
    private const int MaxAssembledDiscCount = 65;
    private const int MaxEventsPerSnapshot = 12;
    private const int EventJournalCapacity = 32;
    private const int CriticalEventQueueCapacity = 128;
    private const int ServerPeerCriticalOutboxCapacity = 256;
    private const int MaximumDeferredTransitionsPerPeer = 6;
    private const int PausedReliableResendMs = 10000;
    private const uint FloorDeathCauseLifetimeTicks = 120u;
    private const int PredictedPresentationQueueCapacity = 128;
    private const int MaxCriticalEventsPerPeerPerFrame = 8;
    private const double MaximumInactivityStepSeconds = 0.5;
    private const int InputRingSize = 64;
    private const int MaxTicksPerFrame = 8;
    private const int SnapshotOutboxCapacity = 8;
    private const float ServerFixedDeltaToleranceSeconds = 0.0001f;
    private const int MaxDynamicStatesPerSnapshot = 2;
    private const uint KnownMotorContaminationMask = 134217727u;
    private const string PredictionKillSwitchEnvironment = "SOLVEDEX_NET_PREDICTION";
    private const string LocalPathEchoEnvironment = "SOLVEDEX_NET_LOCAL_PATH_ECHO";
    private const string FractionalCushionEnvironment = "SOLVEDEX_NET_CUSHION_FRACTIONAL";
    private const string CushionCap20HzEnvironment = "SOLVEDEX_NET_CUSHION_CAP_20HZ";
    private const string BenchBotSeatsEnvironment = "SOLVEDEX_NET_BENCH_BOT_SEATS";
    private const int MaximumBenchBotActionLogsPerSeatPerRound = 128;
    private const float PredictionMetricPeriodSeconds = 10f;
    private const float LocalPathEchoMetricPeriodSeconds = 10f;
    private const float PeerLivenessMetricPeriodSeconds = 5f;
    private const float LocalPathEchoInputDeltaTimeoutSeconds = 3f;
    private const float LocalPathEchoVisibleDeltaEpsilon = 0.0001f;
    private const float DashPoseMetricTimeoutSeconds = 3f;
    private const int StarvationEventWarningThreshold = 4;
    private const int DroppedTickWarningThreshold = 120;
    private const float HeartbeatInterval = 0.25f;
    private const float StartupGrace = 30f;
    private const float LevelTransitionTimeout = 60f;
    private const int AllowedButtons = 127;
    private SOLVEDEX.Net.Transport.UtpDriverOwner transport;
    private DedicatedServerEmptyShutdownPolicy emptyShutdownPolicy;
    private PlayableOnlineCustomGameSnapshot customGame;
    private PlayableOnlineParticipantRoster participantRoster;
    private bool serverAdaptiveInputQueue;
    private const string CushionLeverSourceMatchTuning = "reglage";
    private const string CushionLeverSourceDevelopment = "environnement-dev";
    private bool clientFractionalCushion;
    private bool clientCushionCapAt20Hz;
    private PlayableOnlineRejoinFoundations serverRejoinFoundations;
    private uint clientCapabilities;
    private bool clientCapabilitiesSent;
    private const int MaximumServerNoticesPerPeer = 4;
    private OnlineSeatCreditLedger seatCreditLedger;
    private bool serverRejoinEnabled;
    private int serverAdmittedWaitingCount;
    private long rejoinVerificationOrder;
    private float rejoinHeartbeatAccumulator;
    private bool rejoinFlushRequested;
    private long rejoinRefusalLogCount;
    private byte[] rejoinCatalogFingerprint;
    private OnlineRejoinHandshakeView[] rejoinHandshakeViews;
    private byte[] rejoinAddressScratch;
    private string[] rejoinSeatAccountScratch;
    private static Func<string, bool> promotionFaultForTests;
    private static Func<int, uint, uint, bool, bool> promotionWorldForTests;
    private bool serverParked;
    private bool serverMatchDecidedWithoutConnectedHuman;
    private bool victoryOfferAccepted;
    private bool serverRoundCloseRequested;
    private bool seatEventAccountSkipWarned;
    private int clientServerNoticeHead;
    private int clientServerNoticeCount;
    private int clientPendingIntentCount;
    private bool clientBenchQuitSent;
    private bool clientBenchClaimSent;
    private bool clientBenchBlackHoleEngaged;
    private bool clientRejoinMode;
    private bool clientRejoinSeated;
    private bool clientRejoinInviteReceived;
    private RejoinInviteV28 clientRejoinInvite;
    private bool clientRejoinInvitationConsumed;
    private bool clientRejoinReportPending;
    private bool clientRejoinHeartbeatsHeld;
    private bool clientHandbackPending;
    private SeatHandbackV28 clientHandback;
    private bool clientSnapshotBeforeHandbackWarned;
    private bool clientWaitingClosedNotice;
    private bool clientAbsenceNotice;
    private bool clientDepartureRequested;
    private bool initialized;
    private bool failed;
    /// <summary>
    /// Chooses every server/client branch below. For example, InitialiserLesEmotes builds the judge
    /// only when this is true and touches OnlineEmotes only when it is false.
    /// </summary>
    private bool isServer;
    /// <summary>
    /// Iterated in full for each accepted emote. Entries that do not accept runtime traffic are
    /// skipped rather than removed.
    /// </summary>
    private ServerPeer[] serverPeers;
    /// <summary>
    /// Target of the client's emote requests in ClientEnvoyerLaDemandeDEmote.
    /// </summary>
    private NetworkConnection serverConnection;
    private double lastServerActivity;
    private const int SnapshotActivityKind = -2;
    private int discTransitionTapPeak;
    private int discTransitionTapsDropped;
    private bool discTransitionTapDropWarned;
    private PlayableOnlinePeerLivenessDeadline clientLivenessDeadline;
    private float commandAccumulator;
    private uint lastSnapshotCaptureServerTick;
    private bool captureIsPeerLeftCausalScan;
    private bool serverFixedTickReserved;
    private bool serverFixedTickSnapshotDue;
    private uint reservedServerFixedTick;
    private int serverFixedStepsSinceLastUpdate;
    private long lastObservedSnapshotSamplesDropped;
    private float heartbeatAccumulator;
    private float serverHeartbeatAccumulator;
    private float peerLivenessMetricAccumulator;
    private uint clientTick;
    /// <summary>
    /// Stamped into each emote broadcast and logged with it, so clients receive the server tick at
    /// which the emote was accepted.
    /// </summary>
    private uint serverTick;
    private uint heartbeatSequence;
    private uint lastHeartbeatAcknowledged;
    private uint lastSnapshotTick;
    private uint lastSnapshotSequence;
    private uint lastReceivedMotorInputTick;
    private bool hasReceivedMotorInputTick;
    private bool hasLatestSnapshot;
    private uint latestSnapshotServerTick;
    private uint latestSnapshotEventId;
    private uint latestSnapshotCriticalEventId;
    private PlayableOnlineActorFrame[] latestSnapshotActors;
    private PlayableOnlineExactArrayPool<PlayableOnlineActorFrame> clientActorFramePool;
    private PlayableOnlineActorFrame[] clientActorFrameScratch;
    private int clientRetainedDiscCount;
    private uint clientRetainedDiscSnapshotTick;
    private bool clientHasRetainedDiscs;
    private PlayableOnlineSnapshotReceptionV28 clientSnapshotReception;
    private bool clientExactSelfRequired;
    private bool clientSnapshotAwaitingMatchBlockWarned;
    private bool clientSnapshotAwaitingExactSelfWarned;
    private bool serverSnapshotEventsTrimmedWarned;
    private bool serverActorPowerupDegradedWarned;
    private bool serverDiscPowerupDegradedWarned;
    private PlayerInput localInputSource;
    private PlayableOnlinePredictionMode predictionMode;
    private bool localPathEchoEnabled;
    private PlayableOnlineLocalPathEcho localPathEcho;
    private Player localPathEchoConfigOwner;
    private bool hasLocalPathEchoConfig;
    private bool localPathEchoConfiguredForRound;
    private PlayableOnlineLocalPathEchoMetrics localPathEchoMetrics;
    private float localPathEchoMetricWindowStartedAt;
    private bool localPathEchoHasRenderedPosition;
    private Vector2 localPathEchoLastRenderedPosition;
    private bool localPathEchoHasLastInputDirection;
    private Vector2 localPathEchoLastInputDirection;
    private bool localPathEchoInputDeltaPending;
    private uint localPathEchoInputDeltaTick;
    private Vector2 localPathEchoInputDeltaDirection;
    private Vector2 localPathEchoInputDeltaBaseline;
    private float localPathEchoInputDeltaStartedAt;
    private int localPathEchoInputDeltaStartedFrame;
    private PlayerMotorConfig localPredictionConfig;
    private Player localPredictionConfigOwner;
    private bool hasLocalPredictionConfig;
    private bool predictionConfiguredForRound;
    private bool powerupPredictionSuspended;
    private bool powerupPredictionReseedBarrierActive;
    private uint powerupPredictionReseedInputTick;
    private int predictionSilentCorrections;
    private int predictionSmoothCorrections;
    private int predictionSnapCorrections;
    private int predictionQualityRejected;
    private int predictionActiveTicks;
    private int predictionInactiveTicks;
    private int predictionUnconfiguredTicks;
    private float predictionMetricWindowStartedAt;
    private bool pendingDashPoseMetric;
    private uint pendingDashPoseInputTick;
    private float pendingDashPoseStartedAt;
    private int pendingDashPoseStartedFrame;
    private bool dashLatchMetricAvailable;
    private float dashLatchedAt;
    private int dashLatchedFrame;
    private bool attackLatchMetricAvailable;
    private float attackLatchedAt;
    private int attackLatchedFrame;
    private bool throwLatchMetricAvailable;
    private float throwLatchedAt;
    private int throwLatchedFrame;
    private bool predictedActionsSuppressed;
    private bool lastRenderedDashing;
    private bool latchDash;
    private bool latchAttack;
    private bool latchThrow;
    private bool lastSentThrowHeld;
    private PlayerMotorState latestSelfMotorState;
    private bool hasLatestSelfMotorState;
    private bool dynamicWindowSkipWarned;
    private PlayableOnlinePredictedAttackSequence speculativeAttackSequenceMirror;
    private bool speculativeAttackAimVisible;
    private int speculativeAttackHeldDiscCount;
    private bool pendingPredictedDashPresentation;
    private uint pendingPredictedDashTick;
    private Vector2 pendingPredictedDashDirection;
    private bool pendingPredictedDashDirectionValid;
    private PlayableOnlineClientSimulation clientSimulation;
    private bool pendingSimCorrectionAvailable;
    private Vector2 pendingSimCorrectionPositionDelta;
    private float pendingSimCorrectionRotationDelta;
    private bool pendingSimCorrectionTeleport;
    private bool syntheticInput;
    private bool syntheticDiscProof;
    private bool syntheticCombat;
    /// <summary>
    /// Set by ClientRecevoirLEmote, but only after a broadcast decodes without error.
    /// </summary>
    private bool clientRuntimeTrafficObserved;
    private bool[] serverDashObserved;
    private PlayableOnlineActorFrame[] serverActorFrameScratch;
    private PlayerMotorState[] serverMotorStateScratch;
    private PlayableOnlineActionState[] serverActionStateScratch;
    private NetInputSink[] serverInputSinkScratch;
    private bool[] serverActorSeenScratch;
    private PlayableOnlineDiscFrame[] serverDiscFrameScratch;
    private List<int> serverStaleDiscInstanceIds;
    private PlayableOnlineExactArrayCache<PlayableOnlineDiscFrame> serverDiscFrameCache;
    private PlayableOnlineExactArrayCache<PlayableOnlineSnapshotDecoyWireV14> serverDecoyFrameCache;
    private PlayableOnlineSnapshotOutbox<PlayableOnlineMatchFrame, PlayableOnlineActorFrame, PlayableOnlineDiscFrame, PlayerMotorState, PlayableOnlineActionState, PlayableOnlineEventFrame> serverSnapshotOutbox;
    private PlayableOnlineSnapshotActorWireV28[] serverWireActorScratch;
    private int[] serverWirePackedScoreScratch;
    private int[] serverEventScoreScratch;
    private byte[] serverEventSuicideScratch;
    private byte[] serverEventTeamKillScratch;
    private PlayableOnlineSnapshotDecoyWireV14[] serverDecoyFrameScratch;
    private PlayableOnlineDynamicStateWireV14[] serverDynamicRegistryStateScratch;
    private uint[] lastRecordedThrowInputTicks;
    private uint[] lastRecordedAttackInputTicks;
    private int[] botSeatThrowCounts;
    private int[] botSeatAttackCounts;
    private int[] benchBotSeatActionLogCounts;
    private int[] benchBotSeatActionDroppedCounts;
    private uint[] benchBotLastIgnoredCommandTicks;
    private OnlineSeatAckPublicationLedger seatAckPublicationLedger;
    private byte[] lastDeathTypeCodes;
    private int[] lastKillerSlots;
    private uint[] floorCauseEntityIds;
    private uint[] floorCauseEventIds;
    private uint[] floorCauseServerTicks;
    private Actor.ActorState[] previousActorStates;
    private int[] rawPointsScratch;
    private int[] previousRawPoints;
    private bool actorStatesInitialized;
    private GameManager.GameState previousGameState;
    private int previousRoundNumber;
    private bool matchEndedObserved;
    private uint nextDiscEntityId;
    private uint lastReliableCriticalEventId;
    private bool criticalInboxPressureHalfWarned;
    private bool criticalInboxPressureValveWarned;
    private uint latestCriticalEventId;
    private uint serverMatchEndedEventId;
    private uint clientMatchEndedEventId;
    private uint levelEpoch;
    private PlayableOnlineLevelTransition pendingClientLevelLoad;
    private string pendingLevelLoadPath;
    private bool clientLevelLoadAvailable;
    private uint clientLoadedLevelEpoch;
    private uint pendingClientRoundStartEpoch;
    private bool clientRoundStartAvailable;
    private bool clientAwaitingRoundStart;
    private bool clientRoundTransitionOpen;
    private bool serverRoundTransitionOpen;
    private bool levelLoadFollowsRoundTransition;
    private double levelLoadStartedAtSeconds;
    private uint returneeBarrierEpoch;
    private byte inactiveBotSeatMask;
    private uint lastRoundStartBroadcastEpoch;
    private bool levelLoadBroadcastPending;
    private bool roundStartBroadcastPending;
    private bool levelLoadedAckPending;
    private uint levelLoadedAckEpoch;
    private bool inRematchLobby;
    private uint rematchEpoch;
    private byte rematchReadyMask;
    private bool returnLobbyBroadcastPending;
    private bool rematchStateBroadcastPending;
    private bool rematchStartBroadcastPending;
    private bool matchAwardsBroadcastPending;
    private PlayableOnlineMatchAwardFrameV19 serverMatchAwards;
    private bool clientMatchAwardsAvailable;
    private PlayableOnlineMatchAwardFrameV19 clientMatchAwards;
    private uint pendingRematchStartEpoch;
    private byte rematchStartArmedConnectedMask;
    private uint rematchStartHoldLoggedEpoch;
    private OnlineRematchBarrierDecision rematchStartHoldLoggedDecision;
    private bool rematchStartAvailable;
    private bool rematchReadySendPending;
    private bool requestedRematchReady;
    private bool starvationEventThresholdWarned;
    private bool droppedTickThresholdWarned;
    private int suppressedClockLedgerLogs;
    private long frameBudgetWindowStartTimestamp;
    private long frameBudgetFixedTimestamp;
    private long frameBudgetFixedAccumulated;
    private int frameBudgetFrames;
    private int frameBudgetTicks;
    private float frameBudgetMaximumDeltaSeconds;
    private long frameBudgetReliableDeferralsAtWindowStart;
    private long clientFrameBudgetWindowStartTimestamp;
    private int clientFrameBudgetFrames;
    private float clientFrameBudgetMaximumDeltaSeconds;
    private bool peerLeftBroadcastPending;
    private bool peerDepartureAnnounced;
    private bool clientPeerLeftAvailable;
    private uint clientPeerLeftCriticalWatermark;
    private byte botControlledMask;
    private byte pendingBotTakeoverMask;
    private byte appliedBotTakeoverMask;
    private byte announcedBotTakeoverMask;
    private byte benchBotSeatMask;
    private byte matchmadeAiSeatMask;
    private byte personaSeatMask;
    private byte pendingPersonaTakeoverMask;
    private byte appliedPersonaSeatMask;
    private BotSeatProfile[] personaSeatProfiles;
    private BotBrainTickDriver botBrainDriver;
    private BotBrainTickCostWindow botBrainCostWindow;
    private bool serverRoundStartedThisMatch;
    private bool queueRematchHumanDepartureObserved;
    private byte pendingBotSeatInitMask;
    private bool singleHumanMatchFinished;
    /// <summary>
    /// Passed to TrySendBestEffortOctets for client sends so that backpressure drops are recorded
    /// against the client's own telemetry.
    /// </summary>
    private PlayableOnlinePeerTelemetry clientTelemetry;
    private PlayableOnlineClientQualityWindow clientQualityWindow;
    private PlayableOnlineInputRedundancyController clientInputRedundancy;
    private PlayableOnlineClientNetworkRecorder clientNetworkRecorder;
    private int clientNetworkMatchesEnded;
    private double clientNetworkTypeProbeAtSeconds;
    private bool applicationQuitting;
    private PlayableOnlineServerNetworkRecorder serverNetworkRecorder;
    private Func<int, IPlayerMotorInputQueueObserver> serverInputObserverProvider;
    private int[] serverNetworkRateScratch;
    private long networkFrameFixedAccumulated;
    private bool telemetryMatchSummaryLogged;
    private bool suppressRuntimeAllocationSample;
    private bool suppressPresentationAllocationSample;
    private bool discCaptureTruncationActive;
    private bool decoyCaptureTruncationActive;
    private byte pendingPeerFailureMask;
    private string[] pendingPeerFailureReasons;
    private bool actorWireSanitizedActive;
    private bool entityWireSanitizedActive;
    private bool entityWireSkippedActive;
    private bool actorWireNonFiniteActive;
    private bool captureRefusalActive;
    private bool decoySkipActive;
    private bool discMultiBurstRefusalActive;
    private bool powerupCaptureTruncationActive;
    private bool powerupSkipActive;
    private bool serverEventRefusalActive;
    private bool discThrowTimeScalerForcedActive;
    private float[] serverLastValidAimPower;
    private bool peerRateProbing;
    private const double NetworkHealthLogPeriodSeconds = 10d;
    private const double NetworkHealthOverlayPeriodSeconds = 1d;
    private double lastPresentationJitterP95Milliseconds;
    private double lastObservedSnapshotRateHz;
    private double lastAppliedCushionMilliseconds;
    private const int LocalActionRingCapacity = 24;
    private int localActionRingCount;
    private uint lastReplayDashLatchedCausalTick;
    private const string SnapshotRecordEnvironment = "SOLVEDEX_NET_SNAPSHOT_RECORD";
    private BinaryWriter snapshotRecorder;
    private PlayableOnlineSnapshotActorWireV28[] recorderActorScratch;
    private PlayableOnlineSnapshotDiscWireV14[] recorderDiscScratch;
    private const float ActorWirePositionLimit = 10000f;
    private const float ActorWireVelocityLimit = 256f;
    private const float EntityWirePositionLimit = 9999f;
    private const float EntityWireVelocityLimit = 255.9f;
    private List<int> serverWinnerSeatTeamScratch;
    private const string RejoinLogTag = "PLAYABLE_REJOIN";
    private const int RejoinAcceptsPerFrame = 256;
    private const double RejoinHandshakeHardLimitSeconds = 10d;
    private const int RejoinRefusalLogBurst = 32;
    private const int RejoinRefusalLogPeriod = 256;
    private const string ClientServerDisconnectedMessage = "server-disconnected";
    private const string ClientServerDisconnectedFailReason = "InvalidOperationException:server-disconnected";
    /// <summary>
    /// Static nullable values: null until assigned and shared by all instances in the process.
    /// </summary>
    private static double? benchClientQuitResolu;
    private static double? benchClientClaimResolu;
    private static double? benchClientBlackHoleResolu;
    private const int ServerEventRingCapacity = 24;
    private int serverEventRingCount;

    /// <summary>
    /// retourEnAttente only matters on a client: true leaves emotes disabled until
    /// OuvrirLesEmotesDuRevenant enables them, false enables them right away for localSlot.
    /// </summary>
    private void InitialiserLesEmotes(bool retourEnAttente)
    {
        // The server replaces any earlier judge and counters, so calling this again resets every
        // seat's refusal count to zero. The early return keeps the server from touching the
        // client-side OnlineEmotes.
        if (isServer)
        {
            serveurDesEmotes = new EmoteServeurV29();
            refusDEmoteParSiege = new int[6];
            return;
        }

        // A client returning while waiting starts with emotes off instead of inheriting an enabled
        // state.
        if (retourEnAttente)
        {
            OnlineEmotes.Desactiver();
        }
        else
        {
            OnlineEmotes.Activer(localSlot);
        }
    }

    /// <summary>
    /// Client-side counterpart to InitialiserLesEmotes(true): it enables emotes for localSlot
    /// later. On the server it does nothing.
    /// </summary>
    private void OuvrirLesEmotesDuRevenant()
    {
        if (!isServer)
        {
            OnlineEmotes.Activer(localSlot);
        }
    }

    /// <summary>
    /// On both sides it drops the judge, so later judging returns false, and it clears the persona
    /// emote state. refusDEmoteParSiege is left as it is and is recreated by the next server
    /// InitialiserLesEmotes.
    /// </summary>
    private void OublierLesEmotes()
    {
        if (!isServer)
        {
            OnlineEmotes.Desactiver();
        }

        serveurDesEmotes = null;
        OublierLesEmotesDesFauxProfils();
    }

    /// <summary>
    /// The seat comes from peer.Slot, never from the payload, so a request can only be judged for
    /// the sender's own seat.
    /// </summary>
    private void ServerRecevoirLaDemandeDEmote(
        ServerPeer peer,
        ref DataStreamReader reader,
        ref bool sendPending)
    {
        // Filled through ref by TryLireLeReste. Because of the short-circuit ||, the decoder reads
        // it only after that read has succeeded.
        byte[] demande = null;
        if (!EmoteWireV29.TryLireLeReste(ref reader, 2, ref demande)
            || !EmoteWireV29.TryDecodeRequestPayload(demande, 0, demande.Length, out int indexDeRoue,
                out string refusDeDecodage))
        {
            // A read failure and a decode failure both end here the same way. The decode reason in
            // refusDeDecodage is not passed on, and nothing is judged or broadcast.
            RejectMalformed(peer, "emote-request");
            return;
        }

        // The result and any refusal are handled inside. sendPending changes only if at least one
        // peer was actually sent the broadcast.
        ServerJugerEtDiffuserLEmote(peer.Slot, indexDeRoue, ref sendPending);
    }

    /// Chemin unique du joueur et du faux profil : un script écrit les mêmes
    /// entrées que le réseau.
    private bool ServerJugerEtDiffuserLEmote(int siege, int indexDeRoue, ref bool sendPending)
    {
        // Covers the client side and the time after OublierLesEmotes. Nothing is logged, so these
        // calls leave no trace.
        if (serveurDesEmotes == null)
        {
            return false;
        }

        // realtimeSinceStartupAsDouble is real time since startup and is unaffected by
        // Time.timeScale, so cadence judgments do not speed up or slow down with game time.
        double maintenant = Time.realtimeSinceStartupAsDouble;
        // The judge gets the seat, the wheel index, the seat's rewards, its current player state
        // and the time. It yields either the public key to broadcast or a refusal reason.
        if (!serveurDesEmotes.Juger(siege, indexDeRoue, OnlineSeatRecompenses.Get(siege),
                EtatPourEmote(siege), maintenant, out string clePublique, out string refus))
        {
            // A refusal sends nothing. The log is thinned per seat by JournaliserLeRefusDEmote.
            JournaliserLeRefusDEmote(siege, indexDeRoue, refus);
            return false;
        }

        // refus is passed by ref so the encoder can supply its own reason when it returns null.
        byte[] diffusion = EmoteWireV29.EncoderLaDiffusion(siege, serverTick, clePublique, ref refus);
        if (diffusion == null)
        {
            // Établi, encodable : une refusée ici serait décidée mais absente.
            Debug.LogError("[SOLVEDEXNet] NET_EMOTE_DIFFUSION_REFUSEE seat=" + siege
                + " raison=" + refus + " action=rien-diffuse");
            return false;
        }

        // Recorded once, after encoding succeeded and before any send. The replay therefore holds
        // every accepted, encodable emote even when no peer receives it.
        ReplayEmote(siege, clePublique);
        // Counts only peers whose send completed. The log below reports this number, and it can be
        // zero while the method still returns true.
        int destinataires = 0;
        for (int valeur = 0; valeur < serverPeers.Length; valeur++)
        {
            ServerPeer destinataire = serverPeers[valeur];
            // Peers that are not accepting runtime traffic are skipped without a log line.
            if (!AcceptsRuntimeTraffic(destinataire))
            {
                continue;
            }

            // A failed send is already recorded as a backpressure drop inside
            // TrySendBestEffortOctets. Here it only keeps that peer out of the count and leaves
            // sendPending unchanged.
            if (!TrySendBestEffortOctets(destinataire.Connection, diffusion, destinataire.Telemetry,
                    destinataire.Slot, "emote-played"))
            {
                continue;
            }

            destinataires++;
            // Set only after a real send. If every peer is skipped, the caller's flag stays as it
            // was.
            sendPending = true;
        }

        Debug.Log("[SOLVEDEXNet] NET_EMOTE_JOUEE seat=" + siege + " index=" + indexDeRoue
            + " cle=" + clePublique + " tick=" + serverTick + " destinataires=" + destinataires);
        return true;
    }

    /// <summary>
    /// Finds the seat's Player with a linear scan of GameManager.players, and the first entry whose
    /// playerID equals the seat wins. It returns Inconnu when no GameManager exists, when the list
    /// is null or when no player matches.
    /// </summary>
    private static SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29 EtatPourEmote(int siege)
    {
        if (!Singleton<GameManager>.InstanceExists)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Inconnu;
        }

        List<Player> joueurs = Singleton<GameManager>.Instance.players;
        if (joueurs == null)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Inconnu;
        }

        for (int valeur = 0; valeur < joueurs.Count; valeur++)
        {
            Player joueur = joueurs[valeur];
            if (joueur != null && joueur.playerID == siege)
            {
                return EtatDuJoueurPourEmote(joueur);
            }
        }

        return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Inconnu;
    }

    /// Les prédicats du jeu, bruts.
    public static SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29 EtatDuJoueurPourEmote(Player joueur)
    {
        // The checks run in priority order and the first one that matches decides. For example, a
        // player who is both dead and disguised yields Mort, and a hidden player standing in the
        // shadows yields Transparent. Only a living player who matches none of the checks is
        // Normal.
        if (joueur == null)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Inconnu;
        }

        // Every ActorState other than Alive maps to Mort, not just one death state.
        if (joueur.actorState != Actor.ActorState.Alive)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Mort;
        }

        if (joueur.IsHidden)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Transparent;
        }

        if (joueur.IsInTheShadows)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.DansLeNoir;
        }

        if (joueur.IsDisguised)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Deguise;
        }

        if (joueur.ALeurreEnJeu)
        {
            return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.ContreUnLeurre;
        }

        return SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Normal;
    }

    /// <summary>
    /// Raises the seat's counter before deciding whether to log. Example with the threshold of 8:
    /// refusals 1 to 8 are logged, 9 to 99 are silent, 100 is logged, 101 to 199 are silent, 200 is
    /// logged, and so on.
    /// </summary>
    private void JournaliserLeRefusDEmote(int siege, int indexDeRoue, string refus)
    {
        int quantite = 0;
        // With no counters or a seat outside the array, quantite stays 0, which is never above the
        // threshold, so each such refusal is logged with refusDuSiege=0.
        if (refusDEmoteParSiege != null && siege >= 0 && siege < refusDEmoteParSiege.Length)
        {
            quantite = ++refusDEmoteParSiege[siege];
        }

        // Logs at most the first eight refusals per seat and then one in every hundred, so a seat
        // that keeps asking cannot flood the log.
        if (quantite > RefusDEmoteJournalisesEnEntier && quantite % 100 != 0)
        {
            return;
        }

        Debug.Log("[SOLVEDEXNet] NET_EMOTE_REFUSEE seat=" + siege + " index=" + indexDeRoue
            + " raison=" + refus + " refusDuSiege=" + quantite + " action=rien-diffuse");
    }

    /// <summary>
    /// Sends at most one request per call, so several pending requests need several calls to go
    /// out.
    /// </summary>
    private void ClientEnvoyerLaDemandeDEmote(ref bool sendPending)
    {
        if (!OnlineEmotes.TryPrendreDemande(out int indexDeRoue))
        {
            return;
        }

        byte[] demande = EmoteWireV29.EncoderLaDemande(indexDeRoue);
        if (demande == null)
        {
            // An index the encoder will not accept is dropped silently, with no send and no log.
            return;
        }

        // Goes to the server connection with the local seat as the slot for telemetry. sendPending
        // is raised only when the send completed.
        if (TrySendBestEffortOctets(serverConnection, demande, clientTelemetry, localSlot, "emote-request"))
        {
            sendPending = true;
        }
    }

    /// <summary>
    /// Unlike the server, which rejects a malformed request and keeps going, a client throws on any
    /// read or decode failure. The exception propagates to the caller instead of the broadcast
    /// being skipped.
    /// </summary>
    private void ClientRecevoirLEmote(ref DataStreamReader reader)
    {
        byte[] diffusion = null;
        if (!EmoteWireV29.TryLireLeReste(
                ref reader,
                70,
                ref diffusion)
            || !EmoteWireV29.TryDecodePlayedPayload(
                diffusion,
                0,
                diffusion.Length,
                ActorCount,
                out int siege,
                out uint tick,
                out string clePublique,
                out string refus))
        {
            throw new InvalidOperationException("emote-played-payload");
        }

        // Set only after a successful decode, so a malformed broadcast never counts as runtime
        // traffic.
        clientRuntimeTrafficObserved = true;
        // Passes the server tick from the payload together with the local real-time clock, so
        // OnlineEmotes receives both time bases.
        OnlineEmotes.RecevoirDiffusion(siege, clePublique, tick, Time.realtimeSinceStartupAsDouble);
    }

    /// <summary>
    /// Returns true only when the whole message has been written and the send completed. Each
    /// backpressure outcome either records a drop and returns false, is absorbed for the peer and
    /// returns false, or throws.
    /// </summary>
    private bool TrySendBestEffortOctets(
        NetworkConnection connection,
        byte[] message,
        PlayableOnlinePeerTelemetry telemetry,
        int pairSlot,
        string label)
    {
        DataStreamWriter writer = default;
        // The send begins on the transport's control-reliable path. The backpressure policy below
        // still judges the status as the BestEffort lane.
        int begin = transport.BeginSendControlReliable(connection, out writer);
        PlayableOnlineSendDisposition beginDisposition = PlayableOnlineBackpressurePolicy.ResolveBegin(
            PlayableOnlineSendLane.BestEffort,
            begin);
        if (beginDisposition == PlayableOnlineSendDisposition.DropBestEffort)
        {
            // A drop at the begin stage is recorded with the stage "begin", the status and the
            // peer slot, and the message is discarded.
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.BestEffort,
                telemetry,
                "begin",
                begin,
                pairSlot);
            return false;
        }

        // An absorbed peer-scoped failure returns false without recording a best-effort drop here.
        // If absorption declines, control falls through to the throw below.
        if (beginDisposition == PlayableOnlineSendDisposition.AbsorbPeerScoped
            && TryAbsorbPeerScopedSendFailure(
                pairSlot,
                PlayableOnlineSendLane.BestEffort,
                "begin",
                begin))
        {
            return false;
        }

        if (beginDisposition != PlayableOnlineSendDisposition.Send)
        {
            // Any disposition other than Send that was not handled above is fatal. The message
            // combines the caller's label with the described transport status, for example
            // "emote-played-begin-send:" followed by that status.
            throw new InvalidOperationException(label + "-begin-send:"
                + PlayableOnlineBackpressurePolicy.DescribeUtpStatus(begin));
        }

        // Copies the already-encoded message into the writer byte by byte, in order and in full.
        for (int valeur = 0; valeur < message.Length; valeur++)
        {
            writer.WriteByte(message[valeur]);
        }

        if (!TryCompleteBestEffortSend(
                writer,
                PlayableOnlineSendLane.BestEffort,
                label,
                pairSlot,
                out int send))
        {
            // A failure at completion is recorded as a drop with the stage "end" and the status
            // returned by TryCompleteBestEffortSend.
            RecordBestEffortBackpressureDrop(
                PlayableOnlineSendLane.BestEffort,
                telemetry,
                "end",
                send,
                pairSlot);
            return false;
        }

        return true;
    }

    /// Le script d'émotes du faux profil de ce siège, côté serveur.
    public SOLVEDEX.Net.Skeleton.BotEmoteScript ServerPersonaEmoteScript(int slot)
    {
        // Returns null on a client, before the persona scripts exist, and for any seat outside the
        // array's bounds.
        if (!isServer || scriptsDEmoteDesFauxProfils == null
            || slot < 0 || slot >= scriptsDEmoteDesFauxProfils.Length)
        {
            return null;
        }

        return scriptsDEmoteDesFauxProfils[slot];
    }
}
