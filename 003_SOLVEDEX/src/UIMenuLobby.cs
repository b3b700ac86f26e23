/*
 * Runs a character-select lobby. A fixed array of player slots (uiPlayers) moves through Disabled,
 * Available, Selecting and Ready states, and those slots navigate a grid of character cells laid
 * out six per row. CheckIfAllPlayersAreReady re-evaluates readiness: it shows a fight prompt with
 * bot-count and bot-difficulty sliders once no slot is Selecting and at least one human is Ready,
 * and it decides which Rewired players drive the shared event system. Raising ReadyCharge fills
 * the continue prompt while Update drains it. Past readyChargeDuration, navigation is locked and
 * UIResponse_Continue stores the player counts and pushes the match settings menu. Suspend and
 * Resume hide and restore the lobby around that menu.
 */
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using Rewired;
using Refonte.Hermes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

public class UIMenuLobby : UIMenuBase
{
    // Classes
    public UILobbyPlayer[] uiPlayers;
    /// <summary>
    /// Cells in grid order, read row by row in rows of numGridColumns; GetNextAvailableGridCell
    /// depends on this order matching each cell's index.
    /// </summary>
    public UICharacterGridCell[] characterGridCells;

    // System
    public bool	keyboardPlayersAreHidden;

    // Constants
    private static int numGridColumns = 6;
    /// <summary>
    /// The charge must strictly exceed this value to start the game, so a charge of exactly 1.0 is
    /// not enough.
    /// </summary>
    public static float readyChargeDuration = 1.0f;
    public static float switchAppletDelay = 0.04f;

    // Canvases
    [Header("Canvases")]
    private RectTransform	rt;
    public Canvas 			headerCanvas;
    public Canvas 			uiPlayersCanvas;
    public Canvas 			characterGridCanvas;
    public Canvas 			fightPromptCanvas;
    public Canvas	 		footerCanvas;

    // Fight Prompt
    [Header("Fight prompt")]
    public CanvasGroup	fightPromptCanvasGroup;
    public RectTransform fightPromptContainer;
    public RectTransform fightPromptBackground;
    public UISliderButton numBotsSlider;
    public UISliderButton botDifficultySlider;
    // Tweeners
    private Tweener		uiPlayersScaleTweener;
    private Tweener		uiPlayersYPosTweener;
    /// <summary>
    /// Built once in Setup with auto-kill off, so ShowFightPrompt can replay them from the start on
    /// each appearance.
    /// </summary>
    private Tweener		fightPromptBackgroundShowTween;
    private Tweener		fightPromptContainerShowTween;

    // Button Prompts
    [Header("Button prompts")]
    public Transform	headerTitle;
    public ButtonPrompt	addBotButtonPrompt;
    public ButtonPrompt	removeBotButtonPrompt;
    public UIFillButton continueFillPrompt;
    public MultiButtonPrompt			hatPrompt;
    public MultiButtonPrompt			altCharacterPrompt;

    // States
    private float			timeLastCharged = 0.0f;

    // Properties
	[SerializeField] private float _readyCharge;
	public float		ReadyCharge
	{
		get
        {
            return _readyCharge;
        }
		// Any increase marks the frame as charged so Update skips one drain step. Once the meter
		// is full, every set is ignored until ResumeLobby clears isReadyFullyCharged.
		set
        {
            // Locks the value after the game has started, so later drains or resets cannot undo
            // the transition.
            if (isReadyFullyCharged)
            {
                return;
            }

            if (value > _readyCharge)
            {
                wasReadyChargedThisFrame = true;
            }

            _readyCharge = value;

            if (continueFillPrompt != null)
            {
                continueFillPrompt.SetFill(Mathf.Clamp01(_readyCharge));
            }

            // Start Game
            if (_readyCharge > readyChargeDuration)
            {
                isReadyFullyCharged = true;

                // Navigation stays off until UIResponse_Continue turns it back on after its short
                // wait.
                Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
                
                // Stop vibration on hold
                for (int i = 0; i < uiPlayers.Length; ++i)
                {
                    uiPlayers[i].StopVibration();
                }

                continueFillPrompt.Flash();

                StartCoroutine(UIResponse_Continue());
            }
        }
    }
    /// <summary>
    /// Set when the charge completes and cleared only in ResumeLobby; while true, ReadyCharge
    /// ignores writes.
    /// </summary>
    private bool			isReadyFullyCharged;
    private bool			wasReadyChargedThisFrame; // One frame delay before draining ready meter
    public float			switchAppletTimestamp;

    // Prefabs
    [Header("Prefabs")]
    public UICharacterGridPlayerIcon	characterGridPlayerIconPrefab;
    public UIPlayerIcon					lobbyPlayerPlayerIconPrefab;

