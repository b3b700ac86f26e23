using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une pièce détourée par son alpha : le mesh de l'Image est élargi de la marge dont le shader a
    /// besoin ; UV1 reçoit le rect UV du dessin, UV2 la pente UV par pixel.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Image))]
    public sealed class UI2PieceDetouree : BaseMeshEffect
    {
        [Tooltip("Le style : matériau partagé `UI2PieceDetouree_<Style>`.")]
        public Style style = Style.Sticker;

        /// <summary>
        /// Property ids are cached once; these names must match the properties of the shared
        /// materials read by MargeDe.
        /// </summary>
        private static readonly int IdContourLargeur = Shader.PropertyToID("_ContourLargeur");
        private static readonly int IdHaloLargeur = Shader.PropertyToID("_HaloLargeur");
        private static readonly int IdHaloCouleur = Shader.PropertyToID("_HaloCouleur");
        private static readonly int IdOmbreDecalage = Shader.PropertyToID("_OmbreDecalage");
        private static readonly int IdOmbreFlou = Shader.PropertyToID("_OmbreFlou");

        public enum Style
        {
            Sticker,
            Premium,
            Elu
        }

        public static string NomDuMateriau(Style s) => "UI2PieceDetouree_" + s.ToString();

        public static UI2PieceDetouree Poser(Image cible, Style s, bool actif = true)
        {
            if (cible == null)
            {
                return null;
            }
            var piece = cible.GetComponent<UI2PieceDetouree>();
            if (!actif)
            {
                // déposer = éteindre, jamais retirer
                if (piece != null && piece.enabled)
                {
                    piece.enabled = false;
                }
                return piece;
            }
            if (piece == null)
            {
                piece = cible.gameObject.AddComponent<UI2PieceDetouree>();
            }
            if (!piece.enabled)
            {
                piece.enabled = true;
            }
            // It is reapplied only when style, material or bound sprite changed, avoiding a
            // rebuild on every call.
            if (piece.style != s || piece.materiau == null || piece.spriteLie != cible.overrideSprite)
            {
                piece.style = s;
                piece.Appliquer();
            }
            return piece;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Applied before registering, so the first canvas render already sees the material and
            // channels.
            Appliquer();
            Inscrire(this);
        }

        protected override void OnDisable()
        {
            pieces.Remove(this);
            // The image material is cleared only if it is still ours, so a material set by
            // something else is left alone.
            if (image != null && materiau != null && image.material == materiau)
            {
                image.material = null;
            }
            base.OnDisable();
        }

        // La relance : avant chaque rendu des canvas, une pièce dont le sprite a changé, ou dont le
        // champ attendu manque, se réapplique.
        private static readonly List<UIVertex> sommets = new List<UIVertex>();
        private static readonly List<UI2PieceDetouree> pieces = new List<UI2PieceDetouree>();
        private static bool relanceAbonnee;

        private Image image;
        private Material materiau;
        private Sprite spriteLie;
        private bool champLie;
        private bool aRelier;

        private static void Inscrire(UI2PieceDetouree piece)
        {
            if (!pieces.Contains(piece))
            {
                pieces.Add(piece);
            }
            if (!relanceAbonnee)
            {
                // The static callback is subscribed once for every instance and never removed;
                // dead or disabled pieces are dropped from the list instead.
                UnityEngine.Canvas.willRenderCanvases += RelierLesPieces;
                relanceAbonnee = true;
            }
        }

        private static void RelierLesPieces()
        {
            // Walked backwards so RemoveAt does not skip the next entry.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                var p = pieces[i];
                if (p == null || !p.isActiveAndEnabled)
                {
                    pieces.RemoveAt(i);
                    continue;
                }
                // Reapplying is deferred to here because ModifyMesh runs during mesh rebuild,
                // where swapping materials is not done.
                if (p.aRelier || (p.champLie && p.materiau == null))
                {
                    p.Appliquer();
                }
            }
        }

        private void Appliquer()
        {
            image = GetComponent<Image>();
            if (image == null)
            {
                return;
            }
            aRelier = false;
            var mat = UI2Surface.MateriauPartage(NomDuMateriau(style));
            if (mat == null)
            {
                Debug.LogWarning($"[BBBUI2] UI2_PIECE_DETOUREE_MATERIAU_ABSENT style={style}", this);
                return;
            }
            Sprite sprite = image.overrideSprite;
            // le rapport texel↔pixel est mesuré sur le rendu de cette image, pas fixé
            float texelsParPixel = sprite != null ? TexelsParPixel(sprite) : 1f;
            // le matériau par champ quand le sprite sait être cuit ; sinon le matériau partagé
            var matChamp = UI2ChampDeSilhouette.SaitCuire(sprite) ? UI2ChampDeSilhouette.Materiau(style, sprite, MargeDe(mat), texelsParPixel) : null;
            materiau = matChamp != null ? matChamp : mat;
            spriteLie = sprite;
            champLie = matChamp != null;
            // The material is assigned only on change, to avoid dirtying the graphic needlessly.
            if (image.material != materiau)
            {
                image.material = materiau;
            }
            AssurerLesCanaux();
            image.SetVerticesDirty();
        }

        /// <summary>
        /// Le rapport texel↔pixel du rendu de cette image : le rect texel du sprite (textureRect)
        /// rapporté au rect local de l'image, le plus défavorable des deux axes.
        /// </summary>
        private float TexelsParPixel(Sprite sprite)
        {
            Rect pile = image.rectTransform.rect;
            Rect texel = sprite.textureRect;
            // Example: a 256-texel-wide sprite on a 128 px wide rect gives 2; sizes under 1 px are
            // treated as 1 to avoid dividing by zero.
            return Mathf.Max(texel.width / Mathf.Max(pile.width, 1f), texel.height / Mathf.Max(pile.height, 1f));
        }

        /// <summary>
        /// Le shader lit le rect UV du dessin et sa pente dans TexCoord1 et TexCoord2 : le canvas racine,
        /// et le canvas porteur s'il est distinct, doivent transmettre ces canaux.
        /// </summary>
        private void AssurerLesCanaux()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            Canvas racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            const AdditionalCanvasShaderChannels canaux = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2;
            // Without TexCoord1 and TexCoord2 enabled the canvas drops uv1 and uv2, and the shader
            // would read zeros.
            if ((racine.additionalShaderChannels & canaux) != canaux)
            {
                racine.additionalShaderChannels |= canaux;
            }
            if (canvas != racine && (canvas.additionalShaderChannels & canaux) != canaux)
            {
                canvas.additionalShaderChannels |= canaux;
            }
        }

        /// <summary>
        /// Marge autour du mesh, calculée depuis les propriétés du matériau —
        /// `_ContourLargeur` toujours, `_HaloLargeur` si le halo est visible — comme
        /// ceil(max(contour + halo, maxDécalageOmbre + flou + contour)) + 2.
        /// </summary>
        public float Marge => MargeDe(materiau);

        private static float MargeDe(Material m)
        {
            if (m == null)
            {
                return 0f;
            }
            float contour = Mathf.Max(0f, m.GetFloat(IdContourLargeur));
            // The halo width counts only when the halo colour is visible at all (alpha above
            // 0.001).
            float halo = m.GetColor(IdHaloCouleur).a > 0.001f ? Mathf.Max(0f, m.GetFloat(IdHaloLargeur)) : 0f;
            Vector4 ombre = m.GetVector(IdOmbreDecalage);
            float ombreMax = Mathf.Max(Mathf.Abs(ombre.x), Mathf.Abs(ombre.y)) + Mathf.Max(0f, m.GetFloat(IdOmbreFlou));
            // Example: contour 3, halo 4, shadow offset (2,-5), blur 2 gives ceil(max(7, 7 + 3)) +
            // 2 = 12 px.
            return Mathf.Ceil(Mathf.Max(contour + halo, ombreMax + contour)) + 2f;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || image == null || materiau == null || vh.currentVertCount < 4)
            {
                return;
            }
            // les modes Sliced et Tiled n'ont pas de mesh d'un seul tenant : l'effet s'efface
            if (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled)
            {
                return;
            }
            // le sprite a changé depuis le dernier lien, ou le champ attendu manque : la relance réappliquera
            if (spriteLie != image.overrideSprite || (champLie && materiau == null))
            {
                aRelier = true;
            }
            sommets.Clear();
            vh.GetUIVertexStream(sommets);
            // At least one triangle is needed to take bounds; a degenerate mesh is left untouched.
            if (sommets.Count < 3)
            {
                return;
            }
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            Vector2 minUv = min, maxUv = max;
            for (int i = 0; i < sommets.Count; i++)
            {
                Vector2 p = sommets[i].position, uv = sommets[i].uv0;
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
                minUv = Vector2.Min(minUv, uv);
                maxUv = Vector2.Max(maxUv, uv);
            }
            Vector2 taille = max - min;
            // A mesh under half a pixel on an axis would make the UV slope below blow up, so it is
            // skipped.
            if (taille.x < 0.5f || taille.y < 0.5f)
            {
                return;
            }
            // la pente UV par pixel du mesh : elle prolonge l'uv sur la marge ajoutée
            Vector2 parPixel = new Vector2((maxUv.x - minUv.x) / taille.x, (maxUv.y - minUv.y) / taille.y);
            float marge = Marge;
            UIVertex gabarit = sommets[0];
            Vector4 rectUv = new Vector4(minUv.x, minUv.y, maxUv.x, maxUv.y);
            Vector4 donnees = new Vector4(parPixel.x, parPixel.y, 0f, 0f);
            // The original mesh is replaced by one quad covering the bounds plus the margin on
            // every side.
            vh.Clear();
            AjouterSommet(vh, gabarit, new Vector2(min.x - marge, min.y - marge), min, minUv, parPixel, rectUv, donnees);
            AjouterSommet(vh, gabarit, new Vector2(min.x - marge, max.y + marge), min, minUv, parPixel, rectUv, donnees);
            AjouterSommet(vh, gabarit, new Vector2(max.x + marge, max.y + marge), min, minUv, parPixel, rectUv, donnees);
            AjouterSommet(vh, gabarit, new Vector2(max.x + marge, min.y - marge), min, minUv, parPixel, rectUv, donnees);
            // Vertices run bottom-left, top-left, top-right, bottom-right; these two triangles
            // cover the quad.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        private static void AjouterSommet(VertexHelper vh, UIVertex gabarit, Vector2 position, Vector2 posMin, Vector2 uvMin, Vector2 parPixel, Vector4 rectUv, Vector4 donnees)
        {
            UIVertex sommet = gabarit;
            sommet.position = new Vector3(position.x, position.y, gabarit.position.z);
            // l'uv est extrapolé au prorata de la marge ajoutée, axe par axe
            sommet.uv0 = new Vector4(uvMin.x + (position.x - posMin.x) * parPixel.x, uvMin.y + (position.y - posMin.y) * parPixel.y, 0f, 0f);
            // uv1 keeps the drawing's UV rect so the shader can tell the added margin from the
            // sprite itself.
            sommet.uv1 = rectUv;
            sommet.uv2 = donnees;
            vh.AddVert(sommet);
        }
    }
}
