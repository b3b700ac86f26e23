/*
 * Writes a countdown into a text as the localized template with the time in HH:MM:SS form,
 * assembling it in one reusable char buffer. Each value change briefly dims the text and fades it
 * back. Poser rebuilds the text only when the seconds or the language change and starts the fade.
 * Avancer, fed a frame delta, carries the fade; the two methods share the last shown value and the
 * fade timers.
 */
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // D30 — Horloge de renouvellement.
    // WHY : Afficher le temps restant avant renouvellement (HH:MM:SS) sans allocation intermédiaire.
    // HOW : Utilise un buffer pré-alloué et des parties de chaînes constantes indexées pour éviter string.Concat.
    // DO NOT : Utiliser string.Format ou System.Globalization allocatif pour éviter la pression sur le GC.
    internal sealed class UI2ShopHorloge
    {
        private string langue, format;
        private TextMeshProUGUI texte;
        private float battement, duree;
        private readonly string terme, repli;
        private readonly bool tempsEnGras;

        public UI2ShopHorloge() : this("ui2_boutique_refresh", "Refresh in {0}", false) { }
        // D30 #1 — Buffer pré-alloué pour l'horloge.
        // WHY : Éviter toute allocation par trame.
        private readonly char[] tampon = new char[192];
        /// <summary>
        /// int.MinValue means nothing is shown: it forces the next visible call to rebuild and to
        /// skip the fade.
        /// </summary>
        private int precedente = int.MinValue;
        public UI2ShopHorloge(string termeDuFormat, string repliDuFormat, bool tempsGras)
        { terme = termeDuFormat; repli = repliDuFormat; tempsEnGras = tempsGras; }
        public void Poser(TextMeshProUGUI cible, int secondes, bool visible)
        {
            texte = cible;
            if (texte == null) return;
            // Zero or negative seconds hide the text, and hiding resets the last shown value.
            visible &= secondes > 0;
            if (texte.gameObject.activeSelf != visible) texte.gameObject.SetActive(visible);
            if (!visible) { precedente = int.MinValue; return; }
            string code = UI2Strings.CurrentLanguageCode();
            if (code == langue && precedente == secondes) return;
            if (langue != code || format == null) { langue = code; format = UI2Strings.Resolve(terme, langue, repli); }
            bool premier = precedente == int.MinValue;
            precedente = secondes;
            // The prefix is the template up to "{0}", or all of it when "{0}" is absent, so the
            // time lands at the end; it is capped at 130 chars.
            int at = format.IndexOf("{0}", System.StringComparison.Ordinal);
            int n = 0;
            int longueurUtile = Mathf.Min(at < 0 ? format.Length : at, 130);
            format.CopyTo(0, tampon, n, longueurUtile);
            n += longueurUtile;
            if (tempsEnGras)
            {
                const string o = "<b>";
                o.CopyTo(0, tampon, n, o.Length);
                n += o.Length;
            }
            {
                const string o = "<mspace=0.62em>";
                o.CopyTo(0, tampon, n, o.Length);
                n += o.Length;
            }
            // Example: 3725 s gives h = 1, written "01", then 62 % 60 = 2 minutes and 5 seconds,
            // so "01:02:05"; from 100 hours on, the leading hour digits come first, so 360000 s
            // gives "100:00:00".
            int h = secondes / 3600;
            if (h >= 100000) tampon[n++] = (char)('0' + h / 100000 % 10);
            if (h >= 10000) tampon[n++] = (char)('0' + h / 10000 % 10);
            if (h >= 1000) tampon[n++] = (char)('0' + h / 1000 % 10);
            if (h >= 100) tampon[n++] = (char)('0' + h / 100 % 10);
            DeuxChiffres(h % 100, ref n);
            tampon[n++] = ':';
            DeuxChiffres(secondes / 60 % 60, ref n);
            tampon[n++] = ':';
            DeuxChiffres(secondes % 60, ref n);
            {
                const string o = "</mspace>";
                o.CopyTo(0, tampon, n, o.Length);
                n += o.Length;
            }
            if (tempsEnGras)
            {
                const string o = "</b>";
                o.CopyTo(0, tampon, n, o.Length);
                n += o.Length;
            }
            if (at >= 0)
            {
                // At most 173 chars of prefix, tags and a time of up to 596523 hours come first,
                // so at least 19 of the 192 remain, and the text after "{0}" is cut to what fits.
                int reste = Mathf.Min(format.Length - at - 3, tampon.Length - n);
                format.CopyTo(at + 3, tampon, n, reste);
                n += reste;
            }
            texte.text = new string(tampon, 0, n);
            // The first value after being hidden appears at full opacity; later changes dip to
            // 0.82 alpha when the shop motion returns a positive duration.
            duree = premier ? 0f : UI2Motion.DureeBoutique(0.08f);
            battement = 0;
            texte.alpha = duree > 0 ? 0.82f : 1;
        }
        private void DeuxChiffres(int n, ref int pos)
        { tampon[pos++] = (char)('0' + n / 10); tampon[pos++] = (char)('0' + n % 10); }
        public void Avancer(float dt)
        {
            if (duree <= 0 || texte == null) return;
            battement += dt;
            // With duree 0.08 and a 0.04 s step, alpha is 0.91; once the elapsed time reaches
            // duree, duree drops to 0 and later calls return early.
            texte.alpha = Mathf.Lerp(0.82f, 1, Mathf.Clamp01(battement / duree));
            if (battement >= duree) duree = 0;
        }
    }
}
