using TMPro;
using UnityEngine;
using UnityEngine.UI;
using I2.Loc;

namespace SOLVEDEX.UI2
{
    /// <summary>Une carte d'actualité : bandeau d'illustration, titre et extrait.</summary>
    public sealed class UI2CarteActualite : MonoBehaviour
    {
        [Header("Planche")]
        public Image banniere;
        [Tooltip("Médaillon de l'entité éditrice.")]
        public Image medaillon;
        public Image embleme;

        [Header("Texte")]
        public TextMeshProUGUI titre;
        public TextMeshProUGUI corps;

        [Header("Lecture")]
        [Tooltip("Bouton « Read more » de la carte. Caché quand l'actualité n'est rattachée à aucune création.")]
        public UI2ButtonStyle boutonLire;

        /// <summary>Terme I2 du libellé du bouton de lecture.</summary>
        public const string TermeOuvrir = "ui2_at_ouvrir";

        /// <summary>Demande d'ouverture d'une création, portant son identifiant métier.</summary>
        public System.Action<string> ouvrirUneCreation;

        private bool lienCable;
        private bool misesEnPageCapturees;
        private Vector4 titreAutore;
        private Vector4 corpsAutore;
        private Vector4 lireAutore;
        private string creationMontree = string.Empty;

        /// <summary>Le câblage est différé à la première montre.</summary>
        private void CablerLeLien()
        {
            // The listener is added at most once. Otherwise every new Montrer would add another
            // SurLeLien and open the creation several times per click.
            if (lienCable || boutonLire == null) return;
            var bouton = boutonLire.GetComponent<Button>();
            if (bouton == null) return;
            // The flag is set only once a Button exists, so a later call can retry if one is added
            // afterwards.
            lienCable = true;
            bouton.onClick.AddListener(SurLeLien);
        }

        private void SurLeLien()
        {
            // An empty id means the card is not linked to any creation, so a click does nothing.
            if (creationMontree.Length > 0 && ouvrirUneCreation != null)
            {
                ouvrirUneCreation(creationMontree);
            }
        }

        /// <summary>La création lisible derrière la carte, ou chaîne vide.</summary>
        public string CreationMontree => creationMontree;

        /// <summary>Replays the text and button poses captured from the prefab; when the card has no planche, shifts them left by the gap between the banner's and the medallion's right edges, then lets the body take the button's band when "Read more" is hidden.</summary>
        private void ReflowerSelonLIllustration(bool avecPlanche)
        {
            if (titre == null && corps == null && boutonLire == null) return;
            // Poses are captured only once, on the first reflow. Later calls always start from the
            // prefab layout instead of stacking shifts on an already shifted rect.
            if (!misesEnPageCapturees)
            {
                misesEnPageCapturees = true;
                titreAutore = Pose(titre != null ? titre.rectTransform : null);
                corpsAutore = Pose(corps != null ? corps.rectTransform : null);
                lireAutore = Pose(boutonLire != null ? boutonLire.transform as RectTransform : null);
            }
            float decalage = 0f;
            if (!avecPlanche && banniere != null && medaillon != null)
            {
                var rectBanniere = banniere.rectTransform;
                var rectMedaillon = medaillon.rectTransform;
                // Despite the name, this is the banner's right edge: anchored x plus the part of
                // the width right of the pivot. With x=100, width 200 and pivot 0.5, that gives
                // 200.
                float gaucheBanniere = rectBanniere.anchoredPosition.x + rectBanniere.sizeDelta.x * (1f - rectBanniere.pivot.x);
                float gaucheMedaillon = rectMedaillon.anchoredPosition.x + rectMedaillon.sizeDelta.x * (1f - rectMedaillon.pivot.x);
                // The shift is clamped at zero, so a medallion that reaches past the banner's
                // right edge never pushes the text to the right.
                decalage = Mathf.Max(0f, gaucheBanniere - gaucheMedaillon);
            }
            Appliquer(titre != null ? titre.rectTransform : null, titreAutore, decalage);
            Appliquer(corps != null ? corps.rectTransform : null, corpsAutore, decalage);
            Appliquer(boutonLire != null ? boutonLire.transform as RectTransform : null, lireAutore, decalage);
            RendreSaBandeAuCorps();
        }

