/*
 * Builds a multi-screen network menu at runtime by cloning one template button and its text. The
 * screens are a plain or online root, LAN/direct IP choices, an online-host code screen,
 * join-by-code with an on-screen character grid, host info, IP join, a custom-match lobby and a
 * shared error/notice screen. Build must run before anything else: it creates every screen under
 * the wrapper, and from then on SetView and ApplyView keep exactly the screen for CurrentView
 * active. The menu performs no network work itself; choices leave as events, and the owner pushes
 * state back through ConfigureHostInfo, ShowOnlineHostStatus, ConfigureCustomLobby,
 * UpdateCustomLobby and the Show methods. The lobby keeps a validated snapshot of seats, bit masks
 * and settings, which RefreshCustomLobby turns into labels, interactable flags and explicit
 * gamepad navigation. Two text-entry modes, one for an IP address and one for a session code, take
 * over Update, keyboard capture and EventSystem navigation until they end.
 */
using System;
using SOLVEDEX;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Keyboard = UnityEngine.InputSystem.Keyboard;

/// <summary>
/// Screen state is CurrentView together with OnlineMatchesAvailable. Every GameObject, text and
/// button field below is created by Build and stays null until it has run.
/// </summary>
public sealed class UIMenuNetwork : UIMenuBase
{
    /// <summary>
    /// Root stands for two layouts, chosen at ApplyView time by OnlineMatchesAvailable. Error is
    /// shared by ShowError, ShowNotice and ShowJoinRefusedNotice, which differ only in title and
    /// fallback message.
    /// </summary>
    public enum View
    {
        Root,
        DirectRoot,
        OnlineHost,
        JoinCode,
        HostInfo,
        Join,
        Lobby,
        Error
    }

    /// <summary>
    /// Events are raised only after the local guard in the matching Request method passes;
    /// subscribers do the actual hosting, joining and lobby changes.
    /// </summary>
    public event Action HostRequested;
    public event Action<string> JoinRequested;
    /// <summary>
    /// Raised from Init only when the menu opens on the Root view, not on later returns to Root
    /// through ShowRoot.
    /// </summary>
    public event Action RootShown;
    public event Action OnlineHostRequested;
    public event Action<string> OnlineJoinRequested;
    public event Action CancelRequested;
    /// <summary>
    /// RequestCast only raises this with an index from 0 to CustomCastCount - 1.
    /// </summary>
    public event Action<int> CastRequested;
    /// <summary>
    /// The four direction events only ever carry -1 or +1, because each Request...Direction method
    /// drops any other value.
    /// </summary>
    public event Action<int> HatDirectionRequested;
    public event Action<int> ScoreGoalDirectionRequested;
    public event Action<int> TeamCountDirectionRequested;
    public event Action<int> TeamAssignmentDirectionRequested;
    public event Action ReadyToggleRequested;

    public View CurrentView { get; private set; }
    /// <summary>
    /// Chooses between the plain and online root layouts, sends Back from HostInfo and Join to
    /// DirectRoot instead of Root, and gates OnlineHostRequested.
    /// </summary>
    public bool OnlineMatchesAvailable { get; private set; }

    /// <summary>
    /// Length caps enforced by SanitizeAddress, SanitizeCode and the Append methods; extra typed or
    /// pasted characters are dropped, not wrapped.
    /// </summary>
    private const int MaxAddressLength = 64;
    private const int MaxSessionCodeLength = 12;
    /// <summary>
    /// SessionCodeCharacterCount must equal the length of this string, because the editor indexes
    /// it directly. With 8 columns the 32 keys form 4 rows of 8.
    /// </summary>
    internal const string SessionCodeCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    internal const int SessionCodeColumns = 8;
    internal const int SessionCodeCharacterCount = 32;
    /// <summary>
    /// Stick magnitude needed to count as a direction, plus the delay before the first repeat and
    /// between later repeats while the direction is held.
    /// </summary>
    private const float CodeNavigationThreshold = 0.5f;
    private const float CodeNavigationInitialRepeatDelay = 0.38f;
    private const float CodeNavigationRepeatDelay = 0.12f;
    /// <summary>
    /// Accepted range for a snapshot's score goal. UnknownScoreGoal (0) is only the reset value and
    /// is shown as a dash.
    /// </summary>
    private const int MinimumScoreGoal = 1;
    private const int MaximumScoreGoal = 30;
    private const int UnknownScoreGoal = 0;
    /// <summary>
    /// Hat ids accepted for the local hat and for every roster seat; 0 is shown as no hat by
    /// FormatHat.
    /// </summary>
    private const int MinimumHatId = 0;
    private const int MaximumHatId = 37;
    private const string ErrorTitle = "Connexion impossible";
    private const string NoticeTitle = "Partie terminée";
    private const string JoinRefusedTitle = "Impossible de rejoindre";

    /// <summary>
    /// Parent for every screen plus the templates that CreateButton and CreateText clone. All three
    /// are assigned in Build.
    /// </summary>
    private RectTransform runtimeWrapper;
    private GameObject buttonTemplate;
    private TextMeshProUGUI textTemplate;

    private GameObject rootView;
    private GameObject onlineRootView;
    private GameObject directRootView;
    private GameObject onlineHostView;
    private GameObject joinCodeView;
    private GameObject joinCodeEditorRoot;
    private GameObject hostView;
    private GameObject joinView;
    private GameObject lobbyView;
    private GameObject errorView;

    private UIButton rootHostButton;
    private UIButton rootJoinButton;
    private UIButton rootBackButton;
    private UIButton onlineRootHostButton;
    private UIButton onlineRootJoinButton;
    private UIButton onlineRootDirectButton;
    private UIButton onlineRootBackButton;
    private UIButton directHostButton;
    private UIButton directJoinButton;
    private UIButton directBackButton;
    private UIButton onlineHostCancelButton;
    private UIButton onlineHostCopyButton;
    private UIButton joinCodeFieldButton;
    private UIButton joinCodeStartButton;
    private UIButton joinCodeBackButton;
    private UIButton joinCodeEraseButton;
    private UIButton joinCodeCancelButton;
    private UIButton joinCodeSubmitButton;
    private UIButton hostStartButton;
    private UIButton hostBackButton;

    private UIButton joinFieldButton;
    private UIButton joinStartButton;
    private UIButton joinBackButton;
    /// <summary>
    /// -1 means the cast count has not been resolved yet. The field is static, so every instance
    /// shares it, and once set it is not read from the catalog again.
    /// </summary>
    private static int customCastCountCache = -1;
    /// <summary>
    /// Resolves the cast count on first use. ResolveCustomCastCount can throw
    /// InvalidOperationException, so the first caller of this property can throw as well.
    /// </summary>
    private static int CustomCastCount
    {
        get
        {
            if (customCastCountCache < 0) customCastCountCache = ResolveCustomCastCount();
            return customCastCountCache;
        }
    }
    /// <summary>
    /// The cast grid is as square as possible: columns are the ceiling of the square root. With 10
    /// casts, columns = ceil(3.16) = 4 and rows = (10 + 3) / 4 = 3. With 9 casts the grid is 3 by
    /// 3.
    /// </summary>
    private static int CustomCastColumns => Mathf.CeilToInt(Mathf.Sqrt(CustomCastCount));
    private static int CustomCastRows => (CustomCastCount + CustomCastColumns - 1) / CustomCastColumns;
    /// <summary>
    /// These arrays are sized lazily because CustomCastCount is not known when fields initialise;
    /// each getter allocates its array once on first access.
    /// </summary>
    private UIButton[] lobbyCastButtonsCache;
    private UIButton[] LobbyCastButtons
    {
        get { return lobbyCastButtonsCache ?? (lobbyCastButtonsCache = new UIButton[CustomCastCount]); }
    }
    private Image[] lobbyCastSpritesCache;
    private Image[] LobbyCastSprites
    {
        get { return lobbyCastSpritesCache ?? (lobbyCastSpritesCache = new Image[CustomCastCount]); }
    }
    private TextMeshProUGUI[] lobbyCastLabelsCache;
    private TextMeshProUGUI[] LobbyCastLabels
    {
        get { return lobbyCastLabelsCache ?? (lobbyCastLabelsCache = new TextMeshProUGUI[CustomCastCount]); }
    }
    /// <summary>
    /// One button per character in SessionCodeCharacters, filled by BuildJoinCodeEditor in string
    /// order.
    /// </summary>
    private readonly UIButton[] joinCodeCharacterButtons = new UIButton[SessionCodeCharacterCount];
    /// <summary>
    /// Roster widgets for the six lobby seats, indexed by seat 0 to 5 and shown as P1 to P6.
    /// </summary>
    private readonly TextMeshProUGUI[] lobbyRosterTexts = new TextMeshProUGUI[6];
    private readonly GameObject[] lobbyRosterPanels = new GameObject[6];
    private readonly Image[] lobbyRosterPanelImages = new Image[6];

    private TextMeshProUGUI hostInfoText;
    private TextMeshProUGUI onlineHostStatusText;
    private TextMeshProUGUI onlineHostCodeText;
    private TextMeshProUGUI onlineHostCodeHintText;
    private TextMeshProUGUI joinCodeFieldLabel;
    private TextMeshProUGUI joinCodeHintText;
    private TextMeshProUGUI joinCodeEditorLabel;
    private TextMeshProUGUI joinCodeEditorHintText;
    private TextMeshProUGUI joinFieldLabel;
    private TextMeshProUGUI joinHintText;
    private TextMeshProUGUI lobbyInfoText;
    private TextMeshProUGUI errorText;
    private TextMeshProUGUI errorTitleText;
    /// <summary>
    /// A port of zero or less is shown as a dash by RefreshHostInfo.
    /// </summary>
    private int hostPort;
    private string[] customCastNames;
    private Sprite[] customCastSprites;
    /// <summary>
    /// True only after ConfigureCustomLobby accepts a catalog. It gates cast names and sprites,
    /// every lobby request, and whether UpdateCustomLobby accepts snapshots at all.
    /// </summary>
    private bool customLobbyConfigured;
    /// <summary>
    /// Set from the ownsSettings argument on configuration, then recomputed by each accepted
    /// snapshot as "local slot is 0". It decides whether the team-count and score steppers are
    /// live.
    /// </summary>
    private bool customLobbySettingsOwner;
    private bool customLobbyEditsLocked;
    /// <summary>
    /// -1 means no seat is assigned to the local player yet; RefreshCustomLobby then shows the
    /// waiting message instead of the seat widgets.
    /// </summary>
    private int customLobbyLocalSlot = -1;
    /// <summary>
    /// -1 means no cast is chosen. The Ready button needs a value of 0 or more.
    /// </summary>
    private int customLobbyLocalCast = -1;
    private int customLobbyLocalHat;
    private int customLobbyScoreGoal;
    private int customLobbyTeamCount;
    private int customLobbyPopulatedTeamCount;
    /// <summary>
    /// Bit n stands for seat n. For example 0b000101 marks seats 0 and 2, shown as P1 and P3.
    /// </summary>
    private int customLobbyReadyMask;
    private int customLobbyOccupiedMask;
    private int customLobbyBotMask;
    /// <summary>
    /// Copied from OnlineLobbyLaunchPolicy.IsLaunchable(roster) on each accepted snapshot. It
    /// drives the launch hint and the launch label on the Ready button.
    /// </summary>
    private bool customLobbyLaunchAvailable;
    /// <summary>
    /// Per-seat copies of the roster. A cast of -1 means no selection, and team 0 means no team
    /// label is drawn.
    /// </summary>
    private readonly int[] customLobbyCasts = new int[6];
    private readonly int[] customLobbyHats = new int[6];
    private readonly int[] customLobbyTeams = new int[6];
    private TextMeshProUGUI lobbyCastHeadingText;
    private TextMeshProUGUI lobbyRosterHeadingText;
    private TextMeshProUGUI lobbyWaitingText;
    private TextMeshProUGUI lobbyHintText;
    private TextMeshProUGUI lobbyModeContractText;
    private TextMeshProUGUI lobbyMapText;
    private UIButton lobbyTeamCountPreviousButton;
    private UIButton lobbyTeamCountNextButton;
    private TextMeshProUGUI lobbyTeamCountText;
    private UIButton lobbyTeamPreviousButton;
    private UIButton lobbyTeamNextButton;
    private TextMeshProUGUI lobbyTeamText;
    private UIButton lobbyScorePreviousButton;
    private UIButton lobbyScoreNextButton;
    private TextMeshProUGUI lobbyScoreText;
    private UIButton lobbyHatPreviousButton;
    private UIButton lobbyHatNextButton;
    private TextMeshProUGUI lobbyHatText;
    private UIButton lobbyReadyButton;
    private TextMeshProUGUI lobbyReadyLabel;
    private UIButton lobbyCancelButton;

    private UIButton errorBackButton;

    /// <summary>
    /// While either flag is set, Update hands the whole frame to the matching editing routine; the
    /// address mode is checked first.
    /// </summary>
    private bool editingAddress;
    private bool editingCode;
    /// <summary>
    /// Values taken when editing begins and restored when editing is cancelled with restorePrevious
    /// set.
    /// </summary>
    private string addressBeforeEdit = string.Empty;
    private string codeBeforeEdit = string.Empty;
    /// <summary>
    /// The device whose onTextInput got the handler is kept, so the handler is removed from that
    /// same instance even if Keyboard.current changes meanwhile.
    /// </summary>
    private Keyboard editingKeyboard;
    /// <summary>
    /// Held direction from the last frame: 1 right, -1 left, 2 up, -2 down, 0 none. It is used to
    /// tell a new press from a held repeat.
    /// </summary>
    private int codeNavigationDirection;
    private float nextCodeNavigationRepeatAt;

