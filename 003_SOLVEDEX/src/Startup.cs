/*
 * Runs the boot sequence. It keeps the camera black, loads platform data, options and match
 * settings, and shows the intro logo. It then waits on content updates, loads GameScene additively
 * along with cosmetic data, initialises the UI, and fades out to the game. ShowLogos is the single
 * coroutine that sets the order of these steps. LogoAuRepos and LeLogoPeutSortir gate the heavy
 * steps so they don't cut into the logo entrance. The object persists across loads and deactivates
 * itself once the boot veil has lifted.
 */
using SOLVEDEX;
using SOLVEDEX.UI2;
using DG.Tweening;
using Refonte.Hermes;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Startup : MonoBehaviour
{
	public GameObject camera;

	public RectTransform[] logos;

	private static readonly float logoHoldDuration = 0.6f;
	private static readonly float margeDuRepos = 1.0f;
	private static float hideDuration = 0.4f;

	private static float logoEntranceDuration => UI2IntroDoubleTake.DureeJusquAuRepos;
	private static float LogoMinimumDisplayDuration => logoEntranceDuration + logoHoldDuration;
	const Ease EaseDeSortie = Ease.InOutSine;
	public AnimationCurve showCurve;

	public AnimationCurve hideCurve;

	private UI2ProgressionDeChargement progression;
	private UI2IntroDoubleTakeVue intro;
	private float logoShownAt;
	private bool attenteDuContenuFinie;

	private void Awake()
	{
		// Runs in Awake so the first rendered frame is already the boot black colour.
		ForcerLeNoirDeLaCamera();
		Singleton<SettingsManager>.Instance.gameObject.AddComponent<SteamManager>();
	}

	private void ForcerLeNoirDeLaCamera()
	{
		if (this.camera == null) return;
		var camera = this.camera.GetComponent<Camera>();
		if (camera == null) return;

		camera.clearFlags = CameraClearFlags.SolidColor;
		camera.backgroundColor = UI2VoileDeBoot.NoirDuBoot;
	}

	private void Start()
	{
		DontDestroyOnLoad(gameObject);
		Singleton<DataManager>.Instance.LoadPlatformData();
		// Match settings load only from the options callback, so options always load before match
		// settings.
		Singleton<SettingsManager>.Instance.LoadOptions(OnOptionsLoaded);
		progression = UI2ProgressionDeChargement.ReinitialiserLeBoot();
		// Starts at index 1. The first logo's alpha is decided by PoserLEtatDEntree.
		for (int i = 1; i < logos.Length; i++)
		{
			logos[i].GetComponent<CanvasGroup>().alpha = 0f;
		}

		intro = logos != null && logos.Length > 0 && logos[0] != null
			? logos[0].GetComponentInChildren<UI2IntroDoubleTakeVue>(true)
			: null;

		PoserLEtatDEntree();
		StartCoroutine(ShowLogos());
	}

	private void OnOptionsLoaded(GameOptions gameOptions)
	{
		Debug.Log("OnOptionsLoaded");
		Singleton<SettingsManager>.Instance.LoadModifiedMatchSettings(OnMatchSettingsLoaded);
	}

	private void OnMatchSettingsLoaded(MatchSettings matchSettings)
	{
		Debug.Log("OnMatchSettingsLoaded");
	}

	private void PoserLEtatDEntree()
	{
		if (logos == null || logos.Length == 0 || logos[0] == null)
		{
			return;
		}

		logos[0].localScale = Vector3.one;
		var logoCanvas = logos[0].GetComponent<CanvasGroup>();
		if (intro != null)
		{
			intro.PoserLEtatInitial();
		}
		if (logoCanvas != null)
		{
			// Without an intro view the logo starts invisible, and EntrerLeLogotype shows it.
			logoCanvas.alpha = intro != null ? 1f : 0f;
		}
	}

	private void EntrerLeLogotype()
	{
		if (logos == null || logos.Length == 0 || logos[0] == null)
		{
			return;
		}

		var logoCanvas = logos[0].GetComponent<CanvasGroup>();
		if (logoCanvas != null)
		{
			logoCanvas.alpha = 1f;
		}

		if (intro != null)
		{
			intro.Jouer();
		}
	}

	private bool LogoAuRepos()
	{
		if (intro == null || intro.AuRepos)
		{
			return true;
		}

		// Filet de sécurité : si l'intro ne signale jamais « AuRepos », on passe
		// la main au bout de l'entrée plus une marge.
		return Time.unscaledTime - logoShownAt >= logoEntranceDuration + margeDuRepos;
	}

	private bool LeLogoPeutSortir()
	{
		// The logo may leave only after the entrance duration plus the 0.6 s hold and once it is
		// at rest. Both conditions must hold.
		return Time.unscaledTime - logoShownAt >= LogoMinimumDisplayDuration && LogoAuRepos();
	}

	/// <summary>
	/// The finally block sets attenteDuContenuFinie even if the barrier coroutine is stopped. This
	/// lets the wait loop in ShowLogos end.
	/// </summary>
	private IEnumerator SuivreLAttenteDuContenu(IEnumerator barriere)
	{
		try
		{
			yield return StartCoroutine(barriere);
		}
		finally
		{
			attenteDuContenuFinie = true;
		}
	}

	IEnumerator ShowLogos()
	{
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/startup");
		logoShownAt = Time.unscaledTime;
		EntrerLeLogotype();
		int framesAuDebut = Time.frameCount;

		IEnumerator barriere = ContentUpdateBarriere.Attendre("startup");
		if (barriere != null)
		{
			try
			{
				attenteDuContenuFinie = false;
				Coroutine attenteDuContenu = StartCoroutine(SuivreLAttenteDuContenu(barriere));
				// The loop ends when the content wait finishes or the logo is allowed to leave,
				// whichever happens first.
				while (!attenteDuContenuFinie && !LeLogoPeutSortir())
				{
					yield return null;
				}

				if (!attenteDuContenuFinie)
				{
					// The preparation screen appears only when the content wait outlasts the logo.
					// The finally block removes it in either case.
					yield return UI2PreparationDeBoot.PoserLEcran();
				}
				yield return attenteDuContenu;
			}
			finally
			{
				UI2PreparationDeBoot.Retirer();
			}
		}

		// Donor preloading waits for the logo to rest, then runs alongside the scene load.
		Coroutine donneurResident = StartCoroutine(PrechargerLeDonneurApresLEntree());

		// La scène de jeu et les scènes de cosmétique se chargent ensemble.
		CosmeticGardeDuBord.ChargerLaTableDuCatalogueAsync();
		yield return StartCoroutine(LoadGameScene());
		yield return donneurResident;

		// Receives 4 together with a real-time clock delegate.
		yield return CosmeticGardeDuBord.AttendreAuDemarrage(4d, () => Time.realtimeSinceStartupAsDouble);

		while (!LeLogoPeutSortir())
		{
			yield return null;
		}

		Singleton<UIManager>.Instance.Init();
		progression.Avancer(UI2ProgressionDeChargement.EtapeDActivation.InterfaceInitialisee);

		Debug.Log($"[BBBUI2] UI2_CHARGEMENT_FRAMES phase=splash secondes={(Time.unscaledTime - logoShownAt):F2} frames={Time.frameCount - framesAuDebut} progression={progression.Valeur:F4}");

		// Logos fade out one after another, each taking hideDuration, which is 0.4 s.
		for (int i = 0; i < logos.Length; i++)
		{
			yield return StartCoroutine(HideLogo(logos[i]));
		}
		UI2VoileDeBoot.Poser();
		// The veil is placed before the boot camera is switched off, so no frame shows without it.
		camera.SetActive(false);
		yield return StartCoroutine(UI2VoileDeBoot.Lever());
		gameObject.SetActive(false);
	}

	IEnumerator HideLogo(RectTransform logo)
	{
		// SetUpdate(true) makes the fade run on unscaled time. This matches the real-time wait
		// that follows it.
		logo.GetComponent<CanvasGroup>().DOFade(0f, hideDuration).SetEase(EaseDeSortie).SetUpdate(true);
		yield return new WaitForSecondsRealtime(hideDuration);
		logo.gameObject.SetActive(false);
	}

	IEnumerator PrechargerLeDonneurApresLEntree()
	{
		while (!LogoAuRepos())
		{
			yield return null;
		}

		yield return HermesRuntimeCharacterFactory.PrechargerLeDonneur();
	}

	IEnumerator LoadGameScene()
	{
		float timer = 0f;
		int framesDeLaScene = Time.frameCount;
		float frameMax = 0f;

		// The load is skipped when GameScene is already loaded. The step is still reported, and
		// the scene is still activated and set up.
		if (!SceneManager.GetSceneByName("GameScene").isLoaded)
		{
			AsyncOperation loadOperation = SceneManager.LoadSceneAsync("GameScene", LoadSceneMode.Additive);
			loadOperation.allowSceneActivation = false;

			while (!loadOperation.isDone)
			{
				progression.Avancer(
					UI2ProgressionDeChargement.Phase.ChargementDeLaScene,
					UI2ProgressionDeChargement.FractionDepuisUnity(loadOperation.progress));

				// While allowSceneActivation is false, Unity holds progress at 0.9. Activation is
				// released only at that point and once the logo is at rest, so activating the
				// scene does not stall the logo entrance.
				if (loadOperation.progress >= 0.9f && LogoAuRepos())
				{
					loadOperation.allowSceneActivation = true;
				}

				timer += Time.unscaledDeltaTime;
				if (Time.unscaledDeltaTime > frameMax) frameMax = Time.unscaledDeltaTime;
				yield return null; // Attend la prochaine frame
			}
		}

		Debug.Log($"[BBBUI2] UI2_CHARGEMENT_FRAMES phase=chargement-scene secondes={timer:F2} frames={Time.frameCount - framesDeLaScene} frameMax={frameMax:F2}");

		progression.Avancer(UI2ProgressionDeChargement.EtapeDActivation.SceneActivee);

		// On utilise la scène chargée pour continuer l'initialisation
		SceneManager.SetActiveScene(SceneManager.GetSceneByName("GameScene"));

		// Attend que les scènes soient complètement chargées et activées
		yield return null; // Attend la prochaine frame pour que SceneManager soit synchronisé
							
		// Initialise le GameManager après le chargement complet de la scène
		Singleton<GameManager>.Instance.Setup();
		progression.Avancer(UI2ProgressionDeChargement.EtapeDActivation.PartieConfiguree);
							
		// Attendre au moins une frame pour s'assurer que GameManager est complètement initialisé
		yield return null;
	}
}
