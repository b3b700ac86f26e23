/*
 * Tracks which input device the player is using as one genre (keyboard-mouse, gamepad or touch),
 * plus, separately, the device of the last action, the pad layout family and whether keyboard
 * navigation is on. Update polls touch, navigation keys, mouse and gamepads each frame and then
 * picks the genre, with the stored preference (0 automatic, 1 keyboard-mouse, 2 pad) overriding
 * detection. ArmerLeForcage can freeze the family and the genre from environment variables; once
 * the genre is frozen, Update returns at once and AppliquerLaPreference only stores the value.
 * Genre, family and keyboard-navigation changes raise Change through Notifier, which logs listener
 * exceptions instead of letting them escape; held-device changes raise AppareilTenuChange.
 * EnsureInstance creates one persistent instance during play, and any duplicate destroys itself in
 * Awake.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// QUEL APPAREIL TIENT LE DOIGT — clavier-souris, manette ou tactile.
	///
	/// Un seul genre ENTIER, pas deux booléens qui peuvent être vrais en même
	/// temps dès que les deux mains sont là. Chaque bascule prévient
	/// <see cref="Change"/>.</summary>
	[DisallowMultipleComponent]
	public sealed class UI2Peripherique : MonoBehaviour
	{
		/// <summary>Force le genre : <c>manette</c>, <c>tactile</c>, sinon
		/// clavier-souris, comparé sans casse.</summary>
		public const string ForcageEnvironmentVariable = "SOLVEDEX_UI2_PERIPHERIQUE";
		public const string ForcageFamilleEnvironmentVariable = "SOLVEDEX_UI2_MANETTE";
		public enum Genre { ClavierSouris, Manette, Tactile }
		public const string ObjectName = "UI2Peripherique";
		public const string BasculeTag = "UI2_PERIPHERIQUE";
		// La manette compte comme employée au-delà de ces seuils.
		public const float SeuilStick = 0.35f;
		public const float SeuilGachette = 0.3f;
		/// <summary>La souris qui bouge de moins que ça, c'est du bruit.</summary>
		public const float SeuilSouris = 2f;
		/// <summary>
		/// Only ArmerLeForcage sets this and only ResetForTests clears it; while it is set,
		/// ManetteEnMain follows the forced genre.
		/// </summary>
		private static bool fige;
		private static bool familleFigee;
		private static UI2PadDisposition famille;
		/// <summary>
		/// Kept in 0..2; AppliquerLaPreference turns any other value into 0.
		/// </summary>
		private static int preference;
		private static UI2Peripherique instance;
		private static Genre courant = Genre.ClavierSouris;
		/// <summary>
		/// Can differ from courant: with preference 1, Update can still mark a pad as held while
		/// the genre stays keyboard-mouse.
		/// </summary>
		private static bool manetteEnMain;   // l'APPAREIL de la dernière action
		private static bool navigationClavier;

		public static UI2PadDisposition Famille { get { return famille; } }

		public static void PoserLaFamille(UI2PadDisposition nouvelle)
		{
			if (famille == nouvelle) return;
			famille = nouvelle;
			Debug.Log("[BBBUI2] UI2_PERIPHERIQUE famille=" + nouvelle);
			Notifier();
		}

		public static UI2PadDisposition VersDisposition(Rewired.FamilleDeManette materielle)
		{
			// Every family other than PlayStation maps to the Xbox layout.
			return materielle == Rewired.FamilleDeManette.PlayStation ? UI2PadDisposition.PlayStation : UI2PadDisposition.Xbox;
		}

		public static bool EstFige { get { return fige; } }

		/// <summary>Lit les variables de forçage et fige la famille et le genre qu'elles donnent.</summary>
		public static void ArmerLeForcage()
		{
			string forceFamille = UI2Dev.ReadGuardedEnvironmentVariable(ForcageFamilleEnvironmentVariable);
			if (!string.IsNullOrEmpty(forceFamille))
			{
				// A case-insensitive "playstation" gives PlayStation; any other non-empty value
				// gives Xbox.
				PoserLaFamille(string.Equals(forceFamille, "playstation", StringComparison.OrdinalIgnoreCase) ? UI2PadDisposition.PlayStation : UI2PadDisposition.Xbox);
				familleFigee = true;
				Debug.Log("[BBBUI2] UI2_PERIPHERIQUE_FIGE famille=" + famille);
			}
			string forceGenre = UI2Dev.ReadGuardedEnvironmentVariable(ForcageEnvironmentVariable);
			if (string.IsNullOrEmpty(forceGenre)) return;
			if (string.Equals(forceGenre, "manette", StringComparison.OrdinalIgnoreCase)) Poser(Genre.Manette);
			else if (string.Equals(forceGenre, "tactile", StringComparison.OrdinalIgnoreCase)) Poser(Genre.Tactile);
			else Poser(Genre.ClavierSouris);
			fige = true;
			// Poser ran before fige was set, so it only updated the held device if the preference
			// was 0; this line aligns it with the forced genre whatever the preference.
			PoserLAppareilTenu(courant == Genre.Manette);
			Debug.Log("[BBBUI2] UI2_PERIPHERIQUE_FIGE genre=" + courant);
		}

		/// <summary>0 = automatique, 1 = clavier-souris, 2 = manette.</summary>
		public static int Preference { get { return preference; } }

		public static void AppliquerLaPreference(int valeur)
		{
			// For example -1 or 5 falls back to 0, automatic.
			if (valeur < 0 || valeur > 2) valeur = 0;
			preference = valeur;
			if (fige) return;
			if (preference == 1) { Poser(Genre.ClavierSouris); return; }
			if (preference == 2) { Poser(Genre.Manette); return; }
			// Automatic mode: the genre follows the device of the last action.
			Poser(manetteEnMain ? Genre.Manette : Genre.ClavierSouris);
		}

		public static void ChargerLaPreferenceDuJeu()
		{
			try
			{
				// Without a settings manager, or if reading the options throws, the preference and
				// genre stay as they are.
				if (!Singleton<SettingsManager>.InstanceExists) return;
				GameOptions options = Singleton<SettingsManager>.Instance.GameOptions;
				if (options != null) AppliquerLaPreference(options.inputDevicePreference);
			}
			catch (Exception)
			{
			}
		}

		public static Genre Courant { get { return courant; } }

		public static bool ManetteActive { get { return courant == Genre.Manette; } }

		public static bool ManetteEnMain
		{
			get { return fige ? courant == Genre.Manette : manetteEnMain; }
		}

		public static void PoserLAppareilTenu(bool manette)
		{
			// Only a real change raises AppareilTenuChange; a listener exception is logged and
			// does not stop the caller.
			if (manetteEnMain == manette) return;
			manetteEnMain = manette;
			try
			{
				AppareilTenuChange?.Invoke();
			}
			catch (Exception e)
			{
				Debug.LogError("[BBBUI2] UI2_PERIPHERIQUE_APPAREIL_ECHEC type=" + e.GetType().Name);
			}
		}

		internal static event Action AppareilTenuChange;

		public static bool NavigationClavier { get { return navigationClavier; } }

		/// <summary>
		/// Focus always shows for pad and touch; with keyboard-mouse only after a navigation key.
		/// </summary>
		public static bool FocusVisible { get { return courant != Genre.ClavierSouris || navigationClavier; } }

		public static void PoserNavigationClavier(bool active)
		{
			if (navigationClavier == active) return;
			navigationClavier = active;
			Debug.Log("[BBBUI2] UI2_PERIPHERIQUE navigationClavier=" + (active ? 1 : 0));
			Notifier();
		}

		public static bool UneToucheDeNavigationVientDEtrePressee()
		{
			Keyboard clavier = Keyboard.current;
			// While UI2MenuBase.UneSaisieDeTexteALaMain reports true, these keys never count as
			// navigation.
			if (clavier == null || UI2MenuBase.UneSaisieDeTexteALaMain()) return false;
			return clavier.upArrowKey.wasPressedThisFrame || clavier.downArrowKey.wasPressedThisFrame
				|| clavier.leftArrowKey.wasPressedThisFrame || clavier.rightArrowKey.wasPressedThisFrame
				|| clavier.tabKey.wasPressedThisFrame || clavier.enterKey.wasPressedThisFrame
				|| clavier.numpadEnterKey.wasPressedThisFrame;
		}

		public static bool LaSourisAgit()
		{
			Mouse souris = Mouse.current;
			if (souris == null) return false;
			if (souris.leftButton.isPressed || souris.rightButton.isPressed || souris.middleButton.isPressed) return true;
			// Squared comparison: a 1.5-pixel move gives 2.25, under 4, and is ignored; a 3-pixel
			// move gives 9 and counts.
			if (souris.delta.ReadValue().sqrMagnitude > SeuilSouris * SeuilSouris) return true;
			return Mathf.Abs(souris.scroll.ReadValue().y) > 0.01f;
		}

		public static int Bascules { get; private set; }

		public static void Poser(Genre genre)
		{
			// Runs before the early return, so it applies even when the genre does not change;
			// with preference 1 or 2 it leaves the held device alone.
			if (fige || preference == 0) PoserLAppareilTenu(genre == Genre.Manette);
			if (courant == genre) return;
			courant = genre;
			// Counts genre changes since the last ResetForTests.
			Bascules++;
			Debug.Log("[BBBUI2] UI2_PERIPHERIQUE genre=" + genre + " bascules=" + Bascules);
			Notifier();
		}

		public static void ResetForTests()
		{
			courant = Genre.ClavierSouris;
			fige = false;
			famille = UI2PadDisposition.Xbox;
			familleFigee = false;
			preference = 0;
			navigationClavier = false;
			manetteEnMain = false;
			Bascules = 0;
			if (instance != null)
			{
				DestroyImmediate(instance.gameObject);
				instance = null;
			}
		}

		public static event Action Change;

		private static void Notifier()
		{
			// The local copy keeps a listener unsubscribing between the check and the call from
			// leaving a null delegate.
			Action change = Change;
			if (change == null) return;
			try
			{
				change();
			}
			catch (Exception e)
			{
				Debug.LogError("[BBBUI2] UI2_PERIPHERIQUE_ECHEC type=" + e.GetType().Name + " message=" + e.Message);
			}
		}

		public static UI2Peripherique EnsureInstance()
		{
			if (instance != null) return instance;
			if (!Application.isPlaying) return null;
			// DontSave plus DontDestroyOnLoad keeps the object across scene loads; outside play
			// mode nothing is created and null is returned.
			GameObject go = new GameObject(ObjectName) { hideFlags = HideFlags.DontSave };
			DontDestroyOnLoad(go);
			instance = go.AddComponent<UI2Peripherique>();
			return instance;
		}

		private void Awake()
		{
			if (instance != null && instance != this)
			{
				Destroy(gameObject);
				return;
			}
			instance = this;
		}

		private void OnDestroy()
		{
			if (instance == this) instance = null;
		}

		private void Update()
		{
			if (fige) return;
			Touchscreen ecran = Touchscreen.current;
			// A touch wins over everything else: keyboard navigation goes off, the held device
			// becomes non-pad, the genre becomes Tactile, and the rest of the frame is skipped.
			if (ecran != null && ecran.primaryTouch.press.isPressed)
			{
				PoserNavigationClavier(false);
				PoserLAppareilTenu(false);
				Poser(Genre.Tactile);
				return;
			}
			// A navigation key turns keyboard navigation on; mouse activity turns it off only when
			// it is on.
			if (UneToucheDeNavigationVientDEtrePressee()) PoserNavigationClavier(true);
			else if (navigationClavier && LaSourisAgit()) PoserNavigationClavier(false);

			Gamepad manette = ManetteEmployee();
			if (manette != null)
			{
				// The family comes from the layout of the pad actually being used, unless
				// ArmerLeForcage froze it.
				if (!familleFigee) PoserLaFamille(VersDisposition(Rewired.BindingsVivants.FamilleDuLayout(manette.layout)));
				PoserLAppareilTenu(true);
			}
			else if (LeClavierOuLaSourisEstEmploye())
			{
				PoserLAppareilTenu(false);
			}

			// Touch stays current until a pad, key or mouse is used; in any genre, a frame in
			// which nothing is used keeps the current genre.
			if (courant == Genre.Tactile && !LaManetteEstEmployee() && !LeClavierOuLaSourisEstEmploye()) return;
			// A non-automatic preference reimposes its genre every frame, whatever was detected.
			if (preference == 1) { Poser(Genre.ClavierSouris); return; }
			if (preference == 2) { Poser(Genre.Manette); return; }
			if (LaManetteEstEmployee()) { Poser(Genre.Manette); return; }
			if (LeClavierOuLaSourisEstEmploye()) Poser(Genre.ClavierSouris);
		}

		public static bool LaManetteEstEmployee()
		{
			return ManetteEmployee() != null;
		}

		public static Gamepad ManetteEmployee()
		{
			ReadOnlyArray<Gamepad> manettes = Gamepad.all;
			// The first used pad in Gamepad.all order is returned.
			for (int i = 0; i < manettes.Count; i++)
			{
				if (EstEmployee(manettes[i])) return manettes[i];
			}
			return null;
		}

		private static bool EstEmployee(Gamepad pad)
		{
			// A pad that is no longer added to the system is never counted as used.
			if (pad == null || !pad.added) return false;
			if (pad.buttonSouth.isPressed || pad.buttonEast.isPressed || pad.buttonWest.isPressed || pad.buttonNorth.isPressed
				|| pad.startButton.isPressed || pad.selectButton.isPressed
				|| pad.leftShoulder.isPressed || pad.rightShoulder.isPressed
				|| pad.leftStickButton.isPressed || pad.rightStickButton.isPressed
				|| pad.dpad.up.isPressed || pad.dpad.down.isPressed || pad.dpad.left.isPressed || pad.dpad.right.isPressed)
				return true;
			if (pad.leftTrigger.ReadValue() > SeuilGachette || pad.rightTrigger.ReadValue() > SeuilGachette) return true;
			// Magnitude above 0.35: a stick at (0.3, 0.2) gives about 0.36 and counts, while (0.3,
			// 0.1) gives about 0.32 and does not.
			return pad.leftStick.ReadValue().magnitude > SeuilStick || pad.rightStick.ReadValue().magnitude > SeuilStick;
		}

		public static bool LeClavierOuLaSourisEstEmploye()
		{
			Keyboard clavier = Keyboard.current;
			// Unlike LaSourisAgit, any pressed key also counts here.
			if (clavier != null && clavier.anyKey.isPressed) return true;
			Mouse souris = Mouse.current;
			if (souris == null) return false;
			if (souris.leftButton.isPressed || souris.rightButton.isPressed || souris.middleButton.isPressed) return true;
			return souris.delta.ReadValue().sqrMagnitude > SeuilSouris * SeuilSouris || Mathf.Abs(souris.scroll.ReadValue().y) > 0.01f;
		}
	}
}
