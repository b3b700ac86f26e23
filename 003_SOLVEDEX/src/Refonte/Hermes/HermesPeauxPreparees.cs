using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Refonte.Hermes
{
    /// <summary>
    /// La preparation des peaux de la coque : retirer le mesh d'un rendu a squelette puis le
    /// lui reattribuer.
    /// </summary>
    public static class HermesPeauxPreparees
    {
        /// <summary>
        /// Retire le mesh du rendu puis le reattribue, et relit ses bornes locales. Ne fait
        /// rien pour une peau absente, inactive, sans mesh ou mise a jour hors ecran.
        /// </summary>
        public static bool Preparer(SkinnedMeshRenderer peau)
        {
            // A skin updated while offscreen keeps its own bounds up to date, so it is left
            // untouched, as are disabled or inactive ones.
            if (peau == null
                || !peau.enabled
                || !peau.gameObject.activeInHierarchy
                || peau.updateWhenOffscreen)
            {
                return false;
            }

            Mesh mesh = peau.sharedMesh;
            if (mesh == null)
            {
                return false;
            }

            // Clearing then reassigning the same mesh makes the renderer rebind to it; assigning
            // it once with no clear in between would not count as a change.
            peau.sharedMesh = null;
            peau.sharedMesh = mesh;
            // Reading the bounds forces them to be computed now rather than at first render.
            _ = peau.localBounds;
            return true;
        }

        public static void PreparerSous(Transform racine, List<SkinnedMeshRenderer> tampon)
        {
            if (racine == null)
            {
                return;
            }

            // Active skins only; Preparer would reject the inactive ones anyway.
            racine.GetComponentsInChildren(false, tampon);
            for (int i = 0; i < tampon.Count; i++)
            {
                Preparer(tampon[i]);
            }

            tampon.Clear();
        }

        /// <summary>
        /// Prepare la peau puis la cuit dans le mesh cible.
        /// </summary>
        public static void Cuire(SkinnedMeshRenderer peau, Mesh cible, bool echelle)
        {
            // Preparing first ensures the bake uses a freshly bound mesh.
            Preparer(peau);
            peau.BakeMesh(cible, echelle);
        }
    }
}
