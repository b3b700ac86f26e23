/*
 * Runs one lobby player slot, which takes a player from the first join press through character and
 * hat choice to ready-up, and then to team choice in the match settings menu. SetupUIPlayer caches
 * the lobby menu and the prompt objects under the circle. Reset and AssignInputDevice then give
 * the slot a joystick, a keyboard map or nothing, and that decides whether it is Disabled or
 * Available. Update reads Rewired input every frame and drives SetReadyState and SelectGridCell,
 * which keep the circle, prompts, icon and character model in step with the chosen grid cell.
 * Stick movement is handled edge-triggered, using the axis state stored at the end of the previous
 * frame.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UILobbyPlayer : UIPlayer
{

    private static Vector3 modelEulerAngles = new Vector3(80f, 0f, 90f);
    /// <summary>
    /// Stick threshold for every movement check; an axis must pass ±0.2 before it counts as a move
    /// or a team change.
    /// </summary>
    private static float deadZone = 0.2f;
    /// <summary>
    /// Join action name for most controllers; the Switch variant below replaces it whenever
    /// UIManager reports a Switch joystick for this player.
    /// </summary>
    public static string joinAction = "Dash";
    public static string joinActionSwitch = "UISubmit";
    /// <summary>
    /// The Back action names follow the same Switch/non-Switch choice as the join actions.
    /// </summary>
    private static string backAction = "Back";
    private static string backActionSwitch = "UICancel";
    /// <summary>
    /// The input source found by AssignInputDevice; None leaves the slot disabled and makes Update
    /// return at once.
    /// </summary>
    public enum InputDevice {
        None,
        Joystick,
        Keyboard,
        KeyboardTwo
    }
    public InputDevice inputDevice;
    private UIMenuLobby uiMenuLobby;
    /// <summary>
    /// Set to false by SetupUIPlayer and Reset; no other method in this class reads or writes it.
    /// </summary>
    private bool isSelectingTeam;
    /// <summary>
    /// Neutral grey shown while the slot has no confirmed character; Ready and team colours replace
    /// it.
    /// </summary>
    private Color circleColorSelecting = new Color(0.85f, 0.85f, 0.85f, 1f);
    public Sprite circleSpriteDashed;
    public Sprite circleSpriteSolid;
    public Sprite circleSpriteFilled;
    public Sprite circleSpriteLocked;
    protected UIPlayerIcon playerIcon;
    private GameObject joinPrompt;
    private GameObject readyPrompt;
    private GameObject lockedPrompt;
    private GameObject lockedOverlay;
    public UIDotNavigation hatNavigation;

    /// <summary>
    /// Lifecycle of a slot: Disabled (hidden), Available (waiting for a join press), Selecting
    /// (browsing the grid) and Ready (locked in). Only SetReadyState changes it, and it assigns the
    /// new value only after its own switch has run.
    /// </summary>
    public enum ReadyState {
        Disabled,
        Available,
        Selecting,
        Ready
    }
    public ReadyState readyState;
    /// <summary>
    /// The grid cell this player currently points at, or null; SelectGridCell keeps it paired with
    /// the cell's OnSelect/OnDeselect calls.
    /// </summary>
    public UICharacterGridCell currentGridCell;
    /// <summary>
    /// Set when the press that joined or readied up is still held, so that it cannot count as the
    /// hold-to-start press; only a fresh press while Ready clears it.
    /// </summary>
    private bool inputDashBlocked;
    /// <summary>
    /// True only after SetVibration; StopVibration uses it to skip work, so pulses started by
    /// StartVibration are not tracked here.
    /// </summary>
    private bool controllerIsVibrating;

    /// <summary>
    /// Raised when Back is pressed in the Available state and no lobby player is selecting or
    /// ready.
    /// </summary>
    public UnityEvent OnBackButtonPressed = new UnityEvent();

    /// <summary>
    /// Whether each stick axis was past the dead zone in the previous frame, as written by
    /// ChangeMovementAxesIntoButtons. While either is true, stick moves are ignored, so a held
    /// stick fires once rather than every frame.
    /// </summary>
    private bool xAxisInUse;
    private bool yAxisInUse;

    /// <summary>
    /// Must run before Reset and Update: it caches the lobby menu and the four child objects that
    /// later methods use. Find(...).gameObject throws if a child with that name is missing under
    /// the circle.
    /// </summary>
    public override void SetupUIPlayer(int playerID) {
        uiMenuLobby = UIManager.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
        base.SetupUIPlayer(playerID);

        circle.color = circleColorSelecting;
        circle.sprite = circleSpriteDashed;
        joinPrompt = circle.transform.Find("JoinPrompt").gameObject;
        readyPrompt = circle.transform.Find("ReadyPrompt").gameObject;
        lockedPrompt = circle.transform.Find("LockedPrompt").gameObject;
        lockedOverlay = circle.transform.Find("LockedOverlay").gameObject;

        // The locked overlay starts hidden; only SelectGridCell and SelectAltGridCell show it
        // again, for locked cells.
        lockedOverlay.SetActive(false);

        // The icon is created only once, so calling setup again reuses the existing instance
        // instead of stacking copies.
        if(playerIcon == null) {
            playerIcon = Instantiate(uiMenuLobby.lobbyPlayerPlayerIconPrefab, circle.transform);
            // Unity multiplies all four Color channels, so (0.85, 0.85, 0.85, 1) × 0.9 gives a
            // slightly darker grey at 0.9 alpha.
            playerIcon.SetColor(circleColorSelecting * 0.9f);
        }
        
        ScheduleLayoutUpdate();
        isSelectingTeam = false;
    }

    /// <summary>
    /// Turns the slot back into a human player for its Rewired id and picks the input again. Update
    /// also calls it when a bot slot's owner presses join, which hands the slot back to that
    /// person.
    /// </summary>
    public override void Reset() {
        base.Reset();
        rewiredPlayer = ReInput.players.GetPlayer(playerID);
        playerType = PlayerType.Human;
        playerIcon.SetPlayer(playerID, playerType);
        // AssignInputDevice may itself disable the slot or move it from Disabled to Available, so
        // the check below only covers slots that were already enabled.
        AssignInputDevice();
        isSelectingTeam = false;
        controllerIsVibrating = false;
        // An enabled slot goes back to Available, which clears its cell, model and prompts; a
        // Disabled slot stays hidden.
        if(readyState != ReadyState.Disabled) {
            SetReadyState(ReadyState.Available);
        }
    }

    /// <summary>
    /// Gives this player a joystick if one is attached, or else claims a keyboard map that no other
    /// player has enabled. The result then decides whether the slot is shown. With the
    /// second-keyboard option on, the first keyboard player gets map one, the next gets map two and
    /// a third gets None. With the option off, the first keyboard player claims both maps, so any
    /// further keyboard player gets None.
    /// </summary>
    public void AssignInputDevice() {
        inputDevice = InputDevice.None;
        if(rewiredPlayer.controllers.joystickCount >= 1) { // if player has controller...
            inputDevice = InputDevice.Joystick;         // ... assign controller
        } else {
            // Both of this player's keyboard maps are switched off first, so the steps below start
            // fresh and a map this player held earlier can go to whoever asks first.
            rewiredPlayer.controllers.maps.SetMapsEnabled(false, SettingsManager.Rewired_MapID_Keyboard_One);
            rewiredPlayer.controllers.maps.SetMapsEnabled(false, SettingsManager.Rewired_MapID_Keyboard_Two);
            if(SettingsManager.Instance.GameOptions.secondKeyboardAllowed) { // Extra keyboard setting enabled. Add both maps as long as they haven't already been taken.
                if(AssignKeyboardMapIfAvailable(SettingsManager.Rewired_MapID_Keyboard_One)) {
                    inputDevice = InputDevice.Keyboard;
                } else if(AssignKeyboardMapIfAvailable(SettingsManager.Rewired_MapID_Keyboard_Two)) {
                    inputDevice = InputDevice.KeyboardTwo;
                } else {
                    rewiredPlayer.controllers.hasKeyboard = false;
                    inputDevice = InputDevice.None;
                }
            } else { // normal mode. Just set this player to have either of the keyboards.
                if(AssignKeyboardMapIfAvailable(SettingsManager.Rewired_MapID_Keyboard_One)) {
                    // Normal mode gives this single keyboard player both layouts, which also keeps
                    // map two away from every other player.
                    AssignKeyboardMapIfAvailable(SettingsManager.Rewired_MapID_Keyboard_Two);
                    inputDevice = InputDevice.Keyboard;
                } else {
                    rewiredPlayer.controllers.hasKeyboard = false;
                    inputDevice = InputDevice.None;
                }
            }
        }

        // Other players' AssignKeyboardMapIfAvailable calls only look at players with hasKeyboard
        // set, so this flag must match the maps enabled above.
        rewiredPlayer.controllers.hasKeyboard = inputDevice == InputDevice.Keyboard || inputDevice == InputDevice.KeyboardTwo;
        
        if(playerType == PlayerType.Human && inputDevice == InputDevice.None) { // If this player has no input device, disable it
            SetReadyState(ReadyState.Disabled, skipAnimation: true);
            SelectGridCell(null);
        } else { // If this player has some input device, enable it.
            // More than three joysticks means four or more controllers, which fill the slots; a
            // keyboard player is then hidden and the lobby is told so.
            if(playerType == PlayerType.Human && (inputDevice == InputDevice.Keyboard || inputDevice == InputDevice.KeyboardTwo) && ReInput.controllers.joystickCount > 3) { // keyboard assigned, but four controllers are in use: do not enable this keyboard player.
                if(uiMenuLobby != null) {
                    uiMenuLobby.keyboardPlayersAreHidden = true;
                }
                SetReadyState(ReadyState.Disabled, skipAnimation: true);
                SelectGridCell(null);
            } else if(inputDevice != InputDevice.None && playerType == PlayerType.Human && readyState == ReadyState.Disabled) { // only set available if previously disabled
                SetReadyState(ReadyState.Available);
            }
        }

        // The join and ready prompts are set up again here because the glyph depends on the device
        // just assigned, Switch or other.
        if(inputDevice != InputDevice.None) { // we have an input device... 
            if(joinPrompt != null) {
                joinPrompt.GetComponentInChildren<ButtonPrompt>().Init(rewiredPlayer, UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction);
            }
            if(readyPrompt != null) {
                readyPrompt.GetComponentInChildren<ButtonPrompt>().Init(rewiredPlayer, UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction);
            }
        }
    }

    /// <summary>
    /// Returns true and enables the map for this player only when no other player with a keyboard
    /// already has that map category enabled. Off PC it always returns false, so those players end
    /// up without a keyboard.
    /// </summary>
    private bool AssignKeyboardMapIfAvailable(int mapID) {
        if(SettingsManager.Instance.currentPlatform != SettingsManager.Platform.PC) { // exclude all maps but one on Switch since there are no kb+m
            return false;
        }

        for(int i = 0; i < ReInput.players.Players.Count; i ++) {
            if(ReInput.players.Players[i] == rewiredPlayer) // skip this player
                continue;

            if(ReInput.players.Players[i].controllers.hasKeyboard) { // another player has a keyboard, check whether it is already using any enabled keyboard maps
                // Only keyboard maps of controller id 0 are checked, and a map counts as taken
                // only while it is enabled.
                foreach(ControllerMap map in ReInput.players.Players[i].controllers.maps.GetMaps(ControllerType.Keyboard, 0)) {
                    if(map.categoryId == mapID && map.enabled) { // map already in use
                        return false;
                    }
                }
            }
        }

        rewiredPlayer.controllers.maps.SetMapsEnabled(true, mapID);
        return true;
    }

    /// <summary>
    /// Changes the slot's state, playing the matching circle animation and updating prompts, icon,
    /// model and grid selection. The animation block runs even when newState equals the current
    /// state; for example, Ready to Ready replays the punch. Everything after the equality check
    /// runs only on a real change.
    /// </summary>
    public void SetReadyState(ReadyState newState, bool skipAnimation = false) {
        if(newState != readyState && newState != ReadyState.Disabled) {
            Debug.Log("[Lobby] PLAYER " + playerID + " " + playerType + " " + readyState + " -> " + newState);
        }

        if(newState == ReadyState.Disabled) { // disable
                   
            // Disabling hides the icon at once; the circle then either vanishes or shrinks to 25%
            // over 0.1 s before Disable runs.
            playerIcon.SetActive(false);

            // DOKill stops any running circle tween, so a shrink or punch already in progress
            // cannot fight the new one.
            circle.transform.DOKill();

            if(skipAnimation) {
                gameObject.SetActive(false);
            } else {
                // The shrink ends in Disable, which checks readyState again, so a slot re-enabled
                // during those 0.1 s is not hidden afterwards.
                circle.transform.DOScale(Vector3.one * 0.25f, 0.1f).OnComplete(Disable);
            }

        } else if(readyState == ReadyState.Disabled) { // enable from Disabled state
            // Coming back from Disabled, the slot is activated first so its tweens can run. The
            // circle then grows from half size to full with an overshoot.
            gameObject.SetActive(true);
            circle.transform.DOKill();
            circle.transform.localScale = Vector3.one;
            circle.transform.DOScale(Vector3.one * 0.5f, 0.2f).SetEase(Ease.OutBack).From();
        
        } else if(newState == ReadyState.Ready) { // Ready animation
            circle.transform.DOKill();
            circle.transform.localScale = Vector3.one;
            // Punch of 10% scale over 0.2 s with two vibrations and no elasticity, a short bump
            // that confirms the ready-up.
            circle.transform.DOPunchScale(Vector3.one * 0.1f, 0.2f, 2, elasticity: 0f);
        }

        if(readyState == newState)
            return;

        // readyState still holds the old value inside this switch, so the cases can react to where
        // the slot came from. No case handles Disabled, so disabling only updates the field and
        // the lobby check.
        switch (newState)
        {
            case ReadyState.Available:
                if(joinPrompt != null) {
                    joinPrompt.SetActive(true);
                }
                if(readyPrompt != null) {
                    readyPrompt.SetActive(false);
                }
                if(lockedPrompt != null) {
                    lockedPrompt.SetActive(false);
                }
                // Returning to Available releases the grid cell and removes the model, so the cell
                // becomes free for other players.
                SelectGridCell(null);
                circle.color = circleColorSelecting;
                circle.sprite = circleSpriteDashed;

                playerIcon.SetActive(false);
                SetCharacterModel(null);
                hatNavigation.Hide();
                break;
            case ReadyState.Selecting:
                if(joinPrompt != null) {
                    joinPrompt.SetActive(false);
                }                     

                playerIcon.SetActive(true);
                // A player stepping back from Ready keeps their cell. A fresh joiner gets a random
                // free cell, and if none is free they stay without a cell.
                if(currentGridCell != null) {
                    SelectGridCell(currentGridCell);
                } else {
                    if(uiMenuLobby != null) {
                        UICharacterGridCell gridCell = uiMenuLobby.GetRandomAvailableGridCell();
                        if(gridCell != null) {
                            SelectGridCell(gridCell);
                        }                        
                    }
                }
                // The grow effect makes the model rise from 75% scale, and only for a fresh join,
                // not when stepping back from Ready.
                if(readyState != ReadyState.Ready) { // don't do this grow anim when stepping back from ready
                    characterOffset.transform.DOScale(0.75f, 0.1f).SetEase(Ease.OutExpo).From();
                }
                
                if(character != null) {
                    character.TriggerAnim("Idle");
                    character.SetFacialExpression(character.idleFace, 0.7f);
                }
                break;
            case ReadyState.Ready:
                if(joinPrompt != null) {
                    joinPrompt.SetActive(false);
                }
                if(readyPrompt != null) {
                    readyPrompt.SetActive(false);
                }
                if(lockedPrompt != null) {
                    lockedPrompt.SetActive(false);
                }
                playerIcon.SetActive(true);

                // The Ready visuals and the cell's OnReady call all depend on having a cell.
                // Without one, the slot still becomes Ready but keeps its selecting look.
                if(currentGridCell != null) {
                    currentGridCell.OnReady(this);
                    circle.color = currentGridCell.backgroundColorCharacter;
                    circle.sprite = circleSpriteFilled;
                    playerIcon.SetColor(currentGridCell.borderColor);
                    if(character != null) {
                        // The Idle trigger is cleared first so that a pending Idle from the
                        // Selecting step cannot override the Wave.
                        character.anim.ResetTrigger("Idle");
                        character.TriggerAnim("Wave");
                        character.SetFacialExpression(character.victoryFace, 0.7f);
                    }
                }                
                hatNavigation.Hide();
                break;
        }

        // The state is stored only here, after the switch, so every call made above still saw the
        // previous state.
        readyState = newState;

        // The all-ready check runs only while the lobby is the current menu, so state changes made
        // elsewhere, such as in match settings, do not set it off.
        if(uiMenuLobby != null) {
            UIMenuBase currentMenu = UIManager.Instance.GetCurrentMenu();
            if(currentMenu != null) {
                if(currentMenu == uiMenuLobby) { // Only check when in the lobby
                    uiMenuLobby.CheckIfAllPlayersAreReady();
                }
            }
        }

    }

    /// <summary>
    /// Called when the disable shrink finishes. It hides the object only if no later call
    /// re-enabled the slot in the meantime.
    /// </summary>
    protected override void Disable() {
        if(readyState == ReadyState.Disabled) {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Turns this slot into a bot and readies it at once. It uses the given cell, or a random free
    /// cell if null, and may then pick a hat that no Ready player is wearing.
    /// </summary>
    public void SetBot(UICharacterGridCell gridCell) {
        gameObject.SetActive(true);
        playerType = PlayerType.Bot;
        playerIcon.SetPlayer(playerID, playerType);

        if(uiMenuLobby != null) {
            if(gridCell == null) {                         
                UICharacterGridCell gridCell2 = uiMenuLobby.GetRandomAvailableGridCell();
                if(gridCell2 != null) {
                    SelectGridCell(gridCell2);
                }
            } else {
                SelectGridCell(gridCell);
            }
        }

        if(SettingsManager.Instance.GameOptions.botsWearHats) {
            // if "Hats for unlocked' check for unlocked and non duplicated hats, then just select none

            character.equippedHat = GameManager.Instance.GetRandomUnlockedHatForCharacter(character.characterType);

            // iterate a few times through a set of randomly generated hats in an attempt to find a hat that is unlocked and not already in use,
            // if a hat could not be found after iterating throught all unlocked hats, just set it to none.
            int unlockedHats = GameManager.Instance.GetNumUnlockedHatsForCharacter(character.characterType);
            // Makes up to unlockedHats + 1 tries, moving to the next unlocked hat after each
            // failed one. For example, with 3 unlocked hats, tries 0 to 2 move on, and try 3 sets
            // None and the loop ends. A hat counts as free only if it is unlocked and no Ready
            // player wears it.
            for(int i = 0; i < unlockedHats + 1; i++) {
                if(!IsAnotherPlayingWearingMyHat() && GameManager.Instance.IsHatUnlockedForCharacter(character.characterType, character.equippedHat)) {
                    break; // free hat found!
                }

                if(i == unlockedHats) { // hats could not be found!
                    character.equippedHat = HatType.None;
                } else { // try different hat
                    character.equippedHat = GameManager.Instance.GetNextUnlockedHatForCharacter(character.characterType, character.equippedHat);
                }
            }

            character.SetHat();
        }
        // Hats are settled before the slot becomes Ready, so later bots see this hat through
        // IsAnotherPlayingWearingMyHat.
        SetReadyState(ReadyState.Ready);
    }

    /// <summary>
    /// Compares only against other slots that are Ready, so hats on players who are still selecting
    /// are ignored.
    /// </summary>
    private bool IsAnotherPlayingWearingMyHat() {
        for(int i = 0; i < uiMenuLobby.uiPlayers.Length; i++) {
            if(uiMenuLobby.uiPlayers[i] == this)
                continue;
            if(uiMenuLobby.uiPlayers[i].readyState == ReadyState.Ready) {
                if(uiMenuLobby.uiPlayers[i].character.equippedHat == this.character.equippedHat) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Assigns a team and recolours the circle and icon to match. When the team has really changed,
    /// it slides the model in from one side and tells the match settings Teams module about the
    /// move. Team 0 goes back to the cell-based colours.
    /// </summary>
    public override void SetTeam(int team) {
        bool teamHasChanged = false;
        if(this.team != team) {
            teamHasChanged = true;
            // The model slides in from +16 for team 1 and from −16 for team 2. The tween starts at
            // the offset and ends at zero, and position is reset first so interrupted slides do
            // not add up.
            if(team != 0) {
                characterOffset.transform.localPosition = Vector3.zero;
                if(team == 1) {
                    characterOffset.transform.DOLocalMove(new Vector2(16f, 0f), 0.15f, false).From();
                } else {
                    characterOffset.transform.DOLocalMove(new Vector2(-16f, 0f), 0.15f, false).From();
                }
            }
        }

        base.SetTeam(team);

        // With no team, a Ready player shows the character's background colour and anyone else
        // shows the neutral selecting grey.
        if(currentGridCell != null && team == 0) {           
            if(readyState == ReadyState.Ready) {
                circle.color = currentGridCell.backgroundColorCharacter;
            } else {
                circle.color = circleColorSelecting;
            }
            playerIcon.SetColor(currentGridCell.borderColor);
        } else {
            switch (team) {
                case 1:
                    circle.color = ColorManager.Instance.GetTeamBackgroundColor(team);
                    playerIcon.SetColor(character.colorTeamOne);
                    break;
                case 2:
                    circle.color = ColorManager.Instance.GetTeamBackgroundColor(team);
                    playerIcon.SetColor(character.colorTeamTwo);
                    break;
                // Any team number other than 1 or 2, or team 0 without a current cell, leaves the
                // colours as they are.
                default:
                    break;
            }
        }
        // Only a real change goes on to the Teams module, so setting the same team again does not
        // register the player a second time.
        if(!teamHasChanged)
            return;


        UIMenuMatchSettings menu = UIManager.Instance.GetMenu(UIMenuBase.MenuType.MatchSettings) as UIMenuMatchSettings;
		if(menu != null) {
			UIMatchSettingTeamsModule module = menu.GetCurrentMatchSettingModule() as UIMatchSettingTeamsModule;
			if(module != null) {
                module.AssignPlayerToTeam(this, true);
			}
		}
    }

    /// <summary>
    /// Per-frame input handling. In match settings it only processes team changes, and in the lobby
    /// it drives the state machine by readyState. It returns early on a server, with no input
    /// device, or while the event system is not sending navigation events.
    /// </summary>
    void Update() {
        if(NetMode.IsServer) { return; }

        if(inputDevice == InputDevice.None) { // no input device: escape.
            return;
        }

        if(!UIManager.Instance.eventSystem.sendNavigationEvents) {
            return;
        }

        UIMenuBase currentMenu = UIManager.Instance.GetCurrentMenu();
        // in match settings, ready players can change team...
        if(playerType == PlayerType.Human && currentMenu != null && currentMenu.MenuID == UIMenuBase.MenuType.MatchSettings) { 
           UIMenuMatchSettings menu = currentMenu as UIMenuMatchSettings;
            if(menu != null) {
                // Team changes only happen on the Teams page. Left picks team 1 and right picks
                // team 2, each firing once per stick push because of the axis-in-use flags.
                if(menu.GetCurrentMatchSettingModuleType() == UIMatchSettingModule.MatchSetting.Teams) { // only in Teams module...

                    if(rewiredPlayer.GetAxis("Move Horizontal") < -deadZone) { // move to left team
                        if(!xAxisInUse && !yAxisInUse) {
                            SetTeam(1);
                        }
                    } else if(rewiredPlayer.GetAxis("Move Horizontal") > deadZone) { // move to right team
                        if(!xAxisInUse && !yAxisInUse) {
                            SetTeam(2);
                        }
                    }
                     UIMatchSettingTeamsModule teamsModule = menu.GetCurrentMatchSettingModule() as UIMatchSettingTeamsModule;
                    if(teamsModule != null) {
                        if (rewiredPlayer.GetButtonDown("UIRestore"))
                        {
                            teamsModule.ToggleBotTeams();
                        }
                    }
                    // The axis state must be stored before the early return below, or the next
                    // frame would see a held stick as a new push.
                    ChangeMovementAxesIntoButtons();
                }
            }
            return;
        }

        if(currentMenu != null && currentMenu.MenuID == UIMenuBase.MenuType.Lobby) { // in lobby...

            // only remove bots on A: 
            if(playerType == PlayerType.Bot) {
                // A bot slot still listens to the human Rewired player with the same id. Pressing
                // join or Start turns it back into a human slot, and the bot sliders are
                // refreshed.
                if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction) || rewiredPlayer.GetButtonDown("Start")) { // join with A or Start
                    Reset();

                    if(uiMenuLobby != null) {
                        uiMenuLobby.UpdateBotSliders();
                    }
                    return;
                }
            }

            if(SettingsManager.Instance.currentPlatform == SettingsManager.Platform.Switch) {
                if(rewiredPlayer.GetButtonDown("Start")) { // invite
                    // The Switch controller applet opens on Start at most once per
                    // switchAppletDelay of unscaled time. The shared timestamp throttles this
                    // across all players.
                    if(uiMenuLobby != null && Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(uiMenuLobby.switchAppletTimestamp) > UIMenuLobby.switchAppletDelay) {
                        if(UIManager.Instance.ShowSwitchControllerApplet(6)) { // does not show in edit mode.
                            currentMenu.UpdateMasterButtonPrompts();
                        }
                        uiMenuLobby.switchAppletTimestamp = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
                    }
                }
            }

            switch (readyState)
            {
                case ReadyState.Available:
                    // Select character when A is pressed.
                    if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction)) {
                        StartVibration(0.5f, 0.2f);
                        // The joining press is also the dash button, so the block flag stops it
                        // from reaching the Ready hold-to-start logic when it is still held.
                        SetReadyState(ReadyState.Selecting);
                        inputDashBlocked = true;
                        if(uiMenuLobby != null) {
                            uiMenuLobby.UpdateMasterButtonPrompts();
                        }
                        Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/join", "playerID", playerID);
                    }

                    // Go back when Back (B, keyboard backspace) is pressed.
                    if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? backActionSwitch : backAction) || (inputDevice != InputDevice.KeyboardTwo && rewiredPlayer.GetButtonDown("UICancel"))) { // Trigger if player is NOT using second keyboard or by dedicated back button
                        // Back only leaves the lobby while nobody is selecting or ready; otherwise
                        // it does nothing.
                        if(!uiMenuLobby.AreAnyPlayersReadyOrSelecting()) {
                            OnBackButtonPressed.Invoke();
                        }
                    }

                    // if left or right joystick is moved, punch scale circle to indicate waiting for player to join
                    if(rewiredPlayer.GetAxis("Move Horizontal") < -deadZone || rewiredPlayer.GetAxis("Move Horizontal") > deadZone || rewiredPlayer.GetAxis("Move Vertical") > deadZone || rewiredPlayer.GetAxis("Move Vertical") < -deadZone) {
                        if(!xAxisInUse && !yAxisInUse) {

                            circle.transform.DOKill();
                            circle.transform.localScale = Vector3.one;
                            circle.transform.DOPunchScale(Vector3.one * 0.075f, 0.1f, 2, elasticity: 0f);
                            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/nope");
                        }
                    }

                    break;
                case ReadyState.Selecting:
                    // Unselected? ready up selected character when A is pressed.
                    if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction)) {

                        // Ready-up needs a cell whose current character is unlocked. A locked
                        // character instead shakes the locked prompt and plays "nope".
                        if(currentGridCell != null && GameManager.Instance.IsCharacterUnlocked(currentGridCell.currentCharacter.characterType)) {
                            StartVibration(0.75f, 0.2f);
                            SetReadyState(ReadyState.Ready);
                            // The hat worn at ready-up is saved for that character, so it can come
                            // back next time.
                            GameManager.Instance.SaveLastSelectedHat(character.characterType, character.equippedHat);
                            inputDashBlocked = true;
                            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/ready", "playerID", playerID);

                            if(uiMenuLobby != null) {
                                uiMenuLobby.UpdateHatPrompt(true);
                                uiMenuLobby.UpdateAltCharacterPrompt(true);
                            }

                        } else if(currentGridCell != null) {
                            StartVibration(0.75f, 0.1f);
                            // DOComplete snaps any running shake to its end first, so repeated
                            // presses start from the rest position and do not drift.
                            lockedPrompt.transform.DOComplete();
                            lockedPrompt.transform.DOPunchPosition(new Vector3(-15f, 0f, 0f), 0.4f, 15, 1f);
                            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/nope", "playerID", playerID);
                        }
                    }

                    // Unselect? step back when Back (B, keyboard backspace) is pressed
                    if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? backActionSwitch : backAction) || (inputDevice != InputDevice.KeyboardTwo && rewiredPlayer.GetButtonDown("UICancel"))) { // Trigger if player is NOT using second keyboard or by dedicated back button
                        // Back from Selecting frees the cell and returns the slot to the join
                        // prompt.
                        SetReadyState(ReadyState.Available);
                        if(uiMenuLobby != null) {
                            uiMenuLobby.UpdateMasterButtonPrompts();
                        }
                        Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/back", "playerID", playerID);
                    }

                    // This is hard-coded to "Dash", not the Switch-aware join action. It only
                    // runs while still selecting, so a press that just readied up does not also
                    // switch to the alt character in the same frame.
                    if(readyState == ReadyState.Selecting && rewiredPlayer.GetButtonDown("Dash")) { // alt character...
                        if(currentGridCell != null && currentGridCell.altCharacter != null && GameManager.Instance.IsCharacterUnlocked(currentGridCell.altCharacter.characterType)) {
                            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/alt_character", "playerID", playerID);
                            SelectAltGridCell(currentGridCell);
                            SlideCharacterModelFromDirection(MoveDirection.Right);

                            if(uiMenuLobby != null) {
                                uiMenuLobby.UpdateHatPrompt(true);
                                uiMenuLobby.UpdateAltCharacterPrompt(true);
                            }
                        }
                    }


                    // use joysticks to select character
                    if(uiMenuLobby != null && currentGridCell != null) {
                        UICharacterGridCell newGridCell = null;
                        if(rewiredPlayer.GetAxis("Move Horizontal") < -deadZone) { // move to gridCell on the left
                            if(!xAxisInUse && !yAxisInUse) {
                                newGridCell = uiMenuLobby.GetNextAvailableGridCell(currentGridCell, MoveDirection.Left);
                                if(newGridCell != null) {
                                    SelectGridCell(newGridCell);
                                    SlideCharacterModelFromDirection(MoveDirection.Left);
                                    Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/select", "playerID", playerID);
                                } else {
                                    currentGridCell.JiggleInDirection(MoveDirection.Left);
                                }
                            }
                        } else if(rewiredPlayer.GetAxis("Move Horizontal") > deadZone) { // move to gridCell on the right
                            if(!xAxisInUse && !yAxisInUse) {
                                newGridCell = uiMenuLobby.GetNextAvailableGridCell(currentGridCell, MoveDirection.Right);
                                if(newGridCell != null) {
                                    SelectGridCell(newGridCell);
                                    SlideCharacterModelFromDirection(MoveDirection.Right);
                                    Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/select", "playerID", playerID);
                                } else {
                                     currentGridCell.JiggleInDirection(MoveDirection.Right);
                                }
                            }
                         }

                        if(rewiredPlayer.GetAxis("Move Vertical") > deadZone) { // move to gridCell above
                            if(!xAxisInUse && !yAxisInUse) {
                                newGridCell = uiMenuLobby.GetNextAvailableGridCell(currentGridCell, MoveDirection.Up);
                                if(newGridCell != null) {
                                    SelectGridCell(newGridCell);
                                    SlideCharacterModelFromDirection(MoveDirection.Up);
                                    Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/select", "playerID", playerID);
                                } else {
                                    currentGridCell.JiggleInDirection(MoveDirection.Up);
                                }
                            }
                        } else if (rewiredPlayer.GetAxis("Move Vertical") < -deadZone) { // move to gridCell below
                            if(!xAxisInUse && !yAxisInUse) {
                                newGridCell = uiMenuLobby.GetNextAvailableGridCell(currentGridCell, MoveDirection.Down);
                                if(newGridCell != null) {
                                    SelectGridCell(newGridCell);
                                    SlideCharacterModelFromDirection(MoveDirection.Down);
                                    Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/select", "playerID", playerID);
                                } else {
                                    currentGridCell.JiggleInDirection(MoveDirection.Down);
                                }
                            }
                        }
                    }

                    // ... or by clicking L/R shoulder cycle through unlocked hat. 
                    if((rewiredPlayer.GetButtonDown("R Shoulder") || rewiredPlayer.GetButtonDown("L Shoulder")) && character != null) {
                        int numHatsUnlocked = GameManager.Instance.NumHatsUnlockedForCharacter(character.characterType);
                        int unlockedHatIndex = GameManager.Instance.GetUnlockedHatIndex(character.characterType, character.equippedHat);
                        if(numHatsUnlocked <= 1) { // does not have multiple hats - flash locked prompts
                            hatNavigation.FlashCross();
                        } else { // has multiple hats - cycle through them
                            
                            HatType newHatType = HatType.None;
                            bool changeHat = false;
                            // L is checked first, so pressing both shoulders in the same frame
                            // counts as a step back.
                            if(rewiredPlayer.GetButtonDown("L Shoulder")) { // step backwards
                                if(unlockedHatIndex > 0) {
                                    newHatType = GameManager.Instance.GetPreviousUnlockedHatForCharacter(character.characterType, character.equippedHat);
                                    hatNavigation.MoveLeft();
                                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/change_hat_left");
                                } else {
                                    newHatType = GameManager.Instance.GetLastUnlockedHatForCharacter(character.characterType);
                                    hatNavigation.JumpToEnd(GameManager.Instance.GetUnlockedHatIndex(character.characterType, newHatType));
                                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/change_hat_right");
                                }
                                changeHat = true;
                            } else if(rewiredPlayer.GetButton("R Shoulder")) { // step forward
                                if(unlockedHatIndex < numHatsUnlocked - 1) {
                                    newHatType = GameManager.Instance.GetNextUnlockedHatForCharacter(character.characterType, character.equippedHat);
                                    hatNavigation.MoveRight();
                                    changeHat = true;
                                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/change_hat_right");
                                } else {
                                    newHatType = HatType.None;
                                    hatNavigation.JumpToStart();
                                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/change_hat_left");
                                }
                                changeHat = true;
                            }
                            if(changeHat) {
                                character.equippedHat = newHatType;
                                character.SetHat();
                                character.BounceCurrentHat();
                                StartVibration(0.75f, 0.1f);
                                // The change-hat particle effect is played here only when the new
                                // hat is None, at the hat's position.
                                if(newHatType == HatType.None) {
                                    if(uiMenuLobby != null) {
                                        uiMenuLobby.PlayChangeHatPFX(character.GetHatInstancePos());
                                    }
                                }
                                // Every hat change is saved right away for this character, not
                                // only on ready-up.
                                GameManager.Instance.SaveLastSelectedHat(character.characterType, character.equippedHat);
                            }
                        }                                                
                    }

                    break;
                case ReadyState.Ready:
                    if(playerType != PlayerType.Bot) {
                        // new game / dash out of ready up
                        if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction)) { // start game when all players and master press A
                            // A fresh press while Ready clears the block, so only a press started
                            // after readying can charge the start.
                            inputDashBlocked = false;
                            if(uiMenuLobby != null){
                                uiMenuLobby.AreAllPlayersReady();
                            }
                            if(uiMenuLobby != null && uiMenuLobby.AreMoreBotsRequired()) { // we need more bots.
                                StartVibration(0.75f, 0.1f);
                                uiMenuLobby.ShakeNumBotsSlider();
                            }
                        }

                        // Holding join charges the lobby's shared ReadyCharge by unscaled frame
                        // time, as long as all players are ready and no more bots are needed.
                        // Vibration rises along an ease-out curve up to 0.5. Every human in Ready
                        // who holds the button adds to the same counter.
                        if(!inputDashBlocked && rewiredPlayer.GetButton(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? joinActionSwitch : joinAction) && uiMenuLobby != null && uiMenuLobby.AreAllPlayersReady() && !uiMenuLobby.AreMoreBotsRequired()) {
                            // The charge stops growing at readyChargeDuration; once it reaches
                            // that, vibration is stopped.
                            if(uiMenuLobby.ReadyCharge < UIMenuLobby.readyChargeDuration) {
                                uiMenuLobby.ReadyCharge += Time.unscaledDeltaTime;
                                SetVibration(Easing.EaseOut(uiMenuLobby.ReadyCharge / UIMenuLobby.readyChargeDuration) * 0.5f);
                            }
                            if(uiMenuLobby.ReadyCharge >= UIMenuLobby.readyChargeDuration) { // start game
                                StopVibration();
                            }
                        } else {
                            StopVibration();
                        }

                        // Back ready out...
                        if(rewiredPlayer.GetButtonDown(UIManager.Instance.DoesPlayerHaveASwitchJoystick(rewiredPlayer) ? backActionSwitch : backAction) || (inputDevice != InputDevice.KeyboardTwo && rewiredPlayer.GetButtonDown("UICancel"))) { // Trigger if player is NOT using second keyboard or by dedicated back button
                            // Back steps down to Selecting and keeps the cell, so the player can
                            // adjust without searching again.
                            SetReadyState(ReadyState.Selecting);
                            Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/back", "playerID", playerID);
                            if(uiMenuLobby != null) {
                                uiMenuLobby.UpdateHatPrompt(true);
                                uiMenuLobby.UpdateAltCharacterPrompt(true);
                            }
                        }
                    }

                    break;
                default:
                    break;
            }
        }

        // Runs last so the next frame compares against this frame's stick position; this is what
        // turns the axes into one-shot presses.
        ChangeMovementAxesIntoButtons();
    }

    /// <summary>
    /// True only when both players exist and the UI's current master player is this slot's Rewired
    /// player.
    /// </summary>
    private bool IsMasterPlayer() {
        Rewired.Player masterPlayer = UIManager.Instance.GetCurrentMasterPlayer();
        if(masterPlayer == null || rewiredPlayer == null) {
            return false;
        } else {
            if(masterPlayer == rewiredPlayer) {
                return true;
            }
        }        
        return false;
    }

    /// <summary>
    /// Stores whether each axis is past ±0.2 right now. For example, a stick held at −0.5 for three
    /// frames moves once on the first frame and is blocked on the next two, until it comes back
    /// inside the dead zone.
    /// </summary>
    private void ChangeMovementAxesIntoButtons() {
        if(rewiredPlayer != null) {
            xAxisInUse = Mathf.Abs(rewiredPlayer.GetAxis("Move Horizontal")) > deadZone;
            yAxisInUse = Mathf.Abs(rewiredPlayer.GetAxis("Move Vertical")) > deadZone;
        }
    }

    /// <summary>
    /// Points this player at a cell, or at none when null. It calls OnDeselect on the old cell only
    /// when the target differs. The model is rebuilt only if the cell changed or no model exists
    /// yet. Circle, prompts, overlay and hat navigation then follow the cell's lock state.
    /// </summary>
    private void SelectGridCell(UICharacterGridCell targetGridCell) {
        if(currentGridCell != null && targetGridCell != currentGridCell) {
            currentGridCell.OnDeselect(this);
        }
        
        if(targetGridCell != null) {
            targetGridCell.OnSelect(this);
            // Picking the same cell again keeps the existing model, and with it any hat changed in
            // the meantime.
            if(character == null || targetGridCell != currentGridCell) {
                SetCharacterModel(targetGridCell.currentCharacter);
            }
            currentGridCell = targetGridCell;

            if(playerIcon != null) {
                playerIcon.SetColor(targetGridCell.borderColor);
            }
            circle.color = circleColorSelecting;
            // Locked cells show the lock sprite, the overlay and the locked prompt instead of the
            // ready prompt, which matches Update's refusal to ready up on a locked character.
            if(targetGridCell.lockState == UICharacterGridCell.LockState.Unlocked) {
                circle.sprite = circleSpriteDashed;
                lockedOverlay.SetActive(false);
            } else {
                circle.sprite = circleSpriteLocked;
                lockedOverlay.SetActive(true);
            }            
            playerIcon.SetColor(targetGridCell.borderColor);
            if(readyPrompt != null) {
                readyPrompt.SetActive(targetGridCell.lockState == UICharacterGridCell.LockState.Unlocked);
            }
            if(lockedPrompt != null)
           {
                lockedPrompt.SetActive(targetGridCell.lockState == UICharacterGridCell.LockState.Locked);
            }
            
            if(uiMenuLobby != null) {
                uiMenuLobby.UpdateHatPrompt(true);
                uiMenuLobby.UpdateAltCharacterPrompt(true);
            }
            // Hat navigation reads the character set just above, so the model must be in place
            // before this line.
            hatNavigation.Show(GameManager.Instance.NumHatsUnlockedForCharacter(targetGridCell.currentCharacter.characterType), GameManager.Instance.GetUnlockedHatIndex(character.characterType, character.equippedHat));
        } else {
            currentGridCell = null;
        }
    }

    /// <summary>
    /// Switches the current cell to its alternate character and always rebuilds the model from the
    /// cell's currentCharacter, read after OnSelectAltCharacter. It then takes the other players
    /// off this cell.
    /// </summary>
    private void SelectAltGridCell(UICharacterGridCell targetGridCell) {
        if(targetGridCell == null)
            return;

        targetGridCell.OnSelectAltCharacter();
        SetCharacterModel(targetGridCell.currentCharacter);

        currentGridCell = targetGridCell;

        if(playerIcon != null) {
            playerIcon.SetColor(targetGridCell.borderColor);
        }
        circle.color = circleColorSelecting;
        if(targetGridCell.lockState == UICharacterGridCell.LockState.Unlocked) {
            circle.sprite = circleSpriteDashed;
            lockedOverlay.SetActive(false);
        } else {
            circle.sprite = circleSpriteLocked;
            lockedOverlay.SetActive(true);
        }
        playerIcon.SetColor(targetGridCell.borderColor);
        if(readyPrompt != null) {
            readyPrompt.SetActive(targetGridCell.lockState == UICharacterGridCell.LockState.Unlocked);
        }
        if(lockedPrompt != null)
       {
            lockedPrompt.SetActive(targetGridCell.lockState == UICharacterGridCell.LockState.Locked);
        }
        
        if(uiMenuLobby != null) {
            uiMenuLobby.UpdateAltCharacterPrompt(true);
        }
        hatNavigation.Show(GameManager.Instance.NumHatsUnlockedForCharacter(targetGridCell.currentCharacter.characterType), GameManager.Instance.GetUnlockedHatIndex(character.characterType, character.equippedHat));
        // This runs last, so the other players are moved off only after this player's display is
        // fully set.
        targetGridCell.BootAllOtherPlayersExceptMe(this);
    }

    /// <summary>
    /// Starts the model 16 units off to the side for horizontal moves, or 8 units up or down for
    /// vertical ones, and tweens it back to zero over 0.15 s. An unknown direction gives a zero
    /// offset and no visible slide.
    /// </summary>
    private void SlideCharacterModelFromDirection(MoveDirection direction) {
        Vector2 offsetDirection = Vector2.zero;
        switch (direction)
        {
            case MoveDirection.Left:
                offsetDirection = new Vector2(-1f, 0f) * 16f;
                break;
            case MoveDirection.Right:
                offsetDirection = new Vector2(1f, 0f) * 16f;
                break;
            case MoveDirection.Up:
                offsetDirection = new Vector2(0f, 1f) * 8f;
                break;
            case MoveDirection.Down:
                offsetDirection = new Vector2(0f, -1f) * 8f;
                break;
            default:
                break;
        }
        // Position is reset before the From tween so quick repeated moves always start from the
        // same offset.
        characterOffset.transform.localPosition = Vector3.zero;
        characterOffset.transform.DOLocalMove(offsetDirection, 0.15f, false).From();
    }

    /// <summary>
    /// The parameter hides the currentGridCell field, so the search starts from the cell passed in.
    /// If the lobby finds no free cell, nothing changes.
    /// </summary>
    public void SelectClosestAvailableGridCell(UICharacterGridCell currentGridCell) {
        if(currentGridCell == null)
            return;

        if(uiMenuLobby == null)
            return;

        UICharacterGridCell gridCell = uiMenuLobby.GetClosestAvailableGridCell(currentGridCell);
        if(gridCell != null) {
            SelectGridCell(gridCell);
        }
    }

	/// <summary>
	/// Starts a timed pulse only when vibration is enabled in the game options. Each call starts a
	/// new coroutine and overwrites vibrationRoutine.
	/// </summary>
	public void StartVibration(float intensity, float duration) {
        if(SettingsManager.Instance.GameOptions.vibrationEnabled) {
            vibrationRoutine = Vibrate(intensity, duration);
		    StartCoroutine(vibrationRoutine);
        }		
	}
	private IEnumerator vibrationRoutine;
	/// <summary>
	/// On Switch the pulse is halved in strength and cut to a quarter of its length; 0.75 for 0.2 s
	/// becomes 0.375 for 0.05 s. Each joystick that supports vibration gets its pulse in turn,
	/// waiting out the duration before the next starts.
	/// </summary>
	private IEnumerator Vibrate(float intensity, float duration) {

		if(SettingsManager.Instance.currentPlatform == SettingsManager.Platform.Switch) {
			intensity *= 0.5f;
			duration *= 0.25f;
		}
		
		foreach(Joystick j in rewiredPlayer.controllers.Joysticks) {
			if(j.supportsVibration) {
				j.SetVibration(intensity, intensity);
                // A duration of zero or less leaves the motor running and yields only until the
                // end of the frame; something else must stop it.
                if(duration > 0f) {
				    yield return new WaitForSecondsRealtime(duration);     
                    j.SetVibration(0f, 0f);
                } else {
                    yield return new WaitForEndOfFrame();
                }
			}
		}
	}

    /// <summary>
    /// Sets a steady vibration on every joystick that supports it and marks it, so StopVibration
    /// will later turn it off. The Ready charge uses this.
    /// </summary>
    public void SetVibration(float intensity) {
        if(!SettingsManager.Instance.GameOptions.vibrationEnabled) {
            return;
        }
        foreach(Joystick j in rewiredPlayer.controllers.Joysticks) {
			if(j.supportsVibration) {
				j.SetVibration(intensity, intensity);
			}
		}
        controllerIsVibrating = true;
    }

    /// <summary>
    /// Does nothing unless SetVibration started a vibration, so calling it every frame from the
    /// Ready logic costs little.
    /// </summary>
    public void StopVibration() {
        if(!controllerIsVibrating){
            return;
        }
        foreach(Joystick j in rewiredPlayer.controllers.Joysticks) {
			if(j.supportsVibration) {
                j.SetVibration(0f, 0f);
			}
		}
        controllerIsVibrating = false;
    }

    /// <summary>
    /// Queues a layout update for every slot that is not Disabled, so hidden slots are skipped.
    /// </summary>
    protected override void ScheduleLayoutUpdateForAllPlayers() {
        if(uiMenuLobby == null || uiMenuLobby.uiPlayers == null) {
            return;
        }

        for(int i = 0; i < uiMenuLobby.uiPlayers.Length; i++) {
            if(uiMenuLobby.uiPlayers[i].readyState != ReadyState.Disabled) {
                uiMenuLobby.uiPlayers[i].ScheduleLayoutUpdate();
            }
        }
    }

    /// <summary>
    /// Places the player icon at 135° on the circle's edge, using half the circle's width as the
    /// radius, before the base layout runs. A circle 200 units wide gives a radius of 100.
    /// </summary>
    protected override void UpdateLayout() {
        if(playerIcon == null || circle == null)
            return;

        RectTransform circleRectTransform = circle.GetComponent<RectTransform>();
        playerIcon.SetAnchoredPosition(VectorExt.GetPointOnCircle(135f, circleRectTransform.rect.size.x / 2f));
        base.UpdateLayout();
    }
}
