/*
 * Builds the labels shown on the Commands page: four fixed control cards, each naming a mouse
 * button, a keyboard key or nothing, plus the gamepad element bound to its action. Key names come
 * from localization terms where one is mapped, otherwise from ControllerGlyphs, otherwise from a
 * spaced, abbreviated KeyCode name built by NomJoliDeTouche. Live and default bindings are read
 * through BindingsVivants, and a key equal to its default is shown as the caller's fallback, so
 * only a real rebinding changes the displayed key.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Libelles de touche affiches par la page Commandes.
	/// </summary>
	public static class UI2Commandes
	{
		/// <summary>
		/// Each termX/repliX pair is a localization term and the text used when UI2Strings.Resolve
		/// finds none; source selects the label path LibelleDeTouche takes.
		/// </summary>
		public struct Carte
		{
			public string termeTitre;

			public string repliTitre;

			public string termeTexte;

			public string repliTexte;

			public string termeTouche;

			public string repliTouche;

			public Source source;

			public KeyCode touche;

			/// <summary>
			/// Input action read from the bindings; -1 (AucuneAction) marks a card with no key.
			/// </summary>
			public int action;
		}

		public enum Source
		{
			Souris,
			Clavier,
			Aucune
		}

		/// <summary>
		/// Tag written into this class's warning messages.
		/// </summary>
		public const string ResolutionTag = "UI2_COMMANDE_LIBELLE";

		/// <summary>Touche clavier de repli pour FONCER.</summary>
		public const KeyCode ToucheDuDash = KeyCode.LeftShift;

		public const int AucuneAction = -1;

		public const int ActionFoncer = 2;

		public const int ActionFrapper = 3;

		public const int ActionLancer = 4;

		/// <summary>
		/// Same dash text LibelleDeTouche returns for cards with no source.
		/// </summary>
		public const string SansTouche = "—";

		public static readonly Dictionary<KeyCode, string> TermesDesModificateurs;

		public static readonly Dictionary<KeyCode, string> TermesDesTouchesNommees;

		/// <summary>Mots abreges ou retires dans les noms de touche.</summary>
		private static readonly Dictionary<string, string> MotsDeTouche;

		/// <summary>Noms de touche remplaces tels quels.</summary>
		private static readonly Dictionary<string, string> ExceptionsDeNom;

		public static KeyCode ToucheDeLAction(int action, KeyCode repli)
		{
			if (action < 0)
			{
				return repli;
			}
			KeyCode key = KeyCode.None;
			KeyCode key2 = KeyCode.None;
			// If either the live or the default key cannot be read, the fallback is shown rather
			// than a half-known binding.
			if (!BindingsVivants.TryToucheVivante(action, 4, ref key) || !BindingsVivants.TryToucheParDefaut(action, 4, ref key2))
			{
				return repli;
			}
			// A live key of None is passed through, not replaced, so LibelleDeTouche shows its
			// missing-key label.
			if (key == KeyCode.None)
			{
				return KeyCode.None;
			}
			// With fallback LeftShift, live Space and default LeftShift give Space, while live and
			// default both LeftShift give the fallback.
			if (key == key2)
			{
				return repli;
			}
			return key;
		}

		public static IList<Carte> Cartes()
		{
			// A new array on each call, so the dash card's key is re-read from the live bindings
			// whenever the cards are requested.
			return new Carte[4]
			{
				new Carte
				{
					termeTitre = "ui2_howto_lancer",
					repliTitre = "THROW",
					termeTexte = "ui2_howto_lancer_texte",
					repliTexte = "Hold to charge or recall.\nRelease to throw.",
					termeTouche = "ui2_touche_clic_droit",
					repliTouche = "RIGHT CLICK",
					source = Source.Souris,
					touche = KeyCode.None,
					action = 4
				},
				new Carte
				{
					termeTitre = "ui2_howto_frapper",
					repliTitre = "STRIKE",
					termeTexte = "ui2_howto_frapper_texte",
					repliTexte = "Deflect discs in flight\nand finish up close.",
					termeTouche = "ui2_touche_clic_gauche",
					repliTouche = "LEFT CLICK",
					source = Source.Souris,
					touche = KeyCode.None,
					action = 3
				},
				new Carte
				{
					termeTitre = "ui2_howto_foncer",
					repliTitre = "DASH",
					termeTexte = "ui2_howto_foncer_texte",
					repliTexte = "Dash to evade attacks\nand reposition.",
					termeTouche = string.Empty,
					repliTouche = string.Empty,
					source = Source.Clavier,
					touche = ToucheDeLAction(2, KeyCode.LeftShift),
					action = 2
				},
				new Carte
				{
					termeTitre = "ui2_howto_survivre",
					repliTitre = "SURVIVE",
					termeTexte = "ui2_howto_survivre_texte",
					repliTexte = "Stay in the arena.\nIn teams, protect your teammates.",
					termeTouche = string.Empty,
					repliTouche = string.Empty,
					source = Source.Aucune,
					touche = KeyCode.None,
					action = -1
				}
			};
		}

		public static string LibelleDeTouche(Carte carte, string langue)
		{
			if (carte.source == Source.Clavier)
			{
				if (carte.touche == KeyCode.None)
				{
					// The missing-key label is uppercased like other key names.
					return UI2Strings.Resolve("ui2_touche_absente", langue, "NONE").ToUpperInvariant();
				}
				return NomDeTouche(carte.touche, langue);
			}
			if (carte.source == Source.Aucune)
			{
				return "—";
			}
			// Mouse cards use their own term and fallback, not uppercased here.
			return UI2Strings.Resolve(carte.termeTouche, langue, carte.repliTouche);
		}

		public static KeyCode ToucheDuClavier(Carte carte)
		{
			// Only the dash action has a keyboard key; it is re-read rather than taken from
			// carte.touche, so a card built before a rebinding still gets the current key.
			if (carte.action != 2)
			{
				return KeyCode.None;
			}
			return ToucheDeLAction(2, KeyCode.LeftShift);
		}

		public static bool PorteUneTouche(Carte carte)
		{
			return carte.source != Source.Aucune;
		}

		public static UI2PadElement ElementDeManette(Carte carte)
		{
			return ElementDeLAction(carte.action);
		}

		public static UI2PadElement ElementDeLAction(int action)
		{
			int element;
			// A failed lookup gives Aucun silently; an element index with no case below is logged
			// and also gives Aucun.
			if (!BindingsVivants.TryElementDeManette(action, out element))
			{
				return UI2PadElement.Aucun;
			}
			// Several indices share a glyph: 0 and 1 both give StickGauche, and 19 to 22 all give
			// Croix.
			switch (element)
			{
			default:
				Debug.LogWarning("[BBBUI2] UI2_COMMANDE_LIBELLE action=" + action + " element=" + element + " consequence=aucun-glyphe (libelle clavier conserve)");
				return UI2PadElement.Aucun;
			case 0:
			case 1:
				return UI2PadElement.StickGauche;
			case 4:
				return UI2PadElement.A;
			case 5:
				return UI2PadElement.B;
			case 7:
				return UI2PadElement.X;
			case 8:
				return UI2PadElement.Y;
			case 10:
				return UI2PadElement.LB;
			case 11:
				return UI2PadElement.LT;
			case 12:
				return UI2PadElement.RB;
			case 13:
				return UI2PadElement.RT;
			case 14:
				return UI2PadElement.Vue;
			case 15:
				return UI2PadElement.Menu;
			case 19:
			case 20:
			case 21:
			case 22:
				return UI2PadElement.Croix;
			}
		}

		public static KeyCode ToucheDuPole(int action, Pole pole)
		{
			KeyCode key = KeyCode.None;
			// Unlike ToucheDeLAction, a live key is returned even when it equals the default, and
			// the default is read only when no live key is found.
			if (BindingsVivants.TryToucheVivanteDuPole(action, 4, pole, ref key))
			{
				return key;
			}
			if (!BindingsVivants.TryToucheParDefautDuPole(action, 4, pole, out key))
			{
				return KeyCode.None;
			}
			return key;
		}

		public static string NomDeTouche(KeyCode touche)
		{
			return NomDeTouche(touche, UI2Strings.CurrentLanguageCode());
		}

		public static string NomDeTouche(KeyCode touche, string langue)
		{
			// Mapped modifiers and named keys are localized, with the pretty KeyCode name as
			// fallback text, then uppercased.
			if (TermesDesModificateurs.TryGetValue(touche, out var value) || TermesDesTouchesNommees.TryGetValue(touche, out value))
			{
				return UI2Strings.Resolve(value, langue, NomJoliDeTouche(touche)).ToUpperInvariant();
			}
			try
			{
				string keyboardKeyName = ControllerGlyphs.GetKeyboardKeyName(touche);
				// A glyph name equal to the raw enum name adds nothing, so it falls through to the
				// pretty name.
				if (!string.IsNullOrEmpty(keyboardKeyName) && keyboardKeyName != touche.ToString())
				{
					return keyboardKeyName.ToUpperInvariant();
				}
			}
			catch (Exception ex)
			{
				// Any exception from the glyph lookup is logged and the pretty name is used
				// instead.
				Debug.LogWarning("[BBBUI2] UI2_COMMANDE_LIBELLE touche=" + touche.ToString() + " type=" + ex.GetType().Name + " consequence=repli");
			}
			return NomJoliDeTouche(touche).ToUpperInvariant();
		}

		public static string NomJoliDeTouche(KeyCode touche)
		{
			string text = touche.ToString();
			// Whole-name exceptions apply before any splitting, so LeftArrow becomes an arrow
			// symbol rather than "L Arrow".
			if (ExceptionsDeNom.TryGetValue(text, out var value))
			{
				return value;
			}
			string text2 = string.Empty;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				// A space goes before a capital following a non-capital, and before a digit
				// following two letters: LeftShift becomes "Left Shift", Alpha1 becomes "Alpha 1",
				// and F12 stays whole since its digits follow one letter.
				bool flag = char.IsUpper(c) && !char.IsUpper(text[(i - 1 < 0) ? 0 : i - 1]);
				bool flag2 = char.IsDigit(c) && i >= 2 && char.IsLetter(text[i - 1]) && char.IsLetter(text[i - 2]);
				if (i > 0 && (flag || flag2))
				{
					text2 += " ";
				}
				text2 += c;
			}
			string[] array = text2.Split(' ');
			string text3 = string.Empty;
			// Words are swapped for their abbreviations and empty results dropped: "Left Shift"
			// gives "L Shift", "Keypad 5" gives "Num 5", and "Alpha 1" gives "1".
			foreach (string text4 in array)
			{
				string text5 = text4;
				if (MotsDeTouche.TryGetValue(text5, out var value2))
				{
					text5 = value2;
				}
				if (text5.Length != 0)
				{
					text3 = ((text3.Length != 0) ? (text3 + " " + text5) : text5);
				}
			}
			// If every word was dropped, the raw enum name is returned instead of an empty label.
			if (text3.Length == 0)
			{
				return text;
			}
			return text3;
		}

		static UI2Commandes()
		{
			// Modifiers and named keys are kept in separate tables; NomDeTouche checks modifiers
			// first, and Return and KeypadEnter share one term.
			Dictionary<KeyCode, string> dictionary = new Dictionary<KeyCode, string>();
			dictionary.Add(KeyCode.LeftShift, "ui2_touche_maj_gauche");
			dictionary.Add(KeyCode.RightShift, "ui2_touche_maj_droite");
			dictionary.Add(KeyCode.LeftControl, "ui2_touche_ctrl_gauche");
			dictionary.Add(KeyCode.RightControl, "ui2_touche_ctrl_droite");
			dictionary.Add(KeyCode.LeftAlt, "ui2_touche_alt_gauche");
			dictionary.Add(KeyCode.RightAlt, "ui2_touche_alt_droite");
			dictionary.Add(KeyCode.AltGr, "ui2_touche_alt_gr");
			dictionary.Add(KeyCode.LeftCommand, "ui2_touche_cmd_gauche");
			dictionary.Add(KeyCode.RightCommand, "ui2_touche_cmd_droite");
			dictionary.Add(KeyCode.LeftWindows, "ui2_touche_win_gauche");
			dictionary.Add(KeyCode.RightWindows, "ui2_touche_win_droite");
			TermesDesModificateurs = dictionary;
			Dictionary<KeyCode, string> dictionary2 = new Dictionary<KeyCode, string>();
			dictionary2.Add(KeyCode.Escape, "ui2_pc_touche_echap");
			dictionary2.Add(KeyCode.Return, "ui2_prompt_entree");
			dictionary2.Add(KeyCode.KeypadEnter, "ui2_prompt_entree");
			dictionary2.Add(KeyCode.Space, "ui2_clavier_espace");
			dictionary2.Add(KeyCode.Tab, "ui2_t2_touche_tab");
			TermesDesTouchesNommees = dictionary2;
			// Ordinal comparison makes word and name matches case-sensitive, so they must follow
			// KeyCode name casing.
			Dictionary<string, string> dictionary3 = new Dictionary<string, string>(StringComparer.Ordinal);
			dictionary3.Add("Left", "L");
			dictionary3.Add("Right", "R");
			dictionary3.Add("Control", "Ctrl");
			dictionary3.Add("Command", "Cmd");
			dictionary3.Add("Apple", "Cmd");
			dictionary3.Add("Windows", "Win");
			dictionary3.Add("Keypad", "Num");
			dictionary3.Add("Alpha", string.Empty);
			MotsDeTouche = dictionary3;
			Dictionary<string, string> dictionary4 = new Dictionary<string, string>(StringComparer.Ordinal);
			dictionary4.Add("Escape", "Esc");
			dictionary4.Add("Return", "Enter");
			dictionary4.Add("Delete", "Del");
			dictionary4.Add("LeftArrow", "←");
			dictionary4.Add("RightArrow", "→");
			dictionary4.Add("UpArrow", "↑");
			dictionary4.Add("DownArrow", "↓");
			dictionary4.Add("LeftBracket", "[");
			dictionary4.Add("RightBracket", "]");
			ExceptionsDeNom = dictionary4;
		}
	}
}
