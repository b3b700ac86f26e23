/*
 * Makes a logo image follow the button text color.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIButtonStyleSteam : UIButtonStyle, ISelectHandler, IDeselectHandler, ISubmitHandler
{
    public Image logo;

    public override void UpdateButtonColors()
    {
        base.UpdateButtonColors();
        logo.color = text.color;
    }
}
