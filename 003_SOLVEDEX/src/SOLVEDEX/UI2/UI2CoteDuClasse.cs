/*
 * Lays out one side of the ranking row from left to right, driven by a `Cote` model, and returns
 * the width it used. `Poser` decides which gems, arrow, glow, dots, text and delta are shown, then
 * places each with a running x cursor. It stores the direction in `sensPose` for `Avancer`, which
 * animates the gems afterwards, so `Poser` must run first.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// Un côté du classement, monté pour le modèle qu'on lui donne. Le modèle, pas la scène, décide où ça part et
    /// où ça finit.
    [DisallowMultipleComponent]
    public sealed class UI2CoteDuClasse : MonoBehaviour
    {
        public UI2Surface fond;
        public UnityEngine.UI.Image gemmeAvant, fleche, gemmeApres, lueur;
        public UnityEngine.UI.Image[] points = new UnityEngine.UI.Image[0];
        public Sprite[] gemmes = new Sprite[0];
        public TextMeshProUGUI texte, delta;
        public float hauteur = 46f, corps = 27f;

        /// <summary>
        /// Set by `Poser` only; `Avancer` reads it to decide whether the new gem grows in or simply
        /// fades in.
        /// </summary>
        private int sensPose;

        /// Monte le côté — ou le rend invisible s'il ne dit rien. Rend la place qu'il a prise.
        public float Poser(UI2ModeleDesResultats.Cote c)
        {
            // A hidden side reports zero width, so the caller can leave no gap for it.
            gameObject.SetActive(c.visible);
            if (!c.visible) return 0f;
            sensPose = c.sens;

            // Every size comes from `hauteur`; at 46 this gives grand ≈ 28.52, bord ≈ 16.56 and
            // pti ≈ 7.36.
            float grand = hauteur * 0.62f, bord = hauteur * 0.36f, pti = hauteur * 0.16f;
            float x = bord;

            Sprite avant = GemmeDe(c.palierAvant), apres = GemmeDe(c.palierApres);
            bool aGemmeApres = !c.placement && apres != null;          // le placement se dit avec des points
            // The before-arrow-after sequence needs both gems and a non-zero direction; otherwise
            // only the new gem can appear.
            bool montreProgression = aGemmeApres && avant != null && c.sens != 0;

            Allumer(gemmeAvant, montreProgression);
            Allumer(fleche, montreProgression);
            Allumer(gemmeApres, aGemmeApres);
            Allumer(lueur, aGemmeApres && c.sens > 0);
            // Dots beyond `serieTotale` are switched off, so a shorter series leaves no stale dots
            // lit.
            for (int i = 0; i < points.Length; i++) Allumer(points[i], c.placement && i < c.serieTotale);

            if (montreProgression)
            {
                gemmeAvant.sprite = avant;
                gemmeAvant.color = new Color(1f, 1f, 1f, 0.55f);
                // Each element is placed at x, then x moves past its width plus a `pti` gap.
                Placer(gemmeAvant.rectTransform, x, grand * 0.82f);
                x += grand * 0.82f + pti;

                Placer(fleche.rectTransform, x, hauteur * 0.32f);
                x += hauteur * 0.32f + pti;
            }

            if (aGemmeApres)
            {
                gemmeApres.sprite = apres;
                gemmeApres.color = Color.white;
                // A rising gem is 12% larger; its glow starts 15% of that size further left and is
                // capped at the row height.
                float g = c.sens > 0 ? grand * 1.12f : grand;
                if (lueur != null && c.sens > 0)
                    Placer(lueur.rectTransform, x - g * 0.15f, Mathf.Min(g * 1.3f, hauteur));
                Placer(gemmeApres.rectTransform, x, g);
                x += g + pti * 1.5f;
            }

            if (c.placement)
            {
                float d = hauteur * 0.2f;
                for (int i = 0; i < points.Length && i < c.serieTotale; i++)
                {
                    // Completed steps use full ink and the rest use the same ink at alpha 0.22.
                    points[i].color = i < c.serieFaite ? UI2Clair.Encre : new Color(UI2Clair.Encre.r, UI2Clair.Encre.g, UI2Clair.Encre.b, 0.22f);
                    Placer(points[i].rectTransform, x, d);
                    x += d + hauteur * 0.1f;
                }
                x += pti;
            }

            if (texte != null)
            {
                texte.text = c.texte ?? string.Empty;
                // The width is the text's preferred width rounded up; 2 extra units are added to
                // the box.
                float w = Mathf.Ceil(texte.GetPreferredValues(texte.text).x);
                Placer(texte.rectTransform, x, w + 2f, hauteur);
                x += w + pti * 2f;
            }

            bool aDelta = !string.IsNullOrEmpty(c.delta);
            Allumer(delta, aDelta);
            if (aDelta)
            {
                delta.text = TexteDuDelta(c.delta, delta.font);
                delta.color = c.deltaPositif ? UI2Clair.Resultats.VertLisible : UI2Clair.EncreDouce;
                float w = Mathf.Ceil(delta.GetPreferredValues(delta.text).x);
                Placer(delta.rectTransform, x, w + 2f, hauteur);
                x += w;
            }

            // The trailing `bord` mirrors the leading one. With only a new gem at direction 0 and
            // hauteur 46: 16.56 + 28.52 + 11.04 = 56.12, plus 16.56 = 72.68, rounded up to 73.
            float total = Mathf.Ceil(x + bord);
            ((RectTransform)transform).sizeDelta = new Vector2(total, hauteur);
            return total;
        }

        /// Le gain qui coule — l'ancien se fond, le nouveau grandit un peu.
        public void Avancer(float t, UI2Motion.Regime regime)
        {
            // Nothing animates unless `Poser` left the new gem visible.
            if (!gameObject.activeSelf || gemmeApres == null || !gemmeApres.gameObject.activeSelf) return;
            if (gemmeAvant != null && gemmeAvant.gameObject.activeSelf)
            {
                // The old gem goes from opaque to the 0.55 alpha set by `Poser` over t in 0 to
                // 0.22.
                float k = Mathf.Clamp01(t / 0.22f);
                gemmeAvant.color = new Color(1f, 1f, 1f, Mathf.Lerp(1f, 0.55f, k));
            }
            if (sensPose > 0)
            {
                bool complet = regime == UI2Motion.Regime.Complet;
                // In the full regime the scale follows `UI2ChronologieDuMoment.Pic` and alpha
                // reaches 1 by t = 0.12; other regimes keep scale 1 and fade over 0.35.
                float e = complet ? UI2ChronologieDuMoment.Pic(t, 0.35f, 0.85f) : 1f;
                float k = complet ? Mathf.Clamp01(t / 0.12f) : Mathf.Clamp01(t / 0.35f);
                gemmeApres.rectTransform.localScale = Vector3.one * e;
                gemmeApres.color = new Color(1f, 1f, 1f, k);
            }
            else
            {
                gemmeApres.rectTransform.localScale = Vector3.one;
                gemmeApres.color = new Color(1f, 1f, 1f, Mathf.Clamp01(t / 0.3f));
            }
        }

        /// Le moins se moule dans la typo de la phrase.
        public static string TexteDuDelta(string texte, TMP_FontAsset police)
        {
            // Only a leading minus sign, hyphen or en dash is replaced; other text is returned
            // unchanged, and null becomes empty.
            if (string.IsNullOrEmpty(texte) || (texte[0] != '−' && texte[0] != '-' && texte[0] != '–'))
                return texte ?? string.Empty;
            // The en dash is used when the font has it or when no font is given; otherwise the
            // ASCII hyphen is used.
            char moins = (police == null || police.HasCharacter('–', false, false)) ? '–' : '-';
            return moins + texte.Substring(1);
        }

        /// <summary>
        /// A missing array or an out-of-range tier yields null, which hides that gem.
        /// </summary>
        private Sprite GemmeDe(int palier) =>
            gemmes != null && palier >= 0 && palier < gemmes.Length ? gemmes[palier] : null;

        private static void Allumer(Component c, bool allume)
        {
            // The object is toggled only when its state differs, which also makes a null component
            // harmless.
            if (c != null && c.gameObject.activeSelf != allume) c.gameObject.SetActive(allume);
        }

        private static void Placer(RectTransform r, float x, float taille) => Placer(r, x, taille, taille);
        private static void Placer(RectTransform r, float x, float largeur, float hauteurDeBoite)
        {
            if (r == null) return;
            // Left-middle anchor and pivot make x the distance from the left edge, with each item
            // centred vertically.
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(largeur, hauteurDeBoite);
            r.anchoredPosition = new Vector2(x, 0f);
        }
    }
}
