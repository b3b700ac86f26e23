/*
 * Shows a slider's option names from a raw string map through its base class, and also rewrites
 * one linked I2 Localize label so that label's term appears in the language the current slider
 * value points at. SetValue drives the refresh, so each value change also updates the label.
 */
using I2.Loc;
using UnityEngine;

// class needed for skipping raw string checks when setting same resx slider as other games
public class UISliderButtonLanguage : UISliderButtonNoLocalization
{
    public Localize localizeTarget;

    private TMPro.TextMeshProUGUI localizeTargetText;


    public override void SetValue(int input, bool sendCallback = true)
    {
        base.SetValue(input, sendCallback);
        TranslateLocalizeTarget();
    }

    public void TranslateLocalizeTarget()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        if (localizeTarget != null && localizeTargetText == null)
        {
            localizeTargetText = localizeTarget.GetComponent<TMPro.TextMeshProUGUI>();
        }

        if (localizeTarget != null && localizeTargetText != null)
        {
            // Maps the slider index to a language string; an empty result leaves the label text as
            // it was.
            var localizationTag = Singleton<SettingsManager>.Instance.GetLanguageString(this.value);
            if (!string.IsNullOrEmpty(localizationTag))
            {
                localizeTargetText.text = LocalizationManager.GetTranslation(localizeTarget.Term, true, 0, true, false, null, localizationTag, true);
            }
        }
    }
}
