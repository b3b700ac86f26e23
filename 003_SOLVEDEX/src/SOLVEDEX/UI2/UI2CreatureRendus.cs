/*
 * Counts the visible mesh renderers under a root whose mesh is missing or has no vertices,
 * skipping every subtree listed as excluded; any nonzero count marks the pose as muted.
 */
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2CreatureRendus
    {
        /// <summary>
        /// juges counts only the renderers actually checked: enabled, active in the hierarchy, not
        /// excluded, and either skinned or backed by a MeshFilter. Any other renderer, such as one
        /// without a MeshFilter, is not counted at all. Inactive children are fetched but then
        /// dropped by the activeInHierarchy test.
        /// </summary>
        public static int CompterLesRendusMuets(Transform racine, Transform[] exclus, out int juges)
        {
            juges = 0;
            if (racine == null) return 0;
            int muets = 0;
            var rendus = racine.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rendus.Length; i++)
            {
                var rendu = rendus[i];
                if (rendu == null || !rendu.enabled || !rendu.gameObject.activeInHierarchy) continue;
                if (EstSousUnDeCes(rendu.transform, exclus)) continue;
                Mesh maillage;
                var peau = rendu as SkinnedMeshRenderer;
                if (peau != null)
                {
                    maillage = peau.sharedMesh;
                }
                else
                {
                    var filtre = rendu.GetComponent<MeshFilter>();
                    if (filtre == null) continue;
                    maillage = filtre.sharedMesh;
                }
                juges++;
                if (maillage == null || maillage.vertexCount == 0) muets++;
            }
            return muets;
        }
        public static bool PoseMuette(int muetsDuCorps)
        {
            return muetsDuCorps > 0;
        }
        /// <summary>
        /// Walks from the node itself up through its parents, so a node equal to a root counts as
        /// under it; null roots are skipped.
        /// </summary>
        private static bool EstSousUnDeCes(Transform noeud, Transform[] racines)
        {
            if (noeud == null || racines == null) return false;
            for (int r = 0; r < racines.Length; r++)
            {
                var racine = racines[r];
                if (racine == null) continue;
                for (var tete = noeud; tete != null; tete = tete.parent)
                {
                    if (tete == racine) return true;
                }
            }
            return false;
        }
    }
}