    // PFX
    [Header("PFX")]
    public ParticleSystem	changeHatPFX;

    private void OnEnable()
    {
        // Listeners are added on each enable and never removed here, so each enable adds another
        // pair of listeners.
        numBotsSlider.OnValueChanged.AddListener(OnChangeNumBotsSlider);
        botDifficultySlider.OnValueChanged.AddListener(OnChangeBotDifficultySlider);
    }

    private void OnDisable()
    {
    }

	/// <summary>
	/// Prepares the grid and slots once. Alt characters are swapped for GameManager's prefab of the
	/// same characterType, and only cells with a matching entry in GameManager.characters get a
	/// character and an index.
	/// </summary>
	public override void Setup()
	{
        base.Setup();

        rt = GetComponent<RectTransform>();

        // build Character grid
		for (int i = 0; i < characterGridCells.Length; ++i)
		{
			// If GetCharacterPrefab returns null, the cell keeps the alt character it already had.
			if (characterGridCells[i].altCharacter != null)
			{
				Character altCharacter = Singleton<GameManager>.Instance.GetCharacterPrefab( characterGridCells[i].altCharacter.characterType );

				if (altCharacter != null)
				{
					characterGridCells[i].altCharacter = altCharacter;
				}
			}

			// Cells beyond the character list are left without SetupCharacter and keep whatever
			// index they already had.
			if (i < Singleton<GameManager>.Instance.characters.Length)
			{
		        characterGridCells[i].SetupCharacter( Singleton<GameManager>.Instance.characters[i] );
				characterGridCells[i].index = i;
			}
		}

        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            // Each slot is given its array position as its number.
            uiPlayers[i].SetupUIPlayer(i);
        }

        ResetAllPlayers();

