/*
 * Holds the player's settings, loads them from JSON with Unity's JsonUtility, and upgrades old
 * saves in place. The constructor builds fresh settings that are already at the current camera and
 * touch layout versions. FromJson starts from those defaults but sets both version numbers to 0,
 * so the migrations run for anything the file does not overwrite. NormalizeCameraInputOptions,
 * NormaliserLaDispositionTactile and NormalizeDisplayMode then bring values into range. The camera
 * migration fills keys on the keyboardTwoBindings seat from BindingsVivants defaults without
 * replacing any key that is already set.
 */
using System;
using Newtonsoft.Json.Linq;
using Rewired;
using UnityEngine;

[Serializable]
public class GameOptions
{
	public GameOptions()
	{
		language = "";
		secondKeyboardAllowed = false;
		xinput = true;
		vibrationEnabled = true;
		touchControlsScale = 1f;
		touchControlsOpacity = 1f;
		touchControlsLeftHanded = false;
		touchControlsOffsets = "";
		touchControlsLayoutVersion = 2;
		touchControlsMeleeDrag = false;
		screenShakeEnabled = true;
		freezeFramesEnabled = true;
		conventionMode = false;
		showButtonHints = true;
		showRoundTips = false;
		uiReducedMotion = false;
		uiTraceAffichage = true;
		telemetryShareUsage = true;
		recordReplays = false;
		enableSlowMo = true;
		cameraInputOptionsVersion = 3;
		cameraInputProfile = CameraInputProfile.Automatic;
		independentAimEnabled = false;
		mouseAimSensitivity = 1f;
		rightStickAimDeadZone = 0.35f;
		inputDevicePreference = 0;
		graphicsResolutionWidth = 0;
		graphicsResolutionHeight = 0;
		graphicsQuality = 1;
		graphicsVsync = 1;
		graphicsFullscreen = FullScreenMode.FullScreenWindow;
		sfxVolume = 7;
		musicVolume = 7;
		musicMuted = false;
		keyboardOneBindings = new KeyBindings();
		keyboardTwoBindings = new KeyBindings();
		hideDLCOneAnnouncement = false;
		hideDLCTwoAnnouncement = false;
		botsWearHats = false;
		onlineTimeEffects = false;
		othersEffectsReduced = false;
		othersEmotesFilter = 0;
		colorblindMode = false;
		notificationsSocial = true;
		notificationsRewards = true;
		notificationsReturnBonus = true;
		notificationsCreations = true;
		notificationsSystem = true;
	}

	public static GameOptions FromJson(string json)
	{
		JObject jobject = JObject.Parse(json);
		// The versions are set to 0 before the overwrite because JsonUtility.FromJsonOverwrite
		// only replaces fields present in the JSON. A save without these fields therefore keeps 0
		// and gets migrated, while a current save restores its own numbers.
		GameOptions gameOptions = new GameOptions
		{
			cameraInputOptionsVersion = 0,
			touchControlsLayoutVersion = 0
		};
		JsonUtility.FromJsonOverwrite(json, gameOptions);
		return gameOptions;
	}

	/// <summary>
	/// Returns true only when it changed something. A save at version 0 or 1 loses its stored
	/// offsets and becomes version 2, and a second call then returns false.
	/// </summary>
	public bool NormaliserLaDispositionTactile()
	{
		// La v2 garde les réglages de taille, d'opacité et de main.
		// Les anciennes dispositions sauvegardées sont écartées seulement lors du premier retour à la version courante.
		if (touchControlsLayoutVersion >= 2)
		{
			return false;
		}
		touchControlsOffsets = "";
		touchControlsLayoutVersion = 2;
		return true;
	}

