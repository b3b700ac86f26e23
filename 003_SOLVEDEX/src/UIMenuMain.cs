/*
 * Runs the main menu. Awake hides the credits button in demo mode, or the wishlist button and demo
 * title otherwise. Init shows each DLC title only if that pack is unlocked, and shows at most one
 * DLC announcement. When one is shown, it sends the right-side buttons' left navigation to it. It
 * then pops the delayed transforms in one after another, with navigation events off until the
 * final array entry's delay has passed. Resume restores the camera, post-processing and input
 * assignment without replaying the pop-in. The button handlers push other menus, open store pages
 * or save an announcement's dismissal.
 */
using System.Collections;
using DG.Tweening;
using BelveNix;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuMain : UIMenuBase
{
	public Animator whiteBordersAnim;

	public RectTransform[] delayedTransforms;

	public Selectable[] rightSideButtons;

	private IEnumerator introRoutine;

	public Selectable btnWishlist;

	public Selectable btnCredits;

	public GameObject demoTitle;

	public GameObject dlcOneTitle;

	public GameObject dlcTwoTitle;

	public GameObject dlcOneTitleJP;

	public GameObject dlcTwoTitleJP;

	public Selectable dlcOneAnnouncement;

	public Selectable dlcTwoAnnouncement;

	/// <summary>
	/// Seconds added between successive pop-ins. With the 0.3 s base in Init, three active
	/// transforms start at 0.3, 0.45 and 0.6 s.
	/// </summary>
	private static float delayDelta = 0.15f;

	private void Awake()
	{
		// Each hidden button is made non-interactable as well as deactivated, so it cannot be
		// selected.
		if (Singleton<SettingsManager>.Instance.demoMode)
		{
			btnCredits.interactable = false;
			btnCredits.gameObject.SetActive(value: false);
		}
		else
		{
			btnWishlist.interactable = false;
			btnWishlist.gameObject.SetActive(value: false);
			demoTitle.gameObject.SetActive(value: false);
		}
	}

	public override void Setup()
	{
		base.Setup();
	}

	public override void Resume()
	{
		// Repeats Init's input, camera and zoom steps, but unlike Init it also fires the "End"
		// trigger on the border animator.
		base.Resume();
		Singleton<UIManager>.Instance.AssignAllPlayersToEventSystem();
		Singleton<UIManager>.Instance.mainMenuBGCamera.enabled = true;
		Singleton<Camera3D>.Instance.SetMenuPostProcessing(enabled: true);
		ZoomInWrapper();
		if (whiteBordersAnim != null)
		{
			// Resetting first clears any pending trigger, so only one "End" is queued.
			whiteBordersAnim.ResetTrigger("End");
			whiteBordersAnim.SetTrigger("End");
		}
	}

	public override void Init()
	{
		base.Init();
		if (dlcOneTitle != null)
		{
			dlcOneTitle.gameObject.SetActive(Singleton<GameManager>.Instance.IsDLCUnlocked(DownloadableContentID.FreshFlavorsPack));
		}
		if (dlcOneTitleJP != null)
		{
			dlcOneTitleJP.gameObject.SetActive(Singleton<GameManager>.Instance.IsDLCUnlocked(DownloadableContentID.FreshFlavorsPack));
		}
		if (dlcTwoTitle != null)
		{
			dlcTwoTitle.gameObject.SetActive(Singleton<GameManager>.Instance.IsDLCUnlocked(DownloadableContentID.JustDessertsPack));
		}
		if (dlcTwoTitleJP != null)
		{
			dlcTwoTitleJP.gameObject.SetActive(Singleton<GameManager>.Instance.IsDLCUnlocked(DownloadableContentID.JustDessertsPack));
		}
		// Both announcements start hidden. If both packs qualify, the DLC two branch runs first
		// and the else-if keeps DLC one hidden.
		dlcOneAnnouncement.interactable = false;
		dlcOneAnnouncement.gameObject.SetActive(value: false);
		dlcTwoAnnouncement.interactable = false;
		dlcTwoAnnouncement.gameObject.SetActive(value: false);
		// Shown only when the pack is not unlocked, the announce flag in settings is on, and the
		// player has not dismissed it in saved options.
		if (!Singleton<GameManager>.Instance.IsDLCUnlocked(DownloadableContentID.JustDessertsPack) && Singleton<SettingsManager>.Instance.announceDLCTwo && !Singleton<SettingsManager>.Instance.GameOptions.hideDLCTwoAnnouncement)
		{
			Debug.Log("Show DLC two announcement");
			dlcTwoAnnouncement.interactable = true;
			dlcTwoAnnouncement.gameObject.SetActive(value: true);
			for (int j = 0; j < rightSideButtons.Length; j++)
			{
				// Navigation is a struct, so the code builds a whole new value and assigns it
				// back. Only selectOnLeft changes; the other copied fields keep their current
				// values.
				rightSideButtons[j].navigation = new Navigation
				{
					selectOnUp = rightSideButtons[j].navigation.selectOnUp,
					selectOnDown = rightSideButtons[j].navigation.selectOnDown,
					selectOnLeft = dlcTwoAnnouncement,
					selectOnRight = rightSideButtons[j].navigation.selectOnRight,
					mode = rightSideButtons[j].navigation.mode
				};
			}
		}
		else if (!Singleton<GameManager>.Instance.IsDLCUnlocked(DownloadableContentID.FreshFlavorsPack) && Singleton<SettingsManager>.Instance.announceDLCOne && !Singleton<SettingsManager>.Instance.GameOptions.hideDLCOneAnnouncement)
		{
			Debug.Log("Show DLC one announcement");
			dlcOneAnnouncement.interactable = true;
			dlcOneAnnouncement.gameObject.SetActive(value: true);
			for (int k = 0; k < rightSideButtons.Length; k++)
			{
				rightSideButtons[k].navigation = new Navigation
				{
					selectOnUp = rightSideButtons[k].navigation.selectOnUp,
					selectOnDown = rightSideButtons[k].navigation.selectOnDown,
					selectOnLeft = dlcOneAnnouncement,
					selectOnRight = rightSideButtons[k].navigation.selectOnRight,
					mode = rightSideButtons[k].navigation.mode
				};
			}
		}
		Singleton<UIManager>.Instance.AssignAllPlayersToEventSystem();
		Singleton<UIManager>.Instance.mainMenuBGCamera.enabled = true;
		if (delayedTransforms.Length != 0)
		{
			// Navigation input stays off while the buttons are still scaled to zero, so the
			// selection cannot move to something invisible.
			Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		}
		ZoomInWrapper();
		if (whiteBordersAnim != null)
		{
			whiteBordersAnim.ResetTrigger("End");
		}
		// Only active transforms advance the delay, so an inactive entry leaves no gap in the
		// sequence.
		float delay = 0.3f;
		for (int i = 0; i < delayedTransforms.Length; i++)
		{
			if (delayedTransforms[i].gameObject.activeInHierarchy)
			{
				// The re-enable flag depends only on the array index, so it is passed only to the
				// coroutine for the last entry, and only if that entry is active.
				StartCoroutine(ShowTransformAfterDelay(delayedTransforms[i], delay, i == delayedTransforms.Length - 1));
				delay += delayDelta;
			}
		}
	}

	/// <summary>
	/// DOComplete finishes any running tween first, so an earlier scale animation cannot fight this
	/// one. The wait is in real time, so Time.timeScale does not stretch it.
	/// </summary>
	private IEnumerator ShowTransformAfterDelay(RectTransform tf, float delay, bool enableNavigationEvents)
	{
		tf.DOComplete();
		tf.localScale = Vector3.zero;
		yield return new WaitForSecondsRealtime(delay);
		tf.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack);
		if (enableNavigationEvents)
		{
			Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
		}
	}

	public void UIResponse_Start()
	{
		// The lobby is pushed only if the menu registered as Lobby really is a UIMenuLobby. Its
		// players are reset after the push.
		if (Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) is UIMenuLobby lobbyMenu)
		{
			Singleton<UIManager>.Instance.PushMenu(lobbyMenu);
			lobbyMenu.ResetAllPlayers();
		}
	}

	public void UIResponse_Wishlist()
	{
		Singleton<UIManager>.Instance.ShowWishlistPrompt();
	}

	public void UIResponse_Options()
	{
		UIMenuBase menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Options);
		if (menu != null)
		{
			Singleton<UIManager>.Instance.PushMenu(menu);
		}
	}

	public void UIResponse_ChangeUser()
	{
		if (Singleton<CaldeVik.Common.PlatformTools.PlatformManager>.Instance != null)
		{
			Singleton<CaldeVik.Common.PlatformTools.PlatformManager>.Instance.ChangeMainUser();
		}
	}

	public void UIResponse_Credits()
	{
		UIMenuBase menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Credits);
		if (menu != null)
		{
			Singleton<UIManager>.Instance.PushMenu(menu);
		}
	}

	public void UIResponse_Quit()
	{
		SOLVEDEX.SolvedexSortieDuJeu.Quitter();
	}

	public void UIResponse_ShowDLCOne()
	{
		DownloadableContentID dlcID = DownloadableContentID.FreshFlavorsPack;
		// The store product id is the enum member's name, here "FreshFlavorsPack". Enum.GetName
		// returns null only for an undefined value.
		string productId = System.Enum.GetName(typeof(DownloadableContentID), dlcID);
		if (productId != null)
		{
			DlcPlatformManager.Instance.OpenInStore(productId);
		}
	}

	public void UIResponse_ShowDLCTwo()
	{
		DownloadableContentID dlcID = DownloadableContentID.JustDessertsPack;
		string productId = System.Enum.GetName(typeof(DownloadableContentID), dlcID);
		if (productId != null)
		{
			DlcPlatformManager.Instance.OpenInStore(productId);
		}
	}

	public void UIResponse_HideDLCOneAnnouncement()
	{
		// Selection moves to initialSelection before the announcement is deactivated, because the
		// announcement may be the selected object. The saved flag stops Init from showing it
		// again.
		Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
		Singleton<SettingsManager>.Instance.GameOptions.hideDLCOneAnnouncement = true;
		Singleton<SettingsManager>.Instance.SaveOptions(null);
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/restore_defaults");
		dlcOneAnnouncement.interactable = false;
		dlcOneAnnouncement.gameObject.SetActive(value: false);
	}

	public void UIResponse_HideDLCTwoAnnouncement()
	{
		Singleton<UIManager>.Instance.SetSelectedGameObject(initialSelection);
		Singleton<SettingsManager>.Instance.GameOptions.hideDLCTwoAnnouncement = true;
		Singleton<SettingsManager>.Instance.SaveOptions(null);
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/restore_defaults");
		dlcTwoAnnouncement.interactable = false;
		dlcTwoAnnouncement.gameObject.SetActive(value: false);
	}
}
