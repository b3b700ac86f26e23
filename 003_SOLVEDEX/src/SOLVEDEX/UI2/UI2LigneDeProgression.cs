namespace SOLVEDEX.UI2;

using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// La ligne de progression du hub : une ligne horizontale entre le premier et le dernier repère,
/// la partie atteinte (avec sa lueur) d'un côté, la partie à venir de l'autre, une tête au point atteint,
/// les repères des paliers, un halo de colonne et l'indication du palier du joueur.
///
/// Les éléments sont posés par coordonnées, directement sur leurs RectTransform.
/// </summary>
[DisallowMultipleComponent]
public sealed class UI2LigneDeProgression : MonoBehaviour
{


	[Serializable]
	public sealed class Repere
	{
		public RectTransform racine;
		public Image point;
		public TextMeshProUGUI numero;
		[NonSerialized] public int palierEcrit;
	}


	public Repere[] reperes = new Repere[0];

	public RectTransform atteinte;
	public RectTransform aVenir;
	public RectTransform lueur;
	public RectTransform tete;
	public RectTransform haloDeColonne;
	public TextMeshProUGUI tonPalier;

	/// <summary>
	/// Le petit triangle sous le numéro du palier du joueur. Optionnel : s'il manque, le seul numéro suffit.
	/// </summary>
	public RectTransform chevron;

	/// <summary>Le facteur d'échelle appliqué aux épaisseurs.</summary>
	public float echelle = 1f;
	public float epaisseurAtteinte = 3.6f;
	public float epaisseurAVenir = 2.2f;
	public float hauteurDuNumero = 16f;

	readonly List<int> reperesPoses = new List<int>(24);


	/// <summary>
	/// Pose la ligne elle-même, du premier au dernier repère, à la hauteur <paramref name="y"/> :
	/// la partie atteinte jusqu'à <paramref name="xFin"/>, la partie à venir ensuite.
	/// </summary>
	public void PoserLaLigne(float y, float xDebut, float xFin, float xDer, bool montrerTete)
	{
		// The clamp keeps the reached end inside the track, so the upcoming part never starts
		// before xDebut; when xDer is left of xDebut, the upper bound stays at xDebut and both
		// parts collapse.
		xFin = Mathf.Clamp(xFin, xDebut, Mathf.Max(xDebut, xDer));

		Barre(atteinte, y, xDebut, xFin, epaisseurAtteinte * echelle);
		// The glow shares the reached span at four times its thickness, e.g. 3.6 × 4 = 14.4 at
		// scale 1.
		Barre(lueur, y, xDebut, xFin, epaisseurAtteinte * 4f * echelle);
		Barre(aVenir, y, xFin, xDer, epaisseurAVenir * echelle);

		if (tete != null)
		{
			// The head hides when the reached point sits within one unit of either end, so it
			// never sits on the first or last marker.
			bool a = montrerTete && xFin > xDebut + 1f && xFin < xDer - 1f;
			if (tete.gameObject.activeSelf != a) tete.gameObject.SetActive(a);
			tete.anchoredPosition = new Vector2(xFin, y);
		}
	}



	static void Barre(RectTransform r, float y, float x0, float x1, float epaisseur)
	{
		if (r == null) return;
		// Spans of half a unit or less are switched off instead of drawn as slivers; a reversed
		// span (x1 < x0) is hidden too.
		bool a = x1 > x0 + 0.5f;
		if (r.gameObject.activeSelf != a) r.gameObject.SetActive(a);
		if (!a) return;

		// Top-left anchor with a left-middle pivot makes x0 the left edge and y the centre line of
		// the bar.
		r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
		r.pivot = new Vector2(0f, 0.5f);
		r.anchoredPosition = new Vector2(x0, y);
		r.sizeDelta = new Vector2(x1 - x0, epaisseur);
	}



	/// <summary>Commence la passe des repères.</summary>
	public void CommencerLesReperes() { reperesPoses.Clear(); }

