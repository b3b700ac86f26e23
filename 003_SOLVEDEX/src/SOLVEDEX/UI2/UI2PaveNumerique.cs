using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Le pavé numérique de la saisie d'un code. Il frappe DANS le champ
	/// <see cref="UI2CodeEntry"/>, il ne le remplace pas — le champ reste la
	/// source de vérité (longueur, caractères admis).
	/// </summary>
	public sealed class UI2PaveNumerique : MonoBehaviour
	{
		/// <summary>
		/// Le tag que portent les boutons du pavé.
		/// </summary>
		public const string GesteTag = "UI2_PAVE_CODE";
		/// <summary>
		/// The grid has 12 slots, so 3 columns give 4 rows.
		/// </summary>
		public const int Colonnes = 3;

		public RectTransform racine;

		/// <summary>
		/// Les dix chiffres : <c>chiffres[n]</c> tape <c>n</c>.
		/// </summary>
		public UI2ButtonStyle[] chiffres = new UI2ButtonStyle[10];
		public UI2ButtonStyle boutonEffacer;
		public UI2ButtonStyle boutonColler;

		UI2CodeModal ecran;
		bool cable;

		/// <summary>
		/// UN BOOLÉEN PRIVÉ, tenu par <see cref="Montrer"/>.
		/// </summary>
		bool visible;
		public bool EstVisible { get { return visible; } }

		/// <summary>
		/// L'entrée du pavé : le chiffre 1, premier bouton de la grille.
		/// </summary>
		public Selectable Entree { get { return Sel(chiffres != null && chiffres.Length > 1 ? chiffres[1] : null); } }

		/// <summary>
		/// Les boutons UI2 du pavé, dans l'ordre de composition (1-9, puis
		/// ⌫ 0 ⎘) — ce qu'attend la couture en grille.
		/// </summary>
		public IList<UI2ButtonStyle> Grille()
		{
			// Always 12 slots; a missing button leaves null in its place so the row and column
			// positions stay fixed.
			List<UI2ButtonStyle> g = new List<UI2ButtonStyle>(12);
			for (int i = 1; i <= 9; i++) g.Add(Chiffre(i));
			g.Add(boutonEffacer); g.Add(Chiffre(0)); g.Add(boutonColler);
			return g;
		}

		UI2ButtonStyle Chiffre(int valeur)
		{
			// An array shorter than ten yields null for the missing digits, not an exception.
			if (chiffres == null || valeur < 0 || valeur >= chiffres.Length) return null;
			return chiffres[valeur];
		}

		/// <summary>
		/// Accroche le pavé à son écran et branche les boutons une seule fois.
		/// Idempotent : un second appel ne change que l'écran.
		/// </summary>
		public void Cabler(UI2CodeModal ecran)
		{
			this.ecran = ecran;
			// Listeners are added only on the first call; without this guard every call would add
			// them again and one press would type several times.
			if (cable) return;
			cable = true;
			for (int i = 0; i < 10; i++)
			{
				// A copy per iteration, so each button types its own digit and not the loop's
				// final value.
				int mien = i; // le tambour de la closure, pas des dix valeurs
				Cliquer(Chiffre(i), () => Frapper(mien));
			}
			Cliquer(boutonEffacer, () => Effacer());
			Cliquer(boutonColler, () => Coller());
			CoudreLaGrille();
		}

		static void Cliquer(UI2ButtonStyle style, UnityEngine.Events.UnityAction action)
		{
			// Le GameObject peut ne pas exister, ou ne pas encore porter son
			// Button : alors rien ne s'écoute.
			Button b = style != null ? style.GetComponent<Button>() : null;
			if (b != null) b.onClick.AddListener(action);
		}

		/// <summary>
		/// Frappe un chiffre dans le champ — <c>false</c> si le champ REFUSE :
		/// le bouton se tord alors, comme le champ le fait au clavier.
		/// </summary>
		public bool Frapper(int valeur)
		{
			UI2CodeEntry saisie = Saisie;
			if (saisie == null || valeur < 0 || valeur > 9) return false;
			// The field decides whether the character fits; the pad only reports the refusal.
			bool ok = saisie.Frapper((char)('0' + valeur));
			if (!ok) Refuser(Chiffre(valeur));
			return ok;
		}

		/// <summary>⌫ : efface le dernier caractère tapé
		/// (<see cref="UI2CodeEntry.Reculer"/>).</summary>
		public bool Effacer()
		{
			UI2CodeEntry saisie = Saisie;
			if (saisie == null || !saisie.Reculer())
			{
				Refuser(boutonEffacer);
				return false;
			}
			return true;
		}

		/// <summary>
		/// ⎘ : le PRESSE-PAPIERS, passé par le champ — son <c>Coller</c> trie
		/// les caractères qu'il admet, le pavé ne filtre pas en second.
		/// </summary>
		public bool Coller()
		{
			UI2CodeEntry saisie = Saisie;
			if (saisie == null || !saisie.Coller())
			{
				Refuser(boutonColler);
				// Sans cet aveu, le refus se lit comme « le bouton est mort ».
				if (ecran != null) ecran.RefuserLeCollage();
				return false;
			}
			return true;
		}

		UI2CodeEntry Saisie { get { return ecran != null ? ecran.saisie : null; } }

		/// <summary>
		/// Le refus du pavé, joué par <see cref="UI2ButtonStyle.Refuse"/>.
		/// </summary>
		static void Refuser(UI2ButtonStyle style)
		{
			if (style != null) style.Refuse();
		}

		/// <summary>Allume ou éteint le pavé (sa racine, ou lui-même sans racine).
		/// </summary>
		public void Montrer(bool actif)
		{
			// The flag follows the request even when the GameObject was already in that state.
			visible = actif;
			GameObject go = racine != null ? racine.gameObject : gameObject;
			if (go.activeSelf != actif) go.SetActive(actif);
		}

		/// <summary>
		/// Coud la navigation en grille : gauche et droite bouclent dans la
		/// ligne, haut et bas s'arrêtent aux bords.
		/// </summary>
		public void CoudreLaGrille()
		{
			IList<UI2ButtonStyle> grille = Grille();
			// Ceiling division: 12 slots over 3 columns give 4 rows.
			int lignes = (grille.Count + Colonnes - 1) / Colonnes;
			for (int i = 0; i < grille.Count; i++)
			{
				Selectable s = Sel(grille[i]);
				if (s == null) continue;
				int ligne = i / Colonnes, colonne = i % Colonnes;
				Navigation n = s.navigation;
				n.mode = Navigation.Mode.Explicit;
				// Adding Colonnes before the modulo keeps the index non-negative: column 0 wraps
				// to column 2.
				n.selectOnLeft = Sel(Case(grille, ligne, (colonne + Colonnes - 1) % Colonnes));
				n.selectOnRight = Sel(Case(grille, ligne, (colonne + 1) % Colonnes));
				// The first and last rows get no up and down link; CoudreDansLaChaine can fill
				// those edges afterwards.
				n.selectOnUp = ligne > 0 ? Sel(Case(grille, ligne - 1, colonne)) : null;
				n.selectOnDown = ligne < lignes - 1 ? Sel(Case(grille, ligne + 1, colonne)) : null;
				s.navigation = n;
			}
		}

		/// <summary>
		/// Où le pavé entre dans la CHAÎNE de celui qui l'accueille
		/// (<c>precedent → pavé → suivant</c>) : la première ligne remonte vers
		/// <c>precedent</c>, la dernière descend vers <c>suivant</c>.
		/// </summary>
		public void CoudreDansLaChaine(Selectable precedent, Selectable suivant)
		{
			IList<UI2ButtonStyle> grille = Grille();
			int lignes = (grille.Count + Colonnes - 1) / Colonnes;
			for (int i = 0; i < grille.Count; i++)
			{
				Selectable s = Sel(grille[i]);
				if (s == null) continue;
				int ligne = i / Colonnes;
				Navigation n = s.navigation;
				// A null neighbour leaves the existing link in place.
				if (ligne == 0 && precedent != null) n.selectOnUp = precedent;
				if (ligne == lignes - 1 && suivant != null) n.selectOnDown = suivant;
				s.navigation = n;
			}
		}

		/// <summary>
		/// Ajoute à la liste d'un hôte les boutons actifs du pavé, sans doublon.
		/// </summary>
		public void Ajouter(IList<Selectable> liste)
		{
			IList<UI2ButtonStyle> grille = Grille();
			for (int i = 0; i < grille.Count; i++)
			{
				Selectable s = Sel(grille[i]);
				// Inactive buttons are skipped so navigation never lands on a hidden button.
				if (s != null && s.gameObject.activeInHierarchy && !liste.Contains(s)) liste.Add(s);
			}
		}

		static UI2ButtonStyle Case(IList<UI2ButtonStyle> grille, int ligne, int colonne)
		{
			int i = ligne * Colonnes + colonne;
			// Out-of-range positions give null instead of throwing.
			return i < 0 || i >= grille.Count ? null : grille[i];
		}

		static Selectable Sel(Component c) { return c != null ? c.GetComponent<Selectable>() : null; }
	}
}
