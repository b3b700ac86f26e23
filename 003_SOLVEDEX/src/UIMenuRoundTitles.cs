/*
 * Shows the large centred round banners (ready, go, warm-up, tie-breaker and the hide-and-seek
 * titles), each played as one DOTween sequence of show and hide callbacks spaced by fixed
 * intervals. Each public Show method kills the running sequence, builds a new one and ends it in
 * OnTitleSequenceComplete, which clears titlesShowing and closes the menu. ShowString resolves the
 * localized text, optionally colours a character name into it, and adds round context. It then
 * offers the text to the UI2 banner, hiding the legacy canvas if that banner took over, and plays
 * the sound tied to the title type. Suspend and Resume pause and replay the same sequence.
 */
using System.Collections.Generic;
using SOLVEDEX.UI2;
using DG.Tweening;
using FMOD.Studio;
using I2.Loc;
using TMPro;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuRoundTitles : UIMenuBase
{
	public enum RoundTitleType
	{
		Ready = 0,
		Go = 1,
		WarmUp = 2,
		TieBreaker = 3,
		FirstKillWins = 4,
		CharacterIsSeeker = 5,
		CharacterCloseYourEyes = 6,
		CharacterOpenYourEyes = 7,
		Hide = 8,
		Seek = 9,
		HidersWin = 10,
		CharacterWins = 11
	}

	[System.Serializable]
	public class RoundTitleString
	{
		public RoundTitleType type;

		public LocalizedString localizedString;
	}

	public RectTransform titleRoot;

	public Canvas titleCanvas;

	public TextMeshProUGUI titleText;

	/// <summary>
	/// Only one sequence is live at a time; each Show method kills the previous one, and a killed
	/// sequence does not fire its OnComplete.
	/// </summary>
	public Sequence titleSequence;

	public ParticleSystem goPFX;

	/// <summary>
	/// Set when a sequence starts, and cleared early at the moment play can begin (Go, or partway
	/// through Hide and Open Your Eyes), not only when the sequence ends.
	/// </summary>
	public bool titlesShowing;

	[SerializeField]
	public RoundTitleString[] roundTitleStrings;

	/// <summary>
	/// Kept from Ready, Is Seeker, Open Your Eyes and Close Your Eyes so that a later Go can fade
	/// it out instead of letting it overlap.
	/// </summary>
	private FMOD.Studio.EventInstance readySoundEvent;

	private float hideAndSeekFontSize = 100f;

	public override void Init()
	{
		base.Init();
		titleCanvas.enabled = false;
		titleSequence = null;
	}

	public override void Suspend()
	{
		base.Suspend();
		if (titleSequence != null)
		{
			titleSequence.Pause();
		}
	}

	public override void Resume()
	{
		base.Resume();
		if (titleSequence != null)
		{
			titleSequence.Play();
		}
	}

	public override void Cleanup()
	{
		base.Cleanup();
		if (titleSequence != null)
		{
			// Killing without completing skips OnTitleSequenceComplete, so the close it would
			// trigger does not run here.
			titleSequence.Kill();
		}
		// Les titres en clair suivent le cycle de vie du canvas : jamais
		// de bandeau qui traverse le flux vers une scene sans contexte.
		MasquerEnClair();
	}

	public void ShowRoundTitles()
	{
		if (titleSequence != null)
		{
			titleSequence.Kill();
		}
		titlesShowing = true;
		titleSequence = DOTween.Sequence();
		// Ready then Go
		if (Singleton<LevelManager>.Instance.level != null && Singleton<LevelManager>.Instance.level.isTutorialLevel)
		{
			titleSequence.AppendCallback(delegate
			{
				ShowString(RoundTitleType.WarmUp);
			}).AppendInterval(1.2f).AppendCallback(HideString)
				.AppendInterval(0.3f);
		}
		else if (Singleton<SettingsManager>.Instance.tieBreaker)
		{
			titleSequence.AppendCallback(delegate
			{
				ShowString(RoundTitleType.TieBreaker);
			}).AppendInterval(1.5f).AppendCallback(delegate
			{
				// Passing false skips the scale pop, so FirstKillWins replaces TieBreaker in place
				// rather than bouncing in again.
				ShowString(RoundTitleType.FirstKillWins, false);
			})
				.AppendInterval(1.5f)
				.AppendCallback(HideString)
				.AppendInterval(0.3f);
		}
		titleSequence.AppendCallback(delegate
		{
			ShowString(RoundTitleType.Ready);
		}).AppendInterval(1f).AppendCallback(delegate
		{
			ShowString(RoundTitleType.Go);
			titlesShowing = false;
		})
			.AppendInterval(0.7f)
			.AppendCallback(HideString);
		titleSequence.OnComplete(OnTitleSequenceComplete);
	}

	/// <summary>
	/// The seeker is captured once when the method runs, and every callback uses that same player
	/// even if the seeker changes before it fires.
	/// </summary>
	public void ShowSeekerTitle()
	{
		Player seeker = Singleton<GameManager>.Instance.GetSeeker();
		if (titleSequence != null)
		{
			titleSequence.Kill();
		}
		titlesShowing = true;
		titleSequence = DOTween.Sequence();
		// Seeker is... close your eyes
		titleSequence.AppendCallback(delegate
		{
			ShowString(RoundTitleType.CharacterIsSeeker, true, seeker.character.characterType, hideAndSeekFontSize);
			seeker.playerInput.StartVibration(1f, 0.2f);
		}).AppendInterval(1.2f).AppendCallback(delegate
		{
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/transition_out");
			StartCoroutine(Singleton<GameManager>.Instance.victoryCircleWipe.TransitionOut());
		})
			.AppendInterval(0.2f)
			.AppendCallback(delegate
			{
				seeker.ShowSeekerPFX();
				Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/spawn_golden_frisbee", seeker.transform.position);
			})
			.AppendInterval(0.4f)
			.AppendCallback(delegate
			{
				HideString();
			})
			.AppendInterval(2f)
			.AppendCallback(delegate
			{
				ShowString(RoundTitleType.CharacterCloseYourEyes, true, seeker.character.characterType, hideAndSeekFontSize);
				seeker.playerInput.SetVibration(0.1f);
				seeker.character.SetFacialExpression(FacialExpression.blinkcontent, 15f);
			})
			.AppendInterval(2f)
			.AppendCallback(delegate
			{
				HideString();
			});
		titleSequence.OnComplete(OnTitleSequenceComplete);
	}

	public void ShowHideTitle()
	{
		if (titleSequence != null)
		{
			titleSequence.Kill();
		}
		titlesShowing = true;
		titleSequence = DOTween.Sequence();
		// HIDE!
		titleSequence.AppendCallback(delegate
		{
			ShowString(RoundTitleType.Hide, true, CharacterType.None, hideAndSeekFontSize);
		}).AppendInterval(1f).AppendCallback(delegate
		{
			titlesShowing = false;
		})
			.AppendInterval(1f)
			.AppendCallback(HideString);
		titleSequence.OnComplete(OnTitleSequenceComplete);
	}

	/// <summary>
	/// When Open Your Eyes is shown, the seek attempt bar also appears if attempts are limited.
	/// Input is released at 1.8s, the text hides at 2s, and a separate Go appears at 3s and hides
	/// at 3.7s.
	/// </summary>
	public void ShowSeekTitle()
	{
		Player seeker = Singleton<GameManager>.Instance.GetSeeker();
		if (titleSequence != null)
		{
			titleSequence.Kill();
		}
		titlesShowing = true;
		titleSequence = DOTween.Sequence();
		// Seeker can open their eyes!
		titleSequence.AppendCallback(delegate
		{
			ShowString(RoundTitleType.CharacterOpenYourEyes, true, seeker.character.characterType, hideAndSeekFontSize);
			seeker.playerInput.StartVibration(1f, 0.2f);
			seeker.character.SetFacialExpression(FacialExpression.content, 1f);
			if (Singleton<SettingsManager>.Instance.limitSeekAttempts)
			{
				Singleton<GameManager>.Instance.seekAttemptBar.ShowSeekAttemptBar();
			}
		}).AppendInterval(1.8f).AppendCallback(delegate
		{
			titlesShowing = false;
		})
			.AppendInterval(0.2f)
			.AppendCallback(delegate
			{
				HideString();
			})
			.AppendInterval(1f)
			.AppendCallback(delegate
			{
				ShowString(RoundTitleType.Go, true, CharacterType.None, 140f);
			})
			.AppendInterval(0.7f)
			.AppendCallback(HideString);
		titleSequence.OnComplete(OnTitleSequenceComplete);
	}

	public void ShowSeekerWinsTitle()
	{
		Player seeker = Singleton<GameManager>.Instance.GetSeeker();
		if (titleSequence != null)
		{
			titleSequence.Kill();
		}
		titlesShowing = true;
		titleSequence = DOTween.Sequence();
		// Seeker wins!
		titleSequence.AppendCallback(delegate
		{
			ShowString(RoundTitleType.CharacterWins, true, seeker.character.characterType, hideAndSeekFontSize);
		}).AppendInterval(2f).AppendCallback(delegate
		{
			HideString();
			titlesShowing = false;
		});
		titleSequence.OnComplete(OnTitleSequenceComplete);
	}

	public void ShowHidersWinTitle()
	{
		if (titleSequence != null)
		{
			titleSequence.Kill();
		}
		titlesShowing = true;
		titleSequence = DOTween.Sequence();
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/win_golden_frisbee");
		// Hiders win!
		titleSequence.AppendCallback(delegate
		{
			ShowString(RoundTitleType.HidersWin, true, CharacterType.None, hideAndSeekFontSize);
		}).AppendInterval(2f).AppendCallback(delegate
		{
			HideString();
			titlesShowing = false;
		});
		titleSequence.OnComplete(OnTitleSequenceComplete);
	}

	private void ShowString(RoundTitleType titleType, bool animateIn = true, CharacterType characterType = CharacterType.None, float fontSize = 140f)
	{
		// Le signal "La zone de jeu est prete" (titre GO) - la salle de
		// jeu se ferme a ce signal, meme avec les titres clair desactives.
		if (titleType == RoundTitleType.Go)
		{
			SOLVEDEX.UI2.UI2ScoreIntermanche.Fermer();
		}
		titleCanvas.enabled = true;
		string @string = GetString(titleType);
		// The localized string is used as a format pattern whose first placeholder receives the
		// coloured, translated character name.
		if (characterType != CharacterType.None)
		{
			HSBColor hSBColor = HSBColor.FromColor(Singleton<ColorManager>.Instance.GetColorForCharacterType(characterType));
			// Brightness is forced to full and saturation capped at 0.5, so a character colour
			// with saturation 0.8 becomes 0.5, while one at 0.3 stays 0.3.
			hSBColor.b = 1f;
			hSBColor.s = Mathf.Min(hSBColor.s, 0.5f);
			@string = string.Format(@string, "<color=#" + ColorUtility.ToHtmlStringRGB(hSBColor.ToColor()) + ">" + LocalizationManager.GetTranslation(Singleton<GameManager>.Instance.characterNames[characterType]) + "</color>");
		}
		if (string.IsNullOrEmpty(@string))
		{
			Debug.LogError(titleType.ToString() + " string is missing!");
			return;
		}
		titleText.fontSize = fontSize;
		titleText.text = AvecLeContexteDeManche(titleType, @string);
		// Variante en clair UI2 du bandeau : le calque legacy
		// traverse alors un bord invisible. Toute erreur -> retour au
		// titre texte_ quoi qu'il arrive, aucun preset = inchange.
		bool clair = PresenterEnClair(titleType, @string, animateIn);
		// When the UI2 banner returns true it has replaced the legacy text, so the legacy canvas
		// is switched off; on false or an exception the legacy canvas stays visible.
		titleCanvas.enabled = !clair;
		if (titleType == RoundTitleType.Go)
		{
			// The text was just replaced, so the layout is rebuilt now to make
			// titleRoot.rect.width match the Go text before the particle width is derived from it.
			LayoutRebuilder.ForceRebuildLayoutImmediate(titleRoot);
		}
		if (animateIn)
		{
			titleRoot.localScale = Vector3.one;
			// The banner tweens from half size back to full size over 0.15s with an overshooting
			// ease.
			titleRoot.DOScale(0.5f, 0.15f).SetEase(Ease.OutBack).From(false);
		}
		ParticleSystem.ShapeModule shape = goPFX.shape;
		switch (titleType)
		{
		case RoundTitleType.Go:
			if (readySoundEvent.isValid())
			{
				readySoundEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			}
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/roundtitle_go");
			// The particle emitter is stretched across the text, so a 840-unit wide title gives an
			// x scale of 20.
			shape.scale = new Vector3(titleRoot.rect.width / 42f, shape.scale.y, shape.scale.z);
			goPFX.Play();
			break;
		case RoundTitleType.Ready:
		case RoundTitleType.CharacterIsSeeker:
		case RoundTitleType.CharacterOpenYourEyes:
			readySoundEvent = Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/roundtitle_ready");
			break;
		case RoundTitleType.CharacterCloseYourEyes:
			readySoundEvent = Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/roundtitle_closeyoureyes");
			break;
		case RoundTitleType.WarmUp:
		case RoundTitleType.TieBreaker:
		case RoundTitleType.FirstKillWins:
		case RoundTitleType.HidersWin:
		case RoundTitleType.CharacterWins:
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/roundtitle_other");
			break;
		case RoundTitleType.Hide:
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");
			break;
		}
	}

	private static string AvecLeContexteDeManche(RoundTitleType titleType, string texte)
	{
		// Les titres de transition de manche (Pret puis Cache-toi)
		// nomment la manche a venir : deux lignes, l'accroche
		// d'abord. Sans contexte, rendu strictement inchange.
		if (titleType != RoundTitleType.Ready && titleType != RoundTitleType.Hide)
		{
			return texte;
		}
		try
		{
			string contexte = UI2TransitionDeManche.LigneDeContexte();
			if (string.IsNullOrEmpty(contexte))
			{
				return texte;
			}
			// The context goes on a second line at 30% size and partly transparent; any failure
			// keeps the unchanged title text.
			return texte + "\n<size=30%><alpha=#B4>" + contexte;
		}
		catch (System.Exception e)
		{
			Debug.LogWarning("[BBBUI2] UI2_BANDEAU_MANCHE_ECHEC site=titres raison=" + e.Message + " consequence=titres-sans-contexte");
			return texte;
		}
	}

	private void HideString()
	{
		// Both the legacy canvas and the UI2 banner are hidden, whichever of the two actually
		// displayed the title.
		titleCanvas.enabled = false;
		MasquerEnClair();
	}

	// Le bandeau Pret / Partez en clair UI2 (titre de manche socle, tick 3).
	// Retourne true quand le calque legacy (texte_ LocalizedString) doit
	// etre masque car le preset en clair l'a remplace.
	private static bool PresenterEnClair(RoundTitleType titleType, string texte, bool animateIn)
	{
		try
		{
			// Contexte de manche = la transition AUTORISEE en amont du titre
			// (pre-manche ou immediate, pas presentation_finale) - le titre
			// n'invente pas d'information (plan UI Incroyable #31).
			List<SOLVEDEX.UI2.UI2TransitionDeManche.Morceau> contexte = null;
			if (titleType == RoundTitleType.Ready || titleType == RoundTitleType.Hide)
			{
				contexte = UI2TransitionDeManche.MorceauxDeContexte();
			}
			return UI2RoundTitleScreen.Presenter(
				texte, contexte, animateIn, PlancheDuTitre(titleType));
		}
		catch (System.Exception e)
		{
			Debug.LogWarning("[BBBUI2] UI2_TITRE_MANCHE_ECHEC site=titres raison=" + e.Message + " consequence=titre-legacy");
			return false;
		}
	}

	// Pret = Ready ; Partez = Go. Les autres titres restent legacy.
	private static string PlancheDuTitre(RoundTitleType titleType)
	{
		switch (titleType)
		{
			case RoundTitleType.Ready:
				return "Pret";
			case RoundTitleType.Go:
				return "CestParti";
			default:
				return null;
		}
	}

	// Descend le bandeau en clair et coupe sa piste (silencieux si rien
	// n'est affiche).
	private static void MasquerEnClair()
	{
		try
		{
			SOLVEDEX.UI2.UI2RoundTitleScreen.Masquer();
		}
		catch (System.Exception e)
		{
			Debug.LogWarning("[BBBUI2] UI2_TITRE_MANCHE_ECHEC site=masquer raison=" + e.Message);
		}
	}

	private void OnTitleSequenceComplete()
	{
		titlesShowing = false;
		// Reached only when a sequence runs to its end; sequences killed by a newer Show call
		// never reach it.
		UIResponse_Close();
	}

	private string GetString(RoundTitleType titleType)
	{
		// Linear search: with duplicate types the first entry wins, and an unmapped type yields
		// null, which ShowString logs and skips.
		for (int i = 0; i < roundTitleStrings.Length; i++)
		{
			if (roundTitleStrings[i].type == titleType)
			{
				return roundTitleStrings[i].localizedString;
			}
		}
		return null;
	}
}
