/*
 * Makes an image cover its window like a cover fit: centered, aspect ratio kept, overflow clipped
 * by the window's RectMask2D. Assurer builds the window under the image's frame and attaches this
 * component; LateUpdate then reapplies whenever the sprite or window size changes, also in the
 * editor.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class UI2RemplirLeCadre : MonoBehaviour
    {
        public const string NomDeLaFenetre = "Fenetre";

        public UnityEngine.UI.Image rendu;
        public RectTransform fenetre;

        /// <summary>
        /// Last inputs seen by Appliquer, compared each LateUpdate so sizing only reruns on change.
        /// </summary>
        private Sprite dernierSprite;
        private Vector2 derniereFenetre;

        private void OnEnable()
        {
            Appliquer();
        }

        private void LateUpdate()
        {
            if (rendu == null || fenetre == null) return;
            if (rendu.sprite != dernierSprite || fenetre.rect.size != derniereFenetre) Appliquer();
        }

        /// <summary>
        /// Centers the image and sizes it to cover the window. A 200x100 window (ratio 2) with a
        /// square sprite gives 200x200, cropped top and bottom. A window with no area stops after
        /// centering; the stored size keeps it from retrying until the size changes.
        /// </summary>
        public void Appliquer()
        {
            if (rendu == null || fenetre == null) return;

            RectTransform rt = rendu.rectTransform;
            Vector2 g = fenetre.rect.size;
            derniereFenetre = g;
            dernierSprite = rendu.sprite;

            Vector2 centre = new Vector2(0.5f, 0.5f);
            rt.anchorMax = centre;
            rt.anchorMin = centre;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rendu.preserveAspect = false;

            if (g.x <= 0f || g.y <= 0f) return;

            Sprite s = rendu.sprite;
            if (s == null || s.rect.width <= 0f || s.rect.height <= 0f)
            {
                // Without a usable sprite the image simply takes the window size.
                rt.sizeDelta = g;
                return;
            }

            float rapport = s.rect.width / s.rect.height;
            rt.sizeDelta = g.x / g.y > rapport
                ? new Vector2(g.x, g.x / rapport)
                : new Vector2(g.y * rapport, g.y);
        }

        /// <summary>
        /// Creates or reuses a Fenetre child of the image's frame, stretched with the given inset
        /// on every side and masked, moves the image into it and returns the window's component.
        /// Called again on an image already inside such a window, it climbs one level so no window
        /// is nested inside another.
        /// </summary>
        public static UI2RemplirLeCadre Assurer(UnityEngine.UI.Image rendu, float retrait)
        {
            if (rendu == null) return null;
            Transform parent = rendu.transform.parent;
            if (parent != null && parent.name == NomDeLaFenetre && parent.GetComponent<UI2RemplirLeCadre>() != null)
                parent = parent.parent;
            RectTransform cadre = parent as RectTransform;
            if (cadre == null) return null;

            RectTransform fenetre = cadre.Find(NomDeLaFenetre) as RectTransform;
            if (fenetre == null)
            {
                fenetre = new GameObject(NomDeLaFenetre, typeof(RectTransform)).transform as RectTransform;
                fenetre.SetParent(cadre, false);
            }
            fenetre.anchorMin = Vector2.zero;
            fenetre.anchorMax = Vector2.one;
            fenetre.pivot = new Vector2(0.5f, 0.5f);
            fenetre.offsetMin = new Vector2(retrait, retrait);
            fenetre.offsetMax = new Vector2(-retrait, -retrait);
            if (fenetre.GetComponent<UnityEngine.UI.RectMask2D>() == null)
                fenetre.gameObject.AddComponent<UnityEngine.UI.RectMask2D>();

            if (rendu.transform.parent != fenetre) rendu.transform.SetParent(fenetre, false);

            UI2RemplirLeCadre copie = fenetre.GetComponent<UI2RemplirLeCadre>();
            if (copie == null) copie = fenetre.gameObject.AddComponent<UI2RemplirLeCadre>();
            copie.rendu = rendu;
            copie.fenetre = fenetre;
            copie.Appliquer();
            return copie;
        }
    }
}
