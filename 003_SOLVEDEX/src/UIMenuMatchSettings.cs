/*
 * Drives a step-by-step match setup menu. The order of `matchSettingModules` is the navigation
 * queue: `GoToNextSetting` and `GoToPreviousSetting` pick a target by comparing array indices, and
 * `GoToMatchSettingModule` disables the current module and enables the target. The game-mode
 * buttons write the match type and team flag to `SettingsManager`, and that team flag decides
 * whether the Teams step is visited. Cancel goes back one step, saving first on the Modifiers and
 * Maps steps. A controller connecting or disconnecting drops out to the lobby. `UIResponse_Fight`
 * tears the menu down and starts the match.
 */
using System;
using DG.Tweening;
using Rewired;
using UnityEngine;

public class UIMenuMatchSettings : UIMenuBase
{
	/// <summary>
	/// Array order sets the step order that every index comparison below relies on; each
	/// `MatchSetting` value should appear at most once, because lookups return the first match.
	/// </summary>
	public UIMatchSettingModule[] matchSettingModules;

	/// <summary>
	/// The only module that is enabled; null after leaving for the lobby, after starting a fight or
	/// after popping past the first step.
	/// </summary>
	private UIMatchSettingModule currentMatchSettingModule;

	[SerializeField]
	private bool isUsingModifiers;

	private UIMenuLobby uiMenuLobby;

	public override void Setup()
	{
		base.Setup();
	}