    /// <summary>
    /// The dash is the "no code yet" marker. HasCopyableHostCode and UpdateOnlineHostStatus compare
    /// against this exact string.
    /// </summary>
    public string OnlineHostCode { get; private set; } = "—";
    private string hostIp = "—";
    private string sessionCode = "—";
    private string lobbyStatus = "En attente";
    /// <summary>
    /// Seat shown in the lobby header only while no custom lobby catalog is configured. Once
    /// configured, customLobbyLocalSlot is used instead.
    /// </summary>
    private int lobbySlot = -1;
    private string lobbyCode = "—";
    private string joinAddress = string.Empty;
    private string joinCode = string.Empty;
    /// <summary>
    /// Must be called once before Init. It takes the text template from the button's children
    /// (inactive ones included), then builds every screen under sourceWrapper.
    /// </summary>
    public void Build(GameObject sourceButton, RectTransform sourceWrapper)
    {
        buttonTemplate = sourceButton;
        textTemplate = sourceButton.GetComponentInChildren<TextMeshProUGUI>(true);
        runtimeWrapper = sourceWrapper;

        // The backdrop is created first so that, as the earliest sibling under the wrapper, it is
        // drawn behind every screen built after it.
        CreateBackdrop();
        BuildRootView();
        BuildOnlineRootView();
        BuildDirectRootView();
        BuildOnlineHostView();
        BuildJoinCodeView();
        BuildHostView();
        BuildJoinView();
        BuildLobbyView();
        BuildErrorView();

        // initialSelection is inherited from UIMenuBase; it points at the plain root's host
        // button.
        initialSelection = rootHostButton.gameObject;
        CurrentView = View.Root;
        // Selection is left untouched here; Init selects once the menu is actually shown.
        ApplyView(false);
    }
    public override void Init()
    {
        base.Init();
        // Re-applies the view with selection, so the button for CurrentView gets focus when the
        // menu opens.
        ApplyView(true);
        ZoomInWrapper();

        if (CurrentView == View.Root)
            RootShown?.Invoke();
    }

    public override void Resume()
    {
        base.Resume();
        // Restores focus to the current screen's default button when another menu on top closes.
        SelectCurrentView();
    }

    public override void Cleanup()
    {
        // Both editing modes are ended first, which releases keyboard capture and turns
        // EventSystem navigation back on before the base cleanup runs. The view and lobby snapshot
        // are then reset, so the next opening starts at Root with no seats.
        EndAddressEditing(false);
        EndCodeEditing(false);
        base.Cleanup();
        CurrentView = View.Root;
        ResetCustomLobbySnapshotState();
        ApplyView(false);
    }

    /// <summary>
    /// Blank or whitespace ip and code are stored as the dash placeholder, and the others are
    /// trimmed. The host screen text is rebuilt at once.
    /// </summary>
    public void ConfigureHostInfo(string ip, int port, string code)
    {
        hostIp = string.IsNullOrWhiteSpace(ip) ? "—" : ip.Trim();
        hostPort = port;
        sessionCode = string.IsNullOrWhiteSpace(code) ? "—" : code.Trim();
        RefreshHostInfo();
    }

    public void SetDefaultJoinAddress(string address)
    {
        // Ignored while the player is typing, so a default pushed from outside cannot overwrite
        // text in progress. Otherwise the address is filtered to digits, dots and colons.
        if (editingAddress) return;
        joinAddress = SanitizeAddress(address);
        RefreshJoinField();
    }

    public void SetDefaultJoinCode(string code)
    {
        // Same rule for the code: ignored during code editing, and otherwise upper-cased and
        // filtered by SanitizeCode.
        if (editingCode) return;
        joinCode = SanitizeCode(code);
        RefreshCodeField();
    }

    /// <summary>
    /// Switches between the two root layouts. When Root is on screen, focus moves to the matching
    /// button in the other layout.
    /// </summary>
    public void SetOnlineMatchesAvailable(bool available)
    {
        if (OnlineMatchesAvailable == available) return;
        // The current selection is read before the flag changes, because ApplyView deactivates the
        // layout that holds it.
        GameObject selectedRootButton = null;
        var uiManager = Singleton<UIManager>.Instance;
        if (uiManager != null && uiManager.eventSystem != null)
            selectedRootButton = uiManager.eventSystem.currentSelectedGameObject;
        OnlineMatchesAvailable = available;
        if (CurrentView == View.Root)
        {
            // Focus is only moved when the menu is active in the hierarchy; an inactive menu just
            // swaps which layout will show.
            var shouldSelect = gameObject.activeInHierarchy;
            ApplyView(false);
            if (shouldSelect && uiManager != null)
            {
                GameObject selection;
                // Join maps to join and Back maps to Back between layouts. Any other selection,
                // including the online-only direct button, lands on the host button.
                if (available)
                    selection = selectedRootButton == rootJoinButton.gameObject
                        ? onlineRootJoinButton.gameObject
                        : selectedRootButton == rootBackButton.gameObject
                            ? onlineRootBackButton.gameObject
                            : onlineRootHostButton.gameObject;
                else
                    selection = selectedRootButton == onlineRootJoinButton.gameObject
                        ? rootJoinButton.gameObject
                        : selectedRootButton == onlineRootBackButton.gameObject
                            ? rootBackButton.gameObject
                            : rootHostButton.gameObject;
                uiManager.SetSelectedGameObject(selection);
            }
        }
    }

    public void ShowRoot()
    {
        SetView(View.Root);
    }

    /// <summary>
    /// Builds the invite hint with the 2 to 6 player range written into it. It is also used to
    /// restore the hint after CopyOnlineHostCode replaces it.
    /// </summary>
    private static string BuildCodeHintText()
    {
        return "Communiquez ce code à vos amis (" +
               2 + " à " +
               6 + " joueurs)";
    }

    public void ShowOnlineHostStatus(string status, string code)
    {
        // The hint is reset whenever the screen is shown again, because a previous copy may have
        // left the "code copied" message in place.
        if (onlineHostCodeHintText != null)
            onlineHostCodeHintText.text = BuildCodeHintText();
        UpdateOnlineHostStatus(status, code);
        SetView(View.OnlineHost);
    }

    /// <summary>
    /// A blank code keeps the previous OnlineHostCode, so status-only updates do not erase it. A
    /// non-blank code is trimmed and upper-cased, so " ab12 " becomes "AB12".
    /// </summary>
    public void UpdateOnlineHostStatus(string status, string code)
    {
        if (!string.IsNullOrWhiteSpace(code))
            OnlineHostCode = code.Trim().ToUpperInvariant();
        if (onlineHostStatusText != null)
            onlineHostStatusText.text = string.IsNullOrWhiteSpace(status) ? "Connexion au service..." : status.Trim();
        if (onlineHostCodeText != null)
            onlineHostCodeText.text = OnlineHostCode == "—" ? "CODE —" : OnlineHostCode;
        // The copy button is live only once a real code has arrived.
        if (onlineHostCopyButton != null)
            onlineHostCopyButton.interactable = HasCopyableHostCode();
    }

    private bool HasCopyableHostCode()
    {
        // Treats the dash placeholder and blank strings as nothing to copy.
        return !string.IsNullOrWhiteSpace(OnlineHostCode) && OnlineHostCode != "—";
    }

    private void CopyOnlineHostCode()
    {
        if (!HasCopyableHostCode()) return;
        // Writes to the system clipboard through GUIUtility, then swaps the hint for a
        // confirmation. ShowOnlineHostStatus puts the hint back.
        GUIUtility.systemCopyBuffer = OnlineHostCode;
        if (onlineHostCodeHintText != null)
            onlineHostCodeHintText.text = "Code copié : collez-le dans votre discussion pour inviter vos amis.";
    }

    /// <summary>
    /// Updates first, then switches screens, so the lobby is already filled in when it becomes
    /// visible and SelectCurrentView sees current state.
    /// </summary>
    public void ShowLobby(string status, int slot, string code)
    {
        UpdateLobby(status, slot, code);
        SetView(View.Lobby);
    }

    /// <summary>
    /// Status-only path into the lobby header. Blank status and code fall back to placeholders, and
    /// the slot feeds the header only while no custom catalog is configured.
    /// </summary>
    public void UpdateLobby(string status, int slot, string code)
    {
        lobbyStatus = string.IsNullOrWhiteSpace(status) ? "En attente" : status.Trim();
        lobbySlot = slot;
        lobbyCode = string.IsNullOrWhiteSpace(code) ? "—" : code.Trim();
        RefreshCustomLobby();
    }

    public void UpdateLobby(string status)
    {
        // Keeps the last slot and code and replaces only the status text.
        UpdateLobby(status, lobbySlot, lobbyCode);
    }

    /// <summary>
    /// Accepts the cast catalog for the lobby. Names and sprites must line up with the installed
    /// cast count, or the lobby is left unconfigured and an error is logged.
    /// </summary>
    public void ConfigureCustomLobby(bool ownsSettings, string[] castNames, Sprite[] sprites)
    {
        string rejectionReason;
        if (!ValidateCustomLobbyCatalog(castNames, sprites, out rejectionReason))
        {
            // On rejection the snapshot is also cleared, so seats from an earlier session cannot
            // show under a missing catalog.
            ResetCustomLobbySnapshotState();
            customLobbyConfigured = false;
            customLobbySettingsOwner = false;
            Debug.LogError("[SOLVEDEXNet] CUSTOM_LOBBY_CONFIG_REJECTED reason=" + rejectionReason, this);
            RefreshCustomLobby();
            return;
        }
        // Names are copied trimmed. A null sprite array is allowed and leaves every portrait
        // empty; RefreshCustomLobby hides an Image whose sprite is null.
        customCastNames = new string[CustomCastCount];
        customCastSprites = new Sprite[CustomCastCount];
        for (int i = 0; i < CustomCastCount; i++)
        {
            customCastNames[i] = castNames[i].Trim();
            customCastSprites[i] = sprites == null ? null : sprites[i];
        }
        // The snapshot is cleared before the owner flag is set, so a reconfiguration always starts
        // with empty seats until the next UpdateCustomLobby.
        ResetCustomLobbySnapshotState();
        customLobbySettingsOwner = ownsSettings;
        customLobbyConfigured = true;
        RefreshCustomLobby();
    }

    /// <summary>
    /// Returns every seat, mask and setting to its "unknown" value: slot and cast -1, score
    /// UnknownScoreGoal, team count 0, and all masks and flags cleared.
    /// </summary>
    private void ResetCustomLobbySnapshotState()
    {
        customLobbyEditsLocked = false;
        customLobbyLocalSlot = -1;
        customLobbyLocalCast = -1;
        customLobbyLocalHat = 0;
        customLobbyScoreGoal = UnknownScoreGoal;
        customLobbyTeamCount = 0;
        customLobbyPopulatedTeamCount = 0;
        customLobbyReadyMask = 0;
        customLobbyOccupiedMask = 0;
        customLobbyBotMask = 0;
        customLobbyLaunchAvailable = false;
        for (int i = 0; i < 6; i++)
        {
            customLobbyCasts[i] = -1;
            customLobbyHats[i] = 0;
            customLobbyTeams[i] = 0;
        }
    }

    /// <summary>
    /// Locking freezes cast, hat, team and settings edits and limits navigation to Ready and
    /// Cancel. If the lobby is on screen, focus is moved there at once.
    /// </summary>
    public void SetCustomLobbyEditsLocked(bool locked)
    {
        customLobbyEditsLocked = locked;
        RefreshCustomLobby();
        if (locked && lobbyView != null && lobbyView.activeInHierarchy)
            SelectCurrentView();
    }

    /// <summary>
    /// Applies one roster snapshot from the session. It is ignored until ConfigureCustomLobby has
    /// succeeded, and any snapshot that fails ValidateCustomLobbySnapshot leaves the previous state
    /// untouched.
    /// </summary>
    public void UpdateCustomLobby(int localSlot, int localCast, int localHat, int mapId,
        int scoreGoal, int readyMask, int botControlledMask, int teamCount,
        PlayableOnlineCustomGameSnapshot roster, string status, string code,
        bool localSelectionPending = false)
    {
        string rejectionReason = null;
        if (!customLobbyConfigured || !ValidateCustomLobbySnapshot(localSlot, localCast, localHat,
                mapId, scoreGoal, readyMask, botControlledMask, teamCount, roster,
                localSelectionPending, out rejectionReason))
        {
            // The reason is "not-configured" when no catalog was accepted; otherwise it is the
            // first failed check's name from the validator.
            Debug.LogWarning("[SOLVEDEXNet] CUSTOM_LOBBY_UPDATE_REJECTED reason=" + (customLobbyConfigured ? rejectionReason : "not-configured"), this);
            return;
        }
        // Seat 0 owns the shared settings. An unassigned local slot (-1) therefore gives up
        // ownership even if ConfigureCustomLobby granted it.
        customLobbySettingsOwner = localSlot == 0;
        customLobbyLocalSlot = localSlot;
        customLobbyLocalCast = localCast;
        customLobbyLocalHat = localHat;
        customLobbyScoreGoal = scoreGoal;
        customLobbyTeamCount = teamCount;
        customLobbyPopulatedTeamCount = roster.PopulatedTeamCount;
        customLobbyReadyMask = readyMask;
        customLobbyOccupiedMask = roster.OccupiedMask;
        customLobbyBotMask = botControlledMask;
        customLobbyLaunchAvailable = OnlineLobbyLaunchPolicy.IsLaunchable(roster);
        // All six seats are copied from the roster so FormatRoster and the panel tints read plain
        // arrays rather than the snapshot object.
        for (int i = 0; i < 6; i++)
        {
            customLobbyCasts[i] = roster.GetCastIndex(i);
            customLobbyHats[i] = roster.GetHatIndex(i);
            customLobbyTeams[i] = roster.GetTeamAssignment(i);
        }
        lobbyStatus = string.IsNullOrWhiteSpace(status) ? "En attente" : status.Trim();
        lobbyCode = string.IsNullOrWhiteSpace(code) ? "—" : code.Trim();
        lobbySlot = localSlot;
        RefreshCustomLobby();
    }
    /// <summary>
    /// ShowError, ShowNotice and ShowJoinRefusedNotice share the Error screen. Each writes its own
    /// title and uses its own fallback text when the message is blank.
    /// </summary>
    public void ShowError(string message)
    {
        errorTitleText.text = ErrorTitle;
        errorText.text = string.IsNullOrWhiteSpace(message) ? "La connexion réseau a échoué." : message.Trim();
        SetView(View.Error);
    }

    public void ShowNotice(string message)
    {
        errorTitleText.text = NoticeTitle;
        errorText.text = string.IsNullOrWhiteSpace(message) ? "La partie en ligne est terminée." : message.Trim();
        SetView(View.Error);
    }

    public void ShowJoinRefusedNotice(string message)
    {
        errorTitleText.text = JoinRefusedTitle;
        errorText.text = string.IsNullOrWhiteSpace(message) ? "Impossible de rejoindre cette partie." : message.Trim();
        SetView(View.Error);
    }

