using System;
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// The bootstrap of the running online match, on the client and on the dedicated server. Set
    /// by StartForActiveSession and cleared by OnDestroy.
    /// </summary>
    public static PlayableOnlineMatchBootstrap Instance { get; private set; }

    /// <summary>
    /// Seats the server hands to bots, bit N for seat N. 0 while no match runs.
    /// </summary>
    public static byte AuthoritativeBotControlledMask
    {
        get
        {
            PlayableOnlineMatchBootstrap bootstrap = Instance;
            return bootstrap != null && bootstrap.runtime != null
                ? bootstrap.runtime.BotControlledMask
                : (byte)0;
        }
    }

    private const string CaptureDirectoryEnvironment = "SOLVEDEX_NET_CAPTURE_DIR";
    private const string InterpolationEnvironment = "SOLVEDEX_NET_INTERPOLATION";
    private const string AdaptiveBufferEnvironment = "SOLVEDEX_NET_ADAPTIVE_BUFFER";
    private const string CushionLeanEnvironment = "SOLVEDEX_NET_CUSHION_LEAN";
    private const string VsyncEnvironment = "SOLVEDEX_NET_VSYNC";
    private const string RemoteExtrapolationEnvironment = "SOLVEDEX_NET_REMOTE_PLAYHEAD";
    private const string ThrowCueEnvironment = "SOLVEDEX_NET_THROW_CUE";
    private const string AutoStopSecondsEnvironment = "SOLVEDEX_NET_AUTOSTOP_S";
    private const string MovingFloorDebrisMeasurementEnvironment = "SOLVEDEX_NET_MOVING_FLOOR_DEBRIS_MEASURE";
    private const string ForcedMovingFloorDebrisCadenceEnvironment = "SOLVEDEX_NET_MOVING_FLOOR_DEBRIS_FORCE_S";
    private const string B6WorldProofEnvironment = "SOLVEDEX_NET_B6_WORLD_PROOF";
    private const string B6SuddenDeathSecondsEnvironment = "SOLVEDEX_NET_B6_SUDDEN_DEATH_S";

    /// <summary>
    /// Real seconds allowed for each startup, load and round barrier.
    /// </summary>
    private const float ReadyTimeoutSeconds = 30f;
    private const float OverallMatchStartTimeoutSeconds = 60f;
    private const float RoundTransitionCoverWatchdogSeconds = 12f;
    private const float ServerRoundAdvanceStuckSeconds = 20f;
    private const float OnlineMatchEndScreenTimeoutSeconds = 30f;
    private const float MinimumForcedMovingFloorDebrisCadenceSeconds = 0.1f;
    private const int MaximumForcedMovingFloorDebrisTargetsPerRound = 32;

    /// <summary>
    /// 192 snapshots at 60 Hz; a faster rate scales it up to the maximum.
    /// </summary>
    private const int DefaultPresentationBufferCapacity = 192;
    private const int MaximumPresentationBufferCapacity = 384;

    private const int DiscSampleRingPrewarmCount = PlayableOnlineDiscSampleRingPoolPolicy.PrewarmCount;
    private const int DiscSampleRingMaximumCount = PlayableOnlineDiscSampleRingPoolPolicy.MaximumCount;

    /// <summary>
    /// Server ticks per second, so this many ticks of absence is one second.
    /// </summary>
    private const double DiscSampleRingAbsenceRetirementTicks = 60d;

    private PlayableOnlineRuntime runtime;
    private GameManager gameManager;
    private LevelManager levelManager;
    private UIManager uiManager;

    private bool stopping;
    private bool playing;
    private float playingSince;
    private float autoStopSeconds;
    private bool summaryLogged;

    private bool settingsSnapshotCaptured;
    private SettingsManager settingsSnapshotOwner;
    private SettingsSnapshot settingsSnapshot;

    private PlayableOnlineCustomGameSnapshot customGame;
    private OnlineRandomMapCatalog.Entry selectedMap;
    private uint initialLevelEpoch;
    private uint consumedLevelEpoch;
    private uint consumedRematchEpoch;
    private int locallyLoadedRound;
    private bool rematchStartQueued;

    private bool rejoinClientStartup;
    private bool rejoinInviteArmed;
    private RejoinInviteV28 rejoinInvite;
    private uint rejoinConsumedEpoch;
    private bool rejoinReportPending;
    private int rejoinReportsHandled;
    private bool rejoinHandbackApplied;

    private PlayerInput localInputSource;
    private RewiredController localInputController;
    private bool rewiredInputRoutingCaptured;
    private Rewired.Player rewiredInputOwner;
    private bool rewiredHadKeyboard;

    private string captureDirectory;
    private int captureIndex;
    private int capturesRequested;
    private bool flightCaptureRequested;
    private bool plantSwayCaptureRequested;

    private bool adaptivePresentationEnabled;
    private bool remoteExtrapolationEnabled;
    private bool localThrowCueEnabled;
    private bool movingFloorDebrisMeasurementEnabled;
    private float forcedMovingFloorDebrisCadenceSeconds;
    private int adaptivePresentationTargetChanges;
    private int adaptivePresentationHitchResets;
    private bool adaptivePresentationWasDegraded;

    private uint lastReceivedSnapshotTick;
    private uint latestReceivedServerTick;
    private uint lastSnapshotTick;
    private uint latestSnapshotServerTick;
    private PlayableOnlineMatchFrame latestMatch;
    private bool hasMatchSnapshot;
    private int snapshotPacketsApplied;
    private int actorFramesApplied;
    private int discFramesApplied;
    private int discHermiteFallbacks;
    private int eventsApplied;
    private int presentationFramesDropped;
    private int presentationBufferPeak;
    private bool actorsRenderedThisFrame;

    private uint lastAppliedEventId;
    private uint lastAppliedCriticalEventId;
    private uint lastAppliedBestEffortEventId;
    private uint latestReceivedCriticalEventWatermark;
    private uint pendingDepartureCriticalWatermark;
    private int criticalWatermarkStallCount;
    private double criticalWatermarkStallMaxMilliseconds;

    private PlayableOnlineActorFrame latestReceivedLocalActor;
    private bool hasLatestReceivedLocalActor;
    private PlayableOnlineActorFrame latestReceivedRemoteActor;
    private bool hasLatestReceivedRemoteActor;
    private PlayerMotorState latestReceivedSelfMotorState;
    private bool hasLatestReceivedSelfMotorState;

    private PlayableOnlinePredictedPose predictedPosePrevious;
    private PlayableOnlinePredictedPose predictedPoseCurrent;
    private uint predictedPoseHistoryTick;
    private bool hasPredictedPoseHistory;

    private PlayableOnlineChargeThrowState chargeThrowState;
    private bool predictedThrowHeldLevel;
    private bool predictedActionPresentationDirty;
    private float predictedAimCorrection;
    private float lastPredictedAimPower;
    private uint lastPredictedPresentationInputTick;
    private bool lastPresentedLocalRetrieveWasActive;
    private uint diagnosticActionPoseTick;
    private string diagnosticActionPoseType;
    private bool debrisPresentationFailureReported;

    private float interpolationRawStepTotal;
    private float interpolationRawMaxStep;
    private int interpolationRawStepSamples;
    private float interpolationRenderedStepTotal;
    private float interpolationRenderedMaxStep;
    private int interpolationRenderedStepSamples;
    private int interpolationMetricFrameCount;

    private int discSampleRingEvictions;
    private Func<uint, bool> discRingHasLivePuppetVeto;
    private DiscRingVetoDelegates discRingVeto;

    private bool roundBoundaryRespawnPending;
    private bool pendingRoundEndAvailable;
    private bool pendingRoundEndWasDeferred;
    private PlayableOnlineEventFrame pendingRoundEndEvent;
    private uint pendingRoundEndSnapshotTick;
    private bool hasPendingMatchEnd;

    private bool clientLevelFollowQueued;
    private bool clientRoundEndPresented;
    private bool clientRoundTransitionCovered;
    private bool clientRoundTransitionCoverArmed;
    private float clientRoundTransitionCoverDeadline;
    private bool clientRoundScorePresentationDegraded;
    private bool clientRoundScorePresentationDelegated;
    private bool clientMatchWinnerWriteDeferredWarned;
    private Coroutine clientRoundPresentationRoutine;

    private static bool onlineMatchEndGateArmed;
    private static float onlineMatchEndScreenDeadline;

    private bool serverRoundAdvanceQueued;
    private float serverRoundAdvanceQueuedAt;
    private bool serverRoundAdvanceStuckReported;
    private uint serverRoundAdvanceEpoch;
    private bool serverRoundEntryAwaited;
    private GameManager serverRoundEntryDeferredCleanup;
    private bool serverMatchDecidedBeforeFirstRoundEntry;

    private HostedMatchIdSequence hostedMatchIdSequence;
    private string currentEconomicMatchId;
    private bool hostedMatchResultCaptured;

    private byte presentedBotControlledMask;
    private byte pendingBotAlertMask;
    private byte agedBotAlertMask;
    private byte seatNoticeBotMask;

    /// <summary>
    /// The two vetoes the disc ring ledger asks before it retires or evicts a ring.
    /// </summary>
    private struct DiscRingVetoDelegates
    {
        public Func<uint, bool> Retirement;
        public Func<uint, bool> Eviction;
    }

    /// <summary>
    /// A ring is never dropped while a disc puppet still presents its entity, nor while a critical
    /// event not yet applied still targets the entity.
    /// </summary>
    private void EnsureDiscRingVetoDelegates()
    {
        if (discRingHasLivePuppetVeto != null)
        {
            return;
        }
        discRingHasLivePuppetVeto = entityId =>
            discPuppets.TryGetValue(entityId, out PlayableOnlineDiscPuppet puppet) && puppet != null;
        discRingVeto = new DiscRingVetoDelegates
        {
            Retirement = IsDiscEntityTargetedByUnappliedCriticalEvent,
            Eviction = IsDiscEntityTargetedByUnappliedCriticalEvent
        };
    }

    /// <summary>
    /// Starts the bootstrap for the session the runtime has just started: on the client after the
    /// lobby handoff, on the dedicated server after its lease. False when no started runtime or
    /// game managers exist, or when the harness configuration is refused.
    /// </summary>
    public static bool StartForActiveSession()
    {
        PlayableOnlineRuntime activeRuntime = PlayableOnlineRuntime.Instance;
        if (activeRuntime == null || !activeRuntime.MatchStarted)
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_BOOTSTRAP_START_FAILED reason=runtime-not-started");
            return false;
        }
        if (Instance != null)
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_BOOTSTRAP_START_FAILED reason=bootstrap-already-active");
            return false;
        }
        if (!Singleton<GameManager>.InstanceExists || !Singleton<LevelManager>.InstanceExists
            || !Singleton<SettingsManager>.InstanceExists)
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_BOOTSTRAP_START_FAILED reason=game-managers-missing");
            return false;
        }

        GameObject host = new GameObject("PlayableOnlineMatchBootstrap");
        DontDestroyOnLoad(host);
        PlayableOnlineMatchBootstrap bootstrap = host.AddComponent<PlayableOnlineMatchBootstrap>();
        bootstrap.runtime = activeRuntime;
        bootstrap.gameManager = Singleton<GameManager>.Instance;
        bootstrap.levelManager = Singleton<LevelManager>.Instance;
        bootstrap.uiManager = Singleton<UIManager>.InstanceExists ? Singleton<UIManager>.Instance : null;
        Instance = bootstrap;
        HostedMatchNetworkEmitter.ConfigureMatchIdResolver(bootstrap.ResolveNetworkSummaryMatchId);
        if (!bootstrap.TryReadHarnessConfiguration())
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_BOOTSTRAP_START_FAILED reason=harness-configuration");
            Destroy(host);
            Instance = null;
            HostedMatchNetworkEmitter.ConfigureMatchIdResolver(null);
            return false;
        }
        bootstrap.ConfigureCushionLeversFromMatchTuning();
        bootstrap.StartCoroutine(bootstrap.StartMatch());
        Debug.Log("[SOLVEDEXNet] PLAYABLE_BOOTSTRAP_STARTED side=" + SideName()
            + " slot=" + activeRuntime.LocalSlot
            + " actors=" + activeRuntime.SessionActorCount
            + " rejoin=" + (activeRuntime.IsRejoinClient ? 1 : 0));
        return true;
    }

    /// <summary>
    /// The first match of the session: accepts the start contract, orders (server) or follows
    /// (client) the first level, configures the roster and hands the start to the game, whose
    /// loaded round comes back through CoordinateLoadedStartupRound. Then waits for the first round
    /// to be entered and marks the session as playing. A rejoining client starts from the
    /// server's invitation instead; a rejoin report before its round starts dismantles the local
    /// match and waits for the next invitation.
    /// </summary>
    private IEnumerator StartMatch()
    {
        string failure;
        if (!TryAcceptMatchStartContract(out failure))
        {
            FailClosed(failure);
            yield break;
        }
        if (NetMode.IsServer)
        {
            HostedAttestationEnvironment environment = HostedAttestationEnvironment.Current;
            if (environment.IsArmed)
            {
                hostedMatchIdSequence = new HostedMatchIdSequence(environment.HostedMatchId);
            }
        }
        SettingsManager settingsManager = Singleton<SettingsManager>.Instance;
        CaptureSettings(settingsManager);
        rejoinClientStartup = runtime.IsRejoinClient;
        if (rejoinClientStartup && !PrepareRejoinContent())
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_REJOIN_CONTENT_INCOMPLETE slot=" + runtime.LocalSlot);
        }

        while (!stopping)
        {
            uint roundSeed = 0u;
            PlayableOnlineLevelTransition transition = default(PlayableOnlineLevelTransition);
            if (NetMode.IsServer)
            {
                OnlineRandomMapCatalog.Entry chosenMap;
                if (!OnlineRandomMapCatalog.TryChooseEligible(levelManager, gameManager,
                        runtime.SessionActorCount, (byte)255, out chosenMap, out failure))
                {
                    FailClosed("random-map-selection-" + (failure ?? "unknown"));
                    yield break;
                }
                selectedMap = chosenMap;
                if (!runtime.ServerBeginLevelLoad(1, selectedMap.Id, selectedMap.Path,
                        out initialLevelEpoch, out roundSeed))
                {
                    FailClosed("level-order-rejected");
                    yield break;
                }
            }
            else if (rejoinClientStartup)
            {
                // The invitation and the level order that belongs to it arrive together; a report
                // before that has nothing local to dismantle.
                float inviteDeadline = Time.realtimeSinceStartup + OverallMatchStartTimeoutSeconds;
                while (!runtime.TryConsumeRejoinInvitation(ref rejoinConsumedEpoch, out rejoinInvite,
                           out transition)
                       && Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(inviteDeadline))
                {
                    if (runtime.TryConsumeRejoinReport())
                    {
                        rejoinReportsHandled++;
                    }
                    if (stopping) yield break;
                    yield return null;
                }
                if (transition.Epoch == 0u || rejoinInvite.RoundNumber != transition.RoundNumber)
                {
                    FailClosed("rejoin-invitation-timeout");
                    yield break;
                }
                consumedLevelEpoch = transition.Epoch;
                initialLevelEpoch = transition.Epoch;
                roundSeed = transition.RoundSeed;
                rejoinInviteArmed = true;
            }
            else
            {
                float orderDeadline = Time.realtimeSinceStartup + ReadyTimeoutSeconds;
                while (!runtime.TryConsumeLevelLoad(ref consumedLevelEpoch, out transition)
                       && Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(orderDeadline))
                {
                    if (stopping) yield break;
                    yield return null;
                }
                // A default transition has epoch 0; the first order is always for round 1.
                if (transition.Epoch == 0u || transition.RoundNumber != 1)
                {
                    FailClosed("client-level-order-mismatch");
                    yield break;
                }
                initialLevelEpoch = transition.Epoch;
                roundSeed = transition.RoundSeed;
            }
            if (NetMode.IsClient)
            {
                bool resolved = OnlineRandomMapCatalog.TryResolveEligible(levelManager, gameManager,
                    runtime.SessionActorCount, transition.MapId, out selectedMap, out failure);
                LogClientMapResolve(rejoinClientStartup ? "rejoin" : "startup", transition.MapId,
                    resolved, failure);
                if (!resolved)
                {
                    FailClosed("random-map-resolution-" + (failure ?? "unknown"));
                    yield break;
                }
            }

            if (!ConfigureMatch(settingsManager, gameManager))
            {
                FailClosed("match-configuration-refused");
                yield break;
            }
            NetRoster.InstallRoundSeed(roundSeed);
            levelManager.BuildMatchPlaylist(true);
            if (NetMode.IsClient && !rewiredInputRoutingCaptured)
            {
                StartCoroutine(EnableClientInput());
            }
            // The first match is no rematch: the game spawns the seats and the loaded round
            // comes back through CoordinateLoadedStartupRound to attach the puppets.
            if (uiManager != null)
            {
                uiManager.StartCoroutine(uiManager.WaitForMatchStartThenClose(null, false));
            }
            else
            {
                gameManager.StartCoroutine(gameManager.StartMatch(false));
            }
            yield return null;

            float deadline = Time.realtimeSinceStartup + OverallMatchStartTimeoutSeconds;
            bool introObserved = false;
            bool reported = false;
            serverRoundEntryAwaited = NetMode.IsServer;
            OnlineRoundEntryVerdict entry;
            while ((entry = ObserveRoundEntry(gameManager, NetMode.IsServer, ref introObserved))
                    == OnlineRoundEntryVerdict.Wait
                && Time.realtimeSinceStartup < EcheanceSansLaPauseDeLAppli(deadline))
            {
                if (stopping) yield break;
                if (rejoinClientStartup && runtime.TryConsumeRejoinReport())
                {
                    reported = true;
                    break;
                }
                yield return null;
            }
            if (reported)
            {
                // The round that was being joined is gone: the local match is dismantled, and
                // the connection waits for a fresh invitation.
                rejoinReportsHandled++;
                rejoinReportPending = true;
                TearDownRejoinLocalMatch("rejoin-report");
                continue;
            }
            EndServerRoundEntryWait(entry, "demarrage");
            if (stopping) yield break;
            bool ended = entry == OnlineRoundEntryVerdict.Abandoned;
            if ((gameManager.gameState != GameManager.GameState.Playing && !ended)
                || gameManager.players.Count != runtime.SessionActorCount)
            {
                FailClosed(rejoinClientStartup ? "rejoin-start-timeout" : "match-start-timeout");
                yield break;
            }

            locallyLoadedRound = gameManager.roundNumber;
            playing = true;
            playingSince = Time.realtimeSinceStartup;
            NetworkMenuSessionRuntime.MarkPlaying();
            TryStartForcedMovingFloorDebrisServer();
            if (ended)
            {
                CompleteServerRoundEndedBeforeEntry(gameManager, "demarrage", true);
                yield break;
            }
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_PLAYING side=" + SideName()
                + " slot=" + runtime.LocalSlot
                + " round=" + gameManager.roundNumber
                + " mapId=" + selectedMap.Id
                + " rejoin=" + (rejoinClientStartup ? 1 : 0)
                + " roster=" + FormatRosterCasts(customGame, runtime.SessionActorCount));
            yield break;
        }
    }

    /// <summary>
    /// Client side: the birth of moving-floor debris from an authoritative destruction is measured
    /// at the end of the frame, once the floor has been driven and presented.
    /// </summary>
    public static void ObserveClientMovingFloorDebrisBirth(
        PlayableOnlineEventFrame evt, DestructableObstacle obstacle)
    {
        PlayableOnlineMatchBootstrap bootstrap = Instance;
        if (bootstrap == null || bootstrap.stopping || bootstrap.runtime == null
            || !bootstrap.movingFloorDebrisMeasurementEnabled)
        {
            return;
        }
        PlayableOnlineWorldReplication.MovingFloorDebrisBirthMeasurement measurement;
        bool captured = PlayableOnlineWorldReplication.TryCaptureMovingFloorDebrisBirth(
            evt.EntityId, obstacle, out measurement);
        var pending = new PendingMovingFloorDebrisBirthMeasurement
        {
            Measurement = measurement,
            CaptureValid = captured,
            BirthFrame = Time.frameCount,
            LocalSlot = bootstrap.runtime.LocalSlot,
            EventId = evt.EventId,
            EventServerTick = evt.ServerTick,
            SampleAgeReferenceTick = bootstrap.latestSnapshotServerTick,
            RenderServerTick = bootstrap.lastRenderServerTick,
            ConfiguredSnapshotRateHz = bootstrap.configuredSnapshotRateHz,
            ObservedSnapshotRateHz = bootstrap.adaptivePresentationClock.ObservedSnapshotRateHz
        };
        bootstrap.StartCoroutine(bootstrap.CompleteMovingFloorDebrisBirthMeasurement(pending));
    }

    /// <summary>
    /// Whether a presented actor or disc lies on screen inside the zone, widened by the margin on
    /// every side.
    /// </summary>
    internal bool CombatPresenteDansZone(Rect zonePixels, float margePixels, Camera camera)
    {
        Rect zone = new Rect(zonePixels.xMin - margePixels, zonePixels.yMin - margePixels,
            zonePixels.width + 2f * margePixels, zonePixels.height + 2f * margePixels);
        foreach (KeyValuePair<int, PlayableOnlinePuppet> entry in puppets)
        {
            Player player = entry.Value != null ? entry.Value.PresentationPlayer : null;
            if (player == null || player.actorState != Actor.ActorState.Alive) continue;
            if (EstDansLaZone(camera, player.transform.position, zone)) return true;
        }
        foreach (KeyValuePair<uint, PlayableOnlineDiscPuppet> entry in discPuppets)
        {
            if (entry.Value == null || !entry.Value.gameObject.activeInHierarchy) continue;
            if (EstDansLaZone(camera, entry.Value.transform.position, zone)) return true;
        }
        return false;
    }

    private static bool EstDansLaZone(Camera camera, Vector3 position, Rect zone)
    {
        Vector3 ecran = camera.WorldToScreenPoint(position);
        // Behind the camera nothing is on screen.
        return ecran.z > 0f && zone.Contains(new Vector2(ecran.x, ecran.y));
    }
}
