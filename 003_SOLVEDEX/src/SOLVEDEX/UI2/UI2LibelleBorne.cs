/*
 * Reports a preferred height to Unity's layout system for a TextMeshPro label. The height is
 * capped at a set number of lines and never falls below one line. The vertical layout pass
 * computes the height from the current rect width and stores it in a field that preferredHeight
 * returns. Every other layout value is -1, so the layout system ignores it. The result is cached
 * by text, width and font size. Enabling, disabling, resizing or changing the line cap clears that
 * cache and asks for a rebuild.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TextMeshProUGUI))]
    [ExecuteAlways]
    public sealed class UI2LibelleBorne : UIBehaviour, ILayoutElement
    {
        /// <summary>
        /// Line cap; HauteurBornee treats any value below 1 as 1.
        /// </summary>
        public int lignesMax = 2;

        TextMeshProUGUI texte;
        /// <summary>
        /// Stays -1, meaning "no preference", until the first vertical layout pass.
        /// </summary>
        float borne = -1f;
        float memoLargeur = -1f;
        float memoCorps = -1f;
        /// <summary>
        /// A value of zero or less marks the cache as invalid; Invalider resets it to -1.
        /// </summary>
        float memoResultat = -1f;
        string memoTexte;

        TextMeshProUGUI Texte => texte != null ? texte : texte = GetComponent<TextMeshProUGUI>();

        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() => borne = HauteurBornee();

        public float minWidth => -1f;
        public float preferredWidth => -1f;
        public float flexibleWidth => -1f;
        public float minHeight => -1f;
        public float preferredHeight => borne;
        public float flexibleHeight => -1f;
        /// <summary>
        /// Priority 2 makes layout groups use this element's height over lower-priority elements on
        /// the same object. Negative values fall through to those elements.
        /// </summary>
        public int layoutPriority => 2;

        public void PoserLesLignes(int lignes)
        {
            // Counts below 1 become 1. An unchanged count returns early, so no rebuild is
            // requested.
            int normal = Mathf.Max(1, lignes);
            if (normal == lignesMax) return;
            lignesMax = normal;
            Invalider();
        }

        public float HauteurBornee()
        {
            var t = Texte;
            if (t == null) return -1f;

            float ligne = HauteurDUneLigne();
            if (ligne <= 0f) return -1f;

            // Example: one line of 20 px with lignesMax 2 gives a cap of 40 px.
            float plafond = ligne * Mathf.Max(1, lignesMax);
            float largeur = ((RectTransform)transform).rect.width;
            // Before layout has given the rect a width, wrapping cannot be measured, so a single
            // line is reported.
            if (largeur <= 0f) return ligne;

            string brut = t.text;
            if (memoResultat > 0f && memoLargeur == largeur && memoCorps == t.fontSize && string.Equals(memoTexte, brut, System.StringComparison.Ordinal))
                return memoResultat;

            float reel = string.IsNullOrEmpty(brut) ? ligne : t.GetPreferredValues(brut, largeur, 0).y;
            memoTexte = brut;
            memoLargeur = largeur;
            memoCorps = t.fontSize;
            memoResultat = Mathf.Max(ligne, Mathf.Min(reel, plafond));
            return memoResultat;
        }

        public float HauteurDUneLigne()
        {
            var t = Texte;
            if (t == null) return 0f;
            // Measures a two-glyph sample with an ascender and a descender. If that yields
            // nothing, it uses the font's line height scaled to fontSize: lineHeight 120,
            // pointSize 100 and fontSize 20 give 24.
            float ligne = t.GetPreferredValues("Ag").y;
            if (ligne <= 0f && t.font != null &&
                t.font.faceInfo.pointSize > 0f) ligne = t.font.faceInfo.lineHeight / t.font.faceInfo.pointSize * t.fontSize;
            return Mathf.Ceil(ligne);
        }

        protected override void OnEnable() { base.OnEnable(); Invalider(); }
        protected override void OnDisable() { Invalider(); base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() => Invalider();

        void Invalider()
        {
            memoResultat = -1f;
            // The cache is cleared even while inactive, but a rebuild is only requested when the
            // component is active.
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        }
    }
}
