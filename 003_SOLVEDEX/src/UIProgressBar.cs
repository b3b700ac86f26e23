/*
 * Fills a bar toward a progress target that may go past 1, where each whole unit is one completed
 * bar. Init shows only the fractional part. The Animate coroutine fills at fillSpeed on unscaled
 * time. Each time the bar reaches full, it plays a completion effect, opens the Unlocked menu for
 * at most one queued character or hat, and waits for that menu to close before it wraps the bar
 * and continues. At the end it settles on the target's fraction and shrinks away.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UIProgressBar : MonoBehaviour
{
    /// <summary>
    /// Full bar width in UI units; the bar's width is its fraction times 820.
    /// </summary>
    private static float fillWidth = 820;
    /// <summary>
    /// Fills 0.8 of a bar per second, so an empty bar fills in 1.25 seconds.
    /// </summary>
    private static float fillSpeed = 20f / 25; // how many complete per second

    public float progress;
    private Image background;
    public RectTransform fillBar;
    private Color backgroundColor;

    public ParticleSystem progressPFX;
    public FMOD.Studio.EventInstance progressRiserInstance	;
    
    void Start()
    {
        background = GetComponent<Image>();
        backgroundColor = background.color;
    }

    public void Init(float currentProgress)
    {
        // Only the fractional part is shown: 2.3 gives 0.3, a width of 246.
        progress = currentProgress % 1;
        fillBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, progress * fillWidth);

        transform.DOComplete();
        transform.localScale = Vector3.zero;
        transform.DOScale(1, 0.3f).SetEase(Ease.OutBack);
    }

    public IEnumerator Animate(float prevProgress, float targetProgress)
    {
        progress = prevProgress % 1;

        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/progress_show");
        Singleton<UIManager>.Instance.CameraShake(new Vector2(0f, 1), 10f, 0.15f);
        yield return new WaitForSecondsRealtime(0.5f);

        progressRiserInstance = Singleton<AudioManager>.Instance.CreateLoop("event:/ui/progress_riser");
        if (progressRiserInstance.isValid())
            progressRiserInstance.start();

        progressPFX.Play();

        // prevProgress tracks the total still to cover and progress is the bar's own fill; both
        // grow at the same rate, but only progress wraps. For example, 0.7 to 1.2 fills for 0.375
        // s to full, wraps to near 0, then runs until prevProgress passes 1.2.
        while (prevProgress < targetProgress)
        {
            progress += Time.unscaledDeltaTime * fillSpeed;
            prevProgress += Time.unscaledDeltaTime * fillSpeed;
            fillBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Clamp01(progress) * fillWidth);
            if (progress >= 1)
            {
                progressPFX.Stop();
                Singleton<AudioManager>.Instance.StopLooping(progressRiserInstance, true);
                this.transform.DOComplete();
                this.transform.localScale = Vector3.one * 1.1f;
                this.transform.DOScale(1f, 0.3f).SetEase(Ease.InSine);
                this.background.color = Color.white;
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/progress_complete");
                Singleton<UIManager>.Instance.CameraShake(new Vector2(0f, 1.5f), 10f, 0.2f);
                yield return new WaitForSecondsRealtime(0.1f);
                yield return this.background.DOColor(this.backgroundColor, 0.4f);

                yield return new WaitForSecondsRealtime(0.4f);
                // Each full bar gives at most one unlock, characters before hats, taken from the
                // front of GameManager's queues.
                if (Singleton<GameManager>.Instance.nextCharactersToUnlock.Count + Singleton<GameManager>.Instance.nextHatsToUnlock.Count > 0)
                {
                    UIMenuUnlocked unlockedMenu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Unlocked) as UIMenuUnlocked;
                    if (Singleton<GameManager>.Instance.nextCharactersToUnlock.Count > 0)
                    {
                        unlockedMenu.UnlockCharacter(Singleton<GameManager>.Instance.nextCharactersToUnlock[0]);
                        Singleton<GameManager>.Instance.nextCharactersToUnlock.RemoveAt(0);
                    }
                    else if (Singleton<GameManager>.Instance.nextHatsToUnlock.Count > 0)
                    {
                        unlockedMenu.UnlockHat(Singleton<GameManager>.Instance.nextHatsToUnlock[0]);
                        Singleton<GameManager>.Instance.nextHatsToUnlock.RemoveAt(0);
                    }

                    Singleton<UIManager>.Instance.AddOverlayMenu(unlockedMenu);
                    // Filling pauses until the Unlocked menu is no longer the current menu.
                    while (Singleton<UIManager>.Instance.GetCurrentMenu() != null && Singleton<UIManager>.Instance.GetCurrentMenu().MenuID == UIMenuBase.MenuType.Unlocked)
                    {
                        yield return null;
                    }
                }

                // Any overshoot past 1 carries into the next bar.
                progress = progress % 1;
                fillBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Clamp01(progress) * fillWidth);

                // The riser sound and particles restart only if more filling remains.
                if (prevProgress < targetProgress)
                {
                    progressPFX.Play();
                    progressRiserInstance = Singleton<AudioManager>.Instance.CreateLoop("event:/ui/progress_riser");
                    if (progressRiserInstance.isValid())
                        progressRiserInstance.start();
                }
            }
            yield return null;
        }

        progressPFX.Stop();
        Singleton<AudioManager>.Instance.StopLooping(progressRiserInstance, true);

        // Snaps to the exact target fraction and drops any overshoot from the last frame step; a
        // target of 1.2 gives 0.2, a width of 164.
        progress = targetProgress % 1;
        fillBar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, progress * fillWidth);

        yield return new WaitForSecondsRealtime(0.6f);
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/progress_show");

        this.transform.DOScale(0, 0.2f).SetEase(Ease.InBack);

        yield return new WaitForSecondsRealtime(0.2f);
        // The bar hides itself after the shrink; Init scales it back in.
        this.gameObject.SetActive(false);
    }
}