	/// <summary>
	/// Migrations run in ascending order, and each one raises cameraInputOptionsVersion to its own
	/// step. A version 0 save passes through all three, while a version 2 save only gets the mouse
	/// seat key changes. The range checks and clamps below run on every call.
	/// </summary>
	public void NormalizeCameraInputOptions()
	{
		if (cameraInputOptionsVersion < 1)
		{
			cameraInputProfile = CameraInputProfile.Automatic;
			mouseAimSensitivity = 1f;
			rightStickAimDeadZone = 0.35f;
			cameraInputOptionsVersion = 1;
		}
		if (cameraInputOptionsVersion < 2)
		{
			independentAimEnabled = false;
			cameraInputOptionsVersion = 2;
		}
		if (cameraInputOptionsVersion < 3)
		{
			// Dash is moved off C before empty slots are filled, so a dash that is now LeftShift
			// already counts as an occupied key when the fills check for duplicates.
			MigrerLeDashDuSiegeSouris(keyboardTwoBindings);
			RemplirLesTouchesVidesDuSiegeSouris(keyboardTwoBindings);
			cameraInputOptionsVersion = 3;
		}
		// Any stored value outside the Automatic to ProfessionalZoomOut range falls back to
		// Automatic.
		if (cameraInputProfile < CameraInputProfile.Automatic || cameraInputProfile > CameraInputProfile.ProfessionalZoomOut)
		{
			cameraInputProfile = CameraInputProfile.Automatic;
		}
		if (inputDevicePreference < 0 || inputDevicePreference > 2)
		{
			inputDevicePreference = 0;
		}
		// Clamping runs after migration. For example, a saved sensitivity of 8 becomes 5, 0
		// becomes 0.2, and a dead zone of 0.05 becomes 0.1.
		mouseAimSensitivity = Mathf.Clamp(mouseAimSensitivity, MouseAimSensitivityMinimum, 5f);
		rightStickAimDeadZone = Mathf.Clamp(rightStickAimDeadZone, 0.1f, 0.9f);
	}

	public bool ReparerLesCommandesVides()
	{
		return KeyBindingEdit.ReparerLesCommandesVides(keyboardOneBindings, keyboardTwoBindings);
	}

	public static void MigrerLeDashDuSiegeSouris(KeyBindings siegeSouris)
	{
		// Ce Clavier-Souris reçoit Maj seulement quand le Dash personnalisé est encore sur C.
		// La comparaison garde les réglages personnalisés qui pointent déjà vers une autre touche que C.
		if (siegeSouris == null || !siegeSouris.useCustomBindings)
		{
			return;
		}
		KeyCode dash = siegeSouris.Dash;
		KeyCode keyCode = KeyCode.C;
		if (dash == keyCode)
		{
			siegeSouris.Dash = KeyCode.LeftShift;
		}
	}

	public static void RemplirLesTouchesVidesDuSiegeSouris(KeyBindings siegeSouris)
	{
		// Les touches par défaut de première installation suivent le siège Clavier-Souris.
		// Ces actions saisies restent intactes : la migration n'écrase donc aucun conflit réel, seulement les emplacements encore vides.
		// Elle ne fait pas une copie de l'autre siège et n'utilise que les cinq actions réellement directes.
		if (siegeSouris == null || !siegeSouris.useCustomBindings)
		{
			return;
		}
		// The assignments run one after another, and ToucheDUsineSiVide reads the seat's current
		// keys. A default placed into MoveUp therefore already counts as taken when MoveDown,
		// MoveRight, MoveLeft and Dash are checked.
		siegeSouris.MoveUp = ToucheDUsineSiVide(siegeSouris, siegeSouris.MoveUp, 1, Pole.Positive);
		siegeSouris.MoveDown = ToucheDUsineSiVide(siegeSouris, siegeSouris.MoveDown, 1, Pole.Negative);
		siegeSouris.MoveRight = ToucheDUsineSiVide(siegeSouris, siegeSouris.MoveRight, 0, Pole.Positive);
		siegeSouris.MoveLeft = ToucheDUsineSiVide(siegeSouris, siegeSouris.MoveLeft, 0, Pole.Negative);
		siegeSouris.Dash = ToucheDUsineSiVide(siegeSouris, siegeSouris.Dash, 2, Pole.Positive);
	}

