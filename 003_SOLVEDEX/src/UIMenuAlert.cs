/*
 * Shows a timed toast when a controller connects or disconnects. Init fades the panel in, zooms
 * the UI, turns off navigation and records an unscaled timestamp. ControllerConnected and
 * ControllerDisconnected restyle the panel, cancel any fade-out and restart that timestamp. Update
 * fades the panel out shortly before alertDuration runs out and then closes it, turning navigation
 * back on.
 */
using DG.Tweening;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuAlert : UIMenuBase
{
	private CanvasGroup canvasGroup;

	private static float alertDuration = 2f;

	private static float fadeDuration = 0.4f;

	public Image background;

	public TMPro.TextMeshProUGUI header;

	public GameObject connectedGlyph;

	public GameObject disconnectedGylph;

	public LocalizedString connectedString;

	public LocalizedString disconnectedString;

	private float alertTimestamp;

	private bool isFadingOut;

	public Color disconnectedColor;

	public Color connectedColor;

	private void Awake()
	{
		this.canvasGroup = base.GetComponent<CanvasGroup>();
	}

	public override void Init()
	{
		// Any running fade is completed before alpha is reset to 0 and faded in again.
		this.canvasGroup.DOComplete(false);
		this.canvasGroup.alpha = 0f;
		this.canvasGroup.DOFade(1f, 0.15f);
		Singleton<UIManager>.Instance.ZoomFrom(1.111f, 0.15f);
		Singleton<Camera3D>.Instance.LerpFOVTo(17.5f, 0.15f);
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		this.alertTimestamp = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
		this.isFadingOut = false;
		this.UpdateMasterButtonPrompts();
	}

	public void ControllerConnected()
	{
		this.alertTimestamp = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
		this.CancelFadeOut();
		this.header.text = this.connectedString;
		this.background.color = this.connectedColor;
		this.connectedGlyph.SetActive(true);
		this.disconnectedGylph.SetActive(false);
		this.ShowMasterButtonPrompts();
	}

	public void ControllerDisconnected()
	{
		this.alertTimestamp = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
		this.CancelFadeOut();
		this.header.text = this.disconnectedString;
		this.background.color = this.disconnectedColor;
		this.connectedGlyph.SetActive(false);
		this.disconnectedGylph.SetActive(true);
		// With no joystick left, prompts are hidden except on Xbox.
		if (Rewired.ReInput.controllers.joystickCount == 0 && Singleton<SettingsManager>.Instance.currentPlatform != SettingsManager.Platform.Xbox)
		{
			this.HideMasterButtonPrompts();
		}
		else
		{
			this.ShowMasterButtonPrompts();
		}
	}

	private void Update()
	{
		if (NetMode.IsServer)
		{
			return;
		}
		// On Xbox with no joysticks, the alert never times out and stays up until a controller
		// connects.
		if (Rewired.ReInput.controllers.joystickCount == 0 && Singleton<SettingsManager>.Instance.currentPlatform == SettingsManager.Platform.Xbox)
		{
			return;
		}
		// Moving the reference time back by fadeDuration makes the 0.4 s fade start before the
		// close check below, which uses the full 2 s alertDuration.
		if (!this.isFadingOut && Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(this.alertTimestamp - UIMenuAlert.fadeDuration) >= UIMenuAlert.alertDuration)
		{
			this.isFadingOut = true;
			this.canvasGroup.DOFade(0f, UIMenuAlert.fadeDuration);
		}
		if (Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(this.alertTimestamp) >= UIMenuAlert.alertDuration)
		{
			// Navigation was turned off in Init and is turned back on before closing.
			Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
			this.UIResponse_Close();
		}
	}

	private void CancelFadeOut()
	{
		// If a fade is under way it is killed and alpha is set back to 1, so a fresh alert shows
		// at full opacity.
		if (this.isFadingOut)
		{
			this.isFadingOut = false;
			this.canvasGroup.DOKill(false);
			this.canvasGroup.alpha = 1f;
		}
	}

	private void ShowMasterButtonPrompts()
	{
		foreach (ButtonPrompt buttonPrompt in this.masterButtonPrompts)
		{
			buttonPrompt.gameObject.SetActive(true);
		}
	}

	private void HideMasterButtonPrompts()
	{
		foreach (ButtonPrompt buttonPrompt in this.masterButtonPrompts)
		{
			buttonPrompt.gameObject.SetActive(false);
		}
	}

	public override void Cleanup()
	{
	}
}
