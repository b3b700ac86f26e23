/*
 * Base panel for one page of the match settings screen. Enable shows the page, restores the
 * selection it had when last closed, fades it in and, in demo mode, locks the listed buttons.
 * Disable hides the page and remembers its selection.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class UIMatchSettingModule : MonoBehaviour
{
    public enum MatchSetting { GameMode, Teams, BotDifficulty, Rules, Modifiers, Maps }

    public MatchSetting matchSetting;
    public Canvas canvas;
    public GameObject initialSelection;
    GameObject lastSelection;

    public CanvasGroup[] lockedButtonsInDemo;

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

        // Requires a CanvasGroup on this object. The fade runs from 0.2 to 1 over 0.3 s.
        CanvasGroup canvas = GetComponent<CanvasGroup>();
        canvas.alpha = 0.2f;
        canvas.DOFade(1f, .3f).SetEase(Ease.OutCubic);

        if (Singleton<SettingsManager>.Instance.demoMode)
        {
            for (int i = 0; i < lockedButtonsInDemo.Length; ++i)
            {
                lockedButtonsInDemo[i].alpha = .33f;
                // Each locked entry needs a Selectable among its children and a child named
                // Padlock.
                lockedButtonsInDemo[i].transform.GetComponentInChildren<Selectable>().interactable = false;
                lockedButtonsInDemo[i].transform.Find("Padlock").gameObject.SetActive(true);
            }
        }
    }

    public virtual void Disable()
    {
        gameObject.SetActive(false);

        if (Singleton<UIManager>.Instance.eventSystem != null)
        {
            // Remembered here so that the next Enable reselects this object instead of
            // initialSelection.
            lastSelection = Singleton<UIManager>.Instance.eventSystem.currentSelectedGameObject;
        }
    }

}
