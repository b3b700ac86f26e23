/*
 * Base for one page of the options menu. Enable shows the page, restores the selection saved when
 * Disable last hid it (or initialSelection the first time) and fades it in, while Update calls
 * UIMenuOptions.UIResponse_Apply when cancel is pressed.
 */
using DG.Tweening;
using UnityEngine;

public class UIOptionsModule : MonoBehaviour
{
    public enum OptionsModule
    {
        Home,
        Controls
    }

    public OptionsModule optionsModule;
    public Canvas canvas;
    public GameObject initialSelection;
    protected GameObject lastSelection;

    private void Update()
    {
        if (Singleton<UIManager>.Instance.GetButtonDownFromEventSystem("UICancel"))
        {
            Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.03f);
            UIMenuOptions menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Options) as UIMenuOptions;
            if (menu)
            {
                menu.UIResponse_Apply();
            }
        }
    }

    public virtual void Enable()
    {
        gameObject.SetActive(true);

        if (lastSelection == null)
        {
            Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
        }
        else
        {
            Singleton<UIManager>.Instance.SetSelectedGameObject(lastSelection);
        }

        // shorthand for:
        // canvasGroup.alpha = 0.2f
        // then fade in
        CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
        // Fades from 0.2 to full opacity in 0.3 s; GetComponent needs a CanvasGroup on this
        // object.
        canvasGroup.alpha = 0.2f;
        canvasGroup.DOFade(1f, 0.3f).SetEase(Ease.OutCubic);
    }

    public virtual void Disable()
    {
        gameObject.SetActive(false);
        if (Singleton<UIManager>.Instance.eventSystem != null)
        {
            // The selection is read after deactivation and kept for the next Enable.
            lastSelection = Singleton<UIManager>.Instance.eventSystem.currentSelectedGameObject;
        }
    }
}
