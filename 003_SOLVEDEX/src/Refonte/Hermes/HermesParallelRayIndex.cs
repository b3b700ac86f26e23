/*
 * Speeds up ray casts along one horizontal direction by bucketing triangles into a 32 by 32 grid
 * on the plane crossed by those rays. The grid's axes are the component along droite and the
 * altitude y. Each triangle's bounding box, padded by a small relative margin, is registered in
 * every cell it covers. Triangles spanning more than 8 cells go instead into a shared list that
 * every query tests. A query maps the ray origin to one cell and uses the shared list plus that
 * cell's triangles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Index des rayons parallèles d'une même direction horizontale. Les rayons
    /// choisissent une colonne puis une rangée ; seuls ses triangles sont testés.
    /// </summary>
    public sealed class HermesParallelRayIndex
    {
        /// <summary>
        /// The grid has 32 columns and 32 rows, and a cell's key is rangee*32+colonne, in the range
        /// 0..1023.
        /// </summary>
        private const int Cote = 32;
        /// <summary>
        /// For example, a box covering 3 columns by 3 rows, or 9 cells, goes to the shared list.
        /// </summary>
        private const int CasesParTriangle = 8;
        private readonly UnityEngine.Vector3[] sommets;
        private readonly Vector3 avant;
        private readonly Vector3 droite;
        /// <summary>
        /// Empty cells get no entry, so a lookup on them yields null.
        /// </summary>
        private readonly Dictionary<int, int[]> cellules = new Dictionary<int, int[]>();
        private readonly int[] grandes;
        private readonly float minU;
        private readonly float minY;
        private readonly float pasU;
        private readonly float pasY;

        public HermesParallelRayIndex(UnityEngine.Vector3[] sommets, int[] triangles, UnityEngine.Vector3 avant)
        {
            // avant must be horizontal (|y| at most 1e-6) and non-zero, but it need not have unit
            // length. An empty triangles array is accepted.
            if (sommets == null || sommets.Length == 0 || triangles == null || triangles.Length % 3 != 0 ||
                Mathf.Abs(avant.y) > 0.000001f || avant.sqrMagnitude < 0.000001f)
                throw new ArgumentException("Index de rayons : géométrie ou direction invalide");
            this.sommets = sommets;
            this.avant = avant;
            // droite is perpendicular to avant in the XZ plane: (z,0,-x)·(x,y,z) = 0. As a result,
            // a point moving along ±avant keeps the same (u, y), so one cell holds every triangle
            // a ray can reach. For example, avant (0,0,1) gives droite (1,0,0) and u = x.
            droite = new Vector3(avant.z, 0f, -avant.x);
            // Marge RELATIVE proportionnelle à l'étendue horizontale/verticale.
            float minHorizontal = float.MaxValue;
            float maxHorizontal = float.MinValue;
            float minAltitude = float.MaxValue;
            float maxAltitude = float.MinValue;
            foreach (Vector3 sommet in sommets)
            {
                float u = Vector3.Dot(sommet, droite);
                if (float.IsNaN(u) || float.IsInfinity(u) || float.IsNaN(sommet.y) || float.IsInfinity(sommet.y))
                    throw new ArgumentException("Index de rayons : sommet non fini");
                minHorizontal = Mathf.Min(minHorizontal, u);
                maxHorizontal = Mathf.Max(maxHorizontal, u);
                minAltitude = Mathf.Min(minAltitude, sommet.y);
                maxAltitude = Mathf.Max(maxAltitude, sommet.y);
            }
            // The margin is 1e-6 of the summed extents, with a floor of 1e-5. For example, extents
            // 2 and 3 give 5e-6, which is raised to 1e-5.
            float relative = Mathf.Max(0.00001f,
                (maxHorizontal - minHorizontal + (maxAltitude - minAltitude)) * 0.000001f);
            minU = minHorizontal - relative;
            minY = minAltitude - relative;
            // The padded extent maps onto 32 cells. For example, with extent 2 and margin 1e-5,
            // pasU = 32/2.00002, and the maximum u gives (2.00001)*pasU ≈ 31.9998, which falls in
            // column 31. A flat mesh still divides by 2e-5, not zero.
            pasU = Cote / Mathf.Max(0.00001f, (maxHorizontal - minHorizontal) + relative * 2f);
            pasY = Cote / Mathf.Max(0.00001f, (maxAltitude - minAltitude) + relative * 2f);
            var accumulation = new Dictionary<int, List<int>>();
            var triangles32 = new List<int>();
            for (int t = 0; t < triangles.Length; t += 3)
            {
                // These locals shadow the fields, while Colonne and Rangee keep using the field
                // values.
                float minU = float.MaxValue, maxU = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
                for (int coin = 0; coin < 3; coin++)
                {
                    int index = triangles[t + coin];
                    if (index < 0 || index >= sommets.Length) throw new ArgumentException("Index de triangle hors sommets");
                    Vector3 s = sommets[index];
                    float u = Vector3.Dot(s, droite);
                    minU = Mathf.Min(minU, u); maxU = Mathf.Max(maxU, u);
                    minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
                }
                // Padding by the margin lets a ray grazing a triangle's edge still find it from
                // the neighbouring cell. Clamping keeps every index within 0..31.
                int colonneA = Colonne(minU - relative);
                int colonneB = Colonne(maxU + relative);
                int rangeeA = Rangee(minY - relative);
                int rangeeB = Rangee(maxY + relative);
                if ((colonneB - colonneA + 1) * (rangeeB - rangeeA + 1) > CasesParTriangle)
                {
                    AjouterTriangle(triangles32, triangles, t);
                    continue;
                }
                for (int rangee = rangeeA; rangee <= rangeeB; rangee++)
                    for (int colonne = colonneA; colonne <= colonneB; colonne++)
                    {
                        int cle = rangee * Cote + colonne;
                        List<int> valeurs;
                        if (!accumulation.TryGetValue(cle, out valeurs))
                        {
                            valeurs = new List<int>();
                            accumulation.Add(cle, valeurs);
                        }
                        AjouterTriangle(valeurs, triangles, t);
                    }
            }
            // Both the shared list and the cells hold vertex-index triples copied from triangles,
            // not triangle numbers.
            grandes = triangles32.ToArray();
            foreach (KeyValuePair<int, List<int>> cellule in accumulation)
                cellules.Add(cellule.Key, cellule.Value.ToArray());
        }

        private static void AjouterTriangle(List<int> cible, int[] triangles, int t)
        {
            cible.Add(triangles[t]); cible.Add(triangles[t + 1]); cible.Add(triangles[t + 2]);
        }
        /// <summary>
        /// Coordinates outside the indexed extent are clamped onto edge cells, so a query never
        /// indexes outside the grid.
        /// </summary>
        private int Colonne(float u) { return Mathf.Clamp(Mathf.FloorToInt((u - minU) * pasU), 0, Cote - 1); }
        private int Rangee(float y) { return Mathf.Clamp(Mathf.FloorToInt((y - minY) * pasY), 0, Cote - 1); }
        private int[] Candidats(Vector3 origine)
        {
            int[] valeur;
            return cellules.TryGetValue(Rangee(origine.y) * Cote + Colonne(Vector3.Dot(origine, droite)), out valeur) ? valeur : null;
        }
        public int NombreDeTrianglesCandidats(Vector3 origine)
        {
            int[] candidats = Candidats(origine);
            // A triangle is stored either in the shared list or in cells, never both, and a query
            // reads one cell. Dividing the index count by 3 therefore counts each candidate
            // triangle once.
            return (grandes.Length + (candidats != null ? candidats.Length : 0)) / 3;
        }
        internal void CopierLesTrianglesCandidats(Vector3 origine, List<int> cible)
        {
            // The target is cleared first and then filled with the shared triangles followed by
            // the cell's triangles.
            cible.Clear();
            cible.AddRange(grandes);
            int[] candidats = Candidats(origine);
            if (candidats != null) cible.AddRange(candidats);
        }
        public void AjouterProfondeurs(Vector3 origine, float distance, List<float> profondeurs)
        {
            // Rays travel along -avant. Depths are appended to profondeurs without clearing it,
            // first for the shared list and then for the origin's cell.
            HermesRuntimeCosmeticAssembly.RayMeshAllHitDepths(origine, -avant, distance, sommets, grandes, avant, profondeurs);
            int[] candidats = Candidats(origine);
            if (candidats != null) HermesRuntimeCosmeticAssembly.RayMeshAllHitDepths(origine, -avant, distance, sommets, candidats, avant, profondeurs);
        }
    }
}
