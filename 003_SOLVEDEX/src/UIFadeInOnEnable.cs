/*
 * Each time the object is enabled, any running CanvasGroup fade is completed, alpha is reset to 0,
 * and a fade to opaque runs over fadeInDuration seconds.
 */
using UnityEngine;
using DG.Tweening;

[RequireComponent(typeof(CanvasGroup))]
public class UIFadeInOnEnable : MonoBehaviour
{
    private CanvasGroup canvasGroup;
    public float fadeInDuration;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    private void OnEnable()
    {
        if(canvasGroup != null)
        {
            canvasGroup.DOComplete();
            canvasGroup.alpha = 0;
            canvasGroup.DOFade(1f, fadeInDuration);
        }
    }
}
