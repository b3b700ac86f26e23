/*
 * Paints one outfit slot: a localized slot label, then either the worn item's art and name or a
 * neutral empty square with an "Add" label, plus an adjust button that appears only on adjustable
 * rows that actually hold an item. Peindre caches the last category, item and adjustable flag, and
 * returns early when a repaint matches them. Pointer hover and UI selection both go through
 * Eclairer, which tweens the scale up or sets it directly when motion is off. OnDisable kills any
 * running tween and puts the scale back to one.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une case de tenue : libellé de l’emplacement, l’objet porté ou un carré neutre avec « Ajouter »
    /// quand l’emplacement est vide, et — sur les lignes réglables — le bouton « Ajuster ». Petit
    /// éclairage de survol et de sélection, cosmétique.
    ///
    /// <para>
    /// Une case repeinte à l’identique ne recalcule rien.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CaseDeTenue : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public Button bouton;
        public TextMeshProUGUI emplacement;
        /// <summary>L’emplacement où l’objet porté est posé ; vidé quand la case est vide.</summary>
        public UI2ArtDeVitrine art;
        public Image iconeDuVide;
        public TextMeshProUGUI ajouter;
        public TextMeshProUGUI nomDeLObjet;
        public UI2ButtonStyle ajuster;

        private string emplacementPeint;
        private string objetPeint;
        private bool reglablePeint;
        private bool peinte;
        private Tween survol;

        public string Emplacement => emplacementPeint;
        public string Objet => objetPeint ?? string.Empty;
        public bool Reglable => reglablePeint;

        public void Peindre(string categorie, string objet, bool reglable)
        {
            // A null item becomes empty, so the cache comparison and the Length checks below both
            // treat "no item" as the empty-slot case.
            objet = objet ?? string.Empty;
            if (peinte && string.Equals(categorie, emplacementPeint, System.StringComparison.Ordinal)
                && string.Equals(objet, objetPeint, System.StringComparison.Ordinal) && reglable == reglablePeint)
            {
                return;
            }

            peinte = true;
            emplacementPeint = categorie;
            objetPeint = objet;
            // Adjusting needs something to adjust. For example, reglable true with objet "" stores
            // false, so the adjust button is hidden further down.
            reglablePeint = reglable && objet.Length > 0;
            string langue = UI2Strings.CurrentLanguageCode();
            Ecrire(emplacement, NomDeLEmplacement(categorie, langue));

            var cosmetique = new UI2Stubs.Cosmetique();
            // The slot counts as filled only if the item is non-empty and the registry knows it.
            // An unknown identifier paints exactly like an empty slot: the art is cleared, and the
            // empty icon and "Add" are shown.
            bool pose = objet.Length > 0 && UI2Stubs.TryGetCosmetique(objet, out cosmetique);
            if (art != null)
            {
                if (pose)
                {
                    art.PoserUnAccessoire(cosmetique.cle, cosmetique.chapeau, null);
                }
                else
                {
                    art.Vider();
                }
            }
            if (iconeDuVide != null)
            {
                iconeDuVide.enabled = !pose;
            }
            if (ajouter != null)
            {
                Ecrire(ajouter, UI2Strings.Resolve("ui2_cre8_ajouter", langue, "Add"));
                ajouter.enabled = !pose;
            }
            if (nomDeLObjet != null)
            {
                // The shown name comes from NomDeLaPieceReglee and goes through EnPhrase. When the
                // slot is empty, the text is blanked and hidden.
                Ecrire(nomDeLObjet, pose ? UI2CasseDePhrase.EnPhrase(UI2AjustementScreen.NomDeLaPieceReglee(objet)) : string.Empty);
                nomDeLObjet.enabled = pose;
            }
            // SetActive is called only when the state actually changes, so an unchanged repaint
            // does not toggle the button.
            if (ajuster != null && ajuster.gameObject.activeSelf != reglablePeint)
            {
                ajuster.gameObject.SetActive(reglablePeint);
            }
        }

        public void Eclairer(bool allume)
        {
            // The previous tween is killed first, so a quick enter then exit never leaves two
            // scale tweens running against each other.
            survol?.Kill();
            survol = null;
            // Lit, the target scale is EchelleClaire(1.03f); unlit, it is exactly 1.
            float cible = allume ? UI2Motion.EchelleClaire(1.03f) : 1f;
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                transform.localScale = new Vector3(cible, cible, 1f);
                return;
            }
            survol = UI2Mouvement.Preparer(transform.DOScale(new Vector3(cible, cible, 1f), 0.1f), gameObject)
                .SetEase(Ease.OutQuart);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Eclairer(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Eclairer(false);
        }

        /// <summary>
        /// Keyboard or gamepad selection lights the slot the same way a pointer hover does.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            // Sous un hub caché, la sélection n’éclaire rien.
            if (UI2MenuBase.EstSousUnHubCache(this))
            {
                return;
            }
            Eclairer(true);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this))
            {
                return;
            }
            Eclairer(false);
        }

        private void OnDisable()
        {
            survol?.Kill();
            survol = null;
            // The scale is reset here so that a slot disabled mid-tween or while lit comes back at
            // normal size.
            transform.localScale = Vector3.one;
        }

        /// <summary>Le nom de l’emplacement au singulier ; les identifiants (hats/glasses/shoes, sinon disque) restent les données de l’assemblage.</summary>
        public static string NomDeLEmplacement(string categorie, string langue)
        {
            // Categories are matched exactly and case-sensitively. Any other value, null included,
            // gets the "Disc" label.
            if (categorie == "hats")
            {
                return UI2Strings.Resolve("ui2_vitrine_famille_chapeau", langue, "Hat");
            }
            if (categorie == "glasses")
            {
                return UI2Strings.Resolve("ui2_vitrine_famille_lunettes", langue, "Glasses");
            }
            if (categorie == "shoes")
            {
                return UI2Strings.Resolve("ui2_vitrine_famille_chaussures", langue, "Shoes");
            }
            return UI2Strings.Resolve("ui2_vitrine_famille_disque", langue, "Disc");
        }

        private static void Ecrire(TMP_Text t, string valeur)
        {
            // Text is written only when it differs from what is already shown, and a null value is
            // written as empty.
            if (t != null && t.text != valeur)
            {
                t.text = valeur ?? string.Empty;
            }
        }
    }
}
