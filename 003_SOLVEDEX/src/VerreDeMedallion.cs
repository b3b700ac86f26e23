using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Teinte les sommets du verre : mélange le fond mat avec son produit multiplicatif
/// (fond * source) selon partDeLaTeinte, en conservant l'alpha source.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class VerreDeMedallion : BaseMeshEffect
{
    // Fond mat ; par défaut #182335.
    public Color fond = new Color32(24, 35, 53, 255);

    // Part du mélange multiplicatif appliquée au fond.
    [Range(0f, 1f)]
    public float partDeLaTeinte = 0.18f;

    public AlertBar bandeau;

    public override void ModifyMesh(VertexHelper vh)
    {
        // Ne modifie le maillage que lorsque l'icône du bandeau est affichée.
        if (!IsActive() || bandeau == null || bandeau.icon == null || !bandeau.icon.gameObject.activeSelf) return;

        UIVertex vertex = new UIVertex();
        for (int i = 0; i < vh.currentVertCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            Color source = vertex.color;

            // With the default of 0.18, the result is 82% the plain background and 18% the
            // background times the vertex color; a white vertex gives back the background
            // unchanged.
            Color result = Color.Lerp(fond, fond * source, partDeLaTeinte);
            result.a = source.a;

            vertex.color = result;
            vh.SetUIVertex(vertex, i);
        }
    }
}
