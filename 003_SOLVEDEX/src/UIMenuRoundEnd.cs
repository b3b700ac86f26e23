/*
 * Runs the round-end screen. Init fades the wrapper in, hides the score rows, places the round
 * banner and starts ShowScores. ShowScores reveals and tallies the rows, moves crowns to the
 * leaders, loops the captured replay frames behind the UI, then decides whether Continue and the
 * replay-save button appear. Update steps the replay at the recorder's frame rate, fades the UI
 * while a button is held, reveals Quit offline and relays GIF-save progress. Cleanup stops the
 * replay and clears the online-continue flag and the cached mouse-capture decision, so each
 * showing starts over.
 */
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.Net;
using SOLVEDEX.UI2;
using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using UnityEngine.UI;
using DG.Tweening;

public class UIMenuRoundEnd : UIMenuBase {
    /// <summary>
    /// Holds the same RenderTexture references as the recorder's m_Frames, filled by PlayReplay.
    /// Update cycles through it and StopReplay empties it.
    /// </summary>
    private List<RenderTexture> replayFrames = new List<RenderTexture>();

    private CanvasGroup canvasGroup;
    public Canvas content;
    public UIScorePoint uiScorePointPrefab;
    public UIScoreRow[] uiScoreRows;
    public Sprite teamOneFlag;
    public Sprite teamTwoFlag;
    private const string TeamThreeFlagResourcePath = "TeamFlags/GreenFlagTeam_Small";
    private Sprite teamThreeFlag;
    /// <summary>
    /// Set on the first call to GetTeamThreeFlag, so Resources.Load runs once even when it returns
    /// null.
    /// </summary>
    private bool teamThreeFlagLoadAttempted;
    public RectTransform warmUpMessage;
    public UIButton continueButton;
    public GameObject continueSpinner;
    public GameObject quitButton;

    [Header("Replay")]
    [Space(10)]
    public RawImage replayScreen;
    public UIButtonReplay replayButton;
    private RawImage replayTarget;
    private Moments.Recorder replayRecorder;
    /// <summary>
    /// Playback is on only while replayFrames has at least one frame; PlayReplay sets it and
    /// StopReplay clears it.
    /// </summary>
    private bool replayIsPlaying;
    /// <summary>
    /// Unscaled seconds since the last shown frame, with the leftover time carried forward.
    /// </summary>
    private float replayTime;
    private float replayTimePerFrame;
    private int replayIndex;
    /// <summary>
    /// Set when focus returns or the app resumes, so the next Update skips the alpha and replay
    /// work for one frame.
    /// </summary>
    private bool skipIdleFrame;
    private bool mouseCapturePolicyInitialized;
    private bool preservesGameplayMouseCaptureForThisScore;
    /// <summary>
    /// Gates Continue in online play. It is set by ArmOnlineMatchEndContinue and cleared only in
    /// Cleanup.
    /// </summary>
    private bool onlineMatchEndContinueArmed;
    private float canvasTargetAlpha = 1f;

    private static float shortWaitTime = 0.2f;
    private static float longWaitTime = 0.6f;
    /// <summary>
    /// Static, so every instance shares it. Init sets it to 0.5, and Update toggles it between 0.8
    /// and 0.5 while a replay plays.
    /// </summary>
    public static float replayTargetAlpha = 0.0f;
    #region MonoBehaviour

    public override void Setup()
    {
        base.Setup();
        // Init and Update use canvasGroup without a null check, so the prefab needs a child named
        // Wrapper that carries a CanvasGroup.
        this.canvasGroup = this.transform.Find("Wrapper").GetComponent<CanvasGroup>();
        replayRecorder = Singleton<Camera3D>.Instance.GetComponent<Moments.Recorder>();
        // A recorder at 15 fps gives about 0.067 s per replay frame. Without a recorder, the 30
        // fps default of about 0.033 s is used.
        this.replayTimePerFrame = (replayRecorder == null) ? (1f / 30f) : (1f / this.replayRecorder.m_FramePerSecond);
    }

