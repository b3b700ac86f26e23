using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une fiche du <see cref="UI2Galerie"/> : le sujet dans la boîte, le type, le pseudo qui l’a
    /// publiée, la lueur de la fiche désignée. Un double clic la signale.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDeGalerie : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        public Image portrait;
        /// <summary>L’emplacement de la pièce posée dans la boîte, vidé pour une fiche de corps.</summary>
        public UI2ArtDeVitrine artDePiece;
        public Image silhouette;
        public TextMeshProUGUI type;
        public TextMeshProUGUI auteur;
        public CanvasGroup lueur;
        public Selectable entree;

        private string identifiant = string.Empty;
        private string auteurPeint;
        private bool designeePeinte, peinte;
        private Tween survol;

        /// <summary>Le nombre de peintures du widget depuis sa création.</summary>
        public int Peintures { get; private set; }

        public string Identifiant => identifiant;

        public event Action<UI2CarteDeGalerie> Survolee;
        public event Action<UI2CarteDeGalerie> Quittee;
        public event Action<UI2CarteDeGalerie> DoubleCliquee;

        public void Peindre(UI2Galerie.Fiche fiche, bool designee)
        {
            string id = fiche.Identifiant;
            string auteurAffiche = fiche.auteur ?? string.Empty;
            // The early return ignores the entry's kind and subject. A different entry under the
            // same id and author keeps what is shown.
            if (peinte && string.Equals(id, identifiant, StringComparison.Ordinal)
                && string.Equals(auteurAffiche, auteurPeint, StringComparison.Ordinal)
                && designee == designeePeinte)
            {
                return;
            }

            // Only the same identifier counts as the same entry; any other id re-sets the subject
            // below.
            bool etaitALaBonneFiche = peinte && string.Equals(id, identifiant, StringComparison.Ordinal);
            peinte = true;
            identifiant = id;
            auteurPeint = auteurAffiche;
            designeePeinte = designee;
            Peintures++;

            string langue = UI2Strings.CurrentLanguageCode();
            Ecrire(type, UI2CreationPresentation.Texte(UI2Galerie.TermeDuType(fiche)));
            string libelleAuteur = UI2Strings.Format("ui2_u5_par", langue, "by {0}", auteurAffiche);
            Ecrire(auteur, libelleAuteur);
            if (auteur != null)
            {
                // Forces the author label on, even though it is never turned off here.
                auteur.enabled = true;
            }
            if (lueur != null)
            {
                lueur.alpha = designee ? 1f : 0f;
            }

            // Repeindre la même fiche ne repose pas le sujet : on garde celui déjà posé.
            if (!etaitALaBonneFiche)
            {
                PoserLeSujet(fiche);
            }
        }

        /// <summary>Le sujet de la fiche : le corps par le portrait, ou la pièce par l’emplacement de vitrine.</summary>
        private void PoserLeSujet(UI2Galerie.Fiche fiche)
        {
            bool corps = fiche.sorte == UI2Galerie.Sorte.Corps;
            if (artDePiece != null)
            {
                if (corps)
                {
                    artDePiece.Vider();
                }
                else
                {
                    artDePiece.PoserUnAccessoire(fiche.Identifiant, TypeDeLaPiece(fiche.Identifiant), null);
                }
            }
            if (portrait != null)
            {
                // The portrait stays hidden until the asynchronous body load reports success, so
                // it never shows an empty frame.
                portrait.enabled = false;
                if (corps)
                {
                    // Le portrait se montre une fois le corps posé ; sinon la silhouette reste.
                    Image p = portrait;
                    Image s = silhouette;
                    UI2Portrait.PoserLeCorps(p, fiche.Identifiant, null, UI2Clair.EncreDouce, pose =>
                    {
                        if (p != null) { p.enabled = pose; }
                        if (s != null) { s.enabled = !pose; }
                    });
                }
            }
            if (silhouette != null && !corps)
            {
                // For an item entry the silhouette is hidden; an item entry never shows it.
                silhouette.enabled = false;
            }
        }

        /// <summary>Le type de chapeau de la pièce d’après le registre ; None si elle est inconnue.</summary>
        public static HatType TypeDeLaPiece(string identifiant)
        {
            // Unknown or empty identifiers map to None instead of failing.
            return string.IsNullOrEmpty(identifiant) || !UI2Stubs.TryGetCosmetique(identifiant, out var cosmetique)
                ? HatType.None
                : cosmetique.chapeau;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Eclairer(true);
            Survolee?.Invoke(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Eclairer(false);
            Quittee?.Invoke(this);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the second and later clicks of a series raise the double-click; a single click
            // does nothing here.
            if (eventData != null && eventData.clickCount >= 2)
            {
                DoubleCliquee?.Invoke(this);
            }
        }

        /// <summary>Le petit éclairage — cosmétique : sans animation, l’échelle se pose d’un seul tenant.</summary>
        public void Eclairer(bool allume)
        {
            survol?.Kill();
            survol = null;
            float cible = allume ? UI2Motion.EchelleClaire(1.03f) : 1f;
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                transform.localScale = new Vector3(cible, cible, 1f);
                return;
            }
            survol = UI2Mouvement.Preparer(transform.DOScale(new Vector3(cible, cible, 1f), 0.1f), gameObject)
                .SetEase(Ease.OutQuart);
        }

        /// <summary>
        /// Resets the hover scale so a card that was hidden while hovered returns at its normal
        /// size.
        /// </summary>
        private void OnDisable()
        {
            survol?.Kill();
            survol = null;
            transform.localScale = Vector3.one;
        }

        private static void Ecrire(TMP_Text t, string valeur)
        {
            // Skips the assignment when the text is unchanged, avoiding a TextMeshPro mesh
            // rebuild.
            if (t != null && t.text != valeur)
            {
                t.text = valeur ?? string.Empty;
            }
        }
    }
}