	/// <summary>
	/// Pose le repère du palier suivant. Ils sont posés dans l'ordre, un objet chacun,
	/// réutilisés : ni création ni destruction. <paramref name="opacite"/> s'applique au point et au numéro.
	/// </summary>
	public void PoserUnRepere(int palier, float x, float y, bool atteint, bool numero, float opacite)
	{
		// The slot used is the count already placed, so markers must be placed in order between
		// CommencerLesReperes and FinirLesReperes.
		int i = reperesPoses.Count;

		// Once slots run out, extra tiers are dropped silently and not recorded, so
		// FinirLesReperes leaves every used slot lit.
		if (i >= reperes.Length || reperes[i] == null || reperes[i].racine == null) return;

		reperesPoses.Add(palier);

		Repere repere = reperes[i];
		if (!repere.racine.gameObject.activeSelf) repere.racine.gameObject.SetActive(true);
		repere.racine.anchoredPosition = new Vector2(x, y);

		if (repere.point != null)
		{
			Color couleur = atteint ? UI2Clair.Passe.LigneAtteinte : UI2Clair.Passe.LigneAVenir;
			couleur.a = opacite;
			repere.point.color = couleur;
		}

		if (repere.numero != null)
		{
			if (repere.numero.gameObject.activeSelf != numero) repere.numero.gameObject.SetActive(numero);
			// The number is only rewritten when the tier changes, saving a text rebuild on every
			// pass.
			if (repere.palierEcrit != palier)
			{
				repere.palierEcrit = palier;
				repere.numero.text = UI2HubScreen.Nombre(palier);
			}

			Color couleur = UI2Clair.EncreDouce;
			couleur.a = opacite;
			repere.numero.color = couleur;
		}
	}

	/// <summary>Éteint les repères que la passe n'a pas repris.</summary>
	public void FinirLesReperes()
	{
		// Slots past the last one placed in this pass are turned off; they stay in the array for
		// reuse.
		for (int i = reperesPoses.Count; i < reperes.Length; i++)
		{
			if (reperes[i] != null && reperes[i].racine != null && reperes[i].racine.gameObject.activeSelf)
				reperes[i].racine.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Pose et allume le halo de colonne : une colonne de <paramref name="largeur"/> unités, centrée sur
	/// <paramref name="x"/>, de <paramref name="yHaut"/> à <paramref name="yBas"/>.
	/// </summary>
	public void PoserLeHalo(bool allume, float x, float yHaut, float yBas, float largeur, float opacite)
	{
		if (haloDeColonne == null) return;
		if (haloDeColonne.gameObject.activeSelf != allume) haloDeColonne.gameObject.SetActive(allume);
		if (!allume) return;

		haloDeColonne.anchorMax = haloDeColonne.anchorMin = new Vector2(0f, 1f);
		haloDeColonne.pivot = new Vector2(0.5f, 1f);
		haloDeColonne.anchoredPosition = new Vector2(x, yHaut);
		// Height has a floor of one unit, so yBas at or above yHaut still gives a visible sliver.
		haloDeColonne.sizeDelta = new Vector2(largeur, Mathf.Max(1f, yHaut - yBas));

		Image image = haloDeColonne.GetComponent<Image>();
		if (image != null)
		{
			Color couleur = UI2Clair.Passe.HaloDeColonne;
			// Opacity scales the colour's own alpha rather than replacing it, unlike the markers.
			couleur.a *= opacite;
			image.color = couleur;
		}
	}

	/// <summary>
	/// Pose l'indication du palier du joueur : son texte, centré sur <paramref name="x"/> à la hauteur
	/// <paramref name="yBase"/> sans déborder à droite de <paramref name="xMax"/>, et le chevron juste
	/// en dessous, à <paramref name="x"/>.
	/// </summary>
	public void PoserTonPalier(bool allume, string texte, float x, float yBase, float xMax)
	{
		if (tonPalier == null) return;
		if (tonPalier.gameObject.activeSelf != allume) tonPalier.gameObject.SetActive(allume);
		if (chevron != null && chevron.gameObject.activeSelf != allume) chevron.gameObject.SetActive(allume);
		if (!allume) return;

		tonPalier.text = texte;

		float l = tonPalier.GetPreferredValues(texte).x;
		// Centred on x unless the right edge would pass xMax; e.g. x 300, xMax 320, width 60 gives
		// 290.
		float h = Mathf.Min(x, xMax - l * 0.5f);

		RectTransform r = tonPalier.rectTransform;
		r.anchorMax = r.anchorMin = new Vector2(0f, 1f);
		r.pivot = new Vector2(0.5f, 0.5f);
		// Width is the preferred text width rounded up plus four units of slack, so the text does
		// not wrap.
		r.sizeDelta = new Vector2(Mathf.Ceil(l) + 4f, r.sizeDelta.y);
		r.anchoredPosition = new Vector2(h, yBase);

		if (chevron != null)
		{
			// The chevron stays at x even when the label shifts left, so it still points at the
			// tier.
			chevron.anchoredPosition = new Vector2(x, yBase - r.sizeDelta.y * 0.5f - chevron.sizeDelta.y * 0.3f);
		}
	}
}
