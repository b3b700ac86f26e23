using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Déclare une rangée horizontale à sa largeur utile, pour que l'HLG du
    /// panneau la centre.
    ///
    /// La rangée est un HLG. Sa largeur préférée vient du layout de ses
    /// enfants, elle est plafonnée à la largeur utile du parent moins le
    /// padding ; la priorité 2 évince le LayoutElement par défaut sans
    /// déclarer de minimum, de flexibilité ni de hauteur.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class UI2LargeurBornee : UIBehaviour, ILayoutElement
    {
        /// <summary>
        /// Priority 2 takes precedence over a default LayoutElement; the -1 values leave every
        /// other property to lower-priority sources.
        /// </summary>
        public int layoutPriority { get { return 2; } }

        public float minWidth { get { return -1.0f; } }
        public float preferredWidth { get { return preferee; } }
        public float flexibleWidth { get { return -1.0f; } }
        public float minHeight { get { return -1.0f; } }
        public float preferredHeight { get { return -1.0f; } }
        public float flexibleHeight { get { return -1.0f; } }

        private HorizontalOrVerticalLayoutGroup groupe;
        private float preferee = -1.0f;

        /// <summary>Largeur utile du parent moins son padding; -1 sans parent.</summary>
        public float LargeurUtile
        {
            get
            {
                var parent = transform.parent as RectTransform;
                if (parent == null) return -1.0f;
                var utile = parent.rect.width;
                var panneau = parent.GetComponent<LayoutGroup>();
                if (panneau != null) utile -= panneau.padding.horizontal;
                return utile;
            }
        }

        public void CalculateLayoutInputHorizontal()
        {
            if (groupe == null) groupe = GetComponent<HorizontalOrVerticalLayoutGroup>();
            // This reads the group's preferred width, so this horizontal pass must run after the
            // group has computed its own.
            var largeur = groupe != null ? groupe.preferredWidth : -1.0f;
            var utile = LargeurUtile;
            // The width is capped only when the usable width is positive: preferred 800 with
            // usable 600 gives 600, and a parent of 0 width leaves 800.
            preferee = largeur < 0.0f
                ? -1.0f
                : (utile > 0.0f ? Mathf.Min(largeur, utile) : largeur);
        }

        public void CalculateLayoutInputVertical()
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            MarquerPourMiseEnPage();
        }

        protected override void OnDisable()
        {
            // This is marked before base.OnDisable while the component still counts as active;
            // IsActive would otherwise skip the rebuild.
            MarquerPourMiseEnPage();
            base.OnDisable();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            MarquerPourMiseEnPage();
        }

        private void MarquerPourMiseEnPage()
        {
            if (IsActive()) LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }
    }
}
