/*
 * Builds the Settings menu's rows for each tab and the labels of choice values, and reads and
 * writes the player's settings against the game's SettingsManager.GameOptions. The menu reads
 * through Valeur, which returns a staged value when there is one and the game's value otherwise.
 * It writes through Poser, which either writes at once for keys in EstEnDirect, saving after a
 * short quiet delay, or stages the value in enAttente until Appliquer writes everything, applies
 * audio, graphics and controller changes, and saves. Key rebinding on keyboard two goes through
 * PoserLaTouche, which snapshots both binding tables, binds, checks that the binding was applied,
 * and restores the snapshot otherwise. All state is static and shared: the staged map, the
 * direct-save map with its timestamp, and flags that Ecrire sets and Appliquer reads.
 */
using I2.Loc;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
	/// <summary>Les réglages du menu Paramètres : les valeurs du joueur, écrites dans les réglages du jeu.</summary>
	public static class UI2Reglages
	{
		/// <summary>
		/// Maximum of the music and effects sliders and the clamp applied when either volume is
		/// written, so stored volumes stay between 0 and 10.
		/// </summary>
		public const int VolumeMaximum = 10;

		/// <summary>
		/// Setting keys matched in several switches; ValeurDuJeu reads CleMouvementReduit from
		/// UI2Motion rather than GameOptions, and Poser sends CleConseilsCombat and
		/// CleEntrainementDesBots straight to their own Basculer methods.
		/// </summary>
		public const string CleMouvementReduit = "uiReducedMotion";
		public const string CleModeDaltonien = "colorblindMode";
		public const string CleEntrainementDesBots = "botTrainingHelp";
		public const string CleConseilsCombat = "combatGuideEnabled";
		public const int VolumeParDefaut = 7;
		public const string CapaciteEcriture = "settings_write";
		/// <summary>
		/// Reason code put in Ligne.raison of key and action rows built closed, that is, when the
		/// ouvert flag passed to Touche or Action is false.
		/// </summary>
		public const string CapaciteMateriel = "settings_hardware";
		public const string RaisonReplays = "settings_replays";
		/// <summary>
		/// Sensitivity is kept in hundredths: 20 to 500 here matches the 0.2 to 5.0 clamp in
		/// Ecrire, and the default 100 means 1.0. DefautCompile also uses SensibiliteParDefaut as
		/// the 100 percent default of touch button size and opacity.
		/// </summary>
		public const int SensibiliteMinimum = 20;
		public const int SensibiliteMaximum = 500;
		public const int SensibiliteParDefaut = 100;
		/// <summary>
		/// Tags that follow "[BBBUI2]" in console lines for applied writes, staged changes and a
		/// refused Appliquer.
		/// </summary>
		public const string EcritureTag = "UI2_REGLAGES_ECRITS";
		public const string ChangementTag = "UI2_REGLAGE_CHANGE";
		public const string ApplicationRefuseeTag = "UI2_REGLAGES_APPLICATION_REFUSEE";

		/// <summary>
		/// Row kinds: Curseur is a slider bounded by minimum and maximum, Bascule a 0/1 toggle,
		/// Lecture a read-only row, Choix an index into OptionsDe, Action a button carrying an
		/// action id, Touche a rebindable key, and Ecran a row that opens the screen named in
		/// action.
		/// </summary>
		public enum Nature { Curseur, Bascule, Lecture, Choix, Action, Touche, Ecran }

		/// <summary>
		/// LignesDe has no case for Compte, so that tab gets an empty array; TermesDAide walks
		/// every value of this enum.
		/// </summary>
		public enum Onglet { Jeu, Video, Audio, Controles, Compte, Langue }

		/// <summary>Une ligne de réglage, telle que le menu les affiche.</summary>
		public struct Ligne
		{
			/// <summary>
			/// Setting key given to Valeur and Poser; Ecran and Action rows carry
			/// "keyboardOneBindings" and key rows carry CleDesTouches instead of a real value key.
			/// </summary>
			public string cle;
			/// <summary>
			/// Localisation term of the label, with repli as the text shown when the term does not
			/// resolve.
			/// </summary>
			public string terme;
			public string repli;
			public Nature nature;
			/// <summary>
			/// Slider bounds, meaningful only on Curseur rows; minimum stays 0 unless the caller
			/// sets it after building the row.
			/// </summary>
			public int maximum;
			public int minimum;
			public bool valeurBrute;
			/// <summary>
			/// Set only on the mouse sensitivity row, whose value is in hundredths.
			/// </summary>
			public bool enCentiemes;
			public bool echelleLog;
			/// <summary>
			/// Reason code for an unavailable row; builders set it to an empty string, but Ecran
			/// leaves it null when nothing is missing, so test it with IsNullOrEmpty.
			/// </summary>
			public string raison;
			/// <summary>
			/// For Action rows the action id, for Ecran rows the target screen, and for key rows
			/// the game action name or a fixed command such as CommandeViser.
			/// </summary>
			public string action;
			/// <summary>
			/// Direction on the action's axis for key rows, paired with action when reading or
			/// binding; Dash uses 0.
			/// </summary>
			public int axe;
		}

		/// <summary>
		/// Returns true, so Materiel rows are built as choices, key rows as editable Touche rows,
		/// and the edition checks in the write paths pass.
		/// </summary>
		public static bool EditionPermise => true;

		/// <summary>
		/// Exposes the shared options model through its interface; nothing else in this class reads
		/// it.
		/// </summary>
		public static IUI2ModeleDeReglage Modele => UI2ModeleDesOptions.Instance;

		/// <summary>Le terme d'aide d'une ligne : son terme suivi de "_aide".</summary>
		public static string TermeDAide(string terme)
			=> string.IsNullOrEmpty(terme) ? string.Empty : terme + SuffixeDAide;

		/// <summary>
		/// Appended to a row's term to form its help term, for example "ui2_reglage_vsync" gives
		/// "ui2_reglage_vsync_aide".
		/// </summary>
		public const string SuffixeDAide = "_aide";

		/// <summary>Les termes d'aide de tous les onglets, lignes tactiles comprises.</summary>
		public static IEnumerable<string> TermesDAide
		{
			// Lazy iterator that builds rows through LignesDe, so the terms reflect the current
			// platform and availability flags at enumeration time.
			get
			{
				foreach (Onglet onglet in Enum.GetValues(typeof(Onglet)))
				{
					var lignes = LignesDe(onglet);
					// Rows with an empty term would give an empty help term and are skipped.
					if (lignes == null) continue;
					for (int i = 0; i < lignes.Count; i++)
					{
						string terme = TermeDAide(lignes[i].terme);
						if (!string.IsNullOrEmpty(terme)) yield return terme;
					}
				}
				// Touch rows are added separately because LignesDe only returns them on a mobile
				// platform; on mobile they are enumerated twice, so terms can repeat.
				var tactiles = LignesDeControlesTactiles(materiel: false);
				for (int i = 0; i < tactiles.Count; i++) yield return TermeDAide(tactiles[i].terme);
			}
		}

		#region Les lignes

		/// <summary>
		/// Rows are rebuilt on every call, in display order, and depend on EditionPermise, the
		/// platform and the availability of combat tips, bot training and external links.
		/// </summary>
		public static IList<Ligne> LignesDe(Onglet onglet)
		{
			// Read once so every hardware row of one call uses the same value.
			bool edition = EditionPermise;
			switch (onglet)
			{
				case Onglet.Audio:
					return new[]
					{
						Curseur("musicVolume", "ui2_reglage_musique", "MUSIC", VolumeMaximum),
						Curseur("sfxVolume", "ui2_reglage_effets", "EFFECTS", VolumeMaximum),
					};

				case Onglet.Jeu:
					// A List rather than an array so the optional Discord and quit rows can be
					// appended after the fixed rows.
					var jeu = new List<Ligne>(new[]
					{
						Ecran("UI2HowToScreen", "ui2_reglage_comment_jouer", "HOW TO PLAY"),
						UI2ConseilsCombat.Disponible
							? Bascule(CleConseilsCombat, "ui2_reglage_conseils_combat", "COMBAT TIPS")
							: Lecture(CleConseilsCombat, "ui2_reglage_conseils_combat", "COMBAT TIPS"),
						Bascule("screenShakeEnabled", "ui2_reglage_secousse", "SCREEN SHAKE"),
						Bascule("showButtonHints", "ui2_reglage_indices", "BUTTON HINTS"),
						Bascule(CleMouvementReduit, "ui2_reglage_mouvement", "REDUCED MOTION"),
						Bascule(CleModeDaltonien, "ui2_reglage_daltonien", "COLORBLIND MODE"),
						Choix("othersEmotesFilter", "ui2_reglage_emotes_autres", "OTHERS' EMOTES"),
						Choix("othersEffectsReduced", "ui2_reglage_effets_autres", "OTHERS' EFFECTS"),
						Ecran("UI2FeedbackScreen", "ui2_reglage_signaler", "REPORT A PROBLEM", "feedback_submit"),
						Bascule("telemetryShareUsage", "ui2_reglage_telemetrie", "SHARE USAGE DATA"),
						LigneDeLEntrainementDesBots(),
					});
					// The Discord row only appears when a link can be opened, and the quit row
					// only off mobile and console platforms.
					if (UI2LiensOfficiels.PeutOuvrirUnLien)
						jeu.Add(Action(true, ActionRejoindreLeDiscord, "ui2_reglage_discord", "JOIN THE DISCORD"));
					if (QuitterLeJeuPermis)
						jeu.Add(Action(true, ActionQuitterLeJeu, "ui2_reglage_quitter_jeu", "QUIT THE GAME"));
					return jeu;

				case Onglet.Video:
					// On mobile the Video tab shows only quality; resolution, V-Sync and display
					// mode are also refused by Ecrire there.
					if (MobilePlateforme.EstMobile)
						return new[]
						{
							// Sur mobile, seule la qualité se règle.
							Materiel(edition, "graphicsQuality", "ui2_reglage_qualite", "QUALITY"),
						};
					return new[]
					{
						Materiel(edition, "graphicsResolutionWidth", "ui2_reglage_resolution", "RESOLUTION"),
						Materiel(edition, "graphicsQuality", "ui2_reglage_qualite", "QUALITY"),
						edition
							? Bascule("graphicsVsync", "ui2_reglage_vsync", "V-SYNC")
							: Lecture("graphicsVsync", "ui2_reglage_vsync", "V-SYNC"),
						Materiel(edition, "graphicsFullscreen", "ui2_reglage_fenetre", "DISPLAY MODE"),
					};

				// On touch platforms this returns the touch rows instead of keyboard bindings.
				case Onglet.Controles:
					return LignesDeControles(edition);

				case Onglet.Langue:
					return new[] { Materiel(edition, "language", "ui2_reglage_langue", "LANGUAGE") };
			}
			// Reached for Onglet.Compte, which has no case above.
			return new Ligne[0];
		}

		/// <summary>
		/// The materiel flag only decides whether the input device row is a choice or read-only;
		/// every other touch row is editable.
		/// </summary>
		private static IList<Ligne> LignesDeControlesTactiles(bool materiel)
		{
			var lignes = new List<Ligne>();
			lignes.Add(Materiel(materiel, "inputDevicePreference", "ui2_reglage_peripherique", "INPUT DEVICE"));
			lignes.Add(Bascule("vibrationEnabled", "ui2_reglage_vibration_telephone", "VIBRATION"));
			// Touch size and opacity sliders are in percent: size runs from 70 to 130 and opacity
			// from 20 to 100, written back divided by 100 in Ecrire.
			var taille = Curseur(CleTailleDesCommandes, "ui2_reglage_taille_commandes", "BUTTON SIZE", Mathf.RoundToInt(130f));
			// Ligne is a struct, so the minimum is set on the local copy before it is added to the
			// list.
			taille.minimum = Mathf.RoundToInt(70f);
			lignes.Add(taille);
			var opacite = Curseur(CleOpaciteDesCommandes, "ui2_reglage_opacite_commandes", "BUTTON OPACITY", Mathf.RoundToInt(100f));
			opacite.minimum = Mathf.RoundToInt(20f);
			lignes.Add(opacite);
			lignes.Add(Bascule(CleGaucher, "ui2_reglage_gaucher", "LEFT-HANDED"));
			lignes.Add(Bascule(CleMeleeOrientable, "ui2_reglage_melee_orientable", "AIM MELEE BY DRAGGING"));
			// Action rows: arranging the buttons and resetting the controls are always built open.
			lignes.Add(Action(true, ActionPlacerLesCommandes, "ui2_reglage_placer_commandes", "ARRANGE THE BUTTONS"));
			lignes.Add(Action(true, ActionReinitialiserLesCommandes, "ui2_reglage_reinitialiser_commandes", "RESET THE CONTROLS"));
			return lignes;
		}

		/// <summary>
		/// Keyboard layout: device choice, XInput, vibration, mouse sensitivity, the five
		/// rebindable keys, the four fixed commands, then the restore button.
		/// </summary>
		private static IList<Ligne> LignesDeControles(bool materiel)
		{
			var lignes = new List<Ligne>();
			// Un appareil tactile ne voit pas les liaisons au clavier.
			if (CommandesTactilesServies)
				return LignesDeControlesTactiles(materiel);
			lignes.Add(Materiel(materiel, "inputDevicePreference", "ui2_reglage_peripherique", "INPUT DEVICE"));
			lignes.Add(materiel
				? Bascule("xinput", "ui2_reglage_xinput", "XINPUT")
				: Lecture("xinput", "ui2_reglage_xinput", "XINPUT"));
			lignes.Add(Bascule("vibrationEnabled", "ui2_reglage_vibration", "VIBRATION"));
			// Sensitivity slider runs from 20 to 500 hundredths; enCentiemes and echelleLog are
			// set on no other row.
			var sensibilite = Curseur("mouseAimSensitivity", "ui2_reglage_sensibilite", "MOUSE SENSITIVITY", SensibiliteMaximum);
			sensibilite.minimum = SensibiliteMinimum;
			sensibilite.enCentiemes = true;
			sensibilite.echelleLog = true;
			lignes.Add(sensibilite);
			// ToucheActions, ToucheAxes, ToucheTermes and ToucheReplis are read at the same index,
			// so the four arrays must keep the same length and order.
			for (int i = 0; i < ToucheTermes.Length; i++)
				lignes.Add(Touche(materiel, ToucheActions[i], ToucheAxes[i], ToucheTermes[i], ToucheReplis[i]));
			// Fixed commands become read-only rows whose action is the command id, which is how
			// EstUneCommandeDeSouris recognises the mouse ones.
			for (int i = 0; i < CommandesFixes.Length; i++)
				lignes.Add(CommandeFixe(CommandesFixes[i], CommandesFixesTermes[i], CommandesFixesReplis[i]));
			lignes.Add(Action(materiel, ActionRestaurerLesTouches, "ui2_reglage_restaurer_touches", "RESTORE DEFAULTS"));
			return lignes;
		}

		/// <summary>Les commandes tactiles sont-elles servies (plateforme mobile) ?</summary>
		public static bool CommandesTactilesServies => UnityEngine.Device.Application.isMobilePlatform;

		/// <summary>Remet les boutons du téléphone à leur place de départ, taille, opacité et liaisons comprises.</summary>
		public static bool ReinitialiserLesCommandesTactiles()
		{
			// Without the game's options there is nothing to reset and false is returned;
			// otherwise the neutral touch settings are handed to the touch controls' own save and
			// true is returned.
			if (OptionsDuJeu() == null) return false;
			CaldeVik.TouchControls.ReglagesTactilesDuJeu.Enregistrer(CaldeVik.TouchControls.ReglagesTactiles.Neutres);
			return true;
		}

		/// <summary>
		/// Action ids stored in Ligne.action of Action rows.
		/// </summary>
		public const string ActionRestaurerLesTouches = "restaurer_touches";

		public const string ActionRejoindreLeDiscord = "rejoindre_discord";

		public const string CleTailleDesCommandes = "touchControlsScale";

		public const string CleOpaciteDesCommandes = "touchControlsOpacity";

		public const string CleGaucher = "touchControlsLeftHanded";

		public const string CleMeleeOrientable = "touchControlsMeleeDrag";

		public const string ActionPlacerLesCommandes = "placer_commandes";

		public const string ActionReinitialiserLesCommandes = "reinitialiser_commandes";

		public const string ActionQuitterLeJeu = "quitter_jeu";

		/// <summary>Le bouton est-il servi ? Jamais sur mobile ni sur console.</summary>
		public static bool QuitterLeJeuPermis
			=> !Application.isMobilePlatform && !Application.isConsolePlatform;

		/// <summary>Une ligne en lecture seule d'une commande de souris.</summary>
		public static bool EstUneCommandeDeSouris(Ligne ligne)
			=> ligne.nature == Nature.Lecture && ligne.cle == CleDesTouches
				&& ligne.action != null && ligne.action.StartsWith("souris_", StringComparison.Ordinal);

		/// <summary>
		/// Slider row; minimum defaults to 0 and callers needing another floor set it on the
		/// returned copy.
		/// </summary>
		private static Ligne Curseur(string cle, string terme, string repli, int maximum)
			=> new Ligne { cle = cle, terme = terme, repli = repli, nature = Nature.Curseur, maximum = maximum, raison = string.Empty };

		private static Ligne Bascule(string cle, string terme, string repli)
			=> new Ligne { cle = cle, terme = terme, repli = repli, nature = Nature.Bascule, raison = string.Empty };

		/// <summary>
		/// Bot training becomes a read-only row when UI2EntrainementDesBots.Affichable is false,
		/// the same pattern LignesDe uses for combat tips.
		/// </summary>
		private static Ligne LigneDeLEntrainementDesBots()
			=> UI2EntrainementDesBots.Affichable
				? Bascule(CleEntrainementDesBots, "ui2_reglage_entrainement_bots", "HELP TRAIN THE BOTS")
				: Lecture(CleEntrainementDesBots, "ui2_reglage_entrainement_bots", "HELP TRAIN THE BOTS");

		private static Ligne Lecture(string cle, string terme, string repli, string raison = null)
			=> new Ligne { cle = cle, terme = terme, repli = repli, nature = Nature.Lecture, raison = string.Empty };

		private static Ligne Choix(string cle, string terme, string repli)
			=> new Ligne { cle = cle, terme = terme, repli = repli, nature = Nature.Choix, raison = string.Empty };

		/// <summary>
		/// Hardware rows are choices when ouvert is true and read-only otherwise.
		/// </summary>
		private static Ligne Materiel(bool ouvert, string cle, string terme, string repli)
			=> ouvert ? Choix(cle, terme, repli) : Lecture(cle, terme, repli);

		/// <summary>
		/// Key rows bind to CleDesTouches; a closed row is read-only and carries CapaciteMateriel
		/// as its reason.
		/// </summary>
		private static Ligne Touche(bool ouvert, string action, int axe, string terme, string repli)
			=> new Ligne
			{
				cle = CleDesTouches, terme = terme, repli = repli,
				nature = ouvert ? Nature.Touche : Nature.Lecture,
				raison = ouvert ? string.Empty : CapaciteMateriel,
				action = action, axe = axe,
			};

		/// <summary>
		/// Fixed commands are always read-only with an empty reason.
		/// </summary>
		private static Ligne CommandeFixe(string commande, string terme, string repli)
			=> new Ligne { cle = CleDesTouches, terme = terme, repli = repli, nature = Nature.Lecture, raison = string.Empty, action = commande };

		private static Ligne Ecran(string cible, string terme, string repli, string capacite = null)
		{
			// The reason is left unset here and only filled when a required capability is missing.
			var ligne = new Ligne
			{
				cle = "keyboardOneBindings", terme = terme, repli = repli, nature = Nature.Ecran, action = cible,
			};
			// Un écran dont la capacité manque dit pourquoi.
			if (!string.IsNullOrEmpty(capacite) && !UI2Capabilities.IsAvailable(capacite))
				ligne.raison = UI2Capabilities.ResolveReasonCode(capacite);
			// Example: the feedback screen passes "feedback_submit"; if UI2Capabilities reports it
			// unavailable, raison holds the resolved reason code, otherwise it stays null.
			return ligne;
		}

		private static Ligne Action(bool ouvert, string action, string terme, string repli)
			=> new Ligne
			{
				cle = "keyboardOneBindings", terme = terme, repli = repli, nature = Nature.Action,
				raison = ouvert ? string.Empty : CapaciteMateriel, action = action,
			};

		#endregion

		#region Les listes

		/// <summary>
		/// Parallel with ToucheAxes, ToucheTermes and ToucheReplis: index 0 is up on the vertical
		/// axis (+1), index 1 down (-1), index 2 left on the horizontal axis (-1), index 3 right
		/// (+1), index 4 Dash (0).
		/// </summary>
		public static readonly string[] ToucheActions = new[]
		{
			"Move Vertical", "Move Vertical", "Move Horizontal", "Move Horizontal", "Dash",
		};

		public static readonly int[] ToucheAxes = new[] { 1, -1, -1, 1, 0 };

		public static readonly string[] ToucheTermes = new[]
		{
			"ui2_touche_haut", "ui2_touche_bas", "ui2_touche_gauche", "ui2_touche_droite", "ui2_touche_dash",
		};

		public static readonly string[] ToucheReplis = new[] { "MOVE UP", "MOVE DOWN", "MOVE LEFT", "MOVE RIGHT", "DASH" };

		/// <summary>
		/// Key shared by all key and fixed-command rows; EstUneCommandeDeSouris also tests it.
		/// </summary>
		public const string CleDesTouches = "keyboardTwoBindings";

		/// <summary>
		/// The three mouse commands start with "souris_", which EstUneCommandeDeSouris relies on;
		/// CommandeEmotes does not, so it is not a mouse command.
		/// </summary>
		public const string CommandeViser = "souris_viser";

		public const string CommandeRevers = "souris_revers";

		public const string CommandeLancer = "souris_lancer";

		public const string CommandeEmotes = "emotes";

		/// <summary>
		/// Parallel with CommandesFixesTermes and CommandesFixesReplis.
		/// </summary>
		public static readonly string[] CommandesFixes = { CommandeViser, CommandeRevers, CommandeLancer, CommandeEmotes };

		public static readonly string[] CommandesFixesTermes =
		{
			"ui2_touche_souris_viser", "ui2_touche_souris_revers", "ui2_touche_souris_lancer", "ui2_touche_emotes",
		};

		public static readonly string[] CommandesFixesReplis = { "AIM", "SWIPE", "THROW", "EMOTES" };

		// Les termes des noms de qualité connus ; un autre nom s'affiche tel quel.
		private static readonly Dictionary<string, string> TermesDesQualites = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			{ "Low", "ui2_qualite_basse" },
			{ "Medium", "ui2_qualite_moyenne" },
			{ "High", "ui2_qualite_haute" },
		};

		/// <summary>
		/// Names compared with LocalizationManager.CurrentLanguage and passed to ChangeLanguage;
		/// the index in this array is the stored value of the language choice, and the first entry
		/// is the fallback.
		/// </summary>
		public static readonly string[] LanguesDeLInterface = new[] { "English", "French" };

		/// <summary>
		/// Parallel with LanguesDeLInterface, giving each language's label term.
		/// </summary>
		public static readonly string[] TermesDesLangues = new[] { "ui2_langue_anglais", "ui2_langue_francais" };

		/// <summary>
		/// Fallback labels shown when a language term does not resolve, also parallel with
		/// LanguesDeLInterface.
		/// </summary>
		private static readonly string[] ReplisDesLangues = new[] { "English", "Français" };

		/// <summary>Les libellés des valeurs d'un choix, dans la langue du joueur.</summary>
		public static IList<string> OptionsDe(string cle)
		{
			// The order of each list is the stored index: for graphicsFullscreen index 0 is
			// fullscreen and 1 windowed, matching ModesDeFenetre, and inputDevicePreference and
			// othersEmotesFilter both take 0 to 2 as clamped in Ecrire.
			string langue = UI2Strings.CurrentLanguageCode();
			switch (cle)
			{
				case "graphicsResolutionWidth":
					return Resolutions();
				case "graphicsQuality":
					return Qualites();
				case "graphicsFullscreen":
					return new[]
					{
						UI2Strings.Resolve("ui2_fenetre_plein_ecran", langue, "FULLSCREEN"),
						UI2Strings.Resolve("ui2_fenetre_fenetre", langue, "WINDOWED"),
					};
				case "inputDevicePreference":
					return new[]
					{
						UI2Strings.Resolve("ui2_peripherique_auto", langue, "AUTOMATIC"),
						UI2Strings.Resolve("ui2_peripherique_clavier", langue, "KEYBOARD"),
						UI2Strings.Resolve("ui2_peripherique_manette", langue, "GAMEPAD"),
					};
				case "othersEmotesFilter":
					return new[]
					{
						UI2Strings.Resolve("ui2_emotes_autres_toutes", langue, "ALL"),
						UI2Strings.Resolve("ui2_emotes_autres_allies", langue, "ALLIES ONLY"),
						UI2Strings.Resolve("ui2_emotes_autres_aucune", langue, "NONE"),
					};
				case "othersEffectsReduced":
					return new[]
					{
						UI2Strings.Resolve("ui2_effets_autres_complets", langue, "FULL"),
						UI2Strings.Resolve("ui2_effets_autres_reduits", langue, "REDUCED"),
					};
				case "language":
					return Langues();
			}
			// Unknown keys, including sliders and toggles, get an empty list, which Poser reads as
			// having no list to check against.
			return new string[0];
		}

		private static IList<string> Resolutions()
		{
			var libelles = new List<string>();
			try
			{
				// Labels follow the same list EcrireLaResolution indexes, so label i writes size
				// i.
				var tailles = TaillesDuJeu();
				for (int i = 0; i < tailles.Count; i++)
					libelles.Add(tailles[i].x + " x " + tailles[i].y);
			}
			catch (Exception) { libelles.Clear(); }
			// Any exception empties the list rather than leaving a partial one.
			return libelles;
		}

		/// <summary>Les tailles des modes d'écran, la taille courante insérée à sa place si elle manque.</summary>
		public static List<Vector2Int> TaillesProposees(IList<Resolution> modes, Vector2Int courante)
		{
			var tailles = new List<Vector2Int>();
			if (modes != null)
				for (int i = 0; i < modes.Count; i++)
					tailles.Add(new Vector2Int(modes[i].width, modes[i].height));
			// The current size is only added when it is positive and not already offered.
			if (courante.x > 0 && courante.y > 0 && !tailles.Contains(courante))
			{
				int place = 0;
				// Keeps the list sorted by width, then height: with modes 1280x720 and 1920x1080
				// and a current size of 1600x900, the loop stops at 1 and the size goes between
				// them.
				while (place < tailles.Count
					&& (tailles[place].x < courante.x || (tailles[place].x == courante.x && tailles[place].y < courante.y)))
					place++;
				tailles.Insert(place, courante);
			}
			return tailles;
		}

		private static List<Vector2Int> TaillesDuJeu()
		{
			// No manager or no modes gives an empty list, and in that case the current screen size
			// is not added either.
			if (!Singleton<SettingsManager>.InstanceExists) return new List<Vector2Int>();
			List<Resolution> modes = Singleton<SettingsManager>.Instance.GetAvailableResolutions();
			if (modes.Count == 0) return new List<Vector2Int>();
			// The live screen size, not the stored options, is what gets inserted.
			return TaillesProposees(modes, new Vector2Int(Screen.width, Screen.height));
		}

		private static IList<string> Qualites()
		{
			try
			{
				string[] noms = QualitySettings.names;
				if (noms == null) return new string[0];
				// Sur mobile, seuls les deux premiers niveaux sont proposés.
				int offert = MobilePlateforme.EstMobile ? Mathf.Min(noms.Length, 2) : noms.Length;
				var libelles = new string[offert];
				string langue = UI2Strings.CurrentLanguageCode();
				// Known names are translated with the raw name as fallback; other names are shown
				// as they are.
				for (int i = 0; i < offert; i++)
					libelles[i] = TermesDesQualites.TryGetValue(noms[i], out string terme)
						? UI2Strings.Resolve(terme, langue, noms[i])
						: noms[i];
				return libelles;
			}
			catch (Exception) { return new string[0]; }
		}

		/// <summary>
		/// Example: "German" is not in LanguesDeLInterface, so "English" is returned.
		/// </summary>
		public static int NombreDeLangues => LanguesDeLInterface.Length;

		/// <summary>Une langue non servie retombe sur la première, l'anglais.</summary>
		public static string LangueServie(string demandee)
			=> Array.IndexOf(LanguesDeLInterface, demandee) >= 0 ? demandee : LanguesDeLInterface[0];

		private static IList<string> Langues()
		{
			var libelles = new List<string>();
			// Without a SettingsManager the list is empty, and Poser then refuses the language
			// choice with no valid value.
			if (!Singleton<SettingsManager>.InstanceExists) return libelles;
			string langue = UI2Strings.CurrentLanguageCode();
			for (int i = 0; i < LanguesDeLInterface.Length; i++)
				libelles.Add(UI2Strings.Resolve(TermesDesLangues[i], langue, ReplisDesLangues[i]));
			return libelles;
		}

		/// <summary>Le libellé d'une valeur de menu, tel que le joueur l'annonce.</summary>
		public static string LibelleDeLaValeur(string cle, int valeur)
		{
			var options = OptionsDe(cle);
			// With no options the placeholder dash is returned.
			if (options == null || options.Count == 0) return "—";
			// Out-of-range values are clamped: value 5 with three labels shows the third label,
			// and -1 shows the first.
			int index = Mathf.Clamp(valeur, 0, options.Count - 1);
			return options[index];
		}

		#endregion

		#region Les valeurs

		// Les valeurs en attente d'Appliquer.
		private static readonly Dictionary<string, int> enAttente = new Dictionary<string, int>(StringComparer.Ordinal);

		public static int Valeur(string cle)
			=> enAttente.TryGetValue(cle, out int valeur) ? valeur : ValeurDuJeu(cle);

		/// <summary>La valeur lue sur le propriétaire, ou le défaut sain quand il est absent ou refuse.</summary>
		public static int ValeurDuJeu(string cle)
		{
			// These four keys are read from their own owners and need no GameOptions.
			if (cle == CleConseilsCombat)
				return UI2ConseilsCombat.Active ? 1 : 0;
			if (cle == CleMouvementReduit)
				return UI2Motion.DeplacementsReduits ? 1 : 0;
			if (cle == "telemetryShareUsage")
				return UI2TelemetrieConsentement.Partage ? 1 : 0;
			if (cle == CleEntrainementDesBots)
				return UI2EntrainementDesBots.ValeurAffichee ? 1 : 0;
			GameOptions options = OptionsDuJeu();
			// Without the game's options every other key falls back to its built-in default.
			if (options == null) return DefautCompile(cle);
			try
			{
				switch (cle)
				{
					case "musicVolume": return options.musicVolume;
					case "sfxVolume": return options.sfxVolume;
					case "vibrationEnabled": return options.vibrationEnabled ? 1 : 0;
					case "screenShakeEnabled": return options.screenShakeEnabled ? 1 : 0;
					case "freezeFramesEnabled": return options.freezeFramesEnabled ? 1 : 0;
					case "enableSlowMo": return options.enableSlowMo ? 1 : 0;
					case "showButtonHints": return options.showButtonHints ? 1 : 0;
					case "recordReplays": return options.recordReplays ? 1 : 0;
					case "secondKeyboardAllowed": return options.secondKeyboardAllowed ? 1 : 0;
					case "graphicsQuality": return MobilePlateforme.QualiteLicite(options.graphicsQuality);
					case "graphicsVsync": return options.graphicsVsync;
					case "graphicsFullscreen": return IndexDuModeFenetre(options.graphicsFullscreen);
					case "xinput": return options.xinput ? 1 : 0;
					case "inputDevicePreference": return options.inputDevicePreference;
					case "graphicsResolutionWidth": return IndexDeLaResolution(options);
					case "language": return IndexDeLaLangue();
					// Stored as a float multiplier: 1.5 reads as 150 hundredths.
					case "mouseAimSensitivity": return Mathf.RoundToInt(options.mouseAimSensitivity * 100f);
					// Clamped to 0 to 2 so the index fits the three labels of OptionsDe.
					case "othersEmotesFilter": return Mathf.Clamp(options.othersEmotesFilter, 0, 2);
					case "othersEffectsReduced": return options.othersEffectsReduced ? 1 : 0;
					case CleModeDaltonien: return options.colorblindMode ? 1 : 0;
					// Touch size and opacity are bounded by the touch layout, then shown in
					// percent, for example 1.0 reads as 100.
					case CleTailleDesCommandes:
						return Mathf.RoundToInt(CaldeVik.TouchControls.DispositionTactile.BornerLaTaille(options.touchControlsScale) * 100f);
					case CleOpaciteDesCommandes:
						return Mathf.RoundToInt(CaldeVik.TouchControls.DispositionTactile.BornerLOpacite(options.touchControlsOpacity) * 100f);
					case CleGaucher:
						return options.touchControlsLeftHanded ? 1 : 0;
					case CleMeleeOrientable:
						return options.touchControlsMeleeDrag ? 1 : 0;
					// Keys not listed here, such as telemetryShareUsage when options exist, fall
					// back to DefautCompile.
					default: return DefautCompile(cle);
				}
			}
			catch (Exception) { return DefautCompile(cle); }
		}

		/// <summary>
		/// Built-in defaults used when the options are missing or unreadable and by Reinitialiser;
		/// any unlisted key gets 0.
		/// </summary>
		private static int DefautCompile(string cle)
		{
			switch (cle)
			{
				case "musicVolume":
				case "sfxVolume": return 7;
				case "vibrationEnabled": case "screenShakeEnabled": case "freezeFramesEnabled":
				case "enableSlowMo": case "showButtonHints": return 1;
				case "telemetryShareUsage": return 1;
				case "recordReplays": return 1;
				case "secondKeyboardAllowed": case "showRoundTips": return 0;
				case "graphicsQuality": case "graphicsVsync": return 1;
				// Resolves to index 0, the fullscreen-window entry.
				case "graphicsFullscreen": return IndexDuModeFenetre(FullScreenMode.FullScreenWindow);
				case "xinput": return 1;
				case "inputDevicePreference": return 0;
				case "graphicsResolutionWidth": case "language": return 0;
				case "mouseAimSensitivity": return SensibiliteParDefaut;
				case "othersEmotesFilter": case "othersEffectsReduced": return 0;
				case CleModeDaltonien: return 0;
				// 100 percent for touch button size and opacity.
				case CleTailleDesCommandes: case CleOpaciteDesCommandes: return SensibiliteParDefaut;
				case CleGaucher: return 0;
				case CleMeleeOrientable: return 0;
				default: return 0;
			}
		}

		/// <summary>Les modes de fenêtre, dans l'ordre de l'écran compilé.</summary>
		public static readonly FullScreenMode[] ModesDeFenetre = { FullScreenMode.FullScreenWindow, FullScreenMode.Windowed };

		/// <summary>
		/// Windowed gives 1 and every other mode, including exclusive fullscreen, gives 0.
		/// </summary>
		public static int IndexDuModeFenetre(FullScreenMode mode)
			=> mode == FullScreenMode.Windowed ? 1 : 0;

		private static int IndexDeLaResolution(GameOptions options)
		{
			try
			{
				// Looks up the live screen size, not the stored resolution, in the list OptionsDe
				// shows; a size not found gives 0.
				var tailles = TaillesDuJeu();
				int index = tailles.IndexOf(new Vector2Int(Screen.width, Screen.height));
				return index >= 0 ? index : 0;
			}
			catch (Exception) { return 0; }
		}

		private static int IndexDeLaLangue()
		{
			try
			{
				// The current I2 Localization language is matched against LanguesDeLInterface; an
				// unlisted language or an exception gives 0.
				string langue = LocalizationManager.CurrentLanguage;
				int index = Array.IndexOf(LanguesDeLInterface, langue);
				return index >= 0 ? index : 0;
			}
			catch (Exception) { return 0; }
		}

		private static GameOptions OptionsDuJeu()
		{
			// Null is returned when the manager is absent or throws; callers treat null as "the
			// game is not loaded".
			try { return Singleton<SettingsManager>.InstanceExists ? Singleton<SettingsManager>.Instance.GameOptions : null; }
			catch (Exception) { return null; }
		}

		/// <summary>Le jeu est-il en mémoire pour lire les valeurs du joueur ?</summary>
		public static bool LitLeJeu => OptionsDuJeu() != null;

		#endregion

		#region Les écritures

		/// <summary>Levé quand l'écran en cours doit se reconstruire, par exemple après un changement de langue.</summary>
		public static event Action Repose;

		/// <summary>Prévient les abonnés de <see cref="Repose"/> ; une exception est consignée, pas propagée.</summary>
		public static void DemanderUneRepose()
		{
			// Copying the delegate first means the null check and the call use the same subscriber
			// list.
			Action repose = Repose;
			if (repose == null) return;
			try { repose(); }
			catch (Exception exception)
			{
				UnityEngine.Debug.LogWarning("[BBBUI2] " + ToucheTag + " repose=exception type=" + exception.GetType().Name);
			}
		}

		/// <summary>
		/// Returns true when a value was written or staged, and false when it was refused or equal
		/// to the current value.
		/// </summary>
		public static bool Poser(string cle, int valeur)
		{
			// Combat tips are sent straight to their owner, before any other check.
			if (cle == CleConseilsCombat)
				return UI2ConseilsCombat.Basculer(valeur != 0);
			if (string.IsNullOrEmpty(cle))
				return false;
			if (cle == CleEntrainementDesBots)
				return UI2EntrainementDesBots.Basculer(valeur != 0);
			// Choices are validated against their label list: with three emote filter labels, 2
			// passes and 3 is refused.
			var options = OptionsDe(cle);
			// Un choix refuse un index hors de sa liste.
			if (options != null && options.Count > 0 && (valeur < 0 || valeur >= options.Count))
			{
				Debug.LogWarning("[BBBUI2] " + ChangementTag + " cle=" + cle + " valeur=" + valeur + " statut=hors-liste options=" + options.Count);
				return false;
			}
			// Un choix sans aucune valeur proposée ne se pose pas.
			if (options != null && options.Count == 0 && EstUnChoix(cle))
			{
				Debug.LogWarning("[BBBUI2] " + ChangementTag + " cle=" + cle + " statut=aucune-valeur-licite");
				return false;
			}
			// Direct keys write at once when the game's options exist; without them they fall
			// through and are staged like other keys.
			if (EstEnDirect(cle) && OptionsDuJeu() != null)
				return PoserEnDirect(cle, valeur);
			int precedente = Valeur(cle);
			// Compared with the staged value if any, so setting the same value twice counts once.
			if (precedente == valeur) return false;
			// Revenir à la valeur du jeu n'est pas un changement à appliquer.
			if (valeur == ValeurDuJeu(cle)) enAttente.Remove(cle);
			else enAttente[cle] = valeur;
			Debug.Log("[BBBUI2] " + ChangementTag + " cle=" + cle + " de=" + precedente + " a=" + valeur + " enAttente=" + enAttente.Count);
			return true;
		}

		#region Les écritures tout de suite

		/// <summary>Une valeur qui s'écrit tout de suite, sans attendre Appliquer.</summary>
		public static bool EstEnDirect(string cle)
		{
			// CleEntrainementDesBots and CleConseilsCombat are listed, but Poser handles both
			// before reaching its direct path.
			return cle == "musicVolume" || cle == "sfxVolume"
				|| cle == "language" || cle == "mouseAimSensitivity" || cle == CleGaucher
				|| cle == CleTailleDesCommandes || cle == CleOpaciteDesCommandes || cle == CleMeleeOrientable || cle == CleEntrainementDesBots
				|| cle == CleConseilsCombat;
		}

		/// <summary>L'onglet a-t-il une ligne qui attend Appliquer ?</summary>
		public static bool OngletAUnBrouillon(Onglet onglet)
		{
			// True as soon as the tab has an editable slider, toggle or choice whose key is not
			// direct, whatever is staged: Audio returns false, Jeu true because of
			// screenShakeEnabled.
			var lignes = LignesDe(onglet);
			for (int i = 0; lignes != null && i < lignes.Count; i++)
			{
				var ligne = lignes[i];
				if (ligne.nature == Nature.Curseur || ligne.nature == Nature.Bascule || ligne.nature == Nature.Choix)
				{
					if (!EstEnDirect(ligne.cle)) return true;
				}
			}
			return false;
		}

		/// <summary>La musique du jeu est-elle coupée ?</summary>
		public static bool MusiqueCoupee
		{
			get
			{
				// False when the manager is absent or throws.
				try { return Singleton<SettingsManager>.InstanceExists && Singleton<SettingsManager>.Instance.MusicMuted; }
				catch (Exception) { return false; }
			}
		}

		// Les écritures en direct se sauvegardent après un court calme, pas à chaque appui.
		public const float CalmeAvantSauvegarde = 0.6f;
		public const string DirectTag = "UI2_REGLAGE_DIRECT";

		/// <summary>
		/// Direct writes waiting for their deferred save, with the last value per key, also
		/// reported to telemetry on save.
		/// </summary>
		private static readonly Dictionary<string, int> directsASauver = new Dictionary<string, int>(StringComparer.Ordinal);
		/// <summary>
		/// Unscaled time of the latest direct write, so the delay also runs while game time is
		/// paused or slowed.
		/// </summary>
		private static float dernierDirect;
		/// <summary>
		/// Set by Reinitialiser when the touch size row is reset; Appliquer then clears the saved
		/// button offsets.
		/// </summary>
		private static bool placesTactilesARemettre;

		/// <summary>Une écriture en direct attend-elle sa sauvegarde ?</summary>
		public static bool SauvegardeEnDirectEnAttente => directsASauver.Count > 0;

		private static bool PoserEnDirect(string cle, int valeur)
		{
			GameOptions options = OptionsDuJeu();
			// Compares with the game's value, not a staged one, because direct keys write straight
			// to the game.
			int precedente = ValeurDuJeu(cle);
			if (precedente == valeur) return false;
			// A value staged earlier would otherwise keep overriding Valeur after this write.
			enAttente.Remove(cle);
			// If the write is refused, nothing is recorded for saving and false is returned.
			if (!Ecrire(options, cle, valeur))
				return false;
			// Régler le volume de la musique la remet en marche.
			if (cle == "musicVolume" && options != null && options.musicMuted) options.musicMuted = false;
			if (cle == "musicVolume" || cle == "sfxVolume")
				AppliquerLesBusAudio(options);
			// Only the latest value per key is kept; the save itself is deferred.
			directsASauver[cle] = valeur;
			dernierDirect = Time.unscaledTime;
			Debug.Log("[BBBUI2] " + DirectTag + " cle=" + cle + " de=" + precedente + " a=" + valeur + " sauvegarde=differee");
			// L'interface suit la langue choisie.
			if (cle == "language") DemanderUneRepose();
			return true;
		}

		/// <summary>Sauvegarde les écritures en direct une fois CalmeAvantSauvegarde passé depuis la dernière.</summary>
		public static void SauverLesReglagesEnDirectSiCalme()
		{
			// Acts only when called: after a direct write at 10.0 s, a call at 10.5 s does nothing
			// and a call at 10.7 s saves.
			if (directsASauver.Count > 0 && Time.unscaledTime - dernierDirect >= CalmeAvantSauvegarde)
				SauverLesReglagesEnDirect();
		}

		/// <summary>Sauvegarde tout de suite les écritures en direct en attente.</summary>
		public static void SauverLesReglagesEnDirect()
		{
			if (directsASauver.Count == 0) return;
			// Saving needs the game's options; telemetry and the clearing below still run when the
			// save fails.
			bool sauvegarde = OptionsDuJeu() != null && Sauver();
			// La télémétrie reçoit chaque réglage changé et sa valeur.
			foreach (var changement in directsASauver)
				UI2TelemetrieAccroches.ReglageChange(changement.Key, changement.Value);
			Debug.Log("[BBBUI2] " + DirectTag + " sauvegarde=" + (sauvegarde ? "demandee" : "IMPOSSIBLE") + " reglages=" + directsASauver.Count);
			// Cleared even if saving failed, so a failed save is not retried.
			directsASauver.Clear();
		}

		#endregion

		/// <summary>
		/// Hardware keys are refused by Ecrire when EditionPermise is false.
		/// </summary>
		public static bool EstUneCleDeMateriel(string cle)
			=> cle == "graphicsResolutionWidth" || cle == "graphicsQuality" || cle == "graphicsVsync"
				|| cle == "graphicsFullscreen" || cle == "language" || cle == "xinput"
				|| cle == "inputDevicePreference";

		/// <summary>
		/// Choice keys must have at least one label, or Poser refuses them.
		/// </summary>
		public static bool EstUnChoix(string cle)
			=> cle == "graphicsResolutionWidth" || cle == "graphicsQuality" || cle == "graphicsFullscreen"
				|| cle == "language" || cle == "inputDevicePreference" || cle == "othersEmotesFilter"
				|| cle == "othersEffectsReduced";

		/// <summary>Remet en attente les valeurs par défaut du menu : elles arrivent avec Appliquer, comme un changement fait à la main.</summary>
		public static void Reinitialiser(Onglet onglet)
		{
			// Resets go through Poser, so keys listed in EstEnDirect, such as volumes, sensitivity
			// and touch sliders, are written at once when the game's options exist, while the
			// others are staged for Appliquer.
			foreach (Ligne ligne in LignesDe(onglet))
			{
				if (ligne.nature != Nature.Curseur && ligne.nature != Nature.Bascule && ligne.nature != Nature.Choix)
					continue;
				// Resolution and language are kept, because resetting them would change the screen
				// or the interface language. Bot training, combat tips and usage sharing have their own owners.
				if (ligne.cle == "graphicsResolutionWidth" || ligne.cle == "language"
					|| ligne.cle == CleEntrainementDesBots || ligne.cle == CleConseilsCombat
					|| ligne.cle == "telemetryShareUsage") continue;
				// Values equal to the current value are skipped by Poser, so only real changes are
				// staged.
				Poser(ligne.cle, DefautCompile(ligne.cle));
				// Les places des boutons tactiles se remettent aussi à Appliquer.
				if (ligne.cle == CleTailleDesCommandes) placesTactilesARemettre = true;
			}
		}

		/// <summary>Les changements que l'écran rappelle à Appliquer.</summary>
		public static bool ADesModificationsEnAttente => enAttente.Count > 0 || placesTactilesARemettre;

		/// <summary>
		/// The pending touch offset reset counts as one change.
		/// </summary>
		public static int ModificationsEnAttente => enAttente.Count + (placesTactilesARemettre ? 1 : 0);

		/// <summary>Les changements non envoyés sont abandonnés : la valeur du jeu reste en place.</summary>
		public static void Oublier()
		{
			// Direct writes already in the game are kept; only staged values and the touch reset
			// are dropped.
			enAttente.Clear();
			placesTactilesARemettre = false;
		}

		public const string RaisonSansJeu = "settings_no_game";

		/// <summary>
		/// Set by Ecrire during Appliquer when a graphics or controller value changed, and read
		/// back after the loop.
		/// </summary>
		private static bool graphismesATraiter;
		private static bool controleursATraiter;

		/// <summary>
		/// Envoie les changements dans le jeu, applique audio, graphismes et contrôleurs, puis sauvegarde.
		/// </summary>
		public static bool Appliquer(out string raison)
		{
			// Without the game's options nothing is written and the staged values stay for a later
			// try.
			GameOptions options = OptionsDuJeu();
			if (options == null)
			{
				raison = RaisonSansJeu;
				UnityEngine.Debug.Log("[BBBUI2] " + ApplicationRefuseeTag + " cause=settings-manager-absent enAttente=" + enAttente.Count + " raison=" + raison);
				return false;
			}
			raison = string.Empty;
			int refusees = 0;
			int ecrites = 0;
			// Cleared before the loop so only this pass's writes decide what gets applied.
			graphismesATraiter = false;
			controleursATraiter = false;
			foreach (var attente in enAttente)
			{
				// Refused entries are counted and logged but do not stop the loop or the return
				// value.
				if (Ecrire(options, attente.Key, attente.Value))
				{
					ecrites++;
					UI2TelemetrieAccroches.ReglageChange(attente.Key, attente.Value);
					// Allumer la vibration se confirme par une vibration.
					if (attente.Key == "vibrationEnabled" && attente.Value != 0)
						UI2RetourDesMenus.Vibrer(UI2RetourDesMenus.Evenement.VibrationAllumee);
				}
				else refusees++;
			}
			if (placesTactilesARemettre)
			{
				// Writes the default offsets so the touch buttons go back to their starting
				// places.
				options.touchControlsOffsets = CaldeVik.TouchControls.DispositionTactile.EcrireLesDecalages(null);
				placesTactilesARemettre = false;
				ecrites++;
			}
			// Les volumes passent aux bus audio.
			AppliquerLesBusAudio(options);
			// Copied and cleared before applying, so the flags cannot carry over into a later
			// call.
			bool graphismes = graphismesATraiter;
			bool controleurs = controleursATraiter;
			graphismesATraiter = false;
			controleursATraiter = false;
			if (graphismes) AppliquerLesGraphismes();
			if (controleurs) AppliquerLesControleurs();
			// The options are saved once after all writes, then the pending direct writes are
			// saved too.
			bool sauvegarde = Sauver();
			// Les écritures en direct encore en attente se sauvent aussi.
			SauverLesReglagesEnDirect();
			Debug.Log("[BBBUI2] " + EcritureTag + " ecrits=" + ecrites + " refuses=" + refusees
				+ " graphismes=" + graphismes + " controleurs=" + controleurs
				+ " sauvegarde=" + (sauvegarde ? "demandee" : "IMPOSSIBLE")
				+ " proprietaire=SettingsManager.GameOptions");
			// Staged values are dropped even when their write was refused.
			enAttente.Clear();
			// Returns true whenever the game's options exist, even when some entries were refused.
			return true;
		}

		/// <summary>
		/// Writes one value into the options or its owner; returns false when the key is unknown,
		/// refused or its write throws.
		/// </summary>
		private static bool Ecrire(GameOptions options, string cle, int valeur)
		{
			if (EstUneCleDeMateriel(cle) && !EditionPermise)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " cle=" + cle + " statut=capacite-materiel-fermee consequence=valeur-inchangee");
				return false;
			}
			try
			{
				switch (cle)
				{
					case "telemetryShareUsage":
						UI2TelemetrieConsentement.Partage = valeur != 0;
						return true;
					case CleMouvementReduit:
						UI2Motion.DeplacementsReduits = valeur != 0;
						return true;
					// Volumes are clamped to 0 to VolumeMaximum: 12 is written as 10.
					case "musicVolume": options.musicVolume = Mathf.Clamp(valeur, 0, VolumeMaximum); return true;
					case "sfxVolume": options.sfxVolume = Mathf.Clamp(valeur, 0, VolumeMaximum); return true;
					case "vibrationEnabled": options.vibrationEnabled = valeur != 0; return true;
					case "screenShakeEnabled": options.screenShakeEnabled = valeur != 0; return true;
					case "freezeFramesEnabled": options.freezeFramesEnabled = valeur != 0; return true;
					case "enableSlowMo": options.enableSlowMo = valeur != 0; return true;
					case "showButtonHints": options.showButtonHints = valeur != 0; return true;
					case "recordReplays": options.recordReplays = valeur != 0; return true;
					case "secondKeyboardAllowed": options.secondKeyboardAllowed = valeur != 0; return true;
					case "othersEmotesFilter": options.othersEmotesFilter = Mathf.Clamp(valeur, 0, 2); return true;
					case "othersEffectsReduced": options.othersEffectsReduced = valeur != 0; return true;
					case CleModeDaltonien: options.colorblindMode = valeur != 0; return true;
					case CleTailleDesCommandes:
						options.touchControlsScale = CaldeVik.TouchControls.DispositionTactile.BornerLaTaille(valeur / 100f);
						return true;
					case CleOpaciteDesCommandes:
						options.touchControlsOpacity = CaldeVik.TouchControls.DispositionTactile.BornerLOpacite(valeur / 100f);
						return true;
					case CleGaucher: options.touchControlsLeftHanded = valeur != 0; return true;
					case CleMeleeOrientable: options.touchControlsMeleeDrag = valeur != 0; return true;
					// Example: 30 becomes 0.3; 10 becomes 0.1, then is clamped to 0.2.
					case "mouseAimSensitivity": options.mouseAimSensitivity = Mathf.Clamp(valeur / 100f, 0.2f, 5f); return true;
					case "graphicsQuality":
						// Negative indices become 0 before MobilePlateforme validates the level.
						options.graphicsQuality = MobilePlateforme.QualiteLicite(Mathf.Max(0, valeur));
						// SetQualityLevel applique aussi la valeur VSync du niveau choisi : on remet celle du joueur.
						QualitySettings.SetQualityLevel(options.graphicsQuality, true);
						if (QualitySettings.vSyncCount != options.graphicsVsync)
							QualitySettings.vSyncCount = options.graphicsVsync;
						return true;
					case "graphicsVsync":
						// On mobile V-Sync, display mode and resolution are refused and left
						// unchanged.
						if (MobilePlateforme.EstMobile) return false;
						// Any value other than 0 is stored as 1.
						options.graphicsVsync = valeur == 0 ? 0 : 1;
						if (QualitySettings.vSyncCount != options.graphicsVsync)
							QualitySettings.vSyncCount = options.graphicsVsync;
						return true;
					case "graphicsFullscreen":
						if (MobilePlateforme.EstMobile) return false;
						// Out-of-range indices are clamped: 5 selects Windowed, -1 selects
						// fullscreen window.
						options.graphicsFullscreen = ModesDeFenetre[Mathf.Clamp(valeur, 0, ModesDeFenetre.Length - 1)];
						graphismesATraiter = true;
						return true;
					case "graphicsResolutionWidth":
						// Resolution is refused on mobile; elsewhere EcrireLaResolution checks the
						// index.
						return !MobilePlateforme.EstMobile && EcrireLaResolution(options, valeur);
					case "xinput":
						options.xinput = valeur != 0;
						controleursATraiter = true;
						return true;
					case "inputDevicePreference":
						options.inputDevicePreference = Mathf.Clamp(valeur, 0, 2);
						// The clamped preference is stored and handed to UI2Peripherique at once.
						UI2Peripherique.AppliquerLaPreference(options.inputDevicePreference);
						return true;
					case "language":
						return EcrireLaLangue(valeur);
				}
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " cle=" + cle + " statut=exception type=" + exception.GetType().Name);
				return false;
			}
			// Keys without a case, such as the bot training or combat tips keys, end here and
			// change nothing.
			Debug.LogWarning("[BBBUI2] " + EcritureTag + " cle=" + cle + " statut=non-transportee consequence=valeur-inchangee");
			return false;
		}

		/// <summary>L'index de l'option "Résolution" est celui de la liste que l'écran propose.</summary>
		private static bool EcrireLaResolution(GameOptions options, int index)
		{
			if (!Singleton<SettingsManager>.InstanceExists) return false;
			// The index addresses the same list OptionsDe shows: with 1280x720 and 1920x1080
			// offered, index 1 stores width 1920 and height 1080.
			var tailles = TaillesDuJeu();
			// Empty lists and out-of-range indices are refused and logged.
			if (tailles.Count == 0 || index < 0 || index >= tailles.Count)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " cle=graphicsResolutionWidth index="
					+ index + " statut=hors-liste disponibles=" + tailles.Count);
				return false;
			}
			options.graphicsResolutionWidth = tailles[index].x;
			options.graphicsResolutionHeight = tailles[index].y;
			// The mode is applied later, by Appliquer through ApplyGraphicsOptions.
			graphismesATraiter = true;
			return true;
		}

		private static bool EcrireLaLangue(int index)
		{
			if (!Singleton<SettingsManager>.InstanceExists) return false;
			var langues = LanguesDeLInterface;
			// Indices outside LanguesDeLInterface are refused.
			if (index < 0 || index >= langues.Length) return false;
			// The language is changed through the manager by its name.
			Singleton<SettingsManager>.Instance.ChangeLanguage(langues[index]);
			return true;
		}

		/// <summary>
		/// Pushes the stored volumes, 0 to 10, to the music and effects buses; without an
		/// AudioManager it does nothing.
		/// </summary>
		private static void AppliquerLesBusAudio(GameOptions options)
		{
			try
			{
				if (!Singleton<AudioManager>.InstanceExists) return;
				Singleton<AudioManager>.Instance.SetMusicBusVolume(options.musicVolume);
				Singleton<AudioManager>.Instance.SetSFXBusVolume(options.sfxVolume);
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " bus=audio statut=exception type=" + exception.GetType().Name);
			}
		}

		/// <summary>
		/// Called by Appliquer after a display mode or resolution write; a failure is logged, not
		/// thrown.
		/// </summary>
		private static void AppliquerLesGraphismes()
		{
			try { Singleton<SettingsManager>.Instance.ApplyGraphicsOptions(); }
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " application=graphismes statut=exception type=" + exception.GetType().Name);
			}
		}

		/// <summary>
		/// Called by Appliquer after an XInput write; a failure is logged, not thrown.
		/// </summary>
		private static void AppliquerLesControleurs()
		{
			try { Singleton<SettingsManager>.Instance.ApplyControllerOptions(); }
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " application=controleurs statut=exception type=" + exception.GetType().Name);
			}
		}

		#endregion

		#region Les touches

		/// <summary>
		/// Log tag for key rebinding and for exceptions from Repose subscribers.
		/// </summary>
		public const string ToucheTag = "UI2_REGLAGE_TOUCHE";

		/// <summary>Le nom de la touche d'une action, lu sur le clavier deux ; les commandes de souris et d'émotes sont fixes.</summary>
		public static string ToucheDe(string action, int axe)
		{
			string langue = UI2Strings.CurrentLanguageCode();
			switch (action)
			{
				case CommandeViser: return UI2Strings.Resolve("ui2_touche_souris", langue, "MOUSE");
				case CommandeRevers: return UI2Strings.Resolve("ui2_touche_clic_gauche", langue, "LEFT CLICK");
				case CommandeLancer: return UI2Strings.Resolve("ui2_touche_clic_droit", langue, "RIGHT CLICK");
				// Emotes always shows the name of the T key.
				case CommandeEmotes: return UI2Commandes.NomDeTouche(KeyCode.T);
			}
			// Without the game's options the placeholder dash is returned.
			GameOptions options = OptionsDuJeu();
			if (options == null) return "—";
			KeyCode touche = KeyBindingEdit.ReadBinding(options.keyboardTwoBindings, action, axe);
			// An action without a key on keyboard two shows the "absent" term.
			return touche == KeyCode.None
				? UI2Strings.Resolve("ui2_touche_absente", langue, "—")
				: UI2Commandes.NomDeTouche(touche);
		}

		/// <summary>Pose une touche sur le clavier deux, vérifie qu'elle est appliquée, sinon rétablit les tables d'avant.</summary>
		public static bool PoserLaTouche(string action, int axe, KeyCode code)
		{
			// Order of refusals: edition not allowed, missing options or tables or a None key,
			// then an action unknown to the game; each is announced to the player.
			if (!EditionPermise)
			{
				Debug.Log("[BBBUI2] " + ToucheTag + " action=" + action + " statut=refus cause=edition-non-permise");
				AnnoncerLaTouche("ui2_touche_refus_edition", refus: true);
				return false;
			}
			var options = OptionsDuJeu();
			if (options == null || options.keyboardOneBindings == null || options.keyboardTwoBindings == null || code == KeyCode.None)
			{
				Debug.Log("[BBBUI2] " + ToucheTag + " action=" + action + " statut=refus cause="
					+ (options == null ? "sans-jeu" : "touche-nulle"));
				AnnoncerLaTouche(code == KeyCode.None ? "ui2_touche_refus_vide" : "ui2_touche_refus_application", refus: true);
				return false;
			}
			// Une action inconnue du jeu est refusée.
			if (KeyBindingEdit.ActionId(action) < 0)
			{
				AnnoncerLaTouche("ui2_touche_refus_inconnue", refus: true);
				return false;
			}
			// L'instantané des deux tables sert au retour en arrière et à l'annonce des conflits.
			var ancienUn = options.keyboardOneBindings.Clone();
			var ancienDeux = options.keyboardTwoBindings.Clone();
			bool aPosee = false;
			bool commandeAppliquee = false;
			// Conflicts are computed on the old tables before binding, for the refusal or swap
			// message.
			string commandes = CommandesSurLaTouche(ancienUn, ancienDeux, action, axe, code);
			try
			{
				// When BindNewKey reports failure, aPosee stays false and the finally block
				// restores nothing.
				if (!KeyBindingEdit.BindNewKey(options.keyboardTwoBindings, options.keyboardOneBindings, options.keyboardTwoBindings,
					action, axe, code))
				{
					Debug.Log("[BBBUI2] " + ToucheTag + " action=" + action + " statut=refus cause=commandes-invalides");
					AnnoncerLaTouche(string.IsNullOrEmpty(commandes) ? "ui2_touche_refus_aggravation" : "ui2_touche_deja_utilisee", refus: true, commandes: commandes);
					return false;
				}
				// From here on, any failure or exception restores both tables in the finally
				// block.
				aPosee = true;
				// The UI submit binding of keyboard two is put back from the snapshot after the
				// rebind.
				options.keyboardTwoBindings.UISubmit = ancienDeux.UISubmit;
				SettingsManager settings = Singleton<SettingsManager>.Instance;
				// Bindings are applied, then checked: the key must read back, no essential command
				// may be lost on either keyboard, and the action and all five commands of each
				// keyboard must report as applied.
				settings.ApplyKeyBindings();
				// Les invites relisent le clavier actif.
				UI2AidesDeTouche.ToutRafraichir();
				// La touche doit être lue et appliquée sans dégrader les commandes indispensables des deux claviers.
				if (KeyBindingEdit.ReadBinding(options.keyboardTwoBindings, action, axe) != code
					|| !KeyBindingEdit.CommandesPasDegradees(ancienUn, ancienDeux, options.keyboardOneBindings, options.keyboardTwoBindings)
					|| !settings.IsKeyBindingApplied(SettingsManager.Rewired_MapID_Keyboard_Two, action, axe, code)
					|| !CommandesIndispensablesAppliquees(settings, SettingsManager.Rewired_MapID_Keyboard_One, options.keyboardOneBindings)
					|| !CommandesIndispensablesAppliquees(settings, SettingsManager.Rewired_MapID_Keyboard_Two, options.keyboardTwoBindings))
				{
					Debug.LogWarning("[BBBUI2] " + ToucheTag + " action=" + action + " statut=refus cause=liaison-non-appliquee");
					AnnoncerLaTouche("ui2_touche_refus_application", refus: true);
					return false;
				}
				// Marks success so the finally block keeps the new tables.
				commandeAppliquee = true;
				// Saved only after the checks pass.
				Sauver();
				if (!string.IsNullOrEmpty(commandes))
				{
					// Un échange nomme les commandes concernées ; sinon l'avis dit où elles sont passées.
					if (KeyBindingEdit.ReadBinding(ancienDeux, action, axe) != KeyCode.None)
						AnnoncerLaTouche("ui2_touches_echangees_avec", refus: false, commandes: commandes);
					else
						MontrerLAvisDeTouche(CommandesSurLaTouche(ancienUn, ancienDeux, action, axe, code,
							apres: new[] { options.keyboardOneBindings, options.keyboardTwoBindings }), refus: false);
				}
				Debug.Log("[BBBUI2] " + ToucheTag + " action=" + action + " axe=" + axe
					+ " touche=" + code + " statut=posee");
				return true;
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + ToucheTag + " action=" + action + " statut=exception type=" + exception.GetType().Name);
				AnnoncerLaTouche("ui2_touche_refus_application", refus: true);
				return false;
			}
			finally
			{
				// Une pose non confirmée rétablit les deux tables.
				if (aPosee && !commandeAppliquee)
				{
					// Restores the snapshots in place, then reapplies them and refreshes the
					// hints; a failure there is only logged.
					options.keyboardOneBindings.CopyFrom(ancienUn);
					options.keyboardTwoBindings.CopyFrom(ancienDeux);
					try { Singleton<SettingsManager>.Instance.ApplyKeyBindings(); UI2AidesDeTouche.ToutRafraichir(); }
					catch (Exception exception) { Debug.LogWarning("[BBBUI2] " + ToucheTag + " rollback=" + exception.GetType().Name); }
				}
			}
		}


		/// <summary>
		/// True only when each of the five rebindable commands reports its current binding as
		/// applied on the given map.
		/// </summary>
		private static bool CommandesIndispensablesAppliquees(SettingsManager reglages, int map, KeyBindings bindings)
		{
			for (int commande = 0; commande < ToucheActions.Length; commande++)
			{
				if (!reglages.IsKeyBindingApplied(map, ToucheActions[commande], ToucheAxes[commande],
					KeyBindingEdit.ReadBinding(bindings, ToucheActions[commande], ToucheAxes[commande])))
					return false;
			}
			return true;
		}

		/// <summary>Annonce un avis de touche dans la langue du joueur.</summary>
		private static void AnnoncerLaTouche(string terme, bool refus, string commandes = null)
		{
			string langue = UI2Strings.CurrentLanguageCode();
			// The fallback text is used when the term does not resolve.
			string texte = UI2Strings.Resolve(terme, langue, "Commande indisponible");
			// The text is formatted only when commands are given, inserting them at {0}.
			if (commandes != null) texte = string.Format(texte, commandes);
			MontrerLAvisDeTouche(texte, refus);
		}

		private static void MontrerLAvisDeTouche(string texte, bool refus)
		{
			// Empty text shows nothing; refusals use an error toast and other notices an info
			// toast.
			if (string.IsNullOrEmpty(texte)) return;
			UnityEngine.Debug.Log("[BBBUI2] " + ToucheTag + " avis=" + texte);
			if (refus) UI2Toasts.Erreur(texte);
			else UI2Toasts.Info(texte);
		}

		/// <summary>
		/// Names, in the player's language, the commands of both tables bound to code, joined with
		/// ", "; an empty string means no conflict.
		/// </summary>
		private static string CommandesSurLaTouche(KeyBindings un, KeyBindings deux, string action, int axe, KeyCode code, KeyBindings[] apres = null)
		{
			var troublees = new List<string>();
			// Group 0 is keyboard one and group 1 keyboard two, matching the order of apres.
			KeyBindings[] groupes = { un, deux };
			string langue = UI2Strings.CurrentLanguageCode();
			for (int groupe = 0; groupe < groupes.Length; groupe++)
			{
				foreach (var commande in KeyBindingEdit.Commandes)
				{
					// La propre liaison de l'action sur le clavier deux n'est pas un conflit.
					if (groupe == 1 && commande.Action == action
						&& !(KeyBindingEdit.ActionId(action) < 2 && (commande.Axe > 0) != (axe > 0))) continue;
					// Only commands currently on the chosen key count.
					if (KeyBindingEdit.ReadBinding(groupes[groupe], commande.Action, commande.Axe) != code) continue;
					// With apres, commands still on the key after the change are skipped, and the
					// others are named with their new key.
					KeyCode apresCollision = apres == null ? code : KeyBindingEdit.ReadBinding(apres[groupe], commande.Action, commande.Axe);
					if (apres != null && apresCollision == code) continue;
					// La phrase nomme la commande dans la langue du joueur.
					string nom = null;
					// Rebindable commands take their row label; others fall back to the swipe,
					// throw or generic term.
					for (int i = 0; i < ToucheActions.Length; i++)
						if (ToucheActions[i] == commande.Action && ToucheAxes[i] == commande.Axe) nom = UI2Strings.Resolve(ToucheTermes[i], langue, ToucheReplis[i]);
					if (nom == null) nom = UI2Strings.Resolve(commande.Action == "Swipe" ? "ui2_touche_conflit_revers"
						: commande.Action == "Throw" ? "ui2_touche_conflit_lancer" : "ui2_touche_conflit_retour", langue, "Commande");
					// Keyboard one names get an "other key set" suffix, and non-essential keyboard
					// two names a "keyboard" suffix.
					if (groupe == 0) nom += " (" + UI2Strings.Resolve("ui2_touche_autre_jeu", langue, "autre jeu de touches") + ")";
					else if (!commande.Indispensable) nom += " (" + UI2Strings.Resolve("ui2_touche_clavier_cache", langue, "clavier") + ")";
					// Example: Dash displaced to another key reads "DASH passe sur" followed by
					// the new key name, using the fallback format.
					if (apres != null) nom = string.Format(UI2Strings.Resolve("ui2_touche_deplacee", langue, "{0} passe sur {1}"), nom, UI2Commandes.NomDeTouche(apresCollision, langue));
					troublees.Add(nom);
				}
			}
			return string.Join(", ", troublees);
		}


		/// <summary>Rétablit les touches d'origine du jeu, les applique et les sauvegarde.</summary>
		public static bool RestaurerLesTouches()
		{
			// Refused when edition is not allowed or the game's options are missing.
			if (!EditionPermise)
			{
				Debug.Log("[BBBUI2] " + ToucheTag + " statut=refus cause=edition-non-permise");
				return false;
			}
			if (OptionsDuJeu() == null)
			{
				Debug.Log("[BBBUI2] " + ToucheTag + " statut=refus cause=sans-jeu");
				return false;
			}
			try
			{
				// The game's default bindings are loaded, applied, hints refreshed, then saved;
				// any exception returns false.
				Singleton<SettingsManager>.Instance.LoadDefaultKeyBindings();
				Singleton<SettingsManager>.Instance.ApplyKeyBindings();
				// Les invites relisent les touches restaurées.
				UI2AidesDeTouche.ToutRafraichir();
				// The save result is not checked, so this returns true even when saving failed.
				Sauver();
				Debug.Log("[BBBUI2] " + ToucheTag + " statut=restaurees");
				return true;
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + ToucheTag + " statut=exception type=" + exception.GetType().Name);
				return false;
			}
		}

		#endregion

		/// <summary>
		/// Saves the game's options and returns false if that throws.
		/// </summary>
		private static bool Sauver()
		{
			try
			{
				Singleton<SettingsManager>.Instance.SaveOptions(null);
				return true;
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[BBBUI2] " + EcritureTag + " sauvegarde=exception type=" + exception.GetType().Name);
				return false;
			}
		}

		/// <summary>
		/// Clears the staged values, the touch reset flag, the direct-save map and its timestamp,
		/// and both apply flags; Repose subscribers are kept.
		/// </summary>
		public static void ResetForTests()
		{
			enAttente.Clear();
			placesTactilesARemettre = false;
			directsASauver.Clear();
			dernierDirect = 0f;
			graphismesATraiter = false;
			controleursATraiter = false;
		}
	}
}
