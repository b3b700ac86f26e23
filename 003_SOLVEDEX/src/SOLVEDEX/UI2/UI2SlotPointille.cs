using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Cadre pointille d'un slot vide : une ligne liseree a 4 dp du bord, traits de 6 dp tous
    /// les 12 dp. Se dessine en MaskableGraphic, qui suit le RectTransform et le color du composant.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class UI2SlotPointille : MaskableGraphic
    {
        /// <summary>4 dp : la marge de la liseree par rapport au bord du slot.</summary>
        private const float MARGE = 4f;

        /// <summary>6 dp de trait, tous les 12 dp (pitch de 12 dp entre debuts de trait).</summary>
        private const float LONGUEUR = 6f;
        /// <summary>
        /// With a 12 dp pitch and 6 dp dashes, a 40 dp side runs 4 to 36 with dashes at 4, 16 and
        /// 28, the last trimmed to 36 - 28 = 6.
        /// </summary>
        private const float ESPACEMENT = 12f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            // Haut et bas, de gauche a droite, le dernier trait tronque au cadre.
            for (float x = rect.xMin + MARGE; x < rect.xMax - MARGE; x += ESPACEMENT)
            {
                // Clips the last dash at the inner margin. With no room (width at most 8 dp) the
                // loop never runs and nothing is drawn.
                float largeur = Mathf.Min(LONGUEUR, rect.xMax - MARGE - x);
                Quad(vh, new Rect(x, rect.yMin + MARGE, largeur, 1f));
                // The top line is moved down 1 dp so its 1 dp thickness stays inside the margin.
                Quad(vh, new Rect(x, rect.yMax - MARGE - 1f, largeur, 1f));
            }
            // Gauche et droite, de bas en haut.
            for (float y = rect.yMin + MARGE; y < rect.yMax - MARGE; y += ESPACEMENT)
            {
                float hauteur = Mathf.Min(LONGUEUR, rect.yMax - MARGE - y);
                Quad(vh, new Rect(rect.xMin + MARGE, y, 1f, hauteur));
                Quad(vh, new Rect(rect.xMax - MARGE - 1f, y, 1f, hauteur));
            }
        }

        private void Quad(VertexHelper vh, Rect r)
        {
            // Indices are offset from the current vertex count because several quads share one
            // VertexHelper.
            int depart = vh.currentVertCount;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.zero);
            // The two triangles use the same clockwise winding so both faces of the quad render
            // the same way.
            vh.AddTriangle(depart, depart + 1, depart + 2);
            vh.AddTriangle(depart, depart + 2, depart + 3);
        }
    }
}
