/*
 * Keeps a single-line text notice inside the root canvas's horizontal safe margin. After an
 * enable, or whenever the text or font size differs from the last applied values, LateUpdate calls
 * Appliquer. Appliquer records those values, optionally widens the box to the text's rendered
 * width with Elargir, then slides the box sideways with Ramener. If the box cannot fit between the
 * margins, it is aligned to the left margin and word wrapping is switched on. Assurer attaches the
 * component to a holder if it is missing, sets its text and applies it at once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2AvisTenu : MonoBehaviour
    {
        [Tooltip("La phrase portée. Nul = le TMP de cet objet.")]
        public TextMeshProUGUI phrase;
        [Tooltip("La marge de sécurité de l'écran. < 0 = le jeton de classe (UI2Clair.SocialV3.AvisMarge).")]
        public float marge = -1f;
        [Tooltip("La boîte prend la chasse rendue de sa phrase (padding et frères compris).")]
        public bool elargirAuTexte = true;
        /// <summary>
        /// Forces the next LateUpdate to apply, even when text and size match the recorded values.
        /// </summary>
        private bool aRefaire = true;
        private string dernierTexte;
        private float dernierCorps = -1f;
        private void OnEnable() { aRefaire = true; }
        private void LateUpdate()
        {
            // Un changement de texte ou de corps relance l'application ;
            // au repos, la comparaison s'arrête là.
            var chose = Phrase;
            if (!aRefaire && chose != null && dernierTexte == chose.text && Mathf.Approximately(dernierCorps, chose.fontSize)) return;
            Appliquer();
        }
        public TextMeshProUGUI Phrase => phrase != null ? phrase : GetComponent<TextMeshProUGUI>();
        /// <summary>
        /// A negative marge falls back to 50 canvas units; Ramener multiplies the value by the root
        /// canvas scale.
        /// </summary>
        public float MargeEffective => marge >= 0f ? marge : 50f;
        public void Appliquer()
        {
            // Cleared first, so LateUpdate only runs it again on a later text or size change.
            aRefaire = false;
            var boite = transform as RectTransform;
            if (boite == null) return;
            var chose = Phrase;
            if (chose != null) { dernierTexte = chose.text; dernierCorps = chose.fontSize; }
            if (elargirAuTexte) Elargir(boite, chose);
            Ramener(boite);
        }
        private void Elargir(RectTransform boite, TextMeshProUGUI texte)
        {
            // Only unwrapped, non-blank text is widened; wrapped text keeps the box width.
            if (texte == null || string.IsNullOrWhiteSpace(texte.text) || texte.enableWordWrapping) return;
            // For example, a child text preferring 212.3 in a 180-wide rect inside a 200-wide box
            // gives 213 + 20 = 233.
            float chasse;
            var porteur = GetComponent<HorizontalOrVerticalLayoutGroup>();
            // When the box has its own layout group, that group's computed preferred width is
            // used, which includes padding and siblings.
            if (porteur != null) { porteur.CalculateLayoutInputHorizontal(); chasse = LayoutUtility.GetPreferredWidth(boite); }
            else if (texte.rectTransform != boite)
                // La phrase est une enfant : on ajoute à sa chasse l'écart entre la boîte et la phrase.
                chasse = Mathf.Ceil(texte.GetPreferredValues().x) + Mathf.Max(0f, boite.rect.width - texte.rectTransform.rect.width);
            else chasse = Mathf.Ceil(texte.GetPreferredValues().x);
            // The box only grows; a width that is smaller, or within 0.5 of the current one,
            // leaves it alone.
            if (chasse <= 0f || chasse <= boite.rect.width + 0.5f) return;
            var element = GetComponent<LayoutElement>();
            if (element != null && !element.ignoreLayout)
            {
                // A negative value means the LayoutElement does not set that width, so only widths
                // that are already set are raised.
                if (element.minWidth >= 0f) element.minWidth = chasse;
                if (element.preferredWidth >= 0f) element.preferredWidth = chasse;
            }
            // Sous un groupe de mise en page qui la mène, la boîte garde la largeur qu'il lui donne.
            if (boite.parent != null && boite.parent.GetComponent<LayoutGroup>() != null
                && (element == null || !element.ignoreLayout)) return;
            boite.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, chasse);
            // A layout group on the box is rebuilt immediately so its children follow the new
            // width.
            if (porteur != null) LayoutRebuilder.ForceRebuildLayoutImmediate(boite);
        }
        private void Ramener(RectTransform boite)
        {
            var aiGroup = boite.parent as RectTransform;
            // Boxes placed by a parent layout group are never shifted.
            if (aiGroup == null || aiGroup.GetComponent<LayoutGroup>() != null) return;
            var canevas = GetComponentInParent<Canvas>();
            var racine = canevas != null && canevas.rootCanvas != null ? canevas.rootCanvas.transform as RectTransform : null;
            if (racine == null) return;
            float marge = MargeEffective;
            var coins = new Vector3[4]; var coinsDeEcran = new Vector3[4];
            boite.GetWorldCorners(coins); racine.GetWorldCorners(coinsDeEcran);
            // Converts the margin from canvas units into world units; a near-zero scale falls back
            // to 1.
            float echelle = Mathf.Abs(racine.lossyScale.x) > 0.0001f ? Mathf.Abs(racine.lossyScale.x) : 1f;
            float gauche = coinsDeEcran[0].x + marge * echelle, droite = coinsDeEcran[2].x - marge * echelle;
            float largeur = coins[2].x - coins[0].x;
            float glisser = 0f;
            // For example, screen corners at 0 and 1080 with scale 1 and margin 50 give limits of
            // 50 and 1030; a 100-wide box from 1000 to 1100 fits and slides by -70.
            if (largeur > droite - gauche)
            {
                // Plus large que l'écran : on la ramène bord à bord, et on assure le passage à la ligne.
                glisser = gauche - coins[0].x;
                var chose = Phrase;
                if (chose != null && !chose.enableWordWrapping) { chose.enableWordWrapping = true; UI2LigneRendue.Tenir(chose); }
            }
            else if (coins[0].x < gauche) glisser = gauche - coins[0].x;
            else if (coins[2].x > droite) glisser = droite - coins[2].x;
            // Shifts of 0.01 or less are ignored.
            if (Mathf.Abs(glisser) <= 0.01f) return;
            // The world shift is converted into the parent's space before it is added to
            // anchoredPosition; only x moves.
            var delta = aiGroup.InverseTransformVector(new Vector3(glisser, 0f, 0f));
            boite.anchoredPosition += new Vector2(delta.x, 0f);
        }
        public static UI2AvisTenu Assurer(Component porteur, TextMeshProUGUI phrase)
        {
            if (porteur == null) return null;
            var aiAvis = porteur.GetComponent<UI2AvisTenu>();
            if (aiAvis == null) aiAvis = porteur.gameObject.AddComponent<UI2AvisTenu>();
            // The text is set even on an existing component, replacing its previous one, and
            // Appliquer runs immediately rather than waiting for LateUpdate.
            aiAvis.phrase = phrase;
            aiAvis.Appliquer();
            return aiAvis;
        }
    }
}
