/*
 * Runs the match-end screen. Init resets time scale, hides all controls and builds the winner
 * title for a winning team, a single winning player, or a draw. It then takes one of two paths. In
 * a local match it advances progression and unlocks, gives out awards, bumps match counters and
 * starts the awards sequence once unlocked items are saved. In an online match armed beforehand,
 * it uses per-slot awards decoded from a network frame, starts the sequence at once, and updates
 * local progression with any failure only logged. ShowMatchAwards animates the title, fills the
 * player tiles, reveals the buttons and turns navigation back on. Rematch and quit act differently
 * while the online mode is latched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CaldeVik.Common.PlatformTools;
using DG.Tweening;
using I2.Loc;
using BelveNix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuMatchEnd : UIMenuBase
{
	public RawImage replayScreen;

	public TextMeshProUGUI matchEndTitle;

	public UIButton rematchButton;

	public GameObject rematchSpinner;

	public Selectable wishlistButton;

	public GameObject quitButton;

	public MatchEndPlayer[] matchEndPlayers;

	public UIMatchEndPlayer[] uiPlayers;

	public UINavigationRefresher navigationRefresher;

	private float prevProgress;

	public UIProgressBar progressBar;

	/// <summary>
	/// Cleared when a match's unlock loop finds nothing left. Together with the queued next
	/// unlocks, it decides whether the progress bar appears.
	/// </summary>
	private bool areAnyItemsAvailableToUnlock = true;

	private static float shortWaitTime = 0.2f;

	private static float longWaitTime = 0.6f;

	/// <summary>
	/// Localization terms indexed by team number. Index 0 is null because GetTeamWinnerTerm only
	/// accepts teams 1 to 3.
	/// </summary>
	private static readonly string[] TeamWinnerTerms = new string[4] { null, "ui_teamred", "ui_teamblue", "ui_teamgreen" };

	/// <summary>
	/// Set by arming and read by Init. The latched copy is taken when ShowMatchAwards starts and
	/// drives rematch and quit; Cleanup does not reset it.
	/// </summary>
	private bool onlinePresentation;
	private bool onlinePresentationLatched;
	/// <summary>
	/// One award list per slot, indexed by playerID.
	/// </summary>
	private List<MatchAward>[] onlineAwardsBySlot;
	private Localize rematchButtonLabel;
	/// <summary>
	/// The label's original term, captured the first time the button is relabelled for online play
	/// so local matches can restore it.
	/// </summary>
	private string rematchButtonLocalTerm;
	private bool rematchButtonLocalTermCaptured;

	public void SetBackgroundTexture(Texture tex = null)
	{
		// With a texture, the image snaps to the replay alpha and then fades to half of it over
		// 0.2 s. Passing null makes it fully transparent.
		if (tex != null)
		{
			replayScreen.DOComplete();
			replayScreen.color = new Color(1f, 1f, 1f, UIMenuRoundEnd.replayTargetAlpha);
			replayScreen.DOFade(UIMenuRoundEnd.replayTargetAlpha * 0.5f, 0.2f);
			replayScreen.texture = tex;
		}
		else
		{
			replayScreen.color = new Color(1f, 1f, 1f, 0f);
			replayScreen.texture = null;
		}
	}

	public override void Init()
	{
		Singleton<TimeKeeper>.Instance.ResetTimeScale();
		Refonte.Hermes.HermesCastShells.LibererLesCoquillesInutiles("entree-resultats");
		Singleton<UIManager>.Instance.DisableGameplayCanvas();
		Singleton<UIManager>.Instance.SetSelectedGameObject(null);
		// Navigation stays off until the end of ShowMatchAwards turns it back on.
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		rematchButton.gameObject.SetActive(value: false);
		rematchSpinner.SetActive(value: false);
		wishlistButton.gameObject.SetActive(value: false);
		quitButton.SetActive(value: false);
		progressBar.gameObject.SetActive(value: false);
		// A team title appears only when exactly one team wins. A single free-for-all winner is
		// named by character, and any other winner count, including zero, shows a draw.
		if (Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchWinners.Count == 1)
		{
			int winningTeam = Singleton<GameManager>.Instance.matchWinners[0];
			matchEndTitle.text = LocalizationManager.GetTranslation(GetTeamWinnerTerm(winningTeam)) + " " + LocalizationManager.GetTranslation("ui_suffix_wins");
			matchEndTitle.color = Singleton<ColorManager>.Instance.GetTeamColor(winningTeam);
		}
		else if (Singleton<GameManager>.Instance.matchWinners.Count == 1)
		{
			for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
			{
				if (!Singleton<GameManager>.Instance.matchWinners.Contains(Singleton<GameManager>.Instance.players[i].playerID))
				{
					continue;
				}
				matchEndTitle.text = LocalizationManager.GetTranslation(Singleton<GameManager>.Instance.characterNames[Singleton<GameManager>.Instance.players[i].character.characterType]) + " " + LocalizationManager.GetTranslation("ui_suffix_wins");
				HSBColor titleColor = HSBColor.FromColor(Singleton<GameManager>.Instance.players[i].character.Color);
				// Very bright colours (brightness above 0.85) only lose 0.1 saturation. Others are
				// raised to at least 0.925 brightness and capped at 0.9 saturation, so brightness
				// 0.5 and saturation 1 become 0.925 and 0.9.
				if (titleColor.b > 0.85f)
				{
					titleColor.s -= 0.1f;
				}
				else
				{
					titleColor.b = Mathf.Max(titleColor.b, 0.925f);
					titleColor.s = Mathf.Min(titleColor.s, 0.9f);
				}
				matchEndTitle.color = HSBColor.ToColor(titleColor);
				// The title's parent Image takes the same colour, but only in the single-player
				// branch.
				matchEndTitle.transform.parent.GetComponent<Image>().color = matchEndTitle.color;
				break;
			}
		}
		else
		{
			matchEndTitle.text = LocalizationManager.GetTranslation("ui_title_draw");
			matchEndTitle.color = Color.white;
		}
		matchEndTitle.gameObject.SetActive(value: false);
		if (onlinePresentation)
		{
			for (int j = 0; j < uiPlayers.Length; j++)
			{
				uiPlayers[j].SetActive(false);
			}
			StartCoroutine(ShowMatchAwards());
			// The coroutine's first step is a 0.1 s wait, so this progression update runs before
			// any tile is filled.
			AdvanceLocalProgressionForOnlineMatch();
		}
		else
		{
			RestoreRematchButtonLabel();
			AdvanceProgressionAndUnlocks();
			for (int k = 0; k < uiPlayers.Length; k++)
			{
				uiPlayers[k].SetActive(false);
			}
			Singleton<GameManager>.Instance.GiveAwardsToPlayers();
			AdvanceMatchCounters();
			// The awards sequence on the local path starts only from this save callback, whatever
			// success flag it reports.
			Singleton<SettingsManager>.Instance.SaveUnlockedItems(OnSaveUnlockedItems);
		}
	}

	private static string GetTeamWinnerTerm(int team)
	{
		// Teams 1 to 3 map to their own terms. Zero, negative or larger values fall back to
		// "ui_teams".
		if (team < 1 || team >= TeamWinnerTerms.Length)
		{
			return "ui_teams";
		}
		return TeamWinnerTerms[team];
	}

	private void AdvanceProgressionAndUnlocks()
	{
		// Progress is stored in thousandths of an item, so 2700 becomes 2.7 here.
		prevProgress = (float)Singleton<SettingsManager>.Instance.UnlockedItems.totalProgress / 1000f;
		MatchLength matchLength = Singleton<SettingsManager>.Instance.MatchSettings.matchLength;
		// An unrecognised match length gains nothing, which also means no unlocks.
		int progressGain = matchLength switch
		{
			MatchLength.Short => 800, 
			MatchLength.Medium => 1000, 
			MatchLength.Long => 1200, 
			_ => 0, 
		};
		Singleton<SettingsManager>.Instance.UnlockedItems.totalProgress += progressGain;
		Singleton<GameManager>.Instance.ClearNextItemsToUnlock();
		// Counts the whole-number thresholds crossed, in whole thousandths. Going from 2700 to 3500
		// (a gain of 800) gives (700 + 800) / 1000 = 1 item.
		int itemsToUnlock = ((Singleton<SettingsManager>.Instance.UnlockedItems.totalProgress - progressGain) % 1000 + progressGain) / 1000;
		Debug.Log("Number of items to unlock this match: " + itemsToUnlock);
		areAnyItemsAvailableToUnlock = true;
		// For each threshold crossed, a character is tried first and then a hat. If both fail, a
		// character is tried once more. Only when that also fails does the loop stop, dropping any
		// thresholds left.
		for (int i = 0; i < itemsToUnlock; i++)
		{
			if (!Singleton<GameManager>.Instance.UnlockCharacter() && !Singleton<GameManager>.Instance.UnlockHat())
			{
				if (!Singleton<GameManager>.Instance.UnlockCharacter())
				{
					Debug.Log("All items are unlocked");
					areAnyItemsAvailableToUnlock = false;
					break;
				}
				Debug.Log("Force character unlocked because no hats left");
			}
		}
		try
		{
			SOLVEDEX.UI2.UI2Stubs.PublierLeParcoursDeDeblocage(prevProgress, (float)Singleton<SettingsManager>.Instance.UnlockedItems.totalProgress / 1000f);
		}
		catch (System.Exception ex)
		{
			Debug.LogWarning("[BBBUI2] UI2_PARCOURS_DEBLOCAGE_PUBLICATION_ECHOUEE type=" + ex.GetType().Name + " message=" + ex.Message + " consequence=pas-de-ceremonie-progression-intacte");
		}
	}

	private void AdvanceMatchCounters()
	{
		Singleton<SettingsManager>.Instance.UnlockedItems.totalMatchesPlayed++;
		Singleton<SettingsManager>.Instance.UnlockedItems.matchesPlayedSinceLastCharacterUnlock++;
	}

	private void AdvanceLocalProgressionForOnlineMatch()
	{
		// Any exception during online bookkeeping is logged and swallowed, so the match-end screen
		// still runs. The save has no callback because the sequence was already started.
		try
		{
			AdvanceProgressionAndUnlocks();
			AdvanceMatchCounters();
			Singleton<SettingsManager>.Instance.SaveUnlockedItems(null);
		}
		catch (Exception ex)
		{
			Debug.LogWarning("[SOLVEDEXNet] ONLINE_PROGRESSION_FAILED type=" + ex.GetType().Name + " message=" + ex.Message + " consequence=degraded-not-fatal");
		}
	}

	private void OnSaveUnlockedItems(bool unlockedItemsSaved)
	{
		StartCoroutine(ShowMatchAwards());
	}

	private IEnumerator ShowMatchAwards()
	{
		// The mode and award snapshot are captured before the first wait, so arming or Cleanup
		// during the animation cannot change this run.
		onlinePresentationLatched = onlinePresentation;
		bool onlineAwards = onlinePresentationLatched;
		List<MatchAward>[] onlineAwardsSnapshot = onlineAwardsBySlot;
		yield return new WaitForSecondsRealtime(0.1f);
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/matchend_victory");
		matchEndTitle.gameObject.SetActive(value: true);
		RectTransform matchEndTitleRT = matchEndTitle.rectTransform;
		// The title starts 440 units low, scales in from a quarter size with a small random punch
		// rotation, then later slides up to 0.
		matchEndTitleRT.anchoredPosition = new Vector2(0f, -440f);
		matchEndTitleRT.DOComplete();
		matchEndTitleRT.localScale = Vector3.one;
		matchEndTitleRT.DOScale(Vector3.one * 0.25f, 0.33f).SetEase(Ease.OutBack).From();
		matchEndTitleRT.DOPunchRotation(new Vector3(0f, 0f, UnityEngine.Random.Range(1f, 3f)), 0.33f);
		yield return new WaitForSecondsRealtime(0.3f);
		Singleton<UIManager>.Instance.CameraShake(new Vector2(0f, 3f), 10f, 0.25f);
		yield return new WaitForSecondsRealtime(0.7f);
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/matchend_victory_whoosh");
		yield return matchEndTitleRT.DOAnchorPosY(0f, 0.5f).SetEase(Ease.InOutExpo);
		yield return new WaitForSecondsRealtime(0.35f);
		Singleton<AudioManager>.Instance.PlayMenuMusic(victory: true);
		for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
		{
			// Tiles are matched to players by list position. Arming checks that there are enough
			// tiles only on the online path.
			uiPlayers[i].SetupUIPlayer(Singleton<GameManager>.Instance.players[i].playerID, Singleton<GameManager>.Instance.GetCharacterPrefab(Singleton<GameManager>.Instance.players[i].character.characterType), Singleton<GameManager>.Instance.players[i].team, ResolveTilePlayerType(Singleton<GameManager>.Instance.players[i], onlineAwards), Singleton<GameManager>.Instance.players[i].character.equippedHat);
			uiPlayers[i].SetActive(active: true);
			int playerId = Singleton<GameManager>.Instance.players[i].playerID;
			// Online awards are looked up by playerID; local ones come from the player's own list.
			// At most three are shown.
			List<MatchAward> awards = (onlineAwards ? onlineAwardsSnapshot[playerId] : Singleton<GameManager>.Instance.players[i].awards);
			int awardCount = Mathf.Min(3, awards.Count);
			for (int j = 0; j < awardCount; j++)
			{
				uiPlayers[i].AddAward(awards[j]);
			}
		}
		if (!onlineAwards)
		{
			// ExitMatch is called only on the local path, after the tiles have read their player
			// data.
			Singleton<GameManager>.Instance.ExitMatch();
		}
		for (int k = 0; k < Singleton<GameManager>.Instance.players.Count; k++)
		{
			// Tiles reveal their awards one at a time. The argument is true only for local
			// matches.
			yield return StartCoroutine(uiPlayers[k].ShowAwards(!onlineAwards));
		}
		Singleton<AudioManager>.Instance.ProgressMenuMusic();
		yield return new WaitForSecondsRealtime(shortWaitTime);
		// The online path shows no progress bar, quit or wishlist button. Only the rematch button
		// appears, relabelled to "ui_continue" and selected.
		if (onlineAwards)
		{
			yield return new WaitForSecondsRealtime(longWaitTime);
			rematchButton.gameObject.SetActive(value: true);
			RetargetRematchButtonForOnline();
			rematchButton.interactable = true;
			if (navigationRefresher != null)
			{
				navigationRefresher.RefreshNavigation();
			}
			Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
			Singleton<UIManager>.Instance.SetSelectedGameObject(null);
			Singleton<UIManager>.Instance.SetSelectedGameObject(rematchButton.gameObject);
			yield break;
		}
		if (areAnyItemsAvailableToUnlock || Singleton<GameManager>.Instance.nextCharactersToUnlock.Count + Singleton<GameManager>.Instance.nextHatsToUnlock.Count > 0)
		{
			progressBar.gameObject.SetActive(value: true);
			progressBar.Init(prevProgress);
			yield return StartCoroutine(progressBar.Animate(prevProgress, (float)Singleton<SettingsManager>.Instance.UnlockedItems.totalProgress / 1000f));
			// Waits while the Unlocked menu is on top before revealing the buttons.
			while (Singleton<UIManager>.Instance.GetCurrentMenu().MenuID == UIMenuBase.MenuType.Unlocked)
			{
				yield return null;
			}
			yield return new WaitForSecondsRealtime(longWaitTime);
			quitButton.SetActive(value: true);
			yield return new WaitForSecondsRealtime(shortWaitTime);
			rematchButton.gameObject.SetActive(value: true);
			rematchButton.interactable = true;
		}
		else
		{
			yield return new WaitForSecondsRealtime(longWaitTime);
			quitButton.SetActive(value: true);
			yield return new WaitForSecondsRealtime(shortWaitTime);
			if (Singleton<SettingsManager>.Instance.demoMode)
			{
				wishlistButton.gameObject.SetActive(value: true);
				yield return new WaitForSecondsRealtime(shortWaitTime);
			}
			rematchButton.gameObject.SetActive(value: true);
			rematchButton.interactable = true;
		}
		if (navigationRefresher != null)
		{
			navigationRefresher.RefreshNavigation();
		}
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
		Singleton<UIManager>.Instance.SetSelectedGameObject(null);
		Singleton<UIManager>.Instance.SetSelectedGameObject(rematchButton.gameObject);
	}

	private static PlayerType ResolveTilePlayerType(Player player, bool online)
	{
		// In a local match, a player with a PlayerAI component counts as a bot.
		if (!online)
		{
			if (player.GetComponent<PlayerAI>() == null)
			{
				return PlayerType.Human;
			}
			return PlayerType.Bot;
		}
		byte authoritativeBotControlledMask = PlayableOnlineMatchBootstrap.AuthoritativeBotControlledMask;
		int slot = player.playerID;
		// Online, the player's slot picks one bit of the authoritative mask; slots outside 0 to 5
		// count as human. For example, mask 0b000100 marks slot 2 as a bot.
		if (slot < 0 || slot >= 6)
		{
			return PlayerType.Human;
		}
		if ((authoritativeBotControlledMask & (1 << slot)) == 0)
		{
			return PlayerType.Human;
		}
		return PlayerType.Bot;
	}

	private IEnumerator StartRematch()
	{
		// The spinner shows while UIManager waits for the match to start.
		rematchSpinner.SetActive(value: true);
		yield return StartCoroutine(Singleton<UIManager>.Instance.WaitForMatchStartThenClose(rematchButton));
		rematchSpinner.SetActive(value: false);
	}

	public bool TryArmOnlinePresentation(in SOLVEDEX.Net.Skeleton.PlayableOnlineMatchAwardFrameV19 frame)
	{
		// The frame must pass the wire check before its actor count and award ids are used.
		if (!SOLVEDEX.Net.Skeleton.PlayableOnlineMatchAwardWireV19.IsValid(in frame))
		{
			return false;
		}
		return TryArmOnlinePresentationCore(frame.ActorCount, frame.AwardIds);
	}

	public bool TryArmOnlinePresentationWithoutAwards(int actorCount)
	{
		// Arms the online mode with an empty award list for each slot.
		if (!SOLVEDEX.Net.Skeleton.OnlineSessionPolicy.IsSupportedPlayerCount(actorCount))
		{
			return false;
		}
		return TryArmOnlinePresentationCore(actorCount, null);
	}

	private bool TryArmOnlinePresentationCore(int actorCount, byte[] awardIds)
	{
		// Refuses if already armed, if GameManager is missing, if the player count differs from
		// actorCount, or if there are too few tiles.
		if (onlinePresentation || !Singleton<GameManager>.InstanceExists || Singleton<GameManager>.Instance.players == null || Singleton<GameManager>.Instance.players.Count != actorCount || uiPlayers == null || uiPlayers.Length < actorCount)
		{
			return false;
		}
		// Each playerID must fall in 0 to actorCount-1 with no duplicates. Since the counts match,
		// the ids cover that range exactly.
		bool[] claimedSlots = new bool[actorCount];
		for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
		{
			Player player = Singleton<GameManager>.Instance.players[i];
			if (player == null || player.playerID < 0 || player.playerID >= actorCount || claimedSlots[player.playerID])
			{
				return false;
			}
			claimedSlots[player.playerID] = true;
		}
		List<MatchAward>[] awardsBySlot = new List<MatchAward>[actorCount];
		for (int j = 0; j < actorCount; j++)
		{
			awardsBySlot[j] = new List<MatchAward>(3);
			if (awardIds == null)
			{
				continue;
			}
			for (int k = 0; k < 3; k++)
			{
				// Award ids are laid out three per slot, so slot 1 reads indexes 3 to 5. A 0 ends
				// that slot early.
				byte awardId = awardIds[j * 3 + k];
				if (awardId == 0)
				{
					break;
				}
				if (!PlayableOnlineMatchAwardCatalogV19.TryGetAward(awardId, out var award))
				{
					// An unknown id rejects the whole frame. Nothing is stored, because the fields
					// are only assigned after every slot decodes.
					return false;
				}
				awardsBySlot[j].Add(award);
			}
		}
		onlineAwardsBySlot = awardsBySlot;
		onlinePresentation = true;
		return true;
	}

	private void RetargetRematchButtonForOnline()
	{
		if (rematchButtonLabel == null)
		{
			rematchButtonLabel = rematchButton.GetComponentInChildren<Localize>(true);
		}
		if (!(rematchButtonLabel == null))
		{
			// The original term is captured only once, so a repeated online match cannot capture
			// "ui_continue" as the local term.
			if (!rematchButtonLocalTermCaptured)
			{
				rematchButtonLocalTerm = rematchButtonLabel.Term;
				rematchButtonLocalTermCaptured = true;
			}
			rematchButtonLabel.SetTerm("ui_continue");
		}
	}

	private void RestoreRematchButtonLabel()
	{
		// Does nothing until an online match has found the label and captured its term.
		if (!(rematchButtonLabel == null) && rematchButtonLocalTermCaptured && !string.IsNullOrEmpty(rematchButtonLocalTerm))
		{
			rematchButtonLabel.SetTerm(rematchButtonLocalTerm);
		}
	}

	public override void Cleanup()
	{
		onlinePresentation = false;
		onlineAwardsBySlot = null;
		// The finally block makes base.Cleanup run even if restoring the label throws.
		try
		{
			RestoreRematchButtonLabel();
		}
		finally
		{
			base.Cleanup();
		}
	}

	public void UIResponse_Rematch()
	{
		// While online is latched, the button only releases the end screen with the reason
		// "player-continue". Otherwise navigation is disabled and the local rematch wait starts.
		if (onlinePresentationLatched)
		{
			rematchButton.interactable = false;
			PlayableOnlineMatchBootstrap.ReleaseOnlineMatchEndScreen("player-continue");
			return;
		}
		rematchButton.interactable = false;
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		StartCoroutine(StartRematch());
	}

	public void UIResponse_Wishlist()
	{
		Singleton<UIManager>.Instance.ShowWishlistPrompt();
	}

	public void UIResponse_Quit()
	{
		// While online is latched, the local quit is refused and only logged.
		if (onlinePresentationLatched)
		{
			Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_END_LOCAL_QUIT_REJECTED");
		}
		else
		{
			Singleton<UIManager>.Instance.QuitMatch();
		}
	}
}
