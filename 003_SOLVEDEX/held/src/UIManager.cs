using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using Debug = UnityEngine.Debug;

/// <summary>
/// Drives the menus: a stack of UIMenuBase screens (the top one is current), overlay menus shown
/// above the stack, the event system's selection, and the UI root that shakes and zooms.
/// </summary>
public class UIManager : Singleton<UIManager>
{
	public EventSystem eventSystem;

	public UIEventSystemPlayerSwapper eventSystemPlayerSwapper;

	public UILoadingOverlay uiLoadingOverlay;

	public Camera mainMenuBGCamera;

	/// <summary>
	/// Root of every menu; CameraShake, ZoomFrom and ZoomTo move and scale it.
	/// </summary>
	public RectTransform shakeRoot;

	public UIMenuBase.MenuType initialMenu = UIMenuBase.MenuType.Splash;

	public Canvas gameplayCanvas;

	public Canvas screenTransitionCanvas;

	public ParticleSystem buttonSubmitPFX;

	/// <summary>
	/// Asked before a menu is switched off; answering true means the hook took the menu (UI2
	/// lets it leave as a ghost) and it must not be switched off here.
	/// </summary>
	public static Func<UIMenuBase, bool> DesactivationDifferee;

	/// <summary>Called with the current menu just before an overlay menu opens above it.</summary>
	public static Action<UIMenuBase> AvantUnMenuEnSurimpression;

	/// <summary>Tells whether an object lies under a hidden screen, where a selection is dead.</summary>
	public static Func<GameObject, bool> SelectionCachee;

	/// <summary>Gives the entry of the focus region that holds an object, or null.</summary>
	public static Func<GameObject, GameObject> EntreeDeRegionDeFocus;

	public static event Action<GameObject> OnSelectionChanged;

	/// <summary>Frame of the last QuitMatch, and what its steps took, in milliseconds.</summary>
	public static int DernierQuitMatchImage = -1;
	public static double DernierQuitMatchMs;
	public static double DernierExitMatchMs;
	public static double DernierCleanUpPlayersMs;
	public static double DernierPopAllMenusMs;

	/// <summary>
	/// False while the selection is set from code, so OnSelect handlers only react to the user's
	/// own moves.
	/// </summary>
	public bool UserChangedSelection { get; private set; } = true;

	private readonly Dictionary<UIMenuBase.MenuType, UIMenuBase> menus = new Dictionary<UIMenuBase.MenuType, UIMenuBase>();

	private readonly List<UIMenuBase> menuStack = new List<UIMenuBase>();

	private readonly List<UIMenuBase> overlayMenus = new List<UIMenuBase>();

	private GameObject lastSelectedGameObject;

	private void Awake()
	{
		if (eventSystem == null)
		{
			eventSystem = EventSystem.current;
		}
	}

	/// <summary>
	/// Finds and sets up every menu below this object, hides them, then opens the initial menu.
	/// </summary>
	public void Init()
	{
		menus.Clear();
		foreach (UIMenuBase menu in GetComponentsInChildren<UIMenuBase>(true))
		{
			// UI2 screens carry MenuType.None and are set up by their own bootstrap.
			if (menu.MenuID == UIMenuBase.MenuType.None || menus.ContainsKey(menu.MenuID))
			{
				continue;
			}
			menus.Add(menu.MenuID, menu);
			menu.Setup();
			menu.gameObject.SetActive(false);
		}
		if (HasMenu(initialMenu))
		{
			PushMenu(GetMenu(initialMenu), true);
		}
	}

	private void Update()
	{
		if (eventSystem == null)
		{
			return;
		}
		GameObject selected = eventSystem.currentSelectedGameObject;
		if (selected != lastSelectedGameObject)
		{
			lastSelectedGameObject = selected;
			OnSelectionChanged?.Invoke(selected);
		}
	}

	#region Menus

	/// <summary>Registers a menu built at run time, set up and hidden like the scene's own.</summary>
	public void RegisterRuntimeMenu(UIMenuBase menu)
	{
		if (menu == null || menu.MenuID == UIMenuBase.MenuType.None)
		{
			return;
		}
		menus[menu.MenuID] = menu;
		menu.Setup();
		menu.gameObject.SetActive(false);
	}

	public bool HasMenu(UIMenuBase.MenuType menuType)
	{
		return menus.ContainsKey(menuType);
	}

