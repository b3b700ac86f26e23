using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

/// <summary>
/// The menu stack of the legacy menus (and the UI2 screens built on them), the overlays shown
/// above it, and the event system with the players who drive it.
/// </summary>
public class UIManager : Singleton<UIManager>
{
	public EventSystem eventSystem;
	public UIEventSystemPlayerSwapper eventSystemPlayerSwapper;
	public UIMenuBase.MenuType initialMenu = UIMenuBase.MenuType.Splash;
	public List<UIMenuBase> menus = new List<UIMenuBase>();
	public RectTransform shakeRoot;
	public Camera mainMenuBGCamera;
	public UILoadingOverlay uiLoadingOverlay;
	public Canvas gameplayCanvas;
	public Canvas screenTransitionCanvas;
	public ParticleSystem buttonSubmitPFX;

	/// <summary>Before a legacy menu opens as an overlay, with the menu on top of the stack.</summary>
	public static Action<UIMenuBase> AvantUnMenuEnSurimpression;

	/// <summary>True when the hook takes the menu that would be hidden (it hides it itself).</summary>
	public static Func<UIMenuBase, bool> DesactivationDifferee;

	/// <summary>The object that is really selected when the given one is asked for.</summary>
	public static Func<GameObject, GameObject> EntreeDeRegionDeFocus;

	/// <summary>True when the object lives under a hidden screen, where a selection is dead.</summary>
	public static Func<GameObject, bool> SelectionCachee;

	public static event Action<GameObject> OnSelectionChanged;

	/// <summary>Frame and timings of the last QuitMatch, in milliseconds.</summary>
	public static int DernierQuitMatchImage = -1;
	public static double DernierQuitMatchMs;
	public static double DernierExitMatchMs;
	public static double DernierCleanUpPlayersMs;
	public static double DernierPopAllMenusMs;

	readonly List<UIMenuBase> menuStack = new List<UIMenuBase>();
	readonly List<UIMenuBase> overlayMenus = new List<UIMenuBase>();
	GameObject lastSelected;
	bool settingSelection;

	/// <summary>
	/// False while the code itself sets the selection, true for a change the player made.
	/// </summary>
	public bool UserChangedSelection
	{
		get { return !settingSelection; }
	}

	/// <summary>
	/// Called once GameManager is set up: every menu is set up and hidden, then the initial menu
	/// opens.
	/// </summary>
	public void Init()
	{
		if (eventSystem == null)
		{
			eventSystem = EventSystem.current;
		}
		for (int i = 0; i < menus.Count; i++)
		{
			if (menus[i] != null)
			{
				menus[i].Setup();
				menus[i].gameObject.SetActive(false);
			}
		}
		UIMenuBase first = GetMenu(initialMenu);
		if (first != null)
		{
			PushMenu(first, true);
		}
		NetworkRuntimeMenus.Install(this);
	}

	private void Update()
	{
		if (eventSystem == null)
		{
			return;
		}
		GameObject selected = eventSystem.currentSelectedGameObject;
		if (selected != lastSelected)
		{
			lastSelected = selected;
			if (OnSelectionChanged != null)
			{
				OnSelectionChanged(selected);
			}
		}
	}

	#region Menus

	public void RegisterRuntimeMenu(UIMenuBase menu)
	{
		if (menu == null || menus.Contains(menu))
		{
			return;
		}
		menus.Add(menu);
		menu.Setup();
		menu.gameObject.SetActive(false);
	}

	public bool HasMenu(UIMenuBase.MenuType menuType)
	{
		return GetMenu(menuType) != null;
	}

	public UIMenuBase GetMenu(UIMenuBase.MenuType menuType)
	{
		for (int i = 0; i < menus.Count; i++)
		{
			if (menus[i] != null && menus[i].MenuID == menuType)
			{
				return menus[i];
			}
		}
		return null;
	}

	/// <summary>
	/// The top overlay when one is open, else the top of the stack, else null.
	/// </summary>
	public UIMenuBase GetCurrentMenu()
	{
		if (overlayMenus.Count > 0)
		{
			return overlayMenus[overlayMenus.Count - 1];
		}
		return menuStack.Count > 0 ? menuStack[menuStack.Count - 1] : null;
	}

	UIMenuBase TopOfStack()
	{
		return menuStack.Count > 0 ? menuStack[menuStack.Count - 1] : null;
	}

	public int GetNumMenusInStack()
	{
		return menuStack.Count;
	}

	/// <summary>
	/// True for the menu on top of the stack.
	/// </summary>
	public bool IsMenu(UIMenuBase menu)
	{
		return menu != null && TopOfStack() == menu;
	}