        /// <summary>When Read more is hidden, stretch the body rect from its captured top down to the button's bottom and centre it in that band. When Read more is shown, the captured height and position are restored.</summary>
        private void RendreSaBandeAuCorps()
        {
            if (corps == null || boutonLire == null) return;
            var rectCorps = corps.rectTransform;
            // This reads activeSelf, so Montrer must toggle the button before it reflows; the
            // order of its steps depends on that.
            if (boutonLire.gameObject.activeSelf)
            {
                // Read more present — sit inside the editor band, don't bleed.
                rectCorps.sizeDelta = new Vector2(rectCorps.sizeDelta.x, corpsAutore.w);
                rectCorps.anchoredPosition = new Vector2(rectCorps.anchoredPosition.x, corpsAutore.y);
                return;
            }
            // Both edges assume a vertical pivot of 0.5. With the body at y=0 and height 100 the
            // top is 50; with the button at y=-80 and height 40 the bottom is -100. The body then
            // gets height 150 and is centred at -25.
            float topCorps = corpsAutore.y + corpsAutore.w * 0.5f;
            float bottomBouton = lireAutore.y - lireAutore.w * 0.5f;
            // If the button's bottom is not below the body's top there is no band to take, so the
            // body stays as it is.
            if (bottomBouton >= topCorps) return;
            rectCorps.sizeDelta = new Vector2(rectCorps.sizeDelta.x, topCorps - bottomBouton);
            rectCorps.anchoredPosition = new Vector2(rectCorps.anchoredPosition.x, (topCorps + bottomBouton) * 0.5f);
        }

        private static Vector4 Pose(RectTransform rect)
        {
            return rect == null
                ? Vector4.zero
                : new Vector4(rect.anchoredPosition.x, rect.anchoredPosition.y, rect.sizeDelta.x, rect.sizeDelta.y);
        }

        private static void Appliquer(RectTransform rect, Vector4 autore, float decalage)
        {
            if (rect == null) return;
            rect.anchoredPosition = new Vector2(autore.x - decalage, autore.y);
            bool texteAuto = rect.GetComponent<TextMeshProUGUI>() != null;
            // Only rects carrying a TextMeshProUGUI widen by the shift, so their right edge stays
            // put. The button keeps its width and simply moves left.
            rect.sizeDelta = new Vector2(texteAuto ? autore.z + decalage : autore.z, autore.w);
        }

        public void Montrer(UI2Social.Actualite actualite, string langue, Sprite planche)
        {
            if (titre != null) titre.text = UI2Strings.Resolve(actualite.termeTitre, langue, actualite.repliTitre);
            if (corps != null) corps.text = UI2Social.CorpsAffiche(actualite, langue);
            if (banniere != null)
            {
                banniere.sprite = planche;
                banniere.color = Color.white;
                banniere.enabled = planche != null;
            }
            // A null id becomes an empty string, so the Length checks here and in SurLeLien never
            // see null.
            creationMontree = actualite.creationId ?? string.Empty;
            if (boutonLire != null && creationMontree.Length > 0)
            {
                CablerLeLien();
                boutonLire.gameObject.SetActive(true);
                var selectable = boutonLire.GetComponent<Selectable>();
                if (selectable != null) selectable.interactable = true;
                if (boutonLire.label != null)
                {
                    // Bind the label's I2 term to the one needed here, then resolve it once so the label is readable right away.
                    var loc = boutonLire.label.GetComponent<Localize>();
                    // The term is only assigned when it differs, which avoids a needless write on
                    // every show.
                    if (loc != null && loc.mTerm != TermeOuvrir) loc.mTerm = TermeOuvrir;
                    boutonLire.label.text = UI2Strings.Resolve(TermeOuvrir, langue, "Open");
                }
            }
            else if (boutonLire != null)
            {
                var selectable = boutonLire.GetComponent<Selectable>();
                if (selectable != null) selectable.interactable = false;
                boutonLire.gameObject.SetActive(false);
            }
            // This runs last, after the button has been shown or hidden, because the body's band
            // depends on the button's state.
            ReflowerSelonLIllustration(planche != null);
        }
    }
}
