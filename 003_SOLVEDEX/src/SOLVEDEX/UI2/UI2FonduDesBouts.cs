/*
 * Two UI graphics that shape vertex meshes. UI2FonduDesBouts takes a mesh of exactly four vertices
 * and rebuilds it as 24 columns. Across those columns it interpolates position, uv0, uv1 and color
 * along the quad's width, and scales alpha by a smoothstep ramp that drops toward the left and
 * right ends. UI2FormeDoubleTake emits such a four-vertex quad. Its box comes from its Forme: a
 * fixed square for Pupille, or a rectangle for Paupiere built from UI2IntroDoubleTake arc
 * constants. Setting LaForme to a new value marks the vertices dirty so the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Adoucit les deux bords verticaux du Graphic : le quad est decoupe
    /// en colonnes et l'alpha des sommets est attenue vers les bouts.
    ///
    /// Ce composant ne bouge jamais le RectTransform.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    [RequireComponent(typeof(Graphic))]
    public sealed class UI2FonduDesBouts : BaseMeshEffect
    {
        /// <summary>
        /// 24 columns give 25 vertex pairs, so 50 vertices and 48 triangles replace the original
        /// quad.
        /// </summary>
        public const int Colonnes = 24;

        /// <summary>
        /// Width of each edge fade, as a fraction of the quad's total width.
        /// </summary>
        [Range(0.02f, 0.5f)]
        public float douceur = 0.16f;

        /// <summary>
        /// Alpha multiplier applied at the very ends; the default of 0 makes the edges fully
        /// transparent.
        /// </summary>
        [Range(0f, 1f)]
        public float alphaAuBout;

        /// <summary>
        /// Gives the alpha factor at normalized position t. For example, with t = 0.08, douceur
        /// 0.16 and alphaAuBout 0, distance is min(0.5, 5.75) = 0.5, smoothstep gives 0.5, and the
        /// result is 0.5. At t = 0 the result is alphaAuBout. Between the two fades it is 1.
        /// </summary>
        public static float Attenuation(
            float t,
            float douceur,
            float alphaAuBout
        )
        {
            // The 0.001 floor prevents division by zero. The 0.5 cap makes the two fades meet at
            // the centre at most.
            float bord = Mathf.Clamp(douceur, 0.001f, 0.5f);
            float position = Mathf.Clamp01(t);
            float distance = Mathf.Min(
                position / bord,
                (1f - position) / bord
            );
            float bruit = Mathf.Clamp01(distance);

            // Smoothstep 3x² − 2x³, which has zero slope at both ends of the fade, so the ramp has
            // no visible crease.
            float contour = bruit * bruit *
                (3f - 2f * bruit);

            float bottom = Mathf.Clamp01(alphaAuBout);

            // Lerp from alphaAuBout at the edge up to 1 inside.
            return Mathf.Clamp01(
                bottom + (1f - bottom) * contour
            );
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // Any mesh that is not a single quad is left untouched, such as sliced or tiled
            // images.
            if (!IsActive() || vh == null ||
                vh.currentVertCount != 4)
                return;

            var source = new UIVertex[4];

            float min = float.MaxValue;
            float max = float.MinValue;

            for (int i = 0; i < 4; i++)
            {
                var vertex = new UIVertex();

                vh.PopulateUIVertex(ref vertex, i);

                source[i] = vertex;

                min = Mathf.Min(
                    min,
                    vertex.position.x
                );

                max = Mathf.Max(
                    max,
                    vertex.position.x
                );
            }

            // A zero-width quad cannot be split into left and right vertices, so it is left as is.
            if (max - min <= Mathf.Epsilon)
                return;

            var gauche = new UIVertex[2];
            var droite = new UIVertex[2];

            int leftCount = 0;
            int rightCount = 0;
            // Vertices are split around the midpoint x. A vertex exactly on the midpoint counts as
            // right.
            float milieu = (min + max) * 0.5f;

            for (int i = 0; i < 4; i++)
            {
                if (source[i].position.x < milieu)
                {
                    if (leftCount < 2)
                        gauche[leftCount++] =
                            source[i];
                }
                else if (rightCount < 2)
                {
                    droite[rightCount++] =
                        source[i];
                }
            }

            // A quad that does not split two and two, for example one that is strongly rotated,
            // keeps its original mesh.
            if (leftCount != 2 ||
                rightCount != 2)
                return;

            // In each side, the vertex with the smaller y goes to the first row and the other to
            // the second row. Only consistent pairing across the two sides matters for the strips.
            UIVertex topLeft =
                gauche[0].position.y <=
                gauche[1].position.y
                    ? gauche[0]
                    : gauche[1];

            UIVertex bottomLeft =
                gauche[0].position.y <=
                gauche[1].position.y
                    ? gauche[1]
                    : gauche[0];

            UIVertex topRight =
                droite[0].position.y <=
                droite[1].position.y
                    ? droite[0]
                    : droite[1];

            UIVertex bottomRight =
                droite[0].position.y <=
                droite[1].position.y
                    ? droite[1]
                    : droite[0];

            // Clearing only after every check means each early return above keeps the original
            // mesh.
            vh.Clear();

            // The loop is inclusive of Colonnes. Vertex 2i lies on the first row and 2i+1 on the
            // second, both at fraction t of the width.
            for (int i = 0; i <= Colonnes; i++)
            {
                float t = i / (float)Colonnes;

                float facteur = Attenuation(
                    t,
                    douceur,
                    alphaAuBout
                );

                vh.AddVert(
                    Melanger(
                        topLeft,
                        topRight,
                        t,
                        facteur
                    )
                );

                vh.AddVert(
                    Melanger(
                        bottomLeft,
                        bottomRight,
                        t,
                        facteur
                    )
                );
            }

            // Column i uses vertices 2i to 2i+3, forming two triangles between neighbouring pairs.
            for (int i = 0; i < Colonnes; i++)
            {
                int topLeftIndex = i * 2;
                int bottomLeftIndex =
                    topLeftIndex + 1;
                int topRightIndex =
                    topLeftIndex + 2;
                int bottomRightIndex =
                    topLeftIndex + 3;

                vh.AddTriangle(
                    topLeftIndex,
                    bottomLeftIndex,
                    bottomRightIndex
                );

                vh.AddTriangle(
                    bottomRightIndex,
                    topRightIndex,
                    topLeftIndex
                );
            }
        }

        /// <summary>
        /// UIVertex is a struct, so copying a keeps a's other fields, such as normal and tangent.
        /// Only position, uv0, uv1 and color are interpolated.
        /// </summary>
        private static UIVertex Melanger(
            UIVertex a,
            UIVertex b,
            float t,
            float facteur
        )
        {
            var milieu = a;

            milieu.position = Vector3.Lerp(
                a.position,
                b.position,
                t
            );

            milieu.uv0 = Vector4.Lerp(
                a.uv0,
                b.uv0,
                t
            );

            milieu.uv1 = Vector4.Lerp(
                a.uv1,
                b.uv1,
                t
            );

            // The RGB channels are interpolated plainly, and only alpha is scaled by facteur.
            // Alpha is clamped to 0–255 before the byte cast.
            Color32 ca = a.color;
            Color32 cb = b.color;

            milieu.color = new Color32(
                (byte)Mathf.RoundToInt(
                    Mathf.Lerp(ca.r, cb.r, t)
                ),
                (byte)Mathf.RoundToInt(
                    Mathf.Lerp(ca.g, cb.g, t)
                ),
                (byte)Mathf.RoundToInt(
                    Mathf.Lerp(ca.b, cb.b, t)
                ),
                (byte)Mathf.RoundToInt(
                    Mathf.Clamp(
                        Mathf.Lerp(ca.a, cb.a, t) *
                        facteur,
                        0f,
                        255f
                    )
                )
            );

            return milieu;
        }
    }

    /// <summary>
    /// Draws one flat-colored quad whose local bounds come from BoiteDe, independent of the
    /// RectTransform size.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class UI2FormeDoubleTake : MaskableGraphic
    {
        public enum Forme
        {
            Paupiere,
            Pupille
        }

        /// <summary>
        /// Padding added around the arc's extents on the sides and the top.
        /// </summary>
        public const float Marge = 4f;

        [SerializeField]
        private Forme forme = Forme.Paupiere;

        public Forme LaForme
        {
            get => forme;
            set
            {
                // Assigning the same value skips a needless mesh rebuild.
                if (forme == value) return;

                forme = value;

                SetVerticesDirty();
            }
        }

        /// <summary>
        /// Pupille returns a square of half-size 53.37 centred on the origin. Paupiere returns a
        /// box centred at x = −26.73, with a half-width equal to the arc half-width plus Marge. It
        /// spans vertically from 11.49 up to the arc's top plus Marge.
        /// </summary>
        public static Rect BoiteDe(Forme forme)
        {
            if (forme == Forme.Pupille)
            {
                float pupille = 53.37f;

                return Rect.MinMaxRect(
                    -pupille,
                    -pupille,
                    pupille,
                    pupille
                );
            }

            float demie = UI2IntroDoubleTake
                    .DemiLargeurDeLArc +
                Marge;

            const float centreX = -26.73f;
            const float baseY = 11.49f;

            return Rect.MinMaxRect(
                centreX - demie,
                baseY,
                centreX + demie,
                UI2IntroDoubleTake.SommetDeLArc +
                    Marge
            );
        }

        /// <summary>
        /// Vertices go in the order (xMin,yMin), (xMin,yMax), (xMax,yMax), (xMax,yMin), and
        /// triangles 0-1-2 and 2-3-0 cover the box. uv0 is set to the local position rather than a
        /// 0–1 range. The result is exactly the four-vertex mesh that UI2FonduDesBouts accepts.
        /// </summary>
        protected override void OnPopulateMesh(
            VertexHelper vh
        )
        {
            vh.Clear();

            Rect boite = BoiteDe(LaForme);

            Color32 couleur =
                (Color32)color;

            vh.AddVert(
                new Vector3(
                    boite.xMin,
                    boite.yMin
                ),
                couleur,
                new Vector2(
                    boite.xMin,
                    boite.yMin
                )
            );

            vh.AddVert(
                new Vector3(
                    boite.xMin,
                    boite.yMax
                ),
                couleur,
                new Vector2(
                    boite.xMin,
                    boite.yMax
                )
            );

            vh.AddVert(
                new Vector3(
                    boite.xMax,
                    boite.yMax
                ),
                couleur,
                new Vector2(
                    boite.xMax,
                    boite.yMax
                )
            );

            vh.AddVert(
                new Vector3(
                    boite.xMax,
                    boite.yMin
                ),
                couleur,
                new Vector2(
                    boite.xMax,
                    boite.yMin
                )
            );

            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }
}
