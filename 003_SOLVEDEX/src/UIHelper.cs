/*
 * Shows helperTarget only while this selectable has UI focus, and records that state in isSelected
 * for subclasses.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class UIHelper : MonoBehaviour, ISelectHandler, IEventSystemHandler, IDeselectHandler
{
	/// <summary>
	/// Hides the helper at start so only a later selection reveals it; subclasses call this through
	/// base.Awake.
	/// </summary>
	protected virtual void Awake()
	{
		this.selectable = base.GetComponent<Selectable>();
		this.helperTarget.SetActive(false);
	}

	public virtual void OnSelect(BaseEventData eventData)
	{
		if (this.helperTarget == null)
		{
			return;
		}
		this.helperTarget.SetActive(true);
		this.isSelected = true;
	}

	public virtual void OnDeselect(BaseEventData eventData)
	{
		if (this.helperTarget == null)
		{
			return;
		}
		this.helperTarget.SetActive(false);
		this.isSelected = false;
	}

	protected Selectable selectable;

	protected bool isSelected;

	public GameObject helperTarget;
}
