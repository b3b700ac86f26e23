/*
 * Drives one row of the round-end scoreboard, for either a single character or a team. Setup picks
 * the colours and icon. CreateScorePoints builds the pips. The TallyRow coroutine then counts the
 * locally shown rowScore up towards the matching GameManager.matchScores entry one point at a
 * time, and may take points back off for suicides and team kills. Reaching the score goal as the
 * match winner shows the crown and tells the round-end menu to fade the other rows. Cleanup resets
 * the row so it can be set up again.
 */
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using DG.Tweening;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class UIScoreRow : MonoBehaviour
{
    public CanvasGroup canvasGroup;
    public UIPlayerIcon playerIcon;
    public Image outline;
    public Image characterIconBackground;
    public Image characterIconSprite;
    public RectTransform characterIconCrown;
    public ParticleSystem addPointPFX;

    /// <summary>
    /// RowID is the player ID for character rows and the team index for team rows, and it indexes
    /// GameManager.matchScores.
    /// </summary>
    private int _rowID;
    public int RowID => _rowID;
    /// <summary>
    /// The crown counts as shown whenever its object is active, including during HideCrown's shrink
    /// tween.
    /// </summary>
    public bool HasCrown => characterIconCrown.gameObject.activeSelf;

    // Should these just be stored in the game manager?
    [SerializeField] public MatchScore rowScore = new();

    /// <summary>
    /// Only this row creates and destroys these pips, and Cleanup clears the list.
    /// </summary>
    [SerializeField] private List<UIScorePoint> uiScorePoints = new();

    [SerializeField] private Color borderColor;
    [SerializeField] private Color darkColor;
    [SerializeField] private Color lightColor;

    /// <summary>
    /// Every step of the tally (add, suicide, team kill) waits this long in real time, so it keeps
    /// going while the game is paused.
    /// </summary>
    private float incrementWaitTime = 0.4f;

    /// <summary>
    /// characterIconSprite.enabled takes its value from the implicit Object-to-bool test, so the
    /// portrait image turns off when CarreDeLaCoquille returns null.
    /// </summary>
    public void SetupCharacter(int playerID, PlayerType playerType, Character character)
    {
        SetColors(character.Color);
        outline.color = borderColor;
        characterIconBackground.color = lightColor;
        Sprite photo = SOLVEDEX.UI2.UI2Portrait.CarreDeLaCoquille(character);
        characterIconSprite.enabled = photo;
        characterIconSprite.sprite = photo;
        characterIconBackground.sprite = null;
        playerIcon.SetActive(true);
        playerIcon.SetPlayer(playerID, playerType);
        playerIcon.SetColor(borderColor);
        _rowID = playerID;
    }

    /// <summary>
    /// Team rows show the flag on the background image and hide the player icon and crown.
    /// </summary>
    public void SetupTeam(int team, Sprite teamFlag)
    {
        SetColors(ColorManager.Instance.GetTeamColor(team));
        outline.color = borderColor;
        characterIconBackground.color = Color.white;
        characterIconSprite.enabled = false;
        characterIconBackground.sprite = teamFlag;
        characterIconCrown.gameObject.SetActive(false);
        playerIcon.SetActive(false);

        _rowID = team;
    }

    /// <summary>
    /// Builds three shades from one base colour in HSB space. For example, s 0.8 and b 0.9 gives a
    /// border of s 0.7 and b 0.62, and a dark colour of s 0.8 and b 0.46. For the light colour, b
    /// is above 0.85, so s drops to 0.6, b is raised to 0.95 and s is capped at 0.6.
    /// </summary>
    private void SetColors(Color baseColor)
    {
        HSBColor color = HSBColor.FromColor(baseColor);
        color.b -= 0.28f;
        color.s -= 0.1f;
        borderColor = HSBColor.ToColor(color);
        color.b -= 0.16f;
        color.s += 0.1f;
        darkColor = HSBColor.ToColor(color);
        color = HSBColor.FromColor(baseColor);

        if (color.b > 0.85f)
        {
            color.s -= 0.2f;
        }
        color.b = Mathf.Max(color.b, 0.95f);
        color.s = Mathf.Min(color.s, 0.6f);

        lightColor = HSBColor.ToColor(color);
    }

    /// <summary>
    /// The pips are destroyed and the list is emptied before HideCrown(false), which hides the
    /// crown at once with no tween.
    /// </summary>
    public void Cleanup()
    {
        rowScore = new MatchScore();

        if (uiScorePoints != null && uiScorePoints.Count > 0)
        {
            for (int i = 0; i < uiScorePoints.Count; i++)
            {
                Destroy(uiScorePoints[i].gameObject);
            }
        }
        uiScorePoints.Clear();

        HideCrown(false);
    }

    /// <summary>
    /// New pips take this row's light and dark colours, so SetupCharacter or SetupTeam must run
    /// first. Each pip starts unlit with no animation.
    /// </summary>
    public void CreateScorePoints(int numPoints, UIScorePoint scorePointPrefab)
    {
        for (int i = 0; i < numPoints; i++)
        {
            UIScorePoint point = Instantiate<UIScorePoint>(scorePointPrefab, outline.transform);
            uiScorePoints.Add(point);
            point.activeColor = lightColor;
            point.inactiveColor = darkColor;
            point.SetActive(false, false);
        }
    }

    /// <summary>
    /// DOComplete finishes any shrink left over from Fade, so the scale reset to 1 is not undone by
    /// a running tween.
    /// </summary>
    public void Show()
    {
        canvasGroup.alpha = 1;
        canvasGroup.transform.DOComplete();
        canvasGroup.transform.localScale = Vector3.one;

        for (int i = 0; i < uiScorePoints.Count; i++)
        {
            uiScorePoints[i].ResetScaleAndIcon();
        }
    }

    public void Hide()
    {
        canvasGroup.alpha = 0.0f;
    }

    /// <summary>
    /// Dims the row to half alpha, shrinks it to 0.9 scale and animates the crown away.
    /// </summary>
    public void Fade()
    {
        canvasGroup.alpha = 0.5f;
        canvasGroup.transform.DOComplete();
        canvasGroup.transform.localScale = Vector3.one;
        canvasGroup.transform.DOScale(0.9f, 0.2f);
        HideCrown();
    }

    /// <summary>
    /// Each loop calls a step coroutine that raises the matching rowScore counter by one, so each
    /// loop ends once the shown value reaches the GameManager value.
    /// </summary>
    public IEnumerator TallyRow()
    {
        //We can't set particle color directly from the inspector, so we have to do it here
        var main = addPointPFX.main;
        // The particles take the row's light colour.
        main.startColor = lightColor;
    
        while (rowScore.Points < GameManager.Instance.matchScores[_rowID].Points)
        {
            yield return StartCoroutine(AddPoint());
        }

        // Team Kills & Suicides Only apply to normal match types, last man can apply verbose score
        if (SettingsManager.Instance.matchType == SettingsManager.MatchType.DeathMatch
        && SettingsManager.Instance.GetVictoryCondition == VictoryCondition.Survival)
        {
            // Only delay if we have something to remove
            if (rowScore.Suicides < GameManager.Instance.matchScores[_rowID].Suicides
             || rowScore.TeamKills < GameManager.Instance.matchScores[_rowID].TeamKills)
            {
                // Pause after adding extra points
                yield return new WaitForSecondsRealtime(incrementWaitTime);
            }

            // Suicides are taken off before team kills, so each kind of removal plays in its own
            // run.
            while (rowScore.Suicides < GameManager.Instance.matchScores[_rowID].Suicides)
            {
                yield return StartCoroutine(RemoveSuicide());
            }

            while (rowScore.TeamKills < GameManager.Instance.matchScores[_rowID].TeamKills)
            {
                yield return StartCoroutine(RemoveTeamKill());
            }
        }
    }

    /// <summary>
    /// Each call adds one to Points and Total and then lights pip Total - 1. For example, when
    /// Total becomes 3, the third pip lights up.
    /// </summary>
    private IEnumerator AddPoint()
    {
        yield return new WaitForSecondsRealtime(incrementWaitTime);

        rowScore.Points += 1;
        rowScore.Total += 1;

        // The screen-shake punch is a small random Z rotation of the whole row.
        if (SettingsManager.Instance.GameOptions.screenShakeEnabled)
        {
            transform.DOComplete();
            // The global Random state is saved and restored in finally, so drawing this angle
            // leaves the shared random sequence unchanged.
            Random.State randomState = Random.state;
            float punchAngle;
            try
            {
                punchAngle = Random.Range(0.5f, 1.5f);
            }
            finally
            {
                Random.state = randomState;
            }
            transform.DOPunchRotation(new Vector3(0, 0, punchAngle), 0.35f, 10, 1);
        }

        // Create more points if required
        if (rowScore.Total > uiScorePoints.Count && uiScorePoints.Count > 0)
        {
            // Uses the first score point as a template, not exactly what we want if for example the score was somehow 20 but there are 6 points
            UIScorePoint point = Instantiate<UIScorePoint>(uiScorePoints[0], outline.transform);
            // When Total outruns the pip count, one more pip is cloned from the first pip and
            // parented to the outline.
            uiScorePoints.Add(point);
            point.activeColor = lightColor;
            point.inactiveColor = darkColor;
            point.SetActive(false, false);

            // New point gets instantiated but will error if being set active during this frame
            yield return new WaitForEndOfFrame();
        }

        // But if we are still trying to add more than exist in the scene, then we can't continue
        if (rowScore.Total > uiScorePoints.Count)
        {
            // This is only reached when the list is empty, since otherwise a pip was just added.
            yield break;
        }

        // SFX
        uiScorePoints[rowScore.Total - 1].SetActive(true);
        // The player or team ID is passed to the audio event as the playerID parameter.
        Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/add_point", "playerID", _rowID);

        // Particles are skipped while the row is hidden (alpha 0).
        if (addPointPFX != null && canvasGroup.alpha > 0f)
        {
            addPointPFX.transform.position = uiScorePoints[rowScore.Total - 1].transform.position;
            addPointPFX.Play();
        }

        // The crown check needs exactly one match winner, or at least one in hide-and-seek. It
        // fires on the point where this row, being a winner, reaches the goal.
        if (GameManager.Instance.matchWinners.Count == 1 || (SettingsManager.Instance.matchType == SettingsManager.MatchType.HideAndSeek && GameManager.Instance.matchWinners.Count >= 1))
        {
            // First determine if this player is a winner and has reached the required amount of points
            if (GameManager.Instance.matchWinners.Contains(_rowID) && rowScore.Total >= SettingsManager.Instance.matchScoreGoal)
            {
                // The cast gives null if the menu is not a UIMenuRoundEnd, and the null check then
                // skips fading the other rows.
                UIMenuRoundEnd menu = UIManager.Instance.GetMenu(UIMenuBase.MenuType.RoundEnd) as UIMenuRoundEnd;

                if (menu != null)
                {
                    menu.FadeAllNonWinningRows();
                }

                ShowCrown();

                Singleton<AudioManager>.Instance.WinMatch();
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/winning_point");
            }
        }
    }

    /// <summary>
    /// The counter goes up even when no pip can be removed, which keeps TallyRow's loop finite when
    /// Total is already 0.
    /// </summary>
    private IEnumerator RemoveSuicide()
    {
        rowScore.Suicides += 1;

        if (rowScore.Total > 0 && rowScore.Total <= uiScorePoints.Count)
        {
            yield return new WaitForSecondsRealtime(incrementWaitTime);
            // Total is lowered before it is used as an index, so when Total goes from 3 to 2, pip
            // index 2 (the third pip) is turned off and given the skull sprite.
            rowScore.Total -= 1;

            uiScorePoints[rowScore.Total].SetActive(false);
            uiScorePoints[rowScore.Total].image.sprite = uiScorePoints[rowScore.Total].skullSprite;
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/remove_point");
        }
    }

    public void ShowCrown()
    {
        characterIconCrown.gameObject.SetActive(true);
        characterIconCrown.localScale = Vector3.one;
        characterIconCrown.DOScale(Vector3.one * 0.3f, 0.2f).SetEase(Ease.OutSine).From();
    }

    /// <summary>
    /// The scale is set to 1 first so the shrink always starts from full size. When animating, the
    /// crown object is only deactivated in OnComplete.
    /// </summary>
    public void HideCrown(bool animate = true)
    {
        characterIconCrown.localScale = Vector3.one;
        if (animate)
        {
            characterIconCrown.DOScale(Vector3.one * 0.3f, 0.2f).SetEase(Ease.InBack).OnComplete(() =>
            {
                characterIconCrown.gameObject.SetActive(false);
            });

        }
        else
        {
            characterIconCrown.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Team kills also lower Total and the counter, but the pip is turned off through its
    /// Animator's IsFull flag and a greyed, half-transparent Fill child, with no skull and no
    /// sound.
    /// </summary>
    private IEnumerator RemoveTeamKill()
    {
        rowScore.TeamKills += 1;

        if (rowScore.Total > 0 && rowScore.Total <= uiScorePoints.Count)
        {
            yield return new WaitForSecondsRealtime(incrementWaitTime);
            rowScore.Total -= 1;

            uiScorePoints[rowScore.Total].GetComponent<Animator>().SetBool("IsFull", false);
            uiScorePoints[rowScore.Total].transform.Find("Fill").GetComponent<Image>().color = new Color(0.92f, 0.92f, 0.92f, 0.5f);
        }
    }
}
