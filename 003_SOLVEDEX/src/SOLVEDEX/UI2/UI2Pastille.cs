using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Le <c>badge</c> d'onglet qui compte ce qui attend.
	///
	/// On ne le construit pas, on le prend dans l'arbre : on l'allume dès que
	/// le compte est positif, on le fait « popper » quand le compte monte, et
	/// on peut sonner.
	/// </summary>
	public static class UI2Pastille
	{
		/// <summary>Le son que rend une alerte qui apparaît.</summary>
		public const string SonDAlerte = "event:/ui/show_alert";

		/// <summary>
		/// Shows the badge when the count is above zero and hides it at zero or below. The key
		/// names the badge across calls; every badge sharing a key shares one remembered count.
		/// </summary>
		public static void Poser(GameObject badge, int compte, string cle, bool sonne)
		{
			if (badge == null) return;
			bool montre = compte > 0;
			bool etaitActif = badge.activeSelf;
			if (etaitActif != montre) badge.SetActive(montre);
			// Hors jeu on ne joue pas la lueur : le mode éditeur n'a pas de temps
			// à cuire, on lui pose l'état final.
			if (!Application.isPlaying) return;
			int ancien;
			// The count is recorded even when the badge is hidden, so a later rise from zero still
			// counts as an appearance.
			bool connu = derniersComptes.TryGetValue(cle, out ancien);
			derniersComptes[cle] = compte;
			// Une apparition en vrai : le compte monte, et on le connaissait déjà.
			// Le premier passage ne compte pas comme une apparition.
			bool apparition = connu && compte > ancien;
			// Pops on a real rise, or when a badge first shows under a key never seen. A badge
			// already lit on its first pass stays still.
			if (montre && (apparition || (!etaitActif && !connu))) Popper(badge.transform);
			// Sound plays only on a real rise, never on the first pass, even when asked.
			if (sonne && apparition) UI2Sons.Notification();
		}

		/// <summary>Ce que chaque badge comptait la dernière fois qu'on l'a posé —
		/// pour reconnaître une apparition d'une simple recomposition.</summary>
		private static readonly Dictionary<string, int> derniersComptes = new Dictionary<string, int>();

		// Le « pop » du disque : il grossit un peu puis revient à plat, en temps
		// réel (SetUpdate(true)).
		private static void Popper(Transform t)
		{
			float h = UI2Motion.DureeClaire(0.22f);
			// No pop when the duration comes back zero or below, or when RegimeClair is not zero.
			if (h <= 0f || UI2Motion.RegimeClair != 0) return;
			if (!t.gameObject.activeInHierarchy) return;
			// Completes and kills any running pop first, so its OnKill sets the scale back to one
			// before the new tween starts from zero.
			DOTween.Kill(t, true); // retapé sans laisser l'ancienne flamme derrière
			t.localScale = Vector3.zero;
			Sequence s = DOTween.Sequence().SetId(t).SetUpdate(true).SetLink(t.gameObject);
			// Example with h = 0.22: grows to 1.15 over 0.132 s, then settles to 1 over 0.088 s.
			s.Append(t.DOScale(1.15f, h * 0.6f).SetEase(Ease.OutBack));
			s.Append(t.DOScale(1f, h * 0.4f).SetEase(Ease.InOutSine));
			// Interrompu : on rend l'échelle juste.
			s.OnKill(delegate { if (t != null) t.localScale = Vector3.one; });
		}
	}
}
