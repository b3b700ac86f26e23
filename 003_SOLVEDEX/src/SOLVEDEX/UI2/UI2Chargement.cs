using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le bloc de chargement : un anneau qui tourne, posé sur un panneau tant qu'il attend. Un seul
    /// bloc montré à la fois par Montrer ; Cacher le retire.
    /// </summary>
    public sealed class UI2Chargement : MonoBehaviour
    {
        public const string Tag = "UI2_CHARGEMENT";
        public const float TaillePx = 64f;
        public const float DegresParSeconde = 270f;

        private static UI2Chargement montre;

        /// <summary>L'anneau qui tourne (enfant « Anneau »).</summary>
        public RectTransform anneau;

        /// <summary>Pose le bloc au centre de <paramref name="panneau"/> ; null hors lecture ou sans panneau.</summary>
        public static UI2Chargement Montrer(RectTransform panneau)
        {
            if (panneau == null || !Application.isPlaying) return null;
            if (montre == null)
            {
                var objet = new GameObject("UI2Chargement", typeof(RectTransform));
                montre = objet.AddComponent<UI2Chargement>();
                var disque = new GameObject("Anneau", typeof(RectTransform));
                montre.anneau = (RectTransform)disque.transform;
                montre.anneau.SetParent(objet.transform, false);
                montre.anneau.sizeDelta = new Vector2(TaillePx, TaillePx);
                var image = disque.AddComponent<Image>();
                image.sprite = UI2Theme.Sprite(UI2Role.SpinnerRecherche);
                image.raycastTarget = false;
            }
            var rt = (RectTransform)montre.transform;
            rt.SetParent(panneau, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.SetAsLastSibling();
            montre.gameObject.SetActive(true);
            Debug.Log("[BBBUI2] " + Tag + " montre=1 panneau=" + panneau.name);
            return montre;
        }

        public static void Cacher()
        {
            if (montre == null) return;
            Destroy(montre.gameObject);
            montre = null;
            Debug.Log("[BBBUI2] " + Tag + " montre=0");
        }

        private void Update()
        {
            if (anneau != null && UI2Motion.RegimeClair != UI2Motion.Regime.Desactive)
                anneau.Rotate(0f, 0f, -DegresParSeconde * Time.unscaledDeltaTime);
        }
    }
}
