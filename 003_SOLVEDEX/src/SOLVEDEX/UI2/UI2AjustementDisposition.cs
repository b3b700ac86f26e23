/*
 * Records the starting anchored positions and offsets of three lists of RectTransforms once, then
 * while playing re-applies them shifted by the horizontal safe-area insets whenever the root's
 * size or Screen.safeArea changes. Right anchors move left by the right inset, left anchors move
 * right by the left inset, and windows have both side edges pulled in. Insets finds the root's
 * left and right edges in screen pixels, and InsetsRestants turns their overhang past the safe
 * area into canvas units.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Amenage la disposition par rapport aux insets de la zone de securite : on garde les coordonnees
    /// relevees et on les translate chaque fois que cette zone bouge. Les fenetres reculent aussi de ces
    /// insets pour que le contenu ne se cache pas sous l'encoche.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2AjustementDisposition : MonoBehaviour
    {
        public RectTransform[] ancresADroite = new RectTransform[0];
        public RectTransform[] ancresAGauche = new RectTransform[0];
        public RectTransform[] fenetres = new RectTransform[0];

        private Vector2[] posesADroite;
        private Vector2[] posesAGauche;
        private Vector2[] retraitsGauches;
        private Vector2[] retraitsDroits;
        private Vector2 derniereTaille;
        private Rect derniereZone;
        private bool releve;

        private void LateUpdate()
        {
            if (!Application.isPlaying) return;
            Vector2 taille = ((RectTransform)transform).rect.size;
            // Poser runs on the first playing frame, because releve is still false, and after that
            // only when the root size or the safe area differs from the values cached by the last
            // Poser.
            if (!releve || taille != derniereTaille || Screen.safeArea != derniereZone) Poser();
        }

        public void Poser()
        {
            RectTransform racine = (RectTransform)transform;
            derniereTaille = racine.rect.size;
            derniereZone = Screen.safeArea;
            // Relever captures only on its first call, so every later Poser offsets the original
            // values rather than the already shifted ones, and insets never add up over repeated
            // calls.
            Relever();
            float gauche, droite;
            Insets(racine, out gauche, out droite);
            for (int i = 0; i < ancresADroite.Length; i++)
            {
                if (ancresADroite[i] == null) continue;
                ancresADroite[i].anchoredPosition = posesADroite[i] - new Vector2(droite, 0f);
            }
            for (int i = 0; i < ancresAGauche.Length; i++)
            {
                if (ancresAGauche[i] == null) continue;
                ancresAGauche[i].anchoredPosition = posesAGauche[i] + new Vector2(gauche, 0f);
            }
            for (int i = 0; i < fenetres.Length; i++)
            {
                if (fenetres[i] == null) continue;
                // Only the x components change: offsetMin moves the left edge inward by the left
                // inset and offsetMax moves the right edge inward by the right inset, so a window
                // shrinks by both insets.
                fenetres[i].offsetMin = retraitsGauches[i] + new Vector2(gauche, 0f);
                fenetres[i].offsetMax = retraitsDroits[i] - new Vector2(droite, 0f);
            }
        }

        private void Relever()
        {
            if (releve) return;
            releve = true;
            posesADroite = new Vector2[ancresADroite.Length];
            for (int i = 0; i < ancresADroite.Length; i++)
                posesADroite[i] = ancresADroite[i] != null ? ancresADroite[i].anchoredPosition : Vector2.zero;
            posesAGauche = new Vector2[ancresAGauche.Length];
            for (int i = 0; i < ancresAGauche.Length; i++)
                posesAGauche[i] = ancresAGauche[i] != null ? ancresAGauche[i].anchoredPosition : Vector2.zero;
            retraitsGauches = new Vector2[fenetres.Length];
            retraitsDroits = new Vector2[fenetres.Length];
            for (int i = 0; i < fenetres.Length; i++)
            {
                retraitsGauches[i] = fenetres[i] != null ? fenetres[i].offsetMin : Vector2.zero;
                retraitsDroits[i] = fenetres[i] != null ? fenetres[i].offsetMax : Vector2.zero;
            }
        }

        /// <summary>
        /// Le retrait gauche et le retrait droit, en coordonnees du canvas, pour le tenir dans la zone de
        /// securite : l'inset se transpose du pixel a la coordonnee.
        /// </summary>
        public static void Insets(RectTransform racine, out float gauche, out float droite)
        {
            gauche = 0f;
            droite = 0f;
            // Outside play mode, with no root, or with a zero screen width, both insets stay at
            // zero and Poser restores the captured layout.
            if (!Application.isPlaying || racine == null || Screen.width <= 0) return;
            Rect zone = Screen.safeArea;
            float largeur = racine.rect.width;
            Canvas canvas = racine.GetComponentInParent<Canvas>();
            // A ScreenSpaceOverlay canvas maps world points to screen with a null camera; the
            // other render modes need the canvas's world camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector3[] coins = new Vector3[4];
            racine.GetWorldCorners(coins);
            // GetWorldCorners puts the bottom-left corner at index 0 and the top-right at index 2,
            // so their x values are the root's left and right edges in pixels.
            Vector2 origine = RectTransformUtility.WorldToScreenPoint(camera, coins[0]);
            Vector2 bord = RectTransformUtility.WorldToScreenPoint(camera, coins[2]);
            InsetsRestants(zone, origine.x, bord.x, largeur, out gauche, out droite);
        }

        /// <summary>La partie de l'intervalle [<c>xMin</c> ; <c>xMax</c>] qui sort de <c>zone</c>, en coordonnees du canvas.</summary>
        public static void InsetsRestants(Rect zone, float xMin, float xMax, float largeur, out float gauche, out float droite)
        {
            gauche = 0f;
            droite = 0f;
            float largeurPixels = xMax - xMin;
            // A span of one pixel or less would make the ratio below huge or divide by zero, so
            // both insets stay at zero.
            if (largeurPixels <= 1f) return;
            // This ratio is canvas units per pixel. For example, a root 1000 units wide drawn over
            // pixels 0 to 2000 gives 0.5, so a safe area starting at pixel 88 gives a left inset
            // of 44.
            float pixelParPoint = largeur / largeurPixels;
            gauche = Mathf.Max(0f, zone.xMin - xMin) * pixelParPoint;
            droite = Mathf.Max(0f, xMax - zone.xMax) * pixelParPoint;
        }
    }
}
