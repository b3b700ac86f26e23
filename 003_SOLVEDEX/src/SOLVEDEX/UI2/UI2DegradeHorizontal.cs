/*
 * Multiplies each vertex colour of the attached UI graphic by a blend from gauche to droite, taken
 * at the vertex's position across the mesh's horizontal extent. The mesh is read as a triangle
 * stream, tinted, and written back in place of the original.
 */
namespace SOLVEDEX.UI2
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Multiplie les couleurs des sommets d'un <see cref="Graphic"/> par un
    /// degrade de deux couleurs selon l'axe X.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Graphic))]
    public sealed class UI2DegradeHorizontal : BaseMeshEffect
    {
        public Color gauche = Color.white;
        public Color droite = Color.white;

        public override void ModifyMesh(VertexHelper helper)
        {
            if (!IsActive() || helper.currentVertCount == 0)
            {
                return;
            }

            List<UIVertex> sommets = new List<UIVertex>();
            // The triangle stream repeats shared vertices once per triangle, which is why it is
            // written back with AddUIVertexTriangleStream.
            helper.GetUIVertexStream(sommets);
            float xMin = float.MaxValue;
            float xMax = float.MinValue;
            for (int i = 0; i < sommets.Count; i++)
            {
                float x = sommets[i].position.x;
                if (x < xMin)
                {
                    xMin = x;
                }

                if (x > xMax)
                {
                    xMax = x;
                }
            }

            float etendue = xMax - xMin;
            // A mesh with no width has no direction for the blend, so it is left unchanged.
            if (etendue <= 0.0001f)
            {
                return;
            }

            for (int i = 0; i < sommets.Count; i++)
            {
                UIVertex sommet = sommets[i];
                // With xMin -50 and xMax 50, a vertex at x 0 gets t = 0.5, an even mix of the two
                // colours.
                float t = (sommet.position.x - xMin) / etendue;
                Color teinte = Color.Lerp(gauche, droite, t);
                sommet.color = MultiplierEn32Bits(sommet.color, teinte);
                sommets[i] = sommet;
            }

            helper.Clear();
            helper.AddUIVertexTriangleStream(sommets);
        }

        /// <summary>
        /// Each byte channel is multiplied by a float factor and clamped. Factors above 1 brighten:
        /// 200 × 1.08 rounds to 216, while 250 × 1.08 = 270 is clamped to 255.
        /// </summary>
        private static Color32 MultiplierEn32Bits(Color32 a, Color b)
        {
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.r * b.r), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.g * b.g), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.b * b.b), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(a.a * b.a), 0, 255));
        }
    }
}