	public bool IsOverlayMenu(UIMenuBase menu)
	{
		return menu != null && overlayMenus.Contains(menu);
	}

	void Hide(UIMenuBase menu, bool definitivement)
	{
		if (DesactivationDifferee != null && DesactivationDifferee(menu))
		{
			return;
		}
		menu.QuitterLAffichage(definitivement);
	}

	/// <summary>
	/// The menu goes on top. The one below is suspended, and hidden unless the new menu is shown
	/// over it (hidePrevious false, as for a modal).
	/// </summary>
	public void PushMenu(UIMenuBase menu, bool hidePrevious = true)
	{
		if (menu == null)
		{
			return;
		}
		UIMenuBase previous = TopOfStack();
		if (previous == menu)
		{
			return;
		}
		if (previous != null)
		{
			previous.Suspend();
			if (hidePrevious)
			{
				Hide(previous, false);
			}
		}
		menuStack.Remove(menu);
		menuStack.Add(menu);
		Debug.Log("[UIManager] MENU_PUSHED " + menu.MenuID);
		menu.RevenirALAffichage();
		menu.Init();
	}

	/// <summary>
	/// The top menu closes; the one below comes back when asked.
	/// </summary>
	public void PopMenu(bool resumePrevious = true)
	{
		UIMenuBase top = TopOfStack();
		if (top == null)
		{
			return;
		}
		menuStack.RemoveAt(menuStack.Count - 1);
		top.Cleanup();
		Hide(top, true);
		UIMenuBase previous = TopOfStack();
		if (resumePrevious && previous != null)
		{
			previous.RevenirALAffichage();
			previous.Resume();
		}
	}

	/// <summary>
	/// The top menu is closed and the given one takes its place; the menus below stay as they are.
	/// </summary>
	public void ReplaceTopMenu(UIMenuBase menu)
	{
		if (menu == null)
		{
			return;
		}
		UIMenuBase top = TopOfStack();
		if (top != null && top != menu)
		{
			menuStack.RemoveAt(menuStack.Count - 1);
			top.Cleanup();
			Hide(top, true);
		}
		menuStack.Remove(menu);
		menuStack.Add(menu);
		menu.RevenirALAffichage();
		menu.Init();
	}

	public bool PeutRetirerDeLaPile(UIMenuBase menu)
	{
		return menu != null && menuStack.Contains(menu);
	}

	/// <summary>
	/// Takes a menu out of the stack wherever it stands; false when it is not there.
	/// </summary>
	public bool RetirerDeLaPile(UIMenuBase menu)
	{
		if (!PeutRetirerDeLaPile(menu))
		{
			return false;
		}
		menuStack.Remove(menu);
		menu.Cleanup();
		Hide(menu, true);
		return true;
	}

	public void PopAllMenus()
	{
		Stopwatch chrono = Stopwatch.StartNew();
		for (int i = overlayMenus.Count - 1; i >= 0; i--)
		{
			RemoveOverlayMenu(overlayMenus[i]);
		}
		while (menuStack.Count > 0)
		{
			PopMenu(false);
		}
		DernierPopAllMenusMs = chrono.Elapsed.TotalMilliseconds;
	}

	/// <summary>
	/// An overlay opens above the stack without changing it.
	/// </summary>
	public void AddOverlayMenu(UIMenuBase menu)
	{
		if (menu == null || overlayMenus.Contains(menu))
		{
			return;
		}
		UIMenuBase below = GetCurrentMenu();
		if (AvantUnMenuEnSurimpression != null)
		{
			AvantUnMenuEnSurimpression(TopOfStack());
		}
		if (below != null)
		{
			below.Suspend();
		}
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
		menu.Cleanup();
		Hide(menu, true);
		UIMenuBase below = GetCurrentMenu();
		if (below != null)
		{
			below.Resume();
		}
	}

	/// <summary>
	/// Menus whose remembered selection lies under the root forget it.
	/// </summary>
	public void OublierLaSelectionSous(Transform root)
	{
		if (root == null)
		{
			return;
		}
		for (int i = 0; i < menus.Count; i++)
		{
			UIMenuBase menu = menus[i];
			if (menu != null && menu.lastSelection != null && menu.lastSelection.transform.IsChildOf(root))
			{
				menu.lastSelection = null;
			}
		}
	}