        // From() makes these tweens run from the given values back to the current layout: the
        // background from 0.1 horizontal scale, the container from half size. They are paused here
        // and started by Goto in ShowFightPrompt.
        fightPromptBackgroundShowTween = fightPromptBackground.DOScaleX(0.1f, 0.2f).SetEase(Ease.OutQuad).From().SetAutoKill(false).Pause();
        fightPromptContainerShowTween = fightPromptContainer.transform.DOScale(Vector3.one * 0.5f, 0.2f).SetEase(Ease.OutBack).From().SetAutoKill(false).Pause();
	}

	/// <summary>
	/// Entry point when the lobby opens. It turns off the menu background camera and
	/// post-processing, restores lobby state, then zooms in.
	/// </summary>
	public override void Init()
	{
        base.Init();

        Singleton<UIManager>.Instance.mainMenuBGCamera.enabled = false;
        Singleton<Camera3D>.Instance.SetMenuPostProcessing(false);

        ResumeLobby();

        ZoomInWrapper();

        // Check if the player can use the system applet once the menu is initialized
        if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch)
        {
            // Prompts are rebuilt only when the applet call reports true, since controller
            // assignments may have changed.
            if (Singleton<UIManager>.Instance.ShowSwitchControllerApplet(4))
            {
                UpdateMasterButtonPrompts();
            }
        }
    }

    /// <summary>
    /// Binds the master button prompts to the first Ready or Selecting slot that is on PC or uses a
    /// joystick, then returns early without touching the continue prompt or calling the base. If no
    /// slot matches, the continue prompt's action follows the current master player's controller
    /// type before the base update runs.
    /// </summary>
    public override void UpdateMasterButtonPrompts()
    {
        UpdateHatPrompt(false);
        UpdateAltCharacterPrompt(false);

        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready ||
                uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Selecting)
            {
                if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.PC ||
                    uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.Joystick)
                {
                    // Only the KeyboardTwo slot gets remapped action names. This branch is reached
                    // only on PC, since KeyboardTwo is not a joystick.
                    if (uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.KeyboardTwo)
                    {
                        for (int j = 0; j < masterButtonPrompts.Length; ++j)
                        {
                            string	actionNameOverride = string.Empty;

                            if (string.Equals(masterButtonPrompts[j].action, "UISubmit"))
                            {
                                actionNameOverride = "Dash";
                            }
                            else if (string.Equals(masterButtonPrompts[j].action, "UICancel"))
                            {
                                actionNameOverride = "Back";
                            }
                            else if (string.Equals(masterButtonPrompts[j].action, "UITabLeft"))
                            {
                                actionNameOverride = "Swipe";
                            }
                            else if (string.Equals(masterButtonPrompts[j].action, "UITabRight"))
                            {
                                actionNameOverride = "Throw";
                            }
                            
                            // Actions outside the four listed ones keep their own names by passing
                            // null.
                            if (string.IsNullOrEmpty(actionNameOverride))
                            {
                                masterButtonPrompts[j].Init(uiPlayers[i].rewiredPlayer, null);
                            }
                            else
                            {
                                masterButtonPrompts[j].Init(uiPlayers[i].rewiredPlayer, actionNameOverride);
                            }
                        }

                        return;
                    }
                    else
                    {
                        for (int j = 0; j < masterButtonPrompts.Length; ++j)
                        {
                            masterButtonPrompts[j].Init(uiPlayers[i].rewiredPlayer, null);
                        }

                        return;
                    }
                }
            }
        }
        
        // Reached only when no slot matched above; the continue prompt then follows whoever is the
        // current master player.
        if (continueFillPrompt != null && continueFillPrompt.buttonPrompt != null)
        {
            Rewired.Player systemPlayer = Singleton<UIManager>.Instance.GetCurrentMasterPlayer();

            if (systemPlayer != null)
            {
                continueFillPrompt.buttonPrompt.action = Singleton<UIManager>.Instance.DoesPlayerHaveASwitchJoystick(systemPlayer) ? UILobbyPlayer.joinActionSwitch : UILobbyPlayer.joinAction;
            }
        }

        base.UpdateMasterButtonPrompts();
    }

    public void UpdateHatPrompt(bool animate = true)
    {
        hatPrompt.SetButtonPrompts(animate);
    }

    public void UpdateAltCharacterPrompt(bool animate = true)
    {
        altCharacterPrompt.SetButtonPrompts(animate);
    }

    /// <summary>
    /// Emits five particles at the given position, moved 0.5 units along negative Z, with the shape
    /// module applied on top of that position. It does nothing if no particle system is assigned.
    /// </summary>
    public void PlayChangeHatPFX(Vector3 pos)
    {
        if (changeHatPFX == null)
        {
            return;
        }

        ParticleSystem.EmitParams emitParams = new ParticleSystem.EmitParams();
        emitParams.position = pos + new Vector3(0.0f, 0.0f, -0.5f);
        emitParams.applyShapeToPosition = true;
        changeHatPFX.Emit(emitParams, 5);
    }
    
	/// <summary>
	/// Clears UI selection, then calls HermesCastShells.LibererLesCoquillesInutiles with the tag
	/// "sortie-lobby".
	/// </summary>
	public override void Cleanup()
	{
        Singleton<UIManager>.Instance.SetSelectedGameObject(null);
		HermesCastShells.LibererLesCoquillesInutiles("sortie-lobby");
	}

    /// <summary>
    /// Returning from a pushed menu: restore lobby state and reverse the shrink-and-lift animation
    /// Suspend started.
    /// </summary>
    public override void Resume()
    {
        base.Resume();

        ResumeLobby();

        uiPlayersScaleTweener.PlayBackwards();
        uiPlayersYPosTweener.PlayBackwards();
    }

    /// <summary>
    /// Shared by Init and Resume. It subscribes the controller events, which Suspend and OnDestroy
    /// unsubscribe; two calls without a Suspend in between would register each handler twice.
    /// </summary>
    void ResumeLobby()
    {
        ReInput.ControllerConnectedEvent += OnControllerConnected;
        ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;

        // Must come before ReadyCharge = 0 below, otherwise the setter would still see the meter
        // as full and ignore the reset.
        isReadyFullyCharged = false;

        headerCanvas.enabled = true;
        characterGridCanvas.enabled = true;
        footerCanvas.enabled = true;

        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            // Suspend hides Available slots; this shows them again.
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Available)
            {
                uiPlayers[i].gameObject.SetActive(true);
            }
        }

        ReadyCharge = 0;

        for (int i = 0; i < characterGridCells.Length; ++i)
        {
            // Cell alt-character and lock state are refreshed on every return, since they may have
            // changed while the lobby was suspended.
            characterGridCells[i].CheckAltCharacter();
            characterGridCells[i].CheckLockedState();
        }

        // Every slot goes back to team 0, which AreAllPlayersOnATeam treats as having no team.
        ResetTeams();

        CheckIfAllPlayersAreReady();
    }

    public void ResetAllPlayers()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            uiPlayers[i].Reset();
        }

        headerTitle.gameObject.SetActive(true);
    }

    /// <summary>
    /// Bot slots are fully reset, while Ready humans drop back to Selecting so they keep their
    /// slot.
    /// </summary>
    public void UnreadyAllReadyPlayers()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].playerType == PlayerType.Bot) 
            {
                uiPlayers[i].Reset();
            }
            else if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready)
            {
                uiPlayers[i].SetReadyState(UILobbyPlayer.ReadyState.Selecting, false);
            }
        }
    }

    public void ResetTeams()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            uiPlayers[i].SetTeam(0);
        }
    }

    /// <summary>
    /// Counts joystick slots in array order and hides Available keyboard slots that come before the
    /// first joystick slot. For slots [Keyboard, Joystick, KeyboardTwo], only slot 0 can be hidden.
    /// </summary>
    void HideExtraKeyboardPlayers()
    {
        int joysticksDetected = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.Joystick) 
            { 
                joysticksDetected++; continue; 
            }

            if (joysticksDetected == 0)
            {
                if (uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.Keyboard ||
                    uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.KeyboardTwo)
                {
                    if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Available)
                    {
                        uiPlayers[i].gameObject.SetActive(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// True when no slot is Selecting and at least one human is Ready. With one human Ready, one
    /// bot Ready and two Available slots, it returns true; any Selecting slot makes it false at
    /// once.
    /// </summary>
    public bool AreAllPlayersReady()
    {
        int readyHumans = 0;
        int readyBots = 0;

        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready) 
            {
                if (uiPlayers[i].playerType == PlayerType.Human)
                {
                    readyHumans++;
                }
                else
                {
                    readyBots++;
                }
            }

            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Selecting) { return false; }
        }

        // Must have 1 human player ready
        if (readyHumans > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// True if every Ready slot has a team other than 0; an empty or all-unready lobby counts as
    /// true.
    /// </summary>
    public bool AreAllPlayersOnATeam()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
        	if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready && uiPlayers[i].team == 0)
        	{
        		return false;
        	}
        }

        return true;
    }

    /// <summary>
    /// Despite the counter's name, it counts every Ready slot, humans and bots alike. It returns
    /// true while at most one is Ready; one lone Ready human returns true.
    /// </summary>
    public bool AreMoreBotsRequired()
    {
        int readyHumans = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready) 
            {
                readyHumans++;
            }
        }

        // Have at least 1 more player
        if (readyHumans > 1)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only human slots count; Ready bots alone return false.
    /// </summary>
    public bool AreAnyPlayersReadyOrSelecting()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].playerType == PlayerType.Human)
            {
                if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready || 
                    uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Selecting)
                {
                    return true;
                }
            }
        }

        return false;
    }

    int GetNumPlayersSelecting()
    {
        int numPlayers = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Selecting) 
            { 
                numPlayers++; 
            }
        }
        return numPlayers;
    }

    /// <summary>
    /// Recomputes prompt visibility, header visibility and event system ownership from the current
    /// slot states, and is called whenever readiness may have changed.
    /// </summary>
    public void CheckIfAllPlayersAreReady()
    {
        // Fight prompt
        if (fightPromptCanvas != null && continueFillPrompt != null)
            if (AreAllPlayersReady())
            {
                UILobbyPlayer    readyPlayer = GetFirstReadyPlayer();
                Rewired.Player   player = readyPlayer == null ? null : readyPlayer.rewiredPlayer;

                // Falls back to the Rewired system player with the Dash action when no human slot
                // is Ready.
                if (readyPlayer == null || player == null)
                {
                    continueFillPrompt.InitButtonPrompt(ReInput.players.SystemPlayer, "Dash");
                }
                else
                {
                    // The KeyboardTwo slot always uses Dash; other devices use the join action
                    // that matches their controller type.
                    if (readyPlayer.inputDevice == UILobbyPlayer.InputDevice.KeyboardTwo)
                    {
                        continueFillPrompt.InitButtonPrompt(player, "Dash");
                    }
                    else
                    {
                        continueFillPrompt.InitButtonPrompt(player, Singleton<UIManager>.Instance.DoesPlayerHaveASwitchJoystick(player) ? UILobbyPlayer.joinActionSwitch : UILobbyPlayer.joinAction);
                    }
                }
                
                ShowFightPrompt();

                // Hides the header title once the fight prompt is shown.
                headerTitle.gameObject.SetActive(false);
            }
            else
            {
                HideFightPrompt();

                // The header title shows only when nobody is choosing a character.
                if (GetNumPlayersSelecting() == 0)
                {
                    headerTitle.gameObject.SetActive(true);
                }
                else
                {
                    headerTitle.gameObject.SetActive(false);
                }

                // Bots left Ready with no humans in the lobby are cleared by resetting every slot.
                if (!AreAnyPlayersReadyOrSelecting() && GetNumBotUIPlayers() > 0)
                {
                    ResetAllPlayers();
                }
            }

        // Event System management
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            // Only Ready humans may drive the shared event system; every other slot, bots
            // included, is removed from it.
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready && uiPlayers[i].playerType == PlayerType.Human)
            {
                Singleton<UIManager>.Instance.AssignSpecificPlayerToEventSystem(uiPlayers[i].rewiredPlayer);
            }
            else
            {
                Singleton<UIManager>.Instance.RemoveSpecificPlayerFromEventSystem(uiPlayers[i].rewiredPlayer);
            }
        }
    }

    /// <summary>
    /// Sets interactable on every call, but the rest runs only when the canvas goes from disabled
    /// to enabled, so repeated calls do not replay tweens or move the selection.
    /// </summary>
    void ShowFightPrompt()
    {
        fightPromptCanvasGroup.interactable = true;

        if (!fightPromptCanvas.enabled)
        {
            fightPromptCanvas.enabled = true;

            Singleton<UIManager>.Instance.SetSelectedGameObject(numBotsSlider.gameObject);

            if (fightPromptBackground != null)
            {
                fightPromptBackground.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.width);
                // Stretches the background to this menu's width and centres it on a 1920-wide
                // reference. A width of 1600 gives a left inset of 160.
                fightPromptBackground.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, (1920.0f-rt.rect.width)/2, rt.rect.width);
                // Goto(0, true) rewinds the paused From tween and plays it, so each appearance
                // animates from the start.
                fightPromptBackgroundShowTween.Goto(0.0f, true);
            }

            fightPromptContainerShowTween.Goto(0.0f, true);

            UpdateBotSliders();

            continueFillPrompt.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Like ShowFightPrompt, the teardown runs only on the enabled-to-disabled transition.
    /// </summary>
    void HideFightPrompt()
    {
        fightPromptCanvasGroup.interactable = false;

        if (fightPromptCanvas.enabled)
        {

            fightPromptCanvas.enabled = false;

            Singleton<UIManager>.Instance.SetSelectedGameObject(null);

            // Drops any partial hold progress; the setter ignores this if the game has already
            // started.
            ReadyCharge = 0.0f;

            fightPromptCanvas.enabled = false;
            continueFillPrompt.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Unsubscribes the controller handlers that ResumeLobby subscribed.
    /// </summary>
    void OnDestroy()
    {
        ReInput.ControllerConnectedEvent -= OnControllerConnected;
        ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;
    }

    /// <summary>
    /// Runs only while this lobby is the top menu.
    /// </summary>
    void Update()
    {
        if (Singleton<UIManager>.Instance.GetCurrentMenu() != this)
        {
            return;
        }

        // Ready prompt drains
        if (ReadyCharge > 0.0f && !wasReadyChargedThisFrame)
        {
            ReadyCharge -= Time.unscaledDeltaTime*3;
        }
        // Cleared after the check, so an increase made later in this frame protects the next frame
        // from draining.
        wasReadyChargedThisFrame = false;

        if (keyboardPlayersAreHidden)
        {
            // Any keyboard key reveals the keyboard slots once; the flag is not set back to true
            // here.
            if (ReInput.controllers.GetAnyButtonDown(ControllerType.Keyboard))
            {
                keyboardPlayersAreHidden = false;

                for (int i = 0; i < uiPlayers.Length; ++i)
                {
                    if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Disabled)
                    {
                        if (uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.Keyboard || uiPlayers[i].inputDevice == UILobbyPlayer.InputDevice.KeyboardTwo)
                        {
                            uiPlayers[i].SetReadyState(UILobbyPlayer.ReadyState.Available, false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every slot re-picks its input device on a connect, and the bot slider range is refreshed.
    /// </summary>
    private void OnControllerConnected(ControllerStatusChangedEventArgs args)
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            uiPlayers[i].AssignInputDevice();
        }

        UpdateBotSliders();
    }

    private void OnControllerDisconnected(ControllerStatusChangedEventArgs args)
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            uiPlayers[i].AssignInputDevice();
        }

        UpdateBotSliders();
        // After a disconnect, readiness is rechecked too, since a slot's device may have changed.
        CheckIfAllPlayersAreReady();
    }

    /// <summary>
    /// Starts at a random offset and walks the whole array once with wrap-around, so it rotates the
    /// start point rather than shuffling. With 8 cells and offset 5, the order is 5,6,7,0,1,2,3,4.
    /// It returns the first unlocked cell that is neither Ready nor Selected, or null if none
    /// qualifies or the grid is empty.
    /// </summary>
    public UICharacterGridCell GetRandomAvailableGridCell()
    {
        int randomOffset = UnityEngine.Random.Range(0, characterGridCells.Length);
        int[] indexes = new int[characterGridCells.Length];
        for (int i = 0; i < characterGridCells.Length; ++i)
        {
            indexes[i] = (i + randomOffset) % characterGridCells.Length;
        }

        for (int i = 0; i < characterGridCells.Length; ++i)
        {
            int index = indexes[i];
            if (IsGridCellUnlocked(characterGridCells[index]) &&
                IsGridCellAvailable(characterGridCells[index]) && 
                characterGridCells[index].selectionState != UICharacterGridCell.SelectionState.Selected)
            {
                return characterGridCells[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Finds the next cell in a direction, skipping cells that are Ready. Up and Down move by whole
    /// rows, while Left and Right step through the array with wrap-around. It returns null if
    /// nothing qualifies, and lock state is not checked.
    /// </summary>
    public UICharacterGridCell GetNextAvailableGridCell(UICharacterGridCell currentGridCell, MoveDirection direction)
    {
        if (currentGridCell == null)
        {
            Debug.Log("Cannot find next grid cell because no grid cell is selected");
            return null;
        }

        int index = currentGridCell.index;
        
        switch (direction)
        {
            case UnityEngine.EventSystems.MoveDirection.Up:
                // Integer division gives the row, so from index 14 this tries 8, then 2, and stops
                // at row 0.
                while (Mathf.Floor((float)(index / numGridColumns)) > 0)
                {
                    index -= numGridColumns;

                    if (IsGridCellAvailable(characterGridCells[index]))
                    {
                        return characterGridCells[index];
                    }
                }
                break;

            case UnityEngine.EventSystems.MoveDirection.Down:
                // Steps down one row at a time while the cell below exists.
                while (index+numGridColumns < characterGridCells.Length)
                {
                    index += numGridColumns;

                    if (IsGridCellAvailable(characterGridCells[index]))
                    {
                        return characterGridCells[index];
                    }
                }
                // If the column runs out before the last row, it tries the final cell instead.
                // With 10 cells and index 5, 11 does not exist; row 0 is above row 1 of index 9,
                // so cell 9 is tried.
                if (Mathf.Floor((float)(index / numGridColumns)) < Mathf.Floor((((float)characterGridCells.Length - 1)) / numGridColumns))
                {
                    int lastIndex = characterGridCells.Length-1;
                    if (IsGridCellAvailable(characterGridCells[lastIndex]))
                    {
                        return characterGridCells[lastIndex];
                    }
                }
                break;

            case UnityEngine.EventSystems.MoveDirection.Left:
                for (int i = 0; i < characterGridCells.Length; ++i)
                {
                    // Wraps from the first cell to the last. Up to Length steps are tried, so
                    // after a full circle this can return the starting cell itself.
                    if (index == 0)
                    {
                        index = characterGridCells.Length;
                    }

                    index--;

                    if (IsGridCellAvailable(characterGridCells[index]))
                    {
                        return characterGridCells[index];
                    }
                }
                break;

            case UnityEngine.EventSystems.MoveDirection.Right:
                for (int i = 0; i < characterGridCells.Length; ++i)
                {
                    // Wraps from the last cell back to the first, mirroring the Left case.
                    if (index == characterGridCells.Length-1)
                    {
                        index = -1;
                    }

                    index++;

                    if (IsGridCellAvailable(characterGridCells[index]))
                    {
                        return characterGridCells[index];
                    }
                }

                break;
        }

        return null;
    }

    /// <summary>
    /// Picks the cell with the smallest index distance that is not the current cell and not
    /// Selected; cells marked Ready are not excluded. Ties go to the earlier array entry because
    /// the comparison is strict. From index 4 with cells 3 and 5 free, cell 3 wins.
    /// </summary>
    public UICharacterGridCell GetClosestAvailableGridCell(UICharacterGridCell currentGridCell)
    {
        if (currentGridCell == null)
        {
            Debug.Log("Cannot find closest grid cell because no grid cell is selected");
            return null;
        }

        int                     indexDistance = int.MaxValue;
        UICharacterGridCell     anchor = null;
        
        for (int i = 0; i < characterGridCells.Length; ++i)
        {
            if (characterGridCells[i] != currentGridCell && 
                characterGridCells[i].selectionState != UICharacterGridCell.SelectionState.Selected &&
                Mathf.Abs(characterGridCells[i].index - currentGridCell.index) < indexDistance)
            {
                anchor = characterGridCells[i];
                indexDistance = Mathf.Abs(characterGridCells[i].index - currentGridCell.index);
            }
        }

        return anchor;
    }

    /// <summary>
    /// Only the Ready state blocks a cell here, so Selected cells still count as available.
    /// </summary>
    private bool IsGridCellAvailable(UICharacterGridCell characterGridCell)
    {
        if (characterGridCell.selectionState == UICharacterGridCell.SelectionState.Ready) { return false; }

        return true;
    }

    private bool IsGridCellUnlocked(UICharacterGridCell characterGridCell)
    {
        if (characterGridCell.lockState == UICharacterGridCell.LockState.Unlocked) { return true; }

        return false;
    }

    int GetNumEnabledUIPlayers()
    {
        int numPlayers = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState != UILobbyPlayer.ReadyState.Disabled)
            {
                numPlayers++;
            }
        }

        return numPlayers;
    }

    /// <summary>
    /// Slots that could take a bot: those that are Disabled or Available.
    /// </summary>
    int GetNumBottableUIPlayers()
    {
        int numPlayers = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Disabled || uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Available)
            {
                numPlayers++;
            }
        }

        return numPlayers;
    }

    public int GetNumBotUIPlayers()
    {
        int numPlayers = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            // Counts only bots that are Ready.
            if (uiPlayers[i].playerType == PlayerType.Bot && uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready)
            {
                numPlayers++;
            }
        }

        return numPlayers;
    }

    int GetNumHumanUIPlayers()
    {
        int numPlayers = 0;
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].playerType == PlayerType.Human && uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready)
            {
                numPlayers++;
            }
        }

        return numPlayers;
    }

    /// <summary>
    /// The lowest-numbered Ready human, which CheckIfAllPlayersAreReady uses to pick the continue
    /// prompt's controller.
    /// </summary>
    public UILobbyPlayer GetFirstReadyPlayer()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].playerType == PlayerType.Human && uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready)
            {
                return uiPlayers[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Fills the first Disabled slot from the front; failing that, it takes an Available slot from
    /// the back. It returns false when every slot is Selecting or Ready.
    /// </summary>
    public bool AddBot(UICharacterGridCell gridCell=null)
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Disabled)
            {
                uiPlayers[i].SetBot( gridCell );
                return true;
            }
        }

        for (int i = uiPlayers.Length - 1; i >= 0; --i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Available)
            {
                uiPlayers[i].SetBot( gridCell );
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resets the first bot slot from the front whose input device is not None; failing that, it
    /// resets the last Ready bot. It returns false if there are no bots.
    /// </summary>
    public bool RemoveBot()
    {
        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].playerType == PlayerType.Bot && uiPlayers[i].inputDevice != UILobbyPlayer.InputDevice.None)
            {
                uiPlayers[i].Reset();
                return true;
            }
        }
        
        for (int i = uiPlayers.Length - 1; i >= 0; --i)
        {
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready && uiPlayers[i].playerType == PlayerType.Bot)
            {
                uiPlayers[i].Reset();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The sound plays only if a bot was added, but the sliders are refreshed either way.
    /// </summary>
    public void UIResponse_AddBot()
    {
        if ( AddBot() )
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/add_bot");
        }
        UpdateBotSliders();
    }

    public void UIResponse_RemoveBot()
    {
        if ( RemoveBot() )
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/remove_bot");
        }
        UpdateBotSliders();
    }

    /// <summary>
    /// Syncs both sliders with the slots. The maximum is the current bots plus the free slots: with
    /// 4 slots, 1 Ready human, 1 Ready bot and 2 Available, the value is 1 and the maximum is 3.
    /// The difficulty slider shows only while bots exist.
    /// </summary>
    public void UpdateBotSliders()
    {
        int numBots = GetNumBotUIPlayers();
        int numHumans = GetNumHumanUIPlayers();

        numBotsSlider.SetValue(numBots, true);
        numBotsSlider.SetMaxValue(GetNumBottableUIPlayers() + numBots);

        if (numBots > 0)
        {
            botDifficultySlider.gameObject.SetActive(true);
            botDifficultySlider.SetValue((int)Singleton<SettingsManager>.Instance.botDifficulty, false);
        }
        else
        {
            // Moves the selection to the bot-count slider before hiding the difficulty slider, so
            // the selected object is not left inactive.
            if (Singleton<UIManager>.Instance.eventSystem != null &&
                Singleton<UIManager>.Instance.eventSystem.currentSelectedGameObject == botDifficultySlider.gameObject)
            {
                Singleton<UIManager>.Instance.SetSelectedGameObject(numBotsSlider.gameObject);
            }
            botDifficultySlider.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Adds or removes at most one bot per change, whatever the size of the jump, and plays the
    /// sound even if the add or remove failed. UpdateBotSliders then puts the slider back in line
    /// with the actual bot count.
    /// </summary>
    public void OnChangeNumBotsSlider(int value)
    {
        int numBots = GetNumBotUIPlayers();

        if (value < numBots)
        {
            RemoveBot();
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/remove_bot");
        }
        else if (value > numBots)
        {
            AddBot();
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/add_bot");
        }

        // With zero bots and at most one Ready slot, the label is set to the "ui_add_bots"
        // translation.
        if (value == 0 && AreMoreBotsRequired())
        {
            numBotsSlider.text.text = LocalizationManager.GetTranslation("ui_add_bots");
        }

        UpdateBotSliders();
    }

    /// <summary>
    /// Stores the difficulty as an enum cast from the slider value and gives each bot with a
    /// character an expression for that level, with a random value between 0.9 and 1.3. Values
    /// outside easy, medium and hard change no expressions.
    /// </summary>
    public void OnChangeBotDifficultySlider(int value)
    {
        Singleton<SettingsManager>.Instance.botDifficulty = (SettingsManager.BotDifficulty)value;

        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            if (uiPlayers[i].playerType == PlayerType.Bot && uiPlayers[i].character != null)
            {
                switch (Singleton<SettingsManager>.Instance.botDifficulty)
                {
                    case SettingsManager.BotDifficulty.easy:
                        uiPlayers[i].character.SetFacialExpression(FacialExpression.happy, UnityEngine.Random.Range(0.9f, 1.3f));
                        break;
                    case SettingsManager.BotDifficulty.medium:
                        uiPlayers[i].character.SetFacialExpression(FacialExpression.aggressive, UnityEngine.Random.Range(0.9f, 1.3f));
                        break;
                    case SettingsManager.BotDifficulty.hard:
                        uiPlayers[i].character.SetFacialExpression(FacialExpression.retrieving, UnityEngine.Random.Range(0.9f, 1.3f));
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Shakes the bot-count slider only while the fight prompt is visible, and sets the add-bots
    /// label in the same case that OnChangeNumBotsSlider does.
    /// </summary>
    public void ShakeNumBotsSlider()
    {
        if (fightPromptCanvas.enabled)
        {
            numBotsSlider.GetComponent<UIButtonStyle>().Shake();

            if (numBotsSlider.value == 0 && AreMoreBotsRequired())
            {
                numBotsSlider.text.text = LocalizationManager.GetTranslation("ui_add_bots");
            }
        }
    }

    /// <summary>
    /// Hides the lobby canvases before a menu is pushed on top, and starts the shrink-and-lift
    /// tweens that Resume reverses.
    /// </summary>
    public override void Suspend()
    {
        base.Suspend();

        headerCanvas.enabled = false;
        characterGridCanvas.enabled = false;
        fightPromptCanvas.enabled = false;
        fightPromptCanvasGroup.interactable = false;
        footerCanvas.enabled = false;

        // New tweeners are built on each Suspend with auto-kill off, so Resume can still play them
        // backwards after they finish: scale 0.8 and 300 units up over 0.1 s.
        uiPlayersScaleTweener = uiPlayersCanvas.transform.DOScale(0.8f, 0.1f).SetAutoKill(false);
        uiPlayersYPosTweener = uiPlayersCanvas.transform.DOLocalMove(Vector2.up * 300.0f, 0.1f).SetAutoKill(false);

        // Paired with the subscription in ResumeLobby, so controller changes are ignored while
        // another menu is on top.
        ReInput.ControllerConnectedEvent -= OnControllerConnected;
        ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;

        for (int i = 0; i < uiPlayers.Length; ++i)
        {
            // Empty Available slots are hidden; ResumeLobby shows them again.
            if (uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Available)
            {
                uiPlayers[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Started by the ReadyCharge setter. It waits 0.25 s of unscaled time and re-enables the
    /// navigation the setter disabled. It then records the bot and human counts in SettingsManager
    /// before pushing the match settings menu.
    /// </summary>
    public IEnumerator UIResponse_Continue()
    {
        float t = 0;
        while (t < 0.25f)
        {
            t += Time.unscaledDeltaTime;
            yield return null;
        }

        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;

        Singleton<SettingsManager>.Instance.numBots = GetNumBotUIPlayers();
        Singleton<SettingsManager>.Instance.numPlayers = GetNumHumanUIPlayers();

        UIMenuBase menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.MatchSettings);

        if (menu != null)
        {
            Singleton<UIManager>.Instance.PushMenu(menu, false);
        }
    }

    /// <summary>
    /// Leaving the lobby resets every slot and pops this menu. If the stack is then empty, it
    /// pushes the main menu so a menu stays on screen, then plays the back sound.
    /// </summary>
    public override void UIResponse_Close()
    {
        ResetAllPlayers();

        Singleton<UIManager>.Instance.PopMenu(true);

        if (Singleton<UIManager>.Instance.GetNumMenusInStack() == 0)
        {
            UIMenuBase menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Main);

            if (menu != null)
            {
                Singleton<UIManager>.Instance.PushMenu(menu, true);
            }
        }

        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/back");
    }
}