	public override void Init()
	{
		base.Init();
		// Cached so that team assignments can be reset when the Teams step is entered or left.
		uiMenuLobby = Singleton<UIManager>.Instance.GetMenu(MenuType.Lobby) as UIMenuLobby;
		// Every module starts hidden, so only the GameMode module is visible once
		// `GoToMatchSettingModule` enables it.
		for (int i = 0; i < matchSettingModules.Length; i++)
		{
			matchSettingModules[i].gameObject.SetActive(value: false);
		}
		GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.GameMode);
		ZoomInWrapper();
		// These subscriptions are added in `Init` and `Resume` and removed in `Suspend` and
		// `Cleanup`, so the handlers fire only while this menu is active.
		ReInput.ControllerConnectedEvent += OnControllerConnected;
		ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;
	}

	public override void Suspend()
	{
		base.Suspend();
		ReInput.ControllerConnectedEvent -= OnControllerConnected;
		ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;
	}

	public override void Resume()
	{
		base.Resume();
		ReInput.ControllerConnectedEvent += OnControllerConnected;
		ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;
	}

	public override void Cleanup()
	{
		base.Cleanup();
		ReInput.ControllerConnectedEvent -= OnControllerConnected;
		ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;
	}

	private void Update()
	{
		if (!Singleton<UIManager>.Instance.GetButtonDownFromEventSystem("UICancel"))
		{
			return;
		}
		Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.03f);
		// Modifiers and Maps save before going back; the step change waits for the save callback.
		if (currentMatchSettingModule.matchSetting == UIMatchSettingModule.MatchSetting.Modifiers)
		{
			SaveModifiers(OnMatchSettingsSaved);
			return;
		}
		if (currentMatchSettingModule.matchSetting == UIMatchSettingModule.MatchSetting.Maps)
		{
			UIMatchSettingMapsModule uIMatchSettingMapsModule = currentMatchSettingModule as UIMatchSettingMapsModule;
			if (uIMatchSettingMapsModule != null)
			{
				// Invalid map choices keep the user on the Maps step with an error, and nothing is
				// saved.
				if (uIMatchSettingMapsModule.AreMapsValid())
				{
					SaveModifiers(OnMapsSaved);
				}
				else
				{
					uIMatchSettingMapsModule.ShowErrorMessage();
				}
			}
		}
		else
		{
			GoToPreviousSetting();
		}
	}

	private void OnMatchSettingsSaved(bool areSettingsSaved)
	{
		if (!areSettingsSaved)
		{
			Debug.LogError("GoToPreviousSetting. Saving modifiers failed.");
		}
		// A failed save is only logged; navigation still goes back.
		GoToPreviousSetting();
	}

	private void OnMapsSaved(bool areMapsSaved)
	{
		if (!areMapsSaved)
		{
			Debug.LogError("GoToPreviousSetting. Saving modifiers failed.");
		}
		GoToPreviousSetting();
	}

	private void OnControllerConnected(ControllerStatusChangedEventArgs args)
	{
		GoToLobby();
	}

	private void OnControllerDisconnected(ControllerStatusChangedEventArgs args)
	{
		GoToLobby();
	}

	private void GoToLobby()
	{
		// Restores UI navigation, which `UIResponse_Fight` turns off, before control returns to
		// the lobby.
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
		if (currentMatchSettingModule != null)
		{
			currentMatchSettingModule.Disable();
			currentMatchSettingModule = null;
		}
		UIMenuLobby uIMenuLobby = Singleton<UIManager>.Instance.GetMenu(MenuType.Lobby) as UIMenuLobby;
		if (uIMenuLobby != null)
		{
			if (uIMenuLobby.uiPlayersCanvas != null)
			{
				uIMenuLobby.uiPlayersCanvas.gameObject.SetActive(value: true);
			}
			uIMenuLobby.ResetAllPlayers();
		}
		// Each controller connect or disconnect runs this, so the lobby resets its players and
		// this menu is popped.
		Singleton<UIManager>.Instance.PopMenu(true);
	}

	private void GoToMatchSettingModule(UIMatchSettingModule.MatchSetting matchSetting)
	{
		if (currentMatchSettingModule != null)
		{
			currentMatchSettingModule.Disable();
		}
		UIMatchSettingModule matchSettingModule = GetMatchSettingModule(matchSetting);
		if (matchSettingModule != null)
		{
			currentMatchSettingModule = matchSettingModule;
			currentMatchSettingModule.Enable();
		}
		else
		{
			Debug.Log("Target module not found!");
		}
	}

	/// <summary>
	/// Returns the first module whose `matchSetting` matches, or null if none does.
	/// </summary>
	public UIMatchSettingModule GetMatchSettingModule(UIMatchSettingModule.MatchSetting matchSetting)
	{
		for (int i = 0; i < matchSettingModules.Length; i++)
		{
			if (matchSettingModules[i].matchSetting == matchSetting)
			{
				return matchSettingModules[i];
			}
		}
		return null;
	}

	public UIMatchSettingModule GetCurrentMatchSettingModule()
	{
		return currentMatchSettingModule;
	}

	/// <summary>
	/// Falls back to GameMode when no module is active.
	/// </summary>
	public UIMatchSettingModule.MatchSetting GetCurrentMatchSettingModuleType()
	{
		if (currentMatchSettingModule == null)
		{
			return UIMatchSettingModule.MatchSetting.GameMode;
		}
		return currentMatchSettingModule.matchSetting;
	}

	/// <summary>
	/// An unknown setting gives index 0, so it compares as the first step in the queue.
	/// </summary>
	private int GetMatchSettingModuleIndex(UIMatchSettingModule.MatchSetting matchSetting)
	{
		for (int i = 0; i < matchSettingModules.Length; i++)
		{
			if (matchSettingModules[i].matchSetting == matchSetting)
			{
				return i;
			}
		}
		Debug.Log("Match setting module not found");
		return 0;
	}

	private int GetMatchSettingModuleIndex(UIMatchSettingModule module)
	{
		for (int i = 0; i < matchSettingModules.Length; i++)
		{
			if (matchSettingModules[i] == module)
			{
				return i;
			}
		}
		Debug.Log("Match setting module not found");
		return 0;
	}

	/// <summary>
	/// Compares positions in `matchSettingModules`. Example: with order [GameMode, Teams, Rules]
	/// and Teams current, Rules is later (2 &gt; 1) and GameMode is earlier (0 &lt; 1).
	/// </summary>
	private bool IsMatchSettingLaterInQueue(UIMatchSettingModule.MatchSetting matchSetting)
	{
		return GetMatchSettingModuleIndex(currentMatchSettingModule) < GetMatchSettingModuleIndex(matchSetting);
	}

	private bool IsMatchSettingEarlierInQueue(UIMatchSettingModule.MatchSetting matchSetting)
	{
		return GetMatchSettingModuleIndex(currentMatchSettingModule) > GetMatchSettingModuleIndex(matchSetting);
	}

	public void UIResponse_DeathMatch()
	{
		Singleton<SettingsManager>.Instance.matchType = SettingsManager.MatchType.DeathMatch;
		Singleton<SettingsManager>.Instance.teamMatch = false;
		GoToNextSetting();
	}

	public void UIResponse_TeamUp()
	{
		Singleton<SettingsManager>.Instance.matchType = SettingsManager.MatchType.DeathMatch;
		Singleton<SettingsManager>.Instance.teamMatch = true;
		GoToNextSetting();
	}

	public void UIResponse_GoldenFrisbee()
	{
		Singleton<SettingsManager>.Instance.matchType = SettingsManager.MatchType.GoldenDisc;
		Singleton<SettingsManager>.Instance.teamMatch = false;
		GoToNextSetting();
	}

	/// <summary>
	/// Uses exactly the same settings as Golden Frisbee.
	/// </summary>
	public void UIResponse_GoldenBoomerang()
	{
		UIResponse_GoldenFrisbee();
	}

	public void UIResponse_HideAndSeek()
	{
		Singleton<SettingsManager>.Instance.matchType = SettingsManager.MatchType.HideAndSeek;
		Singleton<SettingsManager>.Instance.teamMatch = false;
		GoToNextSetting();
	}

	public void UIResponse_Proceed()
	{
		GoToNextSetting();
	}

	public void UIResponse_BotDifficulty(int difficulty)
	{
		Singleton<SettingsManager>.Instance.SelectBotDifficulty(difficulty);
		GoToNextSetting();
	}

	public void UIResponse_Modifiers()
	{
		GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Modifiers);
	}

	public void UIResponse_Maps()
	{
		GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Maps);
	}

	public void SaveModifiers(Action<bool> OnMatchSettingsSaved)
	{
		Singleton<SettingsManager>.Instance.SaveModifiedMatchSettings(OnMatchSettingsSaved);
	}

	public void UIResponse_Fight(UIButton button = null)
	{
		Singleton<SettingsManager>.Instance.PrepareMatchLength();
		// Blocks UI navigation while the match is loading.
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		if (currentMatchSettingModule != null)
		{
			currentMatchSettingModule.Disable();
			currentMatchSettingModule = null;
		}
		Singleton<SettingsManager>.Instance.SaveUnlockedItems(null);
		Singleton<AudioManager>.Instance.StopMenuMusic();
		// The coroutine runs on the `GameManager` object, so its lifetime does not depend on this
		// menu's object.
		Singleton<GameManager>.Instance.StartCoroutine(Singleton<UIManager>.Instance.WaitForMatchStartThenClose(button, false));
	}

	/// <summary>
	/// Checks in order: GameMode if it lies ahead, then Teams only for team matches, then Rules.
	/// Example: with order [GameMode, Teams, Rules] and GameMode current, a team match goes to
	/// Teams and a free-for-all skips to Rules. If nothing lies ahead, the module stays the same
	/// but the slide animation still plays.
	/// </summary>
	private void GoToNextSetting()
	{
		if (IsMatchSettingLaterInQueue(UIMatchSettingModule.MatchSetting.GameMode))
		{
			GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.GameMode);
		}
		else if (Singleton<SettingsManager>.Instance.teamMatch && IsMatchSettingLaterInQueue(UIMatchSettingModule.MatchSetting.Teams))
		{
			if (uiMenuLobby != null)
			{
				uiMenuLobby.ResetTeams();
			}
			GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Teams);
		}
		else if (IsMatchSettingLaterInQueue(UIMatchSettingModule.MatchSetting.Rules))
		{
			GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Rules);
		}
		// Resetting to zero first makes zero the tween's end point. `From` starts the wrapper at x
		// = 30 and slides it back to 0 over 0.3 seconds.
		wrapper.localPosition = Vector3.zero;
		wrapper.DOLocalMoveX(30f, 0.3f).SetEase(Ease.OutCubic).From(false);
	}

	private void GoToPreviousSetting()
	{
		if (IsMatchSettingEarlierInQueue(UIMatchSettingModule.MatchSetting.Rules))
		{
			// From a step after Rules, the Modifiers step is visited once before Rules when
			// modifiers are in use; from Modifiers itself, the next step back is Rules.
			if (isUsingModifiers && currentMatchSettingModule.matchSetting != UIMatchSettingModule.MatchSetting.Modifiers)
			{
				GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Modifiers);
			}
			else
			{
				GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Rules);
			}
		}
		else if (Singleton<SettingsManager>.Instance.teamMatch && IsMatchSettingEarlierInQueue(UIMatchSettingModule.MatchSetting.Teams))
		{
			GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.Teams);
		}
		else if (IsMatchSettingEarlierInQueue(UIMatchSettingModule.MatchSetting.GameMode))
		{
			// Going back to GameMode clears team assignments, because the team flag may change
			// there.
			if (uiMenuLobby != null)
			{
				uiMenuLobby.ResetTeams();
			}
			GoToMatchSettingModule(UIMatchSettingModule.MatchSetting.GameMode);
		}
		else
		{
			// At the first step there is nowhere earlier to go, so the module is disabled and the
			// whole menu is popped.
			if (currentMatchSettingModule != null)
			{
				currentMatchSettingModule.Disable();
				currentMatchSettingModule = null;
			}
			Singleton<UIManager>.Instance.PopMenu(true);
		}
		wrapper.localPosition = Vector3.zero;
		// Mirrors the forward slide, entering from x = -30.
		wrapper.DOLocalMoveX(-30f, 0.3f).SetEase(Ease.OutCubic).From(false);
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/back");
	}
}
