/*
 * Runs the title screen: on each Init it pops the logo in, triggers the camera and logo animators,
 * and plays an intro coroutine that fades in the button prompt. Any controller button then hands
 * the event system to the pressing player and starts the begin response. The begin response plays
 * a sound, blocks further input, and after 0.2s of unscaled time pushes the main menu. Setup loads
 * unlocked items, whose callback grants base and DLC cosmetics and saves them.
 */
using System.Collections;
using DG.Tweening;
using FMOD.Studio;
using Rewired;
using UnityEngine;

public class UIMenuSplash : UIMenuBase
{
	public RectTransform logo;

	public RectTransform buttonPrompt;

	private CanvasGroup buttonPromptCanvasGroup;

	public Animator splashCameraAnimator;

	public Animator logoAnimator;

	[SerializeField]
	private bool allowInput = true;

	private IEnumerator introRoutine;

	private FMOD.Studio.EventInstance logoRiserInstance;

	private static float submitDelay = 0.2f;

	private Tweener onSubmitTween;

	private void Awake()
	{
		// Built once, paused and kept alive so it can be rewound with Goto; From makes it grow the
		// prompt from 0.66 scale to its current size.
		onSubmitTween = buttonPrompt.DOScale(0.66f, 0.2f).From().SetEase(Ease.OutBack)
			.SetAutoKill(false)
			.Pause();
		buttonPromptCanvasGroup = buttonPrompt.GetComponent<CanvasGroup>();
	}

	private void Update()
	{
		if (ReInput.controllers.GetAnyButtonDown())
		{
			// Runs before the begin response, so the player who pressed first is the one who
			// drives the event system in the next menu.
			Singleton<UIManager>.Instance.eventSystemPlayerSwapper.SwapFirstPlayerPressingAnyButtonToEventSystem();
			UIResponse_Begin();
		}
	}

	public override void Setup()
	{
		Singleton<SettingsManager>.Instance.LoadUnlockedItems(OnUnlockedItemsLoaded);
		Singleton<SettingsManager>.Instance.ApplyLocalizationOption();
		// Avec l'ecran d'entree UI2, la musique demarre en meme
		// temps que l'entree (UI2BootEntreeDeJeu.Show) : demarrer deja ici
		// doublerait le demarrage FMOD et laisserait le meme son coupe par la
		// seconde demande. Le rebond vers cet ecran quand l'ecran UI2 est
		// absent (et le socle aux raccourcis) conserve le demarrage d'origine.
		if (string.IsNullOrEmpty(SOLVEDEX.UI2.UI2Bootstrap.ResolveBootEntryScreenName()))
		{
			Singleton<AudioManager>.Instance.PlayMenuMusic(false);
		}
		base.Setup();
	}

	public override void Resume()
	{
		base.Resume();
		// Resuming replays the whole intro rather than continuing where the menu left off.
		Init();
	}

	public override void Init()
	{
		base.Init();
		Singleton<UIManager>.Instance.AssignAllPlayersToEventSystem();
		logo.localScale = Vector3.one;
		logo.DOScale(Vector3.one * 0.5f, 0.2f).SetEase(Ease.OutBack).From(false);
		ZoomInWrapper();
		if (splashCameraAnimator != null)
		{
			// Clearing first drops a trigger still pending from an earlier Init, so exactly one Go
			// is set.
			splashCameraAnimator.ResetTrigger("Go");
			splashCameraAnimator.SetTrigger("Go");
		}
		if (introRoutine != null)
		{
			// Stops a previous intro still waiting, so two coroutines never fade the prompt or
			// start the riser at once.
			StopCoroutine(introRoutine);
		}
		introRoutine = PlayIntro();
		StartCoroutine(introRoutine);
		// Rewinds the prompt tween without playing it; the scale reset below then leaves the
		// prompt at full size.
		onSubmitTween.Goto(0f);
		buttonPrompt.localScale = Vector3.one;
		allowInput = true;
	}

	public void UIResponse_Begin()
	{
		if (allowInput)
		{
			buttonPrompt.DOComplete();
			// Jumps to the start and plays, so the prompt pops from 0.66 scale as feedback for the
			// press.
			onSubmitTween.Goto(0f, true);
			if (logoRiserInstance.isValid())
			{
				logoRiserInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			}
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/begin");
			allowInput = false;
			StartCoroutine(DelayedClickEvent());
		}
	}

	private void LoadData()
	{
		Debug.Log("LoadData");
		Singleton<SettingsManager>.Instance.LoadOptions(OnOptionsLoaded);
	}

	private void OnOptionsLoaded(GameOptions gameOptions)
	{
		Singleton<SettingsManager>.Instance.LoadModifiedMatchSettings(OnMatchSettingsLoaded);
	}

	private void OnMatchSettingsLoaded(MatchSettings matchSettings)
	{
		Singleton<SettingsManager>.Instance.LoadUnlockedItems(OnUnlockedItemsLoaded);
	}

	/// <summary>
	/// A null result is only logged; base and DLC cosmetics are still unlocked and the result saved
	/// with no callback.
	/// </summary>
	private void OnUnlockedItemsLoaded(UnlockedItems unlockedItems)
	{
		if (unlockedItems == null || unlockedItems.unlockedCharacterHats == null)
		{
			Debug.Log("WARNING - SplashMenu -> unlockedItems or unlockedCharacterHats is null an error will likely occur ");
		}
		Singleton<GameManager>.Instance.UnlockAllBaseCosmetics();
		Singleton<GameManager>.Instance.UnlockDLCItems();
		Singleton<SettingsManager>.Instance.SaveUnlockedItems(null);
	}

	private void GoToMainMenu()
	{
		UIMenuBase menu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Main);
		if (menu != null)
		{
			Singleton<UIManager>.Instance.PushMenu(menu, true);
		}
	}

	/// <summary>
	/// Counts unscaled time, so the 0.2s delay holds even when the time scale is zero.
	/// </summary>
	private IEnumerator DelayedClickEvent()
	{
		float t = 0f;
		while (t < submitDelay)
		{
			t += Time.unscaledDeltaTime;
			yield return null;
		}
		allowInput = true;
		GoToMainMenu();
	}

	private IEnumerator PlayIntro()
	{
		buttonPromptCanvasGroup.DOComplete();
		buttonPromptCanvasGroup.alpha = 0f;
		logoRiserInstance = Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/logo_riser");
		yield return new WaitForSecondsRealtime(0.8f);
		if (logoAnimator != null)
		{
			logoAnimator.ResetTrigger("Go");
			logoAnimator.SetTrigger("Go");
		}
		yield return new WaitForSecondsRealtime(1.5f);
		// With the waits above, the prompt starts fading in at 2.3s and is fully visible at 2.8s
		// after Init.
		buttonPromptCanvasGroup.DOFade(1f, 0.5f);
	}
}
