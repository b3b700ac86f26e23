/*
 * Shows or hides a settings row, and toggles its first child Selectable, depending on the current
 * match settings and the row's per-mode flags.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIVariableRow : MonoBehaviour
{
    [Header("Enable row")]
    public bool enableForDeathMatch = true;
    public bool enableForTeamMatch = true;
    public bool enableForGoldenDisc = true;
    public bool enableForHideAndSeek = true;

    public void TurnOnOff()
    {
        var deathMatch = !Singleton<SettingsManager>.Instance.teamMatch && Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.DeathMatch;
        var teamMatch = Singleton<SettingsManager>.Instance.teamMatch;
        var goldenDisc = Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc;
        var hideAndSeek = Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek;
        var enable = true;

        // The first matching mode wins: team play is checked before golden disc and hide and seek,
        // so a team match of type GoldenDisc uses enableForTeamMatch. When no mode matches, the
        // row stays enabled.
        if (deathMatch)
        {
            enable = enableForDeathMatch;
        }
        else if (teamMatch)
        {
            enable = enableForTeamMatch;
        }
        else if (goldenDisc)
        {
            enable = enableForGoldenDisc;
        }
        else if (hideAndSeek)
        {
            enable = enableForHideAndSeek;
        }

        gameObject.SetActive(enable);

        var interactable = GetComponentInChildren<Selectable>();
        if (interactable != null)
        {
            interactable.interactable = enable;
        }
    }
}
