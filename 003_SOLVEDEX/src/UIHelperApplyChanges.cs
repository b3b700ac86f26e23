/*
 * Confirms pending setting changes. On a UISliderButton, helperTarget shows only while the slider
 * value differs from the baseline taken at selection or last submit. Without a slider, it simply
 * shows on focus.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIHelperApplyChanges : UIHelper, ISubmitHandler, IEventSystemHandler
{
	protected override void Awake()
	{
		base.Awake();
		this.sliderButton = base.GetComponent<UISliderButton>();
	}

	/// <summary>
	/// Snapshots the slider value as the baseline and listens for changes only while selected;
	/// OnDeselect removes the listener again.
	/// </summary>
	public override void OnSelect(BaseEventData eventData)
	{
		if (this.helperTarget == null)
		{
			return;
		}
		if (this.sliderButton != null)
		{
			this.initialValue = this.sliderButton.value;
			this.helperTarget.SetActive(false);
			this.sliderButton.OnValueChanged.AddListener(new UnityAction<int>(this.OnValueChanged));
		}
		else
		{
			this.helperTarget.SetActive(true);
		}
		this.isSelected = true;
	}

	public override void OnDeselect(BaseEventData eventData)
	{
		base.OnDeselect(eventData);
		if (this.sliderButton != null)
		{
			this.sliderButton.OnValueChanged.RemoveListener(new UnityAction<int>(this.OnValueChanged));
		}
	}

	/// <summary>
	/// Submitting accepts the current value as the new baseline and hides the prompt.
	/// </summary>
	public void OnSubmit(BaseEventData eventData)
	{
		if (this.sliderButton != null)
		{
			this.initialValue = this.sliderButton.value;
			this.helperTarget.SetActive(false);
		}
	}

	/// <summary>
	/// Example: with a baseline of 2, moving to 3 shows the prompt and moving back to 2 hides it.
	/// </summary>
	private void OnValueChanged(int newValue)
	{
		if (newValue == this.initialValue)
		{
			this.helperTarget.SetActive(false);
			return;
		}
		this.helperTarget.SetActive(true);
	}

	private UISliderButton sliderButton;

	private int initialValue;
}
