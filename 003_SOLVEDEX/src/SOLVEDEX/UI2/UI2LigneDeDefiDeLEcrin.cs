using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    // Variante de la ligne de défi pour la feuille de l’Écrin : la coche quand le défi est
    // terminé, le camembert et sa piste sinon. Le titre tient sur deux lignes au plus ; le
    // carton grandit de ce qu’il dépasse et la rangée du bas (progression, pièce, gain)
    // descend d’autant.
    [DisallowMultipleComponent]
    public sealed class UI2LigneDeDefiDeLEcrin : MonoBehaviour
    {
        public Image coche;
        public Image camembert;
        public Image piste;
        public TextMeshProUGUI titre;
        public TextMeshProUGUI progression;
        public TextMeshProUGUI gain;
        public Image piece;

        /// <summary>
        /// Only stored here; the layout measures the title at its own width.
        /// </summary>
        public float largeurDUneLigne = 332f;
        public bool TitreSurUneLigne { get; private set; } = true;

        // La pièce derrière le gain, seulement quand le gain est en pièces.
        private bool avecPiece = true;

        // L’authoring, relevé une fois : la mise en page à deux lignes sort du gabarit
        // (hauteur de base, place du titre d’une ligne, bords des rangées du bas).
        [System.NonSerialized] private bool poseReleve;
        [System.NonSerialized] private float hauteurDeBase;
        [System.NonSerialized] private float hauteurDUneLigneDeTitre;
        [System.NonSerialized] private float bordDroitDuGain;
        [System.NonSerialized] private float bordGaucheDeLaProgression;
        [System.NonSerialized] private RectTransform[] piecesCentrees;
        [System.NonSerialized] private float[] distancesAuHaut;

        /// <summary>
        /// Current height, grown by the title; HauteurDAuthoring gives the template height.
        /// </summary>
        public float Hauteur
        {
            get { return ((RectTransform)transform).sizeDelta.y; }
        }

        // La hauteur du gabarit, avant que le titre ne fasse grandir le carton.
        public float HauteurDAuthoring
        {
            get
            {
                if (!poseReleve && titre != null) ReleverLaPose();
                return poseReleve ? hauteurDeBase : ((RectTransform)transform).sizeDelta.y;
            }
        }

        public void Poser(bool termine, float part, string texteTitre, string texteProgression,
                          string texteGain)
        {
            // Without a flag, any non-empty reward counts as coins.
            Poser(termine, part, texteTitre, texteProgression, texteGain, !string.IsNullOrEmpty(texteGain));
        }

        public void Poser(bool termine, float part, string texteTitre, string texteProgression,
                          string texteGain, bool enPieces)
        {
            // Active state is set only on change, so nothing is toggled when the state is already
            // right.
            if (coche != null && coche.gameObject.activeSelf != termine) coche.gameObject.SetActive(termine);
            if (camembert != null)
            {
                if (camembert.gameObject.activeSelf == termine) camembert.gameObject.SetActive(!termine);
                camembert.fillAmount = Mathf.Clamp01(part);
            }
            if (piste != null && piste.gameObject.activeSelf == termine) piste.gameObject.SetActive(!termine);

            // Le titre en casse de phrase.
            Ecrire(titre, UI2CasseDePhrase.EnPhrase(texteTitre ?? string.Empty));
            Ecrire(progression, texteProgression);
            Ecrire(gain, texteGain);
            // An empty reward hides the coin even when coins are asked for.
            avecPiece = enPieces && !string.IsNullOrEmpty(texteGain);
            if (piece != null && piece.gameObject.activeSelf != avecPiece)
                piece.gameObject.SetActive(avecPiece);
            MettreEnPage();
        }

        // Le carton grandit de ce que le titre dépasse d’une ligne : le titre et les pièces
        // centrées descendent de moitié, la rangée du bas d’autant.
        public void MettreEnPage()
        {
            if (titre == null) return;
            // Must run before the first change to the title size, since the title height read
            // there is the one-line reference.
            ReleverLaPose();
            // Le titre passe à la ligne, deux lignes au plus, sans réduire sa taille.
            titre.textWrappingMode = TextWrappingModes.Normal;
            titre.overflowMode = TextOverflowModes.Overflow;
            // Text past two lines is hidden, not shrunk, so the card grows by at most one line.
            titre.maxVisibleLines = 2;
            float largeur = titre.rectTransform.sizeDelta.x;
            // La hauteur mesurée du titre.
            float emprise = Mathf.Ceil(titre.GetPreferredValues(titre.text, largeur, 0).y);
            // Past two lines, only the first two count in the measured height.
            titre.ForceMeshUpdate();
            TMP_TextInfo infos = titre.textInfo;
            if (infos != null && infos.lineCount > 2)
                emprise = Mathf.Min(emprise, Mathf.Ceil(infos.lineInfo[0].ascender - infos.lineInfo[1].descender
                                                        + titre.margin.y + titre.margin.w));
            // Example: a 24 one-line title measuring 50 gives extra 26; a card of 100 becomes 126.
            float extra = Mathf.Max(0f, emprise - hauteurDUneLigneDeTitre);
            // Half a point of tolerance absorbs measuring rounding.
            TitreSurUneLigne = extra < 0.5f;
            RectTransform self = (RectTransform)transform;
            float haut = hauteurDeBase + extra;
            self.sizeDelta = new Vector2(self.sizeDelta.x, haut);
            titre.rectTransform.sizeDelta = new Vector2(largeur, hauteurDUneLigneDeTitre + extra);
            for (int i = 0; i < piecesCentrees.Length; i++)
            {
                RectTransform p = piecesCentrees[i];
                if (p == null) continue;
                float bas = distancesAuHaut[i];
                // The card grows around its center, so keeping a fixed distance from the top means
                // moving by half the growth; the bottom row moves by the full growth to stay at
                // the same distance from the bottom.
                if (p == titre.rectTransform) bas += extra * 0.5f;
                else if (progression != null && p == progression.rectTransform
                         || gain != null && p == gain.rectTransform
                         || piece != null && p == piece.rectTransform) bas += extra;
                else bas += extra * 0.5f;
                // Centered anchor: y is measured from the card center, half the new height below
                // the top.
                p.anchoredPosition = new Vector2(p.anchoredPosition.x, haut * 0.5f - bas);
            }
            ComposerLaRangeeDuBas();
        }

        // La rangée du bas : le gain ajusté et collé à droite, la pièce juste avant lui, la
        // progression remplit ce qui reste.
        private void ComposerLaRangeeDuBas()
        {
            if (gain == null || progression == null) return;
            float largeurGain = string.IsNullOrEmpty(gain.text) ? 0f
                                : Mathf.Ceil(gain.GetPreferredValues(gain.text).x);
            // The reward is right-aligned on its authored right edge by shifting its left bound by
            // its measured width.
            float bordDroit = bordDroitDuGain - largeurGain;
            if (avecPiece && piece != null)
            {
                float diamPiece = piece.rectTransform.sizeDelta.x;
                piece.rectTransform.anchoredPosition = new Vector2(
                    bordDroit - 4f - diamPiece * 0.5f,
                    piece.rectTransform.anchoredPosition.y);
                // The coin sits 4 points left of the reward and pushes the limit past itself.
                bordDroit -= 4f + diamPiece;
            }
            // 12 pt d’écart entre la progression et le gain.
            float butoir = bordDroit - 12f;
            RectTransform r = progression.rectTransform;
            // Kept at least 1 wide when the reward and coin leave no room.
            float largeurProgr = Mathf.Max(1f, butoir - bordGaucheDeLaProgression);
            r.sizeDelta = new Vector2(largeurProgr, r.sizeDelta.y);
            r.anchoredPosition = new Vector2(
                bordGaucheDeLaProgression + largeurProgr * r.pivot.x,
                r.anchoredPosition.y);
        }

        // Les positions de pose du gabarit : hauteur du carton, place du titre quand il tient,
        // distance au haut de chaque enfant centré, bords des rangées du bas.
        private void ReleverLaPose()
        {
            // Done once: later calls would read positions already moved by the layout.
            if (poseReleve) return;
            poseReleve = true;
            RectTransform self = (RectTransform)transform;
            hauteurDeBase = self.sizeDelta.y;
            hauteurDUneLigneDeTitre = titre.rectTransform.sizeDelta.y;
            System.Collections.Generic.List<RectTransform> pieces = new System.Collections.Generic.List<RectTransform>();
            System.Collections.Generic.List<float> distances = new System.Collections.Generic.List<float>();
            for (int i = 0; i < self.childCount; i++)
            {
                RectTransform c = self.GetChild(i) as RectTransform;
                // Only point-anchored children are moved; stretched ones follow the card on their
                // own.
                if (c == null || c.anchorMin != c.anchorMax) continue;
                pieces.Add(c);
                // Distance from the top in the template. Example: card of 100, child at y 30 gives
                // 20.
                distances.Add(hauteurDeBase * 0.5f - c.anchoredPosition.y);
            }
            piecesCentrees = pieces.ToArray();
            distancesAuHaut = distances.ToArray();
            if (gain != null)
            {
                RectTransform r = gain.rectTransform;
                // Bounds are computed from the pivot, so they hold for any pivot the template
                // uses.
                bordDroitDuGain = r.anchoredPosition.x + r.sizeDelta.x * (1f - r.pivot.x);
            }
            if (progression != null)
            {
                RectTransform r = progression.rectTransform;
                bordGaucheDeLaProgression = r.anchoredPosition.x - r.sizeDelta.x * r.pivot.x;
            }
        }

        // TMP recompose le maillage à chaque affectation, même identique : on ne touche que
        // ce qui change.
        private static void Ecrire(TextMeshProUGUI texte, string valeur)
        {
            if (texte != null && !string.Equals(texte.text, valeur ?? string.Empty, System.StringComparison.Ordinal))
                texte.text = valeur ?? string.Empty;
        }
    }
}
