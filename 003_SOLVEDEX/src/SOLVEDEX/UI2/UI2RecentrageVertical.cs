/*
 * Moves a set of child RectTransforms down when this panel's height grows past a threshold. Figer
 * saves their anchored positions. Poser runs on enable and on every resize, and sets each piece to
 * its saved position plus the computed offset.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Recentrage vertical du bloc du milieu : quand le panneau depasse la
    /// hauteur sans recentrage, les pieces sont descendues d'un decalage qui
    /// croit jusqu'a la hauteur recentree, a partir de leurs positions de
    /// reference figees.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2RecentrageVertical : MonoBehaviour
    {
        public RectTransform[] pieces = new RectTransform[0];
        public Vector2[] positionsDeReference = new Vector2[0];

        public float hauteurDeReference = UI2Build.ReferenceResolution.y;
        public float hauteurSansRecentrage = 1200f;
        public float hauteurRecentree = 1440f;

        /// <summary>
        /// The offset grows linearly from zero at sansRecentrage to its full value at recentree,
        /// where it is half the height above reference. Example: height 1320, reference 1080,
        /// bounds 1200 and 1440 give 0.5 × 240 × 0.5 = 60.
        /// </summary>
        public static float Decalage(float hauteur, float reference, float sansRecentrage, float recentree)
        {
            if (hauteur <= sansRecentrage || recentree <= sansRecentrage) return 0f;
            return Mathf.Clamp01((hauteur - sansRecentrage) / (recentree - sansRecentrage)) * (hauteur - reference) * 0.5f;
        }

        public void Figer()
        {
            positionsDeReference = new Vector2[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
                positionsDeReference[i] = pieces[i] != null ? pieces[i].anchoredPosition : Vector2.zero;
        }

        public void Poser()
        {
            RectTransform moi = transform as RectTransform;
            if (moi == null || pieces == null || positionsDeReference == null) return;
            float decalage = Decalage(moi.rect.height, hauteurDeReference, hauteurSansRecentrage, hauteurRecentree);
            // Each piece is set from its saved position, so offsets never pile up. n keeps
            // indexing in range when pieces changes size without a new Figer call.
            int n = Mathf.Min(pieces.Length, positionsDeReference.Length);
            for (int i = 0; i < n; i++)
                if (pieces[i] != null)
                    pieces[i].anchoredPosition = positionsDeReference[i] + new Vector2(0f, -decalage);
        }

        private void OnEnable() => Poser();
        private void OnRectTransformDimensionsChange() => Poser();
    }
}
