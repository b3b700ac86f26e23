/*
 * Holds the game's persistent settings and turns them into engine, audio, input and localization
 * changes. Display and audio options, the player's match rules and unlocked items are loaded and
 * saved through DataManager with callbacks. Each load handler defaults or normalizes the data,
 * stores it in a field here, then applies it, and the options are written back when a load step
 * changes them. Keyboard bindings are copied both ways between the options' KeyBindings objects
 * and every player's Rewired keyboard maps, matched by category ID and integer action IDs. Lobby
 * selections such as match type, team mode, bot count and match length feed derived values like
 * the score goal and victory condition.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Rewired;
using Rewired.ComponentControls;
using I2.Loc;
using SOLVEDEX.UI2;

public class SettingsManager : Singleton<SettingsManager>
{
    public enum Platform
    {
        PC,
        Switch,
        Xbox
    }

	/// <summary>
	/// Backing store for GameOptions. OnOptionsLoaded and RestoreDefaultOptions replace it
	/// wholesale, so code holding the old reference keeps a detached object.
	/// </summary>
	[SerializeField] protected GameOptions _gameOptions = new GameOptions();
	/// <summary>
	/// GetAvailableResolutions reuses this list on every call. The same instance is cleared and
	/// refilled, so a list a caller got earlier changes under it on the next call.
	/// </summary>
	List<Resolution> availableResolutions = new List<Resolution>();

	/// <summary>
	/// Rule table read by the match code. After a disk load it and customMatchSettings reference
	/// one object, which is how edits made here reach SaveModifiedMatchSettings.
	/// </summary>
	[SerializeField]
	public MatchSettings MatchSettings = new MatchSettings();

	// Les reglages du joueur, lus puis enregistres separement de la table
	// fournie par le jeu. Ce champ ne revient vers la table chargee que par une
	// affectation explicite.
    MatchSettings customMatchSettings = new MatchSettings();

    /// <summary>
    /// Awake sets this to PC. In this class only the Switch value changes behavior, in
    /// ApplyGraphicsOptions.
    /// </summary>
    public Platform currentPlatform;

    /// <summary>
    /// Rewired map category IDs, compared against ControllerMap.categoryId by GetKeyboardMap.
    /// Keyboard one and two hold the two players' gameplay keys, and the UI category is re-enabled
    /// after defaults are reloaded.
    /// </summary>
    public static int Rewired_MapID_Keyboard_One = 2;
    public static int Rewired_MapID_Keyboard_Two = 4;
    public static int Rewired_MapID_Keyboard_UI = 7;
    /// <summary>
    /// Rewired action IDs, which must equal the IDs in the Rewired input configuration, because
    /// bindings are copied to and from KeyBindings by these numbers. IDs 0 and 1 are axes whose two
    /// keys are told apart by pole, and IsKeyBindingApplied recognizes them as any ID below
    /// Action_ID_Dash.
    /// </summary>
    const int Action_ID_MoveHorizontal = 0;
    const int Action_ID_MoveVertical = 1;
    const int Action_ID_Dash = 2;
    const int Action_ID_Swipe = 3;
    const int Action_ID_Throw = 4;
    const int Action_ID_Back = 5;
    const int Action_ID_UISubmit = 18;
    const int Action_ID_UICancel = 19;
    const int Action_ID_UITabLeft = 24;
    const int Action_ID_UITabRight = 25;
    const int Action_ID_UIRestore = 23;

    public enum MatchType
    {
        DeathMatch,
        GoldenDisc,
        KingOfTheHill,
        HideAndSeek
    }
    public MatchType matchType;
    /// <summary>
    /// Raw team size. teamMatch and TeamCount read it through TeamRosterPolicy rather than
    /// directly.
    /// </summary>
    public int teamCount;
    public int numBots;
    /// <summary>
    /// Human player count. PrepareMatchLength adds it to numBots to size the score goal.
    /// </summary>
    public int numPlayers = 0;
    public bool tieBreaker = false;
    public bool showcaseMode;

    // Declares whether the current match is played in a team mode.
    // Reads and writes go through the shared team-size model.
    public bool teamMatch
    {
        // TeamRosterPolicy decides team mode from teamCount, so the result follows whatever
        // teamCount holds, including values written without this setter.
        get
        {
            return SOLVEDEX.Net.Skeleton.TeamRosterPolicy.IsTeamMode(teamCount);
        }
        set
        {
            // true stores a team size of 2 and false stores 0. Any other team size must be written
            // to teamCount directly.
            teamCount = value ? 2 : 0;
        }
    }

    // Returns the team size used to build the roster, 0 when no team mode is selected.
    public int TeamCount
    {
        get
        {
            return SOLVEDEX.Net.Skeleton.TeamRosterPolicy.EffectiveTeamCount(teamCount);
        }
    }

    public int matchScoreGoal = 10; // Score needed to win the game
    public float goalTimeStart; // How much time it takes a player to score on the opposing team in golden disc
    public static float goalTimeMin = 1f; // The minimum amount of time it can take a player to score in golden disc
    public float roundDuration; // How long the match lasts (in seconds)
    public BotDifficulty botDifficulty = BotDifficulty.medium;
    public bool limitSeekAttempts = true;
    public bool trailerMode = false;
    public bool localizationMode = false;
    public bool demoMode = false;
    public bool debugMode = false;
    public bool announceDLCOne = false;
    public bool announceDLCTwo = false;
    public enum BotDifficulty
    {
        easy,
        medium,
        hard,
        impossible
    }

    /// <summary>
    /// Objects told to refresh their text on each ChangeLanguage call. Entries are only ever added,
    /// never removed or checked for duplicates.
    /// </summary>
    private List<GameObjectLocalization> gameObjectLocalizations = new List<GameObjectLocalization>();

    [SerializeField]
    public UnlockedItems UnlockedItems = new UnlockedItems();

	public GameOptions GameOptions
	{
		get
		{
			// A null backing field is logged but not replaced, and null is returned as is.
			if ( _gameOptions == null )
			{
				Debug.LogError ( "GameOptions are null" );
			}
			return _gameOptions;
		}
		set
		{
			_gameOptions = value;
		}
	}

	public VictoryCondition GetVictoryCondition
    {
        get 
        {
            // Team mode is checked first, so a team game keeps its own victory condition whatever
            // matchType says. SelectVictoryCondition writes to the slot chosen in the same order.
            if ( teamMatch )
            {
                return MatchSettings.victoryConditionTeamUp;
            }
            else if ( matchType == MatchType.GoldenDisc )
            {
                return MatchSettings.victoryConditionGoldenFrisbee;
            }
            else
            {
                return MatchSettings.victoryConditionDeathMatch;
            }
        }
    }

    public bool UseCustomMaps
    {
        get
        {
            // Custom map selection reads true only when the current mode's flag is on and at least
            // one level is disabled; a flag with an empty disabled list reads false. King of the
            // Hill and Hide and Seek always read false.
            if  ( matchType == MatchType.DeathMatch )
            {
				if ( MatchSettings.useCustomMapsForDeathmatch == false )
				{
					return false;
				}
				if ( MatchSettings.GetDisabledLevelPaths ( MatchType.DeathMatch ).Count > 0 )
				{
					return true;
				}
				return false;
            }
            else if ( matchType == MatchType.GoldenDisc )
            {
                if ( MatchSettings.useCustomMapsForGoldenDisc == false )
                {
                    return false;
                }
				if ( MatchSettings.GetDisabledLevelPaths ( MatchType.GoldenDisc ).Count > 0 )
				{
					return true;
				}
				return false;
            }
            return false;
        }
        set
        {
            // The setter changes only the DeathMatch or GoldenDisc flag and ignores other match
            // types. It does not touch the disabled-level lists.
            if  ( matchType == MatchType.DeathMatch )
            {
                MatchSettings.useCustomMapsForDeathmatch = value;
            }
            else if ( matchType == MatchType.GoldenDisc )
            {
                MatchSettings.useCustomMapsForGoldenDisc = value;
            }
        }
    }

    public int NumDisabledMapsForCurrentMatchType
    {
        get
        {
            // Counts disabled level paths for the two modes that support map selection; every
            // other mode gives 0.
            if  ( matchType == MatchType.DeathMatch )
            {
                return MatchSettings.GetDisabledLevelPaths ( MatchType.DeathMatch ) . Count;
            }
            else if ( matchType == MatchType.GoldenDisc)
            {
                return MatchSettings.GetDisabledLevelPaths ( MatchType.GoldenDisc ) . Count;
            }
            return 0;
        }
    }

    void Awake()
    {
        // dont destroy on load to make the settings manager persistent
        DontDestroyOnLoad(this.gameObject);
        // Forced to PC at startup, overriding any value serialized on the component.
        currentPlatform = Platform.PC;
    }

    public void LoadOptions(Action<GameOptions> OnOptionsLoaded)
    {
        // The class's own handler comes first in the multicast delegate, so options are
        // normalized, stored and applied before the caller's callback runs. The caller still
        // receives the argument DataManager passed: if that is null, the caller sees null while
        // _gameOptions holds a new default.
        Action<GameOptions> finaliserChargement = new Action<GameOptions>(this.OnOptionsLoaded);
        finaliserChargement += OnOptionsLoaded;
        Singleton<DataManager>.Instance.LoadOptionsFromDisk(finaliserChargement);
    }

    private void OnOptionsLoaded(GameOptions loadedOptions)
    {
        if (loadedOptions == null)
        {
            // Replacing a null result with a default object means the rest of this method and
            // later readers never work on a null field.
            loadedOptions = new GameOptions();
        }
        // Normalization runs before anything is applied, so the language, graphics and sound steps
        // below only see normalized values.
        loadedOptions.NormalizeCameraInputOptions();
		loadedOptions.NormalizeDisplayMode();
		loadedOptions.NormaliserLaDispositionTactile();
		// Le second clavier n'est plus propose par les reglages : il est donc
		// desactive quelle que soit la valeur relue.
		loadedOptions.secondKeyboardAllowed = false;

		// Noter la langue telle que relue depuis le fichier, avant toute
		// application : une langue retiree revient anglais et
		// reactive l'enregistrement, sans toucher aux autres langues.
		string langueLue = loadedOptions.language;
		_gameOptions = loadedOptions;
		// ChangeLanguage writes the language it actually set back into GameOptions.language. The
		// comparison below detects that change against the value captured before the assignment.
		ApplyLocalizationOption ();
		// An empty read value is excluded: ChangeLanguage then falls back to the system language,
		// and that choice alone does not write the file. SaveOptions gets no callback, so the
		// outcome of this write is not checked here.
		if ( string.IsNullOrEmpty ( langueLue ) == false
			&& string.Equals ( langueLue, _gameOptions.language, StringComparison.Ordinal ) == false )
		{
			Debug.Log ( "[BBBUI2] UI2_REGLAGES_LANGUE fichier=" + langueLue
				+ " migree=" + _gameOptions.language + " sauvegarde=demandee" );
			SaveOptions ( null );
		}
		// Graphics and sound are applied only after the options are stored and the language is
		// settled, because both read through the GameOptions property.
		ApplyGraphicsOptions ();
        ApplySoundOptions ();
    }

    public void SaveOptions( Action<bool> OnOptionsSaved)
    {
        // Writes whatever _gameOptions holds at this moment; nothing is normalized or applied
        // here. Callers in this class pass null when they do not need the result.
        Singleton<DataManager>.Instance.SaveOptionsToDisk( _gameOptions, OnOptionsSaved );
    }
    public void RestoreDefaultOptions()
    {
       // Only replaces the stored object; nothing is applied or saved. Callers must follow with
       // the Apply methods and SaveOptions for the defaults to take effect and persist.
       _gameOptions = Singleton<DataManager>.Instance.RestoreDefaultOptions();
    }

    public List<Resolution> GetAvailableResolutions()
    {
        // Clearing first keeps the list from growing across calls.
        if (availableResolutions != null)
            availableResolutions.Clear();

        Resolution[] resolutions = Screen.resolutions;
        int prevWidth = 0;
        int prevHeight = 0;
        for (int i = 0; i < resolutions.Length; i++)
        {
            // An entry is added only when its size differs from the last kept one. Consecutive
            // entries of one size, such as the same size at several refresh rates, collapse to the
            // first, while equal sizes that are not adjacent are each kept.
            if (resolutions[i].width != prevWidth || resolutions[i].height != prevHeight)
            {
                availableResolutions.Add(resolutions[i]);
                prevWidth = resolutions[i].width;
                prevHeight = resolutions[i].height;
            }
        }
        return availableResolutions;
    }

    public void ApplyGraphicsOptions()
    {
		// On mobile only the quality level is handled, and the method returns before any
		// resolution logic.
		if ( MobilePlateforme.EstMobile == true )
		{
			// Mobile / tablette : la resolution de la fenetre n'a pas de
			// signification, on regle donc la qualite graphique Unity. Le niveau
			// est ramene dans une plage licite.
			GameOptions.graphicsQuality = MobilePlateforme.QualiteLicite ( Mathf.Max ( 0, GameOptions.graphicsQuality ) );
			// SetQualityLevel is called only when the level differs. Its second argument also
			// applies expensive changes such as anti-aliasing.
			if ( QualitySettings.GetQualityLevel() != GameOptions.graphicsQuality )
			{
				QualitySettings.SetQualityLevel ( GameOptions.graphicsQuality, true );
			}
			return;
		}

		// Normalized again because the display mode may have been changed in memory since the
		// load.
		GameOptions.NormalizeDisplayMode();
		List<Resolution> resolutions = GetAvailableResolutions();
        // When no resolutions are reported, nothing is applied at all.
        if ( resolutions.Count == 0 )
        {
            Debug.LogWarning ( "No available resolutions found on this screen!" );
        }
        else
        {

            // A zero width or height means no saved choice. On Switch the stored size becomes
            // 1280x720 and goes through the checks below. Elsewhere the current screen size is
            // stored and the method returns without calling SetResolution, so the display stays as
            // it is.
            if (GameOptions.graphicsResolutionWidth == 0 || GameOptions.graphicsResolutionHeight == 0)
            {
                // Sur Switch, la résolution optimale est 1280×720

                if (currentPlatform == Platform.Switch)
                {
                    GameOptions.graphicsResolutionWidth = 1280;
                    GameOptions.graphicsResolutionHeight = 720;
                }
                else
                {                
                    GameOptions.graphicsResolutionWidth = Screen.currentResolution.width;
                    GameOptions.graphicsResolutionHeight = Screen.currentResolution.height;
                    return;
                }

            }

            // Make sure the exact saved resolution is available on this screen before
            // applying.

            bool resolutionAvailable = false;
            int desiredWidth = 0;
            int desiredHeight = 0;
            // Width and height must both match one listed entry exactly; a close size does not
            // count.
            for ( int i = 0; i < resolutions.Count; ++i )
            {
                if ( resolutions[i].width == GameOptions.graphicsResolutionWidth )
                {
                    if ( resolutions[i].height == GameOptions.graphicsResolutionHeight )
                    {
                        desiredWidth = resolutions[i].width;
                        desiredHeight = resolutions[i].height;
                        resolutionAvailable = true;
                        break;
                    }
                }
            }

            if ( resolutionAvailable == false )
            {
                // fall back on current screen resolution if saved resolution is not valid
                // on this screen
                Debug.Log ( "Saved resolution " + GameOptions.graphicsResolutionWidth.ToString() + " x " + GameOptions.graphicsResolutionHeight.ToString()+
                    " is not valid on this screen, using current screen resolution " +
                    Screen.currentResolution.width.ToString() + " x " + Screen.currentResolution.height.ToString() );
                // Only the values to apply change. The saved width and height in GameOptions stay
                // as they were, so the same fallback repeats on the next call unless the options
                // are overwritten.
                desiredWidth = Screen.currentResolution.width;
                desiredHeight = Screen.currentResolution.height;
            }
            Debug.Log ( "Set resolution to " + desiredWidth.ToString() + " x " + desiredHeight.ToString() );

             // SetResolution is skipped when the size and full-screen mode already match, which
             // avoids a needless mode switch.
             if ( (Screen.currentResolution.width != desiredWidth) ||
                  (Screen.currentResolution.height != desiredHeight) || 
                  (Screen.fullScreenMode != GameOptions.graphicsFullscreen ) )
             {
                 // Apply the newly selected resolution
                 Screen.SetResolution ( desiredWidth, desiredHeight, GameOptions.graphicsFullscreen );
             }

        }
    }

	// La sourdine de la musique, lue depuis les options.
	public bool MusicMuted
	{
		get
		{
			// Reads the backing field directly, so a null options object reads as not muted
			// instead of logging an error.
			return _gameOptions != null && _gameOptions.musicMuted == true;
		}
	}

	/// <summary>
	/// Coupe ou retablit la musique, et l'enregistre.
	/// </summary>
	public void SetMusicMuted ( bool muted )
	{
		// Nothing happens when the value is unchanged, so a repeated request for the same state
		// does not write to disk.
		if ( _gameOptions == null || _gameOptions.musicMuted == muted )
		{
			return;
		}
		_gameOptions.musicMuted = muted;
		// The bus volumes are re-applied, then the options are written with no callback.
		ApplySoundOptions();
		SaveOptions ( null );
	}

    public void ApplySoundOptions()
    {
		// Sets the music and SFX bus volumes from the options. The mute flag is not read here.
		Singleton<AudioManager>.Instance.SetMusicBusVolume ( GameOptions.musicVolume );
		Singleton<AudioManager>.Instance.SetSFXBusVolume(GameOptions.sfxVolume);
    }

    public void ApplyControllerOptions()
    {
        // Work happens only when the XInput flag differs from Rewired's configuration, because the
        // steps below reset input for every player.
        if (ReInput.configuration.useXInput != GameOptions.xinput)
        {
            ReInput.configuration.useXInput = GameOptions.xinput;
            // need to reset rewired to tell rewired about the new setting
            Singleton<GameManager>.Instance.ResetRewired();
            // After the Rewired reset, the lobby's players and then the UI event-system
            // assignments are rebuilt in that order. The lobby step is skipped when no lobby menu
            // is returned.
            UIMenuLobby lobbyMap = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
            if (lobbyMap != null)
                lobbyMap.ResetAllPlayers();
            Singleton<UIManager>.Instance.AssignAllPlayersToEventSystem();
        }     
    }

    // void load in settings for key binds and apply them to Rewired
    public void ApplyKeyBindings()
    {
        // P1 Keyboard
        if (GameOptions.keyboardOneBindings.useCustomBindings)
        {
            // Missing restore and right-tab keys are filled before the bindings are pushed into
            // Rewired, so those actions do not receive KeyCode.None.
            MigrerLesTouchesDInterface(GameOptions.keyboardOneBindings);
            // we replace the actionElementMap in their controllerMap with the new keybindings
            foreach (Rewired.Player player in ReInput.players.Players)
            {
                // Every player's map in this category gets the same keys. Players without the map
                // are skipped inside the call.
                ReplaceKeyboardMapWithCustomBindings(player, Rewired_MapID_Keyboard_One, GameOptions.keyboardOneBindings);
            }      
        }
        else
        {
            Debug.LogWarning("Custom Bindings not initialized for keyboard one. Saving Rewired defaults into GameOptions.");
            // The keys Rewired currently holds are copied into the options and marked custom, so
            // the next call takes the branch above. Nothing is written to disk here.
            SaveRewiredKeyBindingsToSettingsManager(Rewired_MapID_Keyboard_One, GameOptions.keyboardOneBindings);
        }

        // P2 Keyboard
        if (GameOptions.keyboardTwoBindings.useCustomBindings)
        {
			MigrerLesTouchesDInterface ( GameOptions.keyboardTwoBindings );
            // we replace the actionElementMap in their controllerMap with the new keybindings
            foreach (Rewired.Player player in ReInput.players.Players)
            {
                ReplaceKeyboardMapWithCustomBindings(player, Rewired_MapID_Keyboard_Two, GameOptions.keyboardTwoBindings);
            }
        }
        else
        {
            Debug.LogWarning("Custom Bindings not initialized for keyboard two. Saving Rewired defaults into GameOptions.");
            SaveRewiredKeyBindingsToSettingsManager(Rewired_MapID_Keyboard_Two, GameOptions.keyboardTwoBindings);
        }
    }

    public void LoadDefaultKeyBindings()
    {
        // Defaults are reloaded for every player before copying. The copy then reads from the
        // first player that has each map.
        foreach ( Rewired.Player player in ReInput.players.Players )
        {
            RestoreDefaultKeyboardMaps(player);
        }

        // Copying marks both binding sets as custom, so a later ApplyKeyBindings pushes these
        // defaults back instead of reading Rewired again. Saving to disk is left to the caller.
        SaveRewiredKeyBindingsToSettingsManager(Rewired_MapID_Keyboard_One, GameOptions.keyboardOneBindings);
        SaveRewiredKeyBindingsToSettingsManager(Rewired_MapID_Keyboard_Two, GameOptions.keyboardTwoBindings);
    }

	// Les deux touches d'interface sont nouvelles : une fiche sauvegardee
	// avant leur ajout ne les contient pas, et leur valeur par defaut serait
	// sinon KeyCode.None - donc aucune touche. La touche se retrouve alors sur
	// celle de sa fonction en jeu. Une touche deja enregistree n'est jamais
	// ecrasee.
	private static void MigrerLesTouchesDInterface ( KeyBindings bindings )
	{
		if ( bindings.UIRestore == KeyCode.None )
		{
			bindings.UIRestore = bindings.Throw;
		}
		if ( bindings.UITabRight == KeyCode.None )
		{
			bindings.UITabRight = bindings.Swipe;
		}
	}

    public bool IsKeyBindingApplied(int mapId, string action, int axe, KeyCode code)
    {
        // KeyBindingEdit resolves the action name. An unknown name gives a negative ID and the
        // answer false.
        int actionId = KeyBindingEdit.ActionId(action);
        if (actionId < 0)
        {
            return false;
        }
        bool isAnyApplied = false;
        // Players without this map are skipped. The result is true only when at least one player
        // has the map and, in each such map, every element for the action holds the given key; for
        // axes only elements of the requested direction are checked.
        foreach (Rewired.Player player in ReInput.players.Players)
        {
            ControllerMap map = GetKeyboardMap(player, mapId);
            if (map != null)
            {
                bool isApplied = false;
                foreach (ActionElementMap element in map.AllMaps)
                {
                    if (element.actionId != actionId)
                    {
                        continue;
                    }
                    // Un axe contient deux touches : seule celle du sens demande
                    // est controlee, sinon chaque sens paraitrait faux.
                    if (actionId < Action_ID_Dash && (element.axisContribution == Pole.Positive) != (axe > 0))
                    {
                        continue;
                    }
                    if (element.keyCode != code)
                    {
                        // One element with a different key fails the whole check at once.
                        return false;
                    }
                    isApplied = true;
                }
                // A player whose map has no element for the action also fails the check.
                if (!isApplied)
                {
                    return false;
                }
                isAnyApplied = true;
            }
        }
        return isAnyApplied;
    }


    void SaveRewiredKeyBindingsToSettingsManager(int mapID, KeyBindings keyBindings)
    {
        // Only the first player holding the map is read. Other players' copies are not compared.
        Rewired.Player player = GetFirstPlayerWithKeyboardMap(mapID);
        if (player == null)
        {
            Debug.LogError("No Rewired Players have a keyboard map for mapID " + mapID + " for some reason...");
            return;
        }

        ControllerMap controllerMap = GetKeyboardMap(player, mapID);
        if (controllerMap == null)
        {
            Debug.Log("P" + player.id + " keyboard map not found for mapID " + mapID);
            return;
        }

        // we use actionID as a stand in for Rewired.Action since we can't use their non-serializable custom data types in our Serializable classes
        IEnumerator<ActionElementMap> enumerator = controllerMap.AllMaps.GetEnumerator();
        int actionId;
        // When an action has several elements, the last one enumerated wins. Actions not in the
        // switch are ignored and leave their KeyBindings field unchanged.
        while ( enumerator.MoveNext() )
        {
            actionId = enumerator.Current.actionId;
            switch ( actionId )
            {
                case Action_ID_Dash:
                    keyBindings.Dash = enumerator.Current.keyCode;
                    break;
                case Action_ID_Swipe:
                    keyBindings.Swipe = enumerator.Current.keyCode;
                    break;
                case Action_ID_Throw:
                    keyBindings.Throw = enumerator.Current.keyCode;
                    break;
                case Action_ID_Back:
                    keyBindings.Back = enumerator.Current.keyCode;
                    break;
                case Action_ID_MoveHorizontal:
                    if ( enumerator.Current.axisContribution == Pole.Positive )
                    {
                        keyBindings.MoveRight = enumerator.Current.keyCode;
                    }
                    else
                    {
                        keyBindings.MoveLeft = enumerator.Current.keyCode;
                    }
                    break;
                case Action_ID_MoveVertical:
                    if ( enumerator.Current.axisContribution == Pole.Positive )
                    {
                        keyBindings.MoveUp = enumerator.Current.keyCode;
                    }
                    else
                    {
                        keyBindings.MoveDown = enumerator.Current.keyCode;
                    }
                    break;
                case Action_ID_UISubmit:
                    keyBindings.UISubmit = enumerator.Current.keyCode;
                    break;
                case Action_ID_UICancel:
                    keyBindings.UICancel = enumerator.Current.keyCode;
                    break;
                case Action_ID_UITabLeft:
                    keyBindings.UITabLeft = enumerator.Current.keyCode;
                    break;
                case Action_ID_UITabRight:
                    keyBindings.UITabRight = enumerator.Current.keyCode;
                    break;
                case Action_ID_UIRestore:
                    keyBindings.UIRestore = enumerator.Current.keyCode;
                    break;
            }
        }
        // Set even when the map contained none of these actions.
        keyBindings.useCustomBindings = true; // saved rewired settings are our current settings
    }

    KeyCode GetDefaultKeyBindingForAction(int mapID, int actionID)
    {
        // Returns the key of the first element for the action in the first player holding the map,
        // so for an axis it is whichever pole comes first. The value is the map's current key, not
        // a freshly loaded default, and the 0 returned on failure is KeyCode.None.
        Rewired.Player player = GetFirstPlayerWithKeyboardMap(mapID);
        if (player == null)
        {
            Debug.LogError("No Rewired Players have a keyboard map for mapID " + mapID + " for some reason...");
            return 0;
        }
        ControllerMap controllerMap = GetKeyboardMap(player, mapID);
        if (controllerMap == null)
        {
            Debug.Log("P" + player.id + " keyboard map not found for mapID " + mapID);
            return 0;
        }

        // we use actionID as a stand in for Rewired.Action since we can't use their non-serializable custom data types in our Serializable classes
        IEnumerator<ActionElementMap> enumerator = controllerMap.AllMaps.GetEnumerator();
        while ( enumerator.MoveNext() )
        {
            if ( enumerator.Current.actionId == actionID )
            {
                return enumerator.Current.keyCode;
            }
        }
        Debug.Log("No KeyCode found for actionID " + actionID + " in mapID " + mapID );
        return 0;
    }

    void ReplaceKeyboardMapWithCustomBindings(Rewired.Player rwPlayer, int mapID, KeyBindings keyBindings)
    {       
        // Elements of the map found here are edited in place by the switch, and the same map
        // object is then removed and re-added.
        ControllerMap controllerMap = GetKeyboardMap(rwPlayer, mapID);
        if (controllerMap == null)
        {
            Debug.Log("P" + rwPlayer.id + " keyboard map not found for mapID " + mapID);
            return;
        }

        // we use actionID as a stand in for Rewired.Action since we can't use their non-serializable custom data types in our Serializable classes
        IEnumerator<ActionElementMap> enumerator = controllerMap.AllMaps.GetEnumerator();
        int actionId;
        while ( enumerator.MoveNext() )
        {
            actionId = enumerator.Current.actionId;
            // Each element takes its key from KeyBindings for its action. Movement axes use the
            // right or up key for the positive pole and the left or down key for the negative
            // pole. Elements for other actions keep their keys.
            switch ( actionId )
            {
                case Action_ID_Dash:
                    enumerator.Current.keyCode = keyBindings.Dash;
                    break;
                case Action_ID_Swipe:
                    enumerator.Current.keyCode = keyBindings.Swipe;
                    break;
                case Action_ID_Throw:
                    enumerator.Current.keyCode = keyBindings.Throw;
                    break;
                case Action_ID_Back:
                    enumerator.Current.keyCode = keyBindings.Back;
                    break;
                case Action_ID_MoveHorizontal:
                    if ( enumerator.Current.axisContribution == Pole.Positive )
                    {
                        enumerator.Current.keyCode = keyBindings.MoveRight;
                    }
                    else
                    {
                        enumerator.Current.keyCode = keyBindings.MoveLeft;
                    }
                    break;
                case Action_ID_MoveVertical:
                    if ( enumerator.Current.axisContribution == Pole.Positive )
                    {
                        enumerator.Current.keyCode = keyBindings.MoveUp;
                    }
                    else
                    {
                        enumerator.Current.keyCode = keyBindings.MoveDown;
                    }
                    break;
                case Action_ID_UISubmit:
                    enumerator.Current.keyCode = keyBindings.UISubmit;
                    break;
                case Action_ID_UICancel:
                    enumerator.Current.keyCode = keyBindings.UICancel;
                    break;
                case Action_ID_UITabLeft:
                    enumerator.Current.keyCode = keyBindings.UITabLeft;
                    break;
                case Action_ID_UITabRight:
                    // An unset key falls back to the gameplay key and is also written back into
                    // KeyBindings, so the options object changes as a side effect.
                    if (keyBindings.UITabRight == KeyCode.None) 
                    {
                        keyBindings.UITabRight = keyBindings.Swipe;
                    }
                    enumerator.Current.keyCode = keyBindings.UITabRight;
                    break;
                case Action_ID_UIRestore:
                    if (keyBindings.UIRestore == KeyCode.None)
                    {
                        keyBindings.UIRestore = keyBindings.Throw;
                    }
                    enumerator.Current.keyCode = keyBindings.UIRestore;
                    break;
            }
        }
        // re-add the map to the custom controller map
        rwPlayer.controllers.maps.RemoveMap(ControllerType.Keyboard, 0, controllerMap.categoryId, 0);
        rwPlayer.controllers.maps.AddMap(ControllerType.Keyboard, 0, controllerMap);


    }

    void RestoreDefaultKeyboardMaps(Rewired.Player rwPlayer)
    {
        // All keyboard maps go back to Rewired's defaults. Maps in the UI category are then
        // enabled explicitly, so menu keys work whatever enabled state the defaults carry.
        rwPlayer.controllers.maps.LoadDefaultMaps ( ControllerType.Keyboard );
        rwPlayer.controllers.maps.SetMapsEnabled ( true, Rewired_MapID_Keyboard_UI );
    }

    public Rewired.Player GetFirstPlayerWithKeyboardMap(int mapID)
    {
        // When several players hold the map, ReInput's player order decides which one is returned.
        // Null when none holds it.
        foreach ( Rewired.Player player in ReInput.players.Players )
        {
            if (GetKeyboardMap(player, mapID) != null)
            {
                return player;
            }
        }
        return null;
    }

    public ControllerMap GetKeyboardMap(Rewired.Player rwPlayer, int mapID)
    {
        // The map ID is matched against the map's category, and the first keyboard map of that
        // category is returned.
        foreach (ControllerMap map in rwPlayer.controllers.maps.GetAllMaps())
        {
            if (map.controllerType == ControllerType.Keyboard && map.categoryId == mapID)
                return map;
        }
        return null;
    }

    /// <summary>
    /// Charge la table de regles enregistree par le joueur, sauf en mode demo.
    /// </summary>
    public void LoadModifiedMatchSettings(Action<MatchSettings> OnMatchSettingsLoaded)
    {
        // In demo mode nothing loads and neither callback is called, so the built-in MatchSettings
        // stays in use.
        if (demoMode == false)
        {
            // The class's handler is appended after the caller's, so the caller's callback runs
            // before MatchSettings is replaced. Unlike LoadOptions, the caller cannot yet read the
            // loaded table through this class, and it gets the raw argument, possibly null.
            OnMatchSettingsLoaded += new Action<MatchSettings>(this.OnMatchSettingsLoaded);
            Singleton<DataManager>.Instance.LoadMatchSettingsFromDisk(OnMatchSettingsLoaded);
        }
    }

    private void OnMatchSettingsLoaded(MatchSettings loadedMatchSettings)
    {
        if (loadedMatchSettings == null)
        {
            loadedMatchSettings = new MatchSettings();
        }
        // Affectation unique : pas d'etat intermediaire visible par l'interface.
        MatchSettings = customMatchSettings = loadedMatchSettings;
    }

    /// <summary>
    /// Enregistre tout le modele, reglages persistes compris (succes, cartes
    /// debloquees) : il est l'unique proprietaire du fichier.
    /// </summary>
    public void SaveModifiedMatchSettings(Action<bool> OnMatchSettingsSaved)
    {
        // Writes customMatchSettings, not MatchSettings. Edits reach disk only while both fields
        // refer to the same object, as they do after a load or RestoreDefaultMatchSettings.
        Singleton<DataManager>.Instance.SaveMatchSettingsToDisk(customMatchSettings, OnMatchSettingsSaved);
    }

    // L'auto-reparation ne peut persister que le modele que nous avons nous-meme
    // lu sur le disque ; une table de secours ne doit jamais s'y ecrire.
    public bool IsLocallySaveableMatchSettings(MatchSettings candidate)
    {
        // Compares identity, not contents: a copy with identical values is rejected.
        return candidate != null && ReferenceEquals(candidate, customMatchSettings);
    }

    /// <summary>
    /// Enregistre sur le disque la selection de cartes reparee en memoire : le
    /// format par chemin y devient celui du disque, aucune migration ne se rejoue
    /// au prochain demarrage et les reglages persistes (succes debloques, etat des
    /// cartes) sont reecrits tels quels avec le reste.
    /// </summary>
    public void PersistValidatedMatchSettings()
    {
        // Only the outcome is logged; the caller gets no result back.
        SaveModifiedMatchSettings(new Action<bool>(OnValidatedMatchSettingsSaved));
    }

    private void OnValidatedMatchSettingsSaved(bool areSettingsSaved)
    {
        if (areSettingsSaved == true)
        {
            Debug.Log("Selection de cartes reparee et SAUVEGARDEE : le format par "
                + "chemin est desormais celui du disque, la migration ne se "
                + "rejouera pas au prochain demarrage.");
        }
        else
        {
            Debug.LogWarning("Selection de cartes reparee mais NON sauvegardee "
                + "(echec d'ecriture) : la reparation sera rejouee au prochain "
                + "demarrage.");
        }
    }

    /// <summary>
    /// Remet les regles de la partie a leurs valeurs par defaut et les enregistre :
    /// sans quoi le rechargement ramene l'ancienne table.
    /// </summary>
    public void RestoreDefaultMatchSettings(Action<bool> OnMatchSettingsSaved)
    {
        // Both fields get the same new object before saving, which keeps them joined as after a
        // load.
        MatchSettings = customMatchSettings = new MatchSettings();
        SaveModifiedMatchSettings(OnMatchSettingsSaved);
    }

    public void RestoreDefaultMaps(Action<bool> OnMapsSaved)
    {
        // Both the older level lists and the path lists returned by GetDisabledLevelPaths are
        // cleared. The table is then written through SaveModifiedMatchSettings.
        MatchSettings.useCustomMapsForDeathmatch = false;
        MatchSettings.useCustomMapsForGoldenDisc = false;
        MatchSettings.disabledDeathmatchLevels.Clear();
        MatchSettings.disabledGoldenDiscLevels.Clear();
        MatchSettings.GetDisabledLevelPaths(MatchType.DeathMatch).Clear();
        MatchSettings.GetDisabledLevelPaths(MatchType.GoldenDisc).Clear();
        SaveModifiedMatchSettings(OnMapsSaved);
    }

    public void ToggleStealOpponentDiscs(bool toggle)
    {
        // can't have one without the other
        if (toggle == true)
        {
            // Both flags always receive the same value; no path here sets only one of them.
            MatchSettings.canStealOpponentDiscs = true;
            MatchSettings.dashDisarmsOpponents = true;            
        }
        else
        {
            MatchSettings.canStealOpponentDiscs = false;
            MatchSettings.dashDisarmsOpponents = false; 
        }
    }

    public void ToggleFriendlyFire(bool toggle)
    {
        if (toggle == true)
        {
            MatchSettings.friendlyFire = true;
        }
        else
        {
            MatchSettings.friendlyFire = false;
        }
    }

    /// <summary>
    /// Sets how many goals until a team is victorious based on the matchLength in the MatchSettings
    /// </summary>
    public void PrepareMatchLength()
    {
        // decides what the goal is based on matchlength, playercount, and gametype

        MatchLength matchLen = MatchSettings.matchLength;
        // Convention mode replaces the saved length with Short, whatever the player chose.
        if (GameOptions.conventionMode)
        {
            matchLen = MatchLength.Short;
        }

        // Must run after the match type, team mode and player and bot counts are set, because
        // every branch reads them.
        switch (matchLen)
        {
            case MatchLength.Short:
                // Golden Disc uses a fixed goal. Hide and Seek scales with the number of
                // opponents: with 3 players and 2 bots, Short gives 3 * (5 - 1) + 1 = 13, Medium
                // 17 and Long 21.
                if (matchType == MatchType.GoldenDisc)
                {
                    matchScoreGoal = (5);
                }
                else if (matchType == MatchType.HideAndSeek)
                {
                    matchScoreGoal = 3 * (numPlayers + numBots - 1) + 1;
                }
                else
                {
                    // Fewer than 3 participants, or a free-for-all Survival game, gets the lowest
                    // goal, then team games, then larger free-for-alls. The goals are 10, 12 and
                    // 15 for Short, 14, 14 and 16 for Medium, and 16, 20 and 24 for Long.
                    if (numPlayers + numBots < 3 || 
                        (GetVictoryCondition == VictoryCondition.Survival && teamMatch == false))
                    {
                        matchScoreGoal = (10);
                    }
                    else if (teamMatch == true)
                    {
                        matchScoreGoal = (12);
                    }
                    else
                    {
                        matchScoreGoal = (15);
                    }
                }
                break;
            case MatchLength.Medium:
                if (matchType == MatchType.GoldenDisc)
                {
                    matchScoreGoal = (7);
                }
                else if (matchType == MatchType.HideAndSeek)
                {
                    matchScoreGoal = 4 * (numPlayers + numBots - 1) + 1;
                }
                else
                {
                    if (numPlayers + numBots < 3 || 
                        (GetVictoryCondition == VictoryCondition.Survival && teamMatch == false))
                    {
                        matchScoreGoal = (14);
                    }
                    else if (teamMatch == true)
                    {
                        matchScoreGoal = (14);
                    }
                    else
                    {
                        matchScoreGoal = (16);
                    }
                }
                break;
            case MatchLength.Long:
                if (matchType == MatchType.GoldenDisc)
                {
                    matchScoreGoal = (10);
                }
                else if (matchType == MatchType.HideAndSeek)
                {
                    matchScoreGoal = 5 * (numPlayers + numBots - 1) + 1;
                }
                else
                {
                    if (numPlayers + numBots < 3 || 
                        (GetVictoryCondition == VictoryCondition.Survival && teamMatch == false))
                    {
                        matchScoreGoal = (16);
                    }
                    else if (teamMatch == true)
                    {
                        matchScoreGoal = (20);
                    }
                    else
                    {
                        matchScoreGoal = (24);
                    }
                }
                break;
        }
    }

    public void SelectMatchType(int index)
    {
        // Index 1 is a team DeathMatch: the same match type with teamMatch set, which stores a
        // team size of 2. Index 2 gives Hide and Seek instead of Golden Disc when debugMode is on.
        // Any other index changes nothing.
        switch (index)
        {
            case 0: // Death match
                matchType = MatchType.DeathMatch;
                teamMatch = false;
                break;        
            case 1: // Team Match
                matchType = MatchType.DeathMatch;
                teamMatch = true;
                break;
            case 2: // Golden Disc
                if (debugMode)
                {
                    matchType = MatchType.HideAndSeek;
                    teamMatch = false;
                }
                else
                {
                    matchType = MatchType.GoldenDisc;
                    teamMatch = false;
                }
                break;
        }
    }

    public void SelectVictoryCondition(int index)
    {
        // Indices other than 0 and 1 select Kills.
        VictoryCondition vc = VictoryCondition.Kills;
        switch (index)
        {
            case 0:
                vc = VictoryCondition.Kills;
                break;
            case 1:
                vc = VictoryCondition.Survival;
                break;
        }

        // The slot is picked in the same order that GetVictoryCondition reads it. The value reads
        // back only if the match type and team mode are not changed afterwards.
        if (teamMatch)
        {
            MatchSettings.victoryConditionTeamUp = vc;
        }
        else if ( matchType == MatchType.GoldenDisc )
        {
            MatchSettings.victoryConditionGoldenFrisbee = vc;
        }
        else
        {
            MatchSettings.victoryConditionDeathMatch = vc;
        }


    }

    public void SelectBotDifficulty(int index)
    {
        // Out-of-range indices leave the current difficulty unchanged.
        switch (index)
        {
            case 0:
                botDifficulty = BotDifficulty.easy;
                break;
            case 1:
                botDifficulty = BotDifficulty.medium;
                break;
            case 2:
                botDifficulty = BotDifficulty.hard;
                break;
            case 3:
                botDifficulty = BotDifficulty.impossible;
                break;
        }
    }

    public void SelectNumberOfBots(int val)
    {
        // Stored as given, with no range check.
        numBots = val;
    }

    public void SetupGoldenDisc()
    {
        // Survival timing shortens with player count: 3 players gives 12 seconds and 6 gives 9,
        // while fewer than 3 or more than 6 players keep 14. Kills always gets 5. Other victory
        // conditions leave goalTimeStart unchanged.
        if (GetVictoryCondition == VictoryCondition.Survival)
        {
            goalTimeStart = 14f;
            if (Singleton<GameManager>.Instance.players.Count == 3)
            {
                goalTimeStart = 12f;
            }
            else if (Singleton<GameManager>.Instance.players.Count == 4)
            {
                goalTimeStart = 11f;
            }
            else if (Singleton<GameManager>.Instance.players.Count == 5)
            {
                goalTimeStart = 10f;
            }
            else if (Singleton<GameManager>.Instance.players.Count == 6)
            {
                goalTimeStart = 9f;
            }
        }
        else if (GetVictoryCondition == VictoryCondition.Kills)
        {
            goalTimeStart = 5f;
        }
    }

    public void SetupKingOfTheHill()
    {
        // Fixed values; matchScoreGoal is not touched here.
        goalTimeStart = 5f;
        roundDuration = 45f;
    }

	public void LoadSystemLanguage()
    {
        // The enum name of Application.systemLanguage, such as English, is handed to
        // ChangeLanguage. A name i2 does not know leaves the language unchanged and logs a
        // warning.
        string systemLanguage = Application.systemLanguage.ToString();
        if (string.IsNullOrEmpty(systemLanguage))
        {
            Debug.LogError("System language returned an empty string for some reason!");
            return;
        }
		Debug.Log ( "Load system language:" + systemLanguage );
		ChangeLanguage ( systemLanguage );
    }
	public void ChangeLanguage ( string newLanguage )
    {
        if ( string.IsNullOrEmpty (newLanguage) == true )
        {
            // An empty name falls back to the system language. That path passes a non-empty name,
            // so the recursion stops after one level, and the refresh loop below runs twice, once
            // inside the inner call.
            LoadSystemLanguage ();
        }
        else
        {
			// Une langue retiree de la liste renvoyee par le jeu revient anglais, sans
			// toucher aux autres.
			string servie = UI2Reglages.LangueServie ( newLanguage );
			if ( string.Equals ( servie, newLanguage, StringComparison.Ordinal ) == false )
			{
				Debug.Log ( "[BBBUI2] UI2_REGLAGES_LANGUE demandee=" + newLanguage + " servie=" + servie
					+ " cause=langue-retiree" );
			}
			// The served name is applied only if i2 knows it. Otherwise the current language and
			// GameOptions.language both stay as they were.
			if ( LocalizationManager.HasLanguage ( servie, true, true, true ) == true )
			{
				LocalizationManager.CurrentLanguage = servie;
				// The stored value is read back from i2 rather than copied from the argument, and
				// OnOptionsLoaded compares this value against the file.
				GameOptions.language = LocalizationManager.CurrentLanguage;
			}
			else
			{
				Debug.LogWarning ( "Language " + servie + " not found in i2!" );
			}
        }
		// Registered objects are refreshed even when the language did not change.
		for ( int i = 0; i < gameObjectLocalizations.Count; ++i )
        {
            gameObjectLocalizations[i].UpdateLanguage();
        }
    }

    public string GetLanguageString(int value)
    {
        // Maps a menu index to an i2 language name. GetCurrentLanguageIndex is the inverse, so
        // both tables must change together. Out-of-range indices return English.
        string languageString = "English";
        switch (value)
        {
            case 0:
                languageString = "English";
                break;
            case 1:
                languageString = "Japanese";
                break;
            case 2:
                languageString = "ChineseSimplified";
                break;
            case 3:
                languageString = "ChineseTraditional";
                break;
            case 4:
                languageString = "Korean";
                break;
            case 5:
                languageString = "German";
                break;
            case 6:
                languageString = "French";
                break;
            case 7:
                languageString = "Italian";
                break;
            case 8:
                languageString = "Spanish";
                break;
            case 9:
                languageString = "SpanishSpain";
                break;
            case 10:
                languageString = "Portuguese";
                break;
            case 11:
                languageString = "PortuguesePT";
                break;
            case 12:
                languageString = "Turkish";
                break;
            case 13:
                languageString = "Polish";
                break;
            case 14:
                languageString = "Dutch";
                break;
            case 15:
                languageString = "Russian";
                break;
            case 16:
                languageString = "Ukranian";
                break;
            case 17:
                languageString = "Greek";
                break;
            case 18:
                languageString = "Catalan";
                break;
        }
        return languageString;
    }
    public int GetCurrentLanguageIndex()
    {
        // An unknown name logs a warning and gives 0, the English index.
        switch (LocalizationManager.CurrentLanguage)
        {
            case "English":
                return 0;
            case "Japanese":
                return 1;
            case "ChineseSimplified":
                return 2;
            case "ChineseTraditional":
                return 3;
            case "Korean":
                return 4;
            case "German":
                return 5;
            case "French":
                return 6;
            case "Italian":
                return 7;
            case "Spanish":
                return 8;
            case "SpanishSpain":
                return 9;
            case "Portuguese":
                return 10;
            case "PortuguesePT":
                return 11;
            case "Turkish":
                return 12;
            case "Polish":
                return 13;
            case "Dutch":
                return 14;
            case "Russian":
                return 15;
            case "Ukranian":
                return 16;
            case "Greek":
                return 17;
            case "Catalan":
                return 18;
            default:
                Debug.LogWarning("Current language not found!");
                return 0;
        }

    }

    public void ApplyLocalizationOption()
    {
        // Re-applies the stored language; an empty stored value ends up selecting the system
        // language.
        ChangeLanguage(_gameOptions.language);
    }

    public void RegisterGameObjectLocalization(GameObjectLocalization goLoc)
    {
        // There is no duplicate check, so an object registered twice refreshes twice per change.
        gameObjectLocalizations.Add(goLoc);
    }

    /// <summary>
    /// Load in user's unlocked items (unlocked cosmetics, unlocked discs, and completed achievements)
    /// and make adjustments for items that have been unlocked by update
    /// </summary>
    /// <param name="OnUnlockedItemsLoadedCallback"></param>
    public void LoadUnlockedItems(Action<UnlockedItems>OnUnlockedItemsLoadedCallback)
    {
        // The class's handler runs first, and its result decides whether to save. The caller's
        // callback runs last and receives the argument as loaded, which may be null even when the
        // field kept a previous object.
        Singleton<DataManager>.Instance.LoadUnlockedItemsFromDisk((UnlockedItems unlockedItems) =>
        {
            if (OnUnlockedItemsLoaded(unlockedItems))
            {
                // The saved file predates an item added by an update; saving now
                // moves the grant off the every-load path.
                SaveUnlockedItems(null);
            }
            OnUnlockedItemsLoadedCallback?.Invoke(unlockedItems);
        });
    }

    // returns true when UnlockAllBaseCosmetics() granted an item the saved file lacked
    bool OnUnlockedItemsLoaded(UnlockedItems loadedUnlockedItems)
    {
        // A null load keeps the current object. A new one is created only when none exists.
        if (loadedUnlockedItems != null)
        {
            UnlockedItems = loadedUnlockedItems;
        }
        else if (UnlockedItems == null)
        {
            Debug.Log("WARNING - all the unlocked data was null, creating default UnlockedItems object - this should not occur ");
            UnlockedItems = new UnlockedItems();
        }

        // The grant runs only when a GameManager exists; otherwise nothing is granted and no save
        // follows.
        return Singleton<GameManager>.InstanceExists && Singleton<GameManager>.Instance.UnlockAllBaseCosmetics();
    }

    public void SaveUnlockedItems( Action<bool> OnUnlockedItemsSaved)
    {
        // Writes the current UnlockedItems object. After a load that granted items, the callback
        // passed is null.
        Singleton<DataManager>.Instance.SaveUnlockedItemsToDisk( UnlockedItems, OnUnlockedItemsSaved);
    }
}
