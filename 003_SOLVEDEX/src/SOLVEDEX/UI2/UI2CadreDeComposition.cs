using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le cadre d'une composition : un enfant étiré sur son parent, pivot en
    /// bas au centre, qui porte une échelle uniforme. Plus étroit que
    /// <see cref="largeurMax"/>, le parent fait rétrécir le cadre ; le bas du
    /// cadre est relevé pour garder au moins <see cref="margeBasseMin"/> entre
    /// lui et le bas de l'écran hôte.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class UI2CadreDeComposition : UIBehaviour
    {
        public float largeurMax;
        public float margeBasseMin;

        private bool enPose;

        protected override void OnEnable() { base.OnEnable(); Poser(); }
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); Poser(); }
        protected override void OnTransformParentChanged() { base.OnTransformParentChanged(); Poser(); }

        public void Poser()
        {
            var rt = transform as RectTransform;
            var parent = rt != null ? rt.parent as RectTransform : null;
            // The guard stops the layout writes below from triggering
            // OnRectTransformDimensionsChange again and re-entering.
            if (enPose || parent == null) return;
            var r = parent.rect;
            // A parent that is collapsed or not yet laid out is skipped, which avoids dividing by
            // a near-zero size.
            if (r.width <= 1f || r.height <= 1f) return;
            enPose = true;
            try
            {
                // La marge basse qui manque encore, compte tenu de la place
                // que le parent laisse déjà sous lui dans l'écran hôte.
                float margeBasse = Mathf.Max(0f, margeBasseMin - BasDuParentDansLEcran(parent));
                // La hauteur disponible au-dessus de la marge.
                float hv = Mathf.Max(1f, r.height - margeBasse);
                // Example: parent 540 wide, largeurMax 1080, gives s = 0.5. The 0.01 floor keeps
                // hCible finite.
                float s = largeurMax > 0 && r.width < largeurMax
                    ? Mathf.Max(0.01f, r.width / largeurMax) : 1f;
                // Rétréci, le cadre garde la largeur de référence ; sinon il
                // ne dépasse jamais la largeur du parent.
                float wMax = largeurMax > 0
                    ? (s < 1f ? largeurMax : Mathf.Min(r.width, largeurMax)) : r.width;
                // Deux marges latérales égales.
                float m = (r.width - wMax) * 0.5f;
                // The height is divided by s so that, once scaled, the frame fills hv. With s =
                // 0.5 and hv = 600, the frame is 1200 tall.
                float hCible = hv / s;
                // Ne réécrire la mise en page que si elle a changé.
                var min = new Vector2(m, margeBasse);
                // Since the pivot is at the bottom, the top offset is the target height minus the
                // height the anchors already give.
                var max = new Vector2(-m, hCible - (r.height - margeBasse));
                if (rt.anchorMin != Vector2.zero || rt.anchorMax != Vector2.one)
                { rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; }
                if (rt.pivot != new Vector2(0.5f, 0f))
                    rt.pivot = new Vector2(0.5f, 0f);
                if ((rt.offsetMin - min).sqrMagnitude > 1e-4f
                    || (rt.offsetMax - max).sqrMagnitude > 1e-4f)
                { rt.offsetMin = min; rt.offsetMax = max; }
                var sc = new Vector3(s, s, s);
                // Writing only on change avoids needless layout rebuilds in both edit mode and
                // play mode.
                if ((rt.localScale - sc).sqrMagnitude > 1e-6f) rt.localScale = sc;
            }
            finally { enPose = false; }
        }

        /// <summary>La hauteur entre le bas de l'écran hôte (le
        /// <see cref="UI2MenuBase"/> parent) et le bas du parent, ramenée à
        /// l'échelle du parent ; zéro sans écran hôte.</summary>
        private float BasDuParentDansLEcran(RectTransform parent)
        {
            var hoteTarget = parent.GetComponentInParent<UI2MenuBase>(true);
            var cadreEcran = hoteTarget != null ? hoteTarget.transform as RectTransform : null;
            // Without a host screen, or when the parent is the host itself, there is no space
            // below it to count.
            if (cadreEcran == null || cadreEcran == parent) return 0f;
            parent.GetWorldCorners(coins);
            float pBas = cadreEcran.InverseTransformPoint(coins[0]).y - cadreEcran.rect.yMin;
            // The ratio converts host units into parent units; a scale of zero falls back to 1 to
            // avoid dividing by zero.
            float ratioPixels = parent.lossyScale.y > 0 && cadreEcran.lossyScale.y > 0
                ? cadreEcran.lossyScale.y / parent.lossyScale.y : 1f;
            return Mathf.Max(0f, pBas * ratioPixels);
        }

        /// <summary>
        /// A reused buffer avoids allocating an array on every layout pass.
        /// </summary>
        private readonly Vector3[] coins = new Vector3[4];
    }
}
