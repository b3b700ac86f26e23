/*
 * Shows one score pip that can be lit or unlit, with optional pop and fade animations. SetActive
 * picks a scale and animation and then calls SetColor for the tint. It records the state so that
 * ResetScaleAndIcon can later restore the resting scale and the normal sprite, since a removed
 * point may have been swapped to the skull sprite and left at skull scale.
 */
using SOLVEDEX.Simulation.Motor;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class UIScorePoint : MonoBehaviour
{
    public Color activeColor;
    public Color inactiveColor;
    public Image image;
    public Sprite pointSprite;
    public Sprite skullSprite;

    private float scaleInactive = 1.0f;
    private float scaleActive = 1.3f;
    private float scaleSkull = 1.5f;
    /// <summary>
    /// Holds the last state passed to SetActive, which ResetScaleAndIcon uses to choose between the
    /// active and inactive scale.
    /// </summary>
    private bool isActive;

    public void SetActive(bool active, bool animate = true)
    {
        if (animate == true)
        {
            if (active == true)
            {
                // Because of From(), the tween starts at 0.5 and grows to the 1.3 set here,
                // overshooting on the way with OutBack.
                transform.localScale = Vector3.one * scaleActive;
                transform.DOScale(Vector3.one * 0.5f, 0.3f)
                    .SetEase(Ease.OutBack)
                    .From();
            }
            else
            {
                // Animated deactivation scales from 2.25 (1.5 × 1.5) down to 1.5 and rests at the
                // skull size, not the inactive 1.0.
                transform.localScale = Vector3.one * scaleSkull;
                transform.DOScale(Vector3.one * scaleSkull * 1.5f, 0.5f)
                    .SetEase(Ease.InExpo)
                    .From();
            }
        }
        else
        {
            if (active == true)
            {
                transform.localScale = Vector3.one * scaleActive;
            }
            else
            {
                transform.localScale = Vector3.one * scaleInactive;
            }
        }

        SetColor(active, animate);
        isActive = active;
    }

    private void SetColor(bool active, bool animate)
    {
        if (image != null)
        {
            // Tween color down if toggling and animating
            if (animate == true && !active)
            {
                // DOComplete finishes any running colour tween first, so an older fade cannot
                // overwrite the new one.
                image.DOComplete();
                // Lerp with t = 1 returns the second colour, so the image flashes white before
                // fading to the inactive colour.
                image.color = Color.Lerp(activeColor, Color.white, 1f);
                image.DOColor(inactiveColor, 0.66f).SetEase(Ease.InExpo);
            }
            // Direct set color
            else
            {
                image.color = active ? activeColor : inactiveColor;
            }
        }
        else
        {
            Debug.Log("Image is null");
        }
    }

    /// <summary>
    /// Show calls this so that points removed earlier with the skull sprite and 1.5 scale go back
    /// to the normal sprite and resting size.
    /// </summary>
    public void ResetScaleAndIcon()
    {
        image.sprite = pointSprite;

        if (isActive)
        {
            transform.localScale = Vector3.one * scaleActive;
        }
        else
        {
            transform.localScale = Vector3.one * scaleInactive;
        }
    }
}
