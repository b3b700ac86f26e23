/*
 * Recolours the helperTarget image between ColorManager's normal and selected button colours as
 * this selectable gains and loses focus.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class UIHelperIllustration : MonoBehaviour, ISelectHandler, IEventSystemHandler, IDeselectHandler
{
	/// <summary>
	/// Starts in the unselected colour so the image matches the state before any select event
	/// arrives.
	/// </summary>
	private void Awake()
	{
		this.selectable = base.GetComponent<Selectable>();
		this.helperTarget.color = Singleton<ColorManager>.Instance.buttonNormalColor;
	}

	public void OnSelect(BaseEventData eventData)
	{
		if (this.helperTarget == null)
		{
			return;
		}
		this.helperTarget.color = Singleton<ColorManager>.Instance.buttonNormalSelectedColor;
		this.isSelected = true;
	}

	public void OnDeselect(BaseEventData eventData)
	{
		if (this.helperTarget == null)
		{
			return;
		}
		this.helperTarget.color = Singleton<ColorManager>.Instance.buttonNormalColor;
		this.isSelected = false;
	}

	private Selectable selectable;

	private bool isSelected;

	public Image helperTarget;
}
