using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Le menu d'action d'une ligne d'ami.</summary>
    /// <remarks>
    ///  Une plaque plein écran, la carte posée sous le bouton de la ligne, et les items en navigation d'écran : à l'ouverture le premier item a le focus ; à la fermeture, le focus peut revenir au rang.
    ///
    ///  Son état (ligne, focus d'avant) est celui du dernier rang ouvert.
    /// </remarks>
    public sealed class UI2MenuDeLigne : MonoBehaviour
    {
        /// <summary>La plaque plein écran derrière la carte : un clic dehors ferme.</summary>
        public Button plaque;
        /// <summary>La carte, mesurée en direct à chaque ouverture.</summary>
        /// <remarks>
        ///  Son layout est reconstruit avant `Placer`, pour que sa taille soit juste.
        /// </remarks>
        public RectTransform carte;
        public CanvasGroup groupe;
        public UI2ButtonStyle boutonMessage;
        public UI2ButtonStyle boutonProfil;
        public UI2ButtonStyle boutonBloquer;
        public UI2ButtonStyle boutonRetirer;

        [NonSerialized] private UI2AmiLigne ligne;
        /// <summary>
        /// Captured at each opening and cleared at each closing, so it is only the fallback target
        /// for the current opening.
        /// </summary>
        [NonSerialized] private GameObject focusDAvant;
        /// <summary>
        /// Lets OnDisable know whether there is a listener to remove, so an add and a remove always
        /// come in pairs.
        /// </summary>
        [NonSerialized] private bool plaqueCablee;
        [NonSerialized] private Tween entree;

        /// <summary>La ligne dont le menu est ouvert, s'il l'est.</summary>
        public UI2AmiLigne Ligne => ligne;

        /// <summary>Le menu est-il ouvert ?</summary>
        public bool EstOuvert => ligne != null && gameObject.activeSelf;

        /// <summary>Le menu s'est fermé.</summary>
        public event Action Ferme;

        private void OnEnable()
        {
            // OnEnable revient à chaque `SetActive(true)` : le drapeau protège un AddListener agrafé deux fois à chaque ouverture.
            if (plaque != null && !plaqueCablee)
            {
                plaque.onClick.AddListener(FermerAuClicDehors);
                plaqueCablee = true;
            }
        }

        private void OnDisable()
        {
            if (plaque != null && plaqueCablee)
            {
                plaque.onClick.RemoveListener(FermerAuClicDehors);
            }
            plaqueCablee = false;
            if (entree != null && entree.IsActive())
            {
                // The fade is killed without completing, so alpha stays wherever it stopped; the
                // next opening resets it.
                entree.Kill(false);
            }
            entree = null;
        }

        private void FermerAuClicDehors()
        {
            Fermer(false);
        }

        /// <summary>Ouvre sur le rang. Le message et le blocage ne sont montrés que s'ils sont possibles.</summary>
        public void Ouvrir(UI2AmiLigne ligne, bool messagePossible, bool blocagePossible)
        {
            if (ligne == null) return;
            // Reopening on another row replaces the remembered row without closing, so only the
            // last row is kept.
            this.ligne = ligne;

            Montrer(boutonMessage, messagePossible);
            Montrer(boutonProfil, true);
            Montrer(boutonBloquer, blocagePossible);
            Montrer(boutonRetirer, true);

            var es = EventSystem.current;
            // Read before activation and before the first item is selected, otherwise it would
            // capture the menu's own item.
            focusDAvant = es != null ? es.currentSelectedGameObject : null;

            // Activate before the rebuild and placement so the layout and rects are live when they
            // are measured.
            gameObject.SetActive(true);
            if (carte != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(carte);
            }
            Placer();
            // Linked after visibility is set, so hidden items stay out of the navigation loop.
            CoudreLesItems();

            if (es != null)
            {
                var premier = PremierItem();
                if (premier != null)
                {
                    es.SetSelectedGameObject(premier.gameObject);
                }
            }
            JouerLEntree();
        }

        /// <summary>Ferme le menu.</summary>
        /// <remarks>
        ///  Avec `rendreLeFocus`, le focus revient au bouton de menu du rang s'il est encore actif, sinon au focus d'avant l'ouverture.
        /// </remarks>
        public void Fermer(bool rendreLeFocus)
        {
            // Lets a repeated close or a close before any opening return early, without firing
            // Ferme again.
            if (ligne == null && !gameObject.activeSelf)
            {
                return;
            }
            var rang = ligne;
            // Cleared before SetActive(false) so EstOuvert is already false while OnDisable and
            // the Ferme handlers run.
            ligne = null;
            if (entree != null && entree.IsActive())
            {
                entree.Kill(false);
            }
            entree = null;

            gameObject.SetActive(false);

            var es = EventSystem.current;
            if (rendreLeFocus && es != null)
            {
                GameObject cible = null;
                // The row's button is preferred only if it is still active in the hierarchy; a
                // destroyed or hidden row falls back to the earlier focus.
                if (rang != null && rang.boutonMenu != null && rang.boutonMenu.gameObject.activeInHierarchy)
                {
                    cible = rang.boutonMenu.gameObject;
                }
                else if (focusDAvant != null && focusDAvant.activeInHierarchy)
                {
                    cible = focusDAvant;
                }
                if (cible != null)
                {
                    es.SetSelectedGameObject(cible);
                }
            }
            focusDAvant = null;

            // Fires on every real close, including clicks outside, whether or not focus was
            // returned.
            Ferme?.Invoke();
        }

        /// <summary>Suit la repeinture : si le rang que le menu retenait n'est plus actif, n'a plus d'ami retenu ou montre un autre ami, le menu se ferme.</summary>
        /// <remarks>
        ///  Sinon la carte se replace : le rang peut avoir bougé.
        /// </remarks>
        public void SuivreLaRepeinture(string accountIdAttendu)
        {
            if (!EstOuvert)
            {
                return;
            }
            // Ordinal comparison: the row counts as gone unless it shows exactly the expected
            // account.
            bool aDisparu = ligne == null
                            || !ligne.gameObject.activeInHierarchy
                            || !ligne.ARetenuSonAmi
                            || !string.Equals(ligne.AmiAffiche.accountId, accountIdAttendu, StringComparison.Ordinal);
            if (aDisparu)
            {
                Fermer(false);
                return;
            }
            // Re-placing on every repaint keeps the card attached to the button if the list has
            // scrolled or been rebuilt.
            Placer();
        }

        /// <summary>Place la carte par rapport au bouton du rang.</summary>
        /// <remarks>Sous le bouton de menu du rang (ou le rang lui-même s'il n'en a pas), alignée à droite.</remarks>
        public void Placer()
        {
            if (carte == null || ligne == null) return;
            // The casts assume the button and the row sit under a Canvas, so that their transforms
            // are RectTransforms.
            RectTransform repere = ligne.boutonMenu != null ? (RectTransform)ligne.boutonMenu.transform : (RectTransform)ligne.transform;
            UI2MenuFlottant.Placer(transform as RectTransform, carte, repere, auDessus: false, alignerADroite: true);
        }

        private static void Montrer(UI2ButtonStyle item, bool visible)
        {
            // SetActive is called only on a change, so unchanged items do not get OnEnable or
            // OnDisable again.
            if (item != null && item.gameObject.activeSelf != visible)
            {
                item.gameObject.SetActive(visible);
            }
        }

        /// <summary>Les items dans l'ordre d'affichage, masqués exclus.</summary>
        public List<Selectable> Items()
        {
            var liste = new List<Selectable>(4);
            var items = new UI2ButtonStyle[] { boutonMessage, boutonProfil, boutonBloquer, boutonRetirer };
            foreach (var item in items)
            {
                // Uses activeSelf rather than activeInHierarchy, so items still count before the
                // menu itself is active.
                var selectable = item != null && item.gameObject.activeSelf ? item.GetComponent<Selectable>() : null;
                if (selectable != null)
                {
                    liste.Add(selectable);
                }
            }
            return liste;
        }

        private Selectable PremierItem()
        {
            var liste = Items();
            return liste.Count > 0 ? liste[0] : null;
        }

        private void CoudreLesItems()
        {
            var liste = Items();
            for (int i = 0; i < liste.Count; i++)
            {
                // Wraps around: first and last are linked to each other; a single item links to
                // itself.
                var precedent = liste[(i - 1 + liste.Count) % liste.Count];
                var suivant = liste[(i + 1) % liste.Count];
                // The two nulls leave left and right unset, so only up and down move between
                // items.
                UI2GrapheDeListe.Ecrire(liste[i], null, null, precedent, suivant);
            }
        }

        private void JouerLEntree()
        {
            if (groupe == null) return;

            float duree = UI2Motion.DureeClaire(0.14f);
            // When motion is turned off, the card appears fully opaque at once, with no tween.
            if (UI2Motion.PoserSansAnimer(duree))
            {
                groupe.alpha = 1f;
                return;
            }
            groupe.alpha = 0f;
            // Unscaled time so the fade runs even when timeScale is zero; the link kills it if the
            // object is destroyed.
            entree = groupe.DOFade(1f, duree).SetEase(Ease.OutQuart).SetUpdate(true).SetLink(gameObject);
        }
    }
}
