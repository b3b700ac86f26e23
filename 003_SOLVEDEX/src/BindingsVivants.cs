using System;
using UnityEngine;

namespace Rewired
{
	/// <summary>
	/// Les touches et boutons réellement liés aux actions : la carte clavier vivante d'une
	/// catégorie (celle du premier joueur qui la porte), la carte d'usine de cette catégorie, et
	/// l'élément de manette du joueur 0.
	/// </summary>
	public static class BindingsVivants
	{
		/// <summary>Vrai si une carte vivante de la catégorie existe ; touche vaut None si l'action n'y est pas liée.</summary>
		public static bool TryToucheVivante(int action, int categorie, ref KeyCode touche)
		{
			ControllerMap carte = CarteVivante(categorie);
			if (carte == null)
			{
				return false;
			}
			touche = Touche(carte, action, null);
			return true;
		}

		public static bool TryToucheParDefaut(int action, int categorie, ref KeyCode touche)
		{
			ControllerMap carte = CarteDUsine(categorie);
			if (carte == null)
			{
				return false;
			}
			touche = Touche(carte, action, null);
			return true;
		}

		/// <summary>Vrai seulement si l'action est liée sur ce pôle dans la carte vivante.</summary>
		public static bool TryToucheVivanteDuPole(int action, int categorie, Pole pole, ref KeyCode touche)
		{
			ControllerMap carte = CarteVivante(categorie);
			if (carte == null)
			{
				return false;
			}
			KeyCode trouvee = Touche(carte, action, pole);
			if (trouvee == KeyCode.None)
			{
				return false;
			}
			touche = trouvee;
			return true;
		}

		/// <summary>Vrai seulement si l'action est liée sur ce pôle dans la carte d'usine ; sinon None.</summary>
		public static bool TryToucheParDefautDuPole(int action, int categorie, Pole pole, out KeyCode touche)
		{
			ControllerMap carte = CarteDUsine(categorie);
			touche = carte != null ? Touche(carte, action, pole) : KeyCode.None;
			return touche != KeyCode.None;
		}

		/// <summary>L'élément de manette lié à l'action dans les cartes manette du joueur 0.</summary>
		public static bool TryElementDeManette(int action, out int element)
		{
			element = -1;
			Player joueur = ReInput.players.playerCount > 0 ? ReInput.players.GetPlayer(0) : null;
			if (joueur == null)
			{
				return false;
			}
			foreach (ControllerMap carte in joueur.controllers.maps.GetAllMaps(ControllerType.Joystick))
			{
				foreach (ActionElementMap lien in carte.AllMaps)
				{
					if (lien.actionId == action)
					{
						element = lien.elementIdentifierId;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>La famille d'une manette d'après le nom de sa disposition (Input System).</summary>
		public static FamilleDeManette FamilleDuLayout(string layout)
		{
			if (!string.IsNullOrEmpty(layout)
				&& (layout.IndexOf("DualShock", StringComparison.OrdinalIgnoreCase) >= 0
					|| layout.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0
					|| layout.IndexOf("PlayStation", StringComparison.OrdinalIgnoreCase) >= 0))
			{
				return FamilleDeManette.PlayStation;
			}
			return FamilleDeManette.Xbox;
		}

		static ControllerMap CarteVivante(int categorie)
		{
			foreach (Player joueur in ReInput.players.Players)
			{
				foreach (ControllerMap carte in joueur.controllers.maps.GetAllMaps(ControllerType.Keyboard))
				{
					if (carte.categoryId == categorie)
					{
						return carte;
					}
				}
			}
			return null;
		}

		static ControllerMap CarteDUsine(int categorie)
		{
			return ReInput.mapping.GetKeyboardMapInstance(categorie, 0);
		}

		static KeyCode Touche(ControllerMap carte, int action, Pole? pole)
		{
			foreach (ActionElementMap lien in carte.AllMaps)
			{
				if (lien.actionId == action && (pole == null || lien.axisContribution == pole.Value))
				{
					return lien.keyCode;
				}
			}
			return KeyCode.None;
		}
	}
}
