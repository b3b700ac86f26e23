/*
 * Gives a UI Selectable its selected, deselected and submitted look: it picks text and image
 * colors from ColorManager by the Style value, replays scale tweens built once in Awake, and
 * triggers camera shake, vibration and one-shot sounds through UIManager and AudioManager. The
 * event system calls OnSelect, OnDeselect and OnSubmit, which set isSelected or call Bounce, and
 * UpdateButtonColors reads isSelected and style to paint the button. When the submit tween
 * completes it calls UpdateButtonColors again, so the color Bounce sets lasts only as long as that
 * tween. Awake must run before OnEnable or any handler, because it fills selectable and creates
 * the tweens.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class UIButtonStyle : MonoBehaviour, ISelectHandler, IDeselectHandler, ISubmitHandler
{
	public enum Style
	{
		Light,
		Dark,
		Popup,
		LightBoolean,
		DarkBordered
	}

	protected Selectable selectable;

	public bool cameraShakeOnSelect = true;

	public bool cameraShakeOnSubmit = true;

	public TextMeshProUGUI text;

	private TextMeshProUGUI label;

	[SerializeField]
	public bool isSelected;

	private UnityEngine.UI.LayoutGroup layoutGroup;

	private int layoutGroupPadding;

	private Tweener onSelectTweenX;

	private Tweener onSelectTweenY;

	protected Tweener onSubmitTween;

	private Tweener shakeTween;

	/// <summary>
	/// Static, so one value serves every button, but timeOfLastShake is per instance: a button
	/// shaken at 1.0s and again at 1.3s skips the second shake, since 0.3 &lt; 0.5.
	/// </summary>
	private static float shakeCooldown = 0.5f;

	private float timeOfLastShake;

	public Style style;

	public bool animateOnEnable;

	public bool playPFXOnSubmit;

	public string submitSFXOverride = string.Empty;

	public virtual void Awake()
	{
		selectable = GetComponent<Selectable>();
		text = selectable.GetComponentInChildren<TextMeshProUGUI>();
		layoutGroup = GetComponent<UnityEngine.UI.LayoutGroup>();
		if (layoutGroup != null)
		{
			// Only the left padding is saved; UpdateButtonColors later writes this value to both
			// left and right when it restores padding.
			layoutGroupPadding = layoutGroup.padding.left;
		}
		isSelected = false;
		// From() tweens run from the given scale back to the current one; they are paused with
		// auto-kill off so that Goto(0, true) can replay them many times.
		onSelectTweenX = transform.DOScaleX(1.2f, 0.16f).From().SetEase(Ease.OutBack)
			.SetAutoKill(false)
			.Pause();
		onSelectTweenY = transform.DOScaleY(1.14f, 0.2f).From().SetEase(Ease.OutQuad)
			.SetAutoKill(false)
			.Pause();
		// The submit tween below takes its end scale from the current scale, so the scale is reset
		// first and the tween returns to 1 rather than to a value left by the select tweens.
		transform.localScale = Vector3.one;
		onSubmitTween = transform.DOScale(0.66f, 0.2f).From().SetEase(Ease.OutBack)
			.SetAutoKill(false)
			.OnComplete(OnSubmitTweenComplete)
			.Pause();
		transform.localScale = Vector3.one;
		// Only UISliderButton selectables have a label; for other selectables it stays null and
		// the label color steps are skipped.
		if(selectable as UISliderButton != null)
		{
			label = (selectable as UISliderButton).label;
		}
	}

	protected virtual void OnEnable()
	{
		// Ensure tweens completely reset visually when enabling
		if (isSelected)
		{
			// Passing null repaints colors without the select sound, because OnSelect plays it
			// only for a non-null eventData; it still vibrates and may shake the camera.
			this.OnSelect(null);
		}
		else
		{
			this.OnDeselect(null);
		}
		onSelectTweenX.Goto(0f);
		onSelectTweenY.Goto(0f);
		onSubmitTween.Goto(0f);
		// Goto(0f) leaves the From tweens at their starting scales, so the scale must be forced
		// back to one here.
		transform.localScale = Vector3.one;
		if (animateOnEnable)
		{
			transform.DOScale(Vector3.one * 0.5f, 0.2f).SetEase(Ease.OutBack).From();
		}
	}

	public virtual void OnSelect(BaseEventData eventData)
	{
		UIManager.Instance.VibrateMasterPlayer(0, 0.3f, 0.03f);
		this.isSelected = true;
		UpdateButtonColors();
		// Restarts both scale pops from their start values and plays them.
		onSelectTweenX.Goto(0f, true);
		onSelectTweenY.Goto(0f, true);
		if (cameraShakeOnSelect)
		{
			UIManager.Instance.CameraShake(new Vector2(0, 0.4f), 1, 0.1f);
		}
		if(label != null)
		{
			label.color = ColorManager.Instance.buttonLabelSelectedTextColor;
		}
		// The sound plays only when the user moved the selection and the call came from the event
		// system, not from OnEnable.
		if(UIManager.Instance.UserChangedSelection && eventData != null)
		{
			AudioManager.Instance.PlayOneShot("event:/ui/select");
		}
	}

	public virtual void OnDeselect(BaseEventData eventData)
	{
		this.isSelected = false;
		UpdateButtonColors();
		if (selectable != null)
		{
			selectable.DOComplete();
		}
		if(label != null)
		{
			label.color = ColorManager.Instance.buttonLabelTextColor;
		}
	}

	public virtual void UpdateButtonColors()
	{
		// Returns early in edit mode, before ColorManager exists, or when Awake found no text.
		if (selectable == null || text == null || !Application.isPlaying || !ColorManager.InstanceExists)
		{
			return;
		}
		if (isSelected)
		{
			switch(style)
			{
				case Style.Light:
				case Style.LightBoolean:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonNormalSelectedTextColor;
					}
					selectable.image.color = ColorManager.Instance.buttonNormalSelectedColor;
					if(layoutGroup != null)
					{
						layoutGroup.padding.left = this.layoutGroupPadding;
						layoutGroup.padding.right = this.layoutGroupPadding;
					}
					break;
				case Style.Dark:
				case Style.DarkBordered:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonDarkSelectedTextColor;
					}
					selectable.image.color = ColorManager.Instance.buttonDarkSelectedColor;
					break;
				// Popup buttons change only the text color; their image color is left as it is.
				case Style.Popup:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonPopupSelectedTextColor;
					}
					break;
			}
		}
		else
		{
			switch(style)
			{
				case Style.Light:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonNormalSelectedTextColor;
					}
					selectable.image.color = ColorManager.Instance.buttonNormalColor;
					break;
				case Style.Dark:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonDarkTextColor;
					}
					selectable.image.color = ColorManager.Instance.buttonDarkNormalColor;
					break;
				case Style.DarkBordered:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonDarkTextColor;
					}
					selectable.image.color = ColorManager.Instance.buttonDarkBorderedNormalColor;
					break;
				case Style.Popup:
					if (text != null)
					{
						text.color = ColorManager.Instance.buttonPopupNormalColor;
					}
					break;
				case Style.LightBoolean:
				{
					// A value of 1 or more counts as on and looks like an unselected Light button
					// with its padding restored. Otherwise, including for non-slider selectables,
					// the image becomes transparent and the padding is set to 0.
					if(selectable as UISliderButton != null && (selectable as UISliderButton).value >= 1)
					{
						if (text != null)
						{
							text.color = ColorManager.Instance.buttonNormalSelectedTextColor;
						}
						selectable.image.color = ColorManager.Instance.buttonNormalColor;
						if(layoutGroup != null)
						{
							layoutGroup.padding.left = this.layoutGroupPadding;
							layoutGroup.padding.right = this.layoutGroupPadding;
						}
					}
					else
					{
						if (text != null)
						{
							text.color = ColorManager.Instance.buttonPopupNormalColor;
						}
						selectable.image.color = ColorManager.Instance.buttonTransparentColor;
						if(layoutGroup != null)
						{
							layoutGroup.padding.left = 0;
							layoutGroup.padding.right = 0;
						}
					}
					break;
				}
			}
		}
	}

	public void OnValueChanged(bool forceBounce = false)
	{
		if(cameraShakeOnSubmit)
		{
			UIManager.Instance.CameraShake(new Vector2(0.4f, 0), 5, 0.15f);
		}
		// Fader and no-localization slider variants bounce only when forceBounce is set.
		if(forceBounce || ((selectable as UISliderButtonFader == null) && (selectable as UISliderButtonNoLocalization == null)))
		{
			Bounce();
		}
	}

	public void Shake()
	{
		if(TimeKeeper.Instance.TimeSinceUnscaled(timeOfLastShake) >= UIButtonStyle.shakeCooldown)
		{
			AudioManager.Instance.PlayOneShot("event:/ui/shake");
			// Finishes any running transform tweens and resets the scale before punching the
			// position 15 units left, so an interrupted scale tween cannot leave the button at the
			// wrong size.
			transform.DOComplete();
			transform.localScale = Vector3.one;
			transform.DOPunchPosition(new Vector3(-15, 0, 0), 0.4f, 15, 1);
			this.timeOfLastShake = TimeKeeper.Instance.CurrentTimeUnscaled;
		}	
	}

	public void OnSubmit(BaseEventData eventData)
	{
		// Slider buttons with allowOnSubmit off ignore submit completely: no effects and no shake.
		if (selectable == null || (selectable as UISliderButton != null && !(selectable as UISliderButton).allowOnSubmit))
		{
			return;
		}
		if(selectable.interactable)
		{
			if(cameraShakeOnSubmit)
			{
				UIManager.Instance.CameraShake(new Vector2(0.3f, 0.6f), 10, 0.25f);
			}
			
			Bounce();

			if(this.playPFXOnSubmit)
			{
				UIManager.Instance.PlayButtonSubmitPFX(this.GetComponent<RectTransform>(), ColorManager.Instance.buttonSubmitColor);
			}

			// Sound choice: sliders play the slider sound, UIButtonBinding selectables play none
			// here, and every other button plays submitSFXOverride or, when that is empty, the
			// default submit sound.
			if(selectable as UISliderButton != null)
			{
				AudioManager.Instance.PlayOneShot("event:/ui/slider");
			}
			else if(selectable as UIButtonBinding == null)
			{
				if(string.IsNullOrEmpty(submitSFXOverride))
				{
					AudioManager.Instance.PlayOneShot("event:/ui/submit");
				}
				else
				{
					AudioManager.Instance.PlayOneShot(submitSFXOverride);
				}
			}
		}
		else
		{
			// Submitting a non-interactable button gives a rate-limited shake instead.
			Shake();
		}
	}

	public virtual void Bounce()
	{
		// Completing the other transform tweens first lets the submit tween replay cleanly from
		// 0.66 scale. The submit color set below stays until OnSubmitTweenComplete repaints the
		// button.
		transform.DOComplete();
		onSubmitTween.Goto(0, true);
		if(selectable.image != null)
		{
			if(style == Style.Dark)
			{
				selectable.image.color = ColorManager.Instance.buttonDarkSubmitColor;
			}
			else if(style == Style.DarkBordered)
			{
				selectable.image.color = ColorManager.Instance.buttonDarkBorderedSubmitColor;
			}
			else
			{
				selectable.image.color = ColorManager.Instance.buttonSubmitColor;
			}
			UIManager.Instance.VibrateMasterPlayer(1, 1.0f, 0.03f);
		}
	}

	private void OnSubmitTweenComplete()
	{
		// Restore button color.
		UpdateButtonColors();
	}
}
