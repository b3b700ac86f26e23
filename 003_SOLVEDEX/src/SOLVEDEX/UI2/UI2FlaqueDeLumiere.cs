/*
 * Draws an elliptical light pool that fills the graphic's rect. The mesh is a center vertex plus
 * 48 spokes, each with three vertices placed at the plateau radius, the shoulder radius and the
 * edge. The inner fan is drawn at full color, the colour then fades to `alphaEpaule` of its alpha
 * at the shoulder and reaches full transparency at the edge.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ellipse à dégradé RADIAL par VERTICES (plateau + épaule + transparent), teintée
    /// par la couleur du graphique portée sur chaque sommet.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class UI2FlaqueDeLumiere : MaskableGraphic
    {
        /// <summary>
        /// Rayon relatif du plateau plein ; l'épaule suit, puis le bord transparent.
        /// </summary>
        public float plateau = 0.35f;

        /// <summary>
        /// Shoulder radius relative to the half extents; `alphaEpaule` is the fraction of the
        /// colour's alpha kept there.
        /// </summary>
        public float epaule = 0.7f;

        public float alphaEpaule = 0.45f;

        private const int Segments = 48;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect rect = GetPixelAdjustedRect();
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            Vector2 centre = rect.center;
            Vector2 demi = new Vector2(rect.width * 0.5f, rect.height * 0.5f);
            Color32 lumiere = color;
            Color32 semi = lumiere;
            // With an alpha of 200 and `alphaEpaule` 0.45, the shoulder alpha is 90.
            semi.a = (byte)Mathf.RoundToInt(lumiere.a * Mathf.Clamp01(alphaEpaule));
            Color32 nul = lumiere;
            nul.a = 0;

            float r1 = Mathf.Clamp(plateau, 0.01f, 0.98f);
            // The clamps keep the radii ordered with r1 < r2 < 1: plateau 0.9 with epaule 0.5
            // gives r2 = 0.91.
            float r2 = Mathf.Clamp(epaule, r1 + 0.01f, 0.99f);
            vh.AddVert(new Vector3(centre.x, centre.y), lumiere, Vector4.zero);
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                // Scaling by each half extent turns the unit circle into an ellipse that touches
                // the rect's edges.
                Vector2 direction = new Vector2(Mathf.Cos(a) * demi.x, Mathf.Sin(a) * demi.y);
                vh.AddVert(new Vector3(centre.x + direction.x * r1, centre.y + direction.y * r1), lumiere, Vector4.zero);
                vh.AddVert(new Vector3(centre.x + direction.x * r2, centre.y + direction.y * r2), semi, Vector4.zero);
                vh.AddVert(new Vector3(centre.x + direction.x, centre.y + direction.y), nul, Vector4.zero);
            }

            for (int i = 0; i < Segments; i++)
            {
                // Spoke i starts at vertex 1 + 3i; the modulo wraps the last spoke back to the
                // first, e.g. i = 47 gives a = 142 and b = 1.
                int a = 1 + i * 3;
                int b = 1 + (i + 1) % Segments * 3;
                vh.AddTriangle(0, a, b);
                for (int ring = 0; ring < 2; ring++)
                {
                    // Two rings of quads, each split into two triangles: plateau to shoulder, then
                    // shoulder to edge.
                    vh.AddTriangle(a + ring, a + ring + 1, b + ring);
                    vh.AddTriangle(a + ring + 1, b + ring + 1, b + ring);
                }
            }
        }
    }
}
