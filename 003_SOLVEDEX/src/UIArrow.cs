/*
 * Controls one arrow image in a UI. It dims or restores the image's alpha, shows or hides the
 * object, and plays a short sideways nudge that returns to the position captured in Start.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class UIArrow : MonoBehaviour
{
    public static Color colorDisabled = Color.black;
    public static Color colorEnabled = Color.white;

    Image image;
    Vector2 startPos;

    void Start()
    {
        if (image == null)
        {
            image = GetComponentInChildren<Image>();
        }

        startPos = GetRect().localPosition;
    }

    public void SetEnabled(bool enabled)
    {
        // The image is looked up lazily, so SetEnabled works even if called before Start; with no
        // Image in the children it does nothing.
        if (image == null)
        {
            image = GetComponentInChildren<Image>();

            if (image == null) return;
        }

        if (enabled)
        {
            // Only alpha changes, 1 when enabled and 0.25 when disabled, keeping the image's
            // current RGB.
            image.color = new Color(image.color.r, image.color.g, image.color.b, 1.0f);
        }
        else
        {
            image.color = new Color(image.color.r, image.color.g, image.color.b, 0.25f);
        }
    }

    public void SetVisible(bool visible)
    {
        gameObject.SetActive(visible);
    }

    public RectTransform GetRect()
    {
        if (image == null) return null;

        else return image.rectTransform;
    }

    public void NudgeLeft()
    {
        // Resetting to startPos first keeps repeated nudges from stacking; From() makes the tween
        // start 20 units to the side and slide back to startPos in 0.2 s.
        GetRect().localPosition = startPos;

        float offset = -20.0f;
        GetRect().DOLocalMoveX(startPos.x + offset, 0.2f).From();
    }

    public void NudgeRight()
    {
        GetRect().localPosition = startPos;

        float offset = 20.0f;
        GetRect().DOLocalMoveX(startPos.x + offset, 0.2f).From();
    }
}
