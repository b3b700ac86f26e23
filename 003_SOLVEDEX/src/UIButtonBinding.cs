/*
 * Rebinds one keyboard action for keyboard layout one or two. On submit, state becomes Listening.
 * The DelayedClickEvent override then turns off UI navigation, shows a "press any key" prompt and
 * runs ListenForKeyRoutine. That routine polls the Rewired keyboard each frame for up to five
 * unscaled seconds. A cancel key or a timeout ends in OnStopped, which restores the label from the
 * stored binding. Any other first key is written through KeyBindingEdit, and OnInputMapped then
 * refreshes labels. Every exit path turns navigation back on.
 */
using I2.Loc;
using Rewired;
using TMPro;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(UIButtonStyle))]
public class UIButtonBinding : UIButton
{
    // ================================= MEMBERS ================================= //

    public enum BindingState { Assigned, Missing, Listening };
    /// <summary>
    /// Picks which of the two KeyBindings sets in GameOptions this button reads and writes.
    /// </summary>
    public enum KeyboardMapType { KeyboardOne, KeyboardTwo };
    /// <summary>
    /// The listen window is counted with unscaled time, so it still expires when the game's time
    /// scale is zero.
    /// </summary>
    private static float maxListenDuration = 5f;

    public TextMeshProUGUI text;
    public string action;
    /// <summary>
    /// Forwarded with action to KeyBindingEdit on both read and write, so it selects which entry of
    /// the action is shown and replaced.
    /// </summary>
    public int axisContribution = 0;
    public bool doNotAllowSubmitKeybind = true;
    public KeyboardMapType keyboardMapType;
    public BindingState bindingState;
    public UIButtonStyle buttonStyle;
    public bool applyBindingImmediately;

    // ================================= LIFE CYCLE ================================= //

    protected override void Awake()
    {
        base.Awake();

        buttonStyle = GetComponent<UIButtonStyle>();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Re-read on every enable, so the label reflects bindings changed while the button was
        // hidden.
        if (Application.isPlaying)
        {
            SetTextToCurrentBinding();
        }
    }

    // ================================= ANIMATIONS ================================= //

    protected override IEnumerator DelayedClickEvent(BaseEventData eventData)
    {
        // Navigation stays off while listening, so keys pressed to bind don't move focus.
        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;

        // With no action there is nothing to bind, so navigation is restored here before leaving.
        if (string.IsNullOrEmpty(action))
        {
            UnityEngine.Debug.LogError(action + " input is not defined!");
            Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
            yield break;
        }

        text.text = LocalizationManager.GetTranslation("ui_binding_pressanykey");
        // Updates layout for the new prompt text before the effect is placed on this button's
        // rect.
        Canvas.ForceUpdateCanvases();
        Singleton<UIManager>.Instance.PlayButtonSubmitPFX(GetComponent<RectTransform>(), Singleton<ColorManager>.Instance.buttonDarkSelectedTextColor);
        bindingState = BindingState.Listening;

        if (buttonStyle != null)
        {
            buttonStyle.UpdateButtonColors();
            buttonStyle.Bounce();
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/on");
        }

        // Blocks until the listener ends. Each of its exits has already re-enabled navigation, so
        // the next line repeats that.
        yield return StartCoroutine(ListenForKeyRoutine());

        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
    }

