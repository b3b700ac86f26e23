/*
 * Paints one card summarising the challenges of one cadence: its name, a "finished / served"
 * label, the renewal text, a row of segment images and the unseen badge. Peindre joins every input
 * into a signature string and skips all work when it matches the last paint, and Oublier clears it
 * so the next call repaints. The finished label is placed from the measured width of the name, so
 * it is positioned only after the name is written. Segments are laid out left to right across
 * their parent, one per served challenge, with finished ones filled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une carte d'autres défis, pour une cadence : son nom, les terminés sur les servis,
    /// le renouvellement, une case par défi servi et la pastille des finis non vus.
    /// </summary>
    public sealed class UI2CarteDAutresDefis : MonoBehaviour
    {
        public UI2ButtonStyle bouton;
        public TextMeshProUGUI nom;
        public TextMeshProUGUI termines;
        public TextMeshProUGUI renouvellement;
        public Image[] segments = new Image[0];
        /// <summary>La pastille porte le chiffre des finis jamais ouverts.</summary>
        public CanvasGroup pastille;
        public TextMeshProUGUI chiffre;
        [System.NonSerialized] public UI2Progression.Cadence cadence;
        /// <summary>
        /// Last painted key; null until the first paint and after Oublier, so the next call always
        /// repaints.
        /// </summary>
        [System.NonSerialized] private string signature;

        public void Peindre(UI2Progression.Cadence c, string texteNom, string texteRenouvellement,
            int servis, int finis, int nonVus, string langue)
        {
            // Stored before the signature check, so the card reports its cadence even when nothing
            // is repainted.
            cadence = c;
            string cle = c.ToString() + "|" + texteNom + "|" + texteRenouvellement
                + "|" + servis + "|" + finis + "|" + nonVus + "|" + langue;
            // Identical inputs return here, leaving text, colours and layout untouched.
            if (cle == signature)
            {
                return;
            }
            signature = cle;
            UI2PageDesDefis.Ecrire(nom, texteNom);
            UI2PageDesDefis.Ecrire(termines, "· " + UI2Strings.Format("ui2_v9_termines_sur", langue,
                "{0} / {1} completed", UI2HubScreen.Nombre(finis), UI2HubScreen.Nombre(servis)));
            // Must run after the name is written, because it measures the name's current text.
            PositionnerLesFinis();
            UI2PageDesDefis.Ecrire(renouvellement, texteRenouvellement);

            // Une case par défi servi, les autres masquées ; les finis sont remplis.
            int allumes = Mathf.Clamp(servis, 0, segments.Length);
            for (int i = 0; i < segments.Length; i++)
            {
                Image s = segments[i];
                if (s == null)
                {
                    continue;
                }
                bool visible = i < allumes;
                if (s.enabled != visible)
                {
                    s.enabled = visible;
                }
                // Fill depends on finis alone, which is not clamped; when finis is above servis,
                // the extra filled segments are the hidden ones.
                Color voulu = i < finis ? UI2Clair.Defis9.RemplissageDuTermine : UI2Clair.Defis9.PisteDeLAnneau;
                if (s.color != voulu)
                {
                    s.color = voulu;
                }
                RectTransform rt = s.rectTransform;
                RectTransform parent = rt.parent as RectTransform;
                // With no visible segment the layout is skipped, which also avoids dividing by
                // zero.
                if (parent != null && allumes > 0)
                {
                    // The gap is dropped while the parent has no positive width, so segments
                    // collapse to zero width instead of going negative.
                    float ecart = UI2Clair.Defis9.Pc.ecartSegments * (parent.rect.width > 0f ? 1f : 0f);
                    // Width shares the parent among visible segments after the gaps: parent 300,
                    // gap 6, 4 segments gives (300 - 18) / 4 = 70.5.
                    float l = (parent.rect.width - ecart * (allumes - 1)) / allumes;
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                    rt.pivot = new Vector2(0f, 0.5f);
                    rt.sizeDelta = new Vector2(Mathf.Max(0f, l), rt.sizeDelta.y);
                    // Left edges step by width plus gap, giving 0, 76.5, 153 and 229.5 in that
                    // example. Hidden segments are placed the same way past the end.
                    rt.anchoredPosition = new Vector2((l + ecart) * i, 0f);
                }
            }

            UI2PageDesDefis.PoserLaPastille(pastille, chiffre, nonVus);
        }

        /// <summary>Vide la signature : la prochaine peinture repose tout, étiquette comprise.</summary>
        public void Oublier()
        {
            signature = null;
        }

        private void PositionnerLesFinis()
        {
            RectTransform blocNom = nom != null ? nom.rectTransform.parent as RectTransform : null;
            RectTransform blocTermines = termines != null ? termines.rectTransform.parent as RectTransform : null;
            if (blocNom != null && blocTermines != null)
            {
                // The label starts after the name's preferred width plus 0.3 of its font size:
                // name block at 20, text width 100, size 30 gives 129.
                float x = blocNom.anchoredPosition.x + nom.GetPreferredValues(nom.text).x + nom.fontSize * 0.3f;
                // The right edge is read before the move, so the label keeps its end and shrinks
                // or grows on the left.
                float fin = blocTermines.anchoredPosition.x + blocTermines.sizeDelta.x;
                blocTermines.anchoredPosition = new Vector2(x, blocTermines.anchoredPosition.y);
                blocTermines.sizeDelta = new Vector2(Mathf.Max(0f, fin - x), blocTermines.sizeDelta.y);
            }
        }

    }
}
