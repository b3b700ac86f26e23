/*
 * Key-binding page of the options. On cancel it returns to the home page, plays the back sound and
 * applies the key bindings. Each Enable refreshes every binding button's label and colours.
 */
using UnityEngine;

public class UIOptionsModuleControls : UIOptionsModule
{
    private UIButtonBinding[] bindingButtons;

    private void Start()
    {
        // Found once, so binding buttons added after that never get their labels
        // refreshed.
        bindingButtons = GetComponentsInChildren<UIButtonBinding>();
    }

    public override void Enable()
    {
        base.Enable();

        // Enable can run before Start when it is the call that activates the object, so the
        // buttons are looked up here as well.
        if (bindingButtons == null)
        {
            bindingButtons = GetComponentsInChildren<UIButtonBinding>();
        }

        RefreshAllBindingButtonLabels();
    }

    private void Update()
    {
        if (Singleton<UIManager>.Instance.GetButtonDownFromEventSystem("UICancel"))
        {
            Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.03f);
            UIMenuOptions menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Options) as UIMenuOptions;
            if (menu)
            {
                menu.UIResponse_GoToOptionsModuleHome();
            }

            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/back");
            Singleton<SettingsManager>.Instance.ApplyKeyBindings();
        }
    }

    public void RefreshAllBindingButtonLabels()
    {
        for (int i = 0; i < bindingButtons.Length; i++)
        {
            bindingButtons[i].SetTextToCurrentBinding();
            // buttonStyle is optional; buttons without one keep their current colours.
            if (bindingButtons[i].buttonStyle != null)
            {
                bindingButtons[i].buttonStyle.UpdateButtonColors();
            }
            
        }
    }
}