    private IEnumerator ListenForKeyRoutine()
    {
        UnityEngine.Debug.Log("Listening for key down...");
        // This wait keeps the key press that opened the listener from being read as the new
        // binding.
        yield return new WaitForSecondsRealtime(0.1f);

        float timer = maxListenDuration;
        while (timer > 0)
        {
            // At 60 frames per second, roughly 300 frames pass before the timeout.
            timer -= UnityEngine.Time.unscaledDeltaTime;

            // The cancel check comes before the poll. Escape and Backspace, plus Return and Space
            // when doNotAllowSubmitKeybind is set, always cancel rather than bind.
            if (ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Escape) ||
                ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Backspace) ||
                (doNotAllowSubmitKeybind && (ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Return) || ReInput.controllers.Keyboard.GetKeyDown(UnityEngine.KeyCode.Space))))
            {
                UnityEngine.Debug.Log("User cancelled keyboard binding");
                yield return new WaitForSecondsRealtime(0.1f);
                OnStopped();
                yield break;
            }

            var poll = ReInput.controllers.Keyboard.PollForFirstKeyDown();
            if (poll.success)
            {
                BindNewKey(poll.keyboardKey);
                // A short pause before navigation returns keeps the bound key's own press from
                // also acting on the UI.
                yield return new WaitForSecondsRealtime(0.1f);
                OnInputMapped();
                yield break;
            }

            yield return null;
        }

        UnityEngine.Debug.Log("Keyboard mapping input listener timed out");
        OnStopped();
        yield break;
    }

    // ================================= KEY BINDING ================================= //

    private void BindNewKey(KeyCode keyCode)
    {
        KeyBindings bindingsOne = Singleton<SettingsManager>.Instance.GameOptions.keyboardOneBindings;
        KeyBindings bindingsTwo =Singleton<SettingsManager>.Instance.GameOptions.keyboardTwoBindings;
        // The target set follows keyboardMapType, and both sets are also handed over alongside it.
        KeyBindingEdit.BindNewKey((keyboardMapType == KeyboardMapType.KeyboardTwo ? bindingsTwo : bindingsOne), bindingsOne, bindingsTwo, action, axisContribution, keyCode);
    }

    public void SetTextToCurrentBinding()
    {
        KeyBindings bindings = Singleton<SettingsManager>.Instance.GameOptions.keyboardOneBindings;
        if (keyboardMapType == KeyboardMapType.KeyboardTwo)
        {
            bindings = Singleton<SettingsManager>.Instance.GameOptions.keyboardTwoBindings;
        }

        // KeyCode.None means no key is stored for this action and contribution, which shows as the
        // missing label.
        KeyCode keyBinding = KeyBindingEdit.ReadBinding(bindings, action, axisContribution);
        if (keyBinding == KeyCode.None)
        {
            text.text = LocalizationManager.GetTranslation("ui_binding_missing");
            bindingState = BindingState.Missing;
            return;
        }

        text.text = ControllerGlyphs.GetKeyboardKeyName(keyBinding);
        bindingState = BindingState.Assigned;
    }

    // ================================= CALLBACKS ================================= //

    public override void OnSubmit(BaseEventData eventData)
    {
        bindingState = BindingState.Listening;
        base.OnSubmit(eventData);
    }

    private void OnInputMapped()
    {
        // Otherwise the new key is only written into GameOptions here.
        if (applyBindingImmediately) 
        {
            Singleton<SettingsManager>.Instance.ApplyKeyBindings();
        }
        // Every binding label is refreshed, not only this one, since BindNewKey received both
        // sets. The `as` cast yields null when no options menu of that type is returned.
        UIMenuOptions options = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Options) as UIMenuOptions;
        if (options != null)
        {
            options.RefreshAllBindingButtonLabels();
        }

        if (buttonStyle != null)
        {
            buttonStyle.UpdateButtonColors();
            buttonStyle.Bounce();
            Canvas.ForceUpdateCanvases();
            Singleton<UIManager>.Instance.PlayButtonSubmitPFX(GetComponent<RectTransform>(), Singleton<ColorManager>.Instance.buttonSubmitColor);
        }
        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/on");
    }

    private void OnStopped()
    {
        // The prompt text replaced the label, so it and bindingState are rebuilt from the stored
        // binding.
        SetTextToCurrentBinding();
        if (buttonStyle != null)
        {
            buttonStyle.UpdateButtonColors();
            buttonStyle.Bounce();
        }
        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
        // The "off" sound marks a cancel or timeout, against the "on" sound for success.
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/off");
    }
}
