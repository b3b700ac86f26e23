/*
 * Keeps a panel of sliders and powerup toggles in step with the shared MatchSettings held by
 * SettingsManager. Enable first pushes the stored settings into the controls through
 * LoadValuesFromDisk and then activates the panel through the base class. When the panel was
 * inactive, that activation runs OnEnable, which attaches one change handler per control, and from
 * then on each change writes straight into MatchSettings. Powerups are a flags mask set to none,
 * to all, or to a custom set edited bit by bit through the toggle row. Holding the restore button,
 * tracked in Update, resets the settings and reloads the controls.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using TMPro;
using DG.Tweening;

using SOLVEDEX;

public class UIMatchSettingModifiersModule : UIMatchSettingModule
{
    /// <summary>
    /// Seconds the restore button must be held before defaults are restored, and also the divisor
    /// that turns the accumulated charge into a 0 to 1 fill.
    /// </summary>
    const float restoreDefaultDuration = 1f;


    public UISliderButton matchLength;
    public UISliderButton victoryCondition;
    public UISliderButton warmupRound;
    public UISliderButton autoBalance;
    public UISliderButton hideAndSeekAttempts;
    public UISliderButton hideAndSeekTimeLimit;
    public UISliderButton hideAndSeekHideTime;
    public UISliderButton friendlyFire;
    public UISliderButton teamRevives;
    public UISliderButton availablePowerups;
    public UISliderButton edgeProtection;
    public UISliderButton pullBack;
    public UISliderButton homing;
    public UISliderButton suddenDeath;

    
    public UIVariableRow[] variableRows;


    public GameObject powerupToggleRow;
    /// <summary>
    /// Each toggle carries one powerupType bit, and together the toggles edit availablePowerups
    /// when the custom option is chosen.
    /// </summary>
    public UIPowerupToggle[] powerupToggles;
    public TextMeshProUGUI powerupLabel;

    public UISliderButton powerupSpawnFreq;

    public UIFillButton restoreDefaultPrompt;
    /// <summary>
    /// Seconds the restore button has been held in the current press, in unscaled time. It goes
    /// back to zero on release, when a restore fires, and while input is blocked.
    /// </summary>
    [SerializeField] float restoreDefaultCharge;
    /// <summary>
    /// Set once a restore fires and cleared only when the button is released, so one long hold
    /// restores once instead of once every second.
    /// </summary>
    [SerializeField] bool restoreDefaultInputBlocked;

    public GameObject selectPrompt;


    public override void Enable()
    {
        for (int i = 0; i < variableRows.Length; ++i)
        {
            variableRows[i].TurnOnOff();
        }

        // Values load before base.Enable activates the object. If the panel was inactive, no
        // handlers are attached yet, so change events raised by SetValue here do not write back
        // into the settings.
        LoadValuesFromDisk();

        base.Enable();

        // Selecting initialSelection after base.Enable overrides the base class's restore of the
        // last selection, so this panel always opens on its first control.
        Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);

        RectTransform rect = GetComponent<RectTransform>();
        if (rect != null)
        {
            // Reset to full size first so that From() tweens from 0.9 back to 1, even if an
            // earlier pop-in was cut off mid-scale.
            rect.localScale = Vector3.one;
            rect.DOScale(0.9f, 0.1f).From();
        }

        UIMenuLobby LobbyScreen = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;  // cast to the lobby screen to make life easier.			
        if (LobbyScreen != null && LobbyScreen.uiPlayersCanvas != null)
        {
            LobbyScreen.uiPlayersCanvas.gameObject.SetActive(false);
        }

        if (restoreDefaultPrompt != null)
        {
            restoreDefaultPrompt.gameObject.SetActive(true);
            restoreDefaultPrompt.InitButtonPrompt(Singleton<UIManager>.Instance.GetCurrentMasterPlayer(), null);
        }
        if (selectPrompt != null)
        {
            selectPrompt.SetActive(false);
        }
    }
    public override void Disable()
    {
        base.Disable();

        UIMenuLobby LobbyScreen = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;  // cast to the lobby screen to make life easier.			
        if (LobbyScreen != null && LobbyScreen.uiPlayersCanvas != null)
        {
            LobbyScreen.uiPlayersCanvas.gameObject.SetActive(true);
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
    private void Update()
    {
        // While input is blocked, the else branch below holds the charge at zero, so the fill
        // stays empty until the button is released.
        if (restoreDefaultInputBlocked && Singleton<UIManager>.Instance.GetCurrentMasterPlayer().GetButtonUp("UIRestore"))
        {
            restoreDefaultInputBlocked = false;
        }

        if (!restoreDefaultInputBlocked && Singleton<UIManager>.Instance.GetCurrentMasterPlayer().GetButton("UIRestore"))
        {
            if (restoreDefaultPrompt != null)
            {
                // Unscaled time keeps the charge rising even when Time.timeScale is zero. At 60
                // fps each frame adds about 0.0167, so a restore needs roughly 60 held frames.
                restoreDefaultCharge += Time.unscaledDeltaTime;
                if (restoreDefaultCharge >= restoreDefaultDuration)
                {
                    restoreDefaultCharge = 0f;

                    restoreDefaultInputBlocked = true;
                    restoreDefaultPrompt.Flash();
                    UIResponse_RestoreDefault();
                    Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, .5f);
                }
            }
        }
        else
        {
            // Releasing the button drops the charge to zero, so a new hold starts from nothing
            // rather than resuming partial progress.
            restoreDefaultCharge = 0f;
        }

        // The fill is the charge as a fraction of the duration. For example, 0.5 s held gives 0.5.
        restoreDefaultPrompt.SetFill(restoreDefaultCharge / restoreDefaultDuration);
    }


    /// <summary>
    /// Every handler added here has a matching removal in OnDisable. Keep the two lists in step
    /// when adding a control.
    /// </summary>
    void OnEnable()
    {
        matchLength.OnValueChanged.AddListener(OnChangeMatchLength);
        victoryCondition.OnValueChanged.AddListener(OnChangeVictoryCondition);
        warmupRound.OnValueChanged.AddListener(OnChangeWarmupRound);
        autoBalance.OnValueChanged.AddListener(OnChangeAutoBalanace);
        friendlyFire.OnValueChanged.AddListener(OnChangeFriendlyFire);
        teamRevives.OnValueChanged.AddListener(OnChangeTeamRevives);
        availablePowerups.OnValueChanged.AddListener(OnChangeAvailablePowerups);
        powerupSpawnFreq.OnValueChanged.AddListener(OnChangePowerupSpawnFreq);
        hideAndSeekAttempts.OnValueChanged.AddListener(OnChangeHideAndSeekAttempts);
        hideAndSeekTimeLimit.OnValueChanged.AddListener(OnChangeHideAndSeekTimeLimit);
        hideAndSeekHideTime.OnValueChanged.AddListener(OnChangeHideAndSeekHideTime);
        edgeProtection.OnValueChanged.AddListener(OnChangeEdgeProtection);
        pullBack.OnValueChanged.AddListener(OnChangePullBack);
        homing.OnValueChanged.AddListener(OnChangeHoming);
        suddenDeath.OnValueChanged.AddListener(OnChangeSuddenDeath);

        for (int i = 0; i < powerupToggles.Length; ++i)
        {
            powerupToggles[i].onValueChanged.AddListener(OnTogglePowerup);
        }
    }
    void OnDisable()
    {
        matchLength.OnValueChanged.RemoveListener(OnChangeMatchLength);
        victoryCondition.OnValueChanged.RemoveListener(OnChangeVictoryCondition);
        warmupRound.OnValueChanged.RemoveListener(OnChangeWarmupRound);
        autoBalance.OnValueChanged.RemoveListener(OnChangeAutoBalanace);
        friendlyFire.OnValueChanged.RemoveListener(OnChangeFriendlyFire);
        teamRevives.OnValueChanged.RemoveListener(OnChangeTeamRevives);
        availablePowerups.OnValueChanged.RemoveListener(OnChangeAvailablePowerups);
        powerupSpawnFreq.OnValueChanged.RemoveListener(OnChangePowerupSpawnFreq);
        hideAndSeekAttempts.OnValueChanged.RemoveListener(OnChangeHideAndSeekAttempts);
        hideAndSeekTimeLimit.OnValueChanged.RemoveListener(OnChangeHideAndSeekTimeLimit);
        hideAndSeekHideTime.OnValueChanged.RemoveListener(OnChangeHideAndSeekHideTime);
        edgeProtection.OnValueChanged.RemoveListener(OnChangeEdgeProtection);
        pullBack.OnValueChanged.RemoveListener(OnChangePullBack);
        homing.OnValueChanged.RemoveListener(OnChangeHoming);
        suddenDeath.OnValueChanged.RemoveListener(OnChangeSuddenDeath);

        for (int i = 0; i < powerupToggles.Length; ++i)
        {
            powerupToggles[i].onValueChanged.RemoveListener(OnTogglePowerup);
        }
    }


    /// <summary>
    /// Pushes the current MatchSettings into the controls. Enums become their int index and bools
    /// become 0 or 1 through Convert.ToInt32, so each slider's option order must match the enum
    /// order or the false/true order.
    /// </summary>
    public void LoadValuesFromDisk()
    {
        matchLength.SetValue((int)Singleton<SettingsManager>.Instance.MatchSettings.matchLength, true);
        // Only the deathmatch victory condition is loaded here, not victoryConditionTeamUp or
        // victoryConditionGoldenFrisbee.
        victoryCondition.SetValue((int)Singleton<SettingsManager>.Instance.MatchSettings.victoryConditionDeathMatch, true);
        warmupRound.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.includeTutorial), true);
        autoBalance.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.autoBalance), true);
        friendlyFire.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.friendlyFire), true);
        teamRevives.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.teamRevives), true);

        // The mask maps to three options: exactly None is 0, exactly AllPowerups() is 1, and any
        // other mask is 2 (custom). The handler is called directly so that row visibility and the
        // stored mask follow the loaded option.
        if (Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups == PowerupType.None)
        {
            availablePowerups.SetValue(0, true);
            OnChangeAvailablePowerups(0);
        }
        else if (Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups == Powerup.AllPowerups())
        {
            availablePowerups.SetValue(1, true);
            OnChangeAvailablePowerups(1);
        }
        else
        {
            // The toggles are synced from the mask first. For example, a mask with two powerups
            // set gives index 2 with only those two toggles on.
            WritePowerupToggleValues();
            availablePowerups.SetValue(2, true);
            OnChangeAvailablePowerups(2);
        }

        powerupSpawnFreq.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.powerupSpawnFrequency), true);
        hideAndSeekAttempts.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekAttempts), true);
        hideAndSeekTimeLimit.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekTimeLimit), true);
        hideAndSeekHideTime.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekHideTime), true);
        edgeProtection.SetValue((int)Singleton<SettingsManager>.Instance.MatchSettings.edgeProtection, true);
        pullBack.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.canRetrieveDiscs), true);
        homing.SetValue(Convert.ToInt32(Singleton<SettingsManager>.Instance.MatchSettings.homingEnabled), true);

        // Mirrors OnChangeSuddenDeath: 0f is index 0, 30f is index 1, and any other time, such as
        // 120f, is index 2.
        if (Singleton<SettingsManager>.Instance.MatchSettings.suddenDeathTime == 0f)
        {
            suddenDeath.SetValue(0, true);
        }
        else if (Singleton<SettingsManager>.Instance.MatchSettings.suddenDeathTime == 30f)
        {
            suddenDeath.SetValue(1, true);
        }
        else
        {
            suddenDeath.SetValue(2, true);
        }
    }


    /// <summary>
    /// Called by Update after a full hold. SettingsManager restores the defaults and reports back
    /// through OnMatchSettingsRestarted, which reloads the controls.
    /// </summary>
    public void UIResponse_RestoreDefault()
    {
        Singleton<SettingsManager>.Instance.RestoreDefaultMatchSettings(OnMatchSettingsRestarted);
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/restore_defaults");
    }
    void OnMatchSettingsRestarted(bool areSettingsSaved)
    {
        // A false result is only logged. The controls are still reloaded so they show whatever the
        // settings now hold.
        if (!areSettingsSaved) { Debug.LogError("OnMatchSettingsRestarted. Restarting modifiers failed."); }
        LoadValuesFromDisk();
    }


    void OnChangeMatchLength(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.matchLength = (MatchLength)value;
    }
    void OnChangeVictoryCondition(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.victoryConditionDeathMatch = (VictoryCondition)value;
    }
    void OnChangeWarmupRound(int value)
    {
        // Convert.ToBoolean maps 0 to false and any nonzero index to true. The other bool handlers
        // work the same way.
        Singleton<SettingsManager>.Instance.MatchSettings.includeTutorial = Convert.ToBoolean(value);
    }
    void OnChangeAutoBalanace(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.autoBalance = Convert.ToBoolean(value);
    }
    void OnChangeEdgeProtection(int value)
    {
        // Stored as the plain int index, while the other handlers cast to an enum or a bool.
        Singleton<SettingsManager>.Instance.MatchSettings.edgeProtection = value;
    }
    void OnChangeFriendlyFire(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.friendlyFire = Convert.ToBoolean(value);
    }
    void OnChangeTeamRevives(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.teamRevives = Convert.ToBoolean(value);
    }

    /// <summary>
    /// The toggled value is ignored, and the whole mask is rebuilt from every toggle.
    /// </summary>
    void OnTogglePowerup(bool value)
    {
        ReadPowerupToggleValues();
    }

    /// <summary>
    /// Sets the bit of each toggle that is on and clears the bit of each toggle that is off, while
    /// bits with no toggle keep their value. For example, mask A|B with A on and B off becomes A.
    /// </summary>
    void ReadPowerupToggleValues()
    {
        for (int i = 0; i < powerupToggles.Length; ++i)
        {
            if (powerupToggles[i].isOn)
            {
                Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups |= powerupToggles[i].powerupType;
            }
            else
            {
                Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups &= ~powerupToggles[i].powerupType;
            }
        }
    }
    void WritePowerupToggleValues()
    {
        for (int i = 0; i < powerupToggles.Length; ++i)
        {
            // SetIsOnWithoutNotify keeps OnTogglePowerup from firing, so syncing the toggles does
            // not rewrite the mask being read.
            powerupToggles[i].SetIsOnWithoutNotify(Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups.HasPowerup(powerupToggles[i].powerupType));
        }
    }


    /// <summary>
    /// Options 0 and 1 overwrite the mask. Option 2 leaves the mask as it is and only decides
    /// whether the toggles are shown for editing. Values outside 0 to 2 change nothing.
    /// </summary>
    void OnChangeAvailablePowerups(int value)
    {
        switch (value)
        {
            case 0:
                HidePowerupToggleRow();
                Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups = PowerupType.None;
                break;

            case 1:
                HidePowerupToggleRow();
                Singleton<SettingsManager>.Instance.MatchSettings.availablePowerups = Powerup.AllPowerups();
                break;

            case 2:
                // In HideAndSeek the custom option keeps the current mask but hides the toggles,
                // so the mask cannot be edited from this panel.
                if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
                {
                    HidePowerupToggleRow();
                }
                else
                {
                    WritePowerupToggleValues();
                    ShowPowerupToggleRow();
                }
                break;
        }
    }

    void ShowPowerupToggleRow()
    {
        if (powerupToggleRow != null)
        {
            powerupToggleRow.gameObject.SetActive(true);
        }

        for (int i = 0; i < powerupToggles.Length; ++i)
        {
            powerupToggles[i].interactable = true;
        }

        powerupLabel.gameObject.SetActive(false);
    }
    void HidePowerupToggleRow()
    {
        if (powerupToggleRow != null)
        {
            powerupToggleRow.gameObject.SetActive(false);
        }

        for (int i = 0; i < powerupToggles.Length; ++i)
        {
            powerupToggles[i].interactable = false;
        }
    }
    /// <summary>
    /// Only GoldenDisc excludes powerups, and only these three types. Every type is allowed in
    /// other match types. The switch compares the whole value, so a combined mask matches no case
    /// and returns true.
    /// </summary>
    private bool IsPowerupLegalInThisMatchType(PowerupType powerup)
    {
        if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
        {
            switch (powerup)
            {
                case PowerupType.TeleportDisc:
                case PowerupType.ControlledDisc:
                case PowerupType.ShrinkingBounds:
                    return false;
            }
        }

        return true;
    }


    void OnChangePowerupSpawnFreq(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.powerupSpawnFrequency = (PowerupSpawnFrequency)value;
    }
    void OnChangeHideAndSeekAttempts(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekAttempts = (HideAndSeekAttempts)value;
    }
    void OnChangeHideAndSeekTimeLimit(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekTimeLimit = (HideAndSeekTimeLimit)value;
    }
    void OnChangeHideAndSeekHideTime(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.hideAndSeekHideTime = (HideAndSeekHideTime)value;
    }
    void OnChangePullBack(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.canRetrieveDiscs = Convert.ToBoolean(value);
    }
    void OnChangeHoming(int value)
    {
        Singleton<SettingsManager>.Instance.MatchSettings.homingEnabled = Convert.ToBoolean(value);
    }
    void OnChangeSuddenDeath(int value)
    {
        // Maps index to seconds: 0 gives 0f, 1 gives 30f, 2 gives 120f, and any other index leaves
        // the time unchanged.
        switch (value)
        {
            case 0: Singleton<SettingsManager>.Instance.MatchSettings.suddenDeathTime = 0f; break;
            case 1: Singleton<SettingsManager>.Instance.MatchSettings.suddenDeathTime = 30f; break;
            case 2: Singleton<SettingsManager>.Instance.MatchSettings.suddenDeathTime = 120f; break;
        }
    }
}
