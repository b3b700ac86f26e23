/*
 * Builds the online menu at runtime out of the main menu's own UI. Install checks its
 * prerequisites and creates a hidden, full-screen canvas object under shakeRoot that copies the
 * main canvas settings. UIMenuNetwork then builds its content from the main menu's
 * initial-selection button, and the manager registers it. InjectMainEntry then clones that button
 * into the main menu as an entry that pushes the new menu, and the runtime controller is attached
 * last. CreateRect, Stretch and DisableLocalization are small helpers that are also reachable from
 * elsewhere in the assembly.
 */
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Injects the native creation/join menu into the existing menu system.</summary>
public static class NetworkRuntimeMenus
{
    public static void Install(UIManager manager)
    {
        // An existing Network menu makes repeated calls return early without building a second
        // copy.
        if (manager == null || !NetMode.NetworkMenuEnabled || manager.HasMenu(UIMenuBase.MenuType.Network)) return;

        UIMenuMain main = manager.GetMenu(UIMenuBase.MenuType.Main) as UIMenuMain;
        GameObject template = main == null ? null : main.initialSelection;
        // The template needs a parent, a UIButton and a TextMeshProUGUI label, because
        // InjectMainEntry inserts the clone beside it and writes to both.
        if (main == null || manager.shakeRoot == null || template == null || template.transform.parent == null
            || template.GetComponent<UIButton>() == null || template.GetComponentInChildren<TextMeshProUGUI>(true) == null)
        {
            Debug.LogError("[SOLVEDEXNet] NETWORK_MENU_INSTALL_FAIL reason=missing-ui-template", manager);
            return;
        }

        if (!UIMenuNetwork.CatalogueDeCastInstalle())
        {
            Debug.LogWarning("[SOLVEDEXNet] NETWORK_MENU_INSTALL_SKIPPED reason=cast-catalogue-absent"
                + " consequence=no-network-menu-this-session cause=no-content-release-mounted", manager);
            return;
        }

        GameObject go = new GameObject("MenuNetwork", typeof(RectTransform)) { layer = main.gameObject.layer };
        // Created inactive so the components added below are configured, with MenuID set and Build
        // run, before the object is ever enabled.
        go.SetActive(false);
        RectTransform root = (RectTransform)go.transform;
        // Passing false keeps local values, and Stretch then makes the root fill shakeRoot.
        root.SetParent(manager.shakeRoot, false);
        Stretch(root);

        Canvas sourceCanvas = main.GetComponent<Canvas>();
        Canvas canvas = go.AddComponent<Canvas>();
        // Copying render mode, camera, sorting layer and order makes the new menu draw in the same
        // space and order as the main menu; without a source canvas, defaults stay.
        if (sourceCanvas != null)
        {
            canvas.renderMode = sourceCanvas.renderMode;
            canvas.worldCamera = sourceCanvas.worldCamera;
            canvas.planeDistance = sourceCanvas.planeDistance;
            canvas.pixelPerfect = sourceCanvas.pixelPerfect;
            canvas.additionalShaderChannels = sourceCanvas.additionalShaderChannels;
            canvas.sortingLayerID = sourceCanvas.sortingLayerID;
            canvas.sortingOrder = sourceCanvas.sortingOrder;
        }
        // Without a GraphicRaycaster the canvas would receive no pointer input.
        go.AddComponent<GraphicRaycaster>();
        RectTransform wrappers = CreateRect("Wrapper", root);
        Stretch(wrappers);
        UIMenuNetwork menu = go.AddComponent<UIMenuNetwork>();
        menu.MenuID = UIMenuBase.MenuType.Network;
        menu.Build(template, wrappers);
        manager.RegisterRuntimeMenu(menu);

        InjectMainEntry(manager, main, menu, template);
        NetworkMenuRuntimeController.Attach(manager, menu);
    }

    private static void InjectMainEntry(UIManager manager, UIMenuMain main, UIMenuNetwork networkMenu, GameObject buttonTemplate)
    {
        // Placed directly after the template in sibling order, so a layout group puts it right
        // below.
        GameObject buttonObject = Object.Instantiate(buttonTemplate, buttonTemplate.transform.parent, false);
        buttonObject.name = "BTN_Network";
        buttonObject.transform.SetSiblingIndex(buttonTemplate.transform.GetSiblingIndex() + 1);
        // Localize components copied from the template are turned off so they cannot replace the
        // fixed label set next.
        DisableLocalization(buttonObject);

        UIButton source = buttonTemplate.GetComponent<UIButton>();
        UIButton networkButton = buttonObject.GetComponent<UIButton>();
        buttonObject.GetComponentInChildren<TextMeshProUGUI>(true).text = "Partie en ligne";
        // A fresh event drops the listeners copied over from the template, so the clone does only
        // one thing: push the network menu.
        networkButton.onClick = new Button.ButtonClickedEvent();
        networkButton.onClick.AddListener(() => manager.PushMenu(networkMenu, true));

        // Splices the clone into vertical navigation: with A above B, A down goes to N, N goes up
        // to A and down to B, and B up goes to N. If A had nothing below, N's down wraps back to
        // A.
        Selectable previousDown = source.navigation.selectOnDown;
        Navigation sourceNavigation = source.navigation;
        sourceNavigation.mode = Navigation.Mode.Explicit;
        sourceNavigation.selectOnDown = networkButton;
        source.navigation = sourceNavigation;
        // Starting from the template's navigation gives the clone Explicit mode and the same left
        // and right targets.
        Navigation networkNavigation = sourceNavigation;
        networkNavigation.selectOnUp = source;
        networkNavigation.selectOnDown = previousDown == null ? (Selectable)source : previousDown;
        networkButton.navigation = networkNavigation;
        if (previousDown != null)
        {
            Navigation previousNavigation = previousDown.navigation;
            previousNavigation.mode = Navigation.Mode.Explicit;
            // An up link pointing elsewhere is kept, so only a link back to the template or an
            // empty one is redirected.
            if (previousNavigation.selectOnUp == source || previousNavigation.selectOnUp == null) previousNavigation.selectOnUp = networkButton;
            previousDown.navigation = previousNavigation;
        }

        // Arrays cannot grow, so a copy one longer is made with the new button last; a null list
        // becomes a one-element array.
        RectTransform[] transforms = main.delayedTransforms ?? new RectTransform[0];
        RectTransform[] expanded = new RectTransform[transforms.Length + 1];
        System.Array.Copy(transforms, expanded, transforms.Length);
        expanded[expanded.Length - 1] = buttonObject.GetComponent<RectTransform>();
        main.delayedTransforms = expanded;
    }

    internal static RectTransform CreateRect(string name, Transform parent)
    {
        // Takes the parent's layer so camera culling treats the new object like its parent.
        GameObject go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        RectTransform rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    internal static void DisableLocalization(GameObject root)
    {
        MonoBehaviour[] components = root.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < components.Length; i++)
        {
            // Matched by full type name and run over inactive children too, so every such
            // component under the root is disabled.
            if (components[i] != null && components[i].GetType().FullName == "I2.Loc.Localize")
                components[i].enabled = false;
        }
    }
}