	public UIMenuBase GetMenu(UIMenuBase.MenuType menuType)
	{
		UIMenuBase menu;
		return menus.TryGetValue(menuType, out menu) ? menu : null;
	}

	/// <summary>The top overlay if one is open, else the top of the stack, else null.</summary>
	public UIMenuBase GetCurrentMenu()
	{
		if (overlayMenus.Count > 0)
		{
			return overlayMenus[overlayMenus.Count - 1];
		}
		return menuStack.Count > 0 ? menuStack[menuStack.Count - 1] : null;
	}

	public int GetNumMenusInStack()
	{
		return menuStack.Count;
	}

	public bool IsMenu(UIMenuBase menu)
	{
		return menu != null && menuStack.Contains(menu);
	}

	public bool IsOverlayMenu(UIMenuBase menu)
	{
		return menu != null && overlayMenus.Contains(menu);
	}

	/// <summary>
	/// Opens a menu on top of the stack. The menu below is suspended, and switched off unless
	/// <paramref name="hidePrevious"/> is false (a modal over what is there).
	/// </summary>
	public void PushMenu(UIMenuBase menu, bool hidePrevious = true)
	{
		if (menu == null)
		{
			return;
		}
		UIMenuBase previous = menuStack.Count > 0 ? menuStack[menuStack.Count - 1] : null;
		if (previous != null)
		{
			previous.Suspend();
			if (hidePrevious)
			{
				SwitchOff(previous, false);
			}
		}
		menuStack.Add(menu);
		OpenMenu(menu);
	}

	/// <summary>Closes the top menu; the one below it comes back when <paramref name="resumePrevious"/> is set.</summary>
	public void PopMenu(bool resumePrevious = true)
	{
		if (menuStack.Count == 0)
		{
			return;
		}
		UIMenuBase top = menuStack[menuStack.Count - 1];
		menuStack.RemoveAt(menuStack.Count - 1);
		CloseMenu(top);
		UIMenuBase next = menuStack.Count > 0 ? menuStack[menuStack.Count - 1] : null;
		if (next != null && resumePrevious)
		{
			next.RevenirALAffichage();
			next.Resume();
		}
	}

	/// <summary>Closes the top menu and opens another in its place, leaving the menus below as they are.</summary>
	public void ReplaceTopMenu(UIMenuBase menu)
	{
		if (menu == null)
		{
			return;
		}
		if (menuStack.Count > 0)
		{
			UIMenuBase top = menuStack[menuStack.Count - 1];
			menuStack.RemoveAt(menuStack.Count - 1);
			CloseMenu(top);
		}
		menuStack.Add(menu);
		OpenMenu(menu);
	}

	/// <summary>
	/// Takes a menu out of the stack wherever it sits. False when it is not in the stack.
	/// </summary>
	public bool RetirerDeLaPile(UIMenuBase menu)
	{
		int index = menu != null ? menuStack.IndexOf(menu) : -1;
		if (index < 0)
		{
			return false;
		}
		if (index == menuStack.Count - 1)
		{
			PopMenu(true);
			return true;
		}
		menuStack.RemoveAt(index);
		CloseMenu(menu);
		return true;
	}

	/// <summary>Whether RetirerDeLaPile would take this menu out.</summary>
	public bool PeutRetirerDeLaPile(UIMenuBase menu)
	{
		return IsMenu(menu);
	}

	public void PopAllMenus()
	{
		while (menuStack.Count > 0)
		{
			UIMenuBase top = menuStack[menuStack.Count - 1];
			menuStack.RemoveAt(menuStack.Count - 1);
			CloseMenu(top);
		}
	}

	/// <summary>Shows a menu above the stack without suspending it.</summary>
	public void AddOverlayMenu(UIMenuBase menu)
	{
		if (menu == null || overlayMenus.Contains(menu))
		{
			return;
		}
		AvantUnMenuEnSurimpression?.Invoke(GetCurrentMenu());
		overlayMenus.Add(menu);
		menu.RevenirALAffichage();
		menu.Init();
	}

	public void RemoveOverlayMenu(UIMenuBase menu)
	{
		if (menu == null || !overlayMenus.Remove(menu))
		{
			return;
		}
		CloseMenu(menu);
		UIMenuBase current = GetCurrentMenu();
		if (current != null)
		{
			current.Resume();
		}
	}

