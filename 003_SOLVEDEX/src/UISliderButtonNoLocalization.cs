/*
 * Replaces the slider's displayed text with an entry from a plain string array indexed by the
 * slider value, then refreshes the arrows, helper text and button colours.
 */
using UnityEngine;

// class needed for when using a localization resx with raw string language case ids
public class UISliderButtonNoLocalization : UISliderButton
{
    public string[] rawStringMap;

    protected override void UpdateVisuals()
    {
        if (text != null)
        {
            // Valid indices run from 0 to Length-1; with three entries, value 3 logs an error and
            // keeps the old text.
            if (this.value > rawStringMap.Length - 1 || this.value < 0)
            {
                Debug.LogError("Slider toggle is missing rawstring for value " + this.value);
            }
            else
            {
                text.text = rawStringMap[this.value];
            }
        }

        if (leftArrow != null)
        {
            leftArrow.SetEnabled(value > minValue);
        }

        if (rightArrow != null)
        {
            rightArrow.SetEnabled(value < maxValue);
        }

        if (helperText != null)
        {
            helperText.SetValue(this.value);
        }

        if (buttonStyle != null)
        {
            buttonStyle.UpdateButtonColors();
        }
    }
}
