/*
 * Pause overlay. Init fades the CanvasGroup in and zooms both the UI and the 3D camera over 0.15
 * s; Continue pops the menu, unpauses and resets the FOV. Quit is refused while playable online
 * mode is active.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuPause : UIMenuBase
{
    CanvasGroup canvasGroup;

    void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    public override void Init()
    {
        canvasGroup.alpha = 0;
        canvasGroup.DOFade(1f, .15f);
        Singleton<UIManager>.Instance.ZoomFrom(1.111f, .15f);
        Singleton<Camera3D>.Instance.LerpFOVTo(17.5f, (.15f));
        base.Init();
    }

    public void UIResponse_Continue()
    {
        Singleton<UIManager>.Instance.PopMenu(true);
        Singleton<UIManager>.Instance.Unpause();
        Singleton<Camera3D>.Instance.ResetFOV(.15f);
    }

    public void UIResponse_Quit()
    {
        // Only a warning is logged online; the match keeps running.
        if (NetMode.PlayableOnline)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_PAUSE_LOCAL_QUIT_REJECTED");
            return;
        }
        Singleton<UIManager>.Instance.QuitMatch();
    }
}
