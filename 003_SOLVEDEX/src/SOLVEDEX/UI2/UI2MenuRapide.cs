using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>Le menu ouvert depuis un bouton : une carte posée contre lui, les touches d'écran rendues aux items.</summary>
    /// <remarks>
    ///  Sur sa propre plaque plein écran : un clic dehors ferme.
    ///
    ///  La géométrie est celle de `UI2MenuFlottant`.
    /// </remarks>
    public sealed class UI2MenuRapide : UnityEngine.MonoBehaviour
    {
        /// <summary>La plaque plein écran derrière la carte : un clic dehors ferme.</summary>
        public UnityEngine.UI.Button plaque;

        /// <summary>La carte, mesurée en direct à chaque ouverture.</summary>
        public UnityEngine.RectTransform carte;

        public UnityEngine.CanvasGroup groupe;
        public UI2ButtonStyle[] items;

        [System.NonSerialized] private UnityEngine.RectTransform repere;
        [System.NonSerialized] private UnityEngine.GameObject focusDAvant;
        [System.NonSerialized] private bool plaqueCablee;
        [System.NonSerialized] private DG.Tweening.Tween entree;
        /// <summary>
        /// A separate flag, since there is no remembered row here; EstOuvert also requires the
        /// object to be active.
        /// </summary>
        [System.NonSerialized] private bool ouvert;

        /// <summary>Le menu est-il ouvert ?</summary>
        public bool EstOuvert => ouvert && gameObject.activeSelf;

        /// <summary>Le menu s'est fermé.</summary>
        public event Action Ferme;

        private void OnEnable()
        {
            // OnEnable runs at every SetActive(true); the flag prevents adding the listener twice.
            if (plaque != null && !plaqueCablee)
            {
                plaque.onClick.AddListener(FermerAuClicDehors);
                plaqueCablee = true;
            }
        }

        /// <summary>
        /// Also runs when a parent is deactivated, so the fade and the listener are released even
        /// without Fermer.
        /// </summary>
        private void OnDisable()
        {
            if (plaque != null && plaqueCablee)
            {
                plaque.onClick.RemoveListener(FermerAuClicDehors);
            }
            plaqueCablee = false;
            if (entree != null && entree.IsActive())
            {
                entree.Kill(false);
            }
            entree = null;
        }

        private void FermerAuClicDehors()
        {
            Fermer(false);
        }

        /// <summary>Ouvre contre le repère, premier item sélectionné pour la navigation d'écran.</summary>
        public void Ouvrir(UnityEngine.RectTransform repere)
        {
            if (repere == null) return;
            this.repere = repere;
            // Set before activation so EstOuvert is already true when OnEnable and Placer run.
            ouvert = true;

            var es = EventSystem.current;
            // Read before any selection by the menu, so it refers to what had focus outside the
            // menu.
            focusDAvant = es != null ? es.currentSelectedGameObject : null;

            gameObject.SetActive(true);
            if (carte != null)
            {
                // Le layout de la carte est reconstruit pour que sa taille soit juste au placement.
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(carte);
            }
            Placer();
            // Linked after the rebuild and placement; only items whose activeSelf is true enter
            // the loop.
            CoudreLesItems();

            if (es != null)
            {
                var items = Items();
                if (items.Count > 0)
                {
                    // The first visible item gets focus so a gamepad can navigate straight away.
                    es.SetSelectedGameObject(items[0].gameObject);
                }
            }
            JouerLEntree();
        }

        /// <summary>Ferme le menu. `rendreLeFocus` = faux quand le focus ne doit pas revenir ici.</summary>
        public void Fermer(bool rendreLeFocus)
        {
            // Only an open or active menu goes on; otherwise Ferme is not raised a second time.
            if (!ouvert && !gameObject.activeSelf)
            {
                return;
            }
            var repereFerme = repere;
            ouvert = false;
            // Cleared before deactivation, so a Placer during teardown finds a null anchor and
            // does nothing.
            repere = null;
            if (entree != null && entree.IsActive())
            {
                entree.Kill(false);
            }
            entree = null;

            gameObject.SetActive(false);

            // Le focus revient d'abord au repère s'il est actif dans la hiérarchie et sélectionnable, sinon là où il était avant l'ouverture.
            var es = EventSystem.current;
            if (rendreLeFocus && es != null)
            {
                GameObject cible = null;
                // The anchor gets focus back only if it carries a Selectable; a bare RectTransform
                // falls back to the earlier focus.
                if (repereFerme != null && repereFerme.gameObject.activeInHierarchy
                    && repereFerme.GetComponent<UnityEngine.UI.Selectable>() != null)
                {
                    cible = repereFerme.gameObject;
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
            // Dropped at every close so the next opening does not reuse stale focus.
            focusDAvant = null;
            Ferme?.Invoke();
        }

        /// <summary>Place la carte au-dessus du repère (dessous si pas de place en haut).</summary>
        /// <remarks>Alignée sur le bord gauche du repère, bornée à la zone visible.</remarks>
        public void Placer()
        {
            // With no open anchor, UI2MenuFlottant.Placer returns without moving the card.
            UI2MenuFlottant.Placer(transform as UnityEngine.RectTransform, carte, repere, auDessus: true, alignerADroite: false);
        }

        /// <summary>Les items dans l'ordre d'affichage, masqués exclus.</summary>
        public System.Collections.Generic.List<UnityEngine.UI.Selectable> Items()
        {
            // Capacity sized to the array; a null array gives an empty list, so nothing is
            // selected or linked.
            var liste = new System.Collections.Generic.List<UnityEngine.UI.Selectable>(items != null ? items.Length : 0);
            if (items == null) return liste;
            for (int i = 0; i < items.Length; i++)
            {
                var selectable = items[i] != null && items[i].gameObject.activeSelf ? items[i].GetComponent<UnityEngine.UI.Selectable>() : null;
                if (selectable != null)
                {
                    liste.Add(selectable);
                }
            }
            return liste;
        }

        private void CoudreLesItems()
        {
            var liste = Items();
            for (int i = 0; i < liste.Count; i++)
            {
                // Seuls le précédent et le suivant sont liés, en boucle.
                var precedent = liste[(i - 1 + liste.Count) % liste.Count];
                var suivant = liste[(i + 1) % liste.Count];
                UI2GrapheDeListe.Ecrire(liste[i], null, null, precedent, suivant);
            }
        }

        private void JouerLEntree()
        {
            if (groupe == null) return;

            float duree = UI2Motion.DureeClaire(0.14f);
            if (UI2Motion.PoserSansAnimer(duree))
            {
                groupe.alpha = 1f;
                return;
            }
            groupe.alpha = 0f;
            // Unscaled time so the fade plays during pause; SetLink kills it when the object is
            // destroyed.
            entree = groupe.DOFade(1f, duree).SetEase(Ease.OutQuart).SetUpdate(true).SetLink(gameObject);
        }
    }
}
