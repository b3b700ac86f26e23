/*
 * Runs the network menu. Menu events for LAN host, LAN join, online create, online code join and
 * the Matchmade route either start a child server process or a request to the online backend. They
 * then create an InteractiveLobbyClient, which is polled every frame until it reports a match
 * ready, and at that point the playable runtime and bootstrap take over. Failures from any path go
 * into one pending-failure slot. Update consumes that slot, and CleanupSession then tears down
 * coroutines, the lobby client, the handoff, the runtime objects and the owned server. An
 * environment-driven automation mode walks the same menu path with a virtual gamepad, and the
 * shared fields below carry state between the polling, editing and rejoin methods.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;
using Refonte.Hermes;
using I2.Loc;
using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

/// <summary>
/// Production start root for the multiplayer skeleton.
///
/// It preserves the original menu architecture: the server owns the host loopback
/// transport, the client owns the join transport, and exactly one lease reaches the
/// playable handoff. Gameplay still starts only after InteractiveLobbyClient emits
/// its validated MatchStart.
/// </summary>
public sealed partial class NetworkMenuRuntimeController : MonoBehaviour
{
    /// <summary>
    /// Port used when the port environment variable is unset, unparsable or zero. The resolved port
    /// is also the fallback for join text that has no ":port" suffix.
    /// </summary>
    private const ushort DefaultPort = 7777;
    /// <summary>
    /// Real-time budget for the child server log to show a listening marker. The online-join
    /// automation reuses it as its wait for a seat.
    /// </summary>
    private const float HostServerStartupTimeoutSeconds = 45f;

    // Diagnostic only: this explicit automation mode drives the standard menu
    // path for the witness and must not be interpreted as production authority.
    private const string AutomationEnvironment = "SOLVEDEX_NET_MENU_AUTOMATION";
    /// <summary>
    /// A reason that starts with this text, compared case-insensitively, counts as an explicit
    /// admission refusal. It is tested first in ChoisirLAnnonceDEchec and maps to the admission
    /// message keys.
    /// </summary>
    private const string AdmissionRejectedPrefix = "admission-rejected-";
    /// <summary>
    /// UserMessageKey checks this exact reason before the generic prefix, so a duplicate account
    /// gets its own message instead of the general admission refusal.
    /// </summary>
    private const string AdmissionRejectedAccountDuplicate =
        "admission-rejected-account-duplicate";
    /// <summary>
    /// ObserveLobbyFailureLog only parses log lines that begin with exactly this text (ordinal
    /// comparison).
    /// </summary>
    private const string LobbyFailureLogPrefix = "[SOLVEDEXNet] NET_MENU_FAIL ";
    /// <summary>
    /// The reason token starts right after this marker and runs to the next whitespace.
    /// </summary>
    private const string LobbyFailureMessageMarker = " message=";
    /// <summary>Diagnostic-only code request for the legitimate online join chain.</summary>
    private const string AutomationSessionCodeCharacters =
        "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>
    /// When set, its trimmed value prefills the join field. When unset, the field shows this
    /// machine's LAN address and port.
    /// </summary>
    private const string AddressEnvironment = "SOLVEDEX_NET_MENU_ADDRESS";
    /// <summary>
    /// Code typed by the online-join automation. It must pass TryNormalizeSessionCode, or the
    /// automation quits during configuration.
    /// </summary>
    private const string OnlineCodeEnvironment = "SOLVEDEX_NET_MENU_CODE";
    /// <summary>
    /// Listen and default join port. ResolvePort accepts digits only, and zero is refused.
    /// </summary>
    private const string PortEnvironment = "SOLVEDEX_NET_MENU_PORT";
    /// <summary>
    /// Optional explicit path for the child server log. Without it, a timestamped file under the
    /// data root is used.
    /// </summary>
    private const string ServerLogEnvironment = "SOLVEDEX_NET_MENU_SERVER_LOG";
    /// <summary>
    /// Setting this enables CaptureMenu screenshots into the given directory. When unset, captures
    /// are skipped.
    /// </summary>
    private const string CaptureDirectoryEnvironment = "SOLVEDEX_NET_MENU_CAPTURE_DIR";
    /// <summary>
    /// Length of each injected main-thread freeze, accepted from 1 to 1000 ms.
    /// </summary>
    private const string StallMillisecondsEnvironment = "SOLVEDEX_NET_MENU_STALL_MS";
    /// <summary>
    /// Number of freezes, accepted from 1 to 4 and defaulting to 1. Setting it without the duration
    /// variable fails the automation.
    /// </summary>
    private const string StallCountEnvironment = "SOLVEDEX_NET_MENU_STALL_COUNT";
    // Diagnostic-only synthetic authority exercised before Hermes supplies real content.
    private const string CustomCastEnvironment = "SOLVEDEX_NET_CUSTOM_CAST";
    /// <summary>
    /// Hat index for the automation seat, accepted from 0 to 37, default 0.
    /// </summary>
    private const string CustomHatEnvironment = "SOLVEDEX_NET_CUSTOM_HAT";
    /// <summary>
    /// Map id for automation. The accepted range is 0 to 0, so only 0 passes.
    /// </summary>
    private const string CustomMapEnvironment = "SOLVEDEX_NET_CUSTOM_MAP";
    /// <summary>
    /// Score goal that automation seat 0 requests, from 1 to 30. Setting the variable at all turns
    /// on automationScoreGoalRequested.
    /// </summary>
    private const string CustomScoreGoalEnvironment = "SOLVEDEX_NET_CUSTOM_SCORE_GOAL";
    /// <summary>
    /// Rematch count: empty or "false" means 0, "true" means 1, and otherwise an integer from 0 to
    /// 3 is accepted.
    /// </summary>
    private const string CustomRematchEnvironment = "SOLVEDEX_NET_CUSTOM_REMATCH";
    /// <summary>
    /// Cast index the join automation takes first to provoke a conflict. It must differ from the
    /// witness cast and is refused in host modes.
    /// </summary>
    private const string CustomConflictCastEnvironment = "SOLVEDEX_NET_CUSTOM_CONFLICT_CAST";

    /// <summary>
    /// UI manager and network menu passed to Attach. All menu events and screens go through these
    /// two.
    /// </summary>
    private UIManager manager;
    private UIMenuNetwork menu;
    /// <summary>
    /// Looked up lazily wherever it is still null, because the GameManager may not exist yet when
    /// Initialize runs.
    /// </summary>
    private GameManager cachedGameManager;
    private InteractiveLobbyClient lobbyClient;
    private SolvedexOnlineServiceClient onlineService;
    /// <summary>
    /// Child server started by a LAN host. While it is non-null, new host and online operations are
    /// refused. StopOwnedServer clears it only after the process has been seen to exit.
    /// </summary>
    private Process hostServer;
    /// <summary>
    /// Log file re-read by ConnectHostWhenServerReady until a listening marker appears in it.
    /// </summary>
    private string hostServerLogPath;
    private string localAddress;
    /// <summary>
    /// Code shown in the lobby. For LAN it is a hash of address and port; for online sessions it is
    /// the backend's code.
    /// </summary>
    private string sessionCode;
    private string captureDirectory;
    /// <summary>
    /// Null when automation is off. Otherwise it holds one of the four lower-case mode names.
    /// </summary>
    private string automationMode;
    private string automationOnlineJoinCode;
    /// <summary>
    /// Single failure slot. QueueFailure keeps the first reason and ignores later ones until Update
    /// hands it to HandleFailure.
    /// </summary>
    private string pendingFailure;
    /// <summary>
    /// Admission reason scraped from a failure log line. It replaces a generic protocol-error when
    /// the lobby client fails.
    /// </summary>
    private string pendingLobbyAdmissionFailure;
    private Coroutine onlineCapabilityOperation;
    /// <summary>
    /// Coroutine for the create, code-resolve or Matchmade route. While it is non-null, another
    /// online operation cannot start.
    /// </summary>
    private Coroutine onlineOperation;
    /// <summary>
    /// Reason kept for a server stop that timed out or threw. Together with
    /// nextHostServerStopRetryAt, it lets Update retry the stop once per second.
    /// </summary>
    private string hostServerStopReason;
    private ushort port;
    private float nextHostServerStopRetryAt;
    /// <summary>
    /// Set once the lobby client ever reports a seat. HandleFailure reads it to tell a never-seated
    /// refusal from a lobby that failed later.
    /// </summary>
    private bool lobbySeatEverAssigned;
    /// <summary>
    /// Change detectors: the custom lobby is re-rendered only when the revision, ready mask or
    /// snapshot reference differs from the last render.
    /// </summary>
    private uint lastLobbyRevision;
    private PlayableOnlineCustomGameSnapshot lastLobbySnapshot;
    /// <summary>
    /// Reset by every cleanup, so the next lobby reconfigures the menu for its own local slot
    /// (settings owner or not).
    /// </summary>
    private bool customLobbyCatalogConfigured;
    private int requestedHatIndex;
    private int requestedMapId;
    private bool automationScoreGoalRequested;
    private bool automationSelectionSubmitted;
    private bool automationSettingsSubmitted;
    private bool automationReadySubmitted;
    /// <summary>
    /// Set when the automation seat first appears ready. The revision stored next to it keeps a
    /// launch from being ordered on that same roster.
    /// </summary>
    private bool automationReadyObserved;
    private uint automationReadyObservedRevision;
    private bool automationOnlineResolveRequested;
    private bool automationOnlineSlotAssigned;
    /// <summary>
    /// Revision on which the automation ready was sent. A later non-ready snapshot re-arms the
    /// ready.
    /// </summary>
    private uint automationReadySubmissionRevision;
    /// <summary>
    /// Last revision on which a launch was ordered, so a launch is ordered at most once per
    /// revision.
    /// </summary>
    private uint automationLaunchOrderedRevision;
    private bool automationConflictSelectionSubmitted;
    private bool automationConflictSelectionObserved;
    private bool automationConflictReadySubmitted;
    /// <summary>
    /// Once the conflict proof completes, DriveCastConflictProof steps aside and normal selection
    /// resumes.
    /// </summary>
    private bool automationConflictProofComplete;
    private uint automationConflictReadySubmissionRevision;
    /// <summary>
    /// True while the rematch lobby is on screen. Rematch ready input is accepted only while this
    /// and the armed flag are both set.
    /// </summary>
    private bool runtimeLobbyVisible;
    private bool runtimeRematchReadySubmitted;
    private bool runtimeRematchReadyInputArmed;
    /// <summary>
    /// Counts down by one for each rematch ready the automation sends. Together with
    /// automationRematchTotal it gives the displayed cycle number.
    /// </summary>
    private int automationRematchesRemaining;
    private int automationRematchTotal;
    private int runtimeRematchCycle;
    private int editHatIndex;
    private int editMapId;
    /// <summary>
    /// Edits wait until the first snapshot seeds the edit copies. Each pending flag keeps the local
    /// echo on screen until a snapshot carries the submitted values.
    /// </summary>
    private bool editStateInitialized;
    private bool selectionMutationPending;
    private bool settingsMutationPending;
    /// <summary>
    /// Set when the lobby reports match ready, so PollLobby stops reading a client that is about to
    /// be destroyed.
    /// </summary>
    private bool handoffStarted;
    private bool lobbyCaptureRequested;
    /// <summary>
    /// Started and completed flags keep the capability check to a single run. A run that is cut off
    /// before it completes may start again.
    /// </summary>
    private bool onlineCapabilityStarted;
    private bool onlineCapabilityCompleted;
    private bool onlineMatchesEnabled;
    /// <summary>
    /// True for an online creator until its first seated poll, which then swaps the host status
    /// screen for the lobby view.
    /// </summary>
    private bool onlineHostAwaitingLobby;
    /// <summary>
    /// Set by quit or destroy. QueueFailure, CompleteSessionWithNotice and the server retry all
    /// ignore new work while it is true.
    /// </summary>
    private bool shuttingDown;
    /// <summary>
    /// Tells OnDestroy that the application is quitting, so the automation gamepad and input
    /// settings are left as they are.
    /// </summary>
    private bool applicationQuitting;
    private OnlineRejoinCoordinator rejoinCoordinator;
    /// <summary>
    /// When true, the current lobby client is a rejoin attempt, and PollLobby diverts it to
    /// PollRejoinLobby.
    /// </summary>
    private bool rejoinAttemptActive;
    /// <summary>
    /// Records that automation changed the input background behaviour and run-in-background, so
    /// OnDestroy restores the saved values.
    /// </summary>
    private bool automationBackgroundOverride;
    private bool automationPreviousRunInBackground;
    private int automationStallMilliseconds;
    private int automationStallsRemaining;
    private int automationStallTotal;
    /// <summary>
    /// Stopwatch tick before which another injected stall may not begin.
    /// </summary>
    private long nextAutomationStallTimestamp;
    private InputSettings.BackgroundBehavior automationPreviousBackgroundBehavior;
    private Gamepad automationGamepad;
    /// <summary>
    /// Join key held while the Matchmade endpoint is resolving, so that a cancel or abandon can
    /// dispose it. It is cleared once resolution ends and the key is passed on or disposed.
    /// </summary>
    private JoinEphemeralKey matchmadeKeyEnResolution;

    /// <summary>
    /// Holds the id of the online match this client created. The end request is taken from it once,
    /// either to dispatch or to drop without an end call.
    /// </summary>
    private readonly SolvedexOnlineOwnedMatchState ownedOnlineMatch = new SolvedexOnlineOwnedMatchState();
    /// <summary>
    /// Tracks the create request's idempotency key across retries, late responses and cancellation.
    /// It also answers whether a creation is still in flight.
    /// </summary>
    private readonly OnlineHostCreateAbandon createAbandon = new OnlineHostCreateAbandon();
    /// <summary>
    /// Records current and peak lobby occupancy, so an orphaned lobby can be told apart as "others
    /// left" or "host left".
    /// </summary>
    private readonly LobbyOccupancyWatcher lobbyOccupancy = new LobbyOccupancyWatcher();
    /// <summary>
    /// Starting sentinels, restored for each new lobby and by cleanup, so that the first poll
    /// compares unequal and logs and renders.
    /// </summary>
    private InteractiveLobbyClientState lastLobbyState = (InteractiveLobbyClientState)(-1);
    private int lastLobbySlot = -2;
    private byte lastLobbyReadyMask = byte.MaxValue;
    /// <summary>
    /// -1 means no requested cast. Automation then picks the cast equal to its slot.
    /// </summary>
    private int requestedCastIndex = -1;
    private int requestedScoreGoal = OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(2);
    private int automationConflictCastIndex = -1;
    private int automationConflictOtherSlot = -1;
    private int editCastIndex = -1;
    private int editScoreGoal = OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(2);
    /// <summary>
    /// Slot for which the host time-effects setting was pushed or deliberately skipped. The value
    /// -1 lets MaybePushHostTimeEffects act again for the next lobby.
    /// </summary>
    private int automaticTimeEffectsPushedForSlot = -1;

    /// <summary>
    /// Raison de la dernière route Matchmade alliée (bascule 486), pour des refus
    /// localisée côté UI. Vide hors route Matchmade.
    /// </summary>
    public string MatchmadeJoinFailure { get; private set; } = string.Empty;

    /// <summary>
    /// Idle is an alias of Inactive, so both names share the value 0.
    /// </summary>
    public enum MatchmadeJoinPhase : byte
    {
        Inactive = 0,
        Resolving = 1,
        Engaged = 2,
        Failed = 3,
        MatchStartRecu = 4,
        Idle = Inactive,
    }

    /// <summary>
    /// Où en est la route Matchmade alliée (bascule 486). Changer cet état admet
    /// ou refuse proprement un retour en partie ; il ne décide jamais seul de la
    /// participation MajorityVote.
    /// </summary>
    public MatchmadeJoinPhase MatchmadeJoin { get; private set; }

    /// <summary>
    /// Adds at most one controller per UIManager, and only when the network menu is enabled. A
    /// repeated call on the same manager changes nothing.
    /// </summary>
    public static void Attach(UIManager uiManager, UIMenuNetwork networkMenu)
    {
        if (uiManager == null || networkMenu == null || !NetMode.NetworkMenuEnabled)
        {
            return;
        }
        if (uiManager.GetComponent<NetworkMenuRuntimeController>() != null)
        {
            return;
        }
        uiManager.gameObject.AddComponent<NetworkMenuRuntimeController>()
            .Initialize(uiManager, networkMenu);
    }

    /// <summary>
    /// Wires the controller to the menu once, right after AddComponent, and must run before any
    /// menu event can arrive.
    /// </summary>
    private void Initialize(UIManager uiManager, UIMenuNetwork networkMenu)
    {
        manager = uiManager;
        menu = networkMenu;
        cachedGameManager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        // Port and LAN address are resolved first, because the displayed session code is derived
        // from both.
        port = ResolvePort();
        localAddress = ResolveLanIpv4();
        sessionCode = CreateSessionCode(localAddress, port);
        captureDirectory = ResolveCaptureDirectory();
        menu.ConfigureHostInfo(localAddress, port, sessionCode);
        // The join field gets the override address or this machine's own endpoint, so a second
        // local instance can join as is.
        menu.SetDefaultJoinAddress(ResolveDefaultJoinAddress());
        // Leaves onlineService null when no service is configured. Online buttons then report the
        // service unavailable, and the capability check never starts.
        SolvedexOnlineServiceClient.TryCreateConfigured(out onlineService);
        menu.RootShown += OnNetworkRootShown;
        menu.HostRequested += OnHostRequested;
        menu.JoinRequested += OnJoinRequested;
        menu.OnlineHostRequested += OnOnlineHostRequested;
        menu.OnlineJoinRequested += OnOnlineJoinRequested;
        menu.CancelRequested += OnCancelRequested;
        menu.CastRequested += OnCastRequested;
        menu.HatDirectionRequested += OnHatDirectionRequested;
        menu.ScoreGoalDirectionRequested += OnScoreGoalDirectionRequested;
        menu.TeamCountDirectionRequested += OnTeamCountDirectionRequested;
        menu.TeamAssignmentDirectionRequested += OnTeamAssignmentDirectionRequested;
        menu.ReadyToggleRequested += OnReadyToggleRequested;
        // Failures reported by the session runtime go through QueueFailure, so they are handled on
        // the next Update instead of inside the reporting call.
        NetworkMenuSessionRuntime.FailureReported += OnSessionFailureReported;
        rejoinCoordinator = OnlineRejoinCoordinator.Attach(this);
        // Every Unity log line is passed through ObserveLobbyFailureLog, so an admission reason
        // written by the lobby client can be recovered.
        Application.logMessageReceived += ObserveLobbyFailureLog;
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_INSTALLED ip=" + localAddress
            + " port=" + port + " code=" + sessionCode
            + " transportStarted=false onlineConfigured=" + (onlineService == null ? 0 : 1));
        // Automation must be configured before its custom settings are read, because
        // ReadCustomAutomationConfiguration does nothing without a mode.
        ConfigureAutomation();
        ReadCustomAutomationConfiguration();
    }

    private void Update()
    {
        // Runs before the failure check, so a server that refused to exit is retried even on a
        // frame that handles a failure.
        RetryOwnedServerStop();
        // A queued failure is handled alone on its frame, and polling resumes on the next frame
        // after cleanup has run.
        if (pendingFailure != null)
        {
            string reason = pendingFailure;
            pendingFailure = null;
            HandleFailure(reason);
            return;
        }
        // Polls the owned server, the pre-match lobby, the rematch lobby and the return to menu,
        // then the optional automation stall, every frame.
        PollOwnedServer();
        PollLobby();
        PollRuntimeLobby();
        PollMatchReturn();
        InjectAutomationStallIfRequested();
    }

    private void OnNetworkRootShown()
    {
        // The check starts at most once until it completes. CleanupSession clears the started flag
        // only when the check never completed, so an interrupted check runs again on the next root
        // show.
        if (onlineService == null || onlineCapabilityStarted || onlineCapabilityCompleted)
        {
            return;
        }
        onlineCapabilityStarted = true;
        onlineCapabilityOperation = StartCoroutine(CheckOnlineCapability());
    }

    private IEnumerator CheckOnlineCapability()
    {
        SolvedexOnlineServiceClient.Result<bool> result = null;
        // The callback may never assign result, and a null result counts as a failed check.
        yield return onlineService.GetOnlineMatchesCapability(value => result = value);
        onlineCapabilityOperation = null;
        onlineCapabilityCompleted = true;
        // Online matches turn on only for a successful call whose value is true. Either way the
        // completed flag stays set, so the answer is cached and not asked again.
        onlineMatchesEnabled = result != null && result.Success && result.Value;
        if (onlineMatchesEnabled)
        {
            menu.SetOnlineMatchesAvailable(true);
            UnityEngine.Debug.Log("[SOLVEDEXOnline] CAPABILITY_ONLINE_MATCHES enabled=1 cached=1");
        }
        else
        {
            // Status 0 stands for "no result came back" in the warning.
            long statusCode = result == null ? 0L : result.StatusCode;
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXOnline] CAPABILITY_ONLINE_MATCHES enabled=0 cached=1 status=" + statusCode);
        }
    }

    private void OnOnlineHostRequested()
    {
        // Refuses without a configured service and capability, and also while a client session,
        // owned server or online operation exists.
        if (!CanStartOnlineOperation())
        {
            return;
        }
        onlineOperation = StartCoroutine(CreateOnlineMatch());
    }

    private void OnOnlineJoinRequested(string code)
    {
        if (!CanStartOnlineOperation())
        {
            return;
        }
        onlineOperation = StartCoroutine(ResolveOnlineSession(code));
    }

    private bool CanStartOnlineOperation()
    {
        if (onlineService == null || !onlineMatchesEnabled)
        {
            menu.ShowError("Le service de parties en ligne n'est pas disponible.");
            return false;
        }
        // The online routes share one operation slot and one client session with the LAN routes,
        // so any of these blocks a new start.
        if (NetworkMenuSessionRuntime.ClientActive || hostServer != null || onlineOperation != null)
        {
            menu.ShowError("Une session réseau est déjà active.");
            return false;
        }
        return true;
    }

    private IEnumerator CreateOnlineMatch()
    {
        // The content update check runs first. If content refuses online entry, the operation ends
        // before any key or backend call.
        yield return SOLVEDEX.ContentUpdateSession.VerifierAvantLaFile();
        if (ContenuRefuseLEntree("creation-de-partie"))
        {
            onlineOperation = null;
            yield break;
        }
        OnlineStartupTimeline.Begin("host");
        menu.ShowOnlineHostStatus("Création de la partie...", "—");
        UnityEngine.Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_REQUESTED protocol=" + 35);
        yield return null;
        menu.UpdateOnlineHostStatus("Démarrage du serveur...", null);
        // Waits frame by frame while the ephemeral key reserve is still preparing, so that Prendre
        // takes a ready key.
        while (JoinEphemeralKeyReserve.EnPreparation)
        {
            yield return null;
        }
        JoinEphemeralKey joinKey;
        try
        {
            // Any exception from taking a key ends the operation with an error before the backend
            // is contacted.
            joinKey = JoinEphemeralKeyReserve.Prendre();
        }
        catch (Exception)
        {
            OnlineStartupTimeline.Cancel("join-key-create-failed");
            onlineOperation = null;
            menu.ShowError("Impossible de préparer l'admission sécurisée.");
            yield break;
        }
        SolvedexOnlineServiceClient.Result<SolvedexOnlineServiceClient.Match> result = null;
        // The key is armed once and sent on every attempt, re-armed after each pause, so all
        // retries carry the same idempotency key.
        string idempotencyKey = createAbandon.Armer();
        int essais = 0;
        // The loop exits on success, or when SolvedexRelanceDeCreation declines; essais counts the
        // attempts made so far. Each retry waits 5 s in real time, then re-arms the same key.
        while (true)
        {
            result = null;
            essais++;
            yield return onlineService.CreateMatch(joinKey.PublicKeyBase64,
                value => result = value, idempotencyKey);
            // createAbandon sees every response, failures included, and may return a follow-up
            // coroutine, which is started alongside this one.
            IEnumerator followUp = createAbandon.Reponse(onlineService,
                result != null && result.Success, result == null ? 0L : result.StatusCode);
            if (followUp != null)
            {
                StartCoroutine(followUp);
            }
            long statusCode = result == null ? 0L : result.StatusCode;
            string failure = result == null ? null : result.Failure;
            // The loop leaves on success or when DoitRelancer declines. For example, if the first
            // attempt fails and DoitRelancer allows it, the log shows attempt=2, the coroutine
            // waits 5 s of real time, and it sends again.
            if ((result != null && result.Success)
                || !SolvedexRelanceDeCreation.DoitRelancer(statusCode, failure, essais))
            {
                break;
            }
            UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_RETRY attempt="
                + (essais + 1)
                + " status=" + statusCode
                + " error=" + failure
                + " pause=" + 5f.ToString(CultureInfo.InvariantCulture)
                + "s cle=meme");
            OnlineStartupTimeline.Mark("create-retry", failure);
            OnlineSessionPresentation.TryPresentCreateRetry(essais + 1, statusCode, failure);
            menu.UpdateOnlineHostStatus("Le serveur n'a pas démarré à temps — nouvel essai...", null);
            yield return new WaitForSecondsRealtime(5f);
            createAbandon.Rearmer(idempotencyKey);
        }
        // From here on, every failure path disposes the join key and clears the operation slot,
        // because only BeginLobbyClient takes ownership of the key.
        if (result == null || !result.Success)
        {
            OnlineStartupTimeline.Cancel("backend-create-failed");
            joinKey.Dispose();
            onlineOperation = null;
            ShowOnlineError(result == null ? 0L : result.StatusCode, true,
                result == null ? null : result.Failure,
                result == null ? -1 : result.ProtocoleAttendu);
            yield break;
        }
        SolvedexOnlineServiceClient.Match match = result.Value;
        OnlineStartupTimeline.Mark("backend-ready", "match-created");
        // Claiming the match id is what later lets cleanup send or drop its end request. If the
        // claim fails, the operation stops before connecting.
        if (!ownedOnlineMatch.TryClaim(match.MatchId))
        {
            OnlineStartupTimeline.Cancel("match-id-claim-failed");
            joinKey.Dispose();
            onlineOperation = null;
            UnityEngine.Debug.LogError("[SOLVEDEXOnline] ONLINE_MATCH_END_STATE_CONFLICT");
            menu.ShowError("Impossible de conserver l'identifiant de la partie en ligne.");
            yield break;
        }
        // From here the backend's code replaces the LAN hash in every lobby display.
        sessionCode = match.Code;
        menu.UpdateOnlineHostStatus("Serveur prêt — connexion au lobby...", sessionCode);
        UnityEngine.Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_CREATED code=" + sessionCode
            + " endpoint=" + match.Host + ":" + match.Port
            + " ttl=" + match.TtlSeconds);
        CaptureMenu("online-host-code.png");
        string address = null;
        // The backend host may be a name or a literal IPv4. Either way, a connectable IPv4 is
        // needed before any transport starts.
        yield return ResolveOnlineIpv4(match.Host, value => address = value);
        if (string.IsNullOrEmpty(address))
        {
            OnlineStartupTimeline.Cancel("host-address-unresolved");
            joinKey.Dispose();
            onlineOperation = null;
            // Now that the match is owned, failures also ask for its end, so the created backend
            // match is not left behind.
            RequestOwnedOnlineMatchEnd("host-address-unresolved");
            menu.ShowError("L'adresse du serveur en ligne est invalide ou introuvable.");
            yield break;
        }
        // Both host routes, LAN and online create, begin the client session with true, which
        // NetworkMenuSessionRuntime.IsHost reports afterwards.
        if (!NetworkMenuSessionRuntime.BeginClient(true))
        {
            OnlineStartupTimeline.Cancel("host-session-init-failed");
            joinKey.Dispose();
            onlineOperation = null;
            RequestOwnedOnlineMatchEnd("host-session-init-failed");
            menu.ShowError("Impossible d'initialiser la session hôte.");
            yield break;
        }
        onlineHostAwaitingLobby = true;
        // The join key passes to BeginLobbyClient here, which disposes it itself if it refuses.
        BeginLobbyClient(address, match.Port, match.JoinTicket, joinKey, match.ServerIdentity);
        onlineOperation = null;
    }

    /// <summary>
    /// Returns true after logging the call site and showing the update error when the content
    /// service refuses online entry; otherwise it returns false and does nothing.
    /// </summary>
    private bool ContenuRefuseLEntree(string site)
    {
        string raison;
        if (!SOLVEDEX.ContentUpdateService.RefuseLEntreeEnLigne(out raison))
        {
            return false;
        }
        UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] CONTENU_ENTREE_REFUSEE site=" + site
            + " raison=" + raison);
        menu.ShowError("Le contenu du jeu doit être mis à jour avant de jouer en ligne.");
        return true;
    }

    private IEnumerator ResolveOnlineSession(string code)
    {
        yield return SOLVEDEX.ContentUpdateSession.VerifierAvantLaFile();
        if (ContenuRefuseLEntree("resolution-de-code"))
        {
            onlineOperation = null;
            yield break;
        }
        OnlineStartupTimeline.Begin("join");
        sessionCode = code;
        menu.ShowLobby("Résolution du code...", -1, sessionCode);
        // Automation checkpoint, set only in online-join mode. RunAutomation waits for it after
        // submitting the code.
        automationOnlineResolveRequested = string.Equals(automationMode, "online-join",
            StringComparison.Ordinal);
        UnityEngine.Debug.Log("[SOLVEDEXOnline] ONLINE_SESSION_RESOLVE_REQUESTED code=" + sessionCode
            + " protocol=" + 35);
        while (JoinEphemeralKeyReserve.EnPreparation)
        {
            yield return null;
        }
        JoinEphemeralKey joinKey;
        try
        {
            joinKey = JoinEphemeralKeyReserve.Prendre();
        }
        catch (Exception)
        {
            OnlineStartupTimeline.Cancel("join-key-create-failed");
            onlineOperation = null;
            menu.ShowError("Impossible de préparer l'admission sécurisée.");
            yield break;
        }
        SolvedexOnlineServiceClient.Result<SolvedexOnlineServiceClient.ResolvedSession> result = null;
        // The public half of the join key goes with the code, so the admission that follows can be
        // tied to this client's key.
        yield return onlineService.ResolveSession(sessionCode, joinKey.PublicKeyBase64,
            value => result = value);
        // Status 0 and expected version -1 stand in for a missing result.
        if (result == null || !result.Success)
        {
            OnlineStartupTimeline.Cancel("backend-resolve-failed");
            joinKey.Dispose();
            onlineOperation = null;
            ShowOnlineError(result == null ? 0L : result.StatusCode, false,
                result == null ? null : result.Failure,
                result == null ? -1 : result.ProtocoleAttendu);
            yield break;
        }
        SolvedexOnlineServiceClient.ResolvedSession resolved = result.Value;
        OnlineStartupTimeline.Mark("backend-ready", "session-resolved");
        string address = null;
        yield return ResolveOnlineIpv4(resolved.Host, value => address = value);
        if (string.IsNullOrEmpty(address))
        {
            OnlineStartupTimeline.Cancel("join-address-unresolved");
            joinKey.Dispose();
            onlineOperation = null;
            menu.ShowError("L'adresse associée à ce code est invalide ou introuvable.");
            yield break;
        }
        // false marks this client as a joiner, not the session's host.
        if (!NetworkMenuSessionRuntime.BeginClient(false))
        {
            OnlineStartupTimeline.Cancel("join-session-init-failed");
            joinKey.Dispose();
            onlineOperation = null;
            menu.ShowError("Impossible d'initialiser la session cliente.");
            yield break;
        }
        UnityEngine.Debug.Log("[SOLVEDEXOnline] ONLINE_SESSION_RESOLVED code=" + resolved.Code
            + " endpoint=" + address + ":" + resolved.Port);
        menu.ShowLobby("Connexion au serveur...", -1, sessionCode);
        // Key ownership passes to BeginLobbyClient. The operation slot is cleared synchronously
        // right after.
        BeginLobbyClient(address, resolved.Port, resolved.JoinTicket, joinKey, resolved.ServerIdentity);
        onlineOperation = null;
    }

    /// <summary>
    /// Change la phase de la route Matchmade et garde la raison allongée côté
    /// API natif : le chaînage d'état vit ici, pas dans le lobby bas niveau, qui
    /// ignore le matchmaking.
    /// </summary>
    private void PoserLaPhaseMatchmade(MatchmadeJoinPhase phase, string cause)
    {
        MatchmadeJoin = phase;
        // A null cause is stored as empty, so MatchmadeJoinFailure is never null.
        MatchmadeJoinFailure = cause ?? string.Empty;
    }

    /// <summary>
    /// Ferme une route Matchmade encore engagée parce que la session vient de
    /// finir avant le MatchStart réservé. L'effet est toujours le même : l'échec
    /// nommé posé par le chemin de nettoyage, avant tout Respawn. Une route encore
    /// entre voyages, ou déjà jouable, n'est pas touchée.
    /// </summary>
    private void FermerLaRouteMatchmadeEnVol(string reason)
    {
        // Only Resolving and Engaged are in flight. Inactive, Failed and MatchStartRecu are left
        // untouched.
        if (MatchmadeJoin != MatchmadeJoinPhase.Resolving
            && MatchmadeJoin != MatchmadeJoinPhase.Engaged)
        {
            return;
        }
        // An empty reason is named session-fermee in both the log and the stored failure.
        string cause = string.IsNullOrEmpty(reason) ? "session-fermee" : reason;
        UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] MATCHMADE_JOIN_LOST phase="
            + MatchmadeJoin + " cause=" + cause
            + " consequence=echec-nomme-avant-match-start");
        PoserLaPhaseMatchmade(MatchmadeJoinPhase.Failed, cause);
    }

    /// <summary>
    /// Libère la clé d'admission que la résolution gardait dans ses mains.
    /// Sans ce lâcher, un refus de connexion (serveur plein, fin de fenêtre) ne
    /// libérerait jamais la clé.
    /// </summary>
    private void LibererLaClefDeResolution()
    {
        // The slot is cleared before disposing, so a second call, such as CleanupSession after a
        // cancel, finds nothing and does nothing.
        JoinEphemeralKey clef = matchmadeKeyEnResolution;
        matchmadeKeyEnResolution = null;
        if (clef != null)
        {
            clef.Dispose();
            UnityEngine.Debug.Log(
                "[SOLVEDEXOnline] MATCHMADE_JOIN_KEY_RELEASED cause=resolution-arretee");
        }
    }

    /// <summary>
    /// Arrête net une route Matchmade encore en vol (résolution des voies, ou
    /// transport déjà engagé) quand le joueur abandonne l'attente de connexion.
    /// Règle n°7 : ferme la session partielle, pose la phase Failed avec sa raison,
    /// puis appelle le chemin de nettoyage standard — ce qui remet le gamepad dans
    /// la nav du menu, sans jamais déclencher d'appel HTTP « fin de partie ».
    /// Renvoie false si aucune route Matchmade n'est en vol (route Join ordinaire,
    /// salon perso, etc.) : l'arrêt reste alors à l'entrée du menu, comme avant 486.
    /// </summary>
    public bool AbandonnerLaRouteMatchmade(string cause)
    {
        // For example, cause "timeout" gives matchmade-abandon-timeout, and a null or empty cause
        // gives matchmade-abandon-file.
        string raison = "matchmade-abandon-" + (string.IsNullOrEmpty(cause) ? "file" : cause);
        // While resolving, only the DNS coroutine and the held key exist, since the client session
        // begins only after resolution. They are stopped and released without a full cleanup.
        if (MatchmadeJoin == MatchmadeJoinPhase.Resolving)
        {
            if (onlineOperation != null)
            {
                StopCoroutine(onlineOperation);
                onlineOperation = null;
            }
            LibererLaClefDeResolution();
            SOLVEDEX.Net.Skeleton.OnlineStartupTimeline.Cancel(raison);
            PoserLaPhaseMatchmade(MatchmadeJoinPhase.Failed, raison);
            UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] MATCHMADE_JOIN_ABANDONED phase=Resolving"
                + " cause=" + raison);
            return true;
        }
        // Once engaged, a client session and lobby client exist, so the standard cleanup runs.
        // That cleanup turns Engaged into Failed with this reason.
        if (MatchmadeJoin == MatchmadeJoinPhase.Engaged)
        {
            UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] MATCHMADE_JOIN_ABANDONED phase=Engaged"
                + " cause=" + raison);
            CleanupSession(raison, true, false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Démarre le transport bas niveau sur un endpoint déjà résolu et une clé
    /// d'admission éphémère déjà publiée — les voies codée et Matchmade (bascule
    /// 486). Refuse plutôt que de corrompre la machine d'état si une session
    /// serveur coexiste déjà ; renvoie faux dans ce cas, sans lever d'exception.
    /// </summary>
    public bool BeginMatchmadeSession(string host, ushort endpointPort, string joinTicket,
        JoinEphemeralKey joinKey, IdentiteDuServeurDePartie serverIdentity)
    {
        // An incomplete payload still consumes the key: it is disposed here, so the caller never
        // has to.
        if (string.IsNullOrEmpty(host) || endpointPort == 0
            || string.IsNullOrEmpty(joinTicket) || joinKey == null)
        {
            if (joinKey != null)
            {
                joinKey.Dispose();
            }
            PoserLaPhaseMatchmade(MatchmadeJoinPhase.Failed, "charge-incomplete");
            UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] MATCHMADE_JOIN_REFUSED"
                + " reason=charge-incomplete");
            return false;
        }
        // Refused while another online operation, a lobby client or an active rejoin exists,
        // because they all share the single client slot. The phase records the refusal.
        if (onlineOperation != null || lobbyClient != null
            || (rejoinCoordinator != null && rejoinCoordinator.Active))
        {
            if (joinKey != null)
            {
                joinKey.Dispose();
            }
            PoserLaPhaseMatchmade(MatchmadeJoinPhase.Failed, "operation-en-cours");
            UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] MATCHMADE_JOIN_REFUSED"
                + " reason=operation-en-cours");
            return false;
        }
        // The key is recorded before the coroutine starts, so a cancel during DNS resolution can
        // release it.
        PoserLaPhaseMatchmade(MatchmadeJoinPhase.Resolving, string.Empty);
        matchmadeKeyEnResolution = joinKey;
        onlineOperation = StartCoroutine(ResolveMatchmadeSession(host, endpointPort,
            joinTicket, joinKey, serverIdentity));
        return true;
    }

    /// <summary>
    /// Résout l'endpoint puis démarre la session cliente Matchmade. Toute la
    /// partie recette réseau reste celle du chemin Join : lobby, gel, MatchStart,
    /// handoff, stale-match (RS-002). Ne duplique rien de cette pile.
    /// </summary>
    private IEnumerator ResolveMatchmadeSession(string host, ushort endpointPort,
        string joinTicket, JoinEphemeralKey joinKey,
        IdentiteDuServeurDePartie serverIdentity)
    {
        // The startup timeline is begun under the matchmade label, and every failure below cancels
        // it with its own reason.
        OnlineStartupTimeline.Begin("matchmade");
        UnityEngine.Debug.Log("[SOLVEDEXOnline] MATCHMADE_JOIN_REQUESTED endpoint=" + host + ":"
            + endpointPort + " protocol=" + 35);
        string address = null;
        yield return ResolveOnlineIpv4(host, value => address = value);
        // Resolution is over, so the held-key slot is cleared. From here this coroutine either
        // disposes the key on failure or hands it to BeginLobbyClient.
        matchmadeKeyEnResolution = null;
        if (string.IsNullOrEmpty(address))
        {
            OnlineStartupTimeline.Cancel("matchmade-address-unresolved");
            joinKey.Dispose();
            onlineOperation = null;
            PoserLaPhaseMatchmade(MatchmadeJoinPhase.Failed,
                "matchmade-address-unresolved");
            // Unlike the code-join route, failures here are queued, so the standard failure screen
            // and cleanup run. Cleanup then leaves the already-Failed phase as it is.
            QueueFailure("matchmade-address-unresolved");
            yield break;
        }
        if (!NetworkMenuSessionRuntime.BeginClient(false))
        {
            OnlineStartupTimeline.Cancel("matchmade-session-init-failed");
            joinKey.Dispose();
            onlineOperation = null;
            PoserLaPhaseMatchmade(MatchmadeJoinPhase.Failed,
                "matchmade-session-init-failed");
            QueueFailure("matchmade-session-init-failed");
            yield break;
        }
        UnityEngine.Debug.Log("[SOLVEDEXOnline] MATCHMADE_JOIN_STARTED endpoint=" + address
            + ":" + endpointPort);
        BeginLobbyClient(address, endpointPort, joinTicket, joinKey, serverIdentity);
        // Engaged is set after BeginLobbyClient. If that call queued a failure, the next Update's
        // cleanup turns Engaged into Failed.
        PoserLaPhaseMatchmade(MatchmadeJoinPhase.Engaged, string.Empty);
        onlineOperation = null;
    }

    /// <summary>
    /// Présentation synthétique validée du lobby courant,
    /// exposée à l'UI de salon. Null hors lobby ou présentation absente/invalide.
    /// </summary>
    public MatchmadePresentationV25 MatchmadePresentation
    {
        get
        {
            // Null whenever no lobby client exists, including after the handoff destroys it.
            return lobbyClient == null ? null : lobbyClient.Presentation;
        }
    }

    /// <summary>
    /// Instant d'arrivée de la présentation côté client, en temps réel : permet
    /// à l'UI d'afficher « mis à jour il y a X s » sans interpréter la clock du
    /// serveur.
    /// </summary>
    public double MatchmadePresentationReceivedAtRealtime
    {
        get
        {
            // 0 when no lobby client exists.
            return lobbyClient == null ? 0.0 : lobbyClient.PresentationReceivedAtRealtime;
        }
    }

    /// <summary>
    /// Numéro de siège local du salon courant : la lecture autoritaire, pas
    /// l'enchère locale — pour la cadence mais aussi pour le cycle de prêt.
    /// </summary>
    public int MatchmadeLocalSlot
    {
        get
        {
            // -1 when no lobby client exists.
            return lobbyClient == null ? -1 : lobbyClient.LocalSlot;
        }
    }

    private IEnumerator ResolveOnlineIpv4(string host, Action<string> completed)
    {
        string address;
        // A literal connectable IPv4 skips DNS, and the callback fires before the first yield.
        if (TryNormalizeConnectableIpv4(host, out address))
        {
            completed(address);
            yield break;
        }
        Task<IPAddress[]> lookup;
        try
        {
            // GetHostAddressesAsync can throw before returning a task, and that case counts as
            // unresolved.
            lookup = Dns.GetHostAddressesAsync(host);
        }
        catch (Exception)
        {
            completed(null);
            yield break;
        }
        // The lookup is polled once per frame on a 5 s real-time budget. A task still running at
        // the deadline is abandoned, not cancelled.
        float deadline = Time.realtimeSinceStartup + 5f;
        while (!lookup.IsCompleted && Time.realtimeSinceStartup < deadline)
        {
            yield return null;
        }
        if (!lookup.IsCompleted || lookup.IsCanceled || lookup.IsFaulted)
        {
            completed(null);
            yield break;
        }
        // The first result that normalizes to a connectable IPv4 wins, in the order DNS returned.
        // An answer with only IPv6 addresses resolves to null.
        foreach (IPAddress candidate in lookup.Result)
        {
            if (TryNormalizeConnectableIpv4(candidate.ToString(), out address))
            {
                completed(address);
                yield break;
            }
        }
        completed(null);
    }

    private static bool TryNormalizeConnectableIpv4(string raw, out string address)
    {
        address = null;
        IPAddress parsed;
        // Surrounding whitespace is trimmed before parsing, and only InterNetwork (IPv4) addresses
        // pass.
        if (string.IsNullOrWhiteSpace(raw)
            || !IPAddress.TryParse(raw.Trim(), out parsed)
            || parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        byte[] bytes = parsed.GetAddressBytes();
        if (parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.Broadcast) || bytes[0] >= 224)
        {
            return false;
        }
        // Returns the parsed address's canonical text, not the raw input.
        address = parsed.ToString();
        return true;
    }

    private void ShowOnlineError(long statusCode, bool create, string serviceError,
        int expectedProtocolVersion)
    {
        IOnlineSessionPresenter staleShellPresenter = OnlineSessionPresentation.Presenter;
        // A presenter that accepts the error as a stale shell takes over: only the qualified
        // warning is logged, and no menu error is shown.
        if (staleShellPresenter != null
            && staleShellPresenter.PresentStaleShell(serviceError, expectedProtocolVersion))
        {
            string cause;
            string consequence;
            SolvedexJournalDuRefusPresente.Qualifier(serviceError, out cause, out consequence);
            UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] " + cause
                + " code=" + serviceError
                + " statut=" + statusCode
                + " creation=" + create
                + " attendu=" + (expectedProtocolVersion == -1
                    ? "(absent)" : expectedProtocolVersion.ToString())
                + " consequence=" + consequence);
            return;
        }
        UnityEngine.Debug.LogWarning("[SOLVEDEXOnline] ONLINE_OPERATION_FAILED operation="
            + (create ? "create" : "resolve")
            + " status=" + statusCode
            + " error=" + (string.IsNullOrEmpty(serviceError) ? "-" : serviceError));
        // Next, the presentation layer may claim the failure. Only if it declines does the menu
        // pick a French message from the status.
        if (OnlineSessionPresentation.TryPresentOnlineOperationFailure(
            create, statusCode, serviceError))
        {
            return;
        }
        string message;
        // Branches run in order, and create and resolve share status codes. For example, a resolve
        // 409 without protocol_version_incompatible falls through every create branch to the
        // generic resolve message.
        if (!create && (statusCode == 404L || statusCode == 410L))
        {
            message = "Code inconnu ou expiré.";
        }
        else if (!create && statusCode == 409L
            && string.Equals(serviceError, "protocol_version_incompatible", StringComparison.Ordinal))
        {
            message = "Version réseau incompatible avec cette partie.";
        }
        else if (create && statusCode == 503L)
        {
            message = "Le service de parties en ligne est indisponible.";
        }
        else if (create && statusCode == 409L
            && string.Equals(serviceError, "idempotency_conflict", StringComparison.Ordinal))
        {
            // Un ticket de création est déjà sous interrogation dans cette session :
            // patienter le dénouement, ne pas promettre un échec permanent qui
            // viendrait pourtant contredire un succès déjà annoncé.
            message = "Une création de partie est déjà en cours. Patientez quelques"
                + " secondes, puis réessayez.";
        }
        else if (create && statusCode == 409L)
        {
            // Le backend (chemin de provisionnement) répond 409 aussi bien pour « tu
            // as déjà une partie en cours » que pour « tous les serveurs sont occupés »
            // ou « une création avec des paramètres différents vient d'être faite » :
            // le message le dit, pour ne pas mentir au joueur.
            message = "Impossible de créer une partie maintenant. Vous en avez peut-être"
                + " déjà une en cours, ou tous les serveurs sont pris. Attendez une"
                + " minute, puis réessayez.";
        }
        else if (create && statusCode == 502L)
        {
            message = "Le serveur de partie n'a pas pu démarrer.";
        }
        else if (statusCode == 0L)
        {
            message = "Le service en ligne ne répond pas. Réessayez dans un instant.";
        }
        else if (statusCode == 401L)
        {
            message = "L'authentification automatique au service en ligne a échoué.";
        }
        else if (statusCode == 429L)
        {
            message = "Trop de tentatives. Réessayez dans un instant.";
        }
        else
        {
            message = create ? "Impossible de créer la partie en ligne."
                : "Impossible de résoudre ce code de session.";
        }
        menu.ShowError(message);
    }

    private void OnHostRequested()
    {
        // A LAN host needs neither an active client session nor a running child server.
        if (NetworkMenuSessionRuntime.ClientActive || hostServer != null)
        {
            menu.ShowError("Une session réseau est déjà active.");
            return;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_HOST_REQUESTED endpoint=" + localAddress + ":"
            + port + " code=" + sessionCode);
        // The client session begins before the server starts, so the readiness coroutine and
        // PollOwnedServer see an active session.
        if (!NetworkMenuSessionRuntime.BeginClient(true))
        {
            menu.ShowError("Impossible d'initialiser la session hôte.");
            return;
        }
        menu.ShowLobby("Démarrage du serveur...", -1, sessionCode);
        try
        {
            hostServerLogPath = ResolveHostServerLogPath();
            hostServer = StartHostServer(hostServerLogPath, port);
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_HOST_SERVER_STARTED pid=" + hostServer.Id
                + " endpoint=0.0.0.0:" + port + " log=" + hostServerLogPath);
            // The loopback connection waits until the child server logs that it is listening.
            StartCoroutine(ConnectHostWhenServerReady());
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_HOST_SERVER_FAIL exception="
                + exception.GetType().Name + " message=" + exception.Message);
            QueueFailure("host-server-start-failed");
        }
    }

    private void OnJoinRequested(string endpointText)
    {
        // Only an active client session blocks a join.
        if (NetworkMenuSessionRuntime.ClientActive)
        {
            menu.ShowError("Une session réseau est déjà active.");
            return;
        }
        string address;
        ushort endpointPort;
        string rejection;
        if (!TryParseJoinEndpoint(endpointText, port, out address, out endpointPort, out rejection))
        {
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] NET_MENU_JOIN_REJECTED reason=" + rejection);
            menu.ShowError("Adresse invalide. Utilisez une IPv4, avec un port optionnel.");
            return;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_JOIN_REQUESTED endpoint=" + address + ":"
            + endpointPort);
        // The code is recomputed from the target endpoint, so host and joiner show the same code
        // for the same address and port.
        sessionCode = CreateSessionCode(address, endpointPort);
        if (!NetworkMenuSessionRuntime.BeginClient(false))
        {
            menu.ShowError("Impossible d'initialiser la session cliente.");
            return;
        }
        menu.ShowLobby("Connexion au serveur...", -1, sessionCode);
        BeginLobbyClient(address, endpointPort);
    }

    private void OnCancelRequested()
    {
        // An online operation in flight takes priority. It is stopped, its held key released, and
        // any pending create and owned match end dealt with, while the session itself is left
        // alone.
        if (onlineOperation != null)
        {
            StopCoroutine(onlineOperation);
            onlineOperation = null;
            LibererLaClefDeResolution();
            // If the Matchmade route had an operation running, it can only be in Resolving here,
            // because the engaged step clears the operation slot.
            if (MatchmadeJoin == MatchmadeJoinPhase.Resolving)
            {
                // Annulation du joueur avant tout endpoint : rien n'a été armé,
                // c'est un simple retour au repos, distinct d'un échec nommé.
                PoserLaPhaseMatchmade(MatchmadeJoinPhase.Inactive, string.Empty);
                UnityEngine.Debug.Log("[SOLVEDEXOnline] MATCHMADE_JOIN_CANCELLED"
                    + " phase=Resolving consequence=repos");
            }
            onlineHostAwaitingLobby = false;
            // Annuler may return a follow-up coroutine for the create request, which is started
            // here.
            IEnumerator discard = createAbandon.Annuler(onlineService);
            if (discard != null)
            {
                StartCoroutine(discard);
            }
            RequestOwnedOnlineMatchEnd("cancel-online-operation");
            UnityEngine.Debug.Log("[SOLVEDEXOnline] ONLINE_OPERATION_CANCELLED");
            return;
        }
        // With no client session and no owned server, there is nothing to cancel.
        if (!NetworkMenuSessionRuntime.ClientActive && hostServer == null)
        {
            return;
        }
        // An active rejoin that accepts the abandon ends the session itself, so the normal cleanup
        // is skipped.
        if (rejoinCoordinator != null
            && rejoinCoordinator.Active
            && rejoinCoordinator.Abandon("annulation-menu"))
        {
            // Annuler un rejoint EST la décision A/ordinaire : une session où personne n'est
            // arrivé à se battre ne finit jamais en sablier muet.
            return;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_CANCEL_REQUESTED");
        // When the session already failed, the phase it failed from decides whether a match must
        // be quit. For example, a failure that started in Playing still quits the local match.
        NetworkMenuSessionRuntime.SessionPhase rawPhase =
            NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Failed
                ? NetworkMenuSessionRuntime.FailureOriginPhase
                : NetworkMenuSessionRuntime.Phase;
        bool matchActive = rawPhase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting
                || rawPhase == NetworkMenuSessionRuntime.SessionPhase.Playing;
        CleanupSession("cancel", true, matchActive);
    }

    private IEnumerator ConnectHostWhenServerReady()
    {
        float deadline = Time.realtimeSinceStartup + HostServerStartupTimeoutSeconds;
        // Stops early when the controller shuts down or the client session ends, for example after
        // a cancel.
        while (!shuttingDown && NetworkMenuSessionRuntime.ClientActive
            && Time.realtimeSinceStartup < deadline)
        {
            // A server that exits before listening fails the session at once, without waiting out
            // the timeout.
            if (hostServer == null || hostServer.HasExited)
            {
                QueueFailure("host-server-exited-before-listen");
                yield break;
            }
            // The whole log is re-read every frame until either listening marker appears.
            if (LogContains(hostServerLogPath, "SKELETON_LISTENING")
                || LogContains(hostServerLogPath, "PLAYABLE_SERVER_LISTENING"))
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_HOST_SERVER_READY"
                    + " endpoint=127.0.0.1:" + port);
                // The server listens on every interface; the local client uses loopback.
                BeginLobbyClient("127.0.0.1", port);
                yield break;
            }
            yield return null;
        }
        // A timeout counts as a failure only if the session is still wanted.
        if (!shuttingDown && NetworkMenuSessionRuntime.ClientActive)
        {
            QueueFailure("host-server-listen-timeout");
        }
    }

    private void BeginLobbyClient(string address, ushort endpointPort,
        string joinTicket = null, JoinEphemeralKey joinKey = null,
        IdentiteDuServeurDePartie serverIdentity = null)
    {
        // Only one lobby client may exist, and only inside an active client session. The key is
        // disposed on refusal, because this method owns it from the call.
        if (!NetworkMenuSessionRuntime.ClientActive || lobbyClient != null)
        {
            if (joinKey != null)
            {
                joinKey.Dispose();
            }
            QueueFailure("lobby-client-state-conflict");
            return;
        }

        int maximumCastIndex;
        byte[] catalogFingerprint;
        // The installed cast catalog must match the game's characters before connecting. Its
        // maximum index and fingerprint are passed to the lobby client.
        if (!TryResolveInstalledCastContract(
            out maximumCastIndex,
            out catalogFingerprint))
        {
            if (joinKey != null)
            {
                joinKey.Dispose();
            }
            QueueFailure("custom-lobby-catalog-invalid");
            return;
        }

        // Porter le billet avant la création du client pour qu'il reste lisible aux
        // demandes postérieures sur l'hôte (règle §6.7) dès qu'il naît. Le contexte de
        // rejoint se capture au même moment : adresse et billet ne changent plus après
        // l'admission d'une session.
        PlayableOnlineNetworkSummaryContext.PublishJoinTicket(joinTicket);
        // Any identity from a previous match is cleared before the new lobby starts.
        OnlineMatchIdentity.Clear("nouvelle-session");
        if (rejoinCoordinator != null)
        {
            rejoinCoordinator.CaptureSessionContext(address, endpointPort, joinTicket);
        }
        // The per-lobby trackers below are reset after the client exists but before Begin, so the
        // first poll starts from the sentinel values.
        lobbyClient = gameObject.AddComponent<InteractiveLobbyClient>();
        pendingLobbyAdmissionFailure = null;
        lobbyOccupancy.Reset();
        lastLobbyState = (InteractiveLobbyClientState)(-1);
        lastLobbySlot = -2;
        lobbySeatEverAssigned = false;
        lastLobbyRevision = 0U;
        lastLobbyReadyMask = byte.MaxValue;
        lastLobbySnapshot = null;
        automaticTimeEffectsPushedForSlot = -1;
        automationSelectionSubmitted = false;
        automationSettingsSubmitted = false;
        automationReadySubmitted = false;
        automationReadyObserved = false;
        automationReadyObservedRevision = 0U;
        automationReadySubmissionRevision = 0U;
        automationLaunchOrderedRevision = 0U;
        automationConflictSelectionSubmitted = false;
        automationConflictOtherSlot = -1;
        automationConflictSelectionObserved = false;
        automationConflictReadySubmitted = false;
        automationConflictProofComplete = false;
        automationConflictReadySubmissionRevision = 0U;
        editStateInitialized = false;
        selectionMutationPending = false;
        settingsMutationPending = false;
        lobbyCaptureRequested = false;
        // On failure, the client's own reason is queued when it has one. The client stays attached
        // until cleanup removes it.
        if (!lobbyClient.Begin(
            address,
            endpointPort,
            ResolveClientTransport(),
            joinTicket,
            joinKey,
            serverIdentity,
            maximumCastIndex,
            catalogFingerprint))
        {
            QueueFailure(string.IsNullOrEmpty(lobbyClient.FailureReason)
                ? "lobby-begin-failed"
                : lobbyClient.FailureReason);
        }
    }

    private void PollOwnedServer()
    {
        // Nothing to watch without a child server, or while shutting down.
        if (hostServer == null || shuttingDown)
        {
            return;
        }
        // An exit is a failure only while the client session is live and not already failed. The
        // exit code becomes part of the reason, for example host-server-exited-1.
        if (hostServer.HasExited && NetworkMenuSessionRuntime.ClientActive
            && NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Failed)
        {
            int exitCode = hostServer.ExitCode;
            UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_HOST_SERVER_EXIT exitCode=" + exitCode);
            QueueFailure("host-server-exited-" + exitCode);
        }
    }

    private void PollMatchReturn()
    {
        // Only a session that reached Playing can return to the menu.
        if (NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Playing)
        {
            return;
        }
        if (cachedGameManager == null)
        {
            cachedGameManager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        }
        UIMenuBase currentMenu = manager == null ? null : manager.GetCurrentMenu();
        // A return counts when the game state is back at Menu and the Main menu is current.
        // Cleanup then stops the server without quitting a match.
        if (cachedGameManager != null && cachedGameManager.gameState == GameManager.GameState.Menu
            && currentMenu != null && currentMenu.MenuID == UIMenuBase.MenuType.Main)
        {
            // The original menu exit path quit the match before returning to Main.
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_RETURN_DETECTED state=Menu");
            CleanupSession("return-menu", true, false);
        }
    }

    private void OnSessionFailureReported(string reason)
    {
        QueueFailure(reason);
    }

    private void ObserveLobbyFailureLog(string condition, string stackTrace, LogType type)
    {
        // Only lines logged while the lobby client is in Failed are considered, and the last
        // admission reason seen wins.
        if (lobbyClient == null
            || lobbyClient.State != InteractiveLobbyClientState.Failed)
        {
            return;
        }
        string admissionReason = AdmissionReasonFromFailureLog(condition);
        if (!string.IsNullOrEmpty(admissionReason))
        {
            pendingLobbyAdmissionFailure = admissionReason;
        }
    }

    /// <summary>
    /// Expects "&lt;prefix&gt;... message=&lt;reason&gt; ..." and returns the token after the
    /// marker, up to the first whitespace, only when it starts with the admission prefix. Example:
    /// "[SOLVEDEXNet] NET_MENU_FAIL x=1 message=admission-rejected-full extra" yields
    /// "admission-rejected-full".
    /// </summary>
    private static string AdmissionReasonFromFailureLog(string condition)
    {
        if (string.IsNullOrEmpty(condition)
            || !condition.StartsWith(LobbyFailureLogPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        int markerIndex = condition.IndexOf(
            LobbyFailureMessageMarker,
            StringComparison.Ordinal);
        if (markerIndex < 0)
        {
            return null;
        }
        int reasonStart = markerIndex + LobbyFailureMessageMarker.Length;
        // The line prefix and marker must match exactly, but the admission prefix after the marker
        // is compared case-insensitively.
        if (reasonStart >= condition.Length
            || !condition.Substring(reasonStart).StartsWith(
                AdmissionRejectedPrefix,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        int reasonEnd = reasonStart;
        // The reason ends at the first whitespace or at the end of the line.
        while (reasonEnd < condition.Length
            && !char.IsWhiteSpace(condition[reasonEnd]))
        {
            reasonEnd++;
        }
        return condition.Substring(reasonStart, reasonEnd - reasonStart);
    }

    private static string PresentableLobbyFailureReason(
        string failureReason, string admissionDetail)
    {
        // Only protocol-error is replaced, and only by an admission reason. For example,
        // protocol-error with admission-rejected-full gives admission-rejected-full, while
        // connect-timeout stays as it is.
        if (!string.Equals(failureReason, "protocol-error",
                StringComparison.OrdinalIgnoreCase)
            || !IsAdmissionRejected(admissionDetail))
        {
            return failureReason;
        }
        return admissionDetail;
    }

    private void QueueFailure(string reason)
    {
        // The first reason wins, and null or empty becomes unknown. Failures arriving during
        // shutdown are dropped.
        if (pendingFailure == null && !shuttingDown)
        {
            pendingFailure = string.IsNullOrEmpty(reason) ? "unknown" : reason;
        }
    }

    private void HandleFailure(string reason)
    {
        // The host flag and seat history are read before cleanup resets the session runtime and
        // the trackers.
        bool created = NetworkMenuSessionRuntime.IsHost;
        bool wasInLobby = lobbySeatEverAssigned;
        NetworkMenuSessionRuntime.SessionPhase rawPhase =
            NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Failed
                ? NetworkMenuSessionRuntime.FailureOriginPhase
                : NetworkMenuSessionRuntime.Phase;
        bool matchActive = rawPhase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting
                || rawPhase == NetworkMenuSessionRuntime.SessionPhase.Playing;
        UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_FAILURE_HANDLED reason=" + reason
            + " matchActive=" + (matchActive ? 1 : 0));
        // Cleanup runs before any announcement, so every screen below describes a session that is
        // already torn down.
        CleanupSession("failure-" + reason, true, matchActive);
        // Without a UI manager and menu, the failure is only cleaned up and logged.
        if (manager == null || menu == null)
        {
            return;
        }
        // Lobby wording applies only when the session failed from the Lobby phase and a seat had
        // been assigned.
        bool lobbyWasActive =
            rawPhase == NetworkMenuSessionRuntime.SessionPhase.Lobby && wasInLobby;
        AnnonceDEchec annonce =
            ChoisirLAnnonceDEchec(reason, created, wasInLobby, lobbyWasActive);
        if (annonce == AnnonceDEchec.RefusExplicite)
        {
            // An admission refusal shows the refusal notice with the message for its exact reason.
            string denied = ToUserMessage(reason);
            PushMenuUnlessPresented(OnlineSessionAnnouncementKind.JoinRefused, reason, denied);
            menu.ShowJoinRefusedNotice(denied);
            return;
        }
        if (annonce == AnnonceDEchec.FinDePartieVue)
        {
            // La partie s'est bien manifestée, puis a pris fin : une annonce, pas une panne.
            string seen = ToUserMessage(reason);
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_MATCH_END_SEEN_SCREEN_SHOWN"
                + " reason=" + reason + " menu=Network title=notice message=" + seen);
            PushMenuUnlessPresented(OnlineSessionAnnouncementKind.Notice, reason, seen);
            menu.ShowNotice(seen);
            return;
        }
        if (annonce == AnnonceDEchec.SiegeJamaisAttribue)
        {
            // Ni panne, ni salon clos — un refus net.
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_JOIN_NEVER_SEATED"
                + " reason=" + reason + " created=" + (created ? 1 : 0)
                + " seatEverAssigned=0");
            // The never-seated message comes from the refusal policy in the current game language.
            string message = OnlineJoinRefusalPolicy.NeverSeatedMessageFor(
                CurrentMessageLanguageCode());
            PushMenuUnlessPresented(OnlineSessionAnnouncementKind.JoinRefused, reason, message);
            menu.ShowJoinRefusedNotice(message);
            return;
        }
        // Lobby closures and peer departures use lobby wording when the lobby was active; other
        // outcomes use the general wording.
        string userMessage = lobbyWasActive
                ? ToLobbyUserMessage(reason) : ToUserMessage(reason);
        if (annonce == AnnonceDEchec.SalonFerme)
        {
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_LOBBY_CLOSED_SCREEN_SHOWN"
                + " reason=" + reason + " message=" + userMessage);
            PushMenuUnlessPresented(
                OnlineSessionAnnouncementKind.Notice, reason, userMessage);
            menu.ShowNotice(userMessage);
            return;
        }
        if (annonce == AnnonceDEchec.PairParti)
        {
            // Départ volontaire d'un pair (§11) : écran calme.
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_PEER_LEFT_SCREEN_SHOWN"
                + " reason=" + reason + " menu=Network title=notice message="
                + userMessage);
            PushMenuUnlessPresented(OnlineSessionAnnouncementKind.Notice, reason, userMessage);
            menu.ShowNotice(userMessage);
            return;
        }
        // Any reason not classified above ends on an error screen.
        PushMenuUnlessPresented(OnlineSessionAnnouncementKind.Failure, reason, userMessage);
        menu.ShowError(userMessage);
    }

    internal enum AnnonceDEchec
    {
        RefusExplicite,
        FinDePartieVue,
        SiegeJamaisAttribue,
        SalonFerme,
        PairParti,
        Panne,
    }

    /// <summary>
    /// Ordre des annonces. Un refus explicite du protocole l'emporte ; un refus
    /// d'admission arrive souvent emballé dans un « protocol-error », et la fin
    /// de partie vue reste l'état visé du rejoint, jamais une panne.
    /// Un siège jamais reçu vaut le refus net, à distinguer de la panne legacy.
    /// </summary>
    internal static AnnonceDEchec ChoisirLAnnonceDEchec(
        string reason, bool createdSession, bool seatEverAssigned, bool lobbyWasActive)
    {
        // Rules run in this order, and the first match decides.
        if (IsAdmissionRejected(reason))
        {
            return AnnonceDEchec.RefusExplicite;
        }
        if (EstUneFinDePartieVue(reason))
        {
            return AnnonceDEchec.FinDePartieVue;
        }
        if (OnlineJoinRefusalPolicy.ShouldExplainMissingSeat(
            createdSession, seatEverAssigned, reason))
        {
            return AnnonceDEchec.SiegeJamaisAttribue;
        }
        if (lobbyWasActive && OnlineLobbyClosure.EstUneFermetureDuSalon(reason))
        {
            return AnnonceDEchec.SalonFerme;
        }
        // For example, "peer-left-slot-3" gives PairParti when no earlier rule matched.
        if (!string.IsNullOrEmpty(reason) && reason.StartsWith("peer-left-slot-",
                StringComparison.OrdinalIgnoreCase))
        {
            return AnnonceDEchec.PairParti;
        }
        return AnnonceDEchec.Panne;
    }

    internal static bool EstUneFinDePartieVue(string reason)
    {
        // Only the token that ExtractLossToken pulls from the reason is compared, ordinally, with
        // match-end-seen.
        return string.Equals(OnlineRejoinClientPolicy.ExtractLossToken(reason),
            "match-end-seen", StringComparison.Ordinal);
    }

    private void PushMenuUnlessPresented(
        OnlineSessionAnnouncementKind kind, string reason, string message)
    {
        // If a presenter took the announcement, the network menu is not pushed. Otherwise it is
        // pushed only when it is not already current.
        if (OnlineSessionPresentation.TryAnnounce(kind, reason, message))
        {
            return;
        }
        if (manager != null && menu != null && manager.GetCurrentMenu() != menu)
        {
            manager.PushMenu(menu, true);
        }
    }

    private void CompleteSessionWithNotice(string reason, string message)
    {
        // Notices are dropped during shutdown, so quitting cannot raise screens.
        if (shuttingDown)
        {
            return;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_SESSION_NOTICE reason=" + reason
            + " created=" + (NetworkMenuSessionRuntime.IsHost ? 1 : 0)
            + " message=" + message);
        // The notice reason is prefixed so cleanup logs tell it apart from failures.
        CleanupSession("notice-" + reason, true, false);
        if (manager == null || menu == null)
        {
            return;
        }
        PushMenuUnlessPresented(OnlineSessionAnnouncementKind.Notice, reason, message);
        menu.ShowNotice(message);
    }

    private void CleanupSession(string reason, bool stopServer, bool quitMatch)
    {
        // The rejoin coordinator is told first, before any state below is reset.
        if (rejoinCoordinator != null)
        {
            rejoinCoordinator.OnSessionCleanup(reason);
        }
        rejoinAttemptActive = false;
        // Route Matchmade encore en vol au moment du nettoyage : l'échec nommé est
        // posé ici, AVANT tout Respawn du chemin QuitLocalMatch ci-dessous (bascule 486).
        FermerLaRouteMatchmadeEnVol(reason);
        // Stops every coroutine on this component: online routes, DNS waits, host readiness,
        // create follow-ups and the automation driver.
        StopAllCoroutines();
        // Noop sans clé en main ; filet si une résolution était montée avant
        // l'arrêt des coroutines ci-dessus.
        LibererLaClefDeResolution();
        // Runs while the phase and the lobby client still describe the ending session, since both
        // are consulted to decide between ending the match and dropping it.
        RequestOwnedOnlineMatchEnd(reason);
        onlineOperation = null;
        onlineCapabilityOperation = null;
        // A capability check cut off by StopAllCoroutines may start again on the next root show,
        // while a completed answer stays cached.
        if (!onlineCapabilityCompleted)
        {
            onlineCapabilityStarted = false;
        }
        onlineHostAwaitingLobby = false;
        pendingFailure = null;
        pendingLobbyAdmissionFailure = null;
        handoffStarted = false;
        lobbyCaptureRequested = false;
        lobbyOccupancy.Reset();
        lastLobbyState = (InteractiveLobbyClientState)(-1);
        lastLobbySlot = -2;
        lastLobbyRevision = 0U;
        lastLobbyReadyMask = byte.MaxValue;
        lastLobbySnapshot = null;
        automaticTimeEffectsPushedForSlot = -1;
        runtimeLobbyVisible = false;
        runtimeRematchReadySubmitted = false;
        runtimeRematchReadyInputArmed = false;
        customLobbyCatalogConfigured = false;
        if (menu != null)
        {
            menu.SetCustomLobbyEditsLocked(false);
        }
        editStateInitialized = false;
        selectionMutationPending = false;
        settingsMutationPending = false;
        // The lobby client is cancelled and destroyed before the handoff and runtime objects are
        // disposed.
        if (lobbyClient != null)
        {
            lobbyClient.Cancel();
            Destroy(lobbyClient);
            lobbyClient = null;
            // Oublie le match d'une tentative de lobby morte, uniquement tant qu'aucun
            // runtime n'a pris le relais.
            if (PlayableOnlineRuntime.Instance == null)
            {
                OnlineSeatCorps.OublierLeMatch("tentative-de-lobby-morte");
            }
        }
        // A handoff that was published but never taken by a runtime is disposed here.
        DisposePendingClientHandoff();
        if (PlayableOnlineMatchBootstrap.Instance != null)
        {
            Destroy(PlayableOnlineMatchBootstrap.Instance.gameObject);
        }
        if (PlayableOnlineRuntime.Instance != null)
        {
            Destroy(PlayableOnlineRuntime.Instance.gameObject);
        }
        // Callers pass true when the session had reached MatchStarting or Playing.
        if (quitMatch)
        {
            QuitLocalMatch(false);
        }
        if (stopServer)
        {
            StopOwnedServer(reason);
        }
        // The session runtime is completed last, after every local object is gone.
        NetworkMenuSessionRuntime.Complete(reason);
    }

    private void QuitLocalMatch(bool levelOnlyCounts)
    {
        if (manager == null)
        {
            return;
        }
        try
        {
            // The UI manager's coroutines are stopped and pending roster data cleared before
            // deciding whether a match is running.
            manager.StopAllCoroutines();
            NetRoster.Pending = null;
            NetRoster.ForcedLevelPath = null;
            // Prefers the live singleton and falls back to a scene search.
            GameManager live = GameManager.InstanceExists && GameManager.Instance.isActiveAndEnabled
                ? GameManager.Instance
                : UnityEngine.Object.FindFirstObjectByType<GameManager>();
            // The level's loaded scene counts only when levelOnlyCounts is set, as the rejoin
            // paths do.
            LevelManager level = levelOnlyCounts
                ? (LevelManager.InstanceExists && LevelManager.Instance.isActiveAndEnabled
                    ? LevelManager.Instance
                    : UnityEngine.Object.FindFirstObjectByType<LevelManager>())
                : null;
            // Quits the match when the game is out of Menu, players exist, or a level scene is
            // loaded. Otherwise only the loading overlay is closed.
            if (live != null && (live.gameState != GameManager.GameState.Menu || live.players.Count != 0
                || (level != null && !string.IsNullOrEmpty(level.currentScene))))
            {
                manager.QuitMatch();
            }
            else if (manager.uiLoadingOverlay != null)
            {
                manager.uiLoadingOverlay.Close();
            }
        }
        catch (Exception exception)
        {
            // Exceptions are logged and swallowed, so the cleanup that called this continues.
            UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_RETURN_FAIL exception="
                + exception.GetType().Name + " message=" + exception.Message);
        }
    }

    private void RequestOwnedOnlineMatchEnd(string reason)
    {
        // With the protocol version passed here (35, which is at least 28), a MatchStarting,
        // Playing or Reconnecting phase keeps the match alive for the others, so ownership is
        // dropped without an end call.
        if (OwnedMatchSurvivesCreatorDeparture(
            NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Failed
                ? NetworkMenuSessionRuntime.FailureOriginPhase
                : NetworkMenuSessionRuntime.Phase,
            35))
        {
            DropOwnedOnlineMatchWithoutEnd(reason,
                "retour-en-partie match=continue-pour-les-autres");
            return;
        }
        // In a formed lobby, the creator leaving does not end the match when at least two other
        // seats are occupied. Here too, no end call is made.
        if (lobbyClient != null && OwnedLobbySurvivesCreatorDeparture(
            NetworkMenuSessionRuntime.Phase, lobbyClient.State,
            lobbyClient.LocalSlot, lobbyClient.CustomGame))
        {
            DropOwnedOnlineMatchWithoutEnd(
                reason, "couronne-passee salon=continue-pour-les-autres");
            return;
        }
        SolvedexOnlineMatchEndRequest request;
        // Without an owned match, there is nothing to end.
        if (!ownedOnlineMatch.TryTakeEndRequest(out request))
        {
            return;
        }
        SolvedexOnlineMatchEndDispatcher.Dispatch(onlineService, request, reason);
    }

    // internal : le verdict exact de l'abandon d'un salon que son créateur quitte
    // (VR-SALON-COURONNE) est couvert par tests EditMode sur des valeurs connues.
    internal static bool OwnedLobbySurvivesCreatorDeparture(
        NetworkMenuSessionRuntime.SessionPhase rawPhase,
        InteractiveLobbyClientState lobbyState,
        int localSlot, PlayableOnlineCustomGameSnapshot lobby)
    {
        // Only the Lobby phase with a snapshot qualifies. Later phases are decided by
        // OwnedMatchSurvivesCreatorDeparture.
        if (rawPhase != NetworkMenuSessionRuntime.SessionPhase.Lobby || lobby == null)
        {
            return false;
        }
        // Salon formé seulement : la course au MatchStart se boucle sur le
        // chemin partie, où la portée vaut déjà avant l'entrée en match.
        if (lobbyState != InteractiveLobbyClientState.Joined
            && lobbyState != InteractiveLobbyClientState.ConfigurationFrozen)
        {
            return false;
        }
        // For example, local slot 0 with seats 0, 1 and 2 occupied leaves two others, so the lobby
        // survives; with only seat 1 besides, it closes.
        return LeSalonSurvitAuDepartDeLHote(localSlot, lobby.OccupiedMask);
    }

    /// <summary>
    /// Verdict pur : « le départ du créateur ferme-t-il le salon, ou seulement
    /// l'annonce ? » — vrai s'il reste assez d'autres sièges pour former une table
    /// (couronne héritée, VR-SALON-COURONNE).
    /// </summary>
    internal static bool LeSalonSurvitAuDepartDeLHote(int localSlot, byte occupiedMask)
    {
        return AutresSiegesOccupes(localSlot, occupiedMask) >= 2;
    }

    /// <summary>Autres sièges occupés, le nôtre exclu, masqué aux six bits utiles.</summary>
    internal static int AutresSiegesOccupes(int localSlot, byte occupiedMask)
    {
        // For example, localSlot 0 and mask 0b000111 remove bit 0, leaving 0b000110, which is two
        // seats. A slot outside 0..5 removes nothing.
        int own = localSlot >= 0 && localSlot < 6 ? (1 << localSlot) : 0;
        // 0x3F keeps only the six seat bits before counting.
        return OnlineSessionPolicy.CountOccupiedSlots((byte)(occupiedMask & ~own & 0x3F));
    }

    internal static bool OwnedMatchSurvivesCreatorDeparture(
        NetworkMenuSessionRuntime.SessionPhase phase, int matchProtocolVersion)
    {
        // Versions below 28 always end the match when its creator leaves.
        if (matchProtocolVersion < 28)
        {
            return false;
        }
        return phase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting
               || phase == NetworkMenuSessionRuntime.SessionPhase.Playing
               || phase == NetworkMenuSessionRuntime.SessionPhase.Reconnecting;
    }

    private static void DisposePendingClientHandoff()
    {
        // Nothing to do once a runtime has taken the handoff, or when none is published.
        if (PlayableOnlineRuntime.Instance != null || !PlayableOnlineHandoff.IsPublished)
        {
            return;
        }
        PlayableOnlineLease publishedLease;
        if (!PlayableOnlineHandoff.TryTake(out publishedLease))
        {
            return;
        }
        // Either side's transport is disposed. A server-side lease is logged as rejected first.
        if (publishedLease.IsServer)
        {
            UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_PENDING_HANDOFF_REJECTED side=server");
            publishedLease.Transport.Dispose();
            return;
        }
        publishedLease.Transport.Dispose();
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_PENDING_HANDOFF_DISPOSED");
    }

    private void ConfigureAutomation()
    {
        string mode = Environment.GetEnvironmentVariable(AutomationEnvironment);
        // Only these four modes are accepted, case-insensitively. Any other value leaves
        // automation off and overrides nothing.
        if (!string.Equals(mode, "host", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mode, "join", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mode, "online-host", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(mode, "online-join", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        automationMode = mode.ToLowerInvariant();
        automationOnlineResolveRequested = false;
        automationOnlineSlotAssigned = false;
        if (string.Equals(automationMode, "online-join", StringComparison.Ordinal))
        {
            string rawCode = Environment.GetEnvironmentVariable(OnlineCodeEnvironment);
            string normalizedCode;
            // An invalid code quits the application before any setting is overridden.
            if (!SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(rawCode, out normalizedCode))
            {
                AutomationFail("online-code-invalid");
                return;
            }
            automationOnlineJoinCode = normalizedCode;
        }
        // The input background behaviour and run-in-background are saved, so OnDestroy can restore
        // them.
        automationPreviousBackgroundBehavior = InputSystem.settings.backgroundBehavior;
        automationPreviousRunInBackground = Application.runInBackground;
        // Single-instance witnesses can lose macOS foreground between launch and
        // a UI pulse. Keep the update loop alive without affecting normal runs.
        InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
        Application.runInBackground = true;
        automationBackgroundOverride = true;
        string stallMilliseconds = Environment.GetEnvironmentVariable(StallMillisecondsEnvironment);
        string stallCount = Environment.GetEnvironmentVariable(StallCountEnvironment);
        // For example, STALL_MS=250 with no count gives one 250 ms stall, while 0 or 1500 quits
        // with stall-milliseconds-invalid.
        if (!string.IsNullOrWhiteSpace(stallMilliseconds))
        {
            int parsedMilliseconds;
            // Diagnostic: freeze the Unity main thread outside Update(), so a
            // following client sample measures transport grace rather than the
            // frequent under-five-millisecond loopback frame.
            if (!int.TryParse(
                stallMilliseconds,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out parsedMilliseconds)
                || parsedMilliseconds <= 0 || parsedMilliseconds > 1000)
            {
                AutomationFail("stall-milliseconds-invalid");
                return;
            }
            int parsedCount = 1;
            if (!string.IsNullOrWhiteSpace(stallCount))
            {
                if (!int.TryParse(
                    stallCount,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out parsedCount)
                    || parsedCount < 1 || parsedCount > 4)
                {
                    AutomationFail("stall-count-invalid");
                    return;
                }
            }
            automationStallMilliseconds = parsedMilliseconds;
            automationStallTotal = parsedCount;
            automationStallsRemaining = parsedCount;
        }
        else if (!string.IsNullOrWhiteSpace(stallCount))
        {
            AutomationFail("stall-count-without-duration");
            return;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_START mode=" + automationMode
            + " backgroundBehavior=IgnoreFocus runInBackground=true"
            + " stalls=" + automationStallTotal
            + " stallMilliseconds=" + automationStallMilliseconds);
        // The automation coroutine lives on this component, so CleanupSession's StopAllCoroutines
        // also ends it.
        StartCoroutine(RunAutomation());
    }

    private bool IsAutomationJoin()
    {
        return string.Equals(automationMode, "join", StringComparison.Ordinal)
            || string.Equals(automationMode, "online-join", StringComparison.Ordinal);
    }

    private bool IsAutomationOnline()
    {
        return string.Equals(automationMode, "online-host", StringComparison.Ordinal)
            || string.Equals(automationMode, "online-join", StringComparison.Ordinal);
    }

    private void ReadCustomAutomationConfiguration()
    {
        // Without automation, none of the custom environment variables are read.
        if (automationMode == null)
        {
            return;
        }
        int maximumCastIndex;
        byte[] catalogFingerprint;
        // The cast bounds come from the installed catalog, so the catalog must resolve first.
        if (!TryResolveInstalledCastContract(
            out maximumCastIndex,
            out catalogFingerprint))
        {
            AutomationFail("custom-configuration-cast-catalog");
            return;
        }
        string rejection;
        // Each variable falls back when unset, and the first out-of-range one names the failure.
        // For example, a hat of 40 fails as custom-configuration-solvedex_net_custom_hat.
        if (!TryReadOptionalBoundedInt(CustomCastEnvironment, -1, 0,
                maximumCastIndex, out requestedCastIndex, out rejection)
            || !TryReadOptionalBoundedInt(CustomHatEnvironment, 0, 0, 37,
                out requestedHatIndex, out rejection)
            || !TryReadOptionalBoundedInt(CustomMapEnvironment, 0, 0, 0,
                out requestedMapId, out rejection)
            || !TryReadOptionalBoundedInt(
                CustomScoreGoalEnvironment,
                OnlineMatchLengthPolicy.DefaultDeathMatchScoreGoal(2),
                1,
                30,
                out requestedScoreGoal,
                out rejection)
            || !TryReadOptionalBoundedInt(CustomConflictCastEnvironment,
                -1, 0, maximumCastIndex, out automationConflictCastIndex, out rejection))
        {
            AutomationFail("custom-configuration-" + rejection);
            return;
        }
        // The score goal counts as requested whenever the variable is present, even if it equals
        // the default.
        automationScoreGoalRequested = !string.IsNullOrWhiteSpace(
            Environment.GetEnvironmentVariable(CustomScoreGoalEnvironment));
        string rematch = Environment.GetEnvironmentVariable(CustomRematchEnvironment);
        // For example, "TRUE" gives 1, "2" gives 2, and "5" or "yes" quits with
        // custom-rematch-value.
        if (string.IsNullOrWhiteSpace(rematch) || string.Equals(rematch, "false",
            StringComparison.OrdinalIgnoreCase))
        {
            automationRematchesRemaining = 0;
        }
        else if (string.Equals(rematch, "true", StringComparison.OrdinalIgnoreCase))
        {
            automationRematchesRemaining = 1;
        }
        else if (!int.TryParse(rematch, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out automationRematchesRemaining)
            || automationRematchesRemaining < 0 || automationRematchesRemaining > 3)
        {
            AutomationFail("custom-rematch-value");
            return;
        }
        // Without a requested cast, the witness is taken as 1 for a joiner and 0 for a host. The
        // conflict cast must differ from it and is allowed only in join modes.
        int witnessCastIndex = requestedCastIndex >= 0 ? requestedCastIndex
            : (IsAutomationJoin() ? 1 : 0);
        if (automationConflictCastIndex >= 0)
        {
            if (!IsAutomationJoin() || automationConflictCastIndex == witnessCastIndex)
            {
                AutomationFail("custom-conflict-cast-invalid");
                return;
            }
        }
        // The total is kept separately, so the displayed cycle number can be derived as the
        // remaining count falls.
        automationRematchTotal = automationRematchesRemaining;
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_CUSTOM_CONFIG cast="
            + requestedCastIndex + " hat=" + requestedHatIndex
            + " mapId=" + requestedMapId
            + " scoreGoal=" + requestedScoreGoal
            + " rematch=" + automationRematchesRemaining
            + " conflictCast=" + automationConflictCastIndex);
    }

    private static bool TryReadOptionalBoundedInt(
        string environmentName,
        int fallback,
        int minimum,
        int maximum,
        out int value,
        out string rejection)
    {
        string raw = Environment.GetEnvironmentVariable(environmentName);
        // Unset or whitespace-only means the fallback, with no range check on the fallback itself.
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = fallback;
            rejection = null;
            return true;
        }
        // Parsed with NumberStyles.Integer in the invariant culture: " 7 " gives 7, while "7.5" or
        // a value outside minimum..maximum is refused.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            || value < minimum || value > maximum)
        {
            // The rejection is the lower-cased variable name, which callers append to their
            // failure reason.
            rejection = environmentName.ToLowerInvariant();
            return false;
        }
        rejection = null;
        return true;
    }

    private IEnumerator RunAutomation()
    {
        // A virtual gamepad receives every pulse. OnDestroy removes it unless the application is
        // quitting.
        automationGamepad = InputSystem.AddDevice<Gamepad>(AutomationEnvironment);
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_GAMEPAD deviceId="
            + automationGamepad.deviceId + " mode=" + automationMode);
        float bootDeadline = Time.realtimeSinceStartup + 60f;
        // Allows up to 60 s for a UI manager, event system and first menu to exist.
        while (Time.realtimeSinceStartup < bootDeadline && (manager == null
            || manager.eventSystem == null || manager.GetCurrentMenu() == null))
        {
            yield return null;
        }
        if (Time.realtimeSinceStartup >= bootDeadline)
        {
            AutomationFail("initial-menu-timeout");
            yield break;
        }
        float splashDeadline = Time.realtimeSinceStartup + 45f;
        int splashSkips = 0;
        float nextSplashSkip = 0f;
        // Presses South at most every 0.75 s while the splash is current, until Main is current
        // with navigation enabled and a selection.
        while (Time.realtimeSinceStartup < splashDeadline)
        {
            UIMenuBase current = manager.GetCurrentMenu();
            if (manager.eventSystem.sendNavigationEvents && current != null
                && current.MenuID == UIMenuBase.MenuType.Main
                && manager.eventSystem.currentSelectedGameObject != null)
            {
                break;
            }
            if (current != null && current.MenuID == UIMenuBase.MenuType.Splash
                && Time.realtimeSinceStartup >= nextSplashSkip)
            {
                splashSkips++;
                yield return Pulse(GamepadButton.South);
                nextSplashSkip = Time.realtimeSinceStartup + 0.75f;
            }
            else
            {
                yield return null;
            }
        }
        if (Time.realtimeSinceStartup >= splashDeadline)
        {
            AutomationFail("main-menu-timeout");
            yield break;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_SPLASH_PASSED attempts="
            + splashSkips);
        // Down to the network entry, then South. This exercises the real
        // Main -> Network transition rather than opening a private witness scene.
        yield return Pulse(GamepadButton.DpadDown);
        GameObject networkEntry = manager.eventSystem.currentSelectedGameObject;
        // The first Down from Main must land on the network button, or the run fails instead of
        // pressing the wrong entry.
        if (networkEntry == null || networkEntry.name != "BTN_Network")
        {
            AutomationFail("network-entry-navigation");
            yield break;
        }
        yield return Pulse(GamepadButton.South);
        // The network root must be current, with navigation enabled, before any further input.
        yield return WaitForActiveNetworkView(UIMenuNetwork.View.Root, 10f);
        if (menu == null || manager.GetCurrentMenu() != menu
            || menu.CurrentView != UIMenuNetwork.View.Root)
        {
            AutomationFail("network-root-timeout");
            yield break;
        }
        // Gives the capability check up to 8 s. Online modes need its answer, and offline modes
        // use it to know whether a DirectRoot step exists.
        if (onlineService != null)
        {
            float capabilityDeadline = Time.realtimeSinceStartup + 8f;
            while (Time.realtimeSinceStartup < capabilityDeadline && !onlineCapabilityCompleted)
            {
                yield return null;
            }
        }
        if (IsAutomationOnline())
        {
            if (!onlineCapabilityCompleted || !menu.OnlineMatchesAvailable)
            {
                AutomationFail("online-capability-unavailable");
                yield break;
            }
            if (string.Equals(automationMode, "online-host", StringComparison.Ordinal))
            {
                yield return Pulse(GamepadButton.South);
                yield return WaitForView(UIMenuNetwork.View.OnlineHost, 10f);
                if (menu.CurrentView != UIMenuNetwork.View.OnlineHost)
                {
                    AutomationFail("online-host-navigation");
                    yield break;
                }
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_VIEW view=OnlineHost");
            }
            else
            {
                yield return Pulse(GamepadButton.DpadDown);
                yield return Pulse(GamepadButton.South);
                yield return WaitForView(UIMenuNetwork.View.JoinCode, 10f);
                if (menu.CurrentView != UIMenuNetwork.View.JoinCode)
                {
                    AutomationFail("online-join-code-navigation");
                    yield break;
                }
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_VIEW view=JoinCode");
                string join = manager.eventSystem.currentSelectedGameObject == null
                    ? "none" : manager.eventSystem.currentSelectedGameObject.name;
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_FOCUS step=online-join-code selected=" + join);
                // The code button must hold focus before South opens the keypad.
                if (join != "BTN_Code")
                {
                    AutomationFail("online-join-code-focus");
                    yield break;
                }
                yield return Pulse(GamepadButton.South);
                float keypadDeadline = Time.realtimeSinceStartup + 5f;
                while (Time.realtimeSinceStartup < keypadDeadline
                    && (manager.eventSystem.currentSelectedGameObject == null
                        || manager.eventSystem.currentSelectedGameObject.name != "BTN_Code_A"))
                {
                    yield return null;
                }
                string firstKey = manager.eventSystem.currentSelectedGameObject == null
                    ? "none" : manager.eventSystem.currentSelectedGameObject.name;
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_FOCUS step=online-join-keypad selected=" + firstKey);
                if (firstKey != "BTN_Code_A")
                {
                    AutomationFail("online-join-keypad-focus");
                    yield break;
                }
                CaptureMenu("online-join-code.png");
                // The keypad cursor starts on the first key at row 0, column 0, and this code
                // tracks its position as pulses move it.
                int row = 0;
                int column = 0;
                for (int index = 0; index < automationOnlineJoinCode.Length; index++)
                {
                    char target = automationOnlineJoinCode[index];
                    // The keypad lays the code characters out eight per row.
                    int targetIndex = AutomationSessionCodeCharacters.IndexOf(target);
                    if (targetIndex < 0)
                    {
                        AutomationFail("online-join-keypad-character");
                        yield break;
                    }
                    // For example, character index 11 is row 1, column 3, reached from the origin
                    // by one Down and three Right.
                    int targetRow = targetIndex / 8;
                    int targetColumn = targetIndex % 8;
                    while (row < targetRow)
                    {
                        yield return Pulse(GamepadButton.DpadDown);
                        row++;
                    }
                    while (row > targetRow)
                    {
                        yield return Pulse(GamepadButton.DpadUp);
                        row--;
                    }
                    while (column < targetColumn)
                    {
                        yield return Pulse(GamepadButton.DpadRight);
                        column++;
                    }
                    while (column > targetColumn)
                    {
                        yield return Pulse(GamepadButton.DpadLeft);
                        column--;
                    }
                    string focused = manager.eventSystem.currentSelectedGameObject == null
                        ? "none" : manager.eventSystem.currentSelectedGameObject.name;
                    // After each move, the focused button must be BTN_Code_ followed by the
                    // character, which confirms the tracked position.
                    if (focused != "BTN_Code_" + target)
                    {
                        AutomationFail("online-join-keypad-navigation");
                        yield break;
                    }
                    yield return Pulse(GamepadButton.South);
                }
                // After the last character, the cursor goes to row 3, column 7, and one more Down
                // reaches the submit button.
                while (row < 3)
                {
                    yield return Pulse(GamepadButton.DpadDown);
                    row++;
                }
                while (column < 7)
                {
                    yield return Pulse(GamepadButton.DpadRight);
                    column++;
                }
                yield return Pulse(GamepadButton.DpadDown);
                string submitFocus = manager.eventSystem.currentSelectedGameObject == null
                    ? "none" : manager.eventSystem.currentSelectedGameObject.name;
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_FOCUS step=online-join-submit selected=" + submitFocus);
                if (submitFocus != "BTN_CodeSubmit")
                {
                    AutomationFail("online-join-submit-focus");
                    yield break;
                }
                yield return Pulse(GamepadButton.South);
                float onlineDeadline = Time.realtimeSinceStartup + 10f;
                // ResolveOnlineSession sets the checkpoint, which proves that the submit reached
                // the online route.
                while (Time.realtimeSinceStartup < onlineDeadline && !automationOnlineResolveRequested)
                {
                    yield return null;
                }
                if (!automationOnlineResolveRequested)
                {
                    AutomationFail("online-join-resolve-not-requested");
                    yield break;
                }
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_CHECKPOINT mode=online-join step=resolve-requested");
                onlineDeadline = Time.realtimeSinceStartup + HostServerStartupTimeoutSeconds;
                // Waits for a seat on the host startup budget, stopping early if the session
                // fails.
                while (Time.realtimeSinceStartup < onlineDeadline && !automationOnlineSlotAssigned
                    && NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Failed)
                {
                    yield return null;
                }
                if (!automationOnlineSlotAssigned)
                {
                    AutomationFail("online-join-slot-not-assigned");
                    yield break;
                }
            }
        }
        else
        {
            // When online matches are offered, the direct host and join buttons sit one level
            // deeper, under DirectRoot.
            if (menu.OnlineMatchesAvailable)
            {
                yield return Pulse(GamepadButton.DpadDown);
                yield return Pulse(GamepadButton.South);
                yield return WaitForView(UIMenuNetwork.View.DirectRoot, 10f);
                if (menu.CurrentView != UIMenuNetwork.View.DirectRoot)
                {
                    AutomationFail("direct-root-navigation");
                    yield break;
                }
            }
            // Host is the first entry, and join is one Down below it.
            if (string.Equals(automationMode, "host", StringComparison.Ordinal))
            {
                yield return Pulse(GamepadButton.South);
            }
            else
            {
                yield return Pulse(GamepadButton.DpadDown);
                yield return Pulse(GamepadButton.South);
            }
            UIMenuNetwork.View destination = string.Equals(automationMode, "host", StringComparison.Ordinal)
                ? UIMenuNetwork.View.HostInfo : UIMenuNetwork.View.Join;
            yield return WaitForView(destination, 10f);
            if (menu.CurrentView != destination)
            {
                AutomationFail(string.Equals(automationMode, "host", StringComparison.Ordinal)
                    ? "host-info-navigation" : "join-input-navigation");
                yield break;
            }
            if (destination == UIMenuNetwork.View.HostInfo)
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_VIEW view=HostInfo");
                CaptureMenu("host-host-info.png");
            }
            else
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_VIEW view=JoinInput");
                CaptureMenu("join-join-input.png");
            }
            // Short real-time pause on the host info or join screen before confirming. On the join
            // screen, the cursor moves down once to reach the confirm button.
            yield return new WaitForSecondsRealtime(0.35f);
            if (destination == UIMenuNetwork.View.Join)
            {
                yield return Pulse(GamepadButton.DpadDown);
            }
            yield return Pulse(GamepadButton.South);
        }
        // Allows up to 90 s for MatchStarting, Playing or Failed. Only the first two count as
        // success.
        float deadline = Time.realtimeSinceStartup + 90f;
        while (Time.realtimeSinceStartup < deadline && NetworkMenuSessionRuntime.Phase !=
            NetworkMenuSessionRuntime.SessionPhase.MatchStarting
            && NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Playing
            && NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Failed)
        {
            yield return null;
        }
        if (NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting
            || NetworkMenuSessionRuntime.Phase == NetworkMenuSessionRuntime.SessionPhase.Playing)
        {
            if (string.Equals(automationMode, "online-join", StringComparison.Ordinal))
            {
                // An online join also needs both checkpoints; reaching the match any other way
                // fails the run.
                if (!automationOnlineResolveRequested || !automationOnlineSlotAssigned)
                {
                    AutomationFail("online-join-checkpoint-missing");
                    yield break;
                }
            }
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_COMPLETE mode=" + automationMode);
        }
        else
        {
            AutomationFail("session-transition-timeout");
        }
    }

    private IEnumerator WaitForView(UIMenuNetwork.View view, float timeoutSeconds)
    {
        float deadline = Time.realtimeSinceStartup + timeoutSeconds;
        // Returns silently on timeout or when the menu is gone, so callers check the view
        // themselves.
        while (Time.realtimeSinceStartup < deadline && menu != null && menu.CurrentView != view)
        {
            yield return null;
        }
    }

    private IEnumerator WaitForActiveNetworkView(UIMenuNetwork.View view, float timeoutSeconds)
    {
        float deadline = Time.realtimeSinceStartup + timeoutSeconds;
        // Unlike WaitForView, this also requires the network menu to be current and navigation
        // events enabled.
        while (Time.realtimeSinceStartup < deadline && (manager == null || menu == null
            || manager.GetCurrentMenu() != menu || menu.CurrentView != view
            || !manager.eventSystem.sendNavigationEvents))
        {
            yield return null;
        }
    }

    private IEnumerator Pulse(GamepadButton button)
    {
        // Queues a press, lets one frame pass, queues a neutral state, then waits two more frames,
        // so press and release land on separate frames.
        GamepadState pressed = new GamepadState();
        pressed.WithButton(button);
        InputSystem.QueueStateEvent(automationGamepad, pressed);
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_PULSE button=" + button);
        yield return null;
        InputSystem.QueueStateEvent(automationGamepad, new GamepadState());
        yield return null;
        yield return null;
    }

    private void AutomationFail(string reason)
    {
        UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_AUTOMATION_FAIL mode="
            + automationMode + " reason=" + reason);
        // Every automation failure quits the application with exit code 71.
        Application.Quit(71);
    }

    private void InjectAutomationStallIfRequested()
    {
        // Stalls happen only in automation, only while Playing, and only while some remain.
        if (automationStallsRemaining <= 0 || automationStallMilliseconds <= 0
            || NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Playing)
        {
            return;
        }
        // Another freeze must wait half a second, rather than collapsing
        // retransmission and refresh into a single apparently quiet sample.
        if (Stopwatch.GetTimestamp() < nextAutomationStallTimestamp)
        {
            return;
        }
        // For example, a total of 3 with 3 remaining gives ordinal 1.
        int ordinal = automationStallTotal - automationStallsRemaining + 1;
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_STALL_BEGIN ordinal="
            + ordinal + " total=" + automationStallTotal + " milliseconds="
            + automationStallMilliseconds);
        // Blocks the main thread for the configured time, so nothing on it runs during the stall.
        Thread.Sleep(automationStallMilliseconds);
        automationStallsRemaining--;
        // Stopwatch.Frequency / 2 is half a second in Stopwatch ticks.
        nextAutomationStallTimestamp = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 2L;
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_STALL_END ordinal="
            + ordinal + " total=" + automationStallTotal
            + " remaining=" + automationStallsRemaining);
    }

    private void CaptureMenu(string fileName)
    {
        // Without a capture directory, screenshots are skipped.
        if (string.IsNullOrEmpty(captureDirectory))
        {
            return;
        }
        try
        {
            string path = Path.Combine(captureDirectory, fileName);
            // Unity writes the screenshot later rather than during this call, so the log records
            // the request.
            ScreenCapture.CaptureScreenshot(path);
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_CAPTURE_REQUESTED path=" + path);
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_CAPTURE_FAIL exception="
                + exception.GetType().Name + " message=" + exception.Message);
        }
    }

    private ushort ResolvePort()
    {
        string raw = Environment.GetEnvironmentVariable(PortEnvironment);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultPort;
        }
        ushort parsed;
        // NumberStyles.None accepts digits only: " 7777", "+7777", "0" and the overflowing "70000"
        // all fall back to the default with a warning.
        if (ushort.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
            && parsed != 0)
        {
            return parsed;
        }
        UnityEngine.Debug.LogWarning("[SOLVEDEXNet] NET_MENU_PORT_REJECTED value=" + raw
            + " fallback=" + DefaultPort);
        return DefaultPort;
    }

    private string ResolveDefaultJoinAddress()
    {
        string raw = Environment.GetEnvironmentVariable(AddressEnvironment);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // An override is trimmed but not validated here; the join parser checks it when
            // submitted.
            return raw.Trim();
        }
        return localAddress + ":" + port;
    }

    private string ResolveCaptureDirectory()
    {
        string raw = Environment.GetEnvironmentVariable(CaptureDirectoryEnvironment);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            // The directory is created up front. On failure, captures are disabled without failing
            // startup.
            string path = Path.GetFullPath(raw);
            Directory.CreateDirectory(path);
            return path;
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogError("[SOLVEDEXNet] NET_MENU_CAPTURE_DIR_REJECTED exception="
                + exception.GetType().Name);
            return null;
        }
    }

    private string ResolveHostServerLogPath()
    {
        string configured = Environment.GetEnvironmentVariable(ServerLogEnvironment);
        string path;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            path = Path.GetFullPath(configured);
        }
        else
        {
            // A UTC timestamp down to milliseconds gives each host start its own log file.
            path = Path.Combine(
                SolvedexRacineDeDonnees.Racine,
                "NetworkLogs",
                "host-server-" + DateTime.UtcNow.ToString(
                    "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
        }
        string directory = Path.GetDirectoryName(path);
        // A path without a parent directory throws, and OnHostRequested turns that into
        // host-server-start-failed.
        if (string.IsNullOrEmpty(directory))
        {
            throw new InvalidOperationException("The server log has no parent directory.");
        }
        Directory.CreateDirectory(directory);
        return path;
    }

    private static string ResolveLanIpv4()
    {
        try
        {
            string selected = null;
            int selectedScore = int.MaxValue;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            for (int index = 0; index < interfaces.Length; index++)
            {
                NetworkInterface iface = interfaces[index];
                // Skips interfaces that are down, loopback, or of type 131.
                if (iface.OperationalStatus != OperationalStatus.Up
                    || iface.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || (int)iface.NetworkInterfaceType == 131)
                {
                    continue;
                }
                IPInterfaceProperties properties = iface.GetIPProperties();
                bool hasGateway = false;
                foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                {
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork
                        && !gateway.Address.Equals(IPAddress.Any))
                    {
                        hasGateway = true;
                        break;
                    }
                }
                bool ethernetOrWireless = iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    || iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                // Lower scores win: 0 for Ethernet or Wi-Fi with an IPv4 gateway, 1 for another
                // type with a gateway, 2 for Ethernet or Wi-Fi without one, and 3 for neither.
                int score = (hasGateway ? 0 : 2) + (ethernetOrWireless ? 0 : 1);
                foreach (UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                {
                    IPAddress address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(address))
                    {
                        continue;
                    }
                    byte[] bytes = address.GetAddressBytes();
                    // Skips a first octet of 0, of 224 and above, and 169.254 link-local
                    // addresses.
                    if (bytes[0] == 0 || bytes[0] >= 224
                        || (bytes[0] == 169 && bytes[1] == 254))
                    {
                        continue;
                    }
                    string text = address.ToString();
                    if (score < selectedScore
                        || (score == selectedScore && string.CompareOrdinal(text, selected) < 0))
                    {
                        selected = text;
                        selectedScore = score;
                    }
                }
            }
            if (selected != null)
            {
                return selected;
            }
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] NET_MENU_LAN_DISCOVERY_FAIL exception="
                + exception.GetType().Name);
        }
        // Loopback is returned when no candidate is found or when discovery throws.
        return "127.0.0.1";
    }

    private static string CreateSessionCode(string address, ushort endpointPort)
    {
        // Diagnostic display only. LAN IPv4 plus port is not production identity,
        // and it never authorizes any second Player creation.
        using (SHA256 sha = SHA256.Create())
        {
            // The code is the first three bytes of SHA-256 over "address:port", written as six
            // upper-case hex digits.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
                address + ":" + endpointPort.ToString(CultureInfo.InvariantCulture)));
            return hash[0].ToString("X2", CultureInfo.InvariantCulture)
                + hash[1].ToString("X2", CultureInfo.InvariantCulture)
                + hash[2].ToString("X2", CultureInfo.InvariantCulture);
        }
    }

    private static bool TryParseJoinEndpoint(string raw, ushort fallbackPort,
        out string address, out ushort endpointPort, out string rejection)
    {
        address = null;
        endpointPort = fallbackPort;
        rejection = "invalid";
        if (string.IsNullOrWhiteSpace(raw))
        {
            rejection = "empty";
            return false;
        }
        string trimmed = raw.Trim();
        int separator = trimmed.LastIndexOf(':');
        string hostText = trimmed;
        if (separator >= 0)
        {
            if (separator == 0 || separator == trimmed.Length - 1
                || trimmed.IndexOf(':') != separator
                || !ushort.TryParse(trimmed.Substring(separator + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out endpointPort) || endpointPort == 0)
            {
                rejection = "invalid-port";
                return false;
            }
            hostText = trimmed.Substring(0, separator);
        }
        IPAddress parsed;
        // Only IPv4 literals pass, so hostnames and IPv6 are refused here.
        if (!IPAddress.TryParse(hostText, out parsed)
            || parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            rejection = "invalid-ipv4";
            return false;
        }
        byte[] bytes = parsed.GetAddressBytes();
        // Uses the same connectability rule as TryNormalizeConnectableIpv4.
        if (parsed.Equals(IPAddress.Any) || parsed.Equals(IPAddress.Broadcast) || bytes[0] >= 224)
        {
            rejection = "non-connectable-ipv4";
            return false;
        }
        address = parsed.ToString();
        rejection = null;
        return true;
    }

    private static bool LogContains(string path, string marker)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return false;
        }
        try
        {
            // The log is opened with ReadWrite and Delete sharing, so the running server can keep
            // writing to it.
            using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd().IndexOf(marker, StringComparison.Ordinal) >= 0;
            }
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static string QuoteArgument(string value)
    {
        // Wraps the value in double quotes and backslash-escapes any embedded quote.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    private static string ToUserMessage(string reason)
    {
        // The message key comes from the reason and is resolved in the current game language.
        return OnlineUserMessages.Texte(UserMessageKey(reason), CurrentMessageLanguageCode());
    }

    /// <summary>Même appariement, sous le jaquette « Lobby » (RS-174.5-6, #22).</summary>
    private static string ToLobbyUserMessage(string reason)
    {
        // A lobby closure may swap the key; otherwise the same key as ToUserMessage is used.
        return OnlineUserMessages.Texte(
            OnlineLobbyClosure.CleDuMessage(reason, UserMessageKey(reason)),
            CurrentMessageLanguageCode());
    }

    private static string UserMessageKey(string reason)
    {
        // Checks run in order, and the first match wins. A duplicate account is matched before
        // generic admission refusals, and connect-timeout before the generic timeout rule.
        if (string.Equals(reason, "version-rejected", StringComparison.OrdinalIgnoreCase))
        {
            return "net_version_refusee";
        }
        if (string.Equals(reason, "catalog-fingerprint-mismatch",
            StringComparison.OrdinalIgnoreCase))
        {
            return "net_contenu_refuse";
        }
        if (string.Equals(reason, AdmissionRejectedAccountDuplicate,
            StringComparison.OrdinalIgnoreCase))
        {
            return "net_compte_deja_dans_la_partie";
        }
        if (IsAdmissionRejected(reason))
        {
            return "net_admission_refusee";
        }
        if (reason.StartsWith("peer-left-slot-", StringComparison.OrdinalIgnoreCase))
        {
            return "net_pair_parti";
        }
        if (EstUneFinDePartieVue(reason))
        {
            return "net_fin_de_partie";
        }
        if (string.Equals(reason, "connect-timeout", StringComparison.OrdinalIgnoreCase))
        {
            return "net_serveur_injoignable";
        }
        if (OnlineLobbyClosure.EstUneFermetureDuSalon(reason))
        {
            return OnlineLobbyClosure.CleDuMessage(reason, "net_lobby_ferme");
        }
        // Any other reason containing "timeout", such as host-server-listen-timeout, maps here
        // before the host-server rule.
        if (reason.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "net_delai_depasse";
        }
        // The "peer" test also catches peer reasons that do not start with peer-left-slot-.
        if (reason.IndexOf("disconnect", StringComparison.OrdinalIgnoreCase) >= 0
            || reason.IndexOf("peer", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "net_connexion_perdue";
        }
        // For example, host-server-exited-1 ends up here.
        if (reason.StartsWith("host-server-", StringComparison.OrdinalIgnoreCase))
        {
            return "net_serveur_local_arrete";
        }
        return "net_echec_generique";
    }

    private static bool IsAdmissionRejected(string reason)
    {
        return !string.IsNullOrEmpty(reason)
            && reason.StartsWith(AdmissionRejectedPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static string CurrentMessageLanguageCode()
    {
        // La langue courante du jeu fait autorité ; le français sert de repli.
        try
        {
            string code = LocalizationManager.CurrentLanguageCode;
            // An empty language code falls back to French, as does any exception from the
            // localization manager.
            return string.IsNullOrEmpty(code) ? "fr" : code;
        }
        catch (Exception)
        {
            return "fr";
        }
    }

    /// <summary>Décrit ce qui reste actif quand l'utilisateur ferme (règle 1). Ne ferme et ne refuse rien.</summary>
    public void DecrirePourLaSortie(ref SOLVEDEX.SolvedexSortieDuJeu.Etat etat)
    {
        bool serveurLocal;
        // If the process query throws, a local server is assumed to be still running.
        try { serveurLocal = hostServer != null && !hostServer.HasExited; }
        catch (Exception) { serveurLocal = true; }

        // An online operation counts while its coroutine runs, or while the lobby client is still
        // identifying or joining.
        bool operation = onlineOperation != null
                         || lobbyClient != null && (lobbyClient.State == InteractiveLobbyClientState.Identifying
                                                    || lobbyClient.State == InteractiveLobbyClientState.Joining);
        // The passage into a match counts from the lobby's ReadyForRuntime state until the handoff
        // has been taken.
        bool passage = handoffStarted
                       || lobbyClient != null && lobbyClient.State == InteractiveLobbyClientState.ReadyForRuntime
                       || PlayableOnlineHandoff.IsPublished;

        // Hosting covers a live child server, an owned online match, a creator waiting for its
        // lobby, and a create request still in flight or pending.
        etat.Heberge = serveurLocal || ownedOnlineMatch.HasOwnedMatch || onlineHostAwaitingLobby
                       || createAbandon.CreationEnVol || createAbandon.Dernier == OnlineHostCreateAbandon.Etat.EnCours;
        etat.OperationEnLigne = operation;
        etat.RouteMatchmade = MatchmadeJoin == MatchmadeJoinPhase.Resolving
                              || MatchmadeJoin == MatchmadeJoinPhase.Engaged;
        // Returning to a match counts during a rejoin attempt, or while the coordinator is active
        // or handling a departure.
        etat.Retour = rejoinAttemptActive
                      || rejoinCoordinator != null && (rejoinCoordinator.Active || rejoinCoordinator.DepartureInProgress);
        etat.PassageEnPartie = passage;
        etat.Salon = lobbyClient != null;
    }

    /// <summary>Message local de nettoyage réseau. Il n'envoie pas les paquets de départ.</summary>
    public static void FermerPourLaSortieRapide()
    {
        // Runs the quit cleanup on the first controller found. This sets the shutdown flags, so
        // OnDestroy later leaves input devices and settings alone.
        var controller = UnityEngine.Object.FindFirstObjectByType<NetworkMenuRuntimeController>();
        if (controller != null)
        {
            controller.OnApplicationQuit();
        }
    }
}
