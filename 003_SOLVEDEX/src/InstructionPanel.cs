/*
 * Instruction panel that starts hidden and transparent. Show picks keyboard or controller icons
 * and movement graphics by whether the player has a valid joystick, initializes the child
 * ButtonPrompts for that player, then fades and scales in after the given delay plus 0.1 s. Hide
 * just deactivates it.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

public class InstructionPanel : MonoBehaviour
{
    public GameObject iconKeyboard, iconController;
    public GameObject moveKeyboard, moveController;

    private CanvasGroup canvasGroup;

    private Rewired.Player rewiredPlayer;

    private void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        canvasGroup.alpha = 0;
        // The object starts inactive, so Show must activate it before starting its coroutine.
        gameObject.SetActive(false);
    }

    public void Show(Rewired.Player rewiredPlayer, float delay = 0)
    {
        // A null player is ignored and the panel is left as it was.
        if (rewiredPlayer == null)
            return;

        this.rewiredPlayer = rewiredPlayer;

        gameObject.SetActive(true);
        canvasGroup.alpha = 0;

        if (Singleton<GameManager>.Instance.DoesPlayerHaveValidJoystick(rewiredPlayer))
        {
            moveKeyboard.SetActive(false);
            iconKeyboard.SetActive(false);
            moveController.SetActive(true);
            iconController.SetActive(true);
            // GetComponentsInChildren skips inactive objects here, so the visibility toggles above
            // decide which input's prompts get initialized.
            foreach (var prompt in transform.GetComponentsInChildren<ButtonPrompt>())
            {
                prompt.Init(rewiredPlayer, null);
            }
        }
        else
        {
            moveKeyboard.SetActive(true);
            iconKeyboard.SetActive(true);
            moveController.SetActive(false);
            iconController.SetActive(false);
            foreach (var prompt in transform.GetComponentsInChildren<ButtonPrompt>())
            {
                prompt.Init(rewiredPlayer, null);
            }
        }

        StartCoroutine(ShowAnimated(delay + 0.1f));
    }

    IEnumerator ShowAnimated(float delay)
    {
        yield return new WaitForSecondsRealtime(delay);
        canvasGroup.alpha = 0;
        canvasGroup.DOFade(1, 0.16f);
        transform.localScale = Vector3.one;
        // From(false) tweens from 0.8 up to the current scale of 1 over 0.16 s, and OutBack
        // overshoots slightly before settling.
        transform.DOScale(0.8f, 0.16f).SetEase(Ease.OutBack).From(false);
    }

    public void Hide()
    {
        // Deactivating the object also halts any ShowAnimated coroutine still waiting.
        gameObject.SetActive(false);
    }
}