    private void Update()
    {
        // While an editing mode is active it owns the frame, so the general cancel handling below
        // cannot close screens under the typist.
        if (editingAddress)
        {
            UpdateAddressEditing();
            return;
        }
        if (editingCode)
        {
            UpdateCodeEditing();
            return;
        }
        // Outside editing, the master player's UICancel walks back one screen through
        // HandleCancel.
        if (GetMasterButtonDown("UICancel")) HandleCancel();
    }

    /// <summary>
    /// Ends both editing modes without restoring text, so keyboard capture and the text-input
    /// handler do not outlive the active menu.
    /// </summary>
    private void OnDisable()
    {
        EndAddressEditing(false);
        EndCodeEditing(false);
    }
    /// <summary>
    /// Full-screen dark panel behind every screen. raycastTarget is off so it never blocks clicks
    /// on buttons.
    /// </summary>
    private void CreateBackdrop()
    {
        var backdrop = NetworkRuntimeMenus.CreateRect("Backdrop", runtimeWrapper);
        SetRect(backdrop, new Vector2(1160f, 800f), Vector2.zero);
        var image = backdrop.gameObject.AddComponent<Image>();
        image.color = new Color(0.035f, 0.045f, 0.055f, 0.94f);
        image.raycastTarget = false;
    }

    /// <summary>
    /// Plain root for when online matches are unavailable. Navigation wraps: Up from Host reaches
    /// Back, and Down from Back reaches Host.
    /// </summary>
    private void BuildRootView()
    {
        rootView = CreateView("Root");
        CreateText("Title", rootView.transform, "Partie en ligne", 66f,
            new Vector2(880f, 100f), new Vector2(0f, 260f));
        CreateText("Subtitle", rootView.transform, "Connexion directe sur le réseau local",
            34f, new Vector2(900f, 70f), new Vector2(0f, 185f));
        rootHostButton = CreateButton("BTN_Host", rootView.transform, "Héberger",
            new Vector2(0f, 70f), ShowHostInfo);
        rootJoinButton = CreateButton("BTN_Join", rootView.transform, "Rejoindre",
            new Vector2(0f, -45f), ShowJoin);
        rootBackButton = CreateButton("BTN_Back", rootView.transform, "Retour",
            new Vector2(0f, -160f), UIResponse_Close);
        // SetVerticalNavigation takes the button, then its Up target, then its Down target.
        SetVerticalNavigation(rootHostButton, rootBackButton, rootJoinButton);
        SetVerticalNavigation(rootJoinButton, rootHostButton, rootBackButton);
        SetVerticalNavigation(rootBackButton, rootJoinButton, rootHostButton);
    }

    /// <summary>
    /// Online root with four buttons in one wrapping column. The direct button leads to the LAN/IP
    /// screen instead of hosting straight away.
    /// </summary>
    private void BuildOnlineRootView()
    {
        onlineRootView = CreateView("OnlineRoot");
        CreateText("Title", onlineRootView.transform, "Partie en ligne", 66f,
            new Vector2(880f, 100f), new Vector2(0f, 280f));
        CreateText("Subtitle", onlineRootView.transform, "Connexion privée avec un code de session",
            30f, new Vector2(940f, 65f), new Vector2(0f, 210f));
        onlineRootHostButton = CreateButton("BTN_OnlineHost", onlineRootView.transform,
            "HÉBERGER EN LIGNE", new Vector2(0f, 105f), RequestOnlineHost);
        onlineRootJoinButton = CreateButton("BTN_OnlineJoin", onlineRootView.transform,
            "REJOINDRE PAR CODE", new Vector2(0f, 0f), ShowJoinCode);
        onlineRootDirectButton = CreateButton("BTN_Direct", onlineRootView.transform,
            "LAN / IP DIRECTE", new Vector2(0f, -105f), ShowDirectRoot);
        onlineRootBackButton = CreateButton("BTN_Back", onlineRootView.transform,
            "Retour", new Vector2(0f, -210f), UIResponse_Close);
        SetVerticalNavigation(onlineRootHostButton, onlineRootBackButton, onlineRootJoinButton);
        SetVerticalNavigation(onlineRootJoinButton, onlineRootHostButton, onlineRootDirectButton);
        SetVerticalNavigation(onlineRootDirectButton, onlineRootJoinButton, onlineRootBackButton);
        SetVerticalNavigation(onlineRootBackButton, onlineRootDirectButton, onlineRootHostButton);
    }

    /// <summary>
    /// Direct LAN/IP screen. Its host and join buttons open the same HostInfo and Join screens as
    /// the plain root, and Back returns to Root.
    /// </summary>
    private void BuildDirectRootView()
    {
        directRootView = CreateView("DirectRoot");
        CreateText("Title", directRootView.transform, "LAN / IP DIRECTE", 62f,
            new Vector2(900f, 100f), new Vector2(0f, 260f));
        CreateText("Subtitle", directRootView.transform, "Connexion directe sur le réseau local",
            34f, new Vector2(900f, 70f), new Vector2(0f, 185f));
        directHostButton = CreateButton("BTN_DirectHost", directRootView.transform, "Héberger",
            new Vector2(0f, 70f), ShowHostInfo);
        directJoinButton = CreateButton("BTN_DirectJoin", directRootView.transform, "Rejoindre par IP",
            new Vector2(0f, -45f), ShowJoin);
        directBackButton = CreateButton("BTN_Back", directRootView.transform, "Retour",
            new Vector2(0f, -160f), ShowRoot);
        SetVerticalNavigation(directHostButton, directBackButton, directJoinButton);
        SetVerticalNavigation(directJoinButton, directHostButton, directBackButton);
        SetVerticalNavigation(directBackButton, directJoinButton, directHostButton);
    }

    /// <summary>
    /// Online host screen. The copy button starts disabled and is enabled by UpdateOnlineHostStatus
    /// once a code arrives; Up and Down toggle between it and Cancel.
    /// </summary>
    private void BuildOnlineHostView()
    {
        onlineHostView = CreateView("OnlineHost");
        CreateText("Title", onlineHostView.transform, "HÉBERGER EN LIGNE", 58f,
            new Vector2(940f, 100f), new Vector2(0f, 260f));
        onlineHostStatusText = CreateText("Status", onlineHostView.transform, "Création de la partie...",
            34f, new Vector2(920f, 70f), new Vector2(0f, 145f));
        onlineHostCodeText = CreateText("SessionCode", onlineHostView.transform, "CODE —", 92f,
            new Vector2(960f, 130f), new Vector2(0f, 35f));
        onlineHostCodeHintText = CreateText("CodeHint", onlineHostView.transform, BuildCodeHintText(), 27f,
            new Vector2(900f, 55f), new Vector2(0f, -65f));
        onlineHostCopyButton = CreateCompactButton("BTN_CopyCode", onlineHostView.transform,
            "COPIER LE CODE", new Vector2(0f, -118f), new Vector2(320f, 46f), CopyOnlineHostCode);
        onlineHostCopyButton.delayOnClick = false;
        onlineHostCopyButton.interactable = false;
        onlineHostCancelButton = CreateButton("BTN_Cancel", onlineHostView.transform, "Annuler",
            new Vector2(0f, -190f), CancelOnlineOperation);
        SetVerticalNavigation(onlineHostCopyButton, onlineHostCancelButton, onlineHostCancelButton);
        SetVerticalNavigation(onlineHostCancelButton, onlineHostCopyButton, onlineHostCopyButton);
    }

    /// <summary>
    /// Join-by-code screen. Pressing the field opens the character editor, built here as a hidden
    /// overlay on the same screen.
    /// </summary>
    private void BuildJoinCodeView()
    {
        joinCodeView = CreateView("JoinCode");
        CreateText("Title", joinCodeView.transform, "REJOINDRE PAR CODE", 60f,
            new Vector2(940f, 100f), new Vector2(0f, 320f));
        joinCodeFieldButton = CreateButton("BTN_Code", joinCodeView.transform, "CODE",
            new Vector2(0f, 105f), BeginCodeEditing);
        joinCodeFieldLabel = joinCodeFieldButton.GetComponentInChildren<TextMeshProUGUI>(true);
        joinCodeHintText = CreateText("Hint", joinCodeView.transform,
            "4 à 12 lettres ou chiffres", 28f, new Vector2(920f, 55f), new Vector2(0f, 35f));
        joinCodeStartButton = CreateButton("BTN_JoinCodeStart", joinCodeView.transform, "Rejoindre",
            new Vector2(0f, -80f), RequestOnlineJoin);
        joinCodeBackButton = CreateButton("BTN_Back", joinCodeView.transform, "Retour",
            new Vector2(0f, -195f), ShowRoot);
        SetVerticalNavigation(joinCodeFieldButton, joinCodeBackButton, joinCodeStartButton);
        SetVerticalNavigation(joinCodeStartButton, joinCodeFieldButton, joinCodeBackButton);
        SetVerticalNavigation(joinCodeBackButton, joinCodeStartButton, joinCodeFieldButton);
        BuildJoinCodeEditor();
        RefreshCodeField();
    }

    /// <summary>
    /// Lays out the 32 key grid: row = i / 8, column = i % 8, at x = -350 + 100 * column and y =
    /// 126 - 58 * row. For example, i = 10 gives row 1, column 2, placed at (-150, 68).
    /// </summary>
    private void BuildJoinCodeEditor()
    {
        var editorRect = NetworkRuntimeMenus.CreateRect("CodeEditor", joinCodeView.transform);
        NetworkRuntimeMenus.Stretch(editorRect);
        joinCodeEditorRoot = editorRect.gameObject;
        joinCodeEditorLabel = CreateText("CodeValue", editorRect, "CODE —", 38f,
            new Vector2(900f, 50f), new Vector2(0f, 228f));
        joinCodeEditorHintText = CreateText("CodeHint", editorRect, "4 à 12 lettres ou chiffres", 22f,
            new Vector2(900f, 36f), new Vector2(0f, 187f));
        for (int i = 0; i < SessionCodeCharacterCount; i++)
        {
            char character = SessionCodeCharacters[i];
            int row = i / SessionCodeColumns;
            int column = i % SessionCodeColumns;
            // The loop-local character is captured per iteration, so each key appends its own
            // character when pressed.
            UIButton characterButton = CreateCompactButton("BTN_Code_" + character, editorRect,
                character.ToString(), new Vector2(-350f + column * 100f, 126f - row * 58f),
                new Vector2(82f, 50f), () => AppendCode(character.ToString()));
            characterButton.delayOnClick = false;
            joinCodeCharacterButtons[i] = characterButton;
        }
        joinCodeEraseButton = CreateCompactButton("BTN_CodeErase", editorRect, "EFFACER",
            new Vector2(-220f, -255f), new Vector2(190f, 58f), EraseCodeCharacter);
        joinCodeCancelButton = CreateCompactButton("BTN_CodeCancel", editorRect, "ANNULER",
            new Vector2(0f, -255f), new Vector2(190f, 58f), CancelCodeEditing);
        joinCodeSubmitButton = CreateCompactButton("BTN_CodeSubmit", editorRect, "REJOINDRE",
            new Vector2(220f, -255f), new Vector2(190f, 58f), SubmitCodeEditing);
        joinCodeEraseButton.delayOnClick = false;
        joinCodeCancelButton.delayOnClick = false;
        joinCodeSubmitButton.delayOnClick = false;
        var actions = new UIButton[] { joinCodeEraseButton, joinCodeCancelButton, joinCodeSubmitButton };
        // Left and right wrap inside each row. Row 0 goes up to an action button, and row 3 goes
        // down to the same action button.
        for (int i = 0; i < SessionCodeCharacterCount; i++)
        {
            int row = i / SessionCodeColumns;
            int column = i % SessionCodeColumns;
            // Maps 8 columns onto 3 actions with column * 3 / 8: columns 0 to 2 reach Erase, 3 to
            // 5 reach Cancel, and 6 and 7 reach Submit.
            Selectable up = actions[column * actions.Length / SessionCodeColumns];
            Selectable down = row == SessionCodeCharacterCount / SessionCodeColumns - 1
                ? up : joinCodeCharacterButtons[i + SessionCodeColumns];
            // Adding SessionCodeColumns - 1 before the modulo gives a wrapping left neighbour, so
            // column 0 of a row links to column 7 of the same row.
            Selectable left = joinCodeCharacterButtons[row * SessionCodeColumns + (column + SessionCodeColumns - 1) % SessionCodeColumns];
            Selectable right = joinCodeCharacterButtons[row * SessionCodeColumns + (column + 1) % SessionCodeColumns];
            SetNavigation(joinCodeCharacterButtons[i],
                row == 0 ? up : joinCodeCharacterButtons[i - SessionCodeColumns],
                down, left, right);
        }
        // 32 - 8 = 24, the first key of the bottom row.
        const int firstActionIndex = SessionCodeCharacterCount - SessionCodeColumns;
        for (int i = 0; i < actions.Length; i++)
        {
            // Each action is linked to key column i * 8 / 3, that is 0, 2 and 5. Up goes to that
            // column in the bottom row and Down to it in the top row, giving the grid a vertical
            // wrap through the actions.
            int index = i * SessionCodeColumns / actions.Length;
            SetNavigation(actions[i], joinCodeCharacterButtons[firstActionIndex + index],
                joinCodeCharacterButtons[index],
                actions[(i + actions.Length - 1) % actions.Length],
                actions[(i + 1) % actions.Length]);
        }
        // The editor stays hidden until BeginCodeEditing swaps it in for the normal field buttons.
        joinCodeEditorRoot.SetActive(false);
    }

    /// <summary>
    /// Host info screen with a start button and Back; Back goes through ShowDirectParent, so it
    /// returns to whichever root led here.
    /// </summary>
    private void BuildHostView()
    {
        hostView = CreateView("HostInfo");
        CreateText("Title", hostView.transform, "Héberger", 66f,
            new Vector2(880f, 100f), new Vector2(0f, 260f));
        hostInfoText = CreateText("HostInfo", hostView.transform, string.Empty, 40f,
            new Vector2(900f, 190f), new Vector2(0f, 95f));
        hostStartButton = CreateButton("BTN_HostStart", hostView.transform, "Héberger",
            new Vector2(0f, -100f), RequestHost);
        hostBackButton = CreateButton("BTN_Back", hostView.transform, "Retour",
            new Vector2(0f, -215f), ShowDirectParent);
        SetVerticalNavigation(hostStartButton, hostBackButton, hostBackButton);
        SetVerticalNavigation(hostBackButton, hostStartButton, hostStartButton);
        RefreshHostInfo();
    }

