#nullable disable
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Masque de forme d'une Image par le matériau `UI2ImageMasquee` : l'image épouse la forme de la surface parente
    /// (disque ou rect arrondi) ou, à défaut, une pilule ou un rect arrondi de rayon `rayon`. Les paramètres de forme
    /// passent par vertex (uv1 : position locale et liseré ; uv2 : demi-dimensions et rayon, -1 pour la pilule).
    /// </summary>
    [RequireComponent(typeof(Image))]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2MasqueDeForme : BaseMeshEffect
    {
        /// <summary>
        /// The same material name as UI2MasqueDeClip. OnDisable releases any material whose name
        /// starts with it.
        /// </summary>
        public const string NomDuMateriau = "UI2ImageMasquee";

        [Tooltip("Épouser la forme de la surface PARENTE (disque, tuile arrondie). Sinon : un disque inscrit dans le rect de l'image.")]
        public bool suivreLaSurfaceParente = true;
        [Tooltip("Sans surface parente : pilule (disque) ou rect arrondi de rayon `rayon`.")]
        public bool pilule = true;
        [Tooltip("Rayon px du rect arrondi (sans surface parente et hors pilule).")]
        public float rayon = 16f;
        [Tooltip("Retrait du masque depuis le bord de la forme px (laisse voir le liseré du disque).")]
        public float retrait = 0f;
        [Tooltip("Liseré tracé sur le bord du masque px (0 = aucun ; couleur au matériau).")]
        public float lisere = 0f;

        private Image image;

        /// <summary>
        /// Pose le masque sur un portrait dont la surface parente décide un disque ; retourne le masque existant s'il y
        /// en a un, `null` sans surface parente ou si la parente n'est pas un disque.
        /// </summary>
        public static UI2MasqueDeForme Assurer(Image portrait)
        {
            if (portrait == null) return null;
            // An existing mask is returned as is, without checking the parent's shape.
            if (portrait.TryGetComponent(out UI2MasqueDeForme existant)) return existant;
            if (portrait.transform.parent is not RectTransform parente || !parente.TryGetComponent(out UI2Surface surface))
                return null;
            Vector2 tailleParente = parente.rect.size;
            // A disc means the parent's radius reaches half its smaller side, less 0.5 px. For an
            // 80×60 parent, RayonEffectif must be at least 29.5.
            if (surface.RayonEffectif(tailleParente) < Mathf.Min(Mathf.Abs(tailleParente.x), Mathf.Abs(tailleParente.y)) * 0.5f - 0.5f)
                return null; // la parente ne décide pas un disque
            var masque = portrait.gameObject.AddComponent<UI2MasqueDeForme>();
            // Only a freshly added mask gets the 2 px inset. An existing one keeps its own.
            masque.retrait = 2f;
            return masque;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            image = GetComponent<Image>();
            var masque = UI2Surface.MateriauPartage(NomDuMateriau);
            if (image != null && masque != null && image.material != masque) image.material = masque;
            AssurerLesCanaux();
            if (image != null) image.SetVerticesDirty();
        }

        protected override void OnDisable()
        {
            // Rendre à l'image son matériau par défaut si elle porte encore le matériau masqué.
            if (image != null)
            {
                if (image.material != null && image.material.name.StartsWith(NomDuMateriau)) image.material = null;
                image.SetVerticesDirty();
            }
            base.OnDisable();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            AssurerLesCanaux();
            if (image != null) image.SetVerticesDirty();
        }

        /// <summary>Ouvre les canaux UV supplémentaires sur le canvas racine et, s'il diffère, sur le canvas le plus proche.</summary>
        private void AssurerLesCanaux()
        {
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            Canvas racine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            const AdditionalCanvasShaderChannels canaux = AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2;
            if ((racine.additionalShaderChannels & canaux) != canaux) racine.additionalShaderChannels |= canaux;
            if (canvas != racine && (canvas.additionalShaderChannels & canaux) != canaux)
                canvas.additionalShaderChannels |= canaux;
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || image == null) return;

            RectTransform rt = image.rectTransform;
            Vector2 centre = rt.rect.center;
            Vector2 demi = rt.rect.size * 0.5f;
            // Without a parent surface, the pilule and rayon fields apply to the image's own rect.
            bool estPilule = pilule;
            float rayonEffectif = rayon;

            if (suivreLaSurfaceParente
                && rt.parent is RectTransform parente
                && parente.TryGetComponent(out UI2Surface surface))
            {
                Rect rp = parente.rect;
                // The parent's centre goes through world space into the image's local space, so an
                // offset image still centres on its parent.
                centre = rt.InverseTransformPoint(parente.TransformPoint(rp.center));
                Vector3 ech = parente.lossyScale;
                Vector3 ecenter = rt.lossyScale;
                // The parent size is converted to the image's units by the ratio of scales. A 100
                // px wide parent at scale 1 over an image at scale 0.5 gives a half-width of 100.
                demi = new Vector2(rp.width * Ratio(ech.x, ecenter.x), rp.height * Ratio(ech.y, ecenter.y)) * 0.5f;
                float rayonParEchelle = surface.RayonEffectif(rp.size) * Ratio(ech.y, ecenter.y);
                // The 0.01 tolerance lets a radius equal to the smaller half-size count as a pill
                // despite float rounding.
                estPilule = rayonParEchelle >= Mathf.Min(demi.x, demi.y) - 0.01f;
                // Hors pilule, le rayon suit l'échelle Y de la parente.
                rayonEffectif = rayonParEchelle;
            }

            // Le retrait réduit les demi-dimensions et le rayon, centre inchangé.
            float Retrait = Mathf.Max(0f, retrait);
            // Example: half-sizes (40,40), radius 40 and inset 2 become (38,38) and 38. Half-sizes
            // never drop below 0.5, and the radius never drops below 0.
            demi = new Vector2(Mathf.Max(0.5f, demi.x - Retrait), Mathf.Max(0.5f, demi.y - Retrait));
            rayonEffectif = Mathf.Max(0f, rayonEffectif - Retrait);
            // For a pill, the computed radius is discarded and -1 is sent instead.
            float rayonMesh = estPilule ? RayonPilule : rayonEffectif;
            UIVertex v = default;
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                Vector2 local = (Vector2)v.position - centre;
                v.uv1 = new Vector4(local.x, local.y, Mathf.Max(0f, lisere), 0f);
                v.uv2 = new Vector4(demi.x, demi.y, rayonMesh, 0f);
                vh.SetUIVertex(v, i);
            }
        }

        /// <summary>Valeur de `uv2.z` qui signale une pilule au matériau.</summary>
        private const float RayonPilule = -1f;
        /// <summary>
        /// When the divisor is almost zero, the ratio falls back to 1 rather than dividing by zero.
        /// </summary>
        private static float Ratio(float a, float b) => Mathf.Abs(b) > 0.000001f ? a / b : 1f;
    }
}
