/*
 * Shows the input prompt for one Rewired action. A player with a valid joystick gets a controller
 * button sprite; on PC without one, a keyboard key image is shown with the key's name as text.
 * Init does all the work and must be called with the player. Start only swaps the key's text and
 * background colours when invertColours is set. Sprites come from ControllerGlyphs, looked up
 * first by the joystick's hardware guid and then through the joystick's first template.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Rewired;

public class ButtonPrompt : MonoBehaviour
{
    public string action; // This is the string that will be taken from rewired's input manager to check for the glyph to display
    public Image glyph; // The image that will display on the UI. This shows the PS4/XOne/Switch/Steam button glyph
    public GameObject key; // The keyboard key image that will display on the UI.
    public TextMeshProUGUI keyText; // The text on the key image
    public bool invertColours = false;
    public int axisContribution = 0; // The axis usage of the key-press. it is used by the menus to know if the user input is positive or negative ("UP" or "DOWN")

    private void Start()
    {
        if (invertColours)
        {
            // Swaps the two colours through a temporary. This needs keyText and a key with an
            // Image whenever invertColours is set.
            Color _temp = keyText.color;

            keyText.color = key.GetComponent<Image>().color;
            key.GetComponent<Image>().color = _temp;
        }
    }

    /// <summary>
    /// A non-null action argument overrides the serialized action field for this call only; the
    /// field itself is left unchanged.
    /// </summary>
    public virtual void Init(Rewired.Player rewiredPlayer, string action = null)
    {
        if (action == null) { action = this.action; }
        string _keyboardKeyText;

        if (Singleton<GameManager>.Instance.DoesPlayerHaveValidJoystick(rewiredPlayer))
        {            
            if (glyph.gameObject != gameObject)
            {
                glyph.gameObject.SetActive(true);
            }
            else
            {
                glyph.enabled = true;
            }

            if (key != null)
            {
                key.SetActive(false);
            }
            // Only the player's first joystick is consulted, here and in every lookup below.
            ActionElementMap actionElemMap = rewiredPlayer.controllers.maps.GetFirstElementMapWithAction(rewiredPlayer.controllers.Joysticks[0], action, true);
            if (actionElemMap != null)
            {
                Sprite _glyphGraphic = null;

                if (ControllerGlyphs.ContainsJoystick(rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid))
                {
                    _glyphGraphic = ControllerGlyphs.GetGlyphForJoystick(rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid, actionElemMap.elementIdentifierId);
                }
                else
                {
                    Debug.Log("Joystick hardware ID not found for " + rewiredPlayer.controllers.Joysticks[0].hardwareName + " with guid " + rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid.ToString());

                    // Fallback for hardware ControllerGlyphs does not know: the mapped element is
                    // translated to the first template's element, and the glyph is fetched by
                    // template guid and element id.
                    if (rewiredPlayer.controllers.Joysticks[0].templateCount != 0)
                    {
                        var template = rewiredPlayer.controllers.Joysticks[0].Templates[0];
                        List<ControllerTemplateElementTarget> _targets = new List<ControllerTemplateElementTarget>();
                        // With no template target the method returns early, so the glyph stays
                        // active showing its previous sprite.
                        if (template.GetElementTargets(actionElemMap, _targets) == 0) { return; }
                        var element = _targets[0];
                        _glyphGraphic = ControllerGlyphs.GetGlyphForTemplate(template.typeGuid, element.element.id);
                    }
                }

                // On a failed lookup the previous sprite stays visible and only an error is
                // logged.
                if (_glyphGraphic != null)
                {
                    glyph.sprite = _glyphGraphic;
                }
                else
                {
                    Debug.LogError("Gylph not found for " + rewiredPlayer.controllers.Joysticks[0].hardwareName);
                }
            }
            else
            {
                Debug.LogError(rewiredPlayer.controllers.Joysticks[0].hardwareName + " not recognised");
            }
        }
        else if (Singleton<SettingsManager>.Instance.currentPlatform != SettingsManager.Platform.PC)
        {
            Debug.LogWarning("Button prompt tried to display a keyboard glyph for a player with no controller on console platform!", gameObject);
            return;
        }
        else // display keyboard glyph
        {
            if (glyph != null)
            {
                // When the Image sits on this same object, only the component is disabled, because
                // deactivating the object would also disable this prompt.
                if (glyph.gameObject != gameObject) { glyph.gameObject.SetActive(false); }
                else { glyph.enabled = false; }
            }
            key.SetActive(true);

            _keyboardKeyText = string.Empty;

            // Example: axisContribution 0 shows the first keyboard key bound to the action. A
            // value of -1 instead picks the first key whose pole is Negative.
            if (axisContribution == 0) // It's a normal button to act as a button on-click
            {
                // Returns before any text is written, so the key is shown with whatever text it
                // had before.
                if (rewiredPlayer.controllers.maps.GetFirstElementMapWithAction(ControllerType.Keyboard, action, true) == null)
                {
                    return;
                }
                _keyboardKeyText = ControllerGlyphs.GetKeyboardKeyName(rewiredPlayer.controllers.maps.GetFirstElementMapWithAction(ControllerType.Keyboard, action, true).keyCode).ToUpper();
            }
            else // It's suppose to be an axis input
            {
                IEnumerable<ActionElementMap> axisKeys = rewiredPlayer.controllers.maps.ButtonMapsWithAction(ControllerType.Keyboard, action, true);

                // The first key whose pole matches the sign wins. If none matches, the text stays
                // empty.
                foreach(ActionElementMap item in axisKeys)
                {
                    if(axisContribution > 0 && item.axisContribution == Rewired.Pole.Positive)
                    {
                        _keyboardKeyText = ControllerGlyphs.GetKeyboardKeyName(item.keyCode).ToUpper();
                        break;
                    }
                    else if(axisContribution < 0 && item.axisContribution == Rewired.Pole.Negative)
                    {
                        _keyboardKeyText = ControllerGlyphs.GetKeyboardKeyName(item.keyCode).ToUpper();
                        break;
                    }
                }
            }

            RectTransform rectTransform = keyText.GetComponent<RectTransform>();

            keyText.text = _keyboardKeyText;
        }
    }
}