	/// <summary>
	/// Where the selection goes when the selected object is under a hidden screen: the current
	/// menu's remembered or initial selection, when that one is alive.
	/// </summary>
	public GameObject RepliPourUneSelectionCachee(GameObject cachee)
	{
		UIMenuBase menu = GetCurrentMenu();
		if (menu == null)
		{
			return null;
		}
		GameObject[] candidates = { menu.lastSelection, menu.initialSelection };
		for (int i = 0; i < candidates.Length; i++)
		{
			GameObject candidate = candidates[i];
			if (candidate != null && candidate != cachee && candidate.activeInHierarchy && (SelectionCachee == null || !SelectionCachee(candidate)))
			{
				return candidate;
			}
		}
		return null;
	}

	public void SetSelectedGameObject(GameObject selection)
	{
		if (eventSystem == null)
		{
			return;
		}
		if (selection != null && EntreeDeRegionDeFocus != null)
		{
			GameObject entree = EntreeDeRegionDeFocus(selection);
			if (entree != null)
			{
				selection = entree;
			}
		}
		if (selection != null && SelectionCachee != null && SelectionCachee(selection))
		{
			selection = RepliPourUneSelectionCachee(selection);
		}
		settingSelection = true;
		try
		{
			eventSystem.SetSelectedGameObject(selection);
		}
		finally
		{
			settingSelection = false;
		}
	}

	/// <summary>
	/// Gameplay keeps its mouse capture under the round titles, and under a round score that is
	/// not the last of the match.
	/// </summary>
	public static bool PreservesGameplayMouseCapture(UIMenuBase menu)
	{
		UIMenuRoundEnd roundEnd = menu as UIMenuRoundEnd;
		if (roundEnd != null)
		{
			return roundEnd.PreservesGameplayMouseCaptureForThisScore;
		}
		return menu is UIMenuRoundTitles;
	}

	/// <summary>
	/// True when the round that just ended decided the match.
	/// </summary>
	public static bool IsFinalMatchRoundEnd()
	{
		return Singleton<GameManager>.InstanceExists && Singleton<GameManager>.Instance.matchWinners.Count == 1;
	}

	#endregion

	#region Event system players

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

