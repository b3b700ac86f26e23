/*
 * Base class for the menus UIManager handles. It finds a Wrapper child on Setup and restores
 * selection on Init and Resume, preferring the last selection over the initial one. It saves the
 * current selection on Suspend and clears it on Cleanup. Closing removes the menu as an overlay or
 * pops it from the menu stack.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class UIMenuBase : MonoBehaviour
{
	public enum MenuType
	{
		None,
		Main,
		Options,
		Lobby,
		MatchSettings,
		/// <summary>
		/// Explicit values skip 5 and 14: Pause is 6, Alert 13, Unlocked 15, Network 16. Inserting
		/// a member shifts the values of the members after it.
		/// </summary>
		Pause = 6,
		RoundTitles,
		RoundEnd,
		MatchEnd,
		Instructions,
		Credits,
		Splash,
		Alert,
		Unlocked = 15,
		Network
	}

	public UIMenuBase.MenuType MenuID;

	public GameObject initialSelection;

	public GameObject lastSelection;

	public ButtonPrompt[] masterButtonPrompts;

	protected RectTransform wrapper;

	private IEnumerator currentAnim;

	public virtual void Setup()
	{
		// This needs a child named Wrapper; if it is missing, Find gives null and GetComponent
		// throws.
		this.wrapper = base.transform.Find("Wrapper").GetComponent<RectTransform>();
	}

	public virtual void Init()
	{
		if (Singleton<UIManager>.Instance.eventSystem != null)
		{
			// The selection is cleared before the new one is set.
			Singleton<UIManager>.Instance.eventSystem.SetSelectedGameObject(null);
		}
		if (this.lastSelection != null)
		{
			Singleton<UIManager>.Instance.SetSelectedGameObject(this.lastSelection);
		}
		else if (this.initialSelection != null)
		{
			Singleton<UIManager>.Instance.SetSelectedGameObject(this.initialSelection);
		}
		this.UpdateMasterButtonPrompts();
	}

	public virtual void UpdateMasterButtonPrompts()
	{
		if (this.masterButtonPrompts == null)
		{
			return;
		}
		// Prompts are bound to the current master player; with none, they keep their old binding.
		Rewired.Player currentMasterPlayer = Singleton<UIManager>.Instance.GetCurrentMasterPlayer();
		if (currentMasterPlayer != null)
		{
			for (int i = 0; i < this.masterButtonPrompts.Length; i++)
			{
				this.masterButtonPrompts[i].Init(currentMasterPlayer, null);
			}
		}
	}

	protected virtual void ZoomInWrapper()
	{
		if (this.wrapper != null)
		{
			this.wrapper.localScale = Vector3.one;
			// From() animates from 0.9 up to the scale of 1 set just before.
			this.wrapper.DOScale(0.9f, 0.1f).From();
		}
	}

	public virtual void Suspend()
	{
		if (Singleton<UIManager>.Instance.eventSystem != null)
		{
			this.lastSelection = Singleton<UIManager>.Instance.eventSystem.currentSelectedGameObject;
		}
	}

	public virtual void Resume()
	{
		if (Singleton<UIManager>.Instance.eventSystem != null)
		{
			Singleton<UIManager>.Instance.eventSystem.SetSelectedGameObject(null);
		}
		if (this.lastSelection != null)
		{
			Singleton<UIManager>.Instance.SetSelectedGameObject(this.lastSelection);
		}
		else if (this.initialSelection != null)
		{
			Singleton<UIManager>.Instance.SetSelectedGameObject(this.initialSelection);
		}
	}

	public virtual void Cleanup()
	{
		Singleton<UIManager>.Instance.SetSelectedGameObject(null);
		// Clearing lastSelection makes the next Init start from initialSelection.
		this.lastSelection = null;
	}

	public virtual void QuitterLAffichage(bool definitivement)
	{
		// The argument is ignored; the menu object is only deactivated.
		base.gameObject.SetActive(false);
	}

	public virtual void RevenirALAffichage()
	{
		base.gameObject.SetActive(true);
	}

	public virtual void UIResponse_Close()
	{
		// A menu that is neither an overlay nor on the stack is left open.
		if (Singleton<UIManager>.Instance.IsOverlayMenu(this))
		{
			Singleton<UIManager>.Instance.RemoveOverlayMenu(this);
		}
		else if (Singleton<UIManager>.Instance.IsMenu(this))
		{
			Singleton<UIManager>.Instance.PopMenu(true);
		}
	}
}