    /// <summary>
    /// IP join screen. The field button starts address editing, and the label is kept so
    /// RefreshJoinField can show the address with an editing caret.
    /// </summary>
    private void BuildJoinView()
    {
        joinView = CreateView("Join");
        CreateText("Title", joinView.transform, "Rejoindre", 66f,
            new Vector2(880f, 100f), new Vector2(0f, 260f));
        joinFieldButton = CreateButton("BTN_Address", joinView.transform, "IP[:port]",
            new Vector2(0f, 105f), BeginAddressEditing);
        joinFieldLabel = joinFieldButton.GetComponentInChildren<TextMeshProUGUI>(true);
        joinHintText = CreateText("Hint", joinView.transform,
            "Entrée pour valider, Échap ou B pour annuler", 28f,
            new Vector2(920f, 55f), new Vector2(0f, 35f));
        joinStartButton = CreateButton("BTN_JoinStart", joinView.transform, "Rejoindre",
            new Vector2(0f, -80f), RequestJoin);
        joinBackButton = CreateButton("BTN_Back", joinView.transform, "Retour",
            new Vector2(0f, -195f), ShowDirectParent);
        SetVerticalNavigation(joinFieldButton, joinBackButton, joinStartButton);
        SetVerticalNavigation(joinStartButton, joinFieldButton, joinBackButton);
        SetVerticalNavigation(joinBackButton, joinStartButton, joinFieldButton);
        RefreshJoinField();
    }

    /// <summary>
    /// Custom lobby layout: a cast grid on the left, six roster panels on the right, four steppers,
    /// and Ready and Cancel at the bottom right.
    /// </summary>
    private void BuildLobbyView()
    {
        lobbyView = CreateView("Lobby");
        CreateText("Title", lobbyView.transform, "PARTIE PERSONNALISÉE", 46f,
            new Vector2(1080f, 62f), new Vector2(0f, 352f));
        lobbyInfoText = CreateText("LobbyInfo", lobbyView.transform, "En attente  •  CODE —", 22f,
            new Vector2(1080f, 42f), new Vector2(0f, 306f));
        lobbyCastHeadingText = CreateText("CastHeading", lobbyView.transform, "PERSONNAGES", 24f,
            new Vector2(500f, 42f), new Vector2(-245f, 260f));
        lobbyRosterHeadingText = CreateText("RosterHeading", lobbyView.transform, "JOUEURS", 24f,
            new Vector2(450f, 42f), new Vector2(305f, 260f));
        lobbyWaitingText = CreateText("LobbyWaiting", lobbyView.transform, string.Empty, 26f,
            new Vector2(900f, 120f), new Vector2(0f, 60f));

        // The grid spans 510 units starting at x = -500. With 4 columns, spacing is 127.5, the
        // button width is min(150, 117.5) = 117.5, and the first centre is at x = -436.25. Rows
        // are 130 units apart starting at y = 180.
        float gridWidth = 510f;
        float spacing = gridWidth / CustomCastColumns;
        float buttonWidth = Mathf.Min(150f, spacing - 10f);
        for (int index = 0; index < CustomCastCount; index++)
        {
            int row = index / CustomCastColumns;
            int column = index % CustomCastColumns;
            Vector2 position = new Vector2(-500f + spacing * (column + 0.5f), 180f - row * 130f);
            LobbyCastButtons[index] = CreateCastButton(index, position, buttonWidth);
        }

        // Six seat panels stacked 48 units apart from y = 215. Each panel's Image is kept for team
        // tinting.
        for (int roster = 0; roster < lobbyRosterTexts.Length; roster++)
        {
            lobbyRosterTexts[roster] = CreatePanelText("RosterP" + (roster + 1),
                new Vector2(310f, 215f - roster * 48f), out lobbyRosterPanels[roster]);
            lobbyRosterPanelImages[roster] = lobbyRosterPanels[roster].GetComponent<Image>();
        }
        lobbyModeContractText = CreateText("ModeContract", lobbyView.transform,
            "MÊLÉE GÉNÉRALE, SANS ÉQUIPES  •  RÉGLAGES DU JEU DE BASE\n" +
            "SANS ASSISTANCE DE VISÉE  •  SANS MULTI-DISQUE\n" +
            "SANS MANCHE D'ÉCHAUFFEMENT", 15f,
            new Vector2(500f, 74f), new Vector2(-245f, -185f));
        CreateText("BotsPolicy", lobbyView.transform,
            "SI UN JOUEUR PART  —  À 2 : LA PARTIE SE FERME\n" +
            "DE 3 À 6 : UN BOT MOYEN REPREND SON PERSONNAGE,\n" +
            "ET S'IL NE RESTE QU'UN SEUL HUMAIN, LE MATCH SE TERMINE", 14f,
            new Vector2(500f, 62f), new Vector2(-245f, -258f));
        lobbyHintText = CreateText("LobbyHint", lobbyView.transform, string.Empty, 16f,
            new Vector2(500f, 48f), new Vector2(-245f, -330f));
        lobbyMapText = CreateText("MapValue", lobbyView.transform,
            "CARTE : ALÉATOIRE À CHAQUE MANCHE", 16f,
            new Vector2(450f, 30f), new Vector2(305f, -74f));
        // Team count, own team, score goal and hat steppers, 60 units apart vertically. The value
        // text shows the heading until RefreshCustomLobby rewrites it.
        CreateLobbyStepper("TeamCount", "ÉQUIPES", -120f,
            RequestPreviousTeamCount, RequestNextTeamCount,
            out lobbyTeamCountPreviousButton, out lobbyTeamCountText, out lobbyTeamCountNextButton);
        CreateLobbyStepper("Team", "MON ÉQUIPE", -180f,
            RequestPreviousTeamAssignment, RequestNextTeamAssignment,
            out lobbyTeamPreviousButton, out lobbyTeamText, out lobbyTeamNextButton);
        CreateLobbyStepper("Score", "OBJECTIF (KILLS)", -240f,
            RequestPreviousScoreGoal, RequestNextScoreGoal,
            out lobbyScorePreviousButton, out lobbyScoreText, out lobbyScoreNextButton);
        CreateLobbyStepper("Hat", "CHAPEAU", -300f,
            RequestPreviousHat, RequestNextHat,
            out lobbyHatPreviousButton, out lobbyHatText, out lobbyHatNextButton);
        lobbyReadyButton = CreateCompactButton("BTN_Ready", lobbyView.transform, "Prêt",
            new Vector2(180f, -360f), new Vector2(230f, 60f), RequestReadyToggle);
        lobbyReadyLabel = lobbyReadyButton.GetComponentInChildren<TextMeshProUGUI>(true);
        lobbyCancelButton = CreateCompactButton("BTN_Cancel", lobbyView.transform, "Annuler",
            new Vector2(430f, -360f), new Vector2(230f, 60f), CancelLobby);

        // First refresh puts the lobby into its unconfigured waiting state.
        RefreshCustomLobby();
    }

    /// <summary>
    /// The error screen has a single button, whose Up and Down both point back to itself.
    /// </summary>
    private void BuildErrorView()
    {
        errorView = CreateView("Error");
        errorTitleText = CreateText("Title", errorView.transform, ErrorTitle, 62f,
            new Vector2(940f, 100f), new Vector2(0f, 250f));
        errorText = CreateText("Message", errorView.transform, "La connexion réseau a échoué.", 36f,
            new Vector2(900f, 260f), new Vector2(0f, 70f));
        errorBackButton = CreateButton("BTN_Back", errorView.transform, "Retour",
            new Vector2(0f, -190f), ShowRoot);
        SetVerticalNavigation(errorBackButton, errorBackButton, errorBackButton);
    }

    /// <summary>
    /// Each screen is a rect stretched over the wrapper, so ApplyView can toggle one GameObject per
    /// screen.
    /// </summary>
    private GameObject CreateView(string name)
    {
        var rect = NetworkRuntimeMenus.CreateRect(name, runtimeWrapper);
        NetworkRuntimeMenus.Stretch(rect);
        return rect.gameObject;
    }

    /// <summary>
    /// Clones the template button, names and activates it, sizes it 620 by 92 at position, and
    /// routes clicks to action.
    /// </summary>
    private UIButton CreateButton(string name, Transform parent, string label,
        Vector2 position, Action action)
    {
        var go = UnityEngine.Object.Instantiate(buttonTemplate, parent, false);
        go.name = name;
        go.SetActive(true);
        NetworkRuntimeMenus.DisableLocalization(go);
        SetRect(go.GetComponent<RectTransform>(), new Vector2(620f, 92f), position);
        var button = go.GetComponent<UIButton>();
        // A fresh ButtonClickedEvent replaces the listeners copied from the template, so a click
        // runs only the given action.
        button.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        button.onClick.AddListener(() => action());
        go.GetComponentInChildren<TextMeshProUGUI>(true).text = label;
        return button;
    }

    /// <summary>
    /// Same as CreateButton, then resized and given a 24-point, single-line label.
    /// </summary>
    private UIButton CreateCompactButton(string name, Transform parent, string label,
        Vector2 position, Vector2 size, Action action)
    {
        UIButton button = CreateButton(name, parent, label, position, action);
        SetRect(button.GetComponent<RectTransform>(), size, position);
        TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>(true);
        text.fontSize = 24f;
        text.enableWordWrapping = false;
        return button;
    }

    /// <summary>
    /// Builds one cast tile: the name label at the bottom and a 72 by 72 portrait above centre,
    /// both stored by cast index for RefreshCustomLobby.
    /// </summary>
    private UIButton CreateCastButton(int castIndex, Vector2 position, float width)
    {
        int requestedCast = castIndex;
        UIButton button = CreateCompactButton("BTN_Cast" + castIndex, lobbyView.transform,
            "Perso " + (castIndex + 1), position, new Vector2(width, 118f),
            () => RequestCast(requestedCast));
        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        SetRect(label.rectTransform, new Vector2(width - 10f, 30f), new Vector2(0f, -42f));
        label.fontSize = 18f;
        label.enableWordWrapping = true;
        LobbyCastLabels[castIndex] = label;

        var portrait = NetworkRuntimeMenus.CreateRect("Portrait", button.transform);
        SetRect(portrait, new Vector2(72f, 72f), new Vector2(0f, 12f));
        Image image = portrait.gameObject.AddComponent<Image>();
        // The portrait stays disabled until a sprite is assigned, and raycastTarget is off so
        // clicks pass through to the button.
        image.enabled = false;
        image.preserveAspect = true;
        image.raycastTarget = false;
        LobbyCastSprites[castIndex] = image;
        return button;
    }

    /// <summary>
    /// Seat panel of 500 by 44 with a dark background and a left-aligned, non-wrapping label inset
    /// 12 units. The panel object is returned through out so it can be shown or hidden as a whole.
    /// </summary>
    private TextMeshProUGUI CreatePanelText(string name, Vector2 position,
        out GameObject panelObject)
    {
        var panel = NetworkRuntimeMenus.CreateRect(name, lobbyView.transform);
        panelObject = panel.gameObject;
        SetRect(panel, new Vector2(500f, 44f), position);
        Graphic background = panel.gameObject.AddComponent<Image>();
        background.color = new Color(0.08f, 0.11f, 0.14f, 0.95f);
        background.raycastTarget = false;

        TextMeshProUGUI text = CreateText("Label", panel, string.Empty, 16f,
            new Vector2(480f, 42f), Vector2.zero);
        text.alignment = TextAlignmentOptions.Left;
        text.margin = new Vector4(12f, 0f, 8f, 0f);
        text.enableWordWrapping = false;
        return text;
    }

    /// <summary>
    /// A stepper is a "&lt;" button at x = 105, a two-line value text centred at x = 305, and a
    /// "&gt;" button at x = 505, all on row y.
    /// </summary>
    private void CreateLobbyStepper(string name, string heading, float y, Action previousAction,
        Action nextAction, out UIButton previousButton, out TextMeshProUGUI valueText,
        out UIButton nextButton)
    {
        previousButton = CreateCompactButton("BTN_" + name + "Previous", lobbyView.transform,
            "<", new Vector2(105f, y), new Vector2(58f, 58f), previousAction);
        valueText = CreateText(name + "Value", lobbyView.transform, heading, 20f,
            new Vector2(330f, 64f), new Vector2(305f, y));
        nextButton = CreateCompactButton("BTN_" + name + "Next", lobbyView.transform,
            ">", new Vector2(505f, y), new Vector2(58f, 58f), nextAction);
    }

    /// <summary>
    /// Clones the text template and sets it centred, wrapping and non-raycast, so labels never
    /// intercept pointer input.
    /// </summary>
    private TextMeshProUGUI CreateText(string name, Transform parent, string value,
        float fontSize, Vector2 size, Vector2 position)
    {
        var go = UnityEngine.Object.Instantiate(textTemplate.gameObject, parent, false);
        go.name = name;
        go.SetActive(true);
        NetworkRuntimeMenus.DisableLocalization(go);
        SetRect(go.GetComponent<RectTransform>(), size, position);
        var text = go.GetComponent<TextMeshProUGUI>();
        text.text = value;
        text.fontSize = fontSize;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = true;
        text.raycastTarget = false;
        return text;
    }
    /// <summary>
    /// Anchors and pivot sit at the parent centre, so position is an offset from that centre.
    /// Rotation and scale are reset because the clones may carry the template's.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 size, Vector2 position)
    {
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
    }

    private static void SetVerticalNavigation(Selectable selectable, Selectable up,
        Selectable down)
    {
        SetNavigation(selectable, up, down, null, null);
    }

    /// <summary>
    /// Navigation is a struct, so it is copied, edited and assigned back; editing
    /// selectable.navigation in place would not stick.
    /// </summary>
    private static void SetNavigation(Selectable selectable, Selectable up, Selectable down,
        Selectable left, Selectable right)
    {
        Navigation navigation = selectable.navigation;
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = up;
        navigation.selectOnDown = down;
        navigation.selectOnLeft = left;
        navigation.selectOnRight = right;
        selectable.navigation = navigation;
    }

