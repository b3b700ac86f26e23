/*
 * Adds a sliding handle to the slider button. Each visual refresh maps the value to a target X
 * between minHandleXPos and maxHandleXPos, and Update eases the handle towards that target each
 * frame.
 */
using UnityEngine;

public class UISliderButtonFader : UISliderButton
{
    public RectTransform handle;
    public float minHandleXPos;
    public float maxHandleXPos;
    static float handleSpeed = 20f;
    float targetHandleXPos;

    protected override void OnEnable()
    {
        base.OnEnable();
        // The target is the value's fraction of maxValue. For example, with a range of -100 to
        // 100, value 1 and maxValue 4, the fraction is 0.25 and the target is -50. On enable the
        // handle snaps there at once.
        targetHandleXPos = Mathf.Lerp(minHandleXPos, maxHandleXPos, (float)value / (float)maxValue);
        handle.anchoredPosition = new Vector2(targetHandleXPos, handle.anchoredPosition.y);
    }

    protected override void UpdateVisuals()
    {
        base.UpdateVisuals();
        targetHandleXPos = Mathf.Lerp(minHandleXPos, maxHandleXPos, (float)value / (float)maxValue);
    }

    private void Update()
    {
        if (handle != null)
        {
            // Each frame covers unscaledDeltaTime × 20 of the remaining gap, about a third of it
            // at 60 fps, so it slows as the handle nears the target.
            handle.anchoredPosition = new Vector2(Mathf.Lerp(handle.anchoredPosition.x, targetHandleXPos, Time.unscaledDeltaTime * handleSpeed), handle.anchoredPosition.y);
        }
    }
}