    public override void Init()
    {
        // Alpha starts at 0 and the DOTween fade brings it to 1 over 0.4 s of tween time.
        this.canvasGroup.alpha = 0f;
        this.canvasGroup.DOFade(1f, 0.4f);
        this.canvasTargetAlpha = 1f;
        replayTargetAlpha = 0.5f;
        // fully transparent
        this.replayScreen.color = new Color(1, 1, 1, 0);
        base.Init();

        this.continueButton.gameObject.SetActive(false);
        this.continueSpinner.gameObject.SetActive(false);
        this.quitButton.SetActive(false);
        this.replayButton.gameObject.SetActive(false);
        // Tie-breaker rounds show no score canvas.
        this.content.enabled = !Singleton<SettingsManager>.Instance.tieBreaker;
        this.warmUpMessage.gameObject.SetActive(false);
        PoserLeBandeauDeManche();
        // This runs after the tie-breaker line, so it can also hide the canvas in a normal round
        // when Presenter returns true.
        if (UI2ScoreIntermanche.Presenter(Singleton<GameManager>.Instance)) {
            this.content.enabled = false;
        }

        // One row per team in team matches, otherwise one per player. The loop also stops at the
        // array length, so extra teams or players get no row.
        int rowCount = Singleton<SettingsManager>.Instance.teamMatch
            ? Singleton<SettingsManager>.Instance.TeamCount
            : Singleton<GameManager>.Instance.players.Count;
        for (int j = 0; j < rowCount && j < this.uiScoreRows.Length; j++)
        {
            if (Singleton<LevelManager>.Instance.level.isTutorialLevel)
            {
                this.uiScoreRows[j].gameObject.SetActive(false);
            }
            else
            {
                this.uiScoreRows[j].gameObject.SetActive(true);
                // Rows are activated but kept hidden so ShowScores can animate them in with Show.
                this.uiScoreRows[j].Hide();
            }
        }
        // Nothing is focused until ApplyContinueAvailability selects the Continue button.
        Singleton<UIManager>.Instance.SetSelectedGameObject(null);
        StartCoroutine(ShowScores());
    }

    public override void Cleanup()
    {
        // The replay stops before base cleanup. The two flags reset afterwards, so the next
        // showing recomputes the capture policy and must be re-armed online.
        StopReplay();
        this.continueSpinner.SetActive(false);
        base.Cleanup();
        this.mouseCapturePolicyInitialized = false;
        this.onlineMatchEndContinueArmed = false;
    }

    public bool PreservesGameplayMouseCaptureForThisScore
    {
        get
        {
            // The value is computed on the first read after Cleanup and then frozen for this
            // showing: true unless this is the final round of the match.
            if (!this.mouseCapturePolicyInitialized) {
                this.preservesGameplayMouseCaptureForThisScore = !UIManager.IsFinalMatchRoundEnd();
                this.mouseCapturePolicyInitialized = true;
            }
            return this.preservesGameplayMouseCaptureForThisScore;
        }
    }

    // UI2 : le bandeau de manche, posé sur une copie du texte du warm-up.
    // Best-effort : toute anomalie loggée sans exception.
    public const string BandeauDeMancheNom = "BandeauDeManche";

    /// <summary>
    /// Cached across showings. FabriquerLeBandeau also reuses a sibling already named
    /// BandeauDeManche, so repeated Init calls never make a second copy.
    /// </summary>
    private TMPro.TextMeshProUGUI bandeauDeManche;

    private void PoserLeBandeauDeManche()
    {
        try
        {
            if (this.bandeauDeManche == null)
            {
                this.bandeauDeManche = FabriquerLeBandeau();
            }
            if (this.bandeauDeManche == null)
            {
                return;
            }
            string texte = SOLVEDEX.UI2.UI2TransitionDeManche.TexteDuBandeau();
            // A null or empty text hides the banner and keeps its previous text. Any non-empty
            // text replaces it.
            this.bandeauDeManche.gameObject.SetActive(!string.IsNullOrEmpty(texte));
            if (!string.IsNullOrEmpty(texte))
            {
                this.bandeauDeManche.text = texte;
            }
        }
        catch (System.Exception exc)
        {
            // The exception is swallowed so Init goes on to set up the score rows even when the
            // banner fails.
            Debug.LogWarning("[BBBUI2] UI2_BANDEAU_MANCHE_ECHEC raison="
                             + exc.Message + " consequence=transition-sans-bandeau", this);
        }
    }

