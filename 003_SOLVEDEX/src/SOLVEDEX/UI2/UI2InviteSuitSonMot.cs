/*
 * Sizes and places a prompt pill so it follows the width of its action word. Appliquer measures
 * the label text and adds the counted keycap width, the gap, the content insets and the side
 * padding. It rounds that total up to a multiple of 8 and centres the pill a fixed distance from
 * the right or left edge. LateUpdate compares the label with the values cached by the last run and
 * calls Appliquer again only when something differs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2InviteSuitSonMot : MonoBehaviour
    {
        [Tooltip("Le mot d action de l invite (Contenu/Label).")]
        public TextMeshProUGUI mot;

        [Tooltip("Le cabochon de touche (Contenu/Touche) : sa largeur preferee entre dans la chasse.")]
        public LayoutElement cabochon;

        [Tooltip("Vrai : la pilule est ancree au coin bas-DROIT (son centre a KeycapX + largeur / 2 du bord) ; faux : bas-gauche.")]
        public bool auCoinDroit = true;

        [Tooltip("Le retrait du contenu de chaque cote de la pilule.")]
        public float retrait;

        [Tooltip("Le jour entre le cabochon et le mot (l espacement de la ligne de contenu).")]
        public float jour;

        private string dernierMot;
        /// <summary>
        /// These -1 starting values never match a real font size or width, so the first LateUpdate
        /// check always re-applies.
        /// </summary>
        private float dernierCorps = -1f;
        private float derniereTouche = -1f;

        private void OnEnable()
        {
            dernierMot = null;
            Appliquer();
        }

        private void LateUpdate()
        {
            if (mot != null && (mot.text != dernierMot || Mathf.Abs(mot.fontSize - dernierCorps) > 0.01f || ToucheComptee() != derniereTouche))
            {
                Appliquer();
            }
        }

        /// <summary>
        /// A keycap that is missing or excluded from layout counts as zero width, and LargeurPour
        /// then drops the gap too.
        /// </summary>
        private float ToucheComptee()
        {
            if (cabochon == null || cabochon.ignoreLayout)
            {
                return 0f;
            }
            return cabochon.preferredWidth;
        }

        public float LargeurPour(float chasse)
        {
            float touche = ToucheComptee();
            // Example: retrait 12, keycap 32, jour 6 and chasse 57 give 24 + 32 + 6 + 57 = 119,
            // which rounds up to 120.
            return Mathf.Ceil((retrait * 2f + touche + (touche > 0f ? jour : 0f) + chasse) / 8f) * 8f;
        }

        public void Appliquer()
        {
            if (mot == null)
            {
                return;
            }
            dernierMot = mot.text;
            dernierCorps = mot.fontSize;
            derniereTouche = ToucheComptee();
            float mesureExacte = Mathf.Ceil(mot.GetPreferredValues().x);
            if (mot.TryGetComponent(out LayoutElement largeurDuMot))
            {
                largeurDuMot.minWidth = largeurDuMot.preferredWidth = mesureExacte;
            }
            RectTransform contenu = mot.transform.parent as RectTransform;
            // The left inset plus the right inset of a stretched content row, minus the two
            // paddings that LargeurPour adds back, so only the extra inset counts. It is clamped
            // at zero.
            float placeDuContenu = contenu != null ? Mathf.Max(0f, contenu.offsetMin.x - contenu.offsetMax.x - retrait * 2f) : 0f;
            float largeur = LargeurPour(mesureExacte + placeDuContenu);
            RectTransform suit = (RectTransform)transform;
            suit.sizeDelta = new Vector2(largeur, suit.sizeDelta.y);
            // x = ±(64 + width / 2), negative for the right corner, so a 120-wide pill sits at
            // -124.
            suit.anchoredPosition = new Vector2((auCoinDroit ? -1f : 1f) * (64f + largeur * 0.5f), suit.anchoredPosition.y);
        }
    }
}
