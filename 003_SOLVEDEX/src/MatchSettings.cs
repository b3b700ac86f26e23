/*
 * Holds a match's rules as serializable fields with defaults, plus per-mode lists of disabled
 * levels stored both as indices and as paths. The constructor fills availablePowerups from
 * Powerup.AllPowerups() and starts all four lists empty. The getters and SetUseCustomMaps act only
 * for DeathMatch and GoldenDisc, and other match types get null or no change.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class MatchSettings
{
    /// <summary>
    /// Has no initializer, so it starts at the enum's default value, as does hideAndSeekHideTime.
    /// </summary>
    public VictoryCondition victoryConditionDeathMatch;
    public VictoryCondition victoryConditionTeamUp = VictoryCondition.Survival;
    public VictoryCondition victoryConditionGoldenFrisbee = VictoryCondition.Survival;
    public MatchLength matchLength = MatchLength.Medium;
    public PowerupType availablePowerups;
    public PowerupSpawnFrequency powerupSpawnFrequency = PowerupSpawnFrequency.Normal;
    public bool includeTutorial = true;
    public bool canStealOpponentDiscs = false;
    public bool canCatchTeammatesDiscs = false;
    public bool canSwapDiscs = true;
    public bool teamRevives = true;
    public bool friendlyFire = false;
    public bool deadDiscsArePublic = true;
    public bool discsHaveKnockback = true;
    public bool homingEnabled = true;
    public bool autoBalance = true;
    public bool dashDisarmsOpponents = false;
    public float suddenDeathTime = 180.0f;
    public bool canRetrieveDiscs = true;
    public bool canThrowDiscs = true;
    public int edgeProtection = 1;
    public HideAndSeekAttempts hideAndSeekAttempts = HideAndSeekAttempts.Normal;
    public HideAndSeekHideTime hideAndSeekHideTime;
    public HideAndSeekTimeLimit hideAndSeekTimeLimit = HideAndSeekTimeLimit.Medium;
    public bool useCustomMapsForDeathmatch = false;
    public bool useCustomMapsForGoldenDisc = false;

    public List<int> disabledDeathmatchLevels;
    public List<int> disabledGoldenDiscLevels;
    public List<string> disabledDeathmatchLevelPaths;
    public List<string> disabledGoldenDiscLevelPaths;

    public MatchSettings()
    {
        this.availablePowerups = Powerup.AllPowerups();
        this.disabledDeathmatchLevels = new List<int>();
        this.disabledGoldenDiscLevels = new List<int>();
        this.disabledDeathmatchLevelPaths = new List<string>();
        this.disabledGoldenDiscLevelPaths = new List<string>();
    }

    /// <summary>
    /// Returns the stored list itself, so callers add or remove indices in place. A null field is
    /// first replaced by an empty list, so DeathMatch and GoldenDisc never get null, but other
    /// match types do.
    /// </summary>
    public List<int> GetLegacyDisabledLevelIndices(SettingsManager.MatchType matchType)
    {
        if (matchType == SettingsManager.MatchType.DeathMatch)
        {
            return this.disabledDeathmatchLevels ?? (this.disabledDeathmatchLevels = new List<int>());
        }

        if (matchType == SettingsManager.MatchType.GoldenDisc)
        {
            return this.disabledGoldenDiscLevels ?? (this.disabledGoldenDiscLevels = new List<int>());
        }

        return null;
    }

    /// <summary>
    /// Follows the same pattern as GetLegacyDisabledLevelIndices, for level paths.
    /// </summary>
    public List<string> GetDisabledLevelPaths(SettingsManager.MatchType matchType)
    {
        if (matchType == SettingsManager.MatchType.DeathMatch)
        {
            return this.disabledDeathmatchLevelPaths ?? (this.disabledDeathmatchLevelPaths = new List<string>());
        }

        if (matchType == SettingsManager.MatchType.GoldenDisc)
        {
            return this.disabledGoldenDiscLevelPaths ?? (this.disabledGoldenDiscLevelPaths = new List<string>());
        }

        return null;
    }

    /// <summary>
    /// Match types other than DeathMatch and GoldenDisc leave both flags unchanged.
    /// </summary>
    public void SetUseCustomMaps(SettingsManager.MatchType matchType, bool value)
    {
        if (matchType == SettingsManager.MatchType.DeathMatch)
        {
            this.useCustomMapsForDeathmatch = value;
            return;
        }

        if (matchType == SettingsManager.MatchType.GoldenDisc)
        {
            this.useCustomMapsForGoldenDisc = value;
        }
    }
}
