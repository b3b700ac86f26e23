/*
 * Pulses this UI element's scale up and back down in an endless DOTween sequence while enabled.
 * StopPulsing kills the sequence on disable or re-enable.
 */
using UnityEngine;
using DG.Tweening;

public class UIPulse : MonoBehaviour
{
    public float bounceScaleAmt = 1.1f;
    public float bounceDur = 0.4f;
    public RectTransform rt;
    private Sequence bounceTween;

    public void OnEnable()
    {
        rt = GetComponent<RectTransform>();
        StopPulsing();
        bounceTween = DOTween.Sequence();
        bounceTween.Append(rt.DOScale(bounceScaleAmt, bounceDur).SetEase(Ease.InOutSine))
        .Append(rt.DOScale(1, bounceDur).SetEase(Ease.InOutSine))
        .SetLoops(-1);
    }

    private void OnDisable()
    {
        StopPulsing();
    }

    public void StopPulsing()
    {
        if (bounceTween != null)
        {
            bounceTween.Kill();
        }

        // Scale is reset to 1 so a pulse cut short mid-tween does not leave the element enlarged.
        rt.localScale = Vector3.one;
    }

}