	private void OpenMenu(UIMenuBase menu)
	{
		SetSelectedGameObject(null);
		// Navigation is turned on before Init, so a menu that blocks it during its intro keeps it
		// blocked.
		if (eventSystem != null)
		{
			eventSystem.sendNavigationEvents = true;
		}
		menu.RevenirALAffichage();
		menu.Init();
	}

	private void CloseMenu(UIMenuBase menu)
	{
		menu.Cleanup();
		SwitchOff(menu, true);
	}

	private static void SwitchOff(UIMenuBase menu, bool definitivement)
	{
		Func<UIMenuBase, bool> hook = DesactivationDifferee;
		if (hook != null && hook(menu))
		{
			return;
		}
		menu.QuitterLAffichage(definitivement);
	}

	/// <summary>The round-end screen keeps the gameplay mouse capture between rounds.</summary>
	public static bool PreservesGameplayMouseCapture(UIMenuBase menu)
	{
		UIMenuRoundEnd roundEnd = menu as UIMenuRoundEnd;
		return roundEnd != null && roundEnd.PreservesGameplayMouseCaptureForThisScore;
	}

	/// <summary>True once the match has a winner: the round that ended was the last one.</summary>
	public static bool IsFinalMatchRoundEnd()
	{
		return Singleton<GameManager>.InstanceExists && Singleton<GameManager>.Instance.matchWinners != null
			&& Singleton<GameManager>.Instance.matchWinners.Count > 0;
	}

	#endregion

	#region Selection

	public void SetSelectedGameObject(GameObject selection)
	{
		if (eventSystem == null)
		{
			return;
		}
		if (selection != null)
		{
			// A selection inside a focus region goes to the entry that region resolves.
			Func<GameObject, GameObject> entree = EntreeDeRegionDeFocus;
			GameObject entreeDeRegion = entree != null ? entree(selection) : null;
			if (entreeDeRegion != null)
			{
				selection = entreeDeRegion;
			}
			Func<GameObject, bool> cachee = SelectionCachee;
			if (cachee != null && cachee(selection))
			{
				selection = RepliPourUneSelectionCachee(selection);
			}
		}
		UserChangedSelection = false;
		try
		{
			eventSystem.SetSelectedGameObject(selection);
		}
		finally
		{
			UserChangedSelection = true;
		}
	}

	/// <summary>
	/// Where a selection under a hidden screen falls back to: the current menu's last or initial
	/// selection when it is alive, or null.
	/// </summary>
	public GameObject RepliPourUneSelectionCachee(GameObject cachee)
	{
		UIMenuBase current = GetCurrentMenu();
		if (current == null)
		{
			return null;
		}
		GameObject[] candidats = { current.lastSelection, current.initialSelection };
		Func<GameObject, bool> estCachee = SelectionCachee;
		foreach (GameObject candidat in candidats)
		{
			if (candidat == null || candidat == cachee || !candidat.activeInHierarchy)
			{
				continue;
			}
			if (estCachee != null && estCachee(candidat))
			{
				continue;
			}
			return candidat;
		}
		return null;
	}

	/// <summary>Forgets any selection held under a transform: the event system's and the menus' remembered ones.</summary>
	public void OublierLaSelectionSous(Transform racine)
	{
		if (racine == null)
		{
			return;
		}
		if (eventSystem != null && eventSystem.currentSelectedGameObject != null
			&& eventSystem.currentSelectedGameObject.transform.IsChildOf(racine))
		{
			SetSelectedGameObject(null);
		}
		foreach (UIMenuBase menu in menuStack)
		{
			if (menu != null && menu.lastSelection != null && menu.lastSelection.transform.IsChildOf(racine))
			{
				menu.lastSelection = null;
			}
		}
	}

	#endregion

	#region Players and input

	public Rewired.Player GetCurrentMasterPlayer()
	{
		return eventSystemPlayerSwapper != null ? eventSystemPlayerSwapper.GetCurrentMasterPlayer() : null;
	}

