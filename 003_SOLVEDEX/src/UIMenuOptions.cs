/*
 * Drives the options menu by keeping its slider buttons and SettingsManager.GameOptions in step.
 * Init copies the stored values into every button, and while the menu is enabled, handlers write
 * user changes back into GameOptions, applying graphics, audio and controller changes at once.
 * Language, resolution, quality and fullscreen take effect only on submit; on deselect they snap
 * back to the stored value, so browsing without submitting changes nothing. The other toggles
 * commit on every value change. Update charges a hold-to-restore prompt that resets options or key
 * bindings, depending on which module is open, then saves and reloads the sliders.
 */
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class UIMenuOptions : UIMenuBase
{
    /// <summary>
    /// Seconds the restore button must be held before defaults are restored; it is also the divisor
    /// that turns the held time into the prompt's fill fraction.
    /// </summary>
    static float restoreDefaultDuration = 1f;
    /// <summary>
    /// Sub-pages of the menu, looked up by their optionsModule enum value; the first entry with a
    /// matching value wins.
    /// </summary>
    public UIOptionsModule[] optionsModules;
    /// <summary>
    /// The module that GoToOptionsModule last enabled; it is null until Init opens Home, and
    /// UIResponse_RestoreDefault picks what to reset from it.
    /// </summary>
    UIOptionsModule currentOptionsModule;

    public UISliderButtonNoLocalization language;
    public UISliderButtonNoLocalization resolution;
    public UISliderButton quality;
    public UISliderButton vsync;
    public UISliderButton fullscreen;
    public UISliderButton sfxVolume;
    public UISliderButton musicVolume;
    public UISliderButton showHints;
    public UISliderButton slowMo;
    public UISliderButton botsWearHats;
    public UISliderButton recordReplays;
    public UISliderButton screenShake;
    public UISliderButton freezeFrames;
    public UISliderButton vibration;
    public UISliderButton sharedKeyboard;
    public UISliderButton xinput;
    public UISliderButton conventionMode;
    public UIFillButton restoreDefaultPrompt;
    /// <summary>
    /// Seconds the restore button has been held so far, counted in unscaled time so it still
    /// charges when the time scale is zero.
    /// </summary>
    float restoreDefaultCharge;
    /// <summary>
    /// Set when a restore fires, so that holding the button down does not fire again; only a
    /// button-up clears it.
    /// </summary>
    bool restoreDefaultInputBlocked;
    /// <summary>
    /// These rows are shown and made interactable only when currentPlatform is PC.
    /// </summary>
    public GameObject[] PCPlatformOnlyRows;
    public GameObject[] windowsPlatformOnlyRows;

    /// <summary>
    /// Handlers are added each time the object is enabled, and OnDisable removes the same set, so
    /// re-enabling does not stack duplicate listeners that would apply a change twice.
    /// </summary>
    public void OnEnable()
    {
        // Selection sliders use a submit/deselect pair: submit commits the value, deselect puts
        // back the stored one.
        language.OnSubmitEvent.AddListener(OnSubmitLanguage);
        language.OnDeselectEvent.AddListener(OnDeselectLanguage);

        resolution.OnSubmitEvent.AddListener(OnSubmitResolution);
        resolution.OnDeselectEvent.AddListener(OnDeselectResolution);
        quality.OnSubmitEvent.AddListener(OnSubmitQuality);
        quality.OnDeselectEvent.AddListener(OnDeselectQuality);
        // Unlike quality, vsync commits on every value change, with no submit step.
        vsync.OnValueChanged.AddListener(OnChangeVsync);
        fullscreen.OnSubmitEvent.AddListener(OnSubmitFullscreen);
        fullscreen.OnDeselectEvent.AddListener(OnDeselectFullscreen);

        // Volumes and on/off toggles commit on every change.
        sfxVolume.OnValueChanged.AddListener(OnChangeSFXVolume);
        musicVolume.OnValueChanged.AddListener(OnChangeMusicVolume);

        showHints.OnValueChanged.AddListener(OnChangeShowHints);
        slowMo.OnValueChanged.AddListener(OnChangeSlowMo);
        botsWearHats.OnValueChanged.AddListener(OnChangeBotsWearHats);
        recordReplays.OnValueChanged.AddListener(OnChangeRecordReplays);
        freezeFrames.OnValueChanged.AddListener(OnChangeFreezeFrames);
        screenShake.OnValueChanged.AddListener(OnChangeScreenShake);
        vibration.OnValueChanged.AddListener(OnChangeVibration);
        sharedKeyboard.OnValueChanged.AddListener(OnChangeSharedKeyboard);
        xinput.OnValueChanged.AddListener(OnChangeXinput);
        conventionMode.OnValueChanged.AddListener(OnChangeConventionMode);
    }

    public void OnDisable()
    {
        language.OnSubmitEvent.RemoveListener(OnSubmitLanguage);
        language.OnDeselectEvent.RemoveListener(OnDeselectLanguage);

        resolution.OnSubmitEvent.RemoveListener(OnSubmitResolution);
        resolution.OnDeselectEvent.RemoveListener(OnDeselectResolution);
        quality.OnSubmitEvent.RemoveListener(OnSubmitQuality);
        quality.OnDeselectEvent.RemoveListener(OnDeselectQuality);
        vsync.OnValueChanged.RemoveListener(OnChangeVsync);
        fullscreen.OnSubmitEvent.RemoveListener(OnSubmitFullscreen);
        fullscreen.OnDeselectEvent.RemoveListener(OnDeselectFullscreen);

        sfxVolume.OnValueChanged.RemoveListener(OnChangeSFXVolume);
        musicVolume.OnValueChanged.RemoveListener(OnChangeMusicVolume);

        showHints.OnValueChanged.RemoveListener(OnChangeShowHints);
        slowMo.OnValueChanged.RemoveListener(OnChangeSlowMo);
        botsWearHats.OnValueChanged.RemoveListener(OnChangeBotsWearHats);
        recordReplays.OnValueChanged.RemoveListener(OnChangeRecordReplays);
        freezeFrames.OnValueChanged.RemoveListener(OnChangeFreezeFrames);
        screenShake.OnValueChanged.RemoveListener(OnChangeScreenShake);
        vibration.OnValueChanged.RemoveListener(OnChangeVibration);
        sharedKeyboard.OnValueChanged.RemoveListener(OnChangeSharedKeyboard);
        xinput.OnValueChanged.RemoveListener(OnChangeXinput);
        conventionMode.OnValueChanged.RemoveListener(OnChangeConventionMode);
    }

    /// <summary>
    /// Fills the sliders from stored settings, hides every module and opens Home, then shows or
    /// hides the platform-specific rows.
    /// </summary>
    public override void Init()
    {
        base.Init();
        Singleton<UIManager>.Instance.mainMenuBGCamera.enabled = false;
        ZoomInWrapper();
        LoadSliderValues();

        // After loading, the replay switch is pinned to 0 and locked, whatever
        // GameOptions.recordReplays holds.
        recordReplays.SetValue(0, false);
        recordReplays.interactable = false;

        restoreDefaultPrompt.InitButtonPrompt(Singleton<UIManager>.Instance.GetCurrentMasterPlayer(), null);

        // Every module is hidden first, so the one GoToOptionsModule enables is the only one
        // active.
        for (int i = 0; i < optionsModules.Length; i++)
        {
            optionsModules[i].gameObject.SetActive(false);
        }

        GoToOptionsModule(UIOptionsModule.OptionsModule.Home);

        // GetComponentInChildren returns only the first Selectable in a row, so any further
        // controls in that row keep their own interactable state.
        for (int i = 0; i < PCPlatformOnlyRows.Length; i++)
        {
            PCPlatformOnlyRows[i].SetActive(Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.PC);
            Selectable s = PCPlatformOnlyRows[i].GetComponentInChildren<Selectable>();
            if (s != null)
            {
                s.interactable = Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.PC;
            }
        }

        // Uses the same PC test as the rows above.
        for (int i = 0; i < windowsPlatformOnlyRows.Length; i++)
        {
            var state = false;
            state = Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.PC;
            windowsPlatformOnlyRows[i].SetActive(state);
            Selectable s = windowsPlatformOnlyRows[i].GetComponentInChildren<Selectable>();
            if (s != null)
            {
                s.interactable = state;
            }
        }
    }

    /// <summary>
    /// Pushes stored settings into each button; booleans become 0 or 1 through Convert.ToInt32. It
    /// runs from Init, after a language change and after a restore, so the sliders always show the
    /// current stored values.
    /// </summary>
    void LoadSliderValues()
    {
        language.SetValue(Singleton<SettingsManager>.Instance.GetCurrentLanguageIndex(), true);

        List<Resolution> availableResolutions = Singleton<SettingsManager>.Instance.GetAvailableResolutions();
        // With an empty list the resolution slider keeps its previous labels and range. With three
        // resolutions, for example, the map gets three labels and the max value is 2.
        if (availableResolutions.Count > 0)
        {
            resolution.rawStringMap = new string[availableResolutions.Count];
            for (int i = 0; i < resolution.rawStringMap.Length; i++)
            {
                // Produces a label such as "1920 x 1080".
                resolution.rawStringMap[i] = availableResolutions[i].width.ToString() + " x " + availableResolutions[i].height.ToString();
            }
            resolution.SetMaxValue(availableResolutions.Count - 1);
            // Uses the index of the current screen size, or 0 if no listed resolution matches.
            resolution.SetValue(GetCurrentResolutionIndex(), true);
        }
        quality.SetValue(Singleton<SettingsManager>.Instance.GameOptions.graphicsQuality, true);
        vsync.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.graphicsVsync), true);
        fullscreen.SetValue(GetCurrentFullscreenValue(), true);

        sfxVolume.SetValue(Singleton<SettingsManager>.Instance.GameOptions.sfxVolume, true);
        musicVolume.SetValue(Singleton<SettingsManager>.Instance.GameOptions.musicVolume, true);

        showHints.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.showButtonHints), true);
        slowMo.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.enableSlowMo), true);
        botsWearHats.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.botsWearHats), true);
        recordReplays.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.recordReplays), true);
        freezeFrames.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.freezeFramesEnabled), true);
        screenShake.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.screenShakeEnabled), true);
        vibration.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.vibrationEnabled), true);
        sharedKeyboard.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.secondKeyboardAllowed), true);
        xinput.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.xinput), true);
        
        conventionMode.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.GameOptions.conventionMode), true);
    }

    /// <summary>
    /// Linear search for the first entry whose width and height both equal the current Screen size.
    /// If none matches, as with a window size not in the list, it returns 0, so the slider shows
    /// the first entry.
    /// </summary>
    int GetCurrentResolutionIndex()
    {
        List<Resolution> availableResolutions = Singleton<SettingsManager>.Instance.GetAvailableResolutions();
        for (int i = 0; i < availableResolutions.Count; i++)
        {
            if (availableResolutions[i].width == Screen.width)
            {
                if (availableResolutions[i].height == Screen.height)
                {
                    return i;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Each frame: a release unblocks the restore, holding the button adds time, and anything else
    /// resets the charge. With restoreDefaultDuration at 1, holding for one second fires once; the
    /// charge then drops to 0 and, while the block is set, the else branch keeps it at 0 until the
    /// button is released and pressed again.
    /// </summary>
    void Update()
    {
        if (restoreDefaultInputBlocked)
        {
            if (Singleton<UIManager>.Instance.GetCurrentMasterPlayer().GetButtonUp("UIRestore"))
            {
                restoreDefaultInputBlocked = false;
            }
        }
        if (restoreDefaultInputBlocked == false && Singleton<UIManager>.Instance.GetCurrentMasterPlayer().GetButton("UIRestore"))
        {
            if (restoreDefaultPrompt != null)
            {
                // Unscaled delta keeps charging while the game is paused or slowed.
                restoreDefaultCharge += Time.unscaledDeltaTime;
                if (restoreDefaultCharge >= restoreDefaultDuration)
                {
                    restoreDefaultCharge = 0f;
                    restoreDefaultInputBlocked = true;
                    restoreDefaultPrompt.Flash();
                    UIResponse_RestoreDefault();
                    // Haptic feedback on the master player when the restore fires.
                    Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.5f);
                }
            }
        }
        else
        {
            restoreDefaultCharge = 0f;
        }
        // The fill is the held fraction: 0.5 s held out of 1 s gives 0.5.
        restoreDefaultPrompt.SetFill(restoreDefaultCharge / restoreDefaultDuration);
    }

    /// <summary>
    /// Waits one frame before reassigning all players to the event system.
    /// </summary>
    IEnumerator ResetEventSystemSwapper()
    {
        yield return 0;
        Singleton<UIManager>.Instance.eventSystemPlayerSwapper.AssignAllPlayersToEventSystem();
    }

    public override void Cleanup()
    {
        base.Cleanup();
    }

    /// <summary>
    /// The current module is disabled before the lookup. If the lookup fails, that module stays
    /// disabled, currentOptionsModule still refers to it, and only a log line is written.
    /// </summary>
    void GoToOptionsModule(UIOptionsModule.OptionsModule optionsModule)
    {
        if (currentOptionsModule != null)
        {
            currentOptionsModule.Disable();
        }
        UIOptionsModule newOptionsModule = GetOptionsModule(optionsModule);
        if (newOptionsModule != null)
        {
            currentOptionsModule = newOptionsModule;
            currentOptionsModule.Enable();
        }
        else
        {
            Debug.Log("Target module not found!");
        }
    }

    /// <summary>
    /// Linear scan over optionsModules; it returns null when no module has the requested enum
    /// value.
    /// </summary>
    UIOptionsModule GetOptionsModule(UIOptionsModule.OptionsModule optionsModule)
    {
        for (int i = 0; i < optionsModules.Length; i++)
        {
            if (optionsModules[i].optionsModule == optionsModule)
            {
                return optionsModules[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Turns the slider index into a language string and applies it. All sliders are then reloaded
    /// so their text redraws in the new language, and the lobby's players are reset if a lobby menu
    /// exists.
    /// </summary>
    void OnSubmitLanguage(int value)
    {
        string newLanguage = Singleton<SettingsManager>.Instance.GetLanguageString(value);
        Singleton<SettingsManager>.Instance.ChangeLanguage(newLanguage);
        LoadSliderValues(); // Reset the language UI to the appropriate text.

        // The as-cast yields null when the Lobby menu is missing or is not a UIMenuLobby, and the
        // null check skips the reset.
        UIMenuLobby lobby = Singleton<UIManager>.Instance.GetMenu(MenuType.Lobby) as UIMenuLobby;
        if (lobby != null)
        {
            lobby.ResetAllPlayers();
        }
    }

    /// <summary>
    /// Discards an unsubmitted choice by putting back the index of the language in use.
    /// </summary>
    void OnDeselectLanguage()
    {
        if (language != null)
        {
            language.SetValue(Singleton<SettingsManager>.Instance.GetCurrentLanguageIndex(), true);
        }
    }

    /// <summary>
    /// Stores the level and switches to it with expensive changes applied. Quality levels carry
    /// their own vSyncCount, so the stored vsync is written back if the switch altered it.
    /// </summary>
    void OnSubmitQuality(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.graphicsQuality = value;
        QualitySettings.SetQualityLevel(value, true);
        if (QualitySettings.vSyncCount != Singleton<SettingsManager>.Instance.GameOptions.graphicsVsync)
        {
            QualitySettings.vSyncCount = Singleton<SettingsManager>.Instance.GameOptions.graphicsVsync;
        }
    }

    void OnDeselectQuality()
    {
        quality.SetValue(Singleton<SettingsManager>.Instance.GameOptions.graphicsQuality, true);
    }

    /// <summary>
    /// The slider's 0 or 1 goes straight to vSyncCount: 0 turns vsync off and 1 syncs to every
    /// vertical blank.
    /// </summary>
    void OnChangeVsync(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.graphicsVsync = value;
        if (QualitySettings.vSyncCount != value)
        {
            QualitySettings.vSyncCount = Singleton<SettingsManager>.Instance.GameOptions.graphicsVsync;
        }
    }

    /// <summary>
    /// Rejects an index outside the list; with two resolutions, an index of 2 logs a warning and
    /// returns. Otherwise it stores that entry's width and height and calls ApplyGraphicsOptions.
    /// </summary>
    void OnSubmitResolution(int value)
    {
        List<Resolution> availableResolutions = Singleton<SettingsManager>.Instance.GetAvailableResolutions();
        if (availableResolutions.Count == 0 || value < 0 || value >= availableResolutions.Count)
        {
            Debug.LogWarning("Selected resolution index not available on this screen for some reason!");
            return;
        }

        Singleton<SettingsManager>.Instance.GameOptions.graphicsResolutionWidth = availableResolutions[value].width;
        Singleton<SettingsManager>.Instance.GameOptions.graphicsResolutionHeight = availableResolutions[value].height;
        Singleton<SettingsManager>.Instance.ApplyGraphicsOptions();
    }

    /// <summary>
    /// Skips when maxValue is 0, which is the case when the list held one entry or was never
    /// loaded.
    /// </summary>
    void OnDeselectResolution()
    {
        if (resolution != null && resolution.maxValue > 0)
        {
            resolution.SetValue(GetCurrentResolutionIndex(), true);
        }
    }

    /// <summary>
    /// Maps 0, 1 and 2 to exclusive fullscreen, fullscreen window and windowed. Any other value
    /// leaves the stored mode unchanged, but ApplyGraphicsOptions still runs.
    /// </summary>
    void OnSubmitFullscreen(int value)
    {
        switch (value)
        {
            case 0:
                Singleton<SettingsManager>.Instance.GameOptions.graphicsFullscreen = FullScreenMode.ExclusiveFullScreen;
                break;
            case 1:
                Singleton<SettingsManager>.Instance.GameOptions.graphicsFullscreen = FullScreenMode.FullScreenWindow;
                break;
            case 2:
                Singleton<SettingsManager>.Instance.GameOptions.graphicsFullscreen = FullScreenMode.Windowed;
                break;
        }
        Singleton<SettingsManager>.Instance.ApplyGraphicsOptions();
    }

    void OnDeselectFullscreen()
    {
        fullscreen.SetValue(GetCurrentFullscreenValue(), true);
    }

    /// <summary>
    /// Inverse of OnSubmitFullscreen's mapping; any other mode, such as MaximizedWindow, shows as
    /// 0.
    /// </summary>
    int GetCurrentFullscreenValue()
    {
        if (Singleton<SettingsManager>.Instance.GameOptions.graphicsFullscreen == FullScreenMode.ExclusiveFullScreen)
        {
            return 0;
        }
        else if (Singleton<SettingsManager>.Instance.GameOptions.graphicsFullscreen == FullScreenMode.FullScreenWindow)
        {
            return 1;
        }
        else if (Singleton<SettingsManager>.Instance.GameOptions.graphicsFullscreen == FullScreenMode.Windowed)
        {
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// Stores the slider value and passes the same integer to the music bus at once.
    /// </summary>
    void OnChangeMusicVolume(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.musicVolume = value;
        Singleton<AudioManager>.Instance.SetMusicBusVolume(value);
    }

    /// <summary>
    /// Stores the slider value and passes the same integer to the SFX bus at once.
    /// </summary>
    void OnChangeSFXVolume(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.sfxVolume = value;
        Singleton<AudioManager>.Instance.SetSFXBusVolume(value);
    }

    void OnChangeShowHints(int value)
    {
        // Convert.ToBoolean maps 0 to false and any nonzero value to true, here and in the toggles
        // below.
        Singleton<SettingsManager>.Instance.GameOptions.showButtonHints = Convert.ToBoolean(value);
    }

    void OnChangeSlowMo(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.enableSlowMo = Convert.ToBoolean(value);
    }

    void OnChangeBotsWearHats(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.botsWearHats = Convert.ToBoolean(value);
    }

    /// <summary>
    /// Ignores the value it receives: it stores false and resets the slider to 0, so replays stay
    /// off whatever is chosen.
    /// </summary>
    void OnChangeRecordReplays(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.recordReplays = false;
        recordReplays.SetValue(0, false);
    }

    void OnChangeFreezeFrames(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.freezeFramesEnabled = Convert.ToBoolean(value);
    }

    void OnChangeScreenShake(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.screenShakeEnabled = Convert.ToBoolean(value);
    }
    
    void OnChangeVibration(int value)
    {
        Singleton<SettingsManager>.Instance.GameOptions.vibrationEnabled = Convert.ToBoolean(value);
    }

    void OnChangeSharedKeyboard(int value)
    {
        // After the change, the lobby's players are reset and every player is reassigned to the
        // event system, so both are rebuilt under the new setting.
        Singleton<SettingsManager>.Instance.GameOptions.secondKeyboardAllowed = Convert.ToBoolean(value);

        UIMenuLobby lobby = Singleton<UIManager>.Instance.GetMenu(MenuType.Lobby) as UIMenuLobby;
        if (lobby != null)
        {
            lobby.ResetAllPlayers();
        }
        Singleton<UIManager>.Instance.AssignAllPlayersToEventSystem();
    }

    void OnChangeXinput(int value)
    {
        // Controller options are applied right away, not on save.
        Singleton<SettingsManager>.Instance.GameOptions.xinput = Convert.ToBoolean(value);
        Singleton<SettingsManager>.Instance.ApplyControllerOptions();
    }

    void OnChangeConventionMode(int value){
        Singleton<SettingsManager>.Instance.GameOptions.conventionMode = Convert.ToBoolean(value);
    }

    /// <summary>
    /// On PC this unlocks the cursor and makes it visible only when a mouse device is present
    /// (Mouse.current is not null). Other platforms leave the cursor untouched.
    /// </summary>
    static void RestoreDesktopCursor()
    {
        if (Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.PC)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = Mouse.current != null;
            return;
        }
    }

    // Buttons
    public void UIResponse_Apply()
    {
        // The menu closes in the save callback, not here.
        Singleton<SettingsManager>.Instance.SaveOptions(OnOptionsSaved);
    }

    void OnOptionsSaved(bool areSettingsSaved)
    {
        // A failed save is only logged; the menu still closes and plays the back sound.
        if (!areSettingsSaved)
        {
            Debug.LogError("UIResponse_Apply. Saving options failed.");
        }
        Debug.Log("OnOptionsSaved");
        UIResponse_Close();
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/back");
    }

    /// <summary>
    /// On Home, or with no module set, all options are reset, but both keyboard binding sets are
    /// held before the reset and written back after it. On Controls, only the key bindings are
    /// reset and their labels refreshed. Any other module resets nothing, but it still saves and
    /// plays the sound.
    /// </summary>
    void UIResponse_RestoreDefault()
    {
        if (currentOptionsModule == null || currentOptionsModule.optionsModule == UIOptionsModule.OptionsModule.Home)
        {
            KeyBindings keyOne = Singleton<SettingsManager>.Instance.GameOptions.keyboardOneBindings;
            KeyBindings keyTwo = Singleton<SettingsManager>.Instance.GameOptions.keyboardTwoBindings;
            Singleton<SettingsManager>.Instance.RestoreDefaultOptions();
            Singleton<SettingsManager>.Instance.GameOptions.keyboardOneBindings = keyOne;
            Singleton<SettingsManager>.Instance.GameOptions.keyboardTwoBindings = keyTwo;
            Debug.Log("Restore default options");
        }
        else if (currentOptionsModule.optionsModule == UIOptionsModule.OptionsModule.Controls)
        {
            Singleton<SettingsManager>.Instance.LoadDefaultKeyBindings();
            RefreshAllBindingButtonLabels();
            Debug.Log("Restore default key bindings");
        }

        // The save runs in every case, so whatever was restored is persisted before the sliders
        // are reloaded.
        Singleton<SettingsManager>.Instance.SaveOptions(OnOptionsRestarted);
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/restore_defaults");
    }

    /// <summary>
    /// After the save, the sliders are reloaded from the restored values and the desktop cursor is
    /// restored; a failed save is only logged.
    /// </summary>
    void OnOptionsRestarted(bool areSettingsSaved)
    {
        if (!areSettingsSaved)
        {
            Debug.LogError("UIResponse_Apply. Saving options failed.");
        }
        LoadSliderValues();
        RestoreDesktopCursor();
    }

    public void UIResponse_GoToOptionsModuleControls()
    {
        GoToOptionsModule(UIOptionsModule.OptionsModule.Controls);
    }

    public void UIResponse_GoToOptionsModuleHome()
    {
        GoToOptionsModule(UIOptionsModule.OptionsModule.Home);
    }

    /// <summary>
    /// Refreshes the Controls module's labels if that module exists, then the master player's
    /// button prompts.
    /// </summary>
    public void RefreshAllBindingButtonLabels()
    {
        UIOptionsModuleControls controlMenu = GetOptionsModule(UIOptionsModule.OptionsModule.Controls) as UIOptionsModuleControls;
        if (controlMenu != null)
        {
            controlMenu.RefreshAllBindingButtonLabels();
        }
        UpdateMasterButtonPrompts();
    }
}
