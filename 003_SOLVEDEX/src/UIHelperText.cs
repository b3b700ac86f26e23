/*
 * Extends the focus helper with a localized description. The description is picked by the current
 * value of the UISliderButton on this object. The helper is hidden when the chosen entry is empty.
 */
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class UIHelperText : UIHelper
{
	protected override void Awake()
	{
		base.Awake();
		this.helperText = this.helperTarget.GetComponent<TextMeshProUGUI>();
	}

	/// <summary>
	/// Returns early unless at least two strings exist and the slider value is a valid index; for
	/// example, value 3 with three strings is skipped.
	/// </summary>
	public void SetValue(int value)
	{
		if (this.strings.Length <= 1 || this.helperTarget == null || this.helperText == null)
		{
			return;
		}
		UISliderButton uisliderButton = this.selectable as UISliderButton;
		if (uisliderButton == null || uisliderButton.value < 0 || uisliderButton.value >= this.strings.Length)
		{
			return;
		}
		this.helperText.text = this.strings[uisliderButton.value];
		if (string.IsNullOrEmpty(this.strings[uisliderButton.value]))
		{
			this.helperTarget.SetActive(false);
			return;
		}
		// Re-shows the helper only while focused, so changes on an unfocused control keep it
		// hidden.
		if (this.isSelected && !this.helperTarget.activeSelf)
		{
			this.helperTarget.SetActive(true);
		}
		this.helperText.text = this.strings[uisliderButton.value];
	}

	private TextMeshProUGUI helperText;

	public LocalizedString[] strings;
}
