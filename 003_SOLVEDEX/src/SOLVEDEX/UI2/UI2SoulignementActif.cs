using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Marque une rangée d'onglets et désigne l'onglet actif ainsi que l'onglet survolé.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2SoulignementActif : MonoBehaviour
    {
        /// <summary>Onglet actif de la rangée.</summary>
        public Transform ongletActif;

        /// <summary>L'onglet survolé et la pièce qui le souligne.</summary>
        private Transform ongletSurvole;
        private RectTransform fantome;

        /// <summary>Vrai quand le site est sous l'onglet survolé et que sa pièce est visible.</summary>
        public bool PeintLeSurvol(Transform site)
        {
            return site != null && ongletSurvole != null && fantome != null && fantome.gameObject.activeInHierarchy
                && site.IsChildOf(ongletSurvole);
        }

        /// <summary>Déclare l'onglet survolé d'une rangée et sa pièce.</summary>
        public static void DeclarerSurvol(Transform rangee, Transform onglet, RectTransform piece)
        {
            if (rangee == null)
                return;
            var marqueur = rangee.GetComponent<UI2SoulignementActif>();
            if (marqueur == null)
                marqueur = rangee.gameObject.AddComponent<UI2SoulignementActif>();
            // Invalidates the overlap only when the hover actually changes, so repeated hover
            // events cost nothing.
            if (marqueur.ongletSurvole == onglet && marqueur.fantome == piece)
                return;
            marqueur.ongletSurvole = onglet;
            marqueur.fantome = piece;
            // Hover changes what is painted as underlined, so the cached menu overlap must be
            // recomputed.
            UI2Menus.InvaliderRecouvrement();
        }

        /// <summary>L'onglet actif, ou un objet passant sous ses filets.</summary>
        public bool Designe(Transform site)
        {
            if (site == null || ongletActif == null)
                return false;
            return site == ongletActif || site.IsChildOf(ongletActif);
        }

        /// <summary>Conserve le marqueur entre les reconstructions de l'onglet actif.</summary>
        public static void Declarer(Transform rangee, Transform ongletActif)
        {
            if (rangee == null)
                return;
            var marqueur = rangee.GetComponent<UI2SoulignementActif>();
            if (marqueur == null)
                marqueur = rangee.gameObject.AddComponent<UI2SoulignementActif>();
            if (marqueur.ongletActif != ongletActif)
                UI2Menus.InvaliderRecouvrement();
            marqueur.ongletActif = ongletActif;
        }

        /// <summary>Vrai quand un ascendant du site le désigne comme onglet actif.</summary>
        public static bool DejaSouligne(GameObject site)
        {
            if (site == null)
                return false;
            // Les composants inactifs sont aussi pris en compte.
            var rangees = site.GetComponentsInParent<UI2SoulignementActif>(true);
            if (rangees == null)
                return false;
            for (int i = 0; i < rangees.Length; i++)
            {
                if (rangees[i] != null && rangees[i].Designe(site.transform))
                    return true;
            }
            return false;
        }
    }
}
