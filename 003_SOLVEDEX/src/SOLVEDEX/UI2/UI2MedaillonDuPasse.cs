namespace SOLVEDEX.UI2;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Le médaillon d'un palier du passe, dessiné en un seul carré par le shader
/// <c>SOLVEDEX/UI2/MedaillonDuPasse</c>. Chaque sommet porte :
///   - <c>uv0.xy</c> : sa position relative au centre du rectangle ;
///   - <c>uv1</c> : la demi-largeur, la demi-hauteur, le rayon du médaillon et l'épaisseur de la jante ;
///   - <c>uv2</c> : la force de la jante, l'accent, le passe pris (0 ou 1) et la force de l'ombre.
/// </summary>
[DisallowMultipleComponent]
public sealed class UI2MedaillonDuPasse : MaskableGraphic
{


	public const string NomDuMateriau = "MedaillonDuPasse";
	public const string NomDuShader   = "SOLVEDEX/UI2/MedaillonDuPasse";

	public float rayonDuMedaillon = 34f;
	public float epaisseurDeJante = 10f;
	[Range(0f, 1f)]
	public float forceDeJante = 0.8f;
	[Range(0f, 1f)]
	public float forceDOmbre = 0.1f;
	/// <summary>La marge dont le carré dépasse du rectangle de chaque côté.</summary>
	public const float Marge = 26f;

	[Range(0f, 1f)]
	public float accent;
	public bool passePris;
	public bool perle;

	[System.NonSerialized] private bool fantomeEnCours;

	public float echelle = 1f;


	/// <summary>
	/// Pose ou change l'état du médaillon — idempotent : rien n'est redessiné tant que rien ne change.
	/// </summary>
	public void Poser(bool pris, float accentVoulu)
	{
		Poser(pris, accentVoulu, false);
	}

	/// <summary>
	/// La surcharge avec l'état fantôme, qui éteint la jante.
	/// </summary>
	public void Poser(bool pris, float accentVoulu, bool fantome)
	{
		// Unchanged state returns early without SetVerticesDirty, avoiding a mesh rebuild each
		// call.
		if (passePris == pris && fantomeEnCours == fantome
			&& Mathf.Abs(accent - accentVoulu) < 0.001f) return;

		passePris        = pris;
		fantomeEnCours   = fantome;
		// Pearl or ghost state zeroes the rim; otherwise a taken pass gets a slightly stronger
		// rim, 0.88 against 0.80.
		forceDeJante     = perle || fantome ? 0f : pris ? 0.88f : 0.80f;
		accent           = accentVoulu;
		SetVerticesDirty();
	}

	protected override void OnPopulateMesh(VertexHelper vh)
	{
		vh.Clear();

		Rect rect = GetPixelAdjustedRect();
		// The margin scales with echelle, e.g. 26 × 1.5 gives 39 units on each side.
		float marge = Marge * echelle;

		Vector2 origine = rect.center;
		// Half-sizes come from the rectangle without the margin, so the shader measures against
		// the inner rectangle.
		Vector4 coordonnees = new Vector4(
			rect.width * 0.5f, rect.height * 0.5f,
			rayonDuMedaillon * echelle,
			epaisseurDeJante * echelle);
		Vector4 reglages = new Vector4(forceDeJante, accent,
			passePris ? 1f : 0f, forceDOmbre);
		Color32 couleur = color;

		// Le carré dépasse du rectangle de la marge de chaque côté.
		float minX = rect.xMin - marge;
		float maxX = rect.xMax + marge;
		float minY = rect.yMin - marge;
		float maxY = rect.yMax + marge;

		AjouterLeSommet(vh, new Vector3(minX, minY), origine, couleur, coordonnees, reglages);
		AjouterLeSommet(vh, new Vector3(minX, maxY), origine, couleur, coordonnees, reglages);
		AjouterLeSommet(vh, new Vector3(maxX, maxY), origine, couleur, coordonnees, reglages);
		AjouterLeSommet(vh, new Vector3(maxX, minY), origine, couleur, coordonnees, reglages);
		// The two triangles share corners 0 and 2 and follow the vertex order above; changing one
		// needs the other changed to match.
		vh.AddTriangle(0, 1, 2);
		vh.AddTriangle(2, 3, 0);
	}


	static void AjouterLeSommet(VertexHelper vh, Vector3 position, Vector2 centre,
		Color32 couleur, Vector4 cotes, Vector4 reglages)
	{
		UIVertex sommet = UIVertex.simpleVert;
		sommet.position = position;
		sommet.color = couleur;

		// La position relative au centre du rectangle.
		sommet.uv0 = new Vector4(position.x - centre.x, position.y - centre.y, 0f, 0f);
		sommet.uv1 = cotes;
		sommet.uv2 = reglages;

		vh.AddVert(sommet);
	}
}
