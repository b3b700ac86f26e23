using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Coins arrondis d'une image, en maillage plutôt que par empilement
    /// de sprites : quatre quarts de disque calés sur les bords, reliés en
    /// éventail depuis le centre.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class UI2ImageArrondie : BaseMeshEffect
    {
        public float rayon = 24f;
        public override void ModifyMesh(VertexHelper mesh)
        {
            if (!IsActive()) return;
            Image image = (Image)graphic;
            if (image.sprite == null) return;
            Rect tirage = image.rectTransform.rect;
            Vector4 uv = DataUtility.GetOuterUV(image.sprite);
            // Le sprite garde ses proportions : on ne recadre en UV que l'axe
            // dépassé, l'autre étant déjà contenu dans la géométrie.
            float ratioIntrinseque = image.sprite.rect.width / image.sprite.rect.height;
            float ratiot = tirage.width / tirage.height;
            // Example: a 2:1 sprite in a square rect gives ratiot 1 < 2 and coverage (0.5, 1).
            // Only the centred half of the width is sampled.
            Vector2 couverture = ratiot < ratioIntrinseque
                ? new Vector2(ratiot / ratioIntrinseque, 1f)
                : new Vector2(1f, ratioIntrinseque / ratiot);
            // The image's own quad is discarded; vertex 0 becomes the fan centre.
            mesh.Clear();
            Ajouter(mesh, tirage.center, tirage, uv, couverture, image.color);
            // The radius is clamped to half the shorter side, so 24 in a rect 30 tall becomes 15
            // and corners never overlap.
            float rayonEffectif = Mathf.Min(rayon, Mathf.Min(tirage.width, tirage.height) * 0.5f);
            int premier = 0;
            // Corners run counter-clockwise: 0 top-right, 1 top-left, 2 bottom-left, 3
            // bottom-right. Each arc starts at coin * 90 degrees.
            for (int coin = 0; coin < 4; coin++)
            {
                Vector2 centre = new Vector2(
                    coin == 0 || coin == 3 ? tirage.xMax - rayonEffectif : tirage.xMin + rayonEffectif,
                    coin < 2 ? tirage.yMax - rayonEffectif : tirage.yMin + rayonEffectif);
                // Each corner gets 9 points (0 to 8 inclusive), 36 in all. Consecutive arcs are
                // joined by the straight edges between them.
                for (int pas = 0; pas <= 8; pas++)
                {
                    float angle = (coin * 90f + pas * 90f / 8f) * Mathf.Deg2Rad;
                    Ajouter(
                        mesh,
                        centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * rayonEffectif,
                        tirage,
                        uv,
                        couverture,
                        image.color);
                    premier++;
                }
            }
            // Un éventail depuis le centre : le contour est convexe.
            for (int sommet = 1; sommet <= premier; sommet++)
                mesh.AddTriangle(0, sommet, sommet == premier ? 1 : sommet + 1);
        }
        private static void Ajouter(VertexHelper mesh, Vector2 p, Rect r, Vector4 uv, Vector2 couverture, Color couleur)
        {
            Vector2 normalise = new Vector2((p.x - r.xMin) / r.width, (p.y - r.yMin) / r.height);
            // Coverage is scaled about the centre (0.5), so the cropped UVs stay centred on the
            // sprite.
            normalise = Vector2.Scale(normalise - Vector2.one * 0.5f, couverture) + Vector2.one * 0.5f;
            mesh.AddVert(p, couleur, new Vector2(
                Mathf.Lerp(uv.x, uv.z, normalise.x),
                Mathf.Lerp(uv.y, uv.w, normalise.y)));
        }
    }
}
