/*
 * Switches the page between its cadence tabs and the Retour tab, either at once or through a
 * DOTween sequence held in fondu, and keeps the two state groups and the shared content in step.
 * ChoisirLOnglet drives every switch, and ChangerDOnglet steps to a neighbour with wrap-around.
 * ArreterLeFondu runs before each switch, so a half-played sequence or a shifted drop cannot carry
 * over. After the repaint, focus is moved only if the old selection sat in a state group and is no
 * longer usable.
 */
using System;

using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2PageDesDefis
    {
        /// <summary>Passe à l'onglet voulu, en fondu quand le mouvement est permis : la
        /// goutte glisse de l'ancien onglet, l'état sortant s'efface, la page se
        /// repeint, l'état entrant revient. Rien sur l'onglet courant ni sur un Retour
        /// caché.</summary>
        public void ChoisirLOnglet(Onglet voulu)
        {
            // A request for the current tab, for a hidden Retour or for a negative index does
            // nothing.
            if (voulu == onglet || (voulu == Onglet.Retour && !RetourVisible) || (int)voulu < 0)
                return;

            Onglet avant = onglet;
            // Captured before anything changes so SuivreLeFocusALEtat can later tell whether the
            // user moved the selection in the meantime.
            GameObject selectionAvant = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            CacherLInfobulle();
            ArreterLeFondu();
            bool glisse = UI2Motion.DeplacementClair(1f) > 0f;
            float duree = UI2Motion.DureeClaire(glisse ? 0.22f : 0.16f);
            // Instant path when the clear duration is zero or motion is off: everything is painted
            // and states are set without fading, then the shown cadence is marked seen.
            if (duree <= 0f || !UI2Mouvement.Anime)
            {
                onglet = voulu;
                RemonterLePanneau();
                PrendreLInstantane();
                Poser();
                PoserLesEtatsSansFondu();
                SuivreLeFocusALEtat(selectionAvant, avant);
                MarquerLaCadenceMontree();
                return;
            }

            // True when both tabs are cadence tabs, since the guard excludes Retour to Retour;
            // then only the shared content fades, otherwise the whole outgoing state fades out and
            // the other fades in.
            bool memeEtat = (avant == Onglet.Retour) == (voulu == Onglet.Retour);
            CanvasGroup sortant = memeEtat ? contenuDesDefis : avant == Onglet.Retour ? etatDuRetour : etatDesDefis;
            fondu = UI2Motion.Sequence(gameObject);
            // The new tab's drop is offset so its centre starts under the old tab's centre.
            // Example: old tab at x 0 with width 100 (centre 50) and new tab at x 120 with width
            // 80 (centre 160) give an offset of -110, and the tween back to 0 slides it right.
            RectTransform goutte = glisse && (int)voulu < gouttesDesOnglets.Length ? gouttesDesOnglets[(int)voulu] : null;
            if (goutte != null && onglets[(int)avant] != null && onglets[(int)voulu] != null)
            {
                RectTransform de = (RectTransform)onglets[(int)avant].transform;
                RectTransform vers = (RectTransform)onglets[(int)voulu].transform;
                goutte.anchoredPosition = new Vector2(
                    de.anchoredPosition.x + de.sizeDelta.x * 0.5f - (vers.anchoredPosition.x + vers.sizeDelta.x * 0.5f),
                    goutte.anchoredPosition.y);
            }

            // The tab and row are updated before the fade so labels and drops change at once; the
            // rest of the page repaints in the callback, after the outgoing half-fade.
            onglet = voulu;
            RemonterLePanneau();
            PoserLaRangee(UI2Strings.CurrentLanguageCode());
            if (goutte != null)
                fondu.Join(goutte.DOAnchorPosX(0f, UI2Motion.DureeClaire(0.16f)).SetEase(Ease.OutQuad));
            if (sortant != null)
                fondu.Join(sortant.DOFade(0f, duree * 0.5f).SetEase(Ease.OutQuad));

            fondu.AppendCallback(() =>
            {
                PrendreLInstantane();
                Poser();
                PoserLesEtats(memeEtat);
                SuivreLeFocusALEtat(selectionAvant, avant);
            });

            CanvasGroup entrant = memeEtat ? contenuDesDefis : voulu == Onglet.Retour ? etatDuRetour : etatDesDefis;
            if (entrant != null)
                fondu.Append(entrant.DOFade(1f, duree * 0.5f).SetEase(Ease.OutQuad));
            fondu.AppendCallback(MarquerLaCadenceMontree);
        }

        /// <summary>Passe à l'onglet voisin, en boucle ; le Retour compte s'il est visible.</summary>
        public void ChangerDOnglet(int sens)
        {
            // Wraps in both directions. Example: Quotidien (0) with sens -1 and n 3 gives ((0 - 1)
            // % 3 + 3) % 3 = 2, Saison; with Retour visible n is 4 and the result is 3, Retour.
            // Math.Sign keeps it to one step.
            int n = RetourVisible ? 4 : 3;
            ChoisirLOnglet((Onglet)((((int)onglet + Math.Sign(sens)) % n + n) % n));
        }

        /// <summary>Rend interactif l'état de l'onglet ; en changeant d'état, l'autre est
        /// effacé et le contenu rendu opaque.</summary>
        private void PoserLesEtats(bool memeEtat)
        {
            bool retour = onglet == Onglet.Retour;
            TenirLeGroupe(etatDesDefis, !retour);
            TenirLeGroupe(etatDuRetour, retour);
            // Both state groups follow the current tab's interactivity whatever the path.
            if (memeEtat)
            {
                // Only the shared content fades here, so both states are set to their final alpha.
                if (etatDesDefis != null)
                    etatDesDefis.alpha = retour ? 0f : 1f;
                if (etatDuRetour != null)
                    etatDuRetour.alpha = retour ? 1f : 0f;
                return;
            }

            // On a change of state only the outgoing group is zeroed; the content is set back to
            // opaque because only same-state switches fade it.
            if (retour && etatDesDefis != null)
                etatDesDefis.alpha = 0f;
            if (!retour && etatDuRetour != null)
                etatDuRetour.alpha = 0f;
            if (contenuDesDefis != null)
                contenuDesDefis.alpha = 1f;
        }

        /// <summary>Quand la sélection d'avant, restée dans un état, n'est plus vivante :
        /// sélectionne la première pièce vivante du nouvel état, sinon l'onglet.</summary>
        private void SuivreLeFocusALEtat(GameObject selectionAvant, Onglet avant)
        {
            EventSystem systeme = EventSystem.current;
            // Returns when the selection changed since the switch began, or when the page object
            // is gone, since this runs from a delayed callback.
            if (systeme == null || selectionAvant == null || systeme.currentSelectedGameObject != selectionAvant || this == null)
                return;

            bool retour = onglet == Onglet.Retour;
            bool dansUnEtat =
                (etatDesDefis != null && selectionAvant.transform.IsChildOf(etatDesDefis.transform))
                || (etatDuRetour != null && selectionAvant.transform.IsChildOf(etatDuRetour.transform));
            // Acts only when the old selection was inside one of the two state groups and is no
            // longer usable.
            if (!dansUnEtat || EstVivante(selectionAvant))
                return;

            CanvasGroup etat = retour ? etatDuRetour : etatDesDefis;
            Selectable cible = null;
            if (etat != null)
            {
                foreach (Selectable piece in etat.GetComponentsInChildren<Selectable>(false))
                {
                    if (EstVivante(piece.gameObject))
                    {
                        cible = piece;
                        break;
                    }
                }
            }

            // Falls back to the current tab's button when the new state has nothing usable.
            if (cible == null && (int)onglet < onglets.Length && onglets[(int)onglet] != null)
                cible = onglets[(int)onglet].GetComponent<Selectable>();
            if (cible != null)
                systeme.SetSelectedGameObject(cible.gameObject);
        }

        /// <summary>Une pièce sélectionnable, active et interactive, sous des groupes
        /// interactifs.</summary>
        private static bool EstVivante(GameObject piece)
        {
            Selectable selectable = piece != null ? piece.GetComponent<Selectable>() : null;
            if (selectable == null || !selectable.enabled || !selectable.interactable || !piece.activeInHierarchy)
                return false;

            // Walks up the parents: any non-interactable group disqualifies the piece, and a group
            // that ignores parent groups stops the walk.
            for (Transform t = piece.transform; t != null; t = t.parent)
            {
                CanvasGroup groupe = t.GetComponent<CanvasGroup>();
                if (groupe != null && !groupe.interactable)
                    return false;
                if (groupe != null && groupe.ignoreParentGroups)
                    break;
            }
            return true;
        }

        /// <summary>Pose les états de l'onglet d'un coup, sans fondu.</summary>
        public void PoserLesEtatsSansFondu()
        {
            // Stopping the fade first keeps a running sequence from overwriting the alphas set
            // below.
            ArreterLeFondu();
            bool retour = onglet == Onglet.Retour;
            if (etatDesDefis != null)
            {
                etatDesDefis.alpha = retour ? 0f : 1f;
                TenirLeGroupe(etatDesDefis, !retour);
            }
            if (etatDuRetour != null)
            {
                etatDuRetour.alpha = retour ? 1f : 0f;
                TenirLeGroupe(etatDuRetour, retour);
            }
            if (contenuDesDefis != null)
                contenuDesDefis.alpha = 1f;
        }

        private static void TenirLeGroupe(CanvasGroup g, bool actif)
        {
            if (g == null)
                return;
            g.interactable = actif;
            g.blocksRaycasts = actif;
        }

        /// <summary>Arrête le fondu en cours et remet les gouttes en place.</summary>
        private void ArreterLeFondu()
        {
            if (fondu != null)
            {
                // Killing without completing leaves tweened values where they stood, so callers
                // set final alphas and positions afterwards.
                fondu.Kill(false);
                fondu = null;
            }

            // A killed slide would leave a drop offset, so every drop is put back at x 0.
            foreach (RectTransform goutte in gouttesDesOnglets)
            {
                if (goutte != null && goutte.anchoredPosition.x != 0f)
                    goutte.anchoredPosition = new Vector2(0f, goutte.anchoredPosition.y);
            }
        }

        /// <summary>Ferme la page quand elle est au sommet.</summary>
        public void Revenir()
        {
            if (IsTopMenu())
                UI2Menus.CloseTop();
        }
    }
}