	public void AssignAllPlayersToEventSystem()
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.AssignAllPlayersToEventSystem();
		}
	}

	public void AssignSpecificPlayerToEventSystem(Rewired.Player rwPlayer)
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.AssignSpecificPlayerToEventSystem(rwPlayer);
		}
	}

	public void RemoveSpecificPlayerFromEventSystem(Rewired.Player rwPlayer)
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.RemoveSpecificPlayerFromEventSystem(rwPlayer);
		}
	}

	public void ClearAllPlayersFromEventSystem()
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.ClearAllPlayersFromEventSystem();
		}
	}

	/// <summary>An action pressed this frame by the player who drives the menus.</summary>
	public bool GetButtonDownFromEventSystem(string action)
	{
		Rewired.Player master = GetCurrentMasterPlayer();
		return master != null && master.GetButtonDown(action);
	}

	public bool GetButtonFromEventSystem(string action)
	{
		Rewired.Player master = GetCurrentMasterPlayer();
		return master != null && master.GetButton(action);
	}

	public bool GetAnyInputFromEventSystem()
	{
		Rewired.Player master = GetCurrentMasterPlayer();
		return master != null && eventSystemPlayerSwapper != null && eventSystemPlayerSwapper.GetAnyUIButtonOrAxisInput(master);
	}

	/// <summary>A joystick held on the Switch, whose face buttons swap confirm and back.</summary>
	public bool DoesPlayerHaveASwitchJoystick(Rewired.Player rwPlayer)
	{
		return rwPlayer != null && Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch
			&& rwPlayer.controllers.Joysticks.Count > 0;
	}

	/// <summary>
	/// The Switch controller applet; true when it was shown. No Switch system is present here.
	/// </summary>
	public bool ShowSwitchControllerApplet(int maxPlayers)
	{
		if (Singleton<SettingsManager>.Instance.currentPlatform != SettingsManager.Platform.Switch)
		{
			return false;
		}
		Debug.Log("Switch controller applet not available (players: " + maxPlayers + ")");
		return false;
	}

	public void VibrateMasterPlayer(int motorIndex, float motorLevel, float duration)
	{
		if (!Singleton<SettingsManager>.Instance.GameOptions.vibrationEnabled)
		{
			return;
		}
		Rewired.Player master = GetCurrentMasterPlayer();
		if (master == null)
		{
			return;
		}
		foreach (Rewired.Joystick joystick in master.controllers.Joysticks)
		{
			if (joystick.supportsVibration)
			{
				joystick.SetVibration(motorIndex, motorLevel, duration);
			}
		}
	}

	#endregion

	#region Effects

	/// <summary>Punches the UI root by <paramref name="strength"/>, with <paramref name="vibrato"/> shakes over <paramref name="duration"/> seconds.</summary>
	public void CameraShake(Vector2 strength, float vibrato, float duration)
	{
		if (shakeRoot == null)
		{
			return;
		}
		shakeRoot.DOComplete(false);
		shakeRoot.DOPunchAnchorPos(strength, duration, (int)vibrato).SetUpdate(true);
	}

	/// <summary>Scales the UI root from <paramref name="scale"/> back to its size.</summary>
	public void ZoomFrom(float scale, float duration)
	{
		if (shakeRoot == null)
		{
			return;
		}
		shakeRoot.localScale = Vector3.one;
		shakeRoot.DOScale(scale, duration).From().SetUpdate(true);
	}

	public void ZoomTo(float scale, float duration)
	{
		if (shakeRoot == null)
		{
			return;
		}
		shakeRoot.DOScale(scale, duration).SetUpdate(true);
	}

	public void PlayButtonSubmitPFX(RectTransform button, Color color)
	{
		if (buttonSubmitPFX == null || button == null)
		{
			return;
		}
		buttonSubmitPFX.transform.position = button.position;
		ParticleSystem.MainModule main = buttonSubmitPFX.main;
		main.startColor = color;
		buttonSubmitPFX.Play();
	}

	public void DisableGameplayCanvas()
	{
		if (gameplayCanvas != null)
		{
			gameplayCanvas.enabled = false;
		}
	}

	public void EnableScreenTransitionCanvas()
	{
		if (screenTransitionCanvas != null)
		{
			screenTransitionCanvas.enabled = true;
		}
	}

	public void DisableScreenTransitionCanvas()
	{
		if (screenTransitionCanvas != null)
		{
			screenTransitionCanvas.enabled = false;
		}
	}

	/// <summary>
	/// With replays off, the round-end screen shows a still of the last kill instead: the screen is
	/// captured at the end of this frame.
	/// </summary>
	public void SaveScreenshotToReplayScreen()
	{
		StartCoroutine(CaptureToReplayScreen());
	}

	private IEnumerator CaptureToReplayScreen()
	{
		yield return new WaitForEndOfFrame();
		UIMenuRoundEnd roundEnd = GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;
		if (roundEnd != null && roundEnd.replayScreen != null)
		{
			roundEnd.replayScreen.texture = ScreenCapture.CaptureScreenshotAsTexture();
		}
	}

	/// <summary>No store platform is present, so the wishlist page cannot be opened.</summary>
	public void ShowWishlistPrompt()
	{
		Debug.Log("Wishlist: no store platform available");
	}

	#endregion

	#region Match

	/// <summary>
	/// Pauses the match for the player who asked: the music is muffled, the scene blurred, and the
	/// pause menu opens with that player driving it.
	/// </summary>
	public void Pause(Rewired.Player pausingPlayer)
	{
		Singleton<AudioManager>.Instance.SetMusicFilter(1f);
		Singleton<GameManager>.Instance.Pause();
		Singleton<CameraFX>.Instance.Blur();
		if (eventSystemPlayerSwapper != null && pausingPlayer != null)
		{
			eventSystemPlayerSwapper.ForceSpecificPlayerToMasterPlayer(pausingPlayer);
		}
		PushMenu(GetMenu(UIMenuBase.MenuType.Pause), true);
	}

	public void Unpause()
	{
		Singleton<AudioManager>.Instance.SetMusicFilter(0f);
		Singleton<CameraFX>.Instance.UnBlur();
		Singleton<GameManager>.Instance.Unpause();
	}

	/// <summary>
	/// Covers the screen with the loading overlay (growing from <paramref name="button"/>), starts
	/// the match offline (online, the match bootstrap loads and starts the rounds), waits until it
	/// plays, then closes every menu and the overlay.
	/// </summary>
	public IEnumerator WaitForMatchStartThenClose(UIButton button, bool textTransition = false)
	{
		if (eventSystem != null)
		{
			eventSystem.sendNavigationEvents = false;
		}
		if (uiLoadingOverlay != null)
		{
			yield return StartCoroutine(uiLoadingOverlay.TransitionIn(button, textTransition));
		}
		GameManager gameManager = Singleton<GameManager>.Instance;
		if (!NetMode.PlayableOnline)
		{
			Singleton<LevelManager>.Instance.BuildMatchPlaylist();
			yield return gameManager.StartCoroutine(gameManager.LoadNextRound());
			if (gameManager.abortLoading)
			{
				if (uiLoadingOverlay != null)
				{
					uiLoadingOverlay.Close();
				}
				if (eventSystem != null)
				{
					eventSystem.sendNavigationEvents = true;
				}
				yield break;
			}
			PopAllMenus();
			gameManager.StartRound(false);
		}
		while (gameManager.gameState != GameManager.GameState.Playing)
		{
			yield return null;
		}
		PopAllMenus();
		if (uiLoadingOverlay != null)
		{
			uiLoadingOverlay.Close();
		}
		if (eventSystem != null)
		{
			eventSystem.sendNavigationEvents = true;
		}
	}

	/// <summary>
	/// Leaves the match for the main menu. The steps are timed for the UI2 return log.
	/// </summary>
	public void QuitMatch()
	{
		long debut = Stopwatch.GetTimestamp();
		DernierQuitMatchImage = Time.frameCount;
		StopAllCoroutines();
		GameManager gameManager = Singleton<GameManager>.Instance;

		long etape = Stopwatch.GetTimestamp();
		gameManager.ExitMatch();
		DernierExitMatchMs = MsDepuis(etape);

		etape = Stopwatch.GetTimestamp();
		gameManager.CleanUpPlayers();
		DernierCleanUpPlayersMs = MsDepuis(etape);

		etape = Stopwatch.GetTimestamp();
		while (overlayMenus.Count > 0)
		{
			RemoveOverlayMenu(overlayMenus[overlayMenus.Count - 1]);
		}
		PopAllMenus();
		DernierPopAllMenusMs = MsDepuis(etape);

		if (uiLoadingOverlay != null)
		{
			uiLoadingOverlay.Close();
		}
		if (eventSystem != null)
		{
			eventSystem.sendNavigationEvents = true;
		}
		PushMenu(GetMenu(UIMenuBase.MenuType.Main), true);
		DernierQuitMatchMs = MsDepuis(debut);
	}

	private static double MsDepuis(long debut)
	{
		return (Stopwatch.GetTimestamp() - debut) * 1000d / Stopwatch.Frequency;
	}

	#endregion
}
