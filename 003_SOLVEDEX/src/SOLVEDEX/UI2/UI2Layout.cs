using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Reconstruction immédiate des RectTransform de layout,
    /// toujours depuis la racine du groupe.</summary>
    public static class UI2Layout
    {
        // Tampon réutilisable pour GetComponents(Type, List<Component>) :
        // évite d'allouer à chaque sonde de la chaîne de parents.
        private static readonly List<Component> groupesTampon = new List<Component>(4);

        /// <summary>Le RectTransform porte-t-il un groupe de layout actif ?</summary>
        public static bool EstUnGroupeDeLayoutActif(RectTransform rect)
        {
            // An inactive RectTransform is never a layout group, so the climb in RacineDeLayout
            // stops below it.
            if (rect == null || !rect.gameObject.activeInHierarchy) return false;
            // The buffer is shared by every call, so it is emptied before use and no entries from
            // an earlier probe are counted.
            groupesTampon.Clear();
            rect.GetComponents(typeof(ILayoutGroup), groupesTampon);
            for (var i = 0; i < groupesTampon.Count; i++)
            {
                var groupe = groupesTampon[i] as Behaviour;
                if (groupe != null && groupe.isActiveAndEnabled)
                {
                    // The buffer is cleared on both exits so the static list keeps no references
                    // to components between calls.
                    groupesTampon.Clear();
                    return true;
                }
            }
            groupesTampon.Clear();
            return false;
        }

        /// <summary>La racine du groupe de layout : remonte tant qu'un
        /// RectTransform parent porte un groupe de layout actif.</summary>
        public static RectTransform RacineDeLayout(RectTransform rect)
        {
            if (rect == null) return null;
            var racine = rect;
            var parent = racine.parent as RectTransform;
            // Climbs while the parent drives this child's layout. The first parent without an
            // active group ends the walk, and that child is the root.
            while (parent != null && EstUnGroupeDeLayoutActif(parent))
            {
                racine = parent;
                parent = racine.parent as RectTransform;
            }
            return racine;
        }

        /// <summary>Reconstruit depuis la racine du groupe, si elle est active.</summary>
        public static void Rebatir(RectTransform rect)
        {
            var racine = RacineDeLayout(rect);
            // ForceRebuildLayoutImmediate is only called on an active root. An inactive one
            // returns without rebuilding.
            if (racine == null || !racine.gameObject.activeInHierarchy) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(racine);
        }
    }
}
