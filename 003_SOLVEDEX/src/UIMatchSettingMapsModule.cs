/*
 * Lets the lobby's master player choose which maps a match may use. Enable validates the stored
 * selection, rebuilds one toggle per eligible level for the current match type and loads their
 * state. It also hides the lobby's player canvas until Disable. The selectedMaps slider switches
 * between the full pool (0) and a custom pool (1). Toggling a map writes its path into or out of
 * the per-match-type disabled list in SettingsManager. Holding UIRestore for one second restores
 * the defaults and reloads. AreMapsValid rejects a custom pool with every map off.
 */
using DG.Tweening;
using I2.Loc;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIMatchSettingMapsModule : UIMatchSettingModule
{
	/// <summary>
	/// Seconds UIRestore must be held, measured in unscaled time.
	/// </summary>
	private static float restoreDefaultDuration = 1;

	public UISliderButton selectedMaps;
	public UIMapToggle mapTogglePrefab;
	public List<UIMapToggle> mapToggles;
	public Transform originalMapsRoot;
	public Transform dlcTwoMapsRoot;
	public UIAutoScroller autoScroller;
	public UIFillButton restoreDefaultPrompt;
	[SerializeField] private float restoreDefaultCharge;
	/// <summary>
	/// Set after a restore fires and cleared on button release, so one continuous hold restores
	/// only once.
	/// </summary>
	[SerializeField] private bool restoreDefaultInputBlocked;

	// Shown when Map Selection UI is up, hidden otherwise
	public GameObject selectPrompt;

	public CanvasGroup errorMessage;
	private IEnumerator errorMessageRoutine;

	/// <summary>
	/// Counts the toggles built by CreateMapToggles and serves as AreMapsValid's limit.
	/// </summary>
	private int numMapsForCurrentMatchType = 0;

	public override void Enable()
	{
		Singleton<LevelManager>.Instance.ValidateCustomMapSelection();

		CreateMapToggles();
		// Loading must follow the rebuild so the new toggles receive the stored state.
		LoadValuesFromDisk();

		base.Enable();

		// Explicitly set the selectable because the custom toggle controls break the auto generated one
		Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);

		RectTransform rt = GetComponent<RectTransform>();

		if (rt != null)
		{
			rt.localScale = Vector3.one;
			// Pops in from 0.9 scale over 0.1 s.
			rt.DOScale(0.9f, 0.1f).From();
		}

		UIMenuLobby uiLobby = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
		if (uiLobby != null && uiLobby.uiPlayersCanvas != null)
		{
			// The lobby's player canvas stays hidden while map selection is open; Disable shows it
			// again.
			uiLobby.uiPlayersCanvas.gameObject.SetActive(false);
		}

		if (restoreDefaultPrompt != null)
		{
			restoreDefaultPrompt.gameObject.SetActive(true);
			restoreDefaultPrompt.InitButtonPrompt(Singleton<UIManager>.Instance.GetCurrentMasterPlayer());
		}

		if (selectPrompt != null)
		{
			selectPrompt.SetActive(false);
		}
	}

	public override void Disable()
	{
		base.Disable();

		UIMenuLobby uiLobby = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
		if (uiLobby != null && uiLobby.uiPlayersCanvas != null)
		{
			uiLobby.uiPlayersCanvas.gameObject.SetActive(true);
		}
		if (restoreDefaultPrompt != null)
		{
			restoreDefaultPrompt.gameObject.SetActive(false);
		}

		if (selectPrompt != null)
		{
			selectPrompt.SetActive(true);
		}
	}

	private void OnEnable()
	{
		// Enable rebuilds the toggles while the module is still inactive, so the new toggles get
		// their OnToggleMap listener here.
		selectedMaps.OnValueChanged.AddListener(OnChangeSelectedMaps);

		for (int i = 0; i < mapToggles.Count; i++)
		{
			// OnDisable removes these same listeners, so enabling again does not register them
			// twice.
			mapToggles[i].onValueChanged.AddListener(OnToggleMap);
		}

		// Any error message left over is hidden and made transparent on each enable.
		errorMessage.DOComplete();
		errorMessage.gameObject.SetActive(false);
		errorMessage.alpha = 0.0f;
	}

	private void OnDisable()
	{
		selectedMaps.OnValueChanged.RemoveListener(OnChangeSelectedMaps);

		for (int i = 0; i < mapToggles.Count; i++)
		{
			mapToggles[i].onValueChanged.RemoveListener(OnToggleMap);
		}
	}

	private void Update()
	{
		if (restoreDefaultInputBlocked)
		{
			// After a restore, nothing charges until the button is released.
			if (Singleton<UIManager>.Instance.GetCurrentMasterPlayer().GetButtonUp("UIRestore"))
			{
				restoreDefaultInputBlocked = false;
			}
		}
		else
		{
			if (Singleton<UIManager>.Instance.GetCurrentMasterPlayer().GetButton("UIRestore"))
			{
				if (restoreDefaultPrompt != null)
				{
					// At 60 fps, about 60 held frames reach the one-second duration. The restore
					// then fires once, the charge resets and input is blocked.
					restoreDefaultCharge += Time.unscaledDeltaTime;

					if (restoreDefaultCharge >= restoreDefaultDuration)
					{
						restoreDefaultCharge = 0;
						restoreDefaultInputBlocked = true;
						restoreDefaultPrompt.Flash();
						UIResponse_RestoreDefault();
						Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1.0f, 0.5f);
					}
				}
			}
			else
			{
				// Releasing early drops the charge to zero, emptying the fill.
				restoreDefaultCharge = 0;
			}
		}

		if (restoreDefaultPrompt != null)
		{
			// The fill is the held fraction: half a second gives 0.5.
			restoreDefaultPrompt.SetFill(restoreDefaultCharge / restoreDefaultDuration);
		}
	}

	private void CreateMapToggles()
	{
		// Each old toggle is taken out of the auto scroller's selectables before its object is
		// destroyed.
		for (int i = mapToggles.Count - 1; i >= 0; i--)
		{
			autoScroller.selectables.Remove(mapToggles[i]);
			Destroy(mapToggles[i].gameObject);
		}

		mapToggles.Clear();
		numMapsForCurrentMatchType = 0;

		var originalMapAssets = Singleton<LevelManager>.Instance.GetLevelAssetsByDLCID(DownloadableContentID.None);

		foreach (var levelAsset in originalMapAssets)
		{
			// Base maps also skip External complexity, while DLC maps are filtered only by match
			// type.
			if (!levelAsset.supportedMatchTypes.Contains(Singleton<SettingsManager>.Instance.matchType) || levelAsset.complexity == LevelAsset.Complexity.External)
				continue;

			UIMapToggle cachedMapToggle = Instantiate<UIMapToggle>(mapTogglePrefab, Vector3.zero, Quaternion.identity, originalMapsRoot);
			cachedMapToggle.SetLevelAsset(levelAsset);
			mapToggles.Add(cachedMapToggle);
			// Locked DLC maps are counted too, so the count always equals mapToggles.Count after a
			// rebuild.
			numMapsForCurrentMatchType++;
		}

		var dlcMapAssets = Singleton<LevelManager>.Instance.GetLevelAssetsByDLCID(DownloadableContentID.JustDessertsPack);

		foreach (var levelAsset in dlcMapAssets)
		{
			if (!levelAsset.supportedMatchTypes.Contains(Singleton<SettingsManager>.Instance.matchType))
				continue;

			UIMapToggle cachedMapToggle = Instantiate<UIMapToggle>(mapTogglePrefab, Vector3.zero, Quaternion.identity, dlcTwoMapsRoot);
			cachedMapToggle.SetLevelAsset(levelAsset);
			mapToggles.Add(cachedMapToggle);
			numMapsForCurrentMatchType++;
		}

		// Old toggles were removed from selectables above, so only the current ones remain after
		// a rebuild.
		autoScroller.selectables.AddRange(mapToggles);
	}

	private void OnToggleMap(bool value)
	{
		// Always switch to use level filters ON when the user toggles the map toggles
		if (!value)
		{
			// Forcing custom mode first makes AreMapsValid count the turned-off maps before
			// anything is written.
			Singleton<SettingsManager>.Instance.UseCustomMaps = true;
		}

		WriteMapToggleValuesToDisk();

		// Always turn off UseLevelFilters when no levels are disabled
		Singleton<SettingsManager>.Instance.UseCustomMaps = Singleton<SettingsManager>.Instance.NumDisabledMapsForCurrentMatchType > 0;
		// Setting the slider without notify keeps OnChangeSelectedMaps from re-reading the
		// toggles.
		selectedMaps.SetValue(Singleton<SettingsManager>.Instance.UseCustomMaps ? 1 : 0, false);
	}

	private void WriteMapToggleValuesToDisk()
	{
		// If every map is off in custom mode, nothing is written and the stored list keeps its
		// previous contents.
		if (!AreMapsValid())
		{
			return;
		}

		for (var i = 0; i < mapToggles.Count; i++)
		{
			var levelPath = mapToggles[i].levelAsset != null ? mapToggles[i].levelAsset.path : string.Empty;
			// Edits are made on the list GetDisabledLevelPaths returns; nothing assigns it back.
			List<string> disabledLevelPaths = Singleton<SettingsManager>.Instance.MatchSettings.GetDisabledLevelPaths(Singleton<SettingsManager>.Instance.matchType);
			if (disabledLevelPaths != null && !string.IsNullOrEmpty(levelPath))
			{
				// Locked maps are always removed from the disabled list, and the Contains checks
				// keep each path listed at most once.
				if (mapToggles[i].isOn || !mapToggles[i].IsUnlocked)
				{
					if (disabledLevelPaths.Contains(levelPath))
					{
						disabledLevelPaths.Remove(levelPath);
					}
				}
				else
				{
					if (!disabledLevelPaths.Contains(levelPath))
					{
						disabledLevelPaths.Add(levelPath);
					}
				}
			}
		}
	}

	private void ReadMapToggleValues()
	{
		List<string> disabledLevelPaths = Singleton<SettingsManager>.Instance.MatchSettings.GetDisabledLevelPaths(Singleton<SettingsManager>.Instance.matchType);
		for (var i = 0; i < mapToggles.Count; i++)
		{
			// Locked maps are always off. In custom mode an unlocked map is on unless its path is
			// disabled, and in full-pool mode every unlocked map is on. SetIsOnWithoutNotify keeps
			// OnToggleMap from firing.
			if(!mapToggles[i].IsUnlocked)
				mapToggles[i].SetIsOnWithoutNotify(false);
			else if (disabledLevelPaths != null && Singleton<SettingsManager>.Instance.UseCustomMaps)
			{
				var levelPath = mapToggles[i].levelAsset != null ? mapToggles[i].levelAsset.path : string.Empty;
				mapToggles[i].SetIsOnWithoutNotify(!disabledLevelPaths.Contains(levelPath));
			}
			else
			{
				mapToggles[i].SetIsOnWithoutNotify(true);
			}
		}
	}

	private void OnChangeSelectedMaps(int value)
	{

		// Other values leave UseCustomMaps unchanged, but the toggles are still re-read.
		switch (value)
		{
			// Use full map pool
			case 0:
				Singleton<SettingsManager>.Instance.UseCustomMaps = false;
				break;

			// Use specific map pool
			case 1:
				Singleton<SettingsManager>.Instance.UseCustomMaps = true;
				break;
		}

		ReadMapToggleValues();
	}

	public void LoadValuesFromDisk()
	{
		ReadMapToggleValues();
		selectedMaps.SetValue(Singleton<SettingsManager>.Instance.UseCustomMaps ? 1 : 0, false);
	}

	public bool AreMapsValid()
	{
		// The full pool is always valid.
		if (!Singleton<SettingsManager>.Instance.UseCustomMaps)
		{
			return true;
		}

		int numDisabledMaps = 0;
		for (int i = 0; i < mapToggles.Count; i++)
		{
			if (!mapToggles[i].isOn)
			{
				numDisabledMaps++;
			}
		}

        // Locked toggles count as disabled: with 8 maps, 7 off is valid and 8 off is not.
        return numDisabledMaps < numMapsForCurrentMatchType;
    }

	public void ShowErrorMessage()
	{
		// While the message is showing, further calls are ignored.
		if (!errorMessage.gameObject.activeSelf)
		{
			if (errorMessageRoutine != null) StopCoroutine(errorMessageRoutine);
			errorMessageRoutine = ErrorMessageCoroutine();
			StartCoroutine(errorMessageRoutine);
		}
	}

	private IEnumerator ErrorMessageCoroutine()
	{
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");

		errorMessage.gameObject.SetActive(true);

		errorMessage.DOComplete();
		errorMessage.alpha = 0.0f;
		errorMessage.DOFade(1.0f, 0.15f);

		errorMessage.transform.DOComplete();
		errorMessage.transform.localScale = Vector3.one * 1.15f;
		errorMessage.transform.DOScale(1f, 0.15f);

		yield return null;

		float t = 0.0f;
		// Stays up for at most 2 s of unscaled time; any input ends it early by setting t to the
		// limit.
		while (t < 2.0f)
		{
			t += Time.unscaledDeltaTime;

			if (Singleton<UIManager>.Instance.GetAnyInputFromEventSystem())
			{
				t = 2.0f;
			}

			yield return null;
		}


		// Deactivating after the fade lets the next ShowErrorMessage pass its activeSelf check.
		errorMessage.DOFade(0f, 0.15f).OnComplete(() => { errorMessage.gameObject.SetActive(false); });
	}

	public void UIResponse_RestoreDefault()
	{
		// The callback reloads the toggles once SettingsManager has restored the default maps.
		Singleton<SettingsManager>.Instance.RestoreDefaultMaps(OnMapsRestarted);
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/restore_defaults");
	}

	private void OnMapsRestarted(bool areSettingsSaved)
	{
		if (!areSettingsSaved)
		{
			// The failure is logged, but the toggles are still reloaded from the stored settings.
			Debug.LogError("OnMapsRestarted. Restarting maps failed.");
		}

		LoadValuesFromDisk();
	}
}
