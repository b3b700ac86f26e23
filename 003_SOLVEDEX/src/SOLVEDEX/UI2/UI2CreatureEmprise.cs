/*
 * Measures how far a 3D model reaches inside a UI rectangle: the left and right edges on the
 * rectangle's local x axis and the top edge on its local y axis. Each skinned renderer is baked
 * into one shared scratch mesh, and every vertex is projected into the rectangle. Plain mesh
 * renderers give only the eight corners of their world-aligned bounds, which can lie outside the
 * mesh itself. The scratch lists and the mesh are static and reused on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2CreatureEmprise
    {
        /// <summary>
        /// Returns false when either argument is null or when no point was measured. In those cases
        /// the outputs keep their extreme starting values. Only enabled renderers on active objects
        /// are measured, and renderer types other than skinned and plain meshes are skipped.
        /// </summary>
        public static bool Mesurer(Transform modele, RectTransform boite, out float gauche, out float droite, out float haut)
        {
            gauche = float.MaxValue;
            droite = float.MinValue;
            haut = float.MinValue;
            if (modele == null || boite == null) return false;
            rendus.Clear();
            modele.GetComponentsInChildren<Renderer>(false, rendus);
            for (int r = 0; r < rendus.Count; r++)
            {
                var rendu = rendus[r];
                if (rendu == null || !rendu.enabled) continue;
                var peau = rendu as SkinnedMeshRenderer;
                if (peau != null)
                {
                    if (peau.sharedMesh == null) continue;
                    if (maillage == null) maillage = new Mesh
                    {
                        name = "UI2EmpriseDeLaVedette",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    peau.BakeMesh(maillage, false);
                    maillage.GetVertices(sommets);
                    // Full matrix because BakeMesh was called without scale, so vertices do not
                    // carry the renderer's scale.
                    var monde = rendu.transform.localToWorldMatrix;
                    for (int s = 0; s < sommets.Count; s++)
                    {
                        var local = boite.InverseTransformPoint(monde.MultiplyPoint3x4(sommets[s]));
                        gauche = Mathf.Min(gauche, local.x);
                        droite = Mathf.Max(droite, local.x);
                        haut = Mathf.Max(haut, local.y);
                    }
                    continue;
                }
                if (rendu is MeshRenderer == false) continue;
                var b = rendu.bounds;
                // Each bit of c picks min or max on one axis, so c from 0 to 7 visits every corner
                // of the box: c = 5 gives max x, min y and max z.
                for (int c = 0; c < 8; c++)
                {
                    var point = new Vector3(
                        (c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y,
                        (c & 4) == 0 ? b.min.z : b.max.z);
                    var local = boite.InverseTransformPoint(point);
                    gauche = Mathf.Min(gauche, local.x);
                    droite = Mathf.Max(droite, local.x);
                    haut = Mathf.Max(haut, local.y);
                }
            }
            rendus.Clear();
            sommets.Clear();
            // If no point was seen, gauche stays at float.MaxValue and droite at float.MinValue,
            // so this is false; a model with zero width also gives false.
            return droite > gauche;
        }
        private static readonly List<Vector3> sommets = new List<Vector3>();
        private static readonly List<Renderer> rendus = new List<Renderer>();
        private static Mesh maillage;
    }
}
