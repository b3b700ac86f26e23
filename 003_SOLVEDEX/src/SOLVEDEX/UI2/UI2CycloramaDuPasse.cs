using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Le cyclorama de la Passe (Releves §3.1.7) : un mesh carre. Le centre du disque et la
    // demi-taille de la page sont calcules au CPU par OnPopulateMesh. Le rayon, lui, est
    // exprime en pixels de page.
    [DisallowMultipleComponent]
    public sealed class UI2CycloramaDuPasse : MaskableGraphic
    {
        public const string NomDuMateriau = "CycloramaDuPasse";
        public const string NomDuShader = "SOLVEDEX/UI2/CycloramaDuPasse";

        // Marge ajoutee autour de la page pour que le mesh en couvre les coins.
        public const float Marge = 12f;

        public float rayon = 28f;
        public float echelle = 1f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var coins = GetPixelAdjustedRect();
            // The margin scales with echelle, so at echelle 2 the mesh extends 24 px past each
            // page edge.
            float marge = Marge * echelle;
            Vector2 centre = coins.center;
            // x and y carry the page half-size, z the radius in page pixels; w is unused.
            var cotes = new Vector4(coins.width * 0.5f, coins.height * 0.5f,
                rayon * echelle, 0f);
            Color32 couleur = color;

            // Every vertex gets the same centre and sizes, so the shader sees constant page data
            // and interpolates only the offset.
            Ajouter(vh, new Vector3(coins.xMin - marge, coins.yMin - marge), centre, couleur, cotes);
            Ajouter(vh, new Vector3(coins.xMin - marge, coins.yMax + marge), centre, couleur, cotes);
            Ajouter(vh, new Vector3(coins.xMax + marge, coins.yMax + marge), centre, couleur, cotes);
            Ajouter(vh, new Vector3(coins.xMax + marge, coins.yMin - marge), centre, couleur, cotes);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        private static void Ajouter(VertexHelper vh, Vector3 position, Vector2 centre,
            Color32 couleur, Vector4 cotes)
        {
            var vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = couleur;
            // uv0 holds the offset from the page centre; on a 200 px wide page with margin 12, the
            // left vertices get x = -112.
            vertex.uv0 = new Vector4(position.x - centre.x, position.y - centre.y, 0f, 0f);
            vertex.uv1 = cotes;
            vh.AddVert(vertex);
        }
    }
}
