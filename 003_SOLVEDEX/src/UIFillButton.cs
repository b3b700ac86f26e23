/*
 * Shows a charge-up prompt whose fill follows a fraction passed in repeatedly through SetFill.
 * That fraction drives each assigned image's fill amount and colour, an FMOD charge loop, and a
 * small scale punch when filling begins. InitButtonPrompt picks which image pair is visible: the
 * gamepad pair or the keyboard pair. Flash plays a completion burst. The cached start scale, the
 * previous fill and the loop handle are shared state across these calls.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class UIFillButton : MonoBehaviour
{
	/// <summary>
	/// Caches the authored scale so OnEnable and SetFill can snap back to it after a scale punch is
	/// cut short.
	/// </summary>
	public void Awake()
	{
		this.initScale = base.transform.localScale;
	}

	private void OnEnable()
	{
		base.transform.localScale = this.initScale;
	}

	/// <summary>
	/// With a valid joystick the button pair is shown and the key pair hidden, otherwise the
	/// reverse; both branches reset the key colours to emptyColor. Nothing happens when
	/// buttonPrompt is unassigned.
	/// </summary>
	public void InitButtonPrompt(Rewired.Player rewiredPlayer, string action = null)
	{
		if (this.buttonPrompt != null)
		{
			this.buttonPrompt.Init(rewiredPlayer, action);
			if (Singleton<GameManager>.Instance.DoesPlayerHaveValidJoystick(rewiredPlayer))
			{
				this.fillButton.gameObject.SetActive(true);
				this.borderButton.gameObject.SetActive(true);
				this.fillKey.gameObject.SetActive(false);
				this.borderKey.gameObject.SetActive(false);
				this.fillKey.color = this.emptyColor;
				this.borderKey.color = this.emptyColor;
				return;
			}
			this.fillButton.gameObject.SetActive(false);
			this.borderButton.gameObject.SetActive(false);
			this.fillKey.gameObject.SetActive(true);
			this.borderKey.gameObject.SetActive(true);
			this.fillKey.color = this.emptyColor;
			this.borderKey.color = this.emptyColor;
		}
	}

	/// <summary>
	/// Treats amt as a fraction from 0 to 1; for example 0.5 sets half the fill and a colour
	/// halfway between emptyColor and fillColor.
	/// </summary>
	public void SetFill(float amt)
	{
		// The loop is created only on the step from empty to non-empty, tracked by prevAmt, so
		// rising calls reuse one instance.
		if (this.prevAmt == 0f && amt > 0f)
		{
			this.fillSFXEvent = Singleton<AudioManager>.Instance.CreateLoop("event:/ui/charge_up", null);
			if (this.fillSFXEvent.isValid())
			{
				this.fillSFXEvent.start();
			}
		}
		Singleton<AudioManager>.Instance.SetEventInstanceParameter(this.fillSFXEvent, "retrieveCharge", amt);
		// Either end stops the loop with fade-out and releases it; a jump from 0 straight to 1
		// creates and ends it in one call.
		if (amt == 0f || amt == 1f)
		{
			if (this.fillSFXEvent.isValid())
			{
				this.fillSFXEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				this.fillSFXEvent.release();
			}
		}
		if (this.fillButton != null)
		{
			// Punches only when this image was empty; completing running tweens and restoring
			// initScale first keeps repeated punches from drifting the scale.
			if (this.fillButton.fillAmount == 0f && amt > 0f)
			{
				base.transform.DOComplete(false);
				base.transform.localScale = this.initScale;
				base.transform.DOPunchScale(Vector3.one * -0.05f, 0.2f, 2, 0f);
			}
			this.fillButton.fillAmount = amt;
			this.fillButton.color = Color.Lerp(this.emptyColor, this.fillColor, amt);
			if (amt > 0f)
			{
				this.borderButton.color = this.fillColor;
			}
			else
			{
				this.borderButton.color = this.emptyColor;
				if (this.fillSFXEvent.isValid())
				{
					this.fillSFXEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
				}
			}
		}
		if (this.fillKey != null)
		{
			if (this.fillKey.fillAmount == 0f && amt > 0f)
			{
				base.transform.DOComplete(false);
				base.transform.localScale = this.initScale;
				base.transform.DOPunchScale(Vector3.one * -0.05f, 0.2f, 2, 0f);
			}
			this.fillKey.fillAmount = amt;
			this.fillKey.color = Color.Lerp(this.emptyColor, this.fillColor, amt);
			if (amt > 0f)
			{
				this.borderKey.color = this.fillColor;
			}
			else
			{
				this.borderKey.color = this.emptyColor;
			}
		}
		// Stored last so the next call can detect the empty-to-filling edge.
		this.prevAmt = amt;
	}

	/// <summary>
	/// From makes each colour tween start at flashColor and ease back to the current colour over
	/// 0.25 seconds. Each image pair is handled only when both its images are assigned.
	/// </summary>
	public void Flash()
	{
		if (this.fillKey != null && this.borderKey != null)
		{
			this.fillKey.transform.DOComplete(false);
			this.fillKey.DOColor(this.flashColor, 0.25f).SetEase(Ease.InQuad).From(false);
			this.borderKey.DOColor(this.flashColor, 0.25f).SetEase(Ease.InQuad).From(false);
			this.fillKey.transform.localScale = Vector3.one;
			this.fillKey.transform.DOPunchScale(Vector3.one * 0.2f, 0.25f, 2, 0f);
		}
		if (this.fillButton != null && this.borderButton != null)
		{
			this.fillButton.transform.DOComplete(false);
			this.fillButton.DOColor(this.flashColor, 0.25f).SetEase(Ease.InQuad).From(false);
			this.borderButton.DOColor(this.flashColor, 0.25f).SetEase(Ease.InQuad).From(false);
			this.fillButton.transform.localScale = Vector3.one;
			this.fillButton.transform.DOPunchScale(Vector3.one * 0.2f, 0.25f, 2, 0f);
		}
		if (this.fillPFX != null)
		{
			this.fillPFX.Play();
		}
		if (!string.IsNullOrEmpty(this.onFlashSFX))
		{
			Singleton<AudioManager>.Instance.PlayOneShot(this.onFlashSFX);
		}
	}

	/// <summary>
	/// Stops a still-running charge loop through the AudioManager when the prompt is disabled
	/// mid-charge.
	/// </summary>
	private void OnDisable()
	{
		if (this.fillSFXEvent.isValid())
		{
			Singleton<AudioManager>.Instance.StopLooping(this.fillSFXEvent, true);
		}
	}

	public Image fillButton;

	public Image fillKey;

	public Image borderButton;

	public Image borderKey;

	public ButtonPrompt buttonPrompt;

	public Color emptyColor;

	public Color fillColor;

	public Color flashColor;

	public ParticleSystem fillPFX;

	public string onFlashSFX = string.Empty;

	private float prevAmt;

	private Vector3 initScale;

	private FMOD.Studio.EventInstance fillSFXEvent;
}
