/*
 * Shows one powerup name on a world-space canvas: Init caches the child components and the show
 * and hide poses, Show and Hide ease between those poses through one coroutine at a time, and
 * Release detaches the label so Update can drift and fade it before destroying it. Init must run
 * before the other methods, which rely on the components it caches. Release also registers the
 * label as a camera target, and Update removes that target when the fade ends.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using System;

/// <summary>
/// Renders and animates a single powerup label.
/// </summary>
public class PowerupText : MonoBehaviour
{
    // References
    public PowerupType powerupType;
    Text textComponent;
    string content;
    /// <summary>
    /// Offset toward which a released label drifts; Init rebuilds it from the label's up direction.
    /// </summary>
    Vector3 drift = new Vector3(0f, 2.0f, 0f);
    RectTransform bgComponent;
    Image bgComponentImage;
    public RectTransform iconComponent;
    public Image icon;
    CanvasGroup canvasGroup;

    // State
    bool isReleased;
    /// <summary>
    /// True while the label is shown or being shown; Release reads it to choose the released
    /// layout.
    /// </summary>
    public bool isShowing;
    float effectTimer;
    float effectDuration = 2.0f;
    IEnumerator ShowHideRoutine;
    /// <summary>
    /// Shared by the show and hide coroutines, so reversing halfway picks up from the current
    /// progress rather than jumping.
    /// </summary>
    float showTimer;
    float showDuration = 0.5f;

    // Presence
    Vector3 hidePos;
    Vector3 hideScale;
    Vector3 showPos;
    Vector3 showScale;

    /// <summary>
    /// Instantiation Function
    /// </summary>
    public void Init()
    {
        drift = transform.up * 2.0f;
        isReleased = false;
        isShowing = false;
        showTimer = 0f;
        showPos = transform.position;
        showScale = transform.localScale;
        // The hidden pose sits half a unit below the shown one along the label's up axis, at three
        // quarters of its scale.
        hidePos = transform.position - (transform.up * 0.5f);
        hideScale = showScale * 0.75f;
        SetLabel(powerupType);
        effectTimer = 0f;
        bgComponent = transform.Find("BG").GetComponent<RectTransform>();
        bgComponentImage = bgComponent.GetComponent<Image>();
        iconComponent = transform.Find("Icon").GetComponent<RectTransform>();
        icon = iconComponent.GetComponent<Image>();
        canvasGroup = GetComponent<CanvasGroup>();
        textComponent = transform.Find("BG/Text").GetComponent<Text>();
        // Starts invisible until Show or Release makes it appear.
        canvasGroup.alpha = 0f;
        textComponent.text = content;
        // The background is sized to the text width plus a 20-unit margin.
        bgComponent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textComponent.preferredWidth + 20f);
    }



    private void Update()
    {
        // Lateral effect
        if (isReleased)
        {
            if (effectTimer < effectDuration)
            {
                // The drift target is recomputed from the current transform each frame, so it
                // keeps moving ahead and the label glides steadily instead of settling.
                transform.position = Vector3.Lerp(transform.position, transform.TransformPoint(drift), Easing.EaseOut(effectTimer / effectDuration));
                // Fades from full to zero over the two-second effect duration.
                canvasGroup.alpha = Mathf.Lerp(1f, 0f, Easing.EaseIn(effectTimer / effectDuration));
                effectTimer += Time.deltaTime;
            }
            else
            {
                // Removes the camera target that Release added before the label is destroyed.
                Singleton<Camera3D>.Instance.RemoveCameraTarget(transform, 1.5f);
                Destroy(gameObject);
            }
        }
    }




    public void Release(Color releaseColor)
    {
        // The label is refreshed before Release applies its colour.
        SetLabel(powerupType);
        textComponent.color = releaseColor;
        // A label that was never shown gets a 40-unit margin, and its icon is moved left of the
        // background by half the background width plus 20.
        if (!isShowing)
        {
            textComponent = transform.Find("BG/Text").GetComponent<Text>();
            textComponent.text = content;
            bgComponent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textComponent.preferredWidth + 40f);
            iconComponent.anchoredPosition = new Vector2(-(bgComponent.rect.width*0.5f+20f), iconComponent.anchoredPosition.y);
        }
        isReleased = true;
        Vector3 position = transform.position;
        // Detaching keeps the world position, so the label stays where it was while its parent
        // moves on.
        transform.SetParent(null, true);
        transform.position = position;
        transform.rotation = Quaternion.Euler(-20f, 0f, 0f);
        // Registered as a camera target; Update removes it when the fade ends.
        Singleton<Camera3D>.Instance.AddCameraTarget(transform, 0.95f, 0.15f);
    }

    public void SetAlpha(float factor)
    {
        // Quartic ease-in, so the label stays faint until the factor nears 1.
        canvasGroup.alpha = Mathf.Lerp(0, 1, Easing.QuartIn(factor));
    }

    public void Show()
    {
        textComponent.text = content;
        bgComponent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textComponent.preferredWidth + 20f);
        // Any running show or hide is stopped first, so only one coroutine moves the label.
        if (ShowHideRoutine != null) StopCoroutine(ShowHideRoutine);
        ShowHideRoutine = ShowText();
        StartCoroutine(ShowHideRoutine);
    }

    public void Hide()
    {
        if (ShowHideRoutine != null) StopCoroutine(ShowHideRoutine);
        ShowHideRoutine = HideText();
        StartCoroutine(ShowHideRoutine);
    }


    IEnumerator ShowText()
    {
        isShowing = true;
        // Animate presence
        while (showTimer < showDuration)
        {
            showTimer += Time.deltaTime;
            // Alpha eases in while position and scale ease out, which gives a quick rise that
            // fades in slowly.
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, Easing.EaseIn(showTimer / showDuration));
            transform.position = Vector3.Lerp(hidePos, showPos, Easing.EaseOut(showTimer / showDuration));
            transform.localScale = Vector3.Lerp(hideScale, showScale, Easing.EaseOut(showTimer / showDuration));
            yield return null;
        }
        // Clamps the timer after the last frame's overshoot, so a later hide starts from exactly
        // full progress.
        showTimer = showDuration;
    }

    IEnumerator HideText()
    {
        isShowing = false;
        while (showTimer > 0)
        {
            showTimer -= Time.deltaTime;
            // Alpha divides by half the duration: the ratio starts at 2 (0.5 over 0.25) and falls
            // to 1 halfway through the hide, and Mathf.Lerp clamps its t to 0..1; scale is not
            // animated on hide.
            canvasGroup.alpha = Mathf.Lerp(0f, 1f, Easing.EaseIn(showTimer / (showDuration * 0.5f)));
            transform.position = Vector3.Lerp(hidePos, showPos, Easing.EaseOut(showTimer / showDuration));
            yield return null;
        }
        showTimer = 0f;
    }


    public void ScaleToCameraZoom()
    {
        Vector3 initialScale = GetComponent<RectTransform>().localScale;
        // Multiplies the current scale rather than a stored base, so each call compounds; the
        // factor goes from 0.66 at zoom 0 to 1.91 at full zoom, and half zoom gives 1.285.
        GetComponent<RectTransform>().localScale = initialScale*((0.66f)+(1.25f*(Singleton<Camera3D>.Instance.currentZoom/Singleton<Camera3D>.Instance.maximumZoom)));
    }


    public void SetLabel(PowerupType powerup)
    {
        // Initialize powerup label
        content = powerup.ToString().ToUpper();
        switch (powerup)
        {
            case PowerupType.None: content = "RANDOM"; break;
            case PowerupType.DashThroughWalls: content = "DASH THROUGH WALLS"; break;
            case PowerupType.MoveFaster: content = "CAFFEINATED"; break;
            case PowerupType.ReverseInputs: content = "BAMBOOZLED"; break;
            case PowerupType.ExplosiveDisc: content = "EXPLOSIVE DISC"; break;
            case PowerupType.SlimeDisc: content = "ICE DISC"; break;
            case PowerupType.MultiDisc: content = "MULTI DISC"; break;
            case PowerupType.Shield: content = "SHIELD"; break;
            case PowerupType.TeleportDisc: content = "TELEPORT DISC"; break;
            case PowerupType.ExtraDisc: content = "EXTRA DISC"; break;
            case PowerupType.FireDisc: content = "FIRE DISC"; break;
            case PowerupType.Disguise: content = "DISGUISE"; break;
            case PowerupType.TimeImmune: content = "TIME WARP"; break;
            case PowerupType.ControlledDisc: content = "TELEKINESIS"; break;
            case PowerupType.ShrinkingBounds: content = "BATTLE ROYALE"; break;
        }
        // Before Init has cached the components, only the stored content changes.
        if (textComponent != null)
        {
            textComponent.text = content;
            bgComponent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, textComponent.preferredWidth + 20f);
        }
    }
}
