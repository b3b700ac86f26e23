using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>La même lecture que `GetComponentsInChildren<T>(true)`, mais plafonnée par des noeuds exclus.</summary>
    /// <remarks>
    ///  Sans exclus, c'est exactement ce qu'il fait : l'arbre entier, l'ordre des branches, les noeuds inactifs inclus.
    ///
    ///  Avec des exclus : tout sauf les noeuds exclus et ce qui est sous l'un d'eux.
    ///
    ///  Un noeud neutre (ni exclu ni ancêtre d'un exclu) est pris d'un bloc avec son arbre ; un ancêtre d'un exclu est pris seul, puis ses enfants sont visités un par un ; un noeud exclu est passé avec son arbre.
    /// </remarks>
    public static class UI2ContratsDOuverture
    {
        /// <summary>Relève les composants d'un type, racine comprise, sous-arbres exclus passés.</summary>
        public static void Relever<T>(Component racine, IList<Transform> exclus, List<T> sortie)
            where T : Component
        {
            // The output is always cleared first, so a null root yields an empty list.
            sortie.Clear();
            if (racine == null)
            {
                return;
            }
            if (exclus == null || exclus.Count == 0)
            {
                // No exclusions means the same result and order as GetComponentsInChildren with
                // inactive nodes included.
                racine.GetComponentsInChildren(true, sortie);
                return;
            }
            // One scratch list is reused across the whole recursion and emptied after each use.
            var tampon = new List<T>();
            ReleverSous(racine.transform, exclus, sortie, tampon);
        }

        private static void ReleverSous<T>(Transform noeud, IList<Transform> exclus, List<T> sortie, List<T> tampon)
            where T : Component
        {
            // Checked before anything else, so an excluded root yields nothing.
            if (EstExclu(noeud, exclus))
            {
                // L'exclu n'est pas vu — et son arbre ne l'est pas non plus.
                return;
            }
            // A node with no excluded descendant is read in one call, which keeps Unity's own
            // traversal order for that subtree.
            if (!PorteUnExclu(noeud, exclus))
            {
                // Tout sous ce noeud est neutre : l'ordre de parcours est celui de GetComponentsInChildren, l'inactif compris.
                noeud.GetComponentsInChildren(true, tampon);
                sortie.AddRange(tampon);
                tampon.Clear();
                return;
            }
            // An ancestor of an exclusion contributes only its own components; its children are
            // then visited one by one, in child index order.
            noeud.GetComponents(tampon);
            sortie.AddRange(tampon);
            tampon.Clear();
            for (int i = 0; i < noeud.childCount; i++)
            {
                ReleverSous(noeud.GetChild(i), exclus, sortie, tampon);
            }
        }

        /// <summary>Le noeud est dans la liste des exclus ?</summary>
        public static bool EstExclu(Transform noeud, IList<Transform> exclus)
        {
            for (int i = 0; i < exclus.Count; i++)
            {
                // Unity equality, so a destroyed entry matches no live node.
                if (exclus[i] == noeud)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Un exclu (pas lui-même) est sous ce noeud ?</summary>
        /// <remarks>Un exclu nul ou détruit est ignoré.</remarks>
        private static bool PorteUnExclu(Transform noeud, IList<Transform> exclus)
        {
            for (int i = 0; i < exclus.Count; i++)
            {
                Transform exclu = exclus[i];
                // The node itself is skipped here because EstExclu has already handled that case.
                if (exclu != null && exclu != noeud && exclu.IsChildOf(noeud))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
