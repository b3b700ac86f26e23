/*
 * Builds the runtime body and gag meshes for a creature compile. It fits the body to a donor
 * envelope, collapses baked-in feet, flattens and lifts the base, and computes smoothed heights
 * for skinning. It also cuts and squashes copies of the body for the slice and squish gags, and
 * moves the donor's hands and feet around the fitted body before checking them against numeric
 * gates. Each async method splits its work through HermesWorkSlices checkpoints, and its
 * synchronous form blocks on it with no agent. SnapshotFabricationPose fills the static pose table
 * that AlignDonorExtremitiesAsync copies and restores, so it has to run first on the same clone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Refonte.Hermes
{
    public static class HermesRuntimeBodyPasses
    {
        /// <summary>GATE smoothing : <see cref="ComputeSmoothedHeights"/> travaille sur une table d'adjacence de
        /// sommets soudés, dont le nombre de liens est borné ici a priori afin de refuser nettement une pathologie de
        /// topologie.</summary>
        public const int PlafondLiensDeLissage = 1_000_000;

        /// <summary>
        /// Lower clamp for the extremity scale in AlignDonorExtremitiesAsync. VerifierRapportDuPied
        /// also uses it as the upper limit of the foot tuck ratio, so changing it moves both
        /// checks.
        /// </summary>
        public const float ExtremityScaleMin = 0.85f;

        /// <summary>
        /// Upper clamp for the extremity scale: however wide the body silhouette is, hands and feet
        /// grow by at most a quarter.
        /// </summary>
        public const float ExtremityScaleMax = 1.25f;

        /// <summary>
        /// Divisor in the extremity scale formula. The scale is the median silhouette width over
        /// the horizontal gap between the hand joints, divided by this ratio, so a body whose
        /// width-to-gap ratio is exactly 1.221 gets a scale of 1.
        /// </summary>
        public const float DonorExtremityWidthRatio = 1.221f;

        /// <summary>
        /// Compared by exact string with Shader.name in PeutRetirerLesTangentes. A shader whose
        /// name differs by even one character keeps the tangents on the mesh.
        /// </summary>
        public static readonly string[] ShadersSansTangente =
        {
            "UU/Refonte/CreatureToonTextured",
            "UU/Refonte/CreatureToon",
            "Toony Colors Pro 2/User/Characters",
        };

        /// <summary>
        /// Local position and rotation per Transform, keyed by reference. SnapshotFabricationPose
        /// fills it; RestoreFabricationPose and AlignDonorExtremitiesAsync read it. It is static
        /// and shared by all callers, so a second snapshot replaces the first, and transforms of a
        /// clone that was never snapshotted find no entry and are left alone.
        /// </summary>
        private static readonly Dictionary<Transform, (Vector3, Quaternion)> FabricationPose =
            new Dictionary<Transform, (Vector3, Quaternion)>();

        /// <summary>
        /// Gate run on each foot after the extremities are baked. The ratio is the foot's baked
        /// radius from the core centre over the mean of the two mirrored body silhouette radii at
        /// its azimuth, as computed in AlignDonorExtremitiesAsync.
        /// </summary>
        public static void VerifierRapportDuPied(string pied, float rapport, string slugImportJuge = null)
        {
            // Returns for any ratio from 0.35 to ExtremityScaleMin inclusive: 0.6 passes, while
            // 0.3 and 0.9 throw. A NaN ratio fails both comparisons and so also returns without
            // throwing.
            if (!(rapport < 0.35f) && !(rapport > ExtremityScaleMin))
                return;
            throw new InvalidOperationException(
                $"GATE pied {pied} : rapport rentré {F(rapport)} hors [0.35;0.85] — compilation refusée.");
        }

        /// <summary>
        /// Blocking form of BuildFittedBodyAsync with no agent and no measurer. The returned mesh
        /// belongs to the caller, and the metrics come back through the out parameter.
        /// </summary>
        public static Mesh BuildFittedBody(
            HermesRuntimeCompilerCore.SourceMesh source,
            Bounds donorBounds,
            string slug,
            Action<string> report,
            out HermesRuntimeCompilerCore.FitMetrics metrics)
        {
            var resultat = BuildFittedBodyAsync(source, donorBounds, slug, report, null, null)
                .GetAwaiter()
                .GetResult();
            metrics = resultat.metrics;
            return resultat.mesh;
        }

        /// <summary>
        /// Runs the core fit with a callback that collapses baked feet. It then flattens the fitted
        /// mesh at the donor's ankle plane, lifts it by that same height, stores smoothed outline
        /// normals in UV channel 2, clears the collapsed feet's triangles and outline normals, and
        /// records the final bounds in the metrics. The set of collapsed indices is captured by the
        /// callback and used afterwards, so those indices must still address the mesh the core
        /// returns.
        /// </summary>
        public static async Task<FittedBodyResult> BuildFittedBodyAsync(
            HermesRuntimeCompilerCore.SourceMesh source,
            Bounds donorBounds,
            string slug,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            HashSet<int> sommetsEcrases = null;
            // Two lambdas go to the core. The first supplies protrusion candidates for the fit.
            // The second runs on the fitted mesh with the core's p05 and p95 heights and may
            // rewrite its vertices and UVs.
            var resultatFit = await HermesRuntimeCompilerCore.BuildFittedMeshAsync(
                source,
                donorBounds,
                $"{slug}_B_Body",
                (root, origin, axis, angularHeight) => HermesSecondaryChains
                    .ComputeProtrusionCandidates(root, origin, axis, angularHeight),
                async (mesh, p05, p95) =>
                {
                    // The callback gets its own slice helper. The arrays read from the mesh below
                    // are copies, so RemoveBakedFeet edits them freely, and they reach the mesh
                    // again only through the assignments after it.
                    var tranchesEnvelope = new HermesWorkSlices(agent, mesurer);
                    var sommets = mesh.vertices;
                    var triangles = mesh.triangles;
                    var uvs = mesh.uv;
                    var matrice = source.meshToRoot;
                    // A null result means no lobe was collapsed. The arrays are then not written
                    // back, sommetsEcrases stays null, and the later outline cleanup is skipped.
                    sommetsEcrases = await tranchesEnvelope.Calculer(
                        "fit-pieds-cuits",
                        () => RemoveBakedFeet(
                            sommets, triangles, uvs, matrice, p05, p95, report));
                    if (sommetsEcrases is not null)
                    {
                        mesh.vertices = sommets;
                        // UVs are written back only when their count matches the vertices. That is
                        // the same condition under which RemoveBakedFeet edits them.
                        if (uvs != null && uvs.Length == sommets.Length)
                            mesh.uv = uvs;
                    }
                    tranchesEnvelope.Finir("fit-pieds-affectation");
                },
                report,
                agent,
                mesurer);
            // The mesh and metrics come from the core. The fit's slice state is separate from the
            // tranches created at the start of this method.
            var mesh3 = resultatFit.mesh;
            var metrics = resultatFit.metrics;
            tranches.Repartir();

            // From here on this method owns the fitted mesh. Any exception destroys it before
            // rethrowing, so a caller never receives a half-processed mesh.
            try
            {
                await tranches.Point("fit-noyau", true);
                // FOOTLESS : le corps se termine au plan des chevilles du donneur.
                FlattenBaseToAnklePlane(mesh3, donorBounds.min.y, report);

                // Le corps est relevé de la hauteur de cheville du donneur : espace jambes/pieds sous le volume.
                var raw = mesh3.vertices;
                // The lift equals the plane the base was just flattened to, so the base ends at
                // twice donorBounds.min.y. With min.y = 0.3 the base is flattened to 0.3 and then
                // raised to 0.6. A negative min.y lowers the body instead.
                float lift = donorBounds.min.y;
                for (int k = 0; k < raw.Length; k++)
                    raw[k].y += lift;
                mesh3.vertices = raw;
                report($"- Réserve footless : corps relevé de {F(lift)} u (base au double de la cheville donneur) — espace jambes/pieds sous le volume.");
                await tranches.Point("fit-sol", true);

                // Normales de contour lissées, rangées dans le canal UV2.
                var verticesContour = mesh3.vertices;
                var meshNormals = mesh3.normals;
                // Outline normals are computed from copies of the lifted vertices and the current
                // normals. A null result leaves UV channel 2 unset, and SuppressCollapsedOutline
                // then finds no channel of matching size to clear.
                var outline = await tranches.Calculer(
                    "fit-normales",
                    () => CreatureOutlineSmoothNormals.Calculer(verticesContour, meshNormals));
                if (outline is not null) mesh3.SetUVs(2, outline);
                await tranches.Point("fit-normales", true);
                // Pieds cuits écrasés : leurs triangles sont retirés et leur contour annulé.
                if (sommetsEcrases is not null && sommetsEcrases.Count > 0)
                    SuppressCollapsedOutline(mesh3, sommetsEcrases, report);
                // Bounds are recomputed after the lift and the triangle removal, so outputBounds
                // describes the final mesh rather than the fitted one.
                mesh3.RecalculateBounds();
                metrics.outputBounds = mesh3.bounds;
                tranches.Finir("fit-finition");
                return new FittedBodyResult { mesh = mesh3, metrics = metrics };
            }
            catch
            {
                // Only the mesh created by the fit is destroyed here. The exception still reaches
                // the caller unchanged.
                UnityEngine.Object.DestroyImmediate(mesh3);
                throw;
            }
        }

        /// <summary>FOOTLESS : tout sommet sous le plan des chevilles du donneur est écrasé à ce plan. Au-delà de
        /// 12 % de sommets concernés, le fit est jugé anormal et la compilation est refusée.</summary>
        private static void FlattenBaseToAnklePlane(Mesh mesh, float ankleY, Action<string> report)
        {
            // Vertices below the plane are counted first, so the 12 % gate runs before anything
            // changes. With 1000 vertices, up to 120 may be flattened; 121 throws and leaves the
            // mesh untouched.
            var vertices = mesh.vertices;
            int bas = 0;
            for (int k = 0; k < vertices.Length; k++)
                if (vertices[k].y < ankleY)
                    bas++;
            if (bas == 0)
            {
                report($"- Base footless : aucun sommet sous le plan de cheville donneur (y={F(ankleY)}) — corps déjà conforme.");
                return;
            }
            if (bas > vertices.Length * 0.12f)
                throw new InvalidOperationException(
                    $"Base footless : {bas}/{vertices.Length} sommets sous le plan de cheville (y={F(ankleY)}) — anomalie de fit, compilation refusée.");
            // Only y is replaced, so the flattened base keeps its outline seen from above.
            for (int k = 0; k < vertices.Length; k++)
                if (vertices[k].y < ankleY)
                    vertices[k] = new Vector3(vertices[k].x, ankleY, vertices[k].z);
            mesh.vertices = vertices;
            report(
                $"- Base footless : {bas} sommet(s) écrasé(s) au plan de cheville donneur y={F(ankleY)} — les pieds canoniques redeviennent le seul contact au sol.");
        }

        /// <summary>Écrase au centre de leur anneau d'attache les lobes de pieds cuits posés au sol : composantes
        /// basses disjointes, ni trop hautes ni trop étendues, rattachées au reste du corps.</summary>
        private static HashSet<int> RemoveBakedFeet(
            Vector3[] vertices,
            int[] triangles,
            Vector2[] uvs,
            Matrix4x4 meshToAsset,
            float p05,
            float p95,
            Action<string> report)
        {
            // Works in asset space given by meshToAsset. It welds coincident vertices, links
            // welded vertices along triangle edges, and sweeps a candidate ankle plane upward to
            // find the highest step that still shows at least two separate ground lobes. It then
            // groups the welded vertices under that plane by component and collapses each
            // plausible foot lobe onto the mean of its neighbours above the plane. Vertices and
            // UVs are edited in place; the result holds the moved original indices, or null when
            // none moved.
            int n = vertices.Length;
            if (n == 0 || triangles == null || triangles.Length == 0)
            {
                report("- Pieds cuits : mesh sans triangles — retrait ignoré.");
                return null;
            }
            // Reference height from the p95 and p05 values. The weld tolerance, ground band, sweep
            // range and lobe guards below are all fractions of it.
            float hauteur = p95 - p05;
            // One pass converts every vertex to asset space and keeps the lowest y and the
            // horizontal box. lo and hi hold x in their x and z in their y.
            var asset = new Vector3[n];
            float minY = float.MaxValue;
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < n; i++)
            {
                asset[i] = meshToAsset.MultiplyPoint3x4(vertices[i]);
                minY = Mathf.Min(minY, asset[i].y);
                lo.x = Mathf.Min(lo.x, asset[i].x);
                lo.y = Mathf.Min(lo.y, asset[i].z);
                hi.x = Mathf.Max(hi.x, asset[i].x);
                hi.y = Mathf.Max(hi.y, asset[i].z);
            }
            // Étendue horizontale du corps, référence des garde-fous.
            float soudureExtension = Mathf.Max(hi.x - lo.x, hi.y - lo.y);
            // Weld table from grid cell to welded index. represente stores the first original
            // vertex of each welded index, and correspondanceSoudee maps every original vertex to
            // its welded index.
            var dedup = new Dictionary<Vector3Int, int>(n);
            var correspondanceSoudee = new int[n];
            var represente = new List<int>(n / 2);
            // Weld step is 1e-4 of the height, at least 1e-6. With a height of 2, positions that
            // round to the same 0.0002-unit cell share one welded index, so vertices duplicated at
            // one position count once and connectivity crosses those splits.
            float tolerance = Mathf.Max(1e-6f, hauteur * 1e-4f);
            for (int i = 0; i < n; i++)
            {
                var clef = new Vector3Int(
                    Mathf.RoundToInt(asset[i].x / tolerance),
                    Mathf.RoundToInt(asset[i].y / tolerance),
                    Mathf.RoundToInt(asset[i].z / tolerance));
                if (!dedup.TryGetValue(clef, out int r))
                {
                    r = represente.Count;
                    dedup.Add(clef, r);
                    represente.Add(i);
                }
                correspondanceSoudee[i] = r;
            }
            int weldCount = represente.Count;
            // Adjacency per welded vertex. An edge is added once for each triangle holding it, so
            // an edge shared by two triangles appears twice. Edges whose two ends weld together
            // are skipped.
            var adjacency = new List<int>[weldCount];
            for (int k = 0; k < weldCount; k++)
                adjacency[k] = new List<int>(6);
            for (int corner = 0; corner < triangles.Length; corner += 3)
            {
                int a = correspondanceSoudee[triangles[corner]];
                int b = correspondanceSoudee[triangles[corner + 1]];
                int c = correspondanceSoudee[triangles[corner + 2]];
                if (a != b) { adjacency[a].Add(b); adjacency[b].Add(a); }
                if (b != c) { adjacency[b].Add(c); adjacency[c].Add(b); }
                if (c != a) { adjacency[c].Add(a); adjacency[a].Add(c); }
            }
            // Height of each welded vertex, taken from its first original vertex in asset space.
            var weldY = new float[weldCount];
            for (int k = 0; k < weldCount; k++)
                weldY[k] = asset[represente[k]].y;
            // Balayage du plan de cheville : on garde le dernier pas qui donne au moins deux lobes au sol.
            float eau = minY + 0.02f * hauteur;
            // The ground band is minY plus 2 % of the height, 0.04 for a height of 2. The plane hc
            // climbs from 2/46 to 46/46 of a quarter of the height, about 0.022 to 0.5 above minY
            // for a height of 2. The loop keeps the highest step of the first run with two or more
            // lobes and stops at the first step that falls below two after that run began.
            int etage = -1;
            int[] parent = null;
            for (int pas = 2; pas <= 46; pas++)
            {
                float hc = minY + 0.25f * hauteur * pas / 46f;
                int lobes = CountGroundLobes(
                    adjacency, weldY, represente, asset, hc, eau, soudureExtension, out int[] candidatParent);
                // The union-find array of an accepted step is kept because it encodes that step's
                // components. It is only meaningful for welded vertices below that step's plane.
                if (lobes >= 2)
                {
                    etage = pas;
                    parent = candidatParent;
                }
                else if (etage >= 0)
                    break;
            }
            if (etage < 0 || parent == null)
            {
                report("- Pieds cuits : pas de paire de lobes au sol disjoints — retrait ignoré (corps sans pieds cuits ?).");
                return null;
            }
            // Rebuilt from the same formula as the kept step, so ankleY equals the plane whose
            // parent array was stored.
            float ankleY = minY + 0.25f * hauteur * etage / 46f;
            var enfants = new Dictionary<int, List<int>>();
            for (int k = 0; k < weldCount; k++)
            {
                if (weldY[k] >= ankleY) continue; // seul le dessous du plan de cheville est regroupé
                // Every vertex reaching this line is below ankleY and therefore inside a set.
                // FindRoot also halves paths in the stored array as it walks.
                int racine = FindRoot(parent, k);
                if (!enfants.TryGetValue(racine, out var liste))
                {
                    liste = new List<int>();
                    enfants.Add(racine, liste);
                }
                liste.Add(k);
            }

            // Inverse matrix that brings the collapse target from asset space back to the mesh
            // space of the vertex array.
            var assetToMesh = meshToAsset.inverse;
            int composantesRetirees = 0;
            int sommetsRetires = 0;
            // Original indices moved by any lobe. The caller uses them to drop triangles and clear
            // outline normals.
            var effondres = new HashSet<int>();
            // Components under the plane that never reach the ground band are skipped. Each
            // remaining one must pass the size guards and have an attachment ring before it is
            // collapsed.
            foreach (var composante in enfants.Values)
            {
                bool sousPlanCheville = false;
                float cibleMin = float.MaxValue;
                float cibleMax = float.MinValue;
                var cibleLo = new Vector2(float.MaxValue, float.MaxValue);
                var cibleHi = new Vector2(float.MinValue, float.MinValue);
                for (int k = 0; k < composante.Count; k++)
                {
                    Vector3 p = asset[represente[composante[k]]];
                    sousPlanCheville |= p.y < eau;
                    cibleMin = Mathf.Min(cibleMin, p.y);
                    cibleMax = Mathf.Max(cibleMax, p.y);
                    cibleLo.x = Mathf.Min(cibleLo.x, p.x);
                    cibleLo.y = Mathf.Min(cibleLo.y, p.z);
                    cibleHi.x = Mathf.Max(cibleHi.x, p.x);
                    cibleHi.y = Mathf.Max(cibleHi.y, p.z);
                }
                if (!sousPlanCheville) continue;
                // Garde-fous : un lobe trop haut ou trop étendu n'est pas un pied cuit.
                float hauteurLobe = cibleMax - cibleMin;
                // Guards against collapsing a leg or the body's base. With a height of 2 and a
                // body extent of 1.5, a lobe taller than 0.4, or wider than 0.6 along x or z, is
                // left intact.
                float etendueLobe = Mathf.Max(cibleHi.x - cibleLo.x, cibleHi.y - cibleLo.y);
                if (hauteurLobe > 0.2f * hauteur || etendueLobe > 0.4f * soudureExtension)
                {
                    report($"- Pieds cuits : lobe au sol ATYPIQUE laissé intact (hauteur {F(hauteurLobe / hauteur)}×H, étendue {F(etendueLobe / soudureExtension)}×corps).");
                    continue;
                }
                // Anneau d'attache : voisins au-dessus du plan de cheville, hors du lobe.
                Vector3 attache = Vector3.zero;
                // The ring mean adds a neighbour once per adjacency entry, so a neighbour sharing
                // several edges with the lobe weighs more. The UV of the first ring neighbour
                // found is given to every collapsed vertex.
                int nAttache = 0;
                int ankleRepresente = -1;
                // Membership is tested on welded indices, which is what both the adjacency and
                // correspondanceSoudee use.
                var membres = new HashSet<int>(composante);
                for (int k = 0; k < composante.Count; k++)
                {
                    foreach (int voisin in adjacency[composante[k]])
                    {
                        if (weldY[voisin] >= ankleY && !membres.Contains(voisin))
                        {
                            attache += asset[represente[voisin]];
                            nAttache++;
                            if (ankleRepresente < 0)
                                ankleRepresente = represente[voisin];
                        }
                    }
                }
                // A lobe with no neighbour above the plane is a separate island with no target
                // point, so it stays as it is.
                if (nAttache == 0)
                {
                    report("- Pieds cuits : lobe au sol SANS anneau d'attache (île flottante) laissé intact.");
                    continue;
                }
                // Example: ring points (0, 1, 0) and (0, 1, 0.2) average to (0, 1, 0.1) in asset
                // space, which is then mapped back into mesh space.
                Vector3 cible = assetToMesh.MultiplyPoint3x4(attache / nAttache);
                Vector2 uvCible = uvs != null && uvs.Length == n && ankleRepresente >= 0
                    ? uvs[ankleRepresente]
                    : Vector2.zero;
                // Scans every original vertex and moves those whose welded index is in the lobe,
                // so all duplicates of a lobe vertex land on the same point.
                for (int k = 0; k < n; k++)
                {
                    if (!membres.Contains(correspondanceSoudee[k]))
                        continue;
                    vertices[k] = cible;
                    if (uvs != null && uvs.Length == n)
                        uvs[k] = uvCible;
                    effondres.Add(k);
                    sommetsRetires++;
                }
                composantesRetirees++;
            }
            // Null here too, as in the early exits, so the caller writes nothing back and the
            // fitted mesh stays unchanged.
            if (composantesRetirees == 0)
            {
                report($"- Pieds cuits : lobes détectés mais aucun écrasé (garde-fous) — voir lignes ci-dessus.");
                return null;
            }
            report($"- Pieds cuits : {composantesRetirees} lobe(s) au sol écrasé(s) ({sommetsRetires} sommets) au plan de cheville y={F((ankleY - minY) / hauteur)}×H — pieds prefab du donneur seuls visibles.");
            return effondres;
        }

        /// <summary>Retire les triangles dont les trois sommets sont écrasés et annule les normales de contour
        /// (canal UV2) des sommets écrasés.</summary>
        private static void SuppressCollapsedOutline(Mesh mesh, HashSet<int> collapsed, Action<string> report)
        {
            // Only triangles whose three corners were all collapsed are dropped. Triangles with
            // one or two collapsed corners stay, stretched toward the collapse point. The triangle
            // array is reassigned only if at least one triangle was dropped.
            var tris = mesh.triangles;
            var gardes = new List<int>(tris.Length);
            int retires = 0; // triangles entièrement écrasés, supprimés du mesh
            for (int k = 0; k < tris.Length; k += 3)
            {
                if (collapsed.Contains(tris[k]) && collapsed.Contains(tris[k + 1]) && collapsed.Contains(tris[k + 2]))
                {
                    retires++;
                    continue;
                }
                gardes.Add(tris[k]);
                gardes.Add(tris[k + 1]);
                gardes.Add(tris[k + 2]);
            }
            if (retires > 0) mesh.triangles = gardes.ToArray();
            var normals = new List<Vector3>();
            // Outline normals are stored in UV channel 2 as Vector3. They are zeroed only when
            // that channel has one entry per vertex; otherwise the channel is not rewritten and
            // the reported count stays 0.
            mesh.GetUVs(2, normals);
            int neutralises = 0;
            if (normals.Count == mesh.vertexCount)
            {
                foreach (int v in collapsed)
                {
                    if (v >= normals.Count) continue;
                    normals[v] = Vector3.zero;
                    neutralises++;
                }
                mesh.SetUVs(2, normals);
            }
            report(
                $"- Contour pieds écrasés : {retires} triangle(s) retiré(s), {neutralises} normale(s) de contour annulée(s).");
        }

        /// <summary>Nombre de composantes connexes sous hc qui touchent la bande du sol ; 0 si l'une d'elles
        /// dépasse la moitié de l'étendue horizontale du corps.</summary>
        private static int CountGroundLobes(
            List<int>[] adjacency,
            float[] weldY,
            List<int> weldRepresentative,
            Vector3[] root,
            float hc,
            float groundBand,
            float bodyHorizontalExtent,
            out int[] parent)
        {
            // Union-find over welded vertices. Those below hc start as their own roots; those at
            // or above hc get -1 and stay outside every set. Neighbours that are both below hc are
            // joined. Then only components with a vertex in the ground band are kept, each with an
            // x/z box grown over all its members. A single component wider or deeper than half the
            // body extent makes the whole step return 0, which the sweep treats as no lobes.
            int n = weldY.Length;
            parent = new int[n];
            for (int k = 0; k < n; k++)
                parent[k] = weldY[k] < hc ? k : -1;
            for (int k = 0; k < n; k++)
                if (parent[k] >= 0)
                    foreach (int voisin in adjacency[k])
                        if (parent[voisin] >= 0)
                            Union(parent, k, voisin);
            var bboxSol = new Dictionary<int, Vector4>(); // xmin, xmax, zmin, zmax
            for (int k = 0; k < n; k++)
            {
                // The ground test uses raw height. At the lowest sweep step hc is about 1.1 % of
                // the height above minY, under the 2 % band, so the ground set is then just the
                // vertices below hc.
                if (parent[k] < 0 || weldY[k] >= groundBand) continue;
                int racine = FindRoot(parent, k);
                if (!bboxSol.ContainsKey(racine))
                    bboxSol.Add(racine, new Vector4(float.MaxValue, float.MinValue, float.MaxValue, float.MinValue));
            }
            // With no ground component the count is 0. The parent array is still returned through
            // the out parameter.
            if (bboxSol.Count == 0) return 0;
            var racinesSol = new List<int>(bboxSol.Keys);
            // Second pass over all members below hc, not only the ground ones, so a lobe's box
            // covers its full extent up to the plane.
            for (int k = 0; k < n; k++)
            {
                if (parent[k] < 0) continue;
                int racine = FindRoot(parent, k);
                if (!bboxSol.TryGetValue(racine, out Vector4 b)) continue;
                Vector3 p = root[weldRepresentative[k]];
                b.x = Mathf.Min(b.x, p.x);
                b.y = Mathf.Max(b.y, p.x);
                b.z = Mathf.Min(b.z, p.z);
                b.w = Mathf.Max(b.w, p.z);
                bboxSol[racine] = b;
            }
            for (int k = 0; k < racinesSol.Count; k++)
            {
                Vector4 b = bboxSol[racinesSol[k]];
                if (Mathf.Max(b.y - b.x, b.w - b.z) > 0.5f * bodyHorizontalExtent) return 0; // étalé
            }
            // The count is the number of ground components, which the sweep compares with 2.
            return bboxSol.Count;
        }

        /// <summary>Racine union-find avec compression de chemin par moitié.</summary>
        private static int FindRoot(int[] parent, int v)
        {
            // Each step points v at its grandparent before moving up, which shortens later
            // searches. v must have a non-negative entry; every caller passes only such vertices.
            while (parent[v] != v)
            {
                parent[v] = parent[parent[v]];
                v = parent[v];
            }
            return v;
        }

        /// <summary>
        /// Hangs B's root under A's root with no rank or size rule. Joining two vertices already in
        /// one set changes nothing.
        /// </summary>
        private static void Union(int[] parent, int a, int b)
        {
            int racineA = FindRoot(parent, a);
            int racineB = FindRoot(parent, b);
            if (racineA != racineB)
                parent[racineB] = racineA;
        }

        /// <summary>
        /// Blocking form that builds its own slice helper with no agent and no measurer.
        /// </summary>
        private static void ApplyMeshTransform(Mesh mesh, Matrix4x4 matrix)
        {
            ApplyMeshTransformAsync(mesh, matrix, new HermesWorkSlices(null, null))
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>Version morcelée d'une transformation de mesh : sommets, normales et tangentes.</summary>
        private static async Task ApplyMeshTransformAsync(
            Mesh mesh,
            Matrix4x4 matrix,
            HermesWorkSlices tranches)
        {
            // Vertices move by the full affine matrix. Normals use its inverse-transpose, which
            // keeps them perpendicular under non-uniform scale, and are renormalised. Tangents use
            // the plain matrix with their w sign kept. Each array is copied out, transformed in a
            // slice and written back, with a checkpoint after the write.
            var vertices = mesh.vertices;
            await tranches.Calculer(
                "transformation-sommets",
                () =>
                {
                    for (int i = 0; i < vertices.Length; i++)
                        vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
                });
            mesh.vertices = vertices;
            await tranches.Point("transformation-pose-sommets", true);

            var normals = mesh.normals;
            if (normals is not null && normals.Length == vertices.Length)
            {
                var normalMatrix = matrix.inverse.transpose;
                await tranches.Calculer(
                    "transformation-normales",
                    () =>
                    {
                        for (int i = 0; i < normals.Length; i++)
                            normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                    });
                mesh.normals = normals;
            }
            else
            {
                // Missing or mismatched normals are rebuilt from the vertices that were already
                // transformed, instead of being transformed.
                mesh.RecalculateNormals();
            }
            // Tangents are read before the checkpoint. The null and length test below decides
            // whether they are transformed, so a mesh without tangents stays without them.
            var tangents = mesh.tangents;
            await tranches.Point("transformation-pose-normales", true);

            if (tangents is not null && tangents.Length == vertices.Length)
            {
                await tranches.Calculer(
                    "transformation-tangentes",
                    () =>
                    {
                        for (int i = 0; i < tangents.Length; i++)
                        {
                            var tangent =
                                matrix.MultiplyVector(new Vector3(
                                    tangents[i].x,
                                    tangents[i].y,
                                    tangents[i].z)).normalized;
                            tangents[i] = new Vector4(
                                tangent.x,
                                tangent.y,
                                tangent.z,
                                tangents[i].w);
                        }
                    });
                mesh.tangents = tangents;
            }
            // Bounds follow the moved vertices. The slice and squish builders assign the mesh
            // right after this call.
            mesh.RecalculateBounds();
        }

        /// <summary>Ajoute un lien de voisinage s'il est nouveau. Le plafond porte sur le nombre de liens déjà
        /// acceptés, pas sur le nombre de sommets.</summary>
        private static void AjouterLienBorne(
            HashSet<int> voisins,
            int voisin,
            ref int liens)
        {
            // The duplicate test runs before the cap, so re-adding an existing link never throws
            // and never counts. Links are one-directional: a pair added both ways costs two, so
            // the cap allows 500 000 such pairs.
            if (voisins.Contains(voisin))
                return;
            if (liens >= PlafondLiensDeLissage)
                throw new InvalidOperationException("skin-voisinage-trop-dense");
            voisins.Add(voisin);
            liens++;
        }

        /// <summary>Hauteurs lissées par sommet : soudure des doublons, voisinage topologique et spatial, quatre
        /// passes de moyenne.</summary>
        private static float[] ComputeSmoothedHeights(Vector3[] vertices, int[] tris, Bounds meshBounds)
        {
            // Returns one height per original vertex. All vertices that weld together share a
            // smoothed value, which is their y averaged with topological and nearby neighbours.
            // The cap in AjouterLienBorne covers both kinds of links together, and exceeding it
            // throws out of the whole skinning step.
            int n = vertices.Length;

            var weld = new System.Collections.Generic.Dictionary<Vector3Int, int>();
            var canonical = new int[n];
            var reps = new System.Collections.Generic.List<int>();
            for (int i = 0; i < n; i++)
            {
                // 0,0002 u granularity welds exact coplanar duplicates without making
                // neighbouring vertices share a canonical height.
                var key = new Vector3Int(
                    Mathf.RoundToInt(vertices[i].x * 5000f),
                    Mathf.RoundToInt(vertices[i].y * 5000f),
                    Mathf.RoundToInt(vertices[i].z * 5000f));
                if (!weld.TryGetValue(key, out var r)) { r = reps.Count; weld[key] = r; reps.Add(i); }
                canonical[i] = r;
            }
            // Each welded vertex gets a set of neighbours, and the link counter is shared by every
            // AjouterLienBorne call below.
            int wn = reps.Count;
            var adj = new System.Collections.Generic.HashSet<int>[wn];
            int liens = 0;
            for (int k = 0; k < wn; k++) adj[k] = new System.Collections.Generic.HashSet<int>();
            // Topological edges of every triangle.
            for (int corner = 0; corner < tris.Length; corner += 3)
            {
                // When two corners of a triangle share a welded index, the vertex is linked to
                // itself, and its own height then also enters the neighbour mean.
                int a = canonical[tris[corner]], b = canonical[tris[corner + 1]], c = canonical[tris[corner + 2]];
                AjouterLienBorne(adj[a], b, ref liens);
                AjouterLienBorne(adj[a], c, ref liens);
                AjouterLienBorne(adj[b], a, ref liens);
                AjouterLienBorne(adj[b], c, ref liens);
                AjouterLienBorne(adj[c], a, ref liens);
                AjouterLienBorne(adj[c], b, ref liens);
            }
            // Spatial edges: vertices closer than 1.5% of the body height are linked.
            float eps = Mathf.Max(meshBounds.size.y, 0.01f) * 0.015f;
            // With a mesh height of 2, eps is 0.03; the 0.01 floor keeps it at 0.00015 for a flat
            // mesh. Cells are eps wide, so every point within eps of a vertex lies in the 27 cells
            // around that vertex's own cell.
            float cell = eps;
            var grid2 = new System.Collections.Generic.Dictionary<Vector3Int, System.Collections.Generic.List<int>>();
            for (int w = 0; w < wn; w++)
            {
                var p = vertices[reps[w]];
                var c = new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
                if (!grid2.TryGetValue(c, out var list)) { list = new System.Collections.Generic.List<int>(); grid2[c] = list; }
                list.Add(w);
            }
            float eps2 = eps * eps;
            // Each close pair is found from both sides. The HashSet check in AjouterLienBorne
            // keeps one link in each direction.
            for (int w = 0; w < wn; w++)
            {
                var p = vertices[reps[w]];
                var c = new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (grid2.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out var list))
                        foreach (var other in list)
                           if (other != w && (vertices[reps[other]] - p).sqrMagnitude <= eps2) { AjouterLienBorne(adj[w], other, ref liens); AjouterLienBorne(adj[other], w, ref liens); }
            }
            // Four averaging passes: 0.4 of the own height, 0.6 of the neighbours' mean.
            var lissee = new float[wn];
            // Smoothing starts from the welded vertices' raw heights.
            for (int k = 0; k < wn; k++)
                lissee[k] = vertices[reps[k]].y;
            var passe = new float[wn];
            // Each pass reads only the previous pass's values, then the two buffers swap, so after
            // four rounds lissee holds the latest values. Example: a vertex at 1.0 whose
            // neighbours stay at 0 goes to 0.4 after one pass and 0.16 after two.
            for (int round = 0; round < 4; round++)
            {
                for (int k = 0; k < wn; k++)
                {
                    // Vertices with no link keep their own height in every pass.
                    if (adj[k].Count == 0) { passe[k] = lissee[k]; continue; }
                    float sum = 0f;
                    foreach (var voisin in adj[k]) sum += lissee[voisin];
                    passe[k] = 0.4f * lissee[k] + 0.6f * (sum / adj[k].Count);
                }
                (lissee, passe) = (passe, lissee);
            }

            // Duplicates map back through canonical, so vertices split at one position end with
            // identical heights.
            var heights = new float[n];
            for (int i = 0; i < n; i++) heights[i] = lissee[canonical[i]];

            return heights;
        }

        /// <summary>
        /// Blocking form of ApplyCanonicalSkinAsync with no agent and no measurer.
        /// </summary>
        public static void ApplyCanonicalSkin(
            Mesh mesh,
            SkinnedMeshRenderer renderer,
            Transform[] joints,
            Action<string> report)
        {
            ApplyCanonicalSkinAsync(mesh, renderer, joints, report, null, null)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>Hauteurs lissées calculées en tranche, puis affectation du skin par le cœur du compilateur.</summary>
        public static async Task ApplyCanonicalSkinAsync(
            Mesh mesh,
            SkinnedMeshRenderer renderer,
            Transform[] joints,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            // The heights are computed in a slice from copies of vertices, triangles and bounds.
            // They are then handed to the core's skin assignment, which receives the same agent
            // and measurer.
            var tranches = new HermesWorkSlices(agent, mesurer);
            var vertices = mesh.vertices;
            var triangles = mesh.triangles;
            var bounds = mesh.bounds;
            float[] smoothedHeights = await tranches.Calculer(
                "skin-hauteurs",
                () => ComputeSmoothedHeights(vertices, triangles, bounds));
            await tranches.Point("skin-hauteurs", true);
            await HermesRuntimeCompilerCore.ApplyCanonicalSkinAsync(
                mesh,
                renderer,
                joints,
                smoothedHeights,
                report,
                agent,
                mesurer);
            tranches.Repartir();
            tranches.Finir("skin-affectation");
        }

        /// <summary>
        /// Objects produced by BuildSliceGagsAsync. The two meshes and the cap material are new
        /// objects that the caller owns once they are returned.
        /// </summary>
        public sealed class SliceResult
        {
            public SkinnedMeshRenderer bottomRenderer;
            public Renderer topRenderer;
            public Mesh bottomMesh;
            public Mesh topMesh;
            public Material capMaterial;
        }

        /// <summary>
        /// Fitted mesh and its metrics returned by BuildFittedBodyAsync. The mesh is the caller's
        /// to keep or destroy.
        /// </summary>
        public sealed class FittedBodyResult
        {
            public Mesh mesh;
            public HermesRuntimeCompilerCore.FitMetrics metrics;
        }

        /// <summary>
        /// Blocking form of BuildSliceGagsAsync with no agent and no measurer.
        /// </summary>
        public static SliceResult BuildSliceGags(
            GameObject clone,
            SkinnedMeshRenderer bodyRenderer,
            Transform[] joints,
            Material bodyMaterial,
            string slug,
            Action<string> report)
        {
            return BuildSliceGagsAsync(
                    clone, bodyRenderer, joints, bodyMaterial, slug, report, null, null)
                .GetAwaiter()
                .GetResult();
        }

        public static async Task<SliceResult> BuildSliceGagsAsync(
            GameObject clone,
            SkinnedMeshRenderer bodyRenderer,
            Transform[] joints,
            Material bodyMaterial,
            string slug,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            Mesh topMesh = null;
            Mesh bottomMesh = null;
            Material capMaterial = null;
            // rendu becomes true just before the result is built. The finally block destroys both
            // halves and the cap material on every other exit, including each thrown check below.
            bool rendu = false;
            try
            {
                // The body's shared mesh is cut into two new meshes. Index 0 is used as the top
                // half and index 1 as the bottom half.
                var moities = await CreatureSliceBaker.DecouperSansCacheAsync(
                    bodyRenderer.sharedMesh,
                    agent,
                    mesurer);
                topMesh = moities[0];
                bottomMesh = moities[1];
                tranches.Repartir();
                if (topMesh == null || bottomMesh == null)
                    throw new InvalidOperationException("Découpe sans deux moitiés.");
                topMesh.name = slug + "_B_SliceTop";
                bottomMesh.name = slug + "_B_SliceBottom";
                // The cap material is a new copy of the baker's shared one, so renaming or editing
                // it stays on this character.
                capMaterial = new Material(CreatureSliceBaker.CapMaterialPartage);
                capMaterial.name = slug + "_B_SliceCapMat";
                // Both halves are reduced to two influences per vertex, matching SkinQuality.Bone2
                // set on the bottom renderer. ValidateWeights then throws on any vertex whose
                // weights do not sum to 1 or whose bone index falls outside joints.
                ClampWeightsToTwo(topMesh);
                await tranches.Point("gags-poids-haut", true);
                ClampWeightsToTwo(bottomMesh);
                await tranches.Point("gags-poids-bas", true);
                ValidateWeights(topMesh, joints.Length, "slice top");
                ValidateWeights(bottomMesh, joints.Length, "slice bottom");

                // Both gag targets are found by name anywhere under the clone, depth first. The
                // bottom half needs a SkinnedMeshRenderer there.
                var deathBody =
                    FindDeep(clone.transform, "Avo_Body_Death");
                var bottomRenderer =
                    deathBody != null ? deathBody.GetComponent<SkinnedMeshRenderer>() : null;
                if (bottomRenderer == null)
                    throw new InvalidOperationException(
                        "Avo_Body_Death renderer missing.");
                // The death body takes the live body's local position, rotation and scale, so it
                // sits where the body does relative to its own parent.
                deathBody.localPosition = bodyRenderer.transform.localPosition;
                deathBody.localRotation = bodyRenderer.transform.localRotation;
                deathBody.localScale = bodyRenderer.transform.localScale;
                bottomRenderer.sharedMesh = bottomMesh;
                bottomRenderer.bones = joints;
                // rootBone uses joints[1], so joints needs at least two entries. localBounds are
                // copied from the whole body, not measured on the half.
                bottomRenderer.rootBone = joints[1];
                bottomRenderer.sharedMaterials = new[] { bodyMaterial, capMaterial };
                bottomRenderer.quality = SkinQuality.Bone2;
                bottomRenderer.updateWhenOffscreen = false;
                bottomRenderer.localBounds = bodyRenderer.localBounds;

                var topStone =
                    FindDeep(clone.transform, "Avo_Stone_Death");
                var topFilter =
                    topStone != null ? topStone.GetComponent<MeshFilter>() : null;
                var topRenderer =
                    topStone != null ? topStone.GetComponent<MeshRenderer>() : null;
                if (topFilter == null || topRenderer == null)
                    throw new InvalidOperationException(
                        "DeathSlice/Avo_Stone_Death MeshFilter/Renderer missing.");
                // Matrix from the body renderer's local space into the stone's local space. After
                // the transform, the static top half sits in the stone where the body renderer
                // placed it at the current pose.
                var topMatrix =
                    topStone.worldToLocalMatrix *
                    bodyRenderer.transform.localToWorldMatrix;
                await ApplyMeshTransformAsync(topMesh, topMatrix, tranches);
                topFilter.sharedMesh = topMesh;
                topRenderer.sharedMaterials =
                    new[] { bodyMaterial, capMaterial };

                report(
                    $"- Slice CreatureSliceBaker : top={topMesh.vertexCount} verts, " +
                    $"bottom={bottomMesh.vertexCount} verts, caps conservés, structure " +
                    "DeathSlice d'origine conservée.");
                report("- Direction runtime : HermesCharacter garde le special-case `CharacterType.Noyo` (ex-Avocado, renommage 2026-07-11) de CharacterPlayer.Slice (accepté v1).");
                tranches.Finir("gags-finition");
                rendu = true;
                return new SliceResult
                {
                    bottomRenderer = bottomRenderer,
                    topRenderer = topRenderer,
                    bottomMesh = bottomMesh,
                    topMesh = topMesh,
                    capMaterial = capMaterial,
                };
            }
            finally
            {
                if (!rendu)
                {
                    if (topMesh != null) UnityEngine.Object.DestroyImmediate(topMesh);
                    if (bottomMesh != null) UnityEngine.Object.DestroyImmediate(bottomMesh);
                    if (capMaterial != null) UnityEngine.Object.DestroyImmediate(capMaterial);
                }
            }
        }

        /// <summary>
        /// Blocking form of BuildSquishGagAsync. The pancake mesh comes back through the out
        /// parameter.
        /// </summary>
        public static Renderer BuildSquishGag(
            GameObject clone,
            SkinnedMeshRenderer bodyRenderer,
            Material bodyMaterial,
            string slug,
            out Mesh pancakeMesh,
            Action<string> report)
        {
            var resultat = BuildSquishGagAsync(
                    clone, bodyRenderer, bodyMaterial, slug, report, null, null)
                .GetAwaiter()
                .GetResult();
            pancakeMesh = resultat.PancakeMesh;
            return resultat.Renderer;
        }

        /// <summary>Compression verticale du corps et dilatation horizontale, découpées en tranches par
        /// HermesWorkSlices.</summary>
        public static async Task<(Renderer Renderer, Mesh PancakeMesh)> BuildSquishGagAsync(
            GameObject clone,
            SkinnedMeshRenderer bodyRenderer,
            Material bodyMaterial,
            string slug,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            // Takes the first transform named Squished in depth-first order, then its direct child
            // of the same name, which must carry both the MeshFilter and the MeshRenderer.
            var squishedRoot = FindDeep(clone.transform, "Squished");
            var visual = squishedRoot != null ? squishedRoot.Find("Squished") : null;
            var filter = visual != null ? visual.GetComponent<MeshFilter>() : null;
            var renderer = visual != null ? visual.GetComponent<MeshRenderer>() : null;
            if (squishedRoot == null || filter == null || renderer == null)
                throw new InvalidOperationException("Squished/Squished visual structure missing.");
            // The copy is made through HermesWorkSlices.AppelUnity with the agent. It is owned
            // here until returned, and the catch destroys it on failure.
            var pancakeMesh = HermesWorkSlices.AppelUnity(
                agent,
                "Mesh.Instantiate-squish",
                () => UnityEngine.Object.Instantiate(bodyRenderer.sharedMesh));
            try
            {
                pancakeMesh.name = slug + "_B_Squished";
                var vertices = pancakeMesh.vertices;
                var sourceBounds = pancakeMesh.bounds;
                // Example: with a bounds centre x of 0 and a floor of 0, a vertex at x = 1, y = 2
                // moves to x = 1.08, y = 0.5. z scales about the centre like x. Points on the
                // floor do not move, so the pancake rests at the body's lowest height.
                float floor = sourceBounds.min.y;
                await tranches.Calculer(
                    "squish-sommets",
                    () =>
                    {
                        for (int i = 0; i < vertices.Length; i++)
                        {
                            vertices[i].x =
                                sourceBounds.center.x +
                                (vertices[i].x - sourceBounds.center.x) * 1.08f;
                            vertices[i].z =
                                sourceBounds.center.z +
                                (vertices[i].z - sourceBounds.center.z) * 1.08f;
                            vertices[i].y = floor + (vertices[i].y - floor) * 0.25f;
                        }
                    });
                pancakeMesh.vertices = vertices;
                await tranches.Point("squish-pose-sommets", true);
                // Normals are rebuilt after squashing because the flattened shape changes them.
                // ApplyMeshTransformAsync then transforms these rebuilt normals.
                HermesWorkSlices.AppelUnity(
                    agent,
                    "Mesh.RecalculateNormals-squish",
                    pancakeMesh.RecalculateNormals);
                await tranches.Point("squish-normales", true);
                pancakeMesh.RecalculateBounds();
                // From the body renderer's local space into the Squished visual's local space, so
                // the pancake keeps the body's world position at this pose.
                var matrix = visual.worldToLocalMatrix *
                    bodyRenderer.transform.localToWorldMatrix;
                await ApplyMeshTransformAsync(pancakeMesh, matrix, tranches);
                // Skin data is removed before the mesh is assigned to the MeshFilter.
                RetirerLeSkinDuPancakeStatique(pancakeMesh, report);
                filter.sharedMesh = pancakeMesh;
                renderer.sharedMaterial = bodyMaterial;
                report("- Squish : copie corps hauteur ×0.25, largeur/profondeur ×1.08, posée au sol dans le GO `Squished` conservé.");
                tranches.Finir("squish-fin");
                return (renderer, pancakeMesh);
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(pancakeMesh);
                throw;
            }
        }

        /// <summary>Vrai seulement si CHACUN des matériaux fournis porte un shader de la liste des shaders qui ne
        /// lisent pas TANGENT.</summary>
        public static bool PeutRetirerLesTangentes(params Material[] materials)
        {
            // A null or empty list returns false, as does any null material or missing shader, so
            // tangents are kept unless every material's shader is listed.
            if (materials == null || materials.Length == 0)
                return false;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || material.shader == null)
                    return false;
                if (Array.IndexOf(ShadersSansTangente, material.shader.name) < 0)
                    return false;
            }
            return true;
        }

        public static long RetirerLesTangentesSiAucunShaderNeLesLit(
            Mesh mesh,
            Action<string> report,
            params Material[] materials)
        {
            // A mesh without a tangent attribute returns 0 at once, with no report line.
            if (mesh == null || !mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Tangent))
                return 0;
            if (!PeutRetirerLesTangentes(materials))
            {
                report?.Invoke(
                    "- Tangentes CONSERVÉES sur `" + mesh.name + "` : au moins un matériau porte un shader hors de la liste NOMMÉE des shaders sans tangente.");
                return 0;
            }
            // The saving is counted as 16 bytes per vertex, one four-float vector, so 1000
            // vertices report 16 000 bytes.
            long retire = 16L * mesh.vertexCount;
            mesh.tangents = null;
            report?.Invoke(
                "- Tangentes retirées de `" + mesh.name + "` (" + mesh.vertexCount + " sommets, " + retire + " octets) : aucun shader du personnage ne lit `TANGENT`.");
            return retire;
        }

        /// <summary>Retire le skin d'un pancake de gag statique, rendu par un MeshRenderer.</summary>
        public static long RetirerLeSkinDuPancakeStatique(Mesh mesh, Action<string> report)
        {
            if (mesh == null) return 0;
            // Bindposes are counted before clearing, for the report. A mesh with neither blend
            // attributes nor bindposes is left alone and returns 0.
            int anciens = mesh.bindposes != null ? mesh.bindposes.Length : 0;
            bool aSkin = mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.BlendWeight)
                || mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.BlendIndices);
            if (!aSkin && anciens == 0) return 0;
            // Only a mesh with blend attributes reports bytes, counted as 32 per vertex. Bindposes
            // alone are cleared but report 0 bytes.
            long retire = aSkin ? 32L * mesh.vertexCount : 0;
            mesh.boneWeights = new BoneWeight[0];
            mesh.bindposes = new Matrix4x4[0];
            report?.Invoke(
                $"- Squish : skin retiré du mesh statique `{mesh.name}` " +
                $"(BlendWeight/BlendIndices + {anciens} bindposes, {retire} octets) — " +
                "le pancake est rendu par un MeshRenderer, rien ne le déforme.");
            return retire;
        }

        /// <summary>Ne garde que les deux influences les plus fortes de chaque sommet, renormalisées.</summary>
        private static void ClampWeightsToTwo(Mesh mesh)
        {
            var weights = mesh.boneWeights;
            for (int v = 0; v < weights.Length; v++)
            {
                var influences = new[]
                {
                    new BoneInfluence(weights[v].boneIndex0, weights[v].weight0),
                    new BoneInfluence(weights[v].boneIndex1, weights[v].weight1),
                    new BoneInfluence(weights[v].boneIndex2, weights[v].weight2),
                    new BoneInfluence(weights[v].boneIndex3, weights[v].weight3),
                };
                // Sorts by weight, largest first. This sort does not keep the original order of
                // equal weights, so a tie may keep either bone. Example: 0.5, 0.3, 0.2 and 0
                // become 0.625 on the first bone and 0.375 on the second.
                Array.Sort(influences, (a, b) => b.weight.CompareTo(a.weight));
                float somme = influences[0].weight + influences[1].weight;
                // When the two largest weights sum to almost nothing, the vertex is bound fully to
                // bone 0.
                if (somme <= 1e-6f)
                {
                    weights[v] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
                }
                else
                {
                    weights[v] = new BoneWeight
                    {
                        boneIndex0 = influences[0].index,
                        weight0 = influences[0].weight / somme,
                        boneIndex1 = influences[1].index,
                        weight1 = influences[1].weight / somme,
                    };
                }
            }
            mesh.boneWeights = weights;
        }

        /// <summary>
        /// Checks what ClampWeightsToTwo produces: one weight entry per vertex, sums within 0.0001
        /// of 1, one or two weights above 1e-6, and in-range bone indices for the first two slots.
        /// A NaN or infinite sum also fails.
        /// </summary>
        private static void ValidateWeights(Mesh mesh, int boneCount, string label)
        {
            var weights = mesh.boneWeights;
            if (weights == null || weights.Length != mesh.vertexCount)
                throw new InvalidOperationException(label + " weight count does not match vertex count.");
            for (int v = 0; v < weights.Length; v++)
            {
                var w = weights[v];
                float somme = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                int influences = (w.weight0 > 1e-6f ? 1 : 0) + (w.weight1 > 1e-6f ? 1 : 0)
                    + (w.weight2 > 1e-6f ? 1 : 0) + (w.weight3 > 1e-6f ? 1 : 0);
                if (!IsFinite(somme) || Mathf.Abs(somme - 1f) > 0.0001f || influences == 0 || influences > 2)
                    throw new InvalidOperationException(
                        $"{label} invalid weights at vertex {v} (sum={somme}, influences={influences}).");
                // An index is checked only where its slot's weight is positive, so an unused slot
                // may hold any value.
                if ((w.weight0 > 0f && (w.boneIndex0 < 0 || w.boneIndex0 >= boneCount))
                    || (w.weight1 > 0f && (w.boneIndex1 < 0 || w.boneIndex1 >= boneCount)))
                    throw new InvalidOperationException($"{label} invalid bone index at vertex {v}.");
            }
        }

        /// <summary>
        /// Depth-first search by exact name under the root. It throws when the transform or its
        /// Renderer is missing, so callers get a non-null renderer.
        /// </summary>
        public static Renderer RequiredRenderer(GameObject root, string name)
        {
            var transform = FindDeep(root.transform, name);
            var renderer = transform != null ? transform.GetComponent<Renderer>() : null;
            if (renderer == null)
                throw new InvalidOperationException("Required donor renderer missing: " + name);
            return renderer;
        }

        private struct BoneInfluence
        {
            public int index;
            public float weight;

            public BoneInfluence(int index, float weight)
            {
                this.index = index;
                this.weight = weight;
            }
        }

        /// <summary>
        /// Three steps on the clone's DeathSlice object. It moves the pivot to the stone half's
        /// visual centre while shifting the child meshes back so nothing moves on screen, and sizes
        /// the circle collider from the stone bounds. It then copies the physics tuning from the
        /// reference slice and sets floorThreshold so the margin beyond the debris radius matches
        /// the reference. A final check throws when the radius or threshold is out of range.
        /// </summary>
        public static void RecenterAndTransplantDebris(GameObject clone, DeathSlice refSlice,
            string referenceLabel, Action<string> report)
        {
            var dbg = FindDeep(clone.transform, "DeathSlice");
            var stone = FindDeep(clone.transform, "Avo_Stone_Death");
            var stoneMf = stone != null ? stone.GetComponent<MeshFilter>() : null;
            if (dbg == null || stoneMf == null || stoneMf.sharedMesh == null)
                throw new InvalidOperationException("Recentrage débris : DeathSlice/Avo_Stone_Death/mesh introuvables.");

            // 1) Recenter the pivot onto the half's visual center (mesh bounds center → world).
            var b = stoneMf.sharedMesh.bounds;
            // World offset from the current pivot to the centre of the stone mesh's bounds.
            // Offsets of 0.02 units or less are ignored.
            Vector3 offset = stone.localToWorldMatrix.MultiplyPoint3x4(b.center) - dbg.position;
            if (offset.magnitude > 0.02f)
            {
                dbg.position += offset;
                // Every mesh under the pivot, inactive ones included, is shifted by the opposite
                // offset in its own local space, so world positions stay put after the pivot
                // moves. These are shared meshes edited in place.
                foreach (var f in dbg.GetComponentsInChildren<MeshFilter>(true))
                {
                    var m = f.sharedMesh;
                    if (m == null) continue;
                    Vector3 localOffset = f.transform.worldToLocalMatrix.MultiplyVector(offset);
                    var verts = m.vertices;
                    for (int i = 0; i < verts.Length; i++) verts[i] -= localOffset;
                    m.vertices = verts;
                    m.RecalculateBounds();
                }
                report($"- Débris tranche RECENTRÉ : pivot déplacé de {F(offset.magnitude)} u au centre visuel de la moitié-tête (vol/rebond/spin autour du volume réel).");
            }

            // 2) Fit the collider to the baked volume (world extents × 0.8).
            var col = dbg.GetComponent<CircleCollider2D>();
            if (col != null)
            {
                // Extents go through the full stone matrix, rotation and scale included. The
                // largest absolute component times 0.8 is the radius, with a floor of 0.05.
                // Example: mapped extents (0.5, -0.3, 0.2) give a radius of 0.4.
                var wsize = stone.localToWorldMatrix.MultiplyVector(b.extents);
                float reach = Mathf.Max(Mathf.Abs(wsize.x), Mathf.Abs(wsize.y), Mathf.Abs(wsize.z));
                col.offset = Vector2.zero;
                col.radius = Mathf.Max(0.05f, reach * 0.8f);
                report($"- Collider débris ajusté : rayon {F(col.radius)} u (volume cuit réel).");
            }

            // 3) Physique reprise de la tranche de référence ; le floorThreshold est recalculé pour garder
            //    la même marge au-delà du rayon englobant de la géométrie débris.
            var props = dbg.GetComponent<DeathSlice>();
            // Physics is copied only when both this DeathSlice and the reference have debris;
            // otherwise the compile stops here.
            if (props == null || props.debris == null || refSlice == null || refSlice.debris == null)
                throw new InvalidOperationException($"Physique tranche : DeathSlice local ou référence ({referenceLabel}) introuvable.");
            props.speed = refSlice.speed;
            props.speedZ = refSlice.speedZ;
            props.gravityMod = refSlice.gravityMod;
            props.bounciness = refSlice.bounciness;
            props.speedLimit = refSlice.speedLimit;
            props.spinSpeedStart = refSlice.spinSpeedStart;
            props.spinSpeedBounce = refSlice.spinSpeedBounce;
            props.lifetimeDuration = refSlice.lifetimeDuration;
            props.vanishDuration = refSlice.vanishDuration;
            props.isSticky = refSlice.isSticky;
            props.orientUpwards = refSlice.orientUpwards;
            props.orientRandom = refSlice.orientRandom;
            // Damping is copied only when both objects have a rigidbody.
            if (props.rb != null && refSlice.rb != null)
                props.rb.linearDamping = refSlice.rb.linearDamping;
            // Rayon englobant de la géométrie débris depuis le pivot.
            float body = Furthest(refSlice.debris);
            float local = Furthest(props.debris);
            // The reference margin is its floorThreshold plus its own radius, and ours subtracts
            // our radius from that margin. Example: reference radius 1.0 and threshold -1.3 give a
            // margin of -0.3; with our radius 0.8 the threshold becomes -1.1.
            float threshold = body + refSlice.floorThreshold;
            props.floorThreshold = threshold - local;
            report($"- Physique tranche : profil calotte référence repris (spin {F(refSlice.spinSpeedStart)}, speedZ {F(refSlice.speedZ)}, rebond {F(refSlice.bounciness)}) ; rayon englobant nôtre {F(local)} u vs référence {F(body)} u (marge {F(threshold)}) → floorThreshold {F(props.floorThreshold)}.");
            // Accepts radii from 0.1 to 3 units and thresholds at or below -0.05. The values are
            // assigned before this check, so a throw leaves them changed on the component.
            if (local < 0.1f || local > 3f || props.floorThreshold > -0.05f)
                throw new InvalidOperationException(
                    $"GATE physique tranche : rayon englobant {F(local)} u / floorThreshold {F(props.floorThreshold)} incohérents (pivot au sol ou géométrie dégénérée) — compilation refusée.");

            // Largest world distance from the pivot to sampled vertices of every mesh under it,
            // inactive ones included. Returns 0 when no mesh is found.
            static float Furthest(Transform pivot)
            {
                float best = 0;
                foreach (var f in pivot.GetComponentsInChildren<MeshFilter>(true))
                {
                    var m = f.sharedMesh;
                    if (m == null) continue;
                    var verts = m.vertices;
                    var localToPivot = f.transform.localToWorldMatrix;
                    // Stride : au plus environ 1200 sommets examinés par mesh.
                    int stride = Mathf.Max(1, verts.Length / 1200);
                    // With 5000 vertices the stride is 4 and 1250 vertices are sampled. Meshes
                    // with fewer than 2400 vertices are scanned in full.
                    for (int i = 0; i < verts.Length; i += stride)
                    {
                        float distance = (localToPivot.MultiplyPoint3x4(verts[i]) - pivot.position).magnitude;
                        if (distance > best) best = distance;
                    }
                }
                return best;
            }
        }

        /// <summary>
        /// Bakes the donor body at its current pose, scale included, into a temporary mesh and
        /// keeps only its bounds in the renderer's space. The temporary mesh is destroyed before
        /// the check. A non-finite centre or size, or a height of 0.0001 or less, throws.
        /// </summary>
        public static Bounds MeasureDonorEnvelope(SkinnedMeshRenderer donorBody, Action<string> report)
        {
            if (donorBody == null || donorBody.sharedMesh == null)
                throw new InvalidOperationException("Donor Avo_Body renderer/mesh missing.");
            var cuisson = new Mesh();
            donorBody.BakeMesh(cuisson, true);
            Bounds enveloppe = cuisson.bounds;
            UnityEngine.Object.DestroyImmediate(cuisson);
            if (!IsFinite(enveloppe.center) || !IsFinite(enveloppe.size) || enveloppe.size.y <= 0.0001f)
                throw new InvalidOperationException("Donor Idle envelope is invalid: " + enveloppe);
            report?.Invoke(
                $"- Enveloppe Avo_Body en pose de fabrication bindpose (espace renderer) : centre {V(enveloppe.center)}, taille {V(enveloppe.size)}.");
            return enveloppe;
        }

        /// <summary>
        /// Blocking form of AlignDonorExtremitiesAsync with no agent and no measurer. It returns
        /// the meshes created for the extremities.
        /// </summary>
        public static List<Mesh> AlignDonorExtremities(
            GameObject clone,
            Animator animator,
            AnimationClip idle,
            Mesh bodyMesh,
            SkinnedMeshRenderer bodyRenderer,
            Transform[] joints,
            Action<Animator, AnimationClip, float> sampleClip,
            float bakePhase,
            Vector3? faceCenterLocal,
            Action<string> report,
            string slugImportJuge = null,
            Vector3[] reglagesMains = null)
        {
            return AlignDonorExtremitiesAsync(
                    clone, animator, idle, bodyMesh, bodyRenderer, joints, sampleClip, bakePhase,
                    faceCenterLocal, report, null, null, slugImportJuge, reglagesMains)
                .GetAwaiter()
                .GetResult();
        }

        /// <summary>Mise à l'échelle et ancrage des mains et des pieds du donneur autour du corps canonique,
        /// réconciliation des boomerangs, proxies de suivi, puis gates de dégagement, de sol, de côtés,
        /// de distinction et de centrage.</summary>
        public static async Task<List<Mesh>> AlignDonorExtremitiesAsync(
            GameObject clone,
            Animator animator,
            AnimationClip idle,
            Mesh bodyMesh,
            SkinnedMeshRenderer bodyRenderer,
            Transform[] joints,
            Action<Animator, AnimationClip, float> sampleClip,
            float bakePhase,
            Vector3? faceCenterLocal,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer,
            string slugImportJuge = null,
            Vector3[] reglagesMains = null)
        {
            // Collects every mesh created here. The catch at the end destroys them all on any
            // failure; on success the list goes to the caller.
            var bakedMeshes = new List<Mesh>();
            try
            {
                var tranches = new HermesWorkSlices(agent, mesurer);
                // Copy of the static fabrication pose. RestaurerPose resets the clone from it now
                // and again after the idle sample, so every measurement except the idle bake sees
                // the fabrication pose.
                var pose = new Dictionary<Transform, (Vector3, Quaternion)>(FabricationPose);
                var plannedDeltas = new Dictionary<Renderer, Vector3>();
                RestaurerPose();
                var leftHandJoint = FindDeep(clone.transform, "Avo_Rig:L_Hand_joint");
                var rightHandJoint = FindDeep(clone.transform, "Avo_Rig:R_Hand_joint");
                var leftHand = RequiredRenderer(clone, "Avo_LHand");
                var rightHand = RequiredRenderer(clone, "Avo_RHand");
                var leftFoot = RequiredRenderer(clone, "Avo_LFoot");
                var rightFoot = RequiredRenderer(clone, "Avo_RFoot");
                if (leftHandJoint == null || rightHandJoint == null)
                    throw new InvalidOperationException("Joints de mains introuvables pour l'alignement morphologique.");
                var localVertices = bodyMesh.vertices;
                var meshSpace = bodyRenderer.transform;
                // The spine runs from the first joint to the last, in the body renderer's space.
                // Its length along the axis is the core height used to raise the hand bands.
                var spineLo = meshSpace.InverseTransformPoint(joints[0].position);
                var spineHi = meshSpace.InverseTransformPoint(joints[joints.Length - 1].position);
                var axis = (spineHi - spineLo).normalized;
                float coreHeight = Vector3.Dot(spineHi - spineLo, axis);
                // Protrusion flags mark body vertices that are left out of every silhouette, depth
                // and lateral scan below, so those measures read the body's core.
                bool[] protrusion = await tranches.Calculer(
                    "extremites-protrusions",
                    () => HermesSecondaryChains.ComputeProtrusionCandidates(localVertices, spineLo, axis, coreHeight));
                await tranches.Point("extremites-protrusions", true);
                var handL = meshSpace.InverseTransformPoint(leftHandJoint.position);
                var handR = meshSpace.InverseTransformPoint(rightHandJoint.position);
                // Hand-to-hand vector with its spine component removed. Here it only guards
                // against the two hand joints coinciding; the frame is built from the rig front.
                var lateral = handL - handR - axis * Vector3.Dot(handL - handR, axis);
                if (lateral.sqrMagnitude < 1e-8f)
                    throw new InvalidOperationException("Axe latéral dégénéré (joints de mains confondus).");
                // The spine must lie within about 8 degrees of up in mesh space (cosine 0.99),
                // since the frame below treats y as height.
                if (Vector3.Dot(axis, Vector3.up) < 0.99f)
                    throw new InvalidOperationException(
                        "Colonne non verticale dans meshSpace (contrat du fit violé) : axis=" + axis.ToString("F3"));
                // LookRotation(down, right) sends forward to down and up to right. Its inverse
                // sends forward to the clone's local negative x axis, which is taken as the rig
                // front and brought into mesh space, then flattened and normalised.
                var frontRig = Quaternion.Inverse(Quaternion.LookRotation(Vector3.down, Vector3.right)) * Vector3.forward;
                var frontMonde = clone.transform.TransformDirection(frontRig);
                var frontC = meshSpace.InverseTransformDirection(frontMonde);
                frontC.y = 0f;
                if (frontC.sqrMagnitude < 1e-6f)
                    throw new InvalidOperationException("Front rig dégénéré dans meshSpace — compilation refusée.");
                frontC.Normalize();
                // rightC completes a horizontal frame. Every module position below is stored as
                // (dot with rightC, y, dot with frontC).
                var rightC = Vector3.Cross(Vector3.up, frontC).normalized;
                report($"- Repère canonique extrémités : front rig en meshSpace az={F(Mathf.Atan2(frontC.x, frontC.z) * Mathf.Rad2Deg)}° — cibles et gates lus en (latéral, hauteur, front) canoniques.");
                // Lateral position of the face anchor in the frame, or 0 without one. It feeds
                // both pair centres and the final report.
                float faceLatRaw = faceCenterLocal.HasValue ? Vector3.Dot(faceCenterLocal.Value, rightC) : 0f;
                // Each module renderer is cast to SkinnedMeshRenderer; any other renderer type
                // throws at this point.
                var moduleRenderers = new[]
                {
                    (SkinnedMeshRenderer)leftHand,
                    (SkinnedMeshRenderer)rightHand,
                    (SkinnedMeshRenderer)leftFoot,
                    (SkinnedMeshRenderer)rightFoot,
                };
                var moduleLabels = new[] { "main gauche", "main droite", "pied gauche", "pied droit" };
                var moduleIsFoot = new[] { false, false, true, true };
                // Bind-pose boxes of the two hands, in the canonical frame, set the height band
                // used to measure the scale.
                var handBoundsL = MesurerModule(moduleRenderers[0]);
                var handBoundsR = MesurerModule(moduleRenderers[1]);
                float handBandLo = Mathf.Min(handBoundsL.min.y, handBoundsR.min.y);
                float handBandHi = Mathf.Max(handBoundsL.max.y, handBoundsR.max.y);
                // The depth centre uses a corridor half-width of float.MaxValue / 8, so the
                // lateral filter never excludes a point and any band with 12 core points succeeds
                // on the first try.
                var scaleBandCenter = new Vector2(0f, CentreDeProfondeur(handBandLo, handBandHi, 0f, float.MaxValue / 8f));
                var bandRadii = new List<float>();
                // Samples the silhouette every 15 degrees within the hands' band. An azimuth with
                // fewer than 12 core points even in the widest sector throws inside Silhouette;
                // the catch just skips that bin.
                for (int bin = 0; bin < 24; bin++)
                {
                    await tranches.Point("extremites-silhouette", false);
                    try
                    {
                        bandRadii.Add(Silhouette(bin * 15f, handBandLo, handBandHi, scaleBandCenter));
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
                float extremityScale = 1f;
                // Example: median width 1.5 and a joint gap of 1.0 give 1.5 / 1.0 / 1.221 = 1.229,
                // inside the clamps; a width of 0.9 gives 0.737, raised to 0.85. The median takes
                // index Count / 2, the upper middle for an even count. Fewer than 8 valid bins
                // keep a scale of 1.
                if (bandRadii.Count >= 8)
                {
                    bandRadii.Sort();
                    float largeurMediane = 2f * bandRadii[bandRadii.Count / 2];
                    var ecartJoints = handL - handR;
                    ecartJoints.y = 0f;
                    float ecart = ecartJoints.magnitude;
                    extremityScale = Mathf.Clamp(
                        largeurMediane / Mathf.Max(0.0001f, ecart) / DonorExtremityWidthRatio,
                        ExtremityScaleMin,
                        ExtremityScaleMax);
                    report($"- Échelle extrémités : ×{F(extremityScale)} (largeur médiane silhouette {F(largeurMediane)} / écart joints {F(ecart)}, clamps [{F(ExtremityScaleMin)};{F(ExtremityScaleMax)}]).");
                }
                else
                {
                    report($"- Échelle extrémités : bande de mains trop pauvre ({bandRadii.Count} bins) — ×1 conservée.");
                }

                // Bind-pose boxes of all four modules, before any move. The scaling pivots, bands
                // and boomerang relations are all taken from them.
                var preBounds = new Bounds[moduleRenderers.Length];
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    preBounds[a] = MesurerModule(moduleRenderers[a]);
                }
                // footTopScaled is the taller foot's scaled height, not a y position. It stands
                // for a top height because the foot delta below puts each sole at y = 0.
                float footTopScaled = 0f;
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    if (moduleIsFoot[a])
                        footTopScaled = Mathf.Max(footTopScaled, preBounds[a].size.y * extremityScale);
                }
                var pivotWorlds = new Vector3[moduleRenderers.Length];
                var moduleHalves = new float[moduleRenderers.Length];
                // The feet band covers the feet's bind boxes, widened 0.05 below (not under 0) and
                // 0.15 above.
                float feetBandLo = Mathf.Max(0f, Mathf.Min(preBounds[2].min.y, preBounds[3].min.y) - 0.05f);
                float feetBandHi = Mathf.Max(preBounds[2].max.y, preBounds[3].max.y) + 0.15f;
                float feetPairLat = CentreLateralDesPaires(feetBandLo, feetBandHi, "bande des pieds");
                float handsBandLo = float.MaxValue;
                float handsBandHi = float.MinValue;
                // Each hand's band is centred on its raised height, the bind centre plus 0.35 of
                // the core height, with a half-width of 0.65 of the hand's height and at least
                // 0.13. Example: centre 1.0, core 2 and hand height 0.3 give a band from 1.505 to
                // 1.895.
                for (int main = 0; main < 2; main++)
                {
                    float centreY = preBounds[main].center.y + 0.35f * coreHeight;
                    float demiBande = 0.65f * Mathf.Max(preBounds[main].size.y, 0.2f);
                    handsBandLo = Mathf.Min(handsBandLo, Mathf.Max(0f, centreY - demiBande));
                    handsBandHi = Mathf.Max(handsBandHi, centreY + demiBande);
                }
                float handsPairLat = CentreLateralDesPaires(handsBandLo, handsBandHi, "bande des mains");

                // Écart des mains entre la pose de fabrication et la pose idle échantillonnée.
                var handIdleDelta = new Vector3[2];
                // Hand joint positions are read in the fabrication pose, then the clip is sampled
                // at bakePhase and read again. The difference becomes handIdleDelta in the
                // canonical frame further down.
                var fabHandLW = leftHandJoint.position;
                var fabHandRW = rightHandJoint.position;
                sampleClip(animator, idle, bakePhase);
                var idleHandLW = leftHandJoint.position;
                var idleHandRW = rightHandJoint.position;
                Vector3[] idleBodyCanon;
                var idleBodyBake = new Mesh();
                try
                {
                    // The bake uses the idle pose just sampled. Its vertices go to world, then
                    // into mesh space through AppelUnity, then into canonical coordinates.
                    bodyRenderer.BakeMesh(idleBodyBake, true);
                    var idleBodyRaw = idleBodyBake.vertices;
                    var bodyToWorld = bodyRenderer.transform.localToWorldMatrix;
                    await tranches.Calculer(
                        "extremites-idle-monde",
                        () =>
                        {
                            for (int i = 0; i < idleBodyRaw.Length; i++)
                                idleBodyRaw[i] = bodyToWorld.MultiplyPoint3x4(idleBodyRaw[i]);
                        });
                    HermesWorkSlices.AppelUnity(
                        agent,
                        "Transform.InverseTransformPoints-idle",
                        () => meshSpace.InverseTransformPoints(idleBodyRaw));
                    // idleBodyCanon is the same array as idleBodyRaw and is overwritten slot by
                    // slot. Each point is read before its slot is written, so every conversion
                    // starts from the mesh-space point.
                    idleBodyCanon = idleBodyRaw;
                    await tranches.Calculer(
                        "extremites-idle-repere",
                        () =>
                        {
                            for (int i = 0; i < idleBodyRaw.Length; i++)
                            {
                                var p = idleBodyRaw[i];
                                idleBodyCanon[i] = new Vector3(Vector3.Dot(p, rightC), p.y, Vector3.Dot(p, frontC));
                            }
                        });
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(idleBodyBake);
                }
                // Back to the fabrication pose before any module is measured or baked.
                RestaurerPose();
                var idleMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var idleMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < idleBodyCanon.Length; i++)
                {
                    idleMin = Vector3.Min(idleMin, idleBodyCanon[i]);
                    idleMax = Vector3.Max(idleMax, idleBodyCanon[i]);
                }
                var idleFocusCanon = (idleMin + idleMax) * 0.5f;
                var idleTaille = idleMax - idleMin;
                // Virtual camera for the idle outline. It sits in front of the idle box centre at
                // 2.6 times the box's largest side, at least 4.2; a largest side of 2 puts it at
                // 5.2.
                float idleCamDist = Mathf.Max(4.2f, Mathf.Max(idleTaille.x, Mathf.Max(idleTaille.y, idleTaille.z)) * 2.6f);
                var fabHands = new[] { fabHandLW, fabHandRW };
                var idleHands = new[] { idleHandLW, idleHandRW };
                // Idle shift per hand in (lateral, height, front), from the fabrication and idle
                // joint positions brought into mesh space.
                for (int main = 0; main < 2; main++)
                {
                    var fab = meshSpace.InverseTransformPoint(fabHands[main]);
                    var idl = meshSpace.InverseTransformPoint(idleHands[main]);
                    handIdleDelta[main] = new Vector3(
                        Vector3.Dot(idl, rightC) - Vector3.Dot(fab, rightC),
                        idl.y - fab.y,
                        Vector3.Dot(idl, frontC) - Vector3.Dot(fab, frontC));
                }
                var handTargetRadius = new float[2];
                var handTargetY = new float[2];
                var handSilhouette = new float[2];
                var handOutlineIdle = new float[2];
                var handBc = new Vector2[2];
                var handAzimuth = new float[2];
                // ReglageDeMain gives the zero vector for both hands, so the adjustment branches
                // in ResoudreMains leave every value as solved.
                var reglagesDuSolve = new[] { ReglageDeMain(0), ReglageDeMain(1) };
                var lignesDuSolve = new List<string>();
                try
                {
                    // The hand solve runs as one slice. Its report lines are buffered and flushed
                    // in the finally, so they appear even when the solve throws.
                    await tranches.Calculer("extremites-solve-mains", ResoudreMains);
                }
                finally
                {
                    foreach (var ligne in lignesDuSolve)
                        report(ligne);
                }

                // Cibles radiales de chaque module, converties en déplacements monde.
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    var smr = moduleRenderers[a];
                    var pre = preBounds[a];
                    var centre = pre.center;
                    float demi = 0.5f * Mathf.Max(pre.size.x, pre.size.z) * extremityScale;
                    Vector3 delta;
                    Vector3 pivot;
                    // Feet: the core centre comes from the feet pair lateral and the depth centre
                    // of the foot's band. The direction keeps the foot's bind azimuth measured
                    // from the mesh origin. The radius is the larger of 0.42 times the mean
                    // mirrored silhouette and 0.9 times the scaled half-size; silhouette 1.0 and
                    // half-size 0.3 give 0.42.
                    if (moduleIsFoot[a])
                    {
                        float y0 = Mathf.Max(0f, pre.min.y - 0.05f);
                        float y1 = pre.max.y + 0.15f;
                        var bc = new Vector2(feetPairLat, CentreDeProfondeur(y0, y1, centre.x, Mathf.Max(demi, 0.15f)));
                        float azimut = Mathf.Atan2(centre.x, centre.z) * Mathf.Rad2Deg;
                        var dir = new Vector3(Mathf.Sin(azimut * Mathf.Deg2Rad), 0f, Mathf.Cos(azimut * Mathf.Deg2Rad));
                        float rayonNatif = Mathf.Max(0f, (centre.x - bc.x) * dir.x + (centre.z - bc.y) * dir.z);
                        float silhouettePied = 0.5f * (Silhouette(azimut, y0, y1, bc) + Silhouette(-azimut, y0, y1, bc));
                        float rayon = Mathf.Max(0.42f * silhouettePied, 0.9f * demi);
                        // The y delta brings the bind sole to 0. The pivot sits at the sole
                        // centre, so scaling about it leaves the sole height unchanged.
                        delta = new Vector3(bc.x + dir.x * rayon - centre.x, 0f - pre.min.y, bc.y + dir.z * rayon - centre.z);
                        pivot = new Vector3(centre.x, pre.min.y, centre.z);
                        report($"- Ancre {moduleLabels[a]} (radial natif, centre noyau lat={F(bc.x)} front={F(bc.y)}) : azimut {F(azimut)}°, rayon {F(rayonNatif)} → {F(rayon)} u (0,42×silhouette bande pied {F(silhouettePied)}, plancher 0,9×demi-taille — pieds rentrés sous le corps), semelle recalée de {F(0f - pre.min.y)} u, cuit dans les sommets.");
                    }
                    else
                    {
                        // Hands take the target height, core centre, azimuth and radius from
                        // ResoudreMains. They pivot at their bind box centre.
                        float cibleY = handTargetY[a];
                        var bc = handBc[a];
                        float azimut = handAzimuth[a];
                        var dir = new Vector3(Mathf.Sin(azimut * Mathf.Deg2Rad), 0f, Mathf.Cos(azimut * Mathf.Deg2Rad));
                        float rayon = handTargetRadius[a];
                        delta = new Vector3(bc.x + dir.x * rayon - centre.x, cibleY - centre.y, bc.y + dir.z * rayon - centre.z);
                        pivot = centre;
                        report($"- Ancre {moduleLabels[a]} (radial natif, centre noyau lat={F(bc.x)} front={F(bc.y)}) : azimut {F(azimut)}°, silhouette NOYAU (max miroirs) {F(handSilhouette[a])} u, contour idle {F(handOutlineIdle[a])} u → rayon {F(rayon)} u (ancrage idle apparié), hauteur bind {F(centre.y)} + élévation 0,35×H → {F(cibleY)} u, cuit dans les sommets.");
                    }
                    // Pivot and delta are turned from canonical components into mesh-space vectors
                    // and then world space, the space BakeExtremityMesh works in.
                    pivotWorlds[a] = meshSpace.TransformPoint(rightC * pivot.x + Vector3.up * pivot.y + frontC * pivot.z);
                    moduleHalves[a] = demi;
                    plannedDeltas[smr] = meshSpace.TransformVector(rightC * delta.x + Vector3.up * delta.y + frontC * delta.z);
                }
                // A bake with no delta and a scale of about 1 returns null and adds nothing to the
                // list.
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    var smr = moduleRenderers[a];
                    plannedDeltas.TryGetValue(smr, out Vector3 delta);
                    var baked = BakeExtremityMesh(smr, delta, extremityScale, pivotWorlds[a], report);
                    if (baked != null)
                        bakedMeshes.Add(baked);
                }
                // Boxes are measured again after baking. The gates, boomerang check and centring
                // all read these values.
                var postCenters = new Vector3[moduleRenderers.Length];
                var postBounds = new Bounds[moduleRenderers.Length];
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    postBounds[a] = MesurerModule(moduleRenderers[a]);
                    postCenters[a] = postBounds[a].center;
                }

                // Gates des mains : dégagement radial, protrusion au contour idle, séparation des pieds.
                var handDaylightIdle = new float[2];
                var handOutlineLat = new float[2];
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    if (moduleIsFoot[a])
                        continue;
                    // The post-bake band is the hand's height widened by 10 % each way. The depth
                    // centre and silhouette are measured again around the baked centre.
                    float y0 = Mathf.Max(0f, postBounds[a].min.y - 0.1f * postBounds[a].size.y);
                    float y1 = postBounds[a].max.y + 0.1f * postBounds[a].size.y;
                    var bc = new Vector2(handsPairLat, CentreDeProfondeur(y0, y1, postCenters[a].x, Mathf.Max(moduleHalves[a], 0.15f)));
                    float rayonCuit = new Vector2(postCenters[a].x - bc.x, postCenters[a].z - bc.y).magnitude;
                    float azimut = Mathf.Atan2(postCenters[a].x - bc.x, postCenters[a].z - bc.y) * Mathf.Rad2Deg;
                    // Clearance compares the baked radius with the wider of the two mirrored
                    // silhouettes. It must reach 5 % of the hand's half-size, 0.01 for a half-size
                    // of 0.2.
                    float silhouetteMain = Mathf.Max(Silhouette(azimut, y0, y1, bc), Silhouette(-azimut, y0, y1, bc));
                    float degagement = rayonCuit - silhouetteMain;
                    float basDeMain = postBounds[a].min.y;
                    float demiLargeur = 0.5f * postBounds[a].size.x;
                    // The idle position is the baked centre plus the fabrication-to-idle joint
                    // shift. cote flips coordinates so that outward is positive on either side.
                    float latIdle = postCenters[a].x + handIdleDelta[a].x;
                    float yIdle = postCenters[a].y + handIdleDelta[a].y;
                    float bandeLo = Mathf.Max(0f, yIdle - 0.55f * postBounds[a].size.y);
                    float bandeHi = yIdle + 0.55f * postBounds[a].size.y;
                    float cote = latIdle < 0f ? -1f : 1f;
                    float focusLat = idleFocusCanon.x * cote;
                    // Slopes from the virtual camera to idle body points in the hand's band. The
                    // 95th percentile slope, times the hand's own camera distance, gives the body
                    // outline at the hand's depth.
                    float profondeurMain = Mathf.Max(0.5f, idleCamDist - (postCenters[a].z + handIdleDelta[a].z - idleFocusCanon.z));
                    var pentes = new List<float>(256);
                    for (int v = 0; v < idleBodyCanon.Length; v++)
                    {
                        var p = idleBodyCanon[v];
                        if (p.y < bandeLo || p.y > bandeHi) continue;
                        float profondeur = idleCamDist - (p.z - idleFocusCanon.z);
                        if (profondeur < 0.5f) continue;
                        pentes.Add((p.x * cote - focusLat) / profondeur);
                    }
                    float contour = 0f;
                    if (pentes.Count > 0)
                    {
                        pentes.Sort();
                        contour = focusLat + pentes[Mathf.Min(pentes.Count - 1, (int)(pentes.Count * 0.95f))] * profondeurMain;
                    }
                    float latSortant = latIdle * cote;
                    // Example: outward idle lateral 1.2, half-width 0.2 and outline 0.9 give (1.2
                    // + 0.2 - 0.9) / 0.4 = 1.25, inside [0.45, 1.8], with a daylight of 1.2 - 0.2
                    // - 0.9 = 0.1.
                    float protrusionIdle = (latSortant + demiLargeur - contour) / Mathf.Max(2f * demiLargeur, 0.001f);
                    handDaylightIdle[a] = latSortant - demiLargeur - contour;
                    handOutlineLat[a] = contour;
                    report($"- Gate main {moduleLabels[a]} : rayon cuit {F(rayonCuit)} u, silhouette {F(silhouetteMain)} u, dégagement radial {F(degagement)} u, contour idle {F(contour)} u, protrusion idle {F(protrusionIdle)} (backstop [0.45;1.8]) ; bas de main {F(basDeMain)} u vs sommet pieds {F(footTopScaled)} u.");
                    if (degagement < 0.05f * moduleHalves[a])
                        throw new InvalidOperationException(
                            $"GATE main {moduleLabels[a]} : ENFOUIE (dégagement {F(degagement)} u) — compilation refusée.");
                    if (protrusionIdle < 0.45f || protrusionIdle > 1.8f)
                        throw new InvalidOperationException(
                            $"GATE main {moduleLabels[a]} : protrusion idle {F(protrusionIdle)} hors [0.45;1.8] (collée ou flottante au contour) — compilation refusée.");
                    // The hand's lowest point must clear the scaled foot height by half the hand's
                    // own height. With feet 0.3 tall and a hand 0.4 tall, the hand bottom needs y
                    // of at least 0.5.
                    if (basDeMain < footTopScaled + 0.5f * postBounds[a].size.y)
                        throw new InvalidOperationException(
                            $"GATE main {moduleLabels[a]} : séparation mains/pieds insuffisante (bas de main {F(basDeMain)} u < sommet pieds {F(footTopScaled)} + demi-main) — compilation refusée.");
                }

                // Gates des pieds : semelle au sol et rapport rentré sous la silhouette.
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-module", false);
                    if (!moduleIsFoot[a])
                        continue;
                    // After baking, each sole must sit within 0.05 of y = 0.
                    if (Mathf.Abs(postBounds[a].min.y) > 0.05f)
                        throw new InvalidOperationException(
                            $"GATE sol {moduleLabels[a]} : semelle à y={F(postBounds[a].min.y)} (attendu 0 ±0.05) — compilation refusée.");
                    float y0 = Mathf.Max(0f, postBounds[a].min.y - 0.05f);
                    float y1 = postBounds[a].max.y + 0.15f;
                    var bc = new Vector2(feetPairLat, CentreDeProfondeur(y0, y1, postCenters[a].x, Mathf.Max(moduleHalves[a], 0.15f)));
                    float rayonCuit = new Vector2(postCenters[a].x - bc.x, postCenters[a].z - bc.y).magnitude;
                    float azimut = Mathf.Atan2(postCenters[a].x - bc.x, postCenters[a].z - bc.y) * Mathf.Rad2Deg;
                    float silhouettePied = 0.5f * (Silhouette(azimut, y0, y1, bc) + Silhouette(-azimut, y0, y1, bc));
                    // Example: baked radius 0.5 and silhouette 1.0 give a ratio of 0.5, which
                    // VerifierRapportDuPied accepts.
                    float rapport = rayonCuit / Mathf.Max(silhouettePied, 0.001f);
                    report($"- Gate pied {moduleLabels[a]} : rayon cuit {F(rayonCuit)} u, silhouette {F(silhouettePied)} u, rapport rentré {F(rapport)} (attendu [0.35;0.85]).");
                    VerifierRapportDuPied(moduleLabels[a], rapport, slugImportJuge);
                }
                // Mathf.Sign returns 1 for 0, so a hand centred exactly on the axis counts as the
                // positive side.
                if (Mathf.Sign(postCenters[0].x) * Mathf.Sign(postCenters[1].x) >= 0f)
                    throw new InvalidOperationException("Assertion extrémités : les DEUX mains sont du même côté latéral.");
                // Feet are compared with their pair centre rather than the root axis, since that
                // centre may be shifted toward the face.
                if (Mathf.Sign(postCenters[2].x - feetPairLat) * Mathf.Sign(postCenters[3].x - feetPairLat) >= 0f)
                    throw new InvalidOperationException(
                        $"Assertion extrémités : les DEUX pieds sont du même côté latéral du centre de la paire ({F(feetPairLat)}).");
                // The two soles must agree within 0.04 units.
                if (Mathf.Abs(postBounds[2].min.y - postBounds[3].min.y) > 0.04f)
                    throw new InvalidOperationException(
                        $"GATE sol pieds : semelles G/D incohérentes ({F(postBounds[2].min.y)} / {F(postBounds[3].min.y)}) — compilation refusée.");
                // Each of the six pairs among the four modules must be at least 0.6 times the sum
                // of their half-sizes apart; halves of 0.2 and 0.3 need 0.3 units.
                for (int i = 0; i < moduleRenderers.Length; i++)
                {
                    for (int j = i + 1; j < moduleRenderers.Length; j++)
                    {
                        float ecart3D = Vector3.Distance(postCenters[i], postCenters[j]);
                        float ecartMin = 0.6f * (moduleHalves[i] + moduleHalves[j]);
                        if (ecart3D < ecartMin)
                            throw new InvalidOperationException(
                                $"GATE distinction : {moduleLabels[i]} et {moduleLabels[j]} se superposent (écart 3D {F(ecart3D)} u < {F(ecartMin)}) — compilation refusée.");
                    }
                }
                // The hand midpoint uses idle positions and the feet midpoint uses baked ones.
                // Unequal daylight beyond its tolerance is only reported, while the two centring
                // limits throw.
                float milieuMains = (postCenters[0].x + handIdleDelta[0].x + (postCenters[1].x + handIdleDelta[1].x)) * 0.5f;
                float milieuPieds = (postCenters[2].x + postCenters[3].x) * 0.5f;
                float ecartPieds = milieuPieds - feetPairLat;
                float ecartJours = Mathf.Abs(handDaylightIdle[0] - handDaylightIdle[1]);
                float asymContour = Mathf.Abs(handOutlineLat[0] - handOutlineLat[1]);
                // Example: half-hands of 0.2 each and an outline asymmetry of 0.05 allow a
                // daylight difference of up to 0.17.
                float toleranceJours = 0.3f * (moduleHalves[0] + moduleHalves[1]) + asymContour;
                if (ecartJours > toleranceJours)
                    report($"- ⚠ AVERTISSEMENT jours G/D asymétriques : {F(handDaylightIdle[0])} / {F(handDaylightIdle[1])} u (écart {F(ecartJours)} > {F(toleranceJours)}) — toléré (asymétrie d'identité, directive Varlin 27/08) ; sûreté par main déjà prouvée en amont.");
                if (Mathf.Abs(milieuMains) > 0.15f)
                    throw new InvalidOperationException(
                        $"GATE centrage : milieu des MAINS (idle) à {F(milieuMains)} u de l'axe root (> 0,15 backstop) — compilation refusée.");
                if (Mathf.Abs(ecartPieds) > 0.06f)
                    throw new InvalidOperationException(
                        $"GATE centrage : milieu du SUPPORT DES PIEDS à {F(ecartPieds)} u du centre de la paire {F(feetPairLat)} (> 0,06) — compilation refusée.");
                report($"- Assertions extrémités : dégagement mains/pieds + séparation mains-pieds + sol + côtés + distinction OK ; CENTRAGE : milieu mains (idle) {F(milieuMains)} u de l'axe root (backstop 0,15 — le contrat des mains est l'ÉGALITÉ DES JOURS par côté, pas le centrage sur la façade : leur placement est inchangé par la correction du 29/08), jours G/D {F(handDaylightIdle[0])}/{F(handDaylightIdle[1])} u (écart {F(ecartJours)} ≤ {F(toleranceJours)} ✓, dont asym. contour mesurée {F(asymContour)}), milieu support pieds {F(milieuPieds)} u de l'axe root = {F(ecartPieds)} u du centre de la paire {F(feetPairLat)} (≤ 0,06 ✓) ; écart pieds↔façade résiduel {F(milieuPieds - faceLatRaw)} u.");

                // Boomerangs : même relation à la main, mise à l'échelle avec elle.
                var boomerangNames = new[] { "BoomerangL", "BoomerangR" };
                for (int main = 0; main < 2; main++)
                {
                    var boomerang = FindDeep(clone.transform, boomerangNames[main]);
                    if (boomerang == null)
                        throw new InvalidOperationException(
                            $"Boomerang introuvable : {boomerangNames[main]} — réconciliation main↔arme impossible, compilation refusée.");
                    var mainAvant = meshSpace.TransformPoint(
                        rightC * preBounds[main].center.x + Vector3.up * preBounds[main].center.y + frontC * preBounds[main].center.z);
                    var mainApres = meshSpace.TransformPoint(
                        rightC * postCenters[main].x + Vector3.up * postCenters[main].y + frontC * postCenters[main].z);
                    // The boomerang gets the same scaling about the hand's pivot and the same
                    // delta as the hand mesh. The error compares its new position with the baked
                    // hand centre plus the scaled original hand-to-boomerang offset, and must stay
                    // within 0.12 units.
                    var relation = boomerang.position - mainAvant;
                    plannedDeltas.TryGetValue(moduleRenderers[main], out Vector3 deltaMain);
                    var avant = boomerang.position;
                    boomerang.position = pivotWorlds[main] + (avant - pivotWorlds[main]) * extremityScale + deltaMain;
                    var erreur = boomerang.position - mainApres - relation * extremityScale;
                    report($"- Boomerang {boomerangNames[main]} réconcilié : {V(avant)} → {V(boomerang.position)} (relation native ×{F(extremityScale)}, erreur mécanique {F(erreur.magnitude)} u).");
                    if (erreur.magnitude > 0.12f)
                        throw new InvalidOperationException(
                            $"GATE boomerang {boomerangNames[main]} : relation main↔arme incohérente (erreur {F(erreur.magnitude)} u > 0.12) — compilation refusée.");
                }

                // Proxies : chaque module est rebindé sur un os proxy suivi par un HermesExtremityFollower.
                var proxyNames = new[] { "HermesHandProxy_L", "HermesHandProxy_R", "HermesFootProxy_L", "HermesFootProxy_R" };
                // Filled only for hands. Feet have no separate mesh bone and leave their slot
                // null.
                var pendingMeshBones = new Transform[moduleRenderers.Length];
                for (int a = 0; a < moduleRenderers.Length; a++)
                {
                    await tranches.Point("extremites-proxy", false);
                    var moduleSmr = moduleRenderers[a];
                    bool isFootModule = moduleIsFoot[a];
                    // A hand must have exactly one bone. Feet may have several, which are
                    // collapsed onto one proxy bone below.
                    if (!isFootModule && (moduleSmr.bones == null || moduleSmr.bones.Length != 1))
                        throw new InvalidOperationException(
                            $"Proxy {moduleLabels[a]} : main non mono-os — contrat donneur rompu, compilation refusée.");
                    var moduleJoint = moduleSmr.rootBone != null ? moduleSmr.rootBone : moduleSmr.bones[0];
                    plannedDeltas.TryGetValue(moduleSmr, out Vector3 deltaModule);
                    var moduleMesh = moduleSmr.sharedMesh;
                    // A module that BakeExtremityMesh did not copy (name not ending in _Anchored)
                    // is copied now, so the rebinding below edits a copy. The copy joins
                    // bakedMeshes for cleanup.
                    if (!moduleMesh.name.EndsWith("_Anchored"))
                    {
                        moduleMesh = UnityEngine.Object.Instantiate(moduleMesh);
                        moduleMesh.name = moduleSmr.sharedMesh.name + "_Anchored";
                        moduleSmr.sharedMesh = moduleMesh;
                        bakedMeshes.Add(moduleMesh);
                    }
                    var proxyGo = new GameObject(proxyNames[a]);
                    proxyGo.transform.SetParent(animator.transform, false);
                    // The proxy follows the joint through the same scaling about the module pivot
                    // plus the same delta, and takes the joint's rotation.
                    var proxyPosition = pivotWorlds[a] + (moduleJoint.position - pivotWorlds[a]) * extremityScale + deltaModule;
                    proxyGo.transform.SetPositionAndRotation(proxyPosition, moduleJoint.rotation);
                    var moduleVerts = moduleMesh.vertices;
                    if (!isFootModule)
                    {
                        var meshBoneGo = new GameObject(proxyNames[a] + "_Mesh");
                        meshBoneGo.transform.SetParent(animator.transform, false);
                        meshBoneGo.transform.SetPositionAndRotation(proxyGo.transform.position, proxyGo.transform.rotation);
                        // The new bindpose maps vertices through the old joint binding into world
                        // space and then into the mesh bone's space. The hand therefore renders as
                        // before, with its only bone now the mesh bone at the proxy pose.
                        var bindpose = meshBoneGo.transform.worldToLocalMatrix * moduleJoint.localToWorldMatrix * moduleMesh.bindposes[0];
                        moduleMesh.bindposes = new[] { bindpose };
                        moduleSmr.bones = new[] { meshBoneGo.transform };
                        moduleSmr.rootBone = meshBoneGo.transform;
                        var boundsMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                        var boundsMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                        for (int v = 0; v < moduleVerts.Length; v++)
                        {
                            var p = bindpose.MultiplyPoint3x4(moduleVerts[v]);
                            boundsMin = Vector3.Min(boundsMin, p);
                            boundsMax = Vector3.Max(boundsMax, p);
                        }
                        // Local bounds come from the vertices mapped through the new bindpose, in
                        // the mesh bone's space.
                        moduleSmr.localBounds = new Bounds((boundsMin + boundsMax) * 0.5f, boundsMax - boundsMin);
                        pendingMeshBones[a] = meshBoneGo.transform;
                    }
                    else
                    {
                        // Feet: each vertex is skinned with the current bone matrices and stored
                        // in proxy-local space. With one bone at weight 1 and an identity
                        // bindpose, the proxy alone then carries the foot.
                        var bones = moduleSmr.bones;
                        var bindposes = moduleMesh.bindposes;
                        var skins = new Matrix4x4[bones.Length];
                        for (int k = 0; k < bones.Length; k++)
                            skins[k] = bones[k].localToWorldMatrix * bindposes[k];
                        var footWeights = moduleMesh.boneWeights;
                        var toProxy = proxyGo.transform.worldToLocalMatrix;
                        var footNormals = moduleMesh.normals;
                        var footTangents = moduleMesh.tangents;
                        bool footHasNormals = footNormals != null && footNormals.Length == moduleVerts.Length;
                        bool footHasTangents = footTangents != null && footTangents.Length == moduleVerts.Length;
                        var footMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                        var footMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                        await tranches.Calculer(
                            "extremites-proxy-pied",
                            () =>
                            {
                                for (int v = 0; v < moduleVerts.Length; v++)
                                {
                                    var poids = footWeights[v];
                                    // Slot 0 is always applied; the other slots only when their
                                    // weight is positive.
                                    var monde = skins[poids.boneIndex0].MultiplyPoint3x4(moduleVerts[v]) * poids.weight0;
                                    if (poids.weight1 > 0f)
                                        monde += skins[poids.boneIndex1].MultiplyPoint3x4(moduleVerts[v]) * poids.weight1;
                                    if (poids.weight2 > 0f)
                                        monde += skins[poids.boneIndex2].MultiplyPoint3x4(moduleVerts[v]) * poids.weight2;
                                    if (poids.weight3 > 0f)
                                        monde += skins[poids.boneIndex3].MultiplyPoint3x4(moduleVerts[v]) * poids.weight3;
                                    var pointProxy = toProxy.MultiplyPoint3x4(monde);
                                    moduleVerts[v] = pointProxy;
                                    if (footHasNormals || footHasTangents)
                                    {
                                        // Normals use the inverse-transpose of the blended skin
                                        // matrix combined with the move into proxy space. Tangents
                                        // use that matrix directly and keep their w.
                                        var skin = Madd(skins[poids.boneIndex0], poids.weight0);
                                        if (poids.weight1 > 0f)
                                            skin = MaddInto(skin, skins[poids.boneIndex1], poids.weight1);
                                        if (poids.weight2 > 0f)
                                            skin = MaddInto(skin, skins[poids.boneIndex2], poids.weight2);
                                        if (poids.weight3 > 0f)
                                            skin = MaddInto(skin, skins[poids.boneIndex3], poids.weight3);
                                        var versProxy = toProxy * skin;
                                        if (footHasNormals)
                                            footNormals[v] = versProxy.inverse.transpose.MultiplyVector(footNormals[v]).normalized;
                                        if (footHasTangents)
                                        {
                                            var tangent = versProxy.MultiplyVector(new Vector3(
                                                footTangents[v].x,
                                                footTangents[v].y,
                                                footTangents[v].z)).normalized;
                                            footTangents[v] = new Vector4(tangent.x, tangent.y, tangent.z, footTangents[v].w);
                                        }
                                    }
                                    footMin = Vector3.Min(footMin, pointProxy);
                                    footMax = Vector3.Max(footMax, pointProxy);
                                }
                            });
                        moduleMesh.vertices = moduleVerts;
                        if (footHasNormals)
                            moduleMesh.normals = footNormals;
                        if (footHasTangents)
                            moduleMesh.tangents = footTangents;
                        // Every vertex is bound to bone 0 with weight 1, matching the single proxy
                        // bone set just below.
                        var poidsProxy = new BoneWeight[moduleVerts.Length];
                        for (int k = 0; k < poidsProxy.Length; k++)
                            poidsProxy[k] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
                        moduleMesh.boneWeights = poidsProxy;
                        moduleMesh.bindposes = new[] { Matrix4x4.identity };
                        moduleMesh.RecalculateBounds();
                        moduleSmr.bones = new[] { proxyGo.transform };
                        moduleSmr.rootBone = proxyGo.transform;
                        moduleSmr.localBounds = new Bounds((footMin + footMax) * 0.5f, footMax - footMin);
                    }
                    // One follower per module is added to the clone root. It gets the original
                    // joint, the proxy and, for hands only, the mesh bone, and records its rest
                    // pose once all three are set.
                    var follower = clone.AddComponent<HermesExtremityFollower>();
                    follower.characterRoot = clone.transform;
                    follower.joint = moduleJoint;
                    follower.proxy = proxyGo.transform;
                    follower.meshBone = pendingMeshBones[a];
                    follower.CaptureRestPose();
                    if (!isFootModule)
                    {
                        // Reparenting keeps the boomerang's world position, so it follows the hand
                        // proxy from its reconciled place. CharacterPlayer's hand joints are
                        // redirected to the proxies when that component exists.
                        FindDeep(clone.transform, boomerangNames[a]).SetParent(proxyGo.transform, true);
                        var player = clone.GetComponent<CharacterPlayer>();
                        if (player != null)
                        {
                            if (a == 0)
                                player.leftHandJoint = proxyGo.transform;
                            else
                                player.rightHandJoint = proxyGo.transform;
                        }
                    }
                    report($"- Proxy {moduleLabels[a]} : rebindé sur {proxyGo.name}" + (isFootModule ? " (multi-os effondré, suivi cheville)" : " (mono-os, boomerang re-parenté, handJoint re-pointé)") + ", follower câblé.");
                    await tranches.Point("extremites-proxy", true);
                }
                tranches.Finir("extremites-fin");
                return bakedMeshes;

                // Same reset as RestoreFabricationPose, but from the local copy taken at the
                // start.
                void RestaurerPose()
                {
                    foreach (var t in clone.GetComponentsInChildren<Transform>(true))
                    {
                        if (pose.TryGetValue(t, out var enregistre))
                        {
                            t.localPosition = enregistre.Item1;
                            t.localRotation = enregistre.Item2;
                        }
                    }
                }

                // Bornes d'un module cuit, dans le repère canonique (latéral, hauteur, front).
                Bounds MesurerModule(SkinnedMeshRenderer module)
                {
                    var cuisson = new Mesh();
                    try
                    {
                        module.BakeMesh(cuisson, true);
                        var points = cuisson.vertices;
                        var versMonde = module.transform.localToWorldMatrix;
                        // Baked vertices come out in the renderer's local space with scale
                        // applied. They go to world, then into mesh space in place, then into
                        // canonical coordinates before the box is taken.
                        for (int i = 0; i < points.Length; i++)
                            points[i] = versMonde.MultiplyPoint3x4(points[i]);
                        meshSpace.InverseTransformPoints(points);
                        var bornesMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                        var bornesMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                        for (int i = 0; i < points.Length; i++)
                        {
                            var point = points[i];
                            var canon = new Vector3(Vector3.Dot(point, rightC), point.y, Vector3.Dot(point, frontC));
                            bornesMin = Vector3.Min(bornesMin, canon);
                            bornesMax = Vector3.Max(bornesMax, canon);
                        }
                        var bornes = default(Bounds);
                        bornes.SetMinMax(bornesMin, bornesMax);
                        return bornes;
                    }
                    finally
                    {
                        UnityEngine.Object.DestroyImmediate(cuisson);
                    }
                }

                // Centre de profondeur du noyau dans une bande de hauteur, corridor latéral élargi au besoin.
                float CentreDeProfondeur(float y0, float y1, float latCenter, float corridorHalf)
                {
                    // The corridor around latCenter widens 1, 2 and 4 times, then drops the
                    // lateral filter. The first try with 12 core points in the band wins.
                    float[] elargissements = { 1f, 2f, 4f, float.MaxValue };
                    for (int e = 0; e < elargissements.Length; e++)
                    {
                        var profondeurs = new List<float>();
                        for (int v = 0; v < localVertices.Length; v++)
                        {
                            if (protrusion[v]) continue;
                            var point = localVertices[v];
                            if (point.y < y0 || point.y > y1) continue;
                            if (elargissements[e] < float.MaxValue
                                && Mathf.Abs(Vector3.Dot(point, rightC) - latCenter) > corridorHalf * elargissements[e])
                                continue;
                            profondeurs.Add(Vector3.Dot(point, frontC));
                        }
                        if (profondeurs.Count >= 12)
                        {
                            profondeurs.Sort();
                            // Mean of the 10th and 90th percentile depths; for 20 points these are
                            // the sorted entries at indices 2 and 18.
                            return (profondeurs[(int)(profondeurs.Count * 0.1f)]
                                + profondeurs[Mathf.Min(profondeurs.Count - 1, (int)(profondeurs.Count * 0.9f))]) * 0.5f;
                        }
                    }
                    throw new InvalidOperationException(
                        $"Noyau vide dans la bande y [{F(y0)};{F(y1)}] — centre de profondeur impossible, compilation refusée.");
                }

                // Centre latéral d'une paire : façade bornée au demi-écart latéral du noyau.
                float CentreLateralDesPaires(float y0, float y1, string label)
                {
                    // Without a face anchor the pair centre stays at 0. Otherwise the face's
                    // lateral position is clamped to half the core's lateral spread in the band.
                    // Example: a face at 0.3 with the core from -0.4 to 0.4 keeps 0.3; with the
                    // core from -0.2 to 0.2 it is clamped to 0.2.
                    if (!faceCenterLocal.HasValue)
                    {
                        report($"- Centre latéral des paires ({label}) : pas d'ancre faciale — centre laissé sur l'axe root.");
                        return 0f;
                    }
                    float latMin = float.MaxValue;
                    float latMax = float.MinValue;
                    int compte = 0;
                    for (int v = 0; v < localVertices.Length; v++)
                    {
                        if (protrusion[v]) continue;
                        var point = localVertices[v];
                        if (point.y < y0 || point.y > y1) continue;
                        float lat = Vector3.Dot(point, rightC);
                        latMin = Mathf.Min(latMin, lat);
                        latMax = Mathf.Max(latMax, lat);
                        compte++;
                    }
                    if (compte < 12)
                        throw new InvalidOperationException(
                            $"Noyau vide dans la bande y [{F(y0)};{F(y1)}] ({label}) — borne du déport latéral impossible, compilation refusée.");
                    float borne = 0.5f * (latMax - latMin);
                    float retenu = Mathf.Clamp(faceLatRaw, -borne, borne);
                    report($"- Centre latéral des paires ({label}) : façade à {F(faceLatRaw)} u, borne ±{F(borne)} u (demi-écart latéral du noyau, bande y [{F(y0)};{F(y1)}]) → centre retenu {F(retenu)} u" + (Mathf.Abs(retenu - faceLatRaw) > 1e-6f ? " ⚠ BORNÉ." : "."));
                    return retenu;
                }

                // Rayon de silhouette (98e centile) du noyau à un azimut donné, secteur élargi au besoin.
                float Silhouette(float azimuthDeg, float y0, float y1, Vector2 bandCenter)
                {
                    // Sectors of ±12, ±25 and ±40 degrees around the azimuth are tried in turn,
                    // with azimuths measured from bandCenter.
                    float[] secteurs = { 12f, 25f, 40f };
                    for (int s = 0; s < secteurs.Length; s++)
                    {
                        var rayons = new List<float>();
                        for (int v = 0; v < localVertices.Length; v++)
                        {
                            if (protrusion[v]) continue;
                            var point = localVertices[v];
                            if (point.y < y0 || point.y > y1) continue;
                            float dx = Vector3.Dot(point, rightC) - bandCenter.x;
                            float dz = Vector3.Dot(point, frontC) - bandCenter.y;
                            if (Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, azimuthDeg)) > secteurs[s])
                                continue;
                            rayons.Add(Mathf.Sqrt(dx * dx + dz * dz));
                        }
                        if (rayons.Count >= 12)
                        {
                            rayons.Sort();
                            // The 98th percentile radius; for 100 sorted radii this is index 98.
                            return rayons[Mathf.Min(rayons.Count - 1, (int)(rayons.Count * 0.98f))];
                        }
                    }
                    throw new InvalidOperationException(
                        $"Silhouette du corps introuvable à l'azimut {F(azimuthDeg)}° (bande y [{F(y0)};{F(y1)}]) — compilation refusée.");
                }

                // Solve des mains : hauteur, centre de profondeur, azimut et rayon cible d'après le contour idle.
                void ResoudreMains()
                {
                    // Per hand: raises the target height, finds the core depth centre in that
                    // band, takes the bind azimuth and the wider mirrored silhouette, then solves
                    // the bind radius that puts the hand's inner edge just outside the idle
                    // outline. A second loop rejects hands that would float too far out.
                    var bordInterieur = new float[2];
                    var deltaSortant = new float[2];
                    var demiMains = new float[2];
                    for (int main = 0; main < 2; main++)
                    {
                        var pre = preBounds[main];
                        var centre = pre.center;
                        float demi = 0.5f * Mathf.Max(pre.size.x, pre.size.z) * extremityScale;
                        demiMains[main] = demi;
                        // The bind centre raised by 0.35 of the core height. A non-zero height
                        // adjustment is added after it and logged.
                        handTargetY[main] = centre.y + 0.35f * coreHeight;
                        var reglage = reglagesDuSolve[main];
                        if (reglage.y != 0f)
                        {
                            lignesDuSolve.Add($"REGLAGE_IMPORT slug={slugImportJuge} {moduleLabels[main]} hauteur avant={F(handTargetY[main])} apres={F(handTargetY[main] + reglage.y)}");
                            handTargetY[main] += reglage.y;
                        }
                        float demiBande = 0.65f * Mathf.Max(pre.size.y, 0.2f);
                        float y0 = Mathf.Max(0f, handTargetY[main] - demiBande);
                        float y1 = handTargetY[main] + demiBande;
                        // The depth centre is measured in the raised band around this hand's
                        // lateral position, with a corridor of at least 0.15.
                        handBc[main] = new Vector2(handsPairLat, CentreDeProfondeur(y0, y1, centre.x, Mathf.Max(demi, 0.15f)));
                        if (reglage.z != 0f)
                        {
                            lignesDuSolve.Add($"REGLAGE_IMPORT slug={slugImportJuge} {moduleLabels[main]} profondeur avant={F(handBc[main].y)} apres={F(handBc[main].y + reglage.z)}");
                            handBc[main].y += reglage.z;
                        }
                        // The azimuth is measured from the mesh origin, not from handBc. Its sine
                        // decides the hand's side, and a sine of exactly 0 counts as the positive
                        // side.
                        handAzimuth[main] = Mathf.Atan2(centre.x, centre.z) * Mathf.Rad2Deg;
                        float sin = Mathf.Sin(handAzimuth[main] * Mathf.Deg2Rad);
                        handSilhouette[main] = Mathf.Max(
                            Silhouette(handAzimuth[main], y0, y1, handBc[main]),
                            Silhouette(-handAzimuth[main], y0, y1, handBc[main]));
                        // Outward idle shift: the lateral joint shift, sign-flipped on the
                        // negative side.
                        deltaSortant[main] = handIdleDelta[main].x * (sin < 0f ? -1f : 1f);
                        float yIdle = handTargetY[main] + handIdleDelta[main].y;
                        float demiIdle = 0.5f * Mathf.Max(pre.size.y, 0.2f);
                        float idleLo = Mathf.Max(0f, yIdle - demiIdle);
                        float idleHi = yIdle + demiIdle;
                        float cote = sin < 0f ? -1f : 1f;
                        float focusLat = idleFocusCanon.x * cote;
                        var pentes = new List<float>(256);
                        for (int v = 0; v < idleBodyCanon.Length; v++)
                        {
                            var point = idleBodyCanon[v];
                            if (point.y < idleLo || point.y > idleHi) continue;
                            float profondeur = idleCamDist - (point.z - idleFocusCanon.z);
                            if (profondeur < 0.5f) continue;
                            pentes.Add((point.x * cote - focusLat) / profondeur);
                        }
                        // At least 12 idle points in the band are needed to take a percentile
                        // outline.
                        if (pentes.Count < 12)
                            throw new InvalidOperationException(
                                $"GATE main {moduleLabels[main]} : contour latéral vide à la bande idle [{F(idleLo)};{F(idleHi)}] — compilation refusée.");
                        pentes.Sort();
                        float pente = pentes[Mathf.Min(pentes.Count - 1, (int)(pentes.Count * 0.95f))];
                        float centreLat = handBc[main].x * cote;
                        // Lowest inner edge allowed: the core silhouette plus 0.7 half-hand along
                        // the lateral direction, moved by the idle shift, minus one half-hand.
                        float bordMin = centreLat + (handSilhouette[main] + 0.7f * demi) * Mathf.Abs(sin) + deltaSortant[main] - demi;
                        float cos = Mathf.Cos(handAzimuth[main] * Mathf.Deg2Rad);
                        float rayon = 0f;
                        float contour = 0f;
                        float distance = idleCamDist;
                        // Two passes, because the outline depends on the hand's camera distance,
                        // which depends on the radius being solved. The second pass uses the depth
                        // from the first radius. The 0.35 floor on the divisor bounds the radius
                        // for hands near the front axis.
                        for (int iteration = 0; iteration < 2; iteration++)
                        {
                            contour = focusLat + pente * distance;
                            bordInterieur[main] = Mathf.Max(contour, bordMin);
                            // Example: inner edge 1.0, half-hand 0.2, outward shift 0.1, centre
                            // lateral 0 and sine 0.8 give (1.0 + 0.23 - 0.1) / 0.8 = 1.4125.
                            rayon = (bordInterieur[main] + 1.15f * demi - deltaSortant[main] - centreLat) / Mathf.Max(0.35f, Mathf.Abs(sin));
                            float profondeurMain = handBc[main].y + cos * rayon + handIdleDelta[main].z;
                            distance = Mathf.Max(0.5f, idleCamDist - (profondeurMain - idleFocusCanon.z));
                        }
                        handOutlineIdle[main] = contour;
                        if (reglage.x != 0f)
                        {
                            // A radius adjustment is a lateral offset divided by the same floored
                            // sine, so it moves the hand sideways by that offset.
                            float regle = rayon + reglage.x / Mathf.Max(0.35f, Mathf.Abs(sin));
                            lignesDuSolve.Add($"REGLAGE_IMPORT slug={slugImportJuge} {moduleLabels[main]} rayon avant={F(rayon)} apres={F(regle)}");
                            rayon = regle;
                        }
                        handTargetRadius[main] = rayon;
                    }
                    for (int main = 0; main < 2; main++)
                    {
                        // Rejects a radius more than six half-hands beyond the silhouette, such as
                        // 1.3 past it with a half-hand of 0.2.
                        if (handTargetRadius[main] - handSilhouette[main] > 6f * demiMains[main])
                            throw new InvalidOperationException(
                                $"GATE main {moduleLabels[main]} : l'ancrage idle exigerait un dégagement radial de {F(handTargetRadius[main] - handSilhouette[main])} u (> 6×demi-main) — flottement excessif, compilation refusée.");
                        lignesDuSolve.Add($"- Solve main {moduleLabels[main]} (pose idle t*, perspectif, contour p95) : contour équiv {F(handOutlineIdle[main])} u (Δ idle lat sortant {F(deltaSortant[main])}, Δy {F(handIdleDelta[main].y)}), bord intérieur À L'IDLE {F(bordInterieur[main])} u + liseré 0,15×demi-main → rayon bind {F(handTargetRadius[main])} u (silhouette {F(handSilhouette[main])}).");
                    }
                }
            }
            catch
            {
                // Destroys every mesh created so far, from the bakes and from the proxy copies,
                // then rethrows the original exception.
                foreach (var mesh in bakedMeshes)
                {
                    if (mesh != null)
                        UnityEngine.Object.DestroyImmediate(mesh);
                }
                throw;
            }
        }

        /// <summary>Cuit échelle et déplacement d'un module mono-os dans ses sommets (copie "_Anchored").</summary>
        private static Mesh BakeExtremityMesh(
            SkinnedMeshRenderer smr,
            Vector3 deltaWorld,
            float scale,
            Vector3 pivotWorld,
            Action<string> report)
        {
            // Returns null without touching the renderer when the delta is exactly zero and the
            // scale is about 1. Otherwise a copy of the shared mesh replaces it, with its vertices
            // moved so that its bones render them scaled about the pivot and shifted. Renderers
            // with several bones go to the multi-bone variant.
            if (deltaWorld == Vector3.zero && Mathf.Approximately(scale, 1f))
                return null;
            if (smr == null || smr.sharedMesh == null || smr.bones == null || smr.bones.Length == 0)
                throw new InvalidOperationException(
                    $"Cuisson extrémité impossible (renderer/mesh/os absents : {(smr != null ? smr.name : "null")}) alors qu'un offset était planifié.");
            if (smr.bones.Length > 1)
                return BakeExtremityMeshMultiBone(smr, deltaWorld, scale, pivotWorld, report);
            var bone = smr.bones[0];
            var root = smr.rootBone != null ? smr.rootBone : bone;
            var source = smr.sharedMesh;
            var baked = UnityEngine.Object.Instantiate(source);
            try
            {
                baked.name = source.name + "_Anchored";
                // The single-bone path maps every vertex to world through bone times bindpose[0],
                // as if all vertices were bound fully to that bone. The inverse brings each moved
                // point back, and the bindposes and weights stay as they were.
                var toWorld = bone.localToWorldMatrix * source.bindposes[0];
                var fromWorld = toWorld.inverse;
                var vertices = baked.vertices;
                var boundsMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var boundsMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < vertices.Length; i++)
                {
                    var world = toWorld.MultiplyPoint3x4(vertices[i]);
                    // Example: a point 0.2 above the pivot with scale 1.1 and a delta of (0.5, 0,
                    // 0) ends 0.22 above the pivot and 0.5 to the side.
                    var moved = pivotWorld + (world - pivotWorld) * scale + deltaWorld;
                    vertices[i] = fromWorld.MultiplyPoint3x4(moved);
                    // Bounds are gathered in the root bone's space so they can be used directly as
                    // the renderer's localBounds.
                    var local = root.InverseTransformPoint(moved);
                    boundsMin = Vector3.Min(boundsMin, local);
                    boundsMax = Vector3.Max(boundsMax, local);
                }
                baked.vertices = vertices;
                baked.RecalculateBounds();
                smr.sharedMesh = baked;
                smr.localBounds = new Bounds((boundsMin + boundsMax) * 0.5f, boundsMax - boundsMin);
                return baked;
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(baked);
                throw;
            }
        }

        /// <summary>Variante multi-os : chaque sommet passe par sa matrice de skin pondérée.</summary>
        private static Mesh BakeExtremityMeshMultiBone(
            SkinnedMeshRenderer smr,
            Vector3 deltaWorld,
            float scale,
            Vector3 pivotWorld,
            Action<string> report)
        {
            // Each vertex uses the weighted sum of its bones' skin matrices. The moved point goes
            // back through the inverse of that same blended matrix, so skinning with the same
            // bones and weights at this pose reproduces the moved point.
            var source = smr.sharedMesh;
            var weights = source.boneWeights;
            if (weights == null || weights.Length != source.vertexCount)
                throw new InvalidOperationException($"Cuisson multi-os : boneWeights absents ({smr.name}).");
            var bindposes = source.bindposes;
            var bones = smr.bones;
            var skins = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                skins[i] = bones[i].localToWorldMatrix * bindposes[i];
            var root = smr.rootBone != null ? smr.rootBone : bones[0];
            var baked = UnityEngine.Object.Instantiate(source);
            try
            {
                baked.name = source.name + "_Anchored";
                var vertices = baked.vertices;
                var boundsMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var boundsMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < vertices.Length; i++)
                {
                    var w = weights[i];
                    // Slot 0 is always used; the others only when their weight is positive, as in
                    // the foot proxy pass.
                    var skin = Madd(skins[w.boneIndex0], w.weight0);
                    if (w.weight1 > 0f) skin = MaddInto(skin, skins[w.boneIndex1], w.weight1);
                    if (w.weight2 > 0f) skin = MaddInto(skin, skins[w.boneIndex2], w.weight2);
                    if (w.weight3 > 0f) skin = MaddInto(skin, skins[w.boneIndex3], w.weight3);
                    var world = skin.MultiplyPoint3x4(vertices[i]);
                    var moved = pivotWorld + (world - pivotWorld) * scale + deltaWorld;
                    vertices[i] = skin.inverse.MultiplyPoint3x4(moved);
                    var local = root.InverseTransformPoint(moved);
                    boundsMin = Vector3.Min(boundsMin, local);
                    boundsMax = Vector3.Max(boundsMax, local);
                }
                baked.vertices = vertices;
                baked.RecalculateBounds();
                smr.sharedMesh = baked;
                smr.localBounds = new Bounds((boundsMin + boundsMax) * 0.5f, boundsMax - boundsMin);
                report($"- Cuisson extrémité MULTI-OS ({smr.name}, {bones.Length} os) : delta {F(deltaWorld.magnitude)} u, échelle ×{F(scale)}.");
                return baked;
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(baked);
                throw;
            }
        }

        /// <summary>
        /// Scales all 16 entries, bottom row included. A sum of such terms with weights adding to 1
        /// keeps that row at (0, 0, 0, 1).
        /// </summary>
        private static Matrix4x4 Madd(Matrix4x4 m, float w)
        {
            for (int i = 0; i < 16; i++)
                m[i] *= w;
            return m;
        }

        /// <summary>
        /// Adds a weighted matrix entry by entry. The matrices are structs, so acc is a copy and
        /// must be taken from the return value.
        /// </summary>
        private static Matrix4x4 MaddInto(Matrix4x4 acc, Matrix4x4 m, float w)
        {
            for (int i = 0; i < 16; i++)
                acc[i] += m[i] * w;
            return acc;
        }

        /// <summary>
        /// Clears the table and records every transform under the root, inactive ones included.
        /// </summary>
        public static void SnapshotFabricationPose(Transform cloneRoot)
        {
            FabricationPose.Clear();
            foreach (var t in cloneRoot.GetComponentsInChildren<Transform>(true))
                FabricationPose[t] = (t.localPosition, t.localRotation);
        }

        /// <summary>
        /// Transforms missing from the snapshot, such as proxies created later, keep their values.
        /// Scale is neither recorded nor restored.
        /// </summary>
        public static void RestoreFabricationPose(Transform cloneRoot)
        {
            foreach (var t in cloneRoot.GetComponentsInChildren<Transform>(true))
            {
                if (FabricationPose.TryGetValue(t, out var enregistre))
                {
                    t.localPosition = enregistre.Item1;
                    t.localRotation = enregistre.Item2;
                }
            }
        }

        /// <summary>
        /// Depth-first, parent before children, returning the first transform whose name matches
        /// exactly. A null root returns null.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
                return null;
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static bool IsFinite(Vector3 vector)
        {
            return IsFinite(vector.x) && IsFinite(vector.y) && IsFinite(vector.z);
        }

        /// <summary>
        /// True unless the value is NaN or an infinity.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Three decimals with the invariant culture, so reports use a dot separator in every
        /// locale: 1.23456 gives 1.235.
        /// </summary>
        private static string F(float value)
        {
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a vector as three F values in parentheses.
        /// </summary>
        private static string V(Vector3 value)
        {
            return "(" + F(value.x) + ", " + F(value.y) + ", " + F(value.z) + ")";
        }

        /// <summary>
        /// Returns the zero vector for either hand, so the solve's height, depth and radius
        /// adjustments all stay at zero.
        /// </summary>
        internal static Vector3 ReglageDeMain(int main)
        {
            return Vector3.zero;
        }
    }
}
