/*
 * Drives one player's card on the match-end screen. The five-argument SetupUIPlayer resets the
 * card, then applies the character, team, non-winner state and player type. After that it derives
 * the card colours and equips the hat, and it hides the character. Awards are then added with
 * AddAward, and SetActive(true) leaves the card transparent. The ShowAwards coroutine later
 * reveals the card. It shows a crown or rank, fades the card in, marks the winner and reveals
 * award tiles one at a time on realtime waits. Layout places the rank and crown badges on the
 * ring, and any layout change is scheduled for every card in the match-end menu.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMatchEndPlayer : UIPlayer
{
    private UIMenuMatchEnd uiMenuMatchEnd;

    /// <summary>
    /// Tiles that display the awards the player received in the match.
    /// </summary>
    public GameObject[] awardTiles = new GameObject[3];

    Image background;
    CanvasGroup canvasGroup;

    /// <summary>
    /// ShowAwards uses each award's index directly into awardTiles, so no more awards than
    /// awardTiles.Length (three by default) can be shown.
    /// </summary>
    public List<MatchAward> awardsReceived = new List<MatchAward>();

    RectTransform rt;
    public GameObject rank;
    public GameObject crown;
    TextMeshProUGUI rankText;
    /// <summary>
    /// Set by UpdateAppearance: lightColor tints the circle, rank badge and award tiles, and
    /// borderColor fills the winner's background.
    /// </summary>
    Color lightColor;
    Color borderColor;

    public override void Reset()
    {
        base.Reset();
    }

    public override void SetupUIPlayer(int playerID)
    {
        base.SetupUIPlayer(playerID);

        // The as cast yields null if the menu is not a UIMenuMatchEnd;
        // ScheduleLayoutUpdateForAllPlayers checks for that.
        uiMenuMatchEnd = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.MatchEnd) as UIMenuMatchEnd;

        background = GetComponent<Image>();
        rt = GetComponent<RectTransform>();

        if (rank != null)
        {
            rankText = rank.GetComponentInChildren<TextMeshProUGUI>();
            rank.SetActive(false);
        }

        if (crown != null)
        {
            crown.SetActive(false);
        }
        
        // Clearing here means awards must be added after setup, or they are lost.
        awardsReceived.Clear();

        for (int i = 0; i < awardTiles.Length; i++)
        {
            awardTiles[i].SetActive(false);
        }

        ScheduleLayoutUpdate();
    }

    public void SetActive(bool active)
    {
        // The CanvasGroup is cached here and faded by ShowAwards, so SetActive must run before
        // ShowAwards.
        canvasGroup = gameObject.GetComponent<CanvasGroup>();

        if (active)
        {
            gameObject.SetActive(true);

            if (canvasGroup != null)
            {
                canvasGroup.DOComplete();
                // Activation starts fully transparent; ShowAwards fades the card to 1.
                canvasGroup.alpha = 0.0f;
            }
        }
        else
        {
            if (canvasGroup != null)
            {
                canvasGroup.DOComplete();
                canvasGroup.alpha = 0.0f;
            }

            gameObject.SetActive(false);
        }
    }

    public void SetupUIPlayer(int playerID, Character setCharacter, int team, PlayerType playerType, HatType equippedHat)
    {
        SetupUIPlayer(playerID);

        // The single-argument setup runs first because it caches background and rt, which
        // SetIsWinner(false) uses.
        SetCharacterModel(setCharacter);
        SetTeam(team);
        SetIsWinner(false);

        this.playerType = playerType;

        UpdateAppearance();

        if (character != null)
        {
            character.RemoveCurrentHat();
            character.equippedHat = equippedHat;
            character.SetHat();

            // The character stays hidden until ShowAwards activates it.
            character.gameObject.SetActive(false);
        }
    }

    public override void SetTeam(int team)
    {
        base.SetTeam(team);

        // Only teams 1 and 2 get a team colour; in this class's overload, UpdateAppearance then
        // replaces the circle colour anyway.
        switch (team)
        {
            case 1:
                circle.color = Singleton<ColorManager>.Instance.GetTeamBackgroundColor(team);
                break;
            case 2:
                circle.color = Singleton<ColorManager>.Instance.GetTeamBackgroundColor(team);
                break;
        }
    }

    public void SetIsWinner(bool isWinner)
    {
        if (isWinner)
        {
            rt.DOComplete();
            rt.localScale = Vector3.one;
            // Pops from 1.1 back to the 1 set just above.
            rt.DOScale(1.1f, 0.16f).From();
            background.color = borderColor;
            background.enabled = true;

            if (character != null)
            {
                character.SetFacialExpression(FacialExpression.happy, 600f);
                character.anim.ResetTrigger("Hero");
                character.anim.SetTrigger("Hero");
            }
        }
        else
        {
            background.enabled = false;

            if (character != null)
            {
                character.SetFacialExpression(FacialExpression.sad, 600f);
            }
        }
    }

    public void AddAward(MatchAward award)
    {
        awardsReceived.Add(award);
    }

    /// <summary>
    /// Shows this players' Awards
    /// </summary>
    public IEnumerator ShowAwards(bool allowAchievementProgression)
    {
        if (rank != null && crown != null)
        {
            // A crown appears for a winning team in team matches, or for rank 1 in free-for-all.
            // Otherwise only free-for-all shows the rank number, so a losing team-match player
            // shows neither.
            if (Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchWinners.Contains(team) ||
                !Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchScores[playerID].Rank == 1)
            {
                rank.SetActive(false);
                crown.SetActive(true);
            }
            else if (!Singleton<SettingsManager>.Instance.teamMatch)
            {
                rank.SetActive(true);
                rankText.text = Singleton<GameManager>.Instance.matchScores[playerID].Rank.ToString();
            }
        }

        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/matchend_show_player");

        rt.DOComplete();
        rt.localScale = Vector3.one;
        // Scales up from half size with an elastic ease, then adds a random 2 to 4 unit z punch
        // rotation.
        rt.DOScale(Vector3.one * 0.5f, 0.2f).From().SetEase(Ease.OutElastic);

        rt.DOPunchRotation(new Vector3(0f, 0f, Random.Range(2f, 4f)), 0.35f, 10, 1f);

        Singleton<UIManager>.Instance.CameraShake(new Vector2(0f, 1f), 10f, 0.15f);
        canvasGroup.DOFade(1f,0.15f);

        character.gameObject.SetActive(true);

        //check for win state
        bool isWinner = (!Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchWinners.Contains(playerID) ||
            Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchWinners.Contains(team));

        if (isWinner)
        {
            character.SetFacialExpression(FacialExpression.content, 0.4f);
        }

        // WaitForSecondsRealtime ignores Time.timeScale, so the reveal runs even when the game is
        // paused.
        yield return new WaitForSecondsRealtime(0.2f);

        if (isWinner)
        {
            // Winners get an extra 0.2 s before the winner sound and highlight: 0.4 s in all,
            // against 0.2 s for others.
            yield return new WaitForSecondsRealtime(0.2f);
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/matchend_show_winner");
            SetIsWinner(true);
        }
        else
        {
            SetIsWinner(false);
        }

        // Each tile appears after its own 0.2 s wait. With two awards, the tiles appear 0.2 s and
        // 0.4 s after the winner step, followed by a final 0.2 s wait.
        for (int i = 0; i < awardsReceived.Count; i++)
        {
            if (i < awardsReceived.Count)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                awardTiles[i].SetActive(true);

                awardTiles[i].transform.DOComplete();
                awardTiles[i].transform.localScale = Vector3.one;
                awardTiles[i].transform.DOScale(Vector3.one * 0.5f, 0.2f).From().SetEase(Ease.OutElastic);
                awardTiles[i].transform.DOPunchRotation(new Vector3(0f, 0f, Random.Range(2f, 4f)), 0.35f, 10, 1f);

                awardTiles[i].GetComponentInChildren<Image>().color = lightColor;
                // The award's Description is used as a localization key.
                awardTiles[i].GetComponentInChildren<TextMeshProUGUI>().text = I2.Loc.LocalizationManager.GetTranslation(awardsReceived[i].Description);

                if (isWinner)
                {
                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/matchend_show_award_winner");
                }
                else
                {
                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/matchend_show_award_loser");
                }

                // Bots never advance achievements, and the caller can turn progression off with
                // the flag.
                if (playerType != PlayerType.Bot && allowAchievementProgression)
                {
                    Singleton<AchievementManager>.Instance.UnlockAchievementFromMatchAward(awardsReceived[i]);
                }
            }
        }

        yield return new WaitForSecondsRealtime(0.2f);
    }

    private void UpdateAppearance()
    {
        // Starts from the character's own colour, which teams 1 and 2 replace.
        var color = character.Color;

        if (team == 1)
        {
            color = character.colorTeamOne;
        }
        else if (team == 2)
        {
            color = character.colorTeamTwo;
        }

        var hsbColor = HSBColor.FromColor(color);

        // Any colour with brightness above 0.85 loses 0.1 saturation. Any below 0.75 is forced to
        // 0.95 brightness with saturation capped at 0.8, so b 0.6 and s 0.9 becomes b 0.95 and s
        // 0.8. Brightness from 0.75 to 0.85 is left as is.
        if (hsbColor.b > 0.85f)
        {
            hsbColor.s -= 0.1f;
        }

        if (hsbColor.b < 0.75f)
        {
            hsbColor.b = Mathf.Max(hsbColor.b, 0.95f);
            hsbColor.s = Mathf.Min(hsbColor.s, 0.8f);
        }

        lightColor = HSBColor.ToColor(hsbColor);

        // The border is derived from the unmodified colour: brightness 0.9 and saturation 0.7
        // become 0.62 and 0.6.
        hsbColor = HSBColor.FromColor(color);
        hsbColor.b -= 0.28f;
        hsbColor.s -= 0.1f;
        borderColor = HSBColor.ToColor(hsbColor);        

        circle.color = lightColor.SetAlpha(0.5f);
        // rankText is set only when rank exists, so this line requires a rank object.
        rankText.transform.parent.GetComponent<Image>().color = lightColor;
    }

    protected override void ScheduleLayoutUpdateForAllPlayers()
    {
        // uiMenuMatchEnd is null until SetupUIPlayer caches it.
        if (uiMenuMatchEnd == null || uiMenuMatchEnd.uiPlayers == null)
            return;

        for (var i = 0; i < uiMenuMatchEnd.uiPlayers.Length; i++)
            uiMenuMatchEnd.uiPlayers[i].ScheduleLayoutUpdate();
    }

    protected override void UpdateLayout()
    {
        if (rank == null || circle == null || crown == null)
        {
            return;
        }

        var ringTransform = circle.GetComponent<RectTransform>();
        // Rank and crown get the same point, from angle argument 45 at the ring's radius; a
        // 200-wide ring gives radius 100.
        rank.GetComponent<RectTransform>().anchoredPosition = VectorExt.GetPointOnCircle(45f, ringTransform.rect.size.x / 2f);
        crown.GetComponent<RectTransform>().anchoredPosition = VectorExt.GetPointOnCircle(45f, ringTransform.rect.size.x / 2f);

        // The early return above also skips base.UpdateLayout when any of the three is missing.
        base.UpdateLayout();
    }
}
