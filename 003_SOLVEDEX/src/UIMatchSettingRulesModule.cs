/*
 * Enable shows one badge when any modifier that matters for the current mode differs from a
 * freshly constructed MatchSettings, and a second badge when custom maps are in use. It shows the
 * map choice only in DeathMatch. Defaults come from new(), so they are whatever MatchSettings
 * initializes its fields to.
 */
using UnityEngine;
using UnityEngine.UI;

using SOLVEDEX;

/// <summary>
/// Rules panel. It flags modified modifiers and custom maps, and shows the map choice only for SOLVEDEX
/// matches.
/// </summary>
public class UIMatchSettingRulesModule : UIMatchSettingModule
{
    public GameObject modifiedMatchSettingsBadge;
    public GameObject modifiedMapsBadge;
    public GameObject chooseMapsChoice;
    public override void Enable()
    {
        base.Enable();

        if (modifiedMatchSettingsBadge != null)
        {
            modifiedMatchSettingsBadge.SetActive(!AreModifiersDefaultValues());
        }
        if (modifiedMapsBadge != null)
        {
            modifiedMapsBadge.SetActive(Singleton<SettingsManager>.Instance.UseCustomMaps);
        }
        // Selecting initialSelection after base.Enable overrides the restored last selection, so
        // this panel always opens on its first control.
        Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);

        // Unlike the badges, chooseMapsChoice has no null check, so it must be assigned.
        if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.DeathMatch)
        {
            chooseMapsChoice.SetActive(true);
        }
        else
        {
            chooseMapsChoice.SetActive(false);
        }
    }

    /// <summary>
    /// Returns false at the first field that differs and true if none do. HideAndSeek compares its
    /// own subset, while every other mode compares a shared set and then one mode-specific set.
    /// </summary>
    private bool AreModifiersDefaultValues()
    {
        MatchSettings settings = Singleton<SettingsManager>.Instance.MatchSettings;
        MatchSettings DEF = new();

        if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            if (settings.matchLength != DEF.matchLength
                || settings.hideAndSeekAttempts != DEF.hideAndSeekAttempts
                || settings.hideAndSeekTimeLimit != DEF.hideAndSeekTimeLimit
                || settings.hideAndSeekHideTime != DEF.hideAndSeekHideTime
                || settings.canRetrieveDiscs != DEF.canRetrieveDiscs
                || settings.homingEnabled != DEF.homingEnabled
                || settings.edgeProtection != DEF.edgeProtection)
            {
                return false;
            }
        }
        else
        {

            // hideAndSeekAttempts is compared in this branch too, so a changed value also counts
            // as modified outside HideAndSeek.
            if (settings.autoBalance != DEF.autoBalance
                    || settings.availablePowerups != DEF.availablePowerups
                    || settings.powerupSpawnFrequency != DEF.powerupSpawnFrequency
                    || settings.hideAndSeekAttempts != DEF.hideAndSeekAttempts

                    || settings.canCatchTeammatesDiscs != DEF.canCatchTeammatesDiscs
                    || settings.canRetrieveDiscs != DEF.canRetrieveDiscs
                    || settings.canStealOpponentDiscs != DEF.canStealOpponentDiscs
                    || settings.canSwapDiscs != DEF.canSwapDiscs
                    || settings.canThrowDiscs != DEF.canThrowDiscs
                    || settings.dashDisarmsOpponents != DEF.dashDisarmsOpponents
                    || settings.deadDiscsArePublic != DEF.deadDiscsArePublic
                    || settings.discsHaveKnockback != DEF.discsHaveKnockback
                    || settings.homingEnabled != DEF.homingEnabled
                    || settings.edgeProtection != DEF.edgeProtection
                    || settings.matchLength != DEF.matchLength)
            {
                return false;
            }

            // Branch order matters. A non-team DeathMatch is tested first, then any team match, so
            // a team GoldenDisc match is judged by the team fields and never reaches the
            // GoldenDisc check.
            if (!Singleton<SettingsManager>.Instance.teamMatch && Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.DeathMatch)
            {
                if (settings.includeTutorial != DEF.includeTutorial
                    || settings.suddenDeathTime != DEF.suddenDeathTime
                    || settings.victoryConditionDeathMatch != DEF.victoryConditionDeathMatch)
                {
                    return false;
                }
            }
            else if (Singleton<SettingsManager>.Instance.teamMatch)
            {
                // For example, a team match with friendlyFire changed from its default returns
                // false, so the modified badge is shown.
                if (settings.includeTutorial != DEF.includeTutorial
                    || settings.friendlyFire != DEF.friendlyFire
                    || settings.teamRevives != DEF.teamRevives
                    || settings.suddenDeathTime != DEF.suddenDeathTime
                    || settings.victoryConditionTeamUp != DEF.victoryConditionTeamUp
                    || settings.edgeProtection != DEF.edgeProtection)
                {
                    return false;
                }
            }
            else if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc)
            {
                if (settings.victoryConditionGoldenFrisbee != DEF.victoryConditionGoldenFrisbee)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