    /// <summary>
    /// Reads the installed cast count and passes it through ValiderLeNombreDeCast, which throws
    /// when the grid cannot represent it.
    /// </summary>
    private static int ResolveCustomCastCount()
    {
        return ValiderLeNombreDeCast(LireLeNombreDeCastInstalle());
    }

    /// <summary>
    /// A missing catalog, or one with no entries list, counts as 0 casts.
    /// </summary>
    private static int LireLeNombreDeCastInstalle()
    {
        Refonte.Hermes.HermesCastCatalog catalog = SolvedexRegistreDeContenu.Resoudre<Refonte.Hermes.HermesCastCatalog>(
            SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast,
            "Refonte/HermesCastCatalog");
        return catalog == null || catalog.entries == null ? 0 : catalog.entries.Count;
    }

    /// <summary>
    /// The highest index, count - 1, must be accepted by
    /// PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid; otherwise the count is rejected
    /// with an exception.
    /// </summary>
    private static int ValiderLeNombreDeCast(int count)
    {
        if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(count - 1))
            throw new InvalidOperationException("Installed cast catalog cannot be represented by the online lobby grid.");
        return count;
    }

    /// <summary>
    /// Reports whether any casts are installed. A zero count is returned without caching, so a
    /// later call reads the catalog again. A positive count is validated and cached for
    /// CustomCastCount.
    /// </summary>
    public static bool CatalogueDeCastInstalle()
    {
        if (customCastCountCache >= 0)
            return customCastCountCache > 0;

        int count = LireLeNombreDeCastInstalle();
        if (count == 0)
            return false;

        customCastCountCache = ValiderLeNombreDeCast(count);
        return true;
    }

    /// <summary>
    /// Names must match CustomCastCount exactly and none may be blank. Sprites may be null, but a
    /// non-null array must also match the count.
    /// </summary>
    private static bool ValidateCustomLobbyCatalog(string[] castNames, Sprite[] sprites,
        out string reason)
    {
        if (castNames == null || castNames.Length != CustomCastCount)
        {
            reason = "cast-count";
            return false;
        }
        if (sprites != null && sprites.Length != CustomCastCount)
        {
            reason = "sprite-count";
            return false;
        }
        for (int i = 0; i < castNames.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(castNames[i]))
            {
                reason = "cast-name-" + i;
                return false;
            }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Checks a snapshot in a fixed order and returns the first failure's reason. Seat geometry
    /// comes first, then per-seat indices, the local seat match, map and score, and finally the
    /// masks.
    /// </summary>
    private static bool ValidateCustomLobbySnapshot(int localSlot, int localCast, int localHat, int mapId,
        int scoreGoal, int readyMask, int botControlledMask, int teamCount, PlayableOnlineCustomGameSnapshot roster,
        bool localSelectionPending, out string reason)
    {
        if (roster == null)
        {
            reason = "roster";
            return false;
        }
        if (!PlayableOnlineCustomGameSnapshot.IsTeamCountWireValueValid(teamCount)
            || roster.TeamCount != teamCount)
        {
            reason = "team-count";
            return false;
        }
        // -1 means unassigned; 0 to 5 are seats. An assigned seat must also be occupied in the
        // roster.
        if (localSlot < -1 || localSlot >= 6)
        {
            reason = "local-slot";
            return false;
        }
        if (localSlot >= 0 && !roster.IsOccupied(localSlot))
        {
            reason = "local-slot-unoccupied";
            return false;
        }
        // Without a seat there can be no cast, so an unassigned local player must report -1.
        if (localSlot == -1 && localCast != -1)
        {
            reason = "unassigned-local-cast";
            return false;
        }
        if (!IsCastIndexValidOrUnselected(localCast))
        {
            reason = "cast-index";
            return false;
        }
        if (!IsHatIndexValid(localHat))
        {
            reason = "hat-index";
            return false;
        }
        // Every seat, occupied or not, must carry a cast of -1 or within range, a valid hat, and a
        // team assignment valid for this team count.
        for (int slot = 0; slot < 6; slot++)
        {
            if (!IsCastIndexValidOrUnselected(roster.GetCastIndex(slot))
                || !IsHatIndexValid(roster.GetHatIndex(slot))
                || !PlayableOnlineCustomGameSnapshot.IsTeamAssignmentValid(teamCount, roster.GetTeamAssignment(slot)))
            {
                reason = "roster-seat-" + slot;
                return false;
            }
        }
        // When no local selection is pending, the local cast and hat must equal the roster's
        // values for that seat. Pending selections may run ahead of the roster.
        if (!localSelectionPending && localSlot >= 0
            && (localCast != roster.GetCastIndex(localSlot) || localHat != roster.GetHatIndex(localSlot)))
        {
            reason = "local-seat-mismatch";
            return false;
        }
        if (!PlayableOnlineCustomGameSnapshot.IsMapIdValid(mapId))
        {
            reason = "map-id";
            return false;
        }
        if (scoreGoal < MinimumScoreGoal || scoreGoal > MaximumScoreGoal)
        {
            reason = "score-goal";
            return false;
        }
        // Ready bits must lie inside the occupied mask. With seats 0 to 2 occupied (0b000111), a
        // ready mask of 0b000101 passes and 0b001000 is rejected.
        if (readyMask < 0 || (readyMask & ~roster.OccupiedMask) != 0)
        {
            reason = "ready-mask";
            return false;
        }
        // Bot bits must also lie inside the occupied mask, must not overlap ready bits, and must
        // not include the local seat.
        if (botControlledMask < 0 || (botControlledMask & ~roster.OccupiedMask) != 0
            || (botControlledMask & readyMask) != 0
            || (localSlot >= 0 && (botControlledMask & (1 << localSlot)) != 0))
        {
            reason = "bot-mask";
            return false;
        }
        // A seat marked ready must have a cast chosen.
        for (int slot = 0; slot < 6; slot++)
        {
            if ((readyMask & (1 << slot)) != 0 && roster.GetCastIndex(slot) < 0)
            {
                reason = "ready-without-cast-" + slot;
                return false;
            }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Returns the last cast index in index's row, clamped for a short final row. With 4 columns
    /// and 10 casts, index 5 gives 7, and index 9 gives 11 clamped to 9.
    /// </summary>
    private static int LastIndexOfCastRow(int index)
    {
        int rowEnd = index - index % CustomCastColumns + CustomCastColumns - 1;
        return rowEnd < CustomCastCount ? rowEnd : CustomCastCount - 1;
    }

    /// <summary>
    /// -1 is accepted as "no selection", so this serves both for roster seats and for the local
    /// cast.
    /// </summary>
    private static bool IsCastIndexValidOrUnselected(int castIndex)
    {
        return castIndex >= -1
            && castIndex < CustomCastCount;
    }

    private static bool IsHatIndexValid(int hatIndex)
    {
        return hatIndex >= MinimumHatId && hatIndex <= MaximumHatId;
    }

    /// <summary>
    /// Shows or hides all seat-related widgets together. The own-team stepper additionally needs at
    /// least 2 teams.
    /// </summary>
    private void SetLobbySeatWidgetsVisible(bool visible)
    {
        for (int i = 0; i < LobbyCastButtons.Length; i++)
            if (LobbyCastButtons[i] != null)
                LobbyCastButtons[i].gameObject.SetActive(visible);
        for (int i = 0; i < lobbyRosterPanels.Length; i++)
            if (lobbyRosterPanels[i] != null)
                lobbyRosterPanels[i].SetActive(visible);
        SetTextActive(lobbyCastHeadingText, visible);
        SetTextActive(lobbyRosterHeadingText, visible);
        SetTextActive(lobbyMapText, visible);
        SetTextActive(lobbyTeamCountText, visible);
        bool teamsVisible = visible && customLobbyTeamCount >= 2;
        SetTextActive(lobbyTeamText, teamsVisible);
        SetTextActive(lobbyScoreText, visible);
        SetTextActive(lobbyHatText, visible);
        SetButtonActive(lobbyTeamCountPreviousButton, visible);
        SetButtonActive(lobbyTeamCountNextButton, visible);
        SetButtonActive(lobbyTeamPreviousButton, teamsVisible);
        SetButtonActive(lobbyTeamNextButton, teamsVisible);
        SetButtonActive(lobbyScorePreviousButton, visible);
        SetButtonActive(lobbyScoreNextButton, visible);
        SetButtonActive(lobbyHatPreviousButton, visible);
        SetButtonActive(lobbyHatNextButton, visible);
        SetButtonActive(lobbyReadyButton, visible);
    }

    private static void SetTextActive(TextMeshProUGUI text, bool active)
    {
        if (text != null) text.gameObject.SetActive(active);
    }

    private static void SetButtonActive(UIButton button, bool active)
    {
        if (button != null) button.gameObject.SetActive(active);
    }

    /// <summary>
    /// Rebuilds the whole lobby from stored state: header, cast tiles, roster panels, steppers,
    /// Ready label, hint, navigation and, if needed, focus.
    /// </summary>
    private void RefreshCustomLobby()
    {
        // Returns early before Build has created the lobby, since ConfigureCustomLobby and
        // UpdateLobby may be called first.
        if (lobbyInfoText == null) return;
        // hasLocalSeat is true when the lobby is unconfigured or no seat is assigned, and in that
        // case the seat widgets are hidden and the waiting text is shown.
        bool hasLocalSeat = !customLobbyConfigured || customLobbyLocalSlot < 0;
        int localSlot = customLobbyConfigured ? customLobbyLocalSlot : lobbySlot;
        string localSeat = localSlot < 0 || localSlot >= 6 ? null : "P" + (localSlot + 1);
        // Header such as "En attente  •  P2  •  CODE X": the seat part is omitted when the slot is
        // out of 0 to 5, and the code uses TextMeshPro size and bold tags.
        lobbyInfoText.text = lobbyStatus +
            (localSeat == null ? string.Empty : "  •  " + localSeat) +
            "  •  CODE <size=32><b>" + lobbyCode + "</b></size>";
        SetLobbySeatWidgetsVisible(!hasLocalSeat);
        if (lobbyWaitingText != null)
        {
            lobbyWaitingText.gameObject.SetActive(hasLocalSeat);
            if (hasLocalSeat)
                lobbyWaitingText.text = "Connexion à la partie…\nVotre place est en cours d'attribution.";
        }
        // Edits need a configured lobby and a local slot whose bit is set in the occupied mask.
        bool localSeatOccupied = customLobbyConfigured
            && customLobbyLocalSlot >= 0
            && customLobbyLocalSlot < 6
            && (customLobbyOccupiedMask & (1 << customLobbyLocalSlot)) != 0;
        bool characterEditsActive = localSeatOccupied && !customLobbyEditsLocked;
        // Tiles are live only for an occupied local seat that is not locked. The chosen cast is
        // shown gold, bold and scaled by 1.04; unconfigured tiles show "Perso n" with no portrait.
        for (int index = 0; index < CustomCastCount; index++)
        {
            UIButton cast = LobbyCastButtons[index];
            cast.interactable = characterEditsActive;
            string castName = customLobbyConfigured ? customCastNames[index] : "Perso " + (index + 1);
            LobbyCastLabels[index].text = castName;
            bool selected = localSeatOccupied && customLobbyLocalCast == index;
            LobbyCastLabels[index].color = selected ? new Color(1f, 0.84f, 0.28f) : Color.white;
            LobbyCastLabels[index].fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            cast.transform.localScale = selected ? Vector3.one * 1.04f : Vector3.one;
            Sprite sprite = customLobbyConfigured ? customCastSprites[index] : null;
            LobbyCastSprites[index].sprite = sprite;
            LobbyCastSprites[index].enabled = sprite != null;
        }

        // Team tints apply only to occupied seats with 2 or more teams and a ColorManager
        // instance. The panel moves 30% toward the team colour and keeps 0.95 alpha.
        bool teamsEnabled = customLobbyTeamCount >= 2;
        for (int slot = 0; slot < lobbyRosterTexts.Length; slot++)
        {
            bool occupied = (customLobbyOccupiedMask & (1 << slot)) != 0;
            bool botControlled = (customLobbyBotMask & (1 << slot)) != 0;
            lobbyRosterTexts[slot].text = FormatRoster(slot, occupied, botControlled,
                customLobbyCasts[slot], customLobbyHats[slot], customLobbyTeams[slot]);
            if (lobbyRosterPanelImages[slot] != null)
            {
                Color slotPanel = new Color(0.08f, 0.11f, 0.14f, 0.95f);
                if (occupied && teamsEnabled && Singleton<ColorManager>.InstanceExists)
                {
                    slotPanel = Color.Lerp(slotPanel,
                        Singleton<ColorManager>.Instance.GetTeamColor(customLobbyTeams[slot]),
                        0.30f);
                    slotPanel.a = 0.95f;
                }
                lobbyRosterPanelImages[slot].color = slotPanel;
            }
        }
        lobbyMapText.text = "CARTE : ALÉATOIRE À CHAQUE MANCHE";
        // The mode description switches between free-for-all and team survival; only the team
        // variant includes the team count.
        lobbyModeContractText.text = teamsEnabled
            ? customLobbyTeamCount + " ÉQUIPES  •  SURVIE  •  RÉGLAGES DU JEU DE BASE\n" +
              "SANS ASSISTANCE DE VISÉE  •  SANS MULTI-DISQUE\n" +
              "SANS MANCHE D'ÉCHAUFFEMENT"
            : "MÊLÉE GÉNÉRALE, SANS ÉQUIPES  •  RÉGLAGES DU JEU DE BASE\n" +
              "SANS ASSISTANCE DE VISÉE  •  SANS MULTI-DISQUE\n" +
              "SANS MANCHE D'ÉCHAUFFEMENT";
        // Non-owners see the "— HÔTE" suffix. A team count of 0 is shown as SOLO.
        lobbyTeamCountText.text = (customLobbySettingsOwner
            ? "ÉQUIPES"
            : "ÉQUIPES — HÔTE") + "\n" +
            (customLobbyTeamCount == 0
                ? "SOLO"
                : customLobbyTeamCount.ToString());
        // With no occupied local seat, ownTeam is 0, which shows a dash like a team below 1.
        int ownTeam = localSeatOccupied ? customLobbyTeams[customLobbyLocalSlot] : 0;
        lobbyTeamText.text = "MON ÉQUIPE\n" +
            (teamsEnabled && ownTeam >= 1 ? "ÉQUIPE " + ownTeam : "—");
        // Sets the team stepper's visibility again with the same condition as
        // SetLobbySeatWidgetsVisible, since !hasLocalSeat equals the visible argument passed
        // above.
        SetTextActive(lobbyTeamText, !hasLocalSeat && teamsEnabled);
        SetButtonActive(lobbyTeamPreviousButton, !hasLocalSeat && teamsEnabled);
        SetButtonActive(lobbyTeamNextButton, !hasLocalSeat && teamsEnabled);
        // The score unit label depends on the mode, and the non-owner suffix is added. An unknown
        // goal (0) shows a dash.
        lobbyScoreText.text = (customLobbySettingsOwner
            ? (teamsEnabled ? "OBJECTIF (MANCHES)" : "OBJECTIF (KILLS)")
            : (teamsEnabled ? "OBJECTIF (MANCHES) — HÔTE" : "OBJECTIF (KILLS) — HÔTE")) + "\n" +
            (customLobbyScoreGoal == UnknownScoreGoal ? "—" : customLobbyScoreGoal.ToString());
        lobbyHatText.text = "CHAPEAU\n" + FormatHat(customLobbyLocalHat);
        // Shared settings (team count and score) need ownership; per-seat choices (cast, hat, own
        // team) need an occupied local seat. Both are blocked while edits are locked.
        bool sessionControlsActive = customLobbyConfigured
            && customLobbySettingsOwner
            && !customLobbyEditsLocked;
        lobbyTeamCountPreviousButton.interactable = sessionControlsActive;
        lobbyTeamCountNextButton.interactable = sessionControlsActive;
        lobbyTeamPreviousButton.interactable = characterEditsActive && teamsEnabled;
        lobbyTeamNextButton.interactable = characterEditsActive && teamsEnabled;
        lobbyScorePreviousButton.interactable = sessionControlsActive;
        lobbyScoreNextButton.interactable = sessionControlsActive;
        lobbyHatPreviousButton.interactable = characterEditsActive;
        lobbyHatNextButton.interactable = characterEditsActive;
        bool localHasCast = localSeatOccupied && customLobbyLocalCast >= 0;
        // Ready stays clickable while locked as long as a cast is chosen, so a ready player can
        // still toggle.
        lobbyReadyButton.interactable = localHasCast;
        bool localReady = localSeatOccupied
            && (customLobbyReadyMask & (1 << customLobbyLocalSlot)) != 0;
        // Launch when IsLocalLaunchOrder holds; otherwise a ready player sees "Pas prêt" when
        // locked or "Modifier" when not; an unready player sees "Prêt".
        lobbyReadyLabel.text = IsLocalLaunchOrder(localReady)
            ? "Lancer la partie"
            : localReady
                ? customLobbyEditsLocked ? "Pas prêt" : "Modifier"
                : "Prêt";
        // Navigation is rebuilt after every interactable flag is set, because its fallbacks read
        // those flags.
        RefreshLobbyHint(localSeatOccupied, localHasCast, localReady);
        RefreshCustomLobbyNavigation();
        // If the focused object vanished, went inactive or became non-interactable after this
        // refresh, focus falls back to SelectCurrentView's choice.
        if (lobbyView.activeInHierarchy
            && Singleton<UIManager>.Instance.eventSystem != null)
        {
            GameObject selected = Singleton<UIManager>.Instance.eventSystem.currentSelectedGameObject;
            Selectable selectable = selected == null ? null : selected.GetComponent<Selectable>();
            if (selected == null || !selected.activeInHierarchy
                || selectable == null || !selectable.interactable)
                SelectCurrentView();
        }
    }

    /// <summary>
    /// The first matching case wins: no seat or locked gives an empty hint, then the launch
    /// message, then "pick a cast", then unfilled teams, then waiting, then "declare ready".
    /// </summary>
    private void RefreshLobbyHint(bool hasLocalSeat, bool localHasCast, bool localReady)
    {
        if (lobbyHintText == null) return;
        string hint;
        if (!hasLocalSeat || customLobbyEditsLocked)
            hint = string.Empty;
        else if (customLobbyLaunchAvailable)
            hint = OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(customLobbyLocalSlot)
                ? "Tout le monde est prêt : à vous de lancer la partie."
                : "Tout le monde est prêt. En attente du lancement par l'hôte (P" +
                  1 + ").";
        else if (!localHasCast)
            hint = "Choisissez un personnage pour pouvoir vous déclarer prêt.";
        else if (customLobbyTeamCount >= 2
                 && customLobbyPopulatedTeamCount < customLobbyTeamCount)
            hint = "Chaque équipe doit avoir au moins un joueur (" +
                   customLobbyPopulatedTeamCount + "/" + customLobbyTeamCount + " équipes remplies).";
        else if (localReady)
            hint = "En attente des autres joueurs.";
        else
            hint = "Déclarez-vous prêt quand votre personnage vous convient.";
        lobbyHintText.text = hint;
    }

    /// <summary>
    /// Builds a two-line seat label, for example "P2  •  VOUS  •  ÉQUIPE 1  •  name" followed by
    /// "Chapeau : Aucun  •  READY". The state part prefers bot, then ready, then not-ready for an
    /// occupied seat, and a dash for a free one.
    /// </summary>
    private string FormatRoster(int slot, bool occupied, bool botControlled, int castIndex, int hatIndex, int team)
    {
        bool local = customLobbyLocalSlot == slot;
        bool ready = (customLobbyReadyMask & (1 << slot)) != 0;
        // A free seat reads "Place libre". An occupied seat without a cast, or any seat while
        // unconfigured, reads as selection in progress.
        string castName = !occupied
            ? "Place libre"
            : customLobbyConfigured && castIndex >= 0
                ? customCastNames[castIndex]
                : "Sélection en cours";
        // The hat is only shown once the seat has a cast.
        string hatName = !occupied || castIndex < 0 ? "—" : FormatHat(hatIndex);
        string teamLabel = string.Empty;
        if (occupied && customLobbyTeamCount >= 2 && team >= 1)
        {
            teamLabel = "  •  ÉQUIPE " + team;
            if (Singleton<ColorManager>.InstanceExists)
            {
                // With a ColorManager present, the team label is wrapped in a TextMeshPro colour
                // tag built from the team colour's RGB hex.
                string colorHex = ColorUtility.ToHtmlStringRGB(
                    Singleton<ColorManager>.Instance.GetTeamColor(team));
                teamLabel = "  •  <color=#" + colorHex + ">ÉQUIPE " + team + "</color>";
            }
        }
        string botLabel = botControlled ? "  •  BOT MOYEN" : string.Empty;
        return "P" + (slot + 1) + (local ? "  •  VOUS" : string.Empty) + teamLabel + botLabel + "  •  " + castName +
               "\nChapeau : " + hatName + "  •  " + (botControlled ? "<color=#E6BB68>BOT ACTIF</color>" : ready ? "<color=#75E49A>READY</color>" : occupied ? "PAS PRÊT" : "—");
    }

    /// <summary>
    /// 0 reads as no hat. An id with no HatType member reads as "N° id", and any other id gives its
    /// enum name split into words.
    /// </summary>
    private static string FormatHat(int hatIndex)
    {
        if (hatIndex == 0)
            return "Aucun";
        if (!Enum.IsDefined(typeof(HatType), hatIndex))
            return "N° " + hatIndex;
        return HumanizeEnumName(((HatType)hatIndex).ToString());
    }

    /// <summary>
    /// Inserts a space before each capital that follows a non-capital. A name like "TopHat" gives
    /// "Top Hat", while a run of capitals such as "UFOHat" stays "UFOHat".
    /// </summary>
    private static string HumanizeEnumName(string name)
    {
        System.Text.StringBuilder text = new System.Text.StringBuilder(name.Length + 6);
        for (int index = 0; index < name.Length; index++)
        {
            char character = name[index];
            if (index > 0 && char.IsUpper(character) && !char.IsUpper(name[index - 1]))
                text.Append(' ');
            text.Append(character);
        }
        return text.ToString();
    }

    /// <summary>
    /// Rebuilds explicit navigation for the whole lobby. Each link falls back along a chain of
    /// steppers to the next interactable one, so input moves past disabled controls.
    /// </summary>
    private void RefreshCustomLobbyNavigation()
    {
        if (lobbyCancelButton == null) return;
        // When locked, only Ready and Cancel link to each other. Cancel points back to itself if
        // Ready is not interactable.
        if (customLobbyEditsLocked)
        {
            Selectable re = lobbyReadyButton.interactable
                ? lobbyReadyButton
                : lobbyCancelButton;
            SetNavigation(lobbyReadyButton, lobbyCancelButton, lobbyCancelButton,
                lobbyCancelButton, lobbyCancelButton);
            SetNavigation(lobbyCancelButton, re, re, re, re);
            return;
        }
        Selectable firstAction = lobbyReadyButton.interactable ? lobbyReadyButton : lobbyCancelButton;
        for (int index = 0; index < CustomCastCount; index++)
        {
            int column = index % CustomCastColumns;
            bool firstRow = index < CustomCastColumns;
            // A tile counts as bottom row either in the last grid row or when no tile sits below
            // it. With 4 columns and 10 casts, index 6 is in row 1, but 6 + 4 >= 10 makes it a
            // bottom tile.
            bool lastRow = index / CustomCastColumns == CustomCastRows - 1
                           || index + CustomCastColumns >= CustomCastCount;
            // Left wraps within the row through LastIndexOfCastRow.
            Selectable left = column == 0
                ? LobbyCastButtons[LastIndexOfCastRow(index)]
                : LobbyCastButtons[index - 1];
            // From the right edge, the top row prefers the team-count stepper; every row then
            // falls back to the own-team, score and hat steppers in that order.
            Selectable right = column < CustomCastColumns - 1 && index + 1 < CustomCastCount
                ? LobbyCastButtons[index + 1]
                : (firstRow && lobbyTeamCountPreviousButton.interactable
                    ? lobbyTeamCountPreviousButton
                    : lobbyTeamPreviousButton.interactable
                        ? lobbyTeamPreviousButton
                        : lobbyScorePreviousButton.interactable
                            ? lobbyScorePreviousButton
                            : lobbyHatPreviousButton);
            Selectable up = firstRow ? lobbyCancelButton : LobbyCastButtons[index - CustomCastColumns];
            Selectable down = lastRow ? firstAction : LobbyCastButtons[index + CustomCastColumns];
            SetNavigation(LobbyCastButtons[index], up, down, left, right);
        }

        // Anchor tiles for the stepper links. With 4 columns and 10 casts: end of row 0 is 3,
        // start of row 1 is 4, end of row 1 is 7, start of the last row is 8, and the last tile is
        // 9. Math.Min keeps them in range for small catalogs.
        int firstRowIndex = Math.Min(CustomCastColumns - 1, CustomCastCount - 1);
        int secondRowIndex = Math.Min(CustomCastColumns, CustomCastCount - 1);
        int secondRowSettingsIndex = Math.Min(CustomCastColumns * 2 - 1, CustomCastCount - 1);
        int firstActionIndex = (CustomCastRows - 1) * CustomCastColumns;
        int lastRowIndex = CustomCastCount - 1;
        // Where the team-count stepper moves down to: own team if live, else score, else hat.
        Selectable teamsParameterUp = lobbyTeamPreviousButton.interactable
            ? lobbyTeamPreviousButton
            : lobbyScorePreviousButton.interactable
            ? lobbyScorePreviousButton
            : lobbyHatPreviousButton;
        Selectable teamsParameterDown = lobbyTeamNextButton.interactable
            ? lobbyTeamNextButton
            : lobbyScoreNextButton.interactable
            ? lobbyScoreNextButton
            : lobbyHatNextButton;
        // The team-count "<" goes left to the end of row 1 and right to ">"; its ">" goes left to
        // "<" and right to the start of row 1.
        SetNavigation(lobbyTeamCountPreviousButton, LobbyCastButtons[firstRowIndex],
            teamsParameterUp, LobbyCastButtons[secondRowSettingsIndex], lobbyTeamCountNextButton);
        SetNavigation(lobbyTeamCountNextButton, LobbyCastButtons[firstRowIndex], teamsParameterDown,
            lobbyTeamCountPreviousButton, LobbyCastButtons[secondRowIndex]);
        Selectable teamCountUp = lobbyTeamCountPreviousButton.interactable
            ? lobbyTeamCountPreviousButton
            : LobbyCastButtons[firstRowIndex];
        Selectable teamCountDown = lobbyTeamCountNextButton.interactable
            ? lobbyTeamCountNextButton
            : LobbyCastButtons[firstRowIndex];
        Selectable scoreUp = lobbyScorePreviousButton.interactable ? lobbyScorePreviousButton : lobbyHatPreviousButton;
        Selectable scoreDown = lobbyScoreNextButton.interactable ? lobbyScoreNextButton : lobbyHatNextButton;
        // The own-team stepper goes up to team count when live, otherwise to the end of row 0, and
        // down to score when live, otherwise to hat.
        SetNavigation(lobbyTeamPreviousButton, teamCountUp, scoreUp,
            LobbyCastButtons[secondRowSettingsIndex], lobbyTeamNextButton);
        SetNavigation(lobbyTeamNextButton, teamCountDown, scoreDown,
            lobbyTeamPreviousButton, LobbyCastButtons[secondRowIndex]);
        Selectable bottomScoreBefore = lobbyTeamPreviousButton.interactable
            ? lobbyTeamPreviousButton
            : lobbyTeamCountPreviousButton.interactable
            ? lobbyTeamCountPreviousButton
            : LobbyCastButtons[firstRowIndex];
        Selectable bottomScoreAfter = lobbyTeamNextButton.interactable
            ? lobbyTeamNextButton
            : lobbyTeamCountNextButton.interactable
            ? lobbyTeamCountNextButton
            : LobbyCastButtons[firstRowIndex];
        Selectable hatUp = lobbyHatPreviousButton.interactable ? lobbyHatPreviousButton : lobbyCancelButton;
        Selectable hatDown = lobbyHatNextButton.interactable ? lobbyHatNextButton : lobbyCancelButton;
        // Sideways from the score stepper, a non-interactable cast tile is skipped in favour of
        // the other score button.
        Selectable secondScoreRight = LobbyCastButtons[secondRowSettingsIndex].interactable
            ? LobbyCastButtons[secondRowSettingsIndex]
            : lobbyScoreNextButton;
        Selectable secondScoreLeft = LobbyCastButtons[secondRowIndex].interactable
            ? LobbyCastButtons[secondRowIndex]
            : lobbyScorePreviousButton;
        SetNavigation(lobbyScorePreviousButton, bottomScoreBefore, hatUp,
            secondScoreRight, lobbyScoreNextButton);
        SetNavigation(lobbyScoreNextButton, bottomScoreAfter, hatDown,
            lobbyScorePreviousButton, secondScoreLeft);
        // The hat stepper moves up along score, own team and team count, ending at the end of row
        // 0.
        Selectable hatBeforeAction = lobbyScorePreviousButton.interactable
            ? lobbyScorePreviousButton
            : lobbyTeamPreviousButton.interactable
            ? lobbyTeamPreviousButton
            : lobbyTeamCountPreviousButton.interactable
            ? lobbyTeamCountPreviousButton
            : LobbyCastButtons[firstRowIndex];
        Selectable hatAfterAction = lobbyScoreNextButton.interactable
            ? lobbyScoreNextButton
            : lobbyTeamNextButton.interactable
            ? lobbyTeamNextButton
            : lobbyTeamCountNextButton.interactable
            ? lobbyTeamCountNextButton
            : LobbyCastButtons[firstRowIndex];
        // The hat "<" goes down to Ready or Cancel and left to the last tile. The hat ">" goes
        // down to Cancel and right to the first tile of the last row.
        SetNavigation(lobbyHatPreviousButton, hatBeforeAction, firstAction,
            LobbyCastButtons[lastRowIndex], lobbyHatNextButton);
        SetNavigation(lobbyHatNextButton, hatAfterAction, lobbyCancelButton,
            lobbyHatPreviousButton, LobbyCastButtons[firstActionIndex]);
        // Ready goes up to the hat "<", and down and right to Cancel.
        SetNavigation(lobbyReadyButton, lobbyHatPreviousButton, lobbyCancelButton,
            LobbyCastButtons[firstActionIndex], lobbyCancelButton);
        Selectable parametersUp = lobbyHatNextButton.interactable
            ? lobbyHatNextButton
            : lobbyScoreNextButton.interactable
            ? lobbyScoreNextButton
            : lobbyCancelButton;
        Selectable parametersDown = lobbyReadyButton.interactable
            ? lobbyReadyButton
            : LobbyCastButtons[lastRowIndex].interactable
            ? LobbyCastButtons[lastRowIndex]
            : lobbyCancelButton;
        Selectable cancelLeft = LobbyCastButtons[0].interactable
            ? LobbyCastButtons[0]
            : lobbyScorePreviousButton.interactable
            ? lobbyScorePreviousButton
            : lobbyCancelButton;
        // Cancel goes up to the hat or score ">" when live, down and right to the first tile or
        // the score "<" when live, and left to Ready or the last tile. It falls back to itself
        // when none is live.
        SetNavigation(lobbyCancelButton, parametersUp, cancelLeft, parametersDown, cancelLeft);
    }

    /// <summary>
    /// The guard mirrors the tile interactable state: configured, unlocked, local seat 0 to 5, and
    /// an index inside the catalog.
    /// </summary>
    private void RequestCast(int castIndex)
    {
        if (!customLobbyConfigured || customLobbyEditsLocked || customLobbyLocalSlot < 0 || customLobbyLocalSlot >= 6
            || castIndex < 0 || castIndex >= CustomCastCount)
            return;
        CastRequested?.Invoke(castIndex);
    }

    private void RequestPreviousHat()
    {
        RequestHatDirection(-1);
    }

    private void RequestNextHat()
    {
        RequestHatDirection(1);
    }

    /// <summary>
    /// Hat changes need a configured, unlocked lobby with a local seat, and only a step of ±1 is
    /// passed on.
    /// </summary>
    private void RequestHatDirection(int direction)
    {
        if (!customLobbyConfigured || customLobbyEditsLocked || customLobbyLocalSlot < 0
            || customLobbyLocalSlot >= 6 || (direction != -1 && direction != 1))
            return;
        HatDirectionRequested?.Invoke(direction);
    }

    private void RequestPreviousScoreGoal()
    {
        RequestScoreGoalDirection(-1);
    }

    private void RequestNextScoreGoal()
    {
        RequestScoreGoalDirection(1);
    }

    private void RequestPreviousTeamCount()
    {
        RequestTeamCountDirection(-1);
    }

    private void RequestNextTeamCount()
    {
        RequestTeamCountDirection(1);
    }

    /// <summary>
    /// Team count is a shared setting, so only the unlocked settings owner may request it.
    /// </summary>
    private void RequestTeamCountDirection(int direction)
    {
        if (!customLobbyConfigured || customLobbyEditsLocked || !customLobbySettingsOwner
            || (direction != -1 && direction != 1))
            return;
        TeamCountDirectionRequested?.Invoke(direction);
    }

    private void RequestPreviousTeamAssignment()
    {
        RequestTeamAssignmentDirection(-1);
    }

    private void RequestNextTeamAssignment()
    {
        RequestTeamAssignmentDirection(1);
    }

    /// <summary>
    /// The own-team step needs a local seat and at least 2 teams, matching the stepper's visible
    /// and interactable conditions.
    /// </summary>
    private void RequestTeamAssignmentDirection(int direction)
    {
        if (!customLobbyConfigured || customLobbyEditsLocked || customLobbyLocalSlot < 0
            || customLobbyLocalSlot >= 6 || customLobbyTeamCount < 2
            || (direction != -1 && direction != 1))
            return;
        TeamAssignmentDirectionRequested?.Invoke(direction);
    }

    /// <summary>
    /// Score goal is a shared setting with the same owner-only guard as team count.
    /// </summary>
    private void RequestScoreGoalDirection(int direction)
    {
        if (!customLobbyConfigured || customLobbyEditsLocked || !customLobbySettingsOwner
            || (direction != -1 && direction != 1))
            return;
        ScoreGoalDirectionRequested?.Invoke(direction);
    }

    /// <summary>
    /// True when the local player is ready, the roster is launchable, the lobby is unlocked and the
    /// policy grants this slot launch authority. The Ready button then reads as a launch order.
    /// </summary>
    private bool IsLocalLaunchOrder(bool localReady)
    {
        return localReady
            && customLobbyLaunchAvailable
            && !customLobbyEditsLocked
            && OnlineLobbyLaunchPolicy.IsLaunchAuthoritySlot(customLobbyLocalSlot);
    }

    /// <summary>
    /// The edits lock is not checked, so a locked, ready player can still toggle. A chosen cast
    /// within the catalog is required.
    /// </summary>
    private void RequestReadyToggle()
    {
        if (!customLobbyConfigured || customLobbyLocalSlot < 0 || customLobbyLocalSlot >= 6
            || customLobbyLocalCast < 0 || customLobbyLocalCast >= CustomCastCount)
            return;
        ReadyToggleRequested?.Invoke();
    }

    private void ShowHostInfo()
    {
        SetView(View.HostInfo);
    }

    private void ShowDirectRoot()
    {
        SetView(View.DirectRoot);
    }

    /// <summary>
    /// HostInfo and Join are reached from DirectRoot when online matches are available and from
    /// Root otherwise; Back returns to the same place.
    /// </summary>
    private void ShowDirectParent()
    {
        SetView(OnlineMatchesAvailable ? View.DirectRoot : View.Root);
    }

    private void ShowJoin()
    {
        SetView(View.Join);
    }

    private void ShowJoinCode()
    {
        SetView(View.JoinCode);
    }

    private void RequestOnlineHost()
    {
        // Ignored while online matches are unavailable, even if the online root button were still
        // reachable.
        if (OnlineMatchesAvailable) OnlineHostRequested?.Invoke();
    }

    /// <summary>
    /// The normalised code replaces joinCode before the event, so the field shows what was actually
    /// sent.
    /// </summary>
    private void RequestOnlineJoin()
    {
        string normalized;
        if (!TryNormalizeJoinCode(out normalized)) return;
        joinCode = normalized;
        RefreshCodeField();
        OnlineJoinRequested?.Invoke(normalized);
    }

    /// <summary>
    /// On failure the error goes to the editor hint while the grid is open; otherwise it goes to
    /// the screen hint and focus moves to the code field.
    /// </summary>
    private bool TryNormalizeJoinCode(out string normalized)
    {
        if (SolvedexOnlineServicePrimitives.TryNormalizeSessionCode(joinCode, out normalized)) return true;
        string message = "Code invalide : utilisez 4 à 12 lettres ou chiffres.";
        if (editingCode) joinCodeEditorHintText.text = message;
        else
        {
            joinCodeHintText.text = message;
            Singleton<UIManager>.Instance.SetSelectedGameObject(joinCodeFieldButton.gameObject);
        }
        return false;
    }

    private void RequestHost()
    {
        HostRequested?.Invoke();
    }

    /// <summary>
    /// Only emptiness after trimming is checked here; the characters are already limited by
    /// SanitizeAddress. An empty field refocuses the address button with a prompt.
    /// </summary>
    private void RequestJoin()
    {
        string address = joinAddress.Trim();
        if (address.Length == 0)
        {
            joinHintText.text = "Saisissez une adresse IP, avec un port optionnel.";
            Singleton<UIManager>.Instance.SetSelectedGameObject(joinFieldButton.gameObject);
            return;
        }
        JoinRequested?.Invoke(address);
    }

    /// <summary>
    /// Raises CancelRequested before leaving, so the owner can tear down the session while the menu
    /// returns to Root.
    /// </summary>
    private void CancelLobby()
    {
        CancelRequested?.Invoke();
        ShowRoot();
    }

    private void CancelOnlineOperation()
    {
        CancelRequested?.Invoke();
        ShowRoot();
    }

    private void RefreshHostInfo()
    {
        if (hostInfoText == null) return;
        // Three lines: local IP, port, and session code, with a dash for each unknown value.
        hostInfoText.text = "IP locale : " + hostIp + "\nPort : " + (hostPort <= 0 ? "—" : hostPort.ToString()) + "\nCode : " + sessionCode;
    }
    /// <summary>
    /// The only path for changing screens. Leaving the Join or JoinCode screen ends its editing
    /// mode without restoring text. Focus moves only if the menu is active.
    /// </summary>
    private void SetView(View view)
    {
        if (editingAddress && view != View.Join) EndAddressEditing(false);
        if (editingCode && view != View.JoinCode) EndCodeEditing(false);
        CurrentView = view;
        ApplyView(gameObject.activeInHierarchy);
    }

    /// <summary>
    /// Exactly one screen object is active per view, and Root chooses between the two root layouts.
    /// </summary>
    private void ApplyView(bool select)
    {
        rootView.SetActive(CurrentView == View.Root && !OnlineMatchesAvailable);
        onlineRootView.SetActive(CurrentView == View.Root && OnlineMatchesAvailable);
        directRootView.SetActive(CurrentView == View.DirectRoot);
        onlineHostView.SetActive(CurrentView == View.OnlineHost);
        joinCodeView.SetActive(CurrentView == View.JoinCode);
        hostView.SetActive(CurrentView == View.HostInfo);
        joinView.SetActive(CurrentView == View.Join);
        lobbyView.SetActive(CurrentView == View.Lobby);
        errorView.SetActive(CurrentView == View.Error);
        if (select) SelectCurrentView();
    }

    /// <summary>
    /// Picks the default focus per screen. The lobby prefers Ready or Cancel when locked, then the
    /// chosen cast tile or tile 0 when a seat is held, and Cancel otherwise.
    /// </summary>
    private void SelectCurrentView()
    {
        GameObject selected;
        switch (CurrentView)
        {
            case View.DirectRoot: selected = directHostButton.gameObject; break;
            case View.OnlineHost: selected = onlineHostCancelButton.gameObject; break;
            case View.JoinCode: selected = joinCodeFieldButton.gameObject; break;
            case View.HostInfo: selected = hostStartButton.gameObject; break;
            case View.Join: selected = joinFieldButton.gameObject; break;
            case View.Lobby:
                if (customLobbyEditsLocked)
                    selected = lobbyReadyButton.interactable
                        ? lobbyReadyButton.gameObject
                        : lobbyCancelButton.gameObject;
                else if (customLobbyConfigured && customLobbyLocalSlot >= 0 && customLobbyLocalSlot < 6)
                {
                    int selectedCast = customLobbyLocalCast >= 0 && customLobbyLocalCast < CustomCastCount
                        ? customLobbyLocalCast : 0;
                    selected = LobbyCastButtons[selectedCast].gameObject;
                }
                else selected = lobbyCancelButton.gameObject;
                break;
            case View.Error: selected = errorBackButton.gameObject; break;
            default: selected = OnlineMatchesAvailable ? onlineRootHostButton.gameObject : rootHostButton.gameObject; break;
        }
        Singleton<UIManager>.Instance.SetSelectedGameObject(selected);
    }

    /// <summary>
    /// Gives rumble and a back sound, then steps one screen up. Leaving the online host screen or
    /// the lobby also raises CancelRequested.
    /// </summary>
    private void HandleCancel()
    {
        Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.03f);
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/back");
        switch (CurrentView)
        {
            case View.Root:
                // UIResponse_Close comes from UIMenuBase and closes the whole menu from the root
                // screen.
                UIResponse_Close();
                break;
            case View.DirectRoot:
            case View.OnlineHost:
            case View.JoinCode:
                if (CurrentView == View.OnlineHost) CancelRequested?.Invoke();
                ShowRoot();
                break;
            case View.Lobby:
                CancelLobby();
                break;
            case View.HostInfo:
            case View.Join:
                ShowDirectParent();
                break;
            default:
                ShowRoot();
                break;
        }
    }

    /// <summary>
    /// Enters IP typing. The old value is kept for cancel, Rewired keyboard capture starts, and
    /// typed characters arrive through the Input System's onTextInput.
    /// </summary>
    private void BeginAddressEditing()
    {
        if (editingAddress) return;
        addressBeforeEdit = joinAddress;
        editingAddress = true;
        ReInput.controllers.Keyboard.BeginTextInputCapture();
        // Without a current keyboard, no characters can arrive, but the mode still runs and
        // UICancel can end it.
        editingKeyboard = Keyboard.current;
        if (editingKeyboard != null) editingKeyboard.onTextInput += OnTextInput;
        // EventSystem navigation is turned off so arrow keys or the stick do not move focus away
        // while typing.
        if (Singleton<UIManager>.Instance.eventSystem != null)
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
        joinHintText.text = "Saisissez IP[:port], puis Entrée pour rejoindre";
        RefreshJoinField();
    }

    /// <summary>
    /// Enters code typing. Besides capture and navigation, the normal field, hint and buttons are
    /// hidden and the character grid is shown with focus on its first key.
    /// </summary>
    private void BeginCodeEditing()
    {
        if (editingCode) return;
        codeBeforeEdit = joinCode;
        editingCode = true;
        ReInput.controllers.Keyboard.BeginTextInputCapture();
        editingKeyboard = Keyboard.current;
        if (editingKeyboard != null) editingKeyboard.onTextInput += OnCodeTextInput;
        if (Singleton<UIManager>.Instance.eventSystem != null)
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
        joinCodeFieldButton.gameObject.SetActive(false);
        joinCodeHintText.gameObject.SetActive(false);
        joinCodeStartButton.gameObject.SetActive(false);
        joinCodeBackButton.gameObject.SetActive(false);
        joinCodeEditorRoot.SetActive(true);
        joinCodeEditorHintText.text = "4 à 12 lettres ou chiffres";
        // Repeat state is cleared so a stick already held when the editor opens counts as a fresh
        // press.
        codeNavigationDirection = 0;
        nextCodeNavigationRepeatAt = 0f;
        RefreshCodeField();
        Singleton<UIManager>.Instance.SetSelectedGameObject(joinCodeCharacterButtons[0].gameObject);
    }

    /// <summary>
    /// Runs each frame while the code editor is open. Keyboard shortcuts are checked first, then
    /// the master player's cancel and submit, then stick navigation.
    /// </summary>
    private void UpdateCodeEditing()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            // Paste does not end the frame, so a paste and another key in the same frame both take
            // effect.
            if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)
                && keyboard.vKey.wasPressedThisFrame)
                AppendCode(GUIUtility.systemCopyBuffer);
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                EraseCodeCharacter();
                return;
            }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                SubmitCodeEditing();
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                CancelCodeEditing();
                return;
            }
        }
        // With no master player, only keyboard input works this frame.
        Rewired.Player masterPlayer = Singleton<UIManager>.Instance.GetCurrentMasterPlayer();
        if (masterPlayer == null) return;
        if (masterPlayer.GetButtonDown("UICancel"))
        {
            CancelCodeEditing();
            return;
        }
        if (masterPlayer.GetButtonDown("UISubmit"))
        {
            // Submit goes through SubmitCurrentCodeButton, because EventSystem navigation events,
            // including submit, are switched off during editing.
            SubmitCurrentCodeButton();
            return;
        }
        UpdateCodeNavigation(masterPlayer);
    }

    /// <summary>
    /// Manual stick navigation for the editor. The larger axis wins and a tie goes to horizontal;
    /// positive vertical means up (2) and negative means down (-2).
    /// </summary>
    private void UpdateCodeNavigation(Rewired.Player masterPlayer)
    {
        float horizontal = masterPlayer.GetAxis("UIHorizontal");
        float vertical = masterPlayer.GetAxis("UIVertical");
        int direction = 0;
        if (Mathf.Abs(horizontal) >= CodeNavigationThreshold || Mathf.Abs(vertical) >= CodeNavigationThreshold)
        {
            if (Mathf.Abs(horizontal) >= Mathf.Abs(vertical))
                direction = horizontal > 0f ? 1 : -1;
            else
                direction = vertical > 0f ? 2 : -2;
        }
        if (direction == 0)
        {
            codeNavigationDirection = 0;
            return;
        }
        // A new direction moves at once and waits 0.38 s. Holding it repeats at 0.38 s, then every
        // 0.12 s. Releasing the stick resets the direction, so the next push moves immediately.
        bool sameDirection = direction == codeNavigationDirection;
        if (!sameDirection || Time.unscaledTime >= nextCodeNavigationRepeatAt)
        {
            MoveCodeSelection(direction);
            nextCodeNavigationRepeatAt = Time.unscaledTime
                + (sameDirection ? CodeNavigationRepeatDelay : CodeNavigationInitialRepeatDelay);
        }
        codeNavigationDirection = direction;
    }

    /// <summary>
    /// Follows the explicit links set in BuildJoinCodeEditor. If nothing is selected, focus goes
    /// back to the first key. A target that is inactive or not interactable leaves focus where it
    /// is.
    /// </summary>
    private void MoveCodeSelection(int direction)
    {
        var uiManager = Singleton<UIManager>.Instance;
        GameObject currentObject = uiManager.eventSystem == null
            ? null : uiManager.eventSystem.currentSelectedGameObject;
        Selectable current = currentObject == null ? null : currentObject.GetComponent<Selectable>();
        if (current == null)
        {
            uiManager.SetSelectedGameObject(joinCodeCharacterButtons[0].gameObject);
            return;
        }
        Selectable next = direction == 1 ? current.FindSelectableOnRight()
            : direction == -1 ? current.FindSelectableOnLeft()
            : direction == 2 ? current.FindSelectableOnUp()
            : current.FindSelectableOnDown();
        if (next != null && next.gameObject.activeInHierarchy && next.interactable)
            uiManager.SetSelectedGameObject(next.gameObject);
    }

    /// <summary>
    /// Sends a submit event to the focused button, but only if it is active and interactable.
    /// </summary>
    private void SubmitCurrentCodeButton()
    {
        var uiManager = Singleton<UIManager>.Instance;
        GameObject currentObject = uiManager.eventSystem == null
            ? null : uiManager.eventSystem.currentSelectedGameObject;
        UIButton button = currentObject == null ? null : currentObject.GetComponent<UIButton>();
        if (button != null && button.gameObject.activeInHierarchy && button.interactable)
            ExecuteEvents.Execute<ISubmitHandler>(currentObject,
                new BaseEventData(uiManager.eventSystem), ExecuteEvents.submitHandler);
    }

    /// <summary>
    /// Removes the last character, if any, and clears any error left in the editor hint.
    /// </summary>
    private void EraseCodeCharacter()
    {
        if (joinCode.Length > 0) joinCode = joinCode.Substring(0, joinCode.Length - 1);
        joinCodeEditorHintText.text = "4 à 12 lettres ou chiffres";
        RefreshCodeField();
    }

    private void CancelCodeEditing()
    {
        // Closes the editor and restores the code that was there when editing began.
        EndCodeEditing(true);
    }

    /// <summary>
    /// The code is validated before the editor closes, so an invalid code keeps the editor open
    /// with the error in its hint.
    /// </summary>
    private void SubmitCodeEditing()
    {
        string normalized;
        if (!TryNormalizeJoinCode(out normalized)) return;
        joinCode = normalized;
        EndCodeEditing(false);
        OnlineJoinRequested?.Invoke(normalized);
    }

    /// <summary>
    /// Only ASCII letters and digits pass; lowercase is upper-cased later by SanitizeCode.
    /// </summary>
    private void OnCodeTextInput(char character)
    {
        if ((character >= 'a' && character <= 'z')
            || (character >= 'A' && character <= 'Z')
            || (character >= '0' && character <= '9'))
            AppendCode(character.ToString());
    }

    /// <summary>
    /// Filters, then appends only as much as fits in 12 characters. With 10 characters already
    /// entered, pasting "xyzw" adds "XY".
    /// </summary>
    private void AppendCode(string value)
    {
        string sanitized = SanitizeCode(value);
        int capacity = MaxSessionCodeLength - joinCode.Length;
        if (capacity <= 0 || sanitized.Length == 0) return;
        if (sanitized.Length > capacity) sanitized = sanitized.Substring(0, capacity);
        joinCode += sanitized;
        if (editingCode) joinCodeEditorHintText.text = "4 à 12 lettres ou chiffres";
        RefreshCodeField();
    }

    /// <summary>
    /// Upper-cases and keeps only A to Z and 0 to 9, stopping at 12 kept characters. For example
    /// "ab-12 cd" becomes "AB12CD".
    /// </summary>
    private static string SanitizeCode(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        char[] buffer = new char[Math.Min(value.Length, MaxSessionCodeLength)];
        int length = 0;
        for (int i = 0; i < value.Length && length < buffer.Length; i++)
        {
            char character = char.ToUpperInvariant(value[i]);
            if ((character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9'))
                buffer[length++] = character;
        }
        return new string(buffer, 0, length);
    }

    /// <summary>
    /// Leaving editing releases capture and the handler, restores the old code if asked, swaps the
    /// field buttons back in for the grid, and turns navigation back on.
    /// </summary>
    private void EndCodeEditing(bool restorePrevious)
    {
        // Returns at once when not editing, so OnDisable, Cleanup and SetView can call it freely.
        if (!editingCode) return;
        if (editingKeyboard != null)
        {
            editingKeyboard.onTextInput -= OnCodeTextInput;
            editingKeyboard = null;
        }
        ReInput.controllers.Keyboard.EndTextInputCapture();
        if (restorePrevious) joinCode = codeBeforeEdit;
        editingCode = false;
        joinCodeEditorRoot.SetActive(false);
        joinCodeFieldButton.gameObject.SetActive(true);
        joinCodeHintText.gameObject.SetActive(true);
        joinCodeStartButton.gameObject.SetActive(true);
        joinCodeBackButton.gameObject.SetActive(true);
        codeNavigationDirection = 0;
        if (Singleton<UIManager>.Instance != null && Singleton<UIManager>.Instance.eventSystem != null)
        {
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
            // Focus returns to the code field only while that screen is current and the menu is
            // active.
            if (gameObject.activeInHierarchy && CurrentView == View.JoinCode)
                Singleton<UIManager>.Instance.SetSelectedGameObject(joinCodeFieldButton.gameObject);
        }
        joinCodeHintText.text = "4 à 12 lettres ou chiffres";
        RefreshCodeField();
    }

    /// <summary>
    /// The placeholder "CODE" is shown when empty, and a "  |" caret is added while editing. The
    /// editor's own label shows a dash for an empty code.
    /// </summary>
    private void RefreshCodeField()
    {
        if (joinCodeFieldLabel == null) return;
        string value = joinCode.Length == 0 ? "CODE" : joinCode;
        joinCodeFieldLabel.text = editingCode ? value + "  |" : value;
        if (joinCodeEditorLabel != null)
            joinCodeEditorLabel.text = "CODE  " + (joinCode.Length == 0 ? "—" : joinCode);
    }

    /// <summary>
    /// Runs each frame while the address is being typed. Backspace and Escape end the frame; Enter
    /// ends editing and then attempts the join.
    /// </summary>
    private void UpdateAddressEditing()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null)
        {
            if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)
                && keyboard.vKey.wasPressedThisFrame)
                AppendAddress(GUIUtility.systemCopyBuffer);
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                if (joinAddress.Length > 0)
                {
                    joinAddress = joinAddress.Substring(0, joinAddress.Length - 1);
                    RefreshJoinField();
                }
                return;
            }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                // Editing ends first, keeping the typed text, so capture and navigation are back
                // before RequestJoin may move focus.
                EndAddressEditing(false);
                RequestJoin();
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                EndAddressEditing(true);
                return;
            }
        }
        // Gamepad cancel restores the previous address, like Escape.
        if (GetMasterButtonDown("UICancel")) EndAddressEditing(true);
    }

    /// <summary>
    /// False when there is no UIManager or master player, so callers need no null checks.
    /// </summary>
    private static bool GetMasterButtonDown(string action)
    {
        var uiManager = Singleton<UIManager>.Instance;
        Rewired.Player masterPlayer = uiManager == null ? null : uiManager.GetCurrentMasterPlayer();
        return masterPlayer != null && masterPlayer.GetButtonDown(action);
    }

    /// <summary>
    /// Only digits, dots and colons are accepted as typed address characters.
    /// </summary>
    private void OnTextInput(char character)
    {
        if ((character >= '0' && character <= '9') || character == '.' || character == ':')
            AppendAddress(character.ToString());
    }

    /// <summary>
    /// Same capacity rule as AppendCode, with a 64-character cap.
    /// </summary>
    private void AppendAddress(string value)
    {
        string sanitized = SanitizeAddress(value);
        int capacity = MaxAddressLength - joinAddress.Length;
        if (capacity <= 0 || sanitized.Length == 0) return;
        if (sanitized.Length > capacity) sanitized = sanitized.Substring(0, capacity);
        joinAddress += sanitized;
        RefreshJoinField();
    }

    /// <summary>
    /// Keeps digits, dots and colons and drops everything else. For example "abc1.2:3" becomes
    /// "1.2:3".
    /// </summary>
    private static string SanitizeAddress(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        char[] buffer = new char[Math.Min(value.Length, MaxAddressLength)];
        int length = 0;
        for (int i = 0; i < value.Length && length < buffer.Length; i++)
        {
            char character = value[i];
            if ((character >= '0' && character <= '9') || character == '.' || character == ':')
                buffer[length++] = character;
        }
        return new string(buffer, 0, length);
    }

    /// <summary>
    /// Mirror of EndCodeEditing for the address. Escape and cancel pass true to restore the old
    /// address, while Enter and SetView pass false.
    /// </summary>
    private void EndAddressEditing(bool restorePrevious)
    {
        if (!editingAddress) return;
        if (editingKeyboard != null)
        {
            editingKeyboard.onTextInput -= OnTextInput;
            editingKeyboard = null;
        }
        ReInput.controllers.Keyboard.EndTextInputCapture();
        if (restorePrevious) joinAddress = addressBeforeEdit;
        editingAddress = false;
        if (Singleton<UIManager>.Instance != null && Singleton<UIManager>.Instance.eventSystem != null)
        {
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
            if (gameObject.activeInHierarchy && CurrentView == View.Join)
                Singleton<UIManager>.Instance.SetSelectedGameObject(joinFieldButton.gameObject);
        }
        // Puts back the idle hint, replacing the typing prompt or any error.
        joinHintText.text = "Entrée pour valider, Échap ou B pour annuler";
        RefreshJoinField();
    }

    /// <summary>
    /// Shows the placeholder when empty and adds the "  |" caret while editing.
    /// </summary>
    private void RefreshJoinField()
    {
        if (joinFieldLabel == null) return;
        string value = joinAddress.Length == 0 ? "IP[:port]" : joinAddress;
        joinFieldLabel.text = editingAddress ? value + "  |" : value;
    }
}
