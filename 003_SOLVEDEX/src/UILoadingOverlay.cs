/*
 * Plays a circular wipe overlay. TransitionIn runs as a coroutine that grows a circle from zero
 * scale, starting at a button's position when one is given. It can optionally fly that button's
 * label upward while fading it, and then shows a spinner at the same point. Reset and Close hide
 * the canvas and spinner. Start resets first and caches the text's RectTransform, which the label
 * animation needs.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;

public class UILoadingOverlay : MonoBehaviour
{
	private void Start()
	{
		this.Reset();
		if (this.text != null)
		{
			this.textRT = this.text.GetComponent<RectTransform>();
		}
	}

	public void Reset()
	{
		this.canvas.enabled = false;
		this.spinner.SetActive(false);
	}

	public IEnumerator TransitionIn(UIButton button = null, bool textTransition = false)
	{
		if (this.text != null)
		{
			this.text.gameObject.SetActive(false);
		}
		this.spinner.SetActive(false);
		this.canvas.enabled = true;
		// Diameter is 1.75 times the canvas width; for example, 1920 gives 3360, then the circle
		// scales from zero to one over wipeInDuration.
		float circleSize = this.canvasRT.rect.width * 1.75f;
		Vector2 anchoredPosition = this.canvasRT.rect.max * 0.5f;
		if (button != null)
		{
			// Maps the button's world position through the UI camera to screen space and then into
			// canvas-local space; the spinner later uses this point.
			RectTransformUtility.ScreenPointToLocalPointInRectangle(this.canvasRT, RectTransformUtility.WorldToScreenPoint(Singleton<Camera3D>.Instance.uiCamera, button.transform.position), Singleton<Camera3D>.Instance.uiCamera, out anchoredPosition);
			this.circleRT.anchoredPosition = anchoredPosition;
			if (textTransition && this.text != null && this.textRT != null)
			{
				// Copies the label from the button's UIButtonStyle, so that component must be on
				// the button.
				this.text.text = button.GetComponent<UIButtonStyle>().text.text;
				this.text.gameObject.SetActive(true);
			}
		}
		this.circleRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, circleSize);
		this.circleRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, circleSize);
		this.circleRT.localScale = Vector3.zero;
		if (textTransition && this.textRT != null)
		{
			this.textRT.localScale = Vector3.one;
			this.textRT.DOScale(3f, this.wipeInDuration).SetEase(this.progressCurve);
			this.textRT.anchoredPosition = anchoredPosition;
			// The label rises to half the canvas rect's top while growing to three times its size,
			// and fades over twice the wipe duration.
			this.textRT.DOLocalMoveY(this.canvasRT.rect.max.y * 0.5f, this.wipeInDuration, false).SetEase(this.progressCurve);
			this.text.color = Color.white;
			this.text.DOFade(0f, this.wipeInDuration * 2f).SetEase(Ease.OutExpo);
		}
		Tween tween = this.circleRT.DOScale(1f, this.wipeInDuration).SetEase(this.progressCurve);
		// Waits only for the circle, so the label fade may still be running when the spinner
		// appears.
		yield return tween.WaitForCompletion();
		this.spinner.SetActive(true);
		this.spinner.GetComponent<RectTransform>().anchoredPosition = anchoredPosition;
		yield break;
	}

	public void Close()
	{
		this.Reset();
	}

	public Canvas canvas;

	public RectTransform canvasRT;

	public RectTransform circleRT;

	public AnimationCurve progressCurve;

	public float wipeInDuration;

	public GameObject spinner;

	private RectTransform textRT;

	public TextMeshProUGUI text;
}
