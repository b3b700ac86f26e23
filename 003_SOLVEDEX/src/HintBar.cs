/*
 * Shows one on-screen tutorial hint above a player, pairing a control prompt with localized text.
 * Init binds the player and resets the per-type counts. ShowHint checks a cooldown, a per-type cap
 * and any active alert, then fills the prompt and text, fires the Show trigger and schedules its
 * own hide. While a hint is current, LateUpdate keeps the bar over the player's screen position.
 * Update counts down the shared hintTimer, so a new hint has to wait out a minimum gap after one
 * is shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using I2.Loc;
using SOLVEDEX.UI2;

public class HintBar : MonoBehaviour
{
    public enum HintType
    {
        None,
        Dash,
        Attack,
        Throw,
        Telekinesis,
        Teleport,
        ChipOut,
        ControlledDisc,
        Decoy
    }
    /// <summary>
    /// Init replaces this with a zero entry for every type except None. ShowHint indexes it
    /// directly, so Init has to run before any hint is shown.
    /// </summary>
    public Dictionary<HintType, int> hintCounter = new();

    public Player player;
    public HintType currentHint = HintType.None;

    public ButtonPrompt buttonPrompt;
    public TextMeshProUGUI text;
    public Animator anim;

    /// <summary>
    /// Seconds left before another hint may show. ShowHint sets it to minTimeBetweenHints and
    /// Update counts it down.
    /// </summary>
    private float hintTimer = 0;

    private RectTransform parentRect;

    /// <summary>
    /// Three-second gap enforced after each hint, whatever that hint's display duration.
    /// </summary>
    private static float minTimeBetweenHints = 3;

    void Start()
    {
        // Parent rect space that FollowCandidate converts screen points into.
        parentRect = transform.parent.GetComponent<RectTransform>();
    }

    public void Init(Player player)
    {
        this.player = player;

        hintCounter.Clear();
        // A fresh dictionary restarts every count at zero for the newly bound player.
        hintCounter = new Dictionary<HintType, int>()
        {
            {HintType.Dash, 0},
            {HintType.Attack, 0},
            {HintType.Throw, 0},
            {HintType.Telekinesis, 0},
            {HintType.Teleport, 0},
            {HintType.ChipOut, 0},
            {HintType.ControlledDisc, 0},
            {HintType.Decoy, 0}
        };

        GetComponent<RectTransform>().localScale = Vector3.one;

        currentHint = HintBar.HintType.None;

        hintTimer = 0;
    }

    void Update()
    {
        // Once the timer is at or below zero it stops decreasing, and it stays there until
        // ShowHint sets it again.
        if (hintTimer >= 0)
            hintTimer -= Time.deltaTime;
    }

    void LateUpdate()
    {
        // Tracking stops as soon as HideHintAfterDelay resets currentHint to None, which happens
        // while the Hide animation is still playing.
        if (currentHint != HintType.None)
            FollowCandidate();
    }

    private void FollowCandidate()
    {
        if (player != null)
        {
            var screenPoint = (Vector2)Singleton<Camera3D>.Instance.gameCamera.WorldToScreenPoint(player.transform.position);

            var localPoint = new Vector2();
            // Converts the player's screen point into the parent rect's local space, using the
            // same game camera for both steps.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPoint, Singleton<Camera3D>.Instance.gameCamera, out localPoint);

            // Lifts the bar 100 local units so it sits above the player rather than on top of
            // them.
            transform.localPosition = localPoint + new Vector2(0, 100);
        }
    }

    public void ShowHint(HintType hintType, float duration = 5)
    {
        // Only the cooldown actually blocks here. A hint that is still visible after the timer
        // expires is replaced: with the default 5 s duration and the 3 s cooldown, a new hint can
        // take over at 3 s.
        if (currentHint != HintType.None || hintTimer > 0)
        {
            if (hintTimer > 0)
                return;
        }

        var controller = player.GetComponent<RewiredController>();
        // Counts 0, 1 and 2 pass, so each type is shown at most three times per Init. A player
        // without a RewiredController gets no hints at all.
        if (controller == null || hintCounter[hintType] > 2)
        {
            Debug.Log("Too many " + hintType.ToString() + " hints. I've already shown " + hintCounter[hintType].ToString());
            return;
        }

        if (player.alertBar != null)
        {
            // An active alert takes precedence; the hint is dropped, not queued.
            if (player.alertBar.currentAlert != AlertBar.AlertType.None)
                return;
        }

        // Cancels a pending hide from an earlier hint so it cannot hide this one early.
        // FollowCandidate places the bar at once, because LateUpdate only tracks after currentHint
        // is set.
        StopAllCoroutines();
        FollowCandidate();

        // Dash, Teleport and Decoy share the dash prompt, Attack and ChipOut use Swipe, and Throw,
        // Telekinesis and ControlledDisc use Throw. None has no case and leaves the previous
        // prompt and text.
        switch (hintType)
        {
            case HintType.Dash:
                InitDashPrompt(controller);
                text.text = LocalizationManager.GetTranslation("hint_dash");
                break;
            case HintType.Attack:
                buttonPrompt.Init(controller.rewiredPlayer, "Swipe");
                text.text = LocalizationManager.GetTranslation("hint_slash");
                break;
            case HintType.Telekinesis:
                buttonPrompt.Init(controller.rewiredPlayer, "Throw");
                text.text = LocalizationManager.GetTranslation("hint_pullback");
                break;
            case HintType.Teleport:
                InitDashPrompt(controller);
                text.text = LocalizationManager.GetTranslation("hint_teleport");
                break;
            case HintType.Throw:
                buttonPrompt.Init(controller.rewiredPlayer, "Throw");
                text.text = LocalizationManager.GetTranslation("hint_throw");
                break;
            case HintType.ChipOut:
                buttonPrompt.Init(controller.rewiredPlayer, "Swipe");
                text.text = LocalizationManager.GetTranslation("hint_struggle");
                break;
            case HintType.ControlledDisc:
                buttonPrompt.Init(controller.rewiredPlayer, "Throw");
                text.text = UI2PowerupReworkLabels.ControlledHint();
                break;
            case HintType.Decoy:
                InitDashPrompt(controller);
                text.text = UI2PowerupReworkLabels.DecoyHint();
                break;
        }

        hintCounter[hintType]++;
        currentHint = hintType;
        anim.ResetTrigger("Hide");
        anim.SetTrigger("Show");

        // The hide is scheduled as a coroutine after duration seconds of real time, while the
        // cooldown is set separately.
        HideHint(duration);
        hintTimer = minTimeBetweenHints;
    }

    /// <summary>
    /// Binds the Dash action. When the controller reports a mouse dash key, the prompt's key label
    /// is replaced with that keyboard key's name in upper case.
    /// </summary>
    private void InitDashPrompt(RewiredController controller)
    {
        buttonPrompt.Init(controller.rewiredPlayer, "Dash");

        KeyCode promptKey;
        if (buttonPrompt.keyText != null && controller.TryGetMouseDashPromptKey(out promptKey))
        {
            buttonPrompt.keyText.text = ControllerGlyphs.GetKeyboardKeyName(promptKey).ToUpper();
        }
    }

    public void HideHint(float delay = 0)
    {
        // Stopping every coroutine on this bar means the latest call's delay wins over any hide
        // that was already pending.
        StopAllCoroutines();
        StartCoroutine(HideHintAfterDelay(delay));
    }

    IEnumerator HideHintAfterDelay(float delay)
    {
        // Real-time waits keep the hint's lifetime unaffected by time scale.
        if (delay > 0)
            yield return new WaitForSecondsRealtime(delay);

        anim.ResetTrigger("Show");
        anim.SetTrigger("Hide");
        currentHint = HintType.None;
        yield return new WaitForSecondsRealtime(0.2f);
    }
}