	/// <summary>
	/// Keeps the current key unless it is None and BindingsVivants returns a default other than
	/// None for this action and pole. Even then, the default is used only if none of the seat's
	/// eight bound actions already holds it; otherwise the slot stays None.
	/// </summary>
	private static KeyCode ToucheDUsineSiVide(KeyBindings siege, KeyCode actuelle, int action, Pole pole)
	{
		KeyCode toucheParDefaut;
		if (actuelle != KeyCode.None
			|| !BindingsVivants.TryToucheParDefautDuPole(action, 4, pole, out toucheParDefaut)
			|| toucheParDefaut == KeyCode.None)
		{
			return actuelle;
		}
		if (siege.MoveUp == toucheParDefaut
			|| siege.MoveDown == toucheParDefaut
			|| siege.MoveRight == toucheParDefaut
			|| siege.MoveLeft == toucheParDefaut
			|| siege.Dash == toucheParDefaut
			|| siege.Swipe == toucheParDefaut
			|| siege.Throw == toucheParDefaut
			|| siege.Back == toucheParDefaut)
		{
			return actuelle;
		}
		return toucheParDefaut;
	}

	/// <summary>
	/// Any mode other than Windowed, such as exclusive fullscreen or a maximized window, becomes
	/// FullScreenWindow.
	/// </summary>
	public void NormalizeDisplayMode()
	{
		if (graphicsFullscreen != FullScreenMode.Windowed)
		{
			graphicsFullscreen = FullScreenMode.FullScreenWindow;
		}
	}

	/// <summary>
	/// The constructor and the last migration step write 3 directly rather than using this
	/// constant, so a new migration step needs all three raised together.
	/// </summary>
	public const int CurrentCameraInputOptionsVersion = 3;

	public const int DefaultVolume = 7;

	public string language;

	public bool secondKeyboardAllowed;

	public bool recordReplays;

	public bool vibrationEnabled;

	public bool screenShakeEnabled;

	public bool freezeFramesEnabled;

	public bool conventionMode;

	public bool showButtonHints;

	public bool showRoundTips;

	// Coupe les animations décoratives d’UI.
	public bool uiReducedMotion;

	public bool uiTraceAffichage;

	public bool xinput;

	public bool enableSlowMo;

	public int cameraInputOptionsVersion;

	public CameraInputProfile cameraInputProfile;

	public bool independentAimEnabled;

	public float mouseAimSensitivity;

	public const float MouseAimSensitivityMinimum = 0.2f;

	public const float MouseAimSensitivityMaximum = 5f;

	public const float MouseAimSensitivityDefault = 1f;

	public float rightStickAimDeadZone;

	public int inputDevicePreference;

	public const int InputDeviceAutomatic = 0;

	public const int InputDeviceKeyboard = 1;

	public const int InputDeviceGamepad = 2;

	public int graphicsQuality;

	public int graphicsVsync;

	public int graphicsResolutionWidth;

	public int graphicsResolutionHeight;

	public FullScreenMode graphicsFullscreen;

	public int sfxVolume;

	public int musicVolume;

	public bool musicMuted;

	public KeyBindings keyboardOneBindings;

	public KeyBindings keyboardTwoBindings;

	public bool hideDLCOneAnnouncement;

	public bool botsWearHats;

	public bool hideDLCTwoAnnouncement;

	public bool onlineTimeEffects;

	public bool telemetryShareUsage;

	public bool othersEffectsReduced;

	public bool colorblindMode;

	public int othersEmotesFilter;

	public float touchControlsScale;

	public float touchControlsOpacity;

	public bool touchControlsLeftHanded;

	public string touchControlsOffsets;

	/// <summary>
	/// Matches the 2 written directly by the constructor and by NormaliserLaDispositionTactile.
	/// </summary>
	public const int CurrentTouchControlsLayoutVersion = 2;

	public int touchControlsLayoutVersion;

	public bool touchControlsMeleeDrag;

	// Filtres du centre de notifications.
	public bool notificationsSocial;

	public bool notificationsRewards;

	public bool notificationsReturnBonus;

	public bool notificationsCreations;

	public bool notificationsSystem;
}
