using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Auto-scrolls the credits to the bottom and lets the master player's vertical stick take over,
/// resuming auto-scroll after a pause without input.
/// </summary>
[RequireComponent(typeof(ScrollRect))]
public class UICreditsScroller : MonoBehaviour
{
    protected ScrollRect scrollRect;
    protected RectTransform scrollRectRT;

    public CanvasGroup softEdgeBottom;

    // user input should be tracked in screen height ratios, not absolute distances
    private float inputScrollDistance = 40; // value of a delta need to be normalized
    /// <summary>
    /// Subtracted each frame times unscaled delta, so from the top the full list takes about 1 /
    /// 0.05 = 20 seconds regardless of content height.
    /// </summary>
    private float scrollSpeedAuto = 0.05f; // not a delta, track by amount traveling from current to target per second. Always going at the same rate, no matter how far we're moving
    /// <summary>
    /// Used as a Lerp factor times unscaled delta, so each frame closes about 5 * 0.016 = 8% of the
    /// remaining gap at 60 fps.
    /// </summary>
    private float scrollSpeedManual = 5;   // not a delta, track by amount traveling from current to target per second. Speed is faster with farther away from target

    [SerializeField] private float scrollTargetPosition; // track by normalized scroll value
    private float timeSinceLastPlayerInput; //Updating in the update 
    private static float waitBeforeAutoScrolling = 2f; // track by seconds

    private bool wasJustEnabled = false;

    // Use this for initialization
    protected virtual void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();
        if (scrollRect != null)
        {
            scrollRectRT = scrollRect.GetComponent<RectTransform>();
        }
    }

    private void OnEnable()
    {
        // Reset is deferred to the next Update, which then skips that frame.
        wasJustEnabled = true;
    }

    private void Update()
    {
        if(wasJustEnabled)
        {
            // 1 is the top of a vertical ScrollRect, so the credits start from the beginning.
            scrollRect.verticalNormalizedPosition = 1f;
            scrollTargetPosition = 1f;
            // Backdating one second means auto-scroll starts after 1 second, not the full 2.
            timeSinceLastPlayerInput = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled - 1;
            wasJustEnabled = false;
            return;
        }

        float oldScrollPos = scrollRect.verticalNormalizedPosition;
        Rewired.Player masterPlayer = Singleton<UIManager>.Instance.GetCurrentMasterPlayer();

        if(masterPlayer.GetAxis("UIVertical") < 0)
        {
            // Converts 40 pixels to a normalized step; with content 4000 high, one frame of input
            // moves the target by 0.01.
            scrollTargetPosition -= inputScrollDistance / scrollRect.content.rect.height;
            timeSinceLastPlayerInput = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
        }
        else if (masterPlayer.GetAxis("UIVertical") > 0)
        {
            scrollTargetPosition += inputScrollDistance / scrollRect.content.rect.height;
            timeSinceLastPlayerInput = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
        }
        // Unscaled time keeps this working while the game is paused.
        if(Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(timeSinceLastPlayerInput) >= waitBeforeAutoScrolling)
        {
            // constantly scroll to the bottom until player inputs
            if (scrollRect.verticalNormalizedPosition > 0.01f)
            {
                scrollRect.verticalNormalizedPosition -= scrollSpeedAuto * Time.unscaledDeltaTime;
                // Keeps the target in step so stick input resumes from where auto-scroll stopped
                // instead of jumping back.
                scrollTargetPosition = scrollRect.verticalNormalizedPosition;
            }
            else
            {
                // too close, make scrolling look slower and snap
                scrollRect.verticalNormalizedPosition = 0;
            }

        }
        else
        {
            // Input can push the target past either end; clamping keeps Lerp inside 0..1.
            scrollTargetPosition = Mathf.Clamp01(scrollTargetPosition);
            scrollRect.verticalNormalizedPosition = Mathf.Lerp(scrollRect.verticalNormalizedPosition, scrollTargetPosition, scrollSpeedManual * Time.unscaledDeltaTime);
        }

        if (softEdgeBottom != null)
        {
            if (SoftEdgesShouldBeVisible())
            {
                // The alpha check stops a fade from restarting every frame while already visible.
                if (scrollRect.verticalNormalizedPosition > 0.01f && softEdgeBottom.alpha == 0)
                {
                    softEdgeBottom.DOComplete();
                    softEdgeBottom.DOFade(1f, 0.3f);
                }
                else if (scrollRect.verticalNormalizedPosition <= 0.01f && oldScrollPos > 0.01f)
                {
                    softEdgeBottom.DOComplete();
                    softEdgeBottom.DOFade(0f, 0.2f);
                }
            }
            else
            {
                // Content that fits in the viewport has nothing to fade over.
                softEdgeBottom.alpha = 0;
            }
        }
    }

    bool SoftEdgesShouldBeVisible()
    {
        return scrollRect.content.rect.height > scrollRect.viewport.rect.height;
    }
}