	public void AssignSpecificPlayerToEventSystem(Rewired.Player rewiredPlayer)
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.AssignSpecificPlayerToEventSystem(rewiredPlayer);
		}
	}

	public void RemoveSpecificPlayerFromEventSystem(Rewired.Player rewiredPlayer)
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.RemoveSpecificPlayerFromEventSystem(rewiredPlayer);
		}
	}

	public void ClearAllPlayersFromEventSystem()
	{
		if (eventSystemPlayerSwapper != null)
		{
			eventSystemPlayerSwapper.ClearAllPlayersFromEventSystem();
		}
	}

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

	public void VibrateMasterPlayer(int motorIndex, float motorLevel, float duration)
	{
		Rewired.Player master = GetCurrentMasterPlayer();
		if (master != null)
		{
			master.SetVibration(motorIndex, motorLevel, duration);
		}
	}

	/// <summary>
	/// Switch controllers exist only on the Switch.
	/// </summary>
	public bool DoesPlayerHaveASwitchJoystick(Rewired.Player rewiredPlayer)
	{
		return rewiredPlayer != null && Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Switch && rewiredPlayer.controllers.joystickCount > 0;
	}

	/// <summary>
	/// The Switch controller applet; false where there is none.
	/// </summary>
	public bool ShowSwitchControllerApplet(int maxPlayers)
	{
		return false;
	}

	public void ShowWishlistPrompt()
	{
		Debug.Log("Wishlist indisponible sur cette plateforme.");
	}

	#endregion

	#region Match

	/// <summary>
	/// Gameplay pauses and the pause menu opens for the player who asked.
	/// </summary>
	public void Pause(Rewired.Player rewiredPlayer)
	{
		UIMenuBase pause = GetMenu(UIMenuBase.MenuType.Pause);
		if (pause == null || NetMode.PlayableOnline)
		{
			return;
		}
		if (eventSystemPlayerSwapper != null && rewiredPlayer != null)
		{
			eventSystemPlayerSwapper.ForceSpecificPlayerToMasterPlayer(rewiredPlayer);
		}
		Singleton<AudioManager>.Instance.SetMusicFilter(1f);
		Singleton<GameManager>.Instance.Pause();
		Singleton<CameraFX>.Instance.Blur();
		PushMenu(pause, false);
	}

	public void Unpause()
	{
		Singleton<AudioManager>.Instance.SetMusicFilter(0f);
		Singleton<CameraFX>.Instance.UnBlur();
		Singleton<GameManager>.Instance.Unpause();
	}

	/// <summary>
	/// Starts the match behind the loading overlay (players, playlist, first level), closes the
	/// menus, and starts the first round.
	/// </summary>
	public IEnumerator WaitForMatchStartThenClose(UIButton button, bool rematch = true)
	{
		GameManager gameManager = Singleton<GameManager>.Instance;
		if (eventSystem != null)
		{
			eventSystem.sendNavigationEvents = false;
		}
		if (uiLoadingOverlay != null)
		{
			uiLoadingOverlay.gameObject.SetActive(true);
			yield return StartCoroutine(uiLoadingOverlay.TransitionIn(button));
		}
		if (!NetMode.PlayableOnline)
		{
			Singleton<AudioManager>.Instance.StopMenuMusic();
		}
		yield return gameManager.StartCoroutine(gameManager.StartMatch(rematch));
		if (gameManager.abortLoading)
		{
			if (uiLoadingOverlay != null)
			{
				uiLoadingOverlay.Close();
			}
			yield break;
		}
		PopAllMenus();
		if (mainMenuBGCamera != null)
		{
			mainMenuBGCamera.enabled = false;
		}
		if (gameplayCanvas != null)
		{
			gameplayCanvas.enabled = true;
		}
		if (uiLoadingOverlay != null)
		{
			uiLoadingOverlay.Close();
		}
		if (!NetMode.PlayableOnline)
		{
			Singleton<AudioManager>.Instance.PlayGameplayMusic();
			gameManager.StartRound(rematch);
		}
		if (eventSystem != null)
		{
			eventSystem.sendNavigationEvents = true;
		}
	}

	/// <summary>
	/// Leaves the match for the main menu. The steps are timed for the return log of UI2.
	/// </summary>
	public void QuitMatch()
	{
		Stopwatch total = Stopwatch.StartNew();
		DernierQuitMatchImage = Time.frameCount;
		Stopwatch step = Stopwatch.StartNew();
		Singleton<GameManager>.Instance.ExitMatch();
		DernierExitMatchMs = step.Elapsed.TotalMilliseconds;
		step.Restart();
		AssignAllPlayersToEventSystem();
		DernierCleanUpPlayersMs = step.Elapsed.TotalMilliseconds;
		PopAllMenus();
		DisableGameplayCanvas();
		Singleton<TimeKeeper>.Instance.ResetTimeScale();
		Singleton<CameraFX>.Instance.UnBlur();
		Singleton<AudioManager>.Instance.SetMusicFilter(0f);
		Singleton<AudioManager>.Instance.StopGameplayMusic();
		Singleton<AudioManager>.Instance.PlayMenuMusic();
		UIMenuBase main = GetMenu(UIMenuBase.MenuType.Main);
		if (main != null)
		{
			PushMenu(main, true);
		}
		DernierQuitMatchMs = total.Elapsed.TotalMilliseconds;
	}

	/// <summary>
	/// The screen as it is now becomes the still of the round end screen (when replays are off).
	/// </summary>
	public void SaveScreenshotToReplayScreen()
	{
		StartCoroutine(SaveScreenshotAtEndOfFrame());
	}

	IEnumerator SaveScreenshotAtEndOfFrame()
	{
		yield return new WaitForEndOfFrame();
		UIMenuRoundEnd roundEnd = GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;
		if (roundEnd != null && roundEnd.replayScreen != null)
		{
			roundEnd.replayScreen.texture = ScreenCapture.CaptureScreenshotAsTexture();
		}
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

	#endregion

	#region Effects

	public void CameraShake(Vector2 strength, float vibrato, float duration)
	{
		if (shakeRoot == null)
		{
			return;
		}
		shakeRoot.DOKill(true);
		shakeRoot.DOPunchAnchorPos(strength, duration, Mathf.RoundToInt(vibrato)).SetUpdate(true);
	}

	/// <summary>
	/// The menus zoom from the given scale back to 1.
	/// </summary>
	public void ZoomFrom(float scale, float duration)
	{
		if (shakeRoot == null)
		{
			return;
		}
		shakeRoot.localScale = Vector3.one * scale;
		shakeRoot.DOScale(1f, duration).SetUpdate(true);
	}

	public void ZoomTo(float scale, float duration)
	{
		if (shakeRoot == null)
		{
			return;
		}
		if (duration <= 0f)
		{
			shakeRoot.localScale = Vector3.one * scale;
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
		ParticleSystem pfx = buttonSubmitPFX.Spawn(button, Vector3.zero, Quaternion.identity);
		ParticleSystem.MainModule main = pfx.main;
		main.startColor = color;
		pfx.Play();
	}

	#endregion
}