    // Le texte du warm-up, copié sous un nom dédié et privé de ses composants
    // Localize. Crash-safe : pas de bandeau si le warm-up manque.
    private TMPro.TextMeshProUGUI FabriquerLeBandeau()
    {
        // Returns null (and so no banner) when the warm-up message or its parent is missing,
        // because the copy must sit beside it as a sibling.
        if (this.warmUpMessage == null)
        {
            return null;
        }
        Transform parent = this.warmUpMessage.transform.parent;
        if (parent == null)
        {
            return null;
        }
        // S'il existe déjà, on le retourne sans le recopier.
        Transform existant = parent.Find(BandeauDeMancheNom);
        if (existant != null)
        {
            return existant.GetComponent<TMPro.TextMeshProUGUI>();
        }
        // worldPositionStays is false, so the copy keeps the original's local layout under the
        // same parent.
        GameObject copie = Object.Instantiate(this.warmUpMessage.gameObject, parent, false);
        copie.name = BandeauDeMancheNom;
        // Removing the I2 Localize components keeps localization from writing its own term over
        // the banner text. Object.Destroy takes effect at the end of the frame.
        foreach (I2.Loc.Localize localize in copie.GetComponentsInChildren<I2.Loc.Localize>(true))
        {
            Object.Destroy(localize);
        }
        // As the first sibling it renders beneath the other children of the same parent.
        copie.transform.SetSiblingIndex(0);
        TMPro.TextMeshProUGUI texte = copie.GetComponent<TMPro.TextMeshProUGUI>();
        if (texte != null)
        {
            texte.enableWordWrapping = false;
            texte.alignment = TMPro.TextAlignmentOptions.Center;
            // Rich text is on so the banner text may carry TextMesh Pro markup.
            texte.richText = true;
        }
        return texte;
    }

    public void ArmOnlineMatchEndContinue()
    {
        this.onlineMatchEndContinueArmed = true;
        // When the menu is inactive, only the flag is stored. ShowScores or OnReplayProcessingDone
        // applies it later through ApplyContinueAvailability.
        if (this.gameObject.activeInHierarchy) {
            this.ApplyContinueAvailability();
        }
    }

    private void ApplyContinueAvailability()
    {
        bool playableOnline = NetMode.PlayableOnline;
        // Offline: the button is shown and selected, with no spinner. Online and not armed: the
        // button is hidden, the spinner is shown and the selection is cleared. Online and armed:
        // the button is shown and selected, and navigation events are turned back on.
        bool matchEndAvailable = !playableOnline || this.onlineMatchEndContinueArmed;
        this.continueButton.gameObject.SetActive(matchEndAvailable);
        this.continueButton.interactable = matchEndAvailable;
        this.continueSpinner.SetActive(playableOnline && !matchEndAvailable);
        if (playableOnline && this.onlineMatchEndContinueArmed) {
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
        }
        Singleton<UIManager>.Instance.SetSelectedGameObject(
            matchEndAvailable ? this.continueButton.gameObject : null);
    }

