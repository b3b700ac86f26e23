using UnityEngine;
using UnityEngine.Sprites;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Decor peint dans l'interieur anime du `cadre` PNG : la peinture de
    /// fond (grain, prisme, brume, ...) est ecretee sur le contour de
    /// l'eventail, pour glisser sous le cadre anime et y remplir la zone
    /// qu'il decoupe — l'orbe audio (2026-08-13), avec repli sur le rect
    /// interieur du cadre SwordSlash quand le contour manque.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    [ExecuteAlways]
    public sealed class UI2FondDeCadre : MaskableGraphic
    {
        /// <summary>La peinture de fond (posée en couverture dans le contour).</summary>
        [Tooltip("La peinture de fond (posée en couverture dans le contour).")]
        public Sprite peinture;
        /// <summary>Le cadre peint dont on remplit l'intérieur (même rect que ce graphique).</summary>
        [Tooltip("Le cadre peint dont on remplit l'intérieur (même rect que ce graphique).")]
        public Image cadre;
        /// <summary>Le sprite du cadre sur lequel `contour` a été mesuré.</summary>
        [Tooltip("Le sprite du cadre sur lequel `contour` a été mesuré.")]
        public Sprite spriteMesure;
        /// <summary>Le contour intérieur dilaté, en coordonnées NORMALISÉES du sprite (0..1, origine en bas à gauche), dans l'ordre des angles.</summary>
        [Tooltip("Le contour intérieur dilaté, en coordonnées NORMALISÉES du sprite (0..1, origine en bas à gauche), dans l'ordre des angles.")]
        public Vector2[] contour;
        /// <summary>Le centre de l'éventail, en coordonnées normalisées du sprite.</summary>
        [Tooltip("Le centre de l'éventail, en coordonnées normalisées du sprite.")]
        public Vector2 centre = new Vector2(0.5f, 0.5f);
        /// <summary>Repli (cadre d'un autre dessin) : retrait du rect, en fraction de la plus petite dimension.</summary>
        [Tooltip("Repli (cadre d'un autre dessin) : retrait du rect, en fraction de la plus petite dimension.")]
        public float repliRetrait = 0.06f;

        public override Texture mainTexture
        {
            get { return peinture != null ? peinture.texture : s_WhiteTexture; }
        }

        private bool ContourValide()
        {
            // A fan needs at least 8 outline points. An outline measured on another sprite than
            // the current frame is rejected, so drawing falls back to the inset rect.
            return contour != null && contour.Length >= 8
                && (cadre == null || spriteMesure == null
                    || cadre.sprite == spriteMesure);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // An empty or inverted rect leaves the mesh empty, which also avoids dividing by zero
            // in Uv.
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            if (r.width <= 0f || r.height <= 0f)
            {
                return;
            }
            Rect uv = UvsDeCouverture(r);
            Color32 c = color;
            if (ContourValide())
            {
                Vector2 ptCentre = new Vector2(
                    r.xMin + centre.x * r.width,
                    r.yMin + centre.y * r.height);
                // Vertex 0 is the fan centre, so outline point i has index 1 + i.
                vh.AddVert(ptCentre, c, Uv(uv, r, ptCentre));
                for (int i = 0; i < contour.Length; i++)
                {
                    Vector2 p = new Vector2(
                        r.xMin + contour[i].x * r.width,
                        r.yMin + contour[i].y * r.height);
                    vh.AddVert(p, c, Uv(uv, r, p));
                }
                // Eventail centre pour les angles du sprite, ordre
                // contre-horaire (aire positive sous YDown).
                for (int i = 0; i < contour.Length; i++)
                {
                    // The modulo closes the fan: the last triangle joins the last outline point
                    // back to the first.
                    vh.AddTriangle(0, 1 + i, 1 + (i + 1) % contour.Length);
                }
                return;
            }
            // For example, a 400 by 300 rect with 0.06 gives an inset of 18 on every side.
            float retrait = Mathf.Min(r.width, r.height) * repliRetrait;
            Rect dedans = Rect.MinMaxRect(r.xMin + retrait,
                r.yMin + retrait, r.xMax - retrait, r.yMax - retrait);
            vh.AddVert(new Vector2(dedans.xMin, dedans.yMin), c, Uv(uv, r, new Vector2(dedans.xMin, dedans.yMin)));
            vh.AddVert(new Vector2(dedans.xMin, dedans.yMax), c, Uv(uv, r, new Vector2(dedans.xMin, dedans.yMax)));
            vh.AddVert(new Vector2(dedans.xMax, dedans.yMax), c, Uv(uv, r, new Vector2(dedans.xMax, dedans.yMax)));
            vh.AddVert(new Vector2(dedans.xMax, dedans.yMin), c, Uv(uv, r, new Vector2(dedans.xMax, dedans.yMin)));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        private Rect UvsDeCouverture(Rect r)
        {
            if (peinture == null)
            {
                return new Rect(0f, 0f, 1f, 1f);
            }
            // Outer UVs keep the crop inside the sprite's own atlas region.
            Vector4 emprise = DataUtility.GetOuterUV(peinture);
            float w = emprise.z - emprise.x;
            float h = emprise.w - emprise.y;
            // Max(1, height) keeps the ratio finite for a sprite with zero height.
            float ar = peinture.rect.width / Mathf.Max(1f, peinture.rect.height);
            float cible = r.width / r.height;
            // Plein cadre, ratio conservé : on découpe l'uv, pas le dessin.
            if (ar > cible)
            {
                float k = cible / ar;
                return new Rect(
                    emprise.x + w * (1f - k) * 0.5f, emprise.y, w * k, h);
            }
            // Otherwise the taller source is cropped evenly at top and bottom by the same rule.
            float m = ar / cible;
            return new Rect(
                emprise.x, emprise.y + h * (1f - m) * 0.5f, w, h * m);
        }

        /// <summary>
        /// Maps a rect position to the cropped UVs linearly, so fan vertices sample the same image
        /// the full cover would show.
        /// </summary>
        private static Vector2 Uv(Rect uv, Rect r, Vector2 p)
        {
            return new Vector2(
                uv.xMin + (p.x - r.xMin) / r.width * uv.width,
                uv.yMin + (p.y - r.yMin) / r.height * uv.height);
        }

        private Sprite spriteVu;

        // L'éventail suit le sprite du cadre : un changement de sprite
        // redemande le maillage.
        private void LateUpdate()
        {
            // Both a null frame and a frame without a sprite count as null, so losing the frame
            // also rebuilds the mesh.
            Sprite actuel = cadre != null ? cadre.sprite : null;
            if (actuel != spriteVu)
            {
                spriteVu = actuel;
                SetVerticesDirty();
            }
        }
    }
}
