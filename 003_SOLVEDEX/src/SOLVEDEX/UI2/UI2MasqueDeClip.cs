#nullable disable
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Masquage en géométrie d'une RawImage par un rectangle arrondi : le matériau partagé `UI2ImageMasquee` lit,
    /// par vertex, la position locale et le liseré (uv1) ainsi que les demi-dimensions et le rayon (uv2).
    /// </summary>
    [RequireComponent(typeof(RawImage))]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2MasqueDeClip : BaseMeshEffect
    {
        /// <summary>
        /// Defaults: 13 px radius and a 2 px edge line.
        /// </summary>
        [Tooltip("Rayon px du rectangle arrondi.")] public float rayon = 13f;
        [Tooltip("Liseré tracé sur le bord du masque px (0 = aucun ; couleur au matériau).")] public float lisere = 2f;

        private RawImage image;

        /// <summary>
        /// Pose (ou retrouve) le masque sur l'image et lui applique rayon et liseré ; redessine si l'un d'eux change.
        /// </summary>
        public static UI2MasqueDeClip Assurer(RawImage image, float rayon, float lisere)
        {
            if (image == null) return null;
            if (!image.TryGetComponent(out UI2MasqueDeClip masque))
                masque = image.gameObject.AddComponent<UI2MasqueDeClip>();
            // Mathf.Approximately keeps repeated calls with the same values from re-dirtying the
            // mesh each time.
            if (!Mathf.Approximately(masque.rayon, rayon) || !Mathf.Approximately(masque.lisere, lisere))
            {
                masque.rayon = rayon;
                masque.lisere = lisere;
                image.SetVerticesDirty();
            }
            return masque;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            image = GetComponent<RawImage>();
            // The material is shared by name among all masked images. Each image's shape therefore
            // travels in its vertex data, not in material properties.
            var masque = UI2Surface.MateriauPartage("UI2ImageMasquee");
            if (image != null && masque != null && image.material != masque) image.material = masque;
            AssurerLesCanaux();
            if (image != null) image.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            // Rendre à l'image son matériau par défaut si elle porte encore le matériau masqué.
            if (image != null)
            {
                // Matching on the name prefix also releases a copy whose name gained a suffix.
                // Setting null returns the Graphic to its default material.
                if (image.material != null && image.material.name.StartsWith("UI2ImageMasquee")) image.material = null;
                // Re-dirties so the mesh is rebuilt without the extra UV data, since ModifyMesh
                // does nothing once disabled.
                image.SetVerticesDirty();
            }
            base.OnDisable();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            // A new parent may sit under a canvas whose extra channels are closed.
            AssurerLesCanaux();
            if (image != null) image.SetVerticesDirty();
        }

        private void AssurerLesCanaux()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            // Les canaux UV supplémentaires sont ouverts sur le canvas racine et, s'il diffère, sur le canvas le plus proche.
            var racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            // Unless these channels are open on the canvas, the uv1 and uv2 written in ModifyMesh
            // are dropped before the shader reads them.
            const AdditionalCanvasShaderChannels canaux = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2;
            if ((racine.additionalShaderChannels & canaux) != canaux) racine.additionalShaderChannels |= canaux;
            if (canvas != racine && (canvas.additionalShaderChannels & canaux) != canaux)
                canvas.additionalShaderChannels |= canaux;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || image == null) return;
            Rect r = image.rectTransform.rect;
            Vector2 c = r.center;
            // Half-sizes are floored at 0.5 px, so a zero-width rect still sends 0.5.
            Vector2 demi = new Vector2(Mathf.Max(0.5f, r.width * 0.5f), Mathf.Max(0.5f, r.height * 0.5f));
            // A negative radius or edge line is sent as 0.
            float rayonEffectif = Mathf.Max(0f, rayon);
            UIVertex v = default;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                // Position relative to the rect centre. For a 100×40 rect with its pivot at
                // bottom-left, the centre is (50,20), so vertex (0,0) sends (-50,-20).
                Vector2 local = (Vector2)v.position - c;
                v.uv1 = new Vector4(local.x, local.y, Mathf.Max(0f, lisere), 0f);
                v.uv2 = new Vector4(demi.x, demi.y, rayonEffectif, 0f);
                vh.SetUIVertex(v, i);
            }
        }
    }
}