    private void Update()
    {
        // Quit appears only offline and only once, on Escape or on any Rewired player's short
        // press of Start.
        if (!NetMode.PlayableOnline && !this.quitButton.activeSelf)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                this.quitButton.SetActive(true);
            }
            for (int i = 0; i < ReInput.players.playerCount; i++)
            {
                if (ReInput.players.GetPlayer(i).GetButtonShortPressDown("Start"))
                {
                    this.quitButton.SetActive(true);
                    break;
                }
            }
        }
        if (this.skipIdleFrame)
        {
            // To save CPU.
            this.skipIdleFrame = false;
        }
        else
        {
            if (this.replayIsPlaying)
            {
                if (this.canvasGroup.alpha != this.canvasTargetAlpha)
                {
                    // The lerp factor is unscaledDeltaTime × 10. At 60 fps it closes about a sixth
                    // of the gap per frame, so alpha goes 1 → 0.83 → 0.69 toward 0.
                    this.canvasGroup.alpha = Mathf.Lerp(this.canvasGroup.alpha, this.canvasTargetAlpha, Time.unscaledDeltaTime * 10f);
                }
                if (this.replayScreen.color.a != replayTargetAlpha)
                {
                    this.replayScreen.color = this.replayScreen.color.SetAlpha(Mathf.Lerp(this.replayScreen.color.a, replayTargetAlpha, Time.unscaledDeltaTime * 10f));
                }
                // The first player found holding button 4 hides the UI (target 0) and brightens
                // the replay to 0.8, then the loop breaks. Players checked before that one only
                // write the default 1 and 0.5, so a holder anywhere wins. With zero players, the
                // targets keep their last values.
                for (int j = 0; j < ReInput.players.playerCount; j++)
                {
                    if (ReInput.players.GetPlayer(j).GetButton(4))
                    {
                        this.canvasTargetAlpha = 0f;
                        replayTargetAlpha = 0.8f;
                        break;
                    }
                    this.canvasTargetAlpha = 1f;
                    replayTargetAlpha = 0.5f;
                }
            }
            // Unscaled time lets the loop run while Time.timeScale is changed. A Paused game state
            // or replays turned off in the options freeze the current frame.
            if (this.replayIsPlaying && Singleton<SettingsManager>.Instance.GameOptions.recordReplays && Singleton<GameManager>.Instance.gameState != GameManager.GameState.Paused)
            {
                this.replayTime += Time.unscaledDeltaTime;
                // At most one frame advances per Update, and the leftover carries over. With 0.033
                // s per frame and a 0.05 s update, one frame shows and 0.017 s remains.
                if (this.replayTime > this.replayTimePerFrame)
                {
                    // Wraps to the first frame so the replay loops. The check comes before
                    // indexing, so the index never runs past the list.
                    if (this.replayIndex >= this.replayFrames.Count)
                    {
                        this.replayIndex = 0;
                    }
                    // The replay button's thumbnail mirrors the same frame, but only while it is
                    // enabled.
                    if (this.replayButton.thumbnailReplay.enabled)
                    {
                        this.replayButton.thumbnailReplay.texture = this.replayFrames[this.replayIndex];
                    }
                    this.replayScreen.texture = this.replayFrames[this.replayIndex];
                    this.replayIndex++;
                    this.replayTime -= this.replayTimePerFrame;
                }
            }
        }
        GIFRecorder gifRecorder = Singleton<GameManager>.Instance.gifRecorder;
        // While a save started from the replay button is running, the palette stage shows a fixed
        // 5% and later stages show m_Progress. Once saving stops, OnReplaySaved is called.
        if (gifRecorder != null && gifRecorder.IsAvailable && gifRecorder.m_IsSaving && this.replayButton.replayStartedSaving)
        {
            if (gifRecorder.isCreatingPalette)
            {
                this.replayButton.SetProgressBar(0.05f);
            }
            else
            {
                this.replayButton.SetProgressBar(gifRecorder.m_Progress);
            }
        }
        else if (gifRecorder != null && gifRecorder.IsAvailable && !gifRecorder.m_IsSaving && this.replayButton.replayStartedSaving)
        {
            this.replayButton.OnReplaySaved();
        }
    }

    /// <summary>
    /// Undoes what UIResponse_SaveReplay turned off: navigation comes back on and
    /// ApplyContinueAvailability restores the Continue button.
    /// </summary>
    public void OnReplayProcessingDone()
    {
        this.replayButton.OnReplayProcessingDone();
        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show");
        ApplyContinueAvailability();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus)
        {
            this.skipIdleFrame = true;
        }
    }

    private void OnApplicationPause(bool pauseStatus)
    {
        if (!pauseStatus)
        {
            this.skipIdleFrame = true;
        }
    }

    #endregion

    #region Ui Stuff

    /// <summary>
    /// Team matches fill the first TeamCount rows. Only indices 0 to 2 get a team number and flag,
    /// and only rows from index 2 up are activated here. Free-for-all fills one row per player from
    /// the player's ID, type and character. Every filled row gets matchScoreGoal score points, and
    /// unused rows are deactivated.
    /// </summary>
    public void ResetScores()
    {
        int teamCount = Singleton<SettingsManager>.Instance.TeamCount;
        for (int i = 0; i < this.uiScoreRows.Length; i++)
        {
            if (Singleton<SettingsManager>.Instance.teamMatch)
            {
                if (i < teamCount)
                {
                    if (i >= 2)
                    {
                        this.uiScoreRows[i].gameObject.SetActive(true);
                    }
                    this.uiScoreRows[i].Cleanup();
                    switch (i)
                    {
                        case 0:
                            this.uiScoreRows[i].SetupTeam(1, this.teamOneFlag);
                            break;
                        case 1:
                            this.uiScoreRows[i].SetupTeam(2, this.teamTwoFlag);
                            break;
                        case 2:
                            this.uiScoreRows[i].SetupTeam(3, GetTeamThreeFlag());
                            break;
                    }
                    this.uiScoreRows[i].CreateScorePoints(Singleton<SettingsManager>.Instance.matchScoreGoal, this.uiScorePointPrefab);
                }
                else
                {
                    this.uiScoreRows[i].gameObject.SetActive(false);
                }
            }
            else if (i < Singleton<GameManager>.Instance.players.Count)
            {
                this.uiScoreRows[i].gameObject.SetActive(true);
                this.uiScoreRows[i].Cleanup();
                this.uiScoreRows[i].SetupCharacter(Singleton<GameManager>.Instance.players[i].playerID, Singleton<GameManager>.Instance.players[i].playerType, Singleton<GameManager>.Instance.players[i].character);
                this.uiScoreRows[i].CreateScorePoints(Singleton<SettingsManager>.Instance.matchScoreGoal, this.uiScorePointPrefab);
            }
            else
            {
                this.uiScoreRows[i].gameObject.SetActive(false);
            }
        }
    }

    private IEnumerator ShowScores()
    {
        int num = Singleton<SettingsManager>.Instance.teamMatch ? Singleton<SettingsManager>.Instance.TeamCount : Singleton<GameManager>.Instance.players.Count;
        if (Singleton<LevelManager>.Instance.level.isTutorialLevel)
        {
            // Tutorials use no rows, so the tally, crown and fade loops below do nothing.
            num = 0;
            yield return new WaitForSecondsRealtime(shortWaitTime);
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/roundtitle_other");
            this.warmUpMessage.gameObject.SetActive(true);
            this.warmUpMessage.transform.localScale = Vector3.one;
            // From(false) plays the tween from half size back to the full scale just set, which
            // gives a pop-in with OutBack.
            this.warmUpMessage.transform.DOScale(Vector3.one * 0.5f, 0.2f).SetEase(Ease.OutBack).From(false);
        }
        else if (!Singleton<SettingsManager>.Instance.tieBreaker)
        {
            for (int i = 0; i < num && i < this.uiScoreRows.Length; i++)
            {
                this.uiScoreRows[i].Show();
            }
            yield return new WaitForSecondsRealtime(shortWaitTime);
        }
        if (!Singleton<SettingsManager>.Instance.tieBreaker)
        {
            for (int j = 0; j < num && j < this.uiScoreRows.Length; j++)
            {
                // Each row's TallyRow coroutine finishes before the next row starts.
                yield return StartCoroutine(this.uiScoreRows[j].TallyRow());
            }
        }
        // bestScore starts at 0, so rows scoring 0 still qualify. Totals 2, 3, 3 give crownRows =
        // [row1, row2]. All zeros put every row in the list.
        int bestScore = 0;
        List<UIScoreRow> crownRows = new List<UIScoreRow>(6);
        for (int k = 0; k < num && k < uiScoreRows.Length; k++)
        {
            if (uiScoreRows[k].rowScore.Total > bestScore)
            {
                crownRows.Clear();
                bestScore = uiScoreRows[k].rowScore.Total;
            }
            if (uiScoreRows[k].rowScore.Total >= bestScore)
            {
                crownRows.Add(uiScoreRows[k]);
            }
        }
        yield return new WaitForSecondsRealtime(shortWaitTime);
        yield return new WaitForSecondsRealtime(shortWaitTime);
        // After 0.4 s of real time the replay starts behind the scores, and 0.2 s later the crowns
        // move.
        this.PlayReplay();
        yield return new WaitForSecondsRealtime(shortWaitTime);
        if (crownRows.Count > 0)
        {
            bool movedCrown = false;
            // More than half the rows tying for best counts as everyone. With 4 rows, 3 tied gives
            // true (3 > 2) and 2 tied gives false. Then every crown is hidden and none is shown.
            bool everyoneHasCrown = crownRows.Count > (num / 2f);
            for (int l = 0; l < num && l < this.uiScoreRows.Length; l++)
            {
                if (this.uiScoreRows[l].HasCrown && (!crownRows.Contains(this.uiScoreRows[l]) || everyoneHasCrown))
                {
                    this.uiScoreRows[l].HideCrown(true);
                    movedCrown = true;
                }
            }
            if (!everyoneHasCrown)
            {
                for (int m = 0; m < num && m < this.uiScoreRows.Length; m++)
                {
                    if (!this.uiScoreRows[m].HasCrown && crownRows.Contains(this.uiScoreRows[m]))
                    {
                        this.uiScoreRows[m].ShowCrown();
                        movedCrown = true;
                    }
                }
            }
            if (movedCrown)
            {
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/crown_move");
                yield return new WaitForSecondsRealtime(longWaitTime);
            }
        }
        // Continue is offered only after the crowns have settled.
        this.ApplyContinueAvailability();

        // The replay button can appear offline, or online before arming. It also needs the replay
        // option, platform GIF support and an available recorder, and then waits a further 0.4 s.
        if (!NetMode.PlayableOnline || !this.onlineMatchEndContinueArmed)
        {
            if (Singleton<SettingsManager>.Instance.GameOptions.recordReplays && Singleton<GameManager>.Instance.canPlatformSaveGifs)
            {
                GIFRecorder gifRecorder = Singleton<GameManager>.Instance.gifRecorder;
                if (gifRecorder != null && gifRecorder.IsAvailable)
                {
                    yield return new WaitForSecondsRealtime(shortWaitTime);
                    yield return new WaitForSecondsRealtime(shortWaitTime);
                    this.replayButton.gameObject.SetActive(true);
                    this.replayButton.PrepareThumbnailReplay();
                    yield break;
                }
                this.replayButton.gameObject.SetActive(false);
                yield break;
            }
        }
        this.replayButton.gameObject.SetActive(false);
    }

    private Sprite GetTeamThreeFlag()
    {
        // Loads once. A missing sprite is logged a single time, and later calls return null
        // without retrying.
        if (!this.teamThreeFlagLoadAttempted)
        {
            this.teamThreeFlagLoadAttempted = true;
            this.teamThreeFlag = Resources.Load<Sprite>(TeamThreeFlagResourcePath);
            if (this.teamThreeFlag == null)
            {
                Debug.LogError("[SOLVEDEXNet] TEAM_THREE_FLAG_MISSING resource=" + TeamThreeFlagResourcePath, this);
            }
        }
        return this.teamThreeFlag;
    }

    public void FadeAllNonWinningRows()
    {
        // Collects the row IDs of players whose ID is not in matchWinners, then fades every row
        // with such a RowID. Duplicate IDs are harmless because only Contains is used.
        List<int> losingIDs = new List<int>(this.uiScoreRows.Length);
        for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
        {
            int rowID = Singleton<GameManager>.Instance.GetRowID(Singleton<GameManager>.Instance.players[i]);
            if (!Singleton<GameManager>.Instance.matchWinners.Contains(rowID))
            {
                losingIDs.Add(rowID);
            }
        }
        for (int j = 0; j < this.uiScoreRows.Length; j++)
        {
            if (losingIDs.Contains(this.uiScoreRows[j].RowID))
            {
                this.uiScoreRows[j].Fade();
            }
        }
    }

    private void PlayReplay()
    {
        // With replays off or no recorder, the screen is still enabled and faded in, but its
        // texture is never changed here.
        if (!Singleton<SettingsManager>.Instance.GameOptions.recordReplays || this.replayRecorder == null)
        {
            this.replayScreen.enabled = true;
            StartCoroutine(FadeInReplay());
            return;
        }

        // The recorder's frames are snapshotted into the local list. With no frames, the screen
        // stays disabled and playback stays off.
        this.replayFrames.Clear();
        foreach (RenderTexture frame in replayRecorder.m_Frames)
        {
            this.replayFrames.Add(frame);
        }

        if (this.replayFrames.Count > 0)
        {
            this.replayScreen.enabled = true;
            this.replayIndex = 0;
            this.replayIsPlaying = true;
            StartCoroutine(FadeInReplay());
        }
        else
        {
            Debug.Log("replayRecorder.m_Frames was empty!");
        }
    }

    public void StopReplay()
    {
        // Alpha is not reset here; Init sets the screen back to transparent.
        this.replayFrames.Clear();
        this.replayIsPlaying = false;
        this.replayScreen.enabled = false;
    }

    private IEnumerator FadeInReplay()
    {
        float currentAlpha = 0f;
        float targetAlpha = 0.5f;
        while (currentAlpha < targetAlpha)
        {
            // We need at least maybe a frame or two for the replayScreens to have valid textures before they can be lerp'ed
            yield return null;
            // Adds unscaledDeltaTime × 0.5 per frame, so reaching 0.5 takes about one second of
            // real time. At 60 fps that is about 0.0083 per frame, and the last step may slightly
            // overshoot.
            currentAlpha += Time.unscaledDeltaTime * targetAlpha;
            this.replayScreen.color = new Color(1, 1, 1, currentAlpha);
        }
    }

    #endregion

    #region Menu Actions

    public IEnumerator ContinueToNextRound()
    {
        if (NetMode.PlayableOnline) {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_LOCAL_ROUND_ADVANCE_REJECTED");
            yield break;
        }
        // More than one match winner makes the next round a tie-breaker, which Init then shows
        // without the score canvas.
        if (Singleton<GameManager>.Instance.matchWinners.Count > 1)
        {
            Singleton<SettingsManager>.Instance.tieBreaker = true;
        }

        this.continueSpinner.SetActive(true);
        // If loading was already aborted, nothing else happens and the spinner stays on.
        if (!Singleton<GameManager>.Instance.abortLoading)
        {
            yield return StartCoroutine(Singleton<GameManager>.Instance.LoadNextRound());
            // The load can abort while it runs. The state then returns to Menu and this menu stays
            // pushed.
            if (Singleton<GameManager>.Instance.abortLoading)
            {
                Singleton<GameManager>.Instance.gameState = GameManager.GameState.Menu;
                yield break;
            }
            this.StopReplay();
            this.continueSpinner.SetActive(false);
            Singleton<GameManager>.Instance.StartRound(false);
            Singleton<UIManager>.Instance.PopMenu(true);
            // Re-enables navigation, which UIResponse_Continue turned off before starting this
            // coroutine.
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
        }
    }

    public void UIResponse_Continue()
    {
        if (NetMode.PlayableOnline) {
            if (!this.onlineMatchEndContinueArmed) {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_CONTINUE_REJECTED");
                return;
            }
            // The button is disabled first so repeated presses are ignored. If the presentation is
            // refused, the spinner replaces the button.
            this.continueButton.interactable = false;
            if (!PlayableOnlineMatchBootstrap.TryPresentOnlineMatchEnd(this.replayScreen.texture))
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_END_PRESENTATION_UNAVAILABLE");
                this.continueSpinner.SetActive(true);
                this.continueButton.gameObject.SetActive(false);
            }
            return;
        }
        this.continueButton.interactable = false;
        if (UIManager.IsFinalMatchRoundEnd())
        {
            Singleton<UIManager>.Instance.PopMenu(true);
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
            UIMenuMatchEnd matchEndMenu = Singleton<UIManager>.Instance.GetMenu(MenuType.MatchEnd) as UIMenuMatchEnd;
            if (matchEndMenu != null)
            {
                Singleton<UIManager>.Instance.PushMenu(matchEndMenu, true);
                // The current replay frame becomes the match-end background. StopReplay runs
                // afterwards and clears only the list, so that texture stays assigned.
                matchEndMenu.SetBackgroundTexture(this.replayScreen.texture);
                StopReplay();
            }
        }
        else
        {
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
            StartCoroutine(ContinueToNextRound());
        }
    }

    public void UIResponse_SaveReplay()
    {
        GIFRecorder gifRecorder = Singleton<GameManager>.Instance.gifRecorder;
        // A save starts only once: replaySaved and replayStartedSaving block repeats. Navigation
        // and Continue stay off until OnReplayProcessingDone restores them.
        if (gifRecorder != null && gifRecorder.IsAvailable && !this.replayButton.replaySaved && !this.replayButton.replayStartedSaving)
        {
            gifRecorder.SaveRecordingToDisk();
            this.replayButton.SaveReplay();
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
            this.continueButton.gameObject.SetActive(false);
        }
    }

    public void UIResponse_Quit()
    {
        // Online play keeps players in the shared match; only offline play stops the replay and
        // quits.
        if (NetMode.PlayableOnline) {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_ROUND_END_LOCAL_QUIT_REJECTED");
            return;
        }
        StopReplay();
        Singleton<UIManager>.Instance.QuitMatch();
    }

    #endregion
}
