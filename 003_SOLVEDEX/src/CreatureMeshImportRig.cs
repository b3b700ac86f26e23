/*
 * Turns an imported mesh into a skinned creature rig and, separately, measures a skull ellipsoid
 * from a raw point cloud. In Build, vertices are welded first, and every later step works on
 * welded indices. A shared per-vertex component array (`comp`) labels each welded vertex as body
 * (-1) or as part of a protrusion. Component analysis writes this array, and leg weighting, stub
 * legs, ear peaks and the face-anchor ray all read it back. Bones are collected as a flat list
 * whose parents always have smaller indices, then turned into Transforms, bindposes and weights
 * that are spread back to raw vertices. MeasureHeadFit takes another route: it rotates points to
 * Y-up, then calls MeasureSkullCloud, then FitSkullEllipsoid, which also reads the static
 * HatRadiusQuantile.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Rig des créatures de joueur importées.
///
/// Soude les sommets, ajuste des ellipsoïdes robustes du corps et de la tête, détecte les
/// protubérances (jambes, oreilles, queue, appendices), construit le squelette, les poids
/// de skinning et les ancres cosmétiques d'un <c>CreatureAvatar</c>.
///
/// Algorithme :
///  1. Soudure des sommets (clé arrondie Dictionary) → index soudé.
///  2. Graphe d'adjacence depuis les triangles.
///  3. Cou = bande la plus étroite ; ellipsoïdes tête et corps par médiane + 2×MAD×gonflement.
///  4. Distance extérieure : min(distance corps, distance tête).
///  5. Seuil protubérance = 0.065 × hauteur. Flood-fill du graphe thresholdé → composantes.
///  6. Analyse : anneau d'attache, BFS depuis l'attache, axe, L, rayons.
///     Insertion basse et axe descendant → Leg. Insertion haute et axe montant → Ear.
///     Appendice long → Tail. Sinon Appendage, ou rejet comme bruit.
///  7. Squelette : Root → Pelvis(0) → SpineMid(0.3) → Chest(0.58) → Neck(0.83) → Head(1.0)
///     puis jambes et chaînes pendulaires. Poids : CreatureSkinning.SpineWeight sur la pseudo-hauteur
///     le long de l'axe Pelvis→Head.
/// </summary>
public static class CreatureMeshImportRig
{
    /// <summary>Seuil de protubérance en fraction de la hauteur.</summary>
    public const float DefaultProtrusionRel = 0.065f;

    /// <summary>
    /// Si positif, quantile du rayon horizontal de la tête qui remplace les rayons x/z du crâne.
    /// </summary>
    public static float HatRadiusQuantile;

    /// <summary>Composantes plus petites que ceci sont réabsorbées dans la masse corporelle (bruit de maillage).</summary>
    private const int MinCompSize = 8;

    /// <summary>
    /// Part minimale de la largeur de la plus large île pour conserver une bande lors du rognage du crâne.
    /// </summary>
    public const float SkullSectionWidthMin = 0.35f;

    /// <summary>Nombre de bandes horizontales entre le cou et le sommet de la tête.</summary>
    private const int SkullBandCount = 48;

    /// <summary>Subdivisions de la grille 2D de mesure de largeur par bande.</summary>
    private const int SkullGridDiv = 24;

    /// <summary>Part minimale de la tête à exciser, sinon le sommet brut est conservé.</summary>
    private const float SkullMinTrimFraction = 0.04f;

    /// <summary>
    /// Fraction supérieure de l'axe cou→sommet dont les points forment le centroïde d'île.
    /// </summary>
    public const float SkullCentroidTopFraction = 1f / 3f;

    /// <summary>Nombre minimal de points pour accepter le centroïde d'île.</summary>
    public const int SkullCentroidMinPoints = 24;

    /// <summary>
    /// Mesure l'ellipsoïde du crâne d'un mesh importé (non modifié).
    /// </summary>
    public static void MeasureHeadFit(Mesh mesh, int upAxis, out Vector3 center, out Vector3 radii, out float neckCoordinate) {
        // The trim detail is computed anyway and simply dropped by this overload.
        SkullTrim trim;
        MeasureHeadFit(mesh, upAxis, out center, out radii, out neckCoordinate, out trim);
    }

    /// <summary>
    /// Mesure l'ellipsoïde du crâne d'un mesh importé (non modifié) et rend le détail du rognage.
    /// </summary>
    /// <param name="mesh">Mesh importé intact.</param>
    public static void MeasureHeadFit(Mesh mesh, int upAxis, out Vector3 center, out Vector3 radii, out float neckCoordinate, out SkullTrim trim) {
        if (mesh == null) throw new ArgumentNullException("mesh");
        // Only vertex positions are used; triangles play no part in the head fit.
        MeasureHeadFit(mesh.vertices, upAxis, out center, out radii, out neckCoordinate, out trim);
    }

    /// <summary>
    /// Variante sur un tableau de sommets ; <paramref name="upAxis"/> désigne l'axe vertical (0 = X, 1 = Y, 2 = Z).
    /// </summary>
    public static void MeasureHeadFit(Vector3[] source, int upAxis, out Vector3 center, out Vector3 radii, out float neckCoordinate, out SkullTrim trim) {
        // 0, 1 and 2 select X, Y or Z as the vertical axis; any other value would reach the
        // default branch of ToYUp and be treated as Y.
        if (upAxis < 0 || upAxis > 2) throw new ArgumentOutOfRangeException("upAxis");
        // Uses the same eight-point floor as MinCompSize, which is also the minimum
        // MeasureSkullCloud accepts before it returns null.
        if (source == null || source.Length < MinCompSize) throw new InvalidOperationException("MeasureHeadFit : mesh trop petit.");

        Vector3[] up = new Vector3[source.Length];
        // Every band, neck and trim computation below works along y, so the cloud is permuted so
        // that the chosen vertical axis becomes y.
        for (int i = 0; i < source.Length; i++) up[i] = ToYUp(source[i], upAxis);
        // A null cloud also covers fewer than eight points above the detected neck, not only a
        // flat cloud, although the exception text mentions only the height.
        SkullCloud cloud = MeasureSkullCloud(up);
        if (cloud == null) throw new InvalidOperationException("MeasureHeadFit : hauteur dégénérée.");

        Vector3 upCenter, upRadii;
        // Besides writing center and radii, the fit writes its radius and centroid results into
        // cloud.trim, so the trim must be read only after this call.
        FitSkullEllipsoid(cloud, out upCenter, out upRadii);
        trim = cloud.trim;
        center = FromYUp(upCenter, upAxis);
        // Radii are permuted with the same swizzle as positions, so each radius stays paired with
        // its axis in the caller's frame.
        radii = FromYUp(upRadii, upAxis);
        // No conversion is needed: in Y-up the y value is the coordinate on the caller's vertical
        // axis, and MeasureSkullCloud has already shifted it back to the original height.
        neckCoordinate = cloud.neckY;
    }

    /// <summary>
    /// Ellipsoïde du crâne d'un nuage en Y-haut. Centre et rayons médians sur les points rognés ;
    /// rayons horizontaux élargis à ceux de la tête complète si le nuage a été rogné ; centre x/z
    /// remplacé par le centroïde d'île s'il tombe dans l'empreinte du crâne.
    /// </summary>
    public static void FitSkullEllipsoid(SkullCloud cloud, out Vector3 center, out Vector3 radii) {
        if (cloud == null) throw new ArgumentNullException("cloud");
        List<Vector3> head = cloud.headPoints;
        List<Vector3> skull = cloud.skullPoints;
        SkullTrim trim = cloud.trim;
        Vector3 medCenter, medRadii;
        // The trimmed skull points give the base fit: a per-axis median and 2×MAD×1.05, so
        // isolated spikes above the skull barely move it.
        FitBlobMedian(skull, 1.05f, out medCenter, out medRadii);

        Vector3 center0 = medCenter;
        // These copies keep the unwidened trimmed fit; the centroid footprint test further down
        // must use these values, not the widened radii.
        Vector3 radii0 = medRadii;
        // Recorded before any widening or hat override, so the report can show how much the
        // horizontal radius grew afterwards.
        trim.trimmedRadiusXZ = 0.5f * (medRadii.x + medRadii.z);

        // The width is taken from the whole head but the height and center from the trimmed skull.
        // For example, trimmed x radius 0.08 and full-head x radius 0.10 give 0.10, while y keeps
        // its trimmed value.
        if (trim.Trimmed) {
            Vector3 fullCenter, fullRadii;
            FitBlobMedian(head, 1.05f, out fullCenter, out fullRadii);
            medRadii.x = Mathf.Max(medRadii.x, fullRadii.x);
            medRadii.z = Mathf.Max(medRadii.z, fullRadii.z);
        }

        // A positive static quantile replaces both horizontal radii with one value after the
        // widening. The result can be smaller than the median fit, and a zero return from the
        // quantile helper leaves the radii unchanged.
        if (HatRadiusQuantile > 0f) {
            float hatR = QuantileHorizontalRadius(head, HatRadiusQuantile);
            if (hatR > 0f) {
                medRadii.x = hatR;
                medRadii.z = hatR;
            }
        }

        trim.fullRadiusXZ = 0.5f * (medRadii.x + medRadii.z);

        cloud.centroidAccepted = false;
        // The island centroid replaces the x/z center only when it has at least 24 top-band points
        // and lies inside the trimmed ellipse footprint. For example, center0 (0,0), radii0
        // (0.1,0.1) and centroid (0.05,0.05) give du = dw = 0.5, so 0.5 ≤ 1 and it is accepted.
        if (cloud.highBandCount >= SkullCentroidMinPoints && radii0.x > 1e-5f && radii0.z > 1e-5f) {
            float du = (cloud.highBandCentroid.x - center0.x) / radii0.x;
            float dw = (cloud.highBandCentroid.z - center0.z) / radii0.z;
            // The test is in normalized units, so it works for elliptical footprints: a point on
            // the ellipse boundary gives exactly 1 and is still accepted.
            if (du * du + dw * dw <= 1f) {
                medCenter.x = cloud.highBandCentroid.x;
                medCenter.z = cloud.highBandCentroid.z;
                cloud.centroidAccepted = true;
            }
        }
        trim.centroidAccepted = cloud.centroidAccepted;

        // SkullTrim is a struct, so the edits were made on a local copy; without this write-back
        // the cloud would keep the values from MeasureSkullCloud.
        cloud.trim = trim;
        center = medCenter;
        radii = medRadii;
    }

    /// <summary>
    /// Quantile q de la distance horizontale des points à leur centre médian x/z.
    /// q hors (0,1) ou moins de 8 points rend zéro.
    /// </summary>
    public static float QuantileHorizontalRadius(List<Vector3> pts, float q) {
        // The eight-point floor matches FitBlobMedian; q must lie strictly between 0 and 1.
        if (pts == null || pts.Count < 8 || q <= 0f || q >= 1f) return 0f;
        int n = pts.Count;
        float[] buf = new float[n];

        for (int i = 0; i < n; i++) buf[i] = pts[i].x;
        // The center is the per-axis median rather than the mean, so a single long appendage does
        // not drag it. The buffer can be reused because Median sorts its own copy.
        float cx = Median(buf, n);
        for (int i = 0; i < n; i++) buf[i] = pts[i].z;
        float cz = Median(buf, n);

        for (int i = 0; i < n; i++) {
            float dx = pts[i].x - cx;
            float dz = pts[i].z - cz;
            buf[i] = Mathf.Sqrt(dx * dx + dz * dz);
        }

        System.Array.Sort(buf);
        // Nearest-rank index without interpolation. For example, n = 9 and q = 0.9 give round(7.2)
        // = 7, the eighth smallest distance.
        int k = Mathf.Clamp(Mathf.RoundToInt(q * (n - 1)), 0, n - 1);
        return buf[k];
    }

    /// <summary>
    /// Hauteur de la surface supérieure de l'ellipsoïde du crâne au point (x, z).
    /// Faux si le point est hors de l'empreinte ou si un rayon est dégénéré.
    /// </summary>
    public static bool TrySkullSurfaceY(Vector3 center, Vector3 radii, float x, float z, out float y) {
        y = 0f;
        // A radius at or below 1e-5 would make the divisions below blow up, so such inputs report
        // no surface.
        if (radii.x <= 1e-5f || radii.y <= 1e-5f || radii.z <= 1e-5f) return false;
        float nx = (x - center.x) / radii.x;
        float nz = (z - center.z) / radii.z;
        float uh = nx * nx + nz * nz;
        if (uh > 1f) return false;
        // Only the upper half of the ellipsoid is returned. For example, uh = 0.75 gives center.y
        // + 0.5 × radii.y.
        y = center.y + radii.y * Mathf.Sqrt(1f - uh);
        return true;
    }

    /// <summary>
    /// Plus haute surface du mesh brut à la verticale de (x, z), plafonnée à <paramref name="ceilingY"/>.
    /// Retourne vrai si au moins un triangle est traversé.
    ///
    /// <paramref name="rawSurfaceY"/> est la hauteur non plafonnée.
    /// </summary>
    public static bool TrySurfaceYAboveAxis(Vector3[] vertices, int[] triangles, float x, float z, float ceilingY, out float surfaceY, out float rawSurfaceY, out int crossings) {
        surfaceY = 0f;
        rawSurfaceY = 0f;
        crossings = 0;
        // Vertex indices are used as given; the triangle array is read in groups of three, and any
        // trailing one or two entries are ignored.
        if (vertices == null || triangles == null || triangles.Length < 3) return false;

        float best = float.MinValue;
        for (int i = 0; i + 2 < triangles.Length; i += 3) {
            Vector3 a = vertices[triangles[i]];
            Vector3 b = vertices[triangles[i + 1]];
            Vector3 c = vertices[triangles[i + 2]];
            // Barycentric coordinates of (x, z) are computed in the triangle's projection onto the
            // x/z plane, so the query is a vertical line through the mesh.
            float det = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            // A near-zero determinant means the triangle is seen edge-on from above (a vertical
            // wall) and cannot be crossed by a vertical line.
            if (det > -1e-12f && det < 1e-12f) continue;
            float v0 = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / det;
            float v1 = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / det;
            float v2 = 1f - v0 - v1;
            // Zero coordinates are accepted, so a point lying exactly on an edge shared by two
            // triangles counts as a crossing for both.
            if (v0 < 0f || v1 < 0f || v2 < 0f) continue;
            ++crossings;
            float y = v0 * a.y + v1 * b.y + v2 * c.y;
            // The highest hit along the vertical line wins, whatever the winding or facing of the
            // triangle.
            if (y > best) best = y;
        }
        if (crossings == 0) return false;
        rawSurfaceY = best;
        // Only the returned surface is capped; rawSurfaceY keeps the true top so callers can tell
        // when the ceiling cut it.
        surfaceY = Mathf.Min(best, ceilingY);
        return true;
    }

    // ── Orientation droite ↔ Y-up ──────────────────────────────────────────
    private static Vector3 ToYUp(Vector3 value, int upAxis) {
        // Any upAxis other than 0 or 2 leaves the vector unchanged, so 1 and invalid values both
        // mean Y is already up.
        switch (upAxis) {
            case 0: return new Vector3(value.z, value.x, value.y);   // X verticale : Y devient Z, Z devient X.
            case 2: return new Vector3(value.x, value.z, value.y);   // Z verticale : Y devient Z.
            default: return value;
        }
    }

    /// <summary>
    /// Exact inverse of ToYUp. For upAxis 0, (z, x, y) maps back to (x, y, z); for upAxis 2 the y/z
    /// swap undoes itself.
    /// </summary>
    private static Vector3 FromYUp(Vector3 value, int upAxis) {
        switch (upAxis) {
            case 0: return new Vector3(value.y, value.z, value.x);
            case 2: return new Vector3(value.x, value.z, value.y);
            default: return value;
        }
    }

    /// <summary>
    /// Construit le GameObject créature skinné et renvoie sa racine.
    /// </summary>
    /// <param name="mesh">Mesh importé (sommets en espace exporté). Modifié : boneWeights/bindposes.</param>
    /// <param name="material">Matériau attribué au SkinnedMeshRenderer.</param>
    /// <param name="name">Nom de la racine.</param>
    /// <param name="report">Rapport d'analyse.</param>
    public static GameObject Build(Mesh mesh, Material material, string name, out Report report) {
        report = new Report();
        // The mesh is assumed to be in a Y-up frame already; Build does no axis conversion.
        Vector3[] vertices = mesh.vertices;
        int vertexCount = vertices.Length;
        Bounds bounds = mesh.bounds;
        // Height runs from y = 0 to the top of the bounds, not over the bounds size. Every later
        // threshold is a fraction of it, and the 0.05 floor keeps those fractions from collapsing
        // on a tiny mesh.
        float height = Mathf.Max(0.05f, bounds.max.y);

        // 1. Soudure des coutures : fusionner les sommets proches pour relier les faces du maquette.
        int[] vertWeld;
        Vector3[] weldPos;
        // Each welded position is the first raw vertex seen for its rounded key, and vertWeld maps
        // every raw vertex to its welded index.
        WeldVertices(vertices, out vertWeld, out weldPos);
        int weldCount = weldPos.Length;
        // The report holds the map itself, so callers can project per-weld data such as components
        // back onto raw vertices.
        report.vertWeld = vertWeld;
        report.weldCount = weldCount;

        // 2. Graphe d'adjacence soudé.
        List<int>[] adj = BuildAdjacency(mesh.triangles, vertWeld, weldCount);

        // 3. Cou, puis ellipsoïdes robustes de la tête et du corps.
        float neckY = FindNeckY(weldPos, height, report);

        // Head points lie strictly above the neck and body points reach 5 % of the height above
        // it, so a thin band is in both sets. With height 1 and neck 0.6, a point at 0.62 is in
        // both.
        List<Vector3> headPtsFor = new List<Vector3>(weldCount);
        List<Vector3> bodyPts = new List<Vector3>(weldCount);
        for (int i = 0; i < weldCount; i++) {
            if (weldPos[i].y > neckY) headPtsFor.Add(weldPos[i]);
            if (weldPos[i].y <= neckY + 0.05f * height) bodyPts.Add(weldPos[i]);
        }
        Vector3 headCenter, headRadii;
        // With fewer than eight head points the fit returns a zero center and 0.01 radii. For any
        // height of at least 0.2 that later fails the headFound test.
        FitBlobMedian(headPtsFor, 1.05f, out headCenter, out headRadii);

        Vector3 bodyCenter, bodyRadii;
        // If the body slice has 64 points or fewer, every welded point is used instead; the 1.08
        // inflation makes the body envelope a little looser than the head's.
        FitBlobMedian(bodyPts.Count > 64 ? bodyPts : new List<Vector3>(weldPos), 1.08f, out bodyCenter, out bodyRadii);

        report.ellipsoidCenter = bodyCenter;
        report.ellipsoidRadii = bodyRadii;
        report.lines.Add(string.Format("cou y={0:F3} | corps c=({1:F3},{2:F3},{3:F3}) r=({4:F3},{5:F3},{6:F3}) | crâne c=({7:F3},{8:F3},{9:F3}) r=({10:F3},{11:F3},{12:F3})",
            neckY, bodyCenter.x, bodyCenter.y, bodyCenter.z, bodyRadii.x, bodyRadii.y, bodyRadii.z, headCenter.x, headCenter.y, headCenter.z, headRadii.x, headRadii.y, headRadii.z));

        // 4. Distance robuste externe.
        float seuil = DefaultProtrusionRel * height;
        // The protrusion threshold scales with height: a 1.0-tall mesh needs a vertex 0.065 units
        // beyond both envelopes before it counts as a protrusion.
        float[] outDist = new float[weldCount];
        for (int i = 0; i < weldCount; i++) {
            float eBody = RadialOutDistance(weldPos[i], bodyCenter, bodyRadii);
            float eHead = RadialOutDistance(weldPos[i], headCenter, headRadii);
            // Taking the minimum means a vertex is outside only if it lies outside both the body
            // and the head ellipsoids, so the head itself is never a protrusion.
            outDist[i] = Mathf.Min(eBody, eHead);
        }

        // 5. Composantes connexes des chemins externes.
        int[] comp = new int[weldCount];
        // comp is fully rewritten here: each surviving component gets its index in rawComps, and
        // body vertices plus islands under eight vertices get -1.
        List<List<int>> rawComps = ConnectedComponents(adj, outDist, seuil, comp);
        report.weldComp = comp;
        report.lines.Add("protrusions brutes : " + rawComps.Count + " composante(s), seuil " + seuil.ToString("F3"));

        // 6. Analyse des composantes et classification.
        List<ProtrusionInfo> prots = new List<ProtrusionInfo>();
        for (int c = 0; c < rawComps.Count; c++) {
            string reject;
            // The component id passed is the loop index c, which matches the value written into
            // comp for its members.
            ProtrusionInfo p = AnalyzeComponent(rawComps[c], c, weldPos, adj, comp, height, out reject);
            if (p != null) {
                prots.Add(p);
                report.lines.Add(string.Format("  comp {0} : {1} verts, root=({2:F2},{3:F2},{4:F2}) tip=({5:F2},{6:F2},{7:F2}) L={8:F3} rBase={9:F3} rTip={10:F3} → {11}",
                    c, p.weldIndices.Count, p.root.x, p.root.y, p.root.z, p.tip.x, p.tip.y, p.tip.z, p.length, p.baseRadius, p.tipRadius, p.kind));
            } else {
                List<int> members = rawComps[c];
                // Rejected components go back to the body, so later body-only scans (stub legs,
                // head center, ear peaks, face ray) treat them as body.
                for (int m = 0; m < members.Count; m++) comp[members[m]] = -1;   // renvoyés au corps
                report.lines.Add("  comp " + c + " : " + members.Count + " verts → réabsorbée (" + reject + ")");
            }
        }

        // 6b. Pics au-dessus du crâne (oreilles) si aucune oreille n'a été trouvée.
        bool headFound = headRadii.y > 0.05f * height;
        // The peak scan runs only when no Ear came from the envelope pass and a head ellipsoid was
        // found; the same 5 %-of-height rule sets headFound.
        if (!prots.Exists(delegate(ProtrusionInfo p) { return p.kind == ProtrusionKind.Ear; }) && headFound) {
            DetectEarPeaks(weldPos, adj, comp, headCenter, headRadii, height, prots, report);
        }

        // 7. Construction du squelette.
        List<RigBone> bones = new List<RigBone>(24);
        // Root sits at the origin with no parent, so it always has index 0 and every other bone
        // descends from it.
        AddBone(bones, "Root", Vector3.zero, -1);

        // Pelvis : hauteur moyenne des racines de jambes si présentes, sinon sous le centre du corps.
        List<ProtrusionInfo> legProts = prots.FindAll(delegate(ProtrusionInfo p) { return p.kind == ProtrusionKind.Leg; });
        // Only legs classified here are used; stub legs do not exist yet and cannot influence the
        // pelvis.
        float pelvisY;
        if (legProts.Count > 0) {
            float s = 0f;
            for (int i = 0; i < legProts.Count; i++) s += legProts[i].root.y;
            s /= legProts.Count;
            // The pelvis is never below body center minus 0.55 × radius.y. For example, body
            // center y 0.4 and radius 0.2 give 0.29, so legs rooted on average at 0.25 still give
            // a pelvis at 0.29.
            pelvisY = Mathf.Max(s, bodyCenter.y - bodyRadii.y * 0.55f);
        } else {
            pelvisY = bodyCenter.y - bodyRadii.y * 0.55f;
        }
        // A final floor at 6 % of the height keeps the pelvis off the ground for flat or leg-heavy
        // shapes.
        pelvisY = Mathf.Max(0.06f * height, pelvisY);
        Vector3 pelvis = new Vector3(bodyCenter.x, pelvisY, bodyCenter.z);

        // Without a head fit, the head position is the mean of body vertices above 62 % of the
        // height, or a default point when there are too few of them.
        Vector3 headPos = headFound ? headCenter : ComputeHeadCenter(weldPos, comp, height, bodyCenter);
        Vector3 axisVec = headPos - pelvis;
        // sqrMagnitude 0.0025 is a length of 0.05. A shorter spine is replaced by a vertical spine
        // 30 % of the height tall, so spineDir below never divides by a near-zero length.
        if (axisVec.sqrMagnitude < 0.0025f) {
            axisVec = Vector3.up * (0.3f * height);
            headPos = pelvis + axisVec;
        }

        float[] ladder = { 0.0f, 0.3f, 0.58f, 0.83f, 1.0f };
        string[] ladderNames = { "Pelvis", "SpineMid", "Chest", "Neck", "Head" };
        int[] spineIdx = new int[5];
        int prev = 0;
        // Each spine bone is parented to the previous one, starting with Root (prev = 0), and
        // placed at its ladder fraction along pelvis→head. With a 1.0 axis, Chest sits 0.58 above
        // the pelvis.
        for (int s = 0; s < 5; s++) {
            spineIdx[s] = AddBone(bones, ladderNames[s], pelvis + axisVec * ladder[s], prev);
            prev = spineIdx[s];
        }
        report.lines.Add(string.Format("colonne : pelvis=({0:F2},{1:F2},{2:F2}) head=({3:F2},{4:F2},{5:F2})",
            pelvis.x, pelvis.y, pelvis.z, headPos.x, headPos.y, headPos.z));

        // Jambes.
        List<LegDef> legDefs = new List<LegDef>();
        if (legProts.Count > 0) {
            for (int i = 0; i < legProts.Count; i++) legDefs.Add(LegFromProtrusion(legProts[i], height));
        } else {
            // When no Leg protrusion survived, two stub legs are guessed from the body vertices
            // touching the ground.
            BuildStubLegs(weldPos, comp, height, bodyRadii, legDefs, report);
        }
        // Legs are ordered by hip z, largest first, then by side, so left (-1) comes before right
        // (+1) for equal z. Bone names and foot-anchor choice follow this order.
        legDefs.Sort(delegate(LegDef a, LegDef b) {
            int cz = b.hip.z.CompareTo(a.hip.z);
            return cz != 0 ? cz : a.side.CompareTo(b.side);
        });
        foreach (LegDef L in legDefs) {
            // Hips hang from the pelvis; LegDef keeps the returned indices because weighting and
            // avatar setup use them later.
            L.hipIdx = AddBone(bones, "Leg" + legDefs.IndexOf(L) + "_Hip", L.hip, spineIdx[0]);
            L.kneeIdx = AddBone(bones, "Leg" + legDefs.IndexOf(L) + "_Knee", L.knee, L.hipIdx);
            L.footIdx = AddBone(bones, "Leg" + legDefs.IndexOf(L) + "_Foot", L.foot, L.kneeIdx);
        }

        // Chaînes pendulaires (oreilles, queue, autres appendices).
        List<ChainDef> chains = new List<ChainDef>();
        foreach (ProtrusionInfo p in prots) {
            if (p.kind != ProtrusionKind.Ear && p.kind != ProtrusionKind.Tail && p.kind != ProtrusionKind.Appendage) continue;
            ChainDef cd = new ChainDef();
            cd.prot = p;
            cd.attachBone = NearestSpineBone(bones, spineIdx, p.root);
            int n = ChainBoneCount(p, height);
            // The chain's bones are appended contiguously from this index, which is what lets
            // later code address them as firstBone + k.
            cd.firstBone = bones.Count;
            cd.count = n;
            int parent = cd.attachBone;
            for (int k = 0; k < n; k++) {
                // Bones are spread evenly from root to tip. With n = 4, t is 0, 1/3, 2/3 and 1; a
                // single bone would sit at the root.
                float t = n > 1 ? (float)k / (n - 1) : 0f;
                parent = AddBone(bones, "Chain_" + p.RoleName + "_" + chains.Count + "_" + k, Vector3.Lerp(p.root, p.tip, t), parent);
            }
            chains.Add(cd);
        }

        // 8. Construction Unity.
        GameObject creature = new GameObject(name);
        CreatureAvatar script = creature.AddComponent<CreatureAvatar>();

        int boneTotal = bones.Count;
        Transform[] ts = new Transform[boneTotal];
        // Bones are created in list order and every parent index is smaller than its child's, so
        // ts[rb.parent] already exists when it is read.
        for (int b = 0; b < boneTotal; b++) {
            RigBone rb = bones[b];
            GameObject go = new GameObject(rb.name);
            Transform parent = rb.parent >= 0 ? ts[rb.parent] : creature.transform;
            go.transform.SetParent(parent, false);
            Vector3 parentPos = rb.parent >= 0 ? bones[rb.parent].pos : Vector3.zero;
            // All rotations are identity, so local offsets are plain position differences and each
            // bone's position relative to the creature root equals rb.pos.
            go.transform.localPosition = rb.pos - parentPos;
            go.transform.localRotation = Quaternion.identity;
            ts[b] = go.transform;
        }

        Matrix4x4[] bindposes = new Matrix4x4[boneTotal];
        // Because every bone is unrotated and placed at its position relative to the creature
        // root, the inverse bind matrix is a translation by minus that position.
        for (int b = 0; b < boneTotal; b++) bindposes[b] = Matrix4x4.Translate(-bones[b].pos);

        // Skinning.
        BoneWeight[] weights = new BoneWeight[weldCount];

        float spineSpan = axisVec.magnitude;
        Vector3 spineDir = axisVec / Mathf.Max(1e-4f, spineSpan);
        for (int i = 0; i < weldCount; i++) {
            // Pseudo-height is the projection onto the pelvis→head direction divided by the spine
            // length. With a 1.0 spine, a vertex 0.45 along it gets h = 0.45, between SpineMid
            // (0.3) and Chest (0.58).
            float h = Vector3.Dot(weldPos[i] - pelvis, spineDir) / Mathf.Max(1e-4f, spineSpan);
            weights[i] = CreatureSkinning.SpineWeight(Mathf.Clamp01(h), ladder, spineIdx);
        }

        // Leg and chain weights are written after the spine pass and overwrite it for their own
        // vertices; chains come last.
        foreach (LegDef leg in legDefs) ApplyLegWeights(leg, weldPos, comp, weights, spineIdx[0]);

        foreach (ChainDef ch in chains) ApplyChainWeights(ch, weldPos, weights);

        BoneWeight[] finalWeights = new BoneWeight[vertexCount];
        // Every raw copy of a welded vertex receives the same weight, so split seams deform
        // together instead of tearing apart.
        for (int i = 0; i < vertexCount; i++) finalWeights[i] = weights[vertWeld[i]];
        mesh.boneWeights = finalWeights;
        mesh.bindposes = bindposes;
        // Bounds are recomputed after the weights are assigned, and the expanded result becomes
        // the renderer's local bounds.
        mesh.RecalculateBounds();
        Bounds meshBounds = mesh.bounds;

        // The Body child is created after the bones and keeps an identity local transform, which
        // the translation-only bindposes rely on.
        GameObject body = new GameObject("Body") { layer = creature.layer };
        body.transform.SetParent(creature.transform, false);
        SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = ts;
        smr.rootBone = ts[0];
        // Bounds.Expand grows the size by the given amount, so every half-extent gains 20 % of the
        // diagonal. Posed limbs can then leave the rest shape without being culled, because
        // updateWhenOffscreen is off.
        meshBounds.Expand(meshBounds.size.magnitude * 0.4f);
        smr.localBounds = meshBounds;
        smr.updateWhenOffscreen = false;
        smr.sharedMaterial = material;

        // CreatureAvatar.
        script.script = null;                 // les profils externes n'ont pas d'entrée du catalogue
        // The seed depends only on the name, so reimporting under the same name gives the same
        // seed.
        script.seed = ComputeSeed(name);
        script.root = ts[0];
        script.pelvis = ts[spineIdx[0]];
        script.spineMid = ts[spineIdx[1]];
        script.chest = ts[spineIdx[2]];
        script.neck = ts[spineIdx[3]];
        script.headBone = ts[spineIdx[4]];
        script.bodyRenderer = smr;
        script.envelopeScale = 1f;
        // Horizontal size is the mean of the x and z body radii; the vertical radius is not used.
        script.bodyRadius = (bodyRadii.x + bodyRadii.z) * 0.5f;
        // The head top is head center + radius.y when a head was fitted, otherwise the full
        // height.
        script.headTopY = headFound ? headCenter.y + headRadii.y : height;

        foreach (LegDef leg in legDefs) {
            CreatureAvatar.AvatarLeg al = new CreatureAvatar.AvatarLeg();
            al.hip = ts[leg.hipIdx];
            al.knee = ts[leg.kneeIdx];
            al.foot = ts[leg.footIdx];
            // Rest length is the length of the bent hip→knee→foot path, not the straight
            // hip-to-foot distance.
            al.restLength = (leg.knee - leg.hip).magnitude + (leg.foot - leg.knee).magnitude;
            // Bone positions are relative to the creature root, so this is the foot's rest
            // position in that frame.
            al.restFootLocal = leg.foot;
            al.side = leg.side;
            script.legs.Add(al);
        }

        foreach (ChainDef cd in chains) {
            CreatureAvatar.AvatarChain ac = new CreatureAvatar.AvatarChain();
            ac.bones = new Transform[cd.count];
            for (int k = 0; k < cd.count; k++) ac.bones[k] = ts[cd.firstBone + k];
            ac.wobble = cd.prot.Wobble;
            ac.role = cd.prot.RoleName;
            // Chain radii are stored at 60 % of the measured protrusion radii.
            ac.baseRadius = cd.prot.baseRadius * 0.6f;
            ac.tipRadius = cd.prot.tipRadius * 0.6f;
            script.wobbleChains.Add(ac);
        }

        report.lines.Add(string.Format("squelette : {0} os, {1} jambe(s), {2} chaîne(s)", boneTotal, legDefs.Count, chains.Count));

        // Ancres cosmétiques.
        BuildCosmeticAnchors(mesh, vertWeld, comp, creature, script, bones, ts, spineIdx,
            bodyCenter, bodyRadii, headCenter, headRadii, headPos, height, legDefs, chains, report);

        return creature;
    }

    // ── Ancres cosmétiques ─────────────────────────────────────────────────

    private static void BuildCosmeticAnchors(Mesh mesh, int[] vertWeld, int[] weldComp, GameObject go, CreatureAvatar avatar,
        List<RigBone> bones, Transform[] bts, int[] spineIdx,
        Vector3 bodyCenter, Vector3 bodyRadii, Vector3 headCenter, Vector3 headRadii,
        Vector3 headPos, float height, List<LegDef> legs, List<ChainDef> chains, Report report) {

        // Anchors are added to the creature root; each one is a child Transform of a bone, so it
        // follows that bone when animated.
        CosmeticAnchors anchors = go.AddComponent<CosmeticAnchors>();
        bool headEstimated = headRadii.y > 0.05f * height;
        // spineIdx[4] is the Head bone, so this Transform is the Head bone whatever the variable's
        // name. Both the hat and glasses anchors hang from it.
        Transform chestT = bts[spineIdx[4]];

        // Without a head fit, the fit radius falls back to half the body x radius, with a floor of
        // 5 % of the height.
        float headFitR = headEstimated ? (headRadii.x + headRadii.z) * 0.5f : Mathf.Max(0.05f * height, bodyRadii.x * 0.5f);

        // The Head bone sits at headPos, so this offset lifts the hat anchor straight up to the
        // head top stored on the avatar.
        anchors.hatTop = MakeAnchor("AnchorHat", chestT, new Vector3(0f, avatar.headTopY - headPos.y, 0f));
        anchors.hatFitRadius = headFitR;

        float meshH = Mathf.Max(0.05f, mesh.bounds.size.y);
        // Eye height is fixed at 62 % of the mesh bounds height above the bounds minimum; the
        // bounds were recalculated in Build just before this call.
        float eyeY = mesh.bounds.min.y + meshH * 0.62f;

        float frontZ;
        bool onCore;
        // A ray cast along -z from in front of the mesh finds the front surface at eye height; the
        // x position is the head's.
        bool foundFront = TryFindCoreFrontZ(mesh, vertWeld, weldComp, headPos.x, eyeY, meshH, out frontZ, out onCore);
        // If nothing suitable is hit, the face is placed 12 % of the mesh height in front of the
        // head center.
        float localZ = (foundFront ? frontZ : headPos.z + 0.12f * meshH) - headPos.z;
        // The face radius is 45 % of the head x radius, with a floor of 2 % of the height, or a
        // flat 8 % of the height without a head fit.
        float faceR = headEstimated ? Mathf.Max(0.02f * height, headRadii.x * 0.45f) : 0.08f * height;
        float localY = eyeY - headPos.y;
        anchors.faceFront = MakeAnchor("AnchorGlasses", chestT, new Vector3(0f, localY, localZ));
        anchors.faceFitRadius = faceR;
        report.lines.Add(string.Format("ancre face geometrique: eyeY={0:F3} z={1:F3} ray={2} core={3}",
            eyeY, headPos.z + localZ, foundFront, onCore));

        Transform neckT = bts[spineIdx[3]];
        // The neck radius is half the mean horizontal head radius, or half the body x radius
        // without a head fit, never below 2 % of the height.
        float neckR = Mathf.Max(0.02f * height, (headEstimated ? (headRadii.x + headRadii.z) * 0.5f : bodyRadii.x) * 0.5f);
        anchors.neckBase = MakeAnchor("AnchorNeck", neckT, Vector3.zero);
        anchors.neckFitRadius = neckR;

        Transform chestBack = bts[spineIdx[2]];
        Vector3 chestPos = bones[spineIdx[2]].pos;
        // Front is +z (the face ray comes from +z), so the back point lies 0.85 × radius.z behind
        // the body center and a quarter of radius.y above it.
        Vector3 backPos = new Vector3(bodyCenter.x, bodyCenter.y + bodyRadii.y * 0.25f, bodyCenter.z - bodyRadii.z * 0.85f);
        // The anchor is parented to Chest, so its local offset is the target minus Chest's
        // position.
        anchors.backCenter = MakeAnchor("AnchorBack", chestBack, backPos - chestPos);
        anchors.backFitRadius = Mathf.Max(0.03f * height, (bodyRadii.x + bodyRadii.y) * 0.5f * 0.55f);

        // Only the first Tail chain gets an anchor, placed on that chain's last bone, which sits
        // at the protrusion tip.
        for (int i = 0; i < chains.Count; i++) {
            if (chains[i].prot.kind == ProtrusionKind.Tail) {
                Transform tip = bts[chains[i].firstBone + chains[i].count - 1];
                anchors.tailTip = MakeAnchor("AnchorTailTip", tip, Vector3.zero);
                anchors.tailFitRadius = chains[i].prot.tipRadius * 0.6f;
                break;
            }
        }

        for (int i = 0; i < legs.Count; i++) {
            LegDef leg = legs[i];
            bool left = leg.side < 0;
            // Each side keeps the first leg that reaches it. Legs are sorted with the largest hip
            // z first, so this is the frontmost leg on that side.
            if (left && anchors.feetLeft != null) continue;
            if (!left && anchors.feetRight != null) continue;
            Transform footT = bts[leg.footIdx];
            // Protrusion legs use 70 % of the tip radius; stub legs use 60 % of the radius they
            // were weighted with. Both have a floor of 1 % of the height.
            float footR = leg.prot != null ? Mathf.Max(0.01f * height, leg.prot.tipRadius * 0.7f) : Mathf.Max(0.01f * height, leg.weightRadius * 0.6f);
            Transform anchor = MakeAnchor(left ? "AnchorFeetL" : "AnchorFeetR", footT, Vector3.zero);
            if (left) { anchors.feetLeft = anchor; anchors.feetLeftFitRadius = footR; }
            else { anchors.feetRight = anchor; anchors.feetRightFitRadius = footR; }
        }

        Transform rootT = bts[0];
        // The ground anchor sits at floor level under the body center, expressed relative to Root,
        // which is at the origin.
        anchors.groundBase = MakeAnchor("AnchorGround", rootT, new Vector3(bodyCenter.x, 0f, bodyCenter.z));
        anchors.groundFitRadius = (bodyRadii.x + bodyRadii.z) * 0.5f;

        report.lines.Add(string.Format("ancres cosmétiques : hat r={0:F3} face r={1:F3} neck r={2:F3} back r={3:F3} tail={4} pieds L={5}/R={6}",
            headFitR, faceR, neckR, anchors.backFitRadius, anchors.tailTip != null, anchors.feetLeft != null, anchors.feetRight != null));
    }

    private static bool TryFindCoreFrontZ(Mesh mesh, int[] vertWeld, int[] weldComp, float x, float y, float avatarHeight,
        out float frontZ, out bool coreHit) {
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        // The ray starts in front of the bounds by at least a quarter of the z size, so the first
        // front surface is always ahead of the origin.
        float pad = Mathf.Max(0.05f * avatarHeight, mesh.bounds.size.z * 0.25f);
        Vector3 origin = new Vector3(x, y, mesh.bounds.max.z + pad);
        Vector3 direction = Vector3.back;

        float anyT = float.PositiveInfinity;
        Dictionary<int, Vector2> componentExtents = new Dictionary<int, Vector2>();

        for (int i = 0; i + 2 < triangles.Length; i += 3) {
            int a = triangles[i];
            int b = triangles[i + 1];
            int c = triangles[i + 2];
            float t;
            // RayTriangle accepts hits from either side, so both front-facing and back-facing
            // triangles can register.
            if (!RayTriangle(origin, direction, vertices[a], vertices[b], vertices[c], out t)) continue;

            int ca = weldComp[vertWeld[a]];
            int cb = weldComp[vertWeld[b]];
            int cc = weldComp[vertWeld[c]];
            // A triangle whose three welded vertices are all body (-1) counts as core; the nearest
            // such hit is the front of the main body.
            if (ca < 0 && cb < 0 && cc < 0) {
                anyT = Mathf.Min(anyT, t);
            } else if (ca >= 0 && ca == cb && ca == cc) {
                Vector2 extent;
                if (componentExtents.TryGetValue(ca, out extent)) {
                    extent.x = Mathf.Min(extent.x, t);
                    extent.y = Mathf.Max(extent.y, t);
                } else {
                    extent = new Vector2(t, t);
                }
                componentExtents[ca] = extent;
            }
        }

        if (!float.IsPositiveInfinity(anyT)) {
            // t is the distance along -z, so the surface z is the origin z minus t.
            frontZ = origin.z - anyT;
            coreHit = true;
            return true;
        }

        float best = float.PositiveInfinity;
        foreach (KeyValuePair<int, Vector2> pair in componentExtents) {
            Vector2 e = pair.Value;
            // The fallback accepts a protrusion only if the ray passes through 20 % of the height
            // or more of its depth, then picks the one whose front is nearest.
            if (e.y - e.x >= 0.2f * avatarHeight && e.x < best) best = e.x;
        }
        if (!float.IsPositiveInfinity(best)) {
            frontZ = origin.z - best;
            coreHit = false;
            return true;
        }

        frontZ = 0f;
        coreHit = false;
        return false;
    }

    /// <summary>
    /// This is a Möller–Trumbore ray/triangle test; comparing the absolute determinant makes it
    /// two-sided.
    /// </summary>
    private static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float t) {
        const float eps = 1e-7f;
        Vector3 e1 = b - a;
        Vector3 e2 = c - a;
        Vector3 p = Vector3.Cross(direction, e2);
        float det = Vector3.Dot(e1, p);
        if (Mathf.Abs(det) < eps) { t = 0f; return false; }

        float inv = 1f / det;
        Vector3 q = origin - a;
        float u = Vector3.Dot(q, p) * inv;
        if (u < 0f || u > 1f) { t = 0f; return false; }

        Vector3 r = Vector3.Cross(q, e1);
        float v = Vector3.Dot(direction, r) * inv;
        t = Vector3.Dot(e2, r) * inv;
        // Hits at or behind the origin (t ≤ eps) are rejected, so only surfaces ahead along the
        // direction count.
        return v >= 0f && u + v <= 1f && t > eps;
    }

    private static Transform MakeAnchor(string name, Transform parent, Vector3 localPos) {
        Transform t = new GameObject(name).transform;
        // worldPositionStays is false, so localPos is taken as given in the parent's space.
        t.SetParent(parent, false);
        t.localPosition = localPos;
        t.localRotation = Quaternion.identity;
        return t;
    }

    // ── Soudure des sommets ────────────────────────────────────────────────

    private static void WeldVertices(Vector3[] verts, out int[] vertWeld, out Vector3[] weldPos) {
        Dictionary<Vector3, int> index = new Dictionary<Vector3, int>(verts.Length);
        vertWeld = new int[verts.Length];
        List<Vector3> positions = new List<Vector3>(verts.Length);
        for (int i = 0; i < verts.Length; i++) {
            // Coordinates are rounded to 1e-4 before lookup. Two vertices closer than that can
            // still stay separate if they fall on either side of a rounding step: 0.12344 and
            // 0.12346 give keys 0.1234 and 0.1235.
            Vector3 key = new Vector3(Mathf.Round(verts[i].x * 10000f) / 10000f, Mathf.Round(verts[i].y * 10000f) / 10000f, Mathf.Round(verts[i].z * 10000f) / 10000f);
            int w;
            if (!index.TryGetValue(key, out w)) {
                w = positions.Count;
                index[key] = w;
                // The stored position is the first vertex's exact position, not the rounded key.
                positions.Add(verts[i]);
            }
            vertWeld[i] = w;
        }
        weldPos = positions.ToArray();
    }

    private static List<int>[] BuildAdjacency(int[] tris, int[] vertWeld, int weldCount) {
        List<int>[] adj = new List<int>[weldCount];
        for (int i = 0; i < weldCount; i++) adj[i] = new List<int>(6);
        // The triangle array is read three indices at a time through vertWeld, so seams that were
        // welded become connected.
        for (int t = 0; t < tris.Length; t += 3) {
            int a = vertWeld[tris[t]], b = vertWeld[tris[t + 1]], c = vertWeld[tris[t + 2]];
            AddEdge(adj, a, b);
            AddEdge(adj, b, c);
            AddEdge(adj, c, a);
        }
        return adj;
    }

    private static void AddEdge(List<int>[] adj, int a, int b) {
        // Triangles collapsed by welding produce self-edges, which are skipped.
        if (a == b) return;
        // Contains keeps neighbour lists free of duplicates; with typical vertex valence the lists
        // stay short.
        if (!adj[a].Contains(b)) adj[a].Add(b);
        if (!adj[b].Contains(a)) adj[b].Add(a);
    }

    // ── Détection du cou ───────────────────────────────────────────────────

    private static float FindNeckY(Vector3[] pts, float height, Report report) {
        const int bands = 30;
        float[] radius = new float[bands];
        List<float>[] xs = new List<float>[bands];
        List<float>[] zs = new List<float>[bands];
        for (int b = 0; b < bands; b++) { xs[b] = new List<float>(); zs[b] = new List<float>(); }
        for (int i = 0; i < pts.Length; i++) {
            // Heights are assumed to start at 0; y/height sorts points into 30 bands, and anything
            // outside [0, height) is clamped into the first or last band.
            int band = Mathf.Clamp((int)(pts[i].y / height * bands), 0, bands - 1);
            xs[band].Add(pts[i].x);
            zs[band].Add(pts[i].z);
        }
        for (int b = 0; b < bands; b++) {
            int n = xs[b].Count;
            if (n == 0) { radius[b] = float.NaN; continue; }
            float mx = Median(xs[b].ToArray(), n), mz = Median(zs[b].ToArray(), n);
            float[] d = new float[n];
            // Each band's radius is the median horizontal distance from the band's median x/z, so
            // a limb beside the torso does not widen it much.
            for (int i = 0; i < n; i++) { float dx = xs[b][i] - mx, dz = zs[b][i] - mz; d[i] = Mathf.Sqrt(dx * dx + dz * dz); }
            radius[b] = Median(d, n);
        }
        float[] smooth = new float[bands];
        for (int b = 0; b < bands; b++) {
            float s = 0f; int cnt = 0;
            // A three-band moving average ignores empty (NaN) bands; a band stays NaN only if it
            // and both neighbours are empty.
            for (int k = Mathf.Max(0, b - 1); k <= Mathf.Min(bands - 1, b + 1); k++) if (!float.IsNaN(radius[k])) { s += radius[k]; cnt++; }
            smooth[b] = cnt > 0 ? s / cnt : float.NaN;
        }
        // Only bands 10 through 23 (about 35 % to 78 % of the height) can hold the neck, which
        // keeps legs and the head top out of the search.
        int lo = Mathf.RoundToInt(0.35f * bands), hi = Mathf.RoundToInt(0.78f * bands);
        int neckBand = -1; float neckR = float.MaxValue;
        for (int b = lo; b <= hi && b < bands; b++) if (!float.IsNaN(smooth[b]) && smooth[b] < neckR) { neckR = smooth[b]; neckBand = b; }
        if (neckBand < 0) return 0.55f * height;
        // The neck lies at the middle of the narrowest band. Band 15 gives 15.5 / 30 ≈ 0.517 of
        // the height.
        return (neckBand + 0.5f) / bands * height;
    }

    // ── Rognage du crâne ───────────────────────────────────────────────────

    /// <summary>
    /// Retire les points au-dessus de la plus haute bande dont l'île la plus large atteint
    /// <paramref name="widthMin"/> × la largeur maximale. Rend les points conservés ;
    /// <paramref name="trim"/> décrit le rognage.
    /// </summary>
    public static List<Vector3> TrimAboveSkull(List<Vector3> headPoints, float neckY, float widthMin, out SkullTrim trim) {
        trim = new SkullTrim();

        // Trop peu de points : sommet brut conservé.
        if (headPoints == null || headPoints.Count < 32) {
            // With fewer than 32 points the top is reported but nothing is removed; the same list
            // reference is returned.
            trim.rawTopCoordinate = HighestY(headPoints, neckY);
            trim.skullTopCoordinate = trim.rawTopCoordinate;
            return headPoints;
        }

        float rawTop = HighestY(headPoints, neckY);
        trim.rawTopCoordinate = rawTop;
        trim.skullTopCoordinate = rawTop;

        SkullBandProfile profile;
        if (!TryProfileSkullBands(headPoints, neckY, out profile)) return headPoints;

        // A band is wide enough once its largest island reaches widthMin of the widest band. With
        // the default 0.35 and a widest island of 0.2, the target is 0.07.
        float target = widthMin * profile.widestIsland;
        int cap = -1;
        // Scanning from the top, the first band meeting the target caps the skull; thin spikes
        // above it get trimmed.
        for (int b = SkullBandCount - 1; b >= 0; b--) {
            if (profile.islandWidth[b] >= target) { cap = b; break; }
        }
        // If no band qualifies, or the very top band already qualifies, there is nothing above to
        // remove.
        if (cap < 0 || cap >= SkullBandCount - 1) return headPoints;

        float topY = profile.BandTopY(cap);
        List<Vector3> kept = new List<Vector3>(headPoints.Count);
        // Points exactly at the cap's upper edge are kept.
        for (int i = 0; i < headPoints.Count; i++) if (headPoints[i].y <= topY) kept.Add(headPoints[i]);
        int excluded = headPoints.Count - kept.Count;
        float fraction = (float)excluded / headPoints.Count;
        // The trim is undone when it removes under 4 % of the points or leaves fewer than 32. For
        // example, 30 removed out of 1000 is 3 %, so the cloud stays whole. Returning the input
        // reference lets callers detect "no trim" by reference.
        if (excluded == 0 || fraction < SkullMinTrimFraction || kept.Count < 32) {
            return headPoints;   // rognage insignifiant : nuage intact
        }

        trim.skullTopCoordinate = topY;
        trim.excludedCount = excluded;
        trim.excludedFraction = fraction;
        return kept;
    }

    /// <summary>
    /// Surcharge au seuil par défaut <see cref="SkullSectionWidthMin"/>.
    /// </summary>
    public static List<Vector3> TrimAboveSkull(List<Vector3> headPoints, float neckY, out SkullTrim trim) {
        return TrimAboveSkull(headPoints, neckY, SkullSectionWidthMin, out trim);
    }

    /// <summary>
    /// Profil de largeur du crâne en 48 bandes du cou au sommet : largeur et aire de la plus
    /// grande île et nombre de points par bande.
    /// </summary>
    public static bool TryProfileSkullBands(List<Vector3> headPoints, float neckY, out SkullBandProfile profile) {
        profile = new SkullBandProfile();
        if (headPoints == null || headPoints.Count < 32) return false;

        // Band heights are measured from the neck to the highest point; if nothing lies above the
        // neck, height is 0 and the profile fails.
        float topY = HighestY(headPoints, neckY);
        float height = topY - neckY;
        if (height <= 1e-4f) return false;

        var byBand = new List<int>[SkullBandCount];
        for (int b = 0; b < SkullBandCount; b++) byBand[b] = new List<int>();
        for (int i = 0; i < headPoints.Count; ++i) {
            // Each point is banded by its fraction of the neck→top span; the top point itself is
            // clamped into band 47.
            int b = Mathf.Clamp((int)((headPoints[i].y - neckY) / height * SkullBandCount), 0, SkullBandCount - 1);
            byBand[b].Add(i);
        }

        // Taille de cellule : plus grande étendue x/z d'une bande, divisée par SkullGridDiv.
        float gridSpan = 0f;
        for (int b = 0; b < SkullBandCount; b++) {
            float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
            for (int k = 0; k < byBand[b].Count; ++k) {
                Vector3 p = headPoints[byBand[b][k]];
                x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                z0 = Mathf.Min(z0, p.z); z1 = Mathf.Max(z1, p.z);
            }
            // One grid cell size is shared by all bands, based on the widest band's x/z extent, so
            // the island widths of different bands can be compared.
            if (byBand[b].Count > 0) gridSpan = Mathf.Max(gridSpan, Mathf.Max(x1 - x0, z1 - z0));
        }
        if (gridSpan <= 1e-5f) return false;
        // 24 divisions of that extent set the grid resolution. An extent of 0.24 gives 0.01-unit
        // cells.
        float cell = gridSpan / SkullGridDiv;

        var width = new float[SkullBandCount];
        var area = new float[SkullBandCount];
        var count = new int[SkullBandCount];
        float maxWidth = 0f, maxArea = 0f;
        for (int b = 0; b < SkullBandCount; ++b) {
            float w, a;
            // Width and area are computed per band with the same cell size; the member list is not
            // needed here, so null is passed.
            LargestIsland(headPoints, byBand[b], cell, null, out w, out a);
            width[b] = w;
            area[b] = a;
            count[b] = byBand[b].Count;
            maxWidth = Mathf.Max(maxWidth, w);
            maxArea = Mathf.Max(maxArea, a);
        }
        if (maxWidth <= 1e-5f) return false;

        profile.neckY = neckY;
        profile.headHeight = height;
        profile.top = topY;
        profile.cell = cell;
        profile.islandWidth = width;
        profile.islandArea = area;
        profile.pointCount = count;
        profile.widestIsland = maxWidth;
        profile.largestIslandArea = maxArea;
        return true;
    }

    /// <summary>
    /// Mesure d'un nuage de points en Y-haut : cou, points de la tête, points du crâne
    /// après rognage et centroïde d'île du tiers supérieur.
    /// </summary>
    /// <param name="pointsYUp">Points en repère Y-haut.</param>
    public static SkullCloud MeasureSkullCloud(Vector3[] pointsYUp) {
        if (pointsYUp == null || pointsYUp.Length < 8) return null;

        float minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < pointsYUp.Length; ++i) {
            minY = Mathf.Min(minY, pointsYUp[i].y);
            maxY = Mathf.Max(maxY, pointsYUp[i].y);
        }
        float height = maxY - minY;
        // A cloud thinner than 1e-4 vertically cannot be banded, so it is rejected.
        if (height <= 1e-4f) return null;

        // Nuage ramené au sol (y = 0).
        var shifted = new Vector3[pointsYUp.Length];
        for (int i = 0; i < pointsYUp.Length; ++i)
            shifted[i] = new Vector3(pointsYUp[i].x, pointsYUp[i].y - minY, pointsYUp[i].z);

        // Soudure puis recherche du cou.
        int[] vertWeld;
        Vector3[] weldPos;
        WeldVertices(shifted, out vertWeld, out weldPos);

        // The neck search sees welded positions only, so duplicated seam vertices are not counted
        // twice in band medians.
        float boundary = FindNeckY(weldPos, height, null);
        var outside = new List<Vector3>(weldPos.Length);
        for (int i = 0; i < weldPos.Length; ++i) if (weldPos[i].y > boundary) outside.Add(weldPos[i]);
        // Fewer than eight points above the neck is treated as no head.
        if (outside.Count < 8) return null;

        SkullTrim trim;
        var trimmed = TrimAboveSkull(outside, boundary, out trim);

        var cloud = new SkullCloud();
        // Neck and skull top are shifted back by minY, so they are heights in the caller's frame.
        cloud.neckY = boundary + minY;
        cloud.skullTopY = HighestY(trimmed, boundary) + minY;
        cloud.headPoints = Unshift(outside, minY);
        // Reference equality tells whether TrimAboveSkull removed anything. If not, the head list
        // is reused rather than unshifted a second time.
        cloud.skullPoints = (trimmed == outside) ? cloud.headPoints : Unshift(trimmed, minY);

        // TrimAboveSkull measured its tops in the shifted frame, so they are moved back like the
        // other heights.
        trim.rawTopCoordinate += minY;
        trim.skullTopCoordinate += minY;
        cloud.trim = trim;

        // The island pass needs skullPoints, neckY and skullTopY, all in the unshifted frame, so
        // it must run after they are assigned.
        FillIsland(cloud);
        return cloud;
    }

    private static List<Vector3> Unshift(List<Vector3> pts, float minY) {
        var result = new List<Vector3>(pts.Count);
        for (int i = 0; i < pts.Count; ++i) result.Add(new Vector3(pts[i].x, pts[i].y + minY, pts[i].z));
        return result;
    }

    /// <summary>
    /// Garde, par bande, les points de la plus large île et calcule le centroïde x/z des
    /// points d'île situés dans le tiers supérieur du crâne.
    /// </summary>
    private static void FillIsland(SkullCloud cloud) {
        cloud.islandPoints = cloud.skullPoints;
        cloud.highBandCentroid = Vector3.zero;
        cloud.highBandCount = 0;

        List<Vector3> points = cloud.skullPoints;
        float neckY = cloud.neckY;
        float span = cloud.skullTopY - neckY;
        // Below 32 points or on a degenerate span, the island points are the whole skull and the
        // centroid count stays 0, so FitSkullEllipsoid keeps the median center.
        if (points.Count < 32 || span <= 1e-4f) return;

        var byBand = new List<int>[SkullBandCount];
        for (int b = 0; b < SkullBandCount; ++b) byBand[b] = new List<int>();

        float gridSpan = 0f;
        float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
        for (int i = 0; i < points.Count; ++i) {
            int b = Mathf.Clamp((int)((points[i].y - neckY) / span * SkullBandCount), 0, SkullBandCount - 1);
            byBand[b].Add(i);
            x0 = Mathf.Min(x0, points[i].x); x1 = Mathf.Max(x1, points[i].x);
            z0 = Mathf.Min(z0, points[i].z); z1 = Mathf.Max(z1, points[i].z);
        }
        // Unlike TryProfileSkullBands, the cell size here comes from the x/z extent of the whole
        // skull cloud rather than the widest single band.
        gridSpan = Mathf.Max(x1 - x0, z1 - z0);
        if (gridSpan <= 1e-5f) return;
        float cell = gridSpan / SkullGridDiv;
        cloud.cell = cell;

        // With a top fraction of 1/3, only island points in the top third of the neck→skull-top
        // span feed the centroid. For a span of 0.3 above a neck at 1.0, that means y ≥ 1.2.
        float highY = neckY + (1f - SkullCentroidTopFraction) * span;
        var filled = new List<Vector3>(points.Count);
        var members = new List<int>();
        double sx = 0, sz = 0;
        int sn = 0;
        for (int b = 0; b < SkullBandCount; ++b) {
            if (byBand[b].Count == 0) continue;
            members.Clear();
            LargestIslandMembers(points, byBand[b], cell, members);
            for (int k = 0; k < members.Count; ++k) {
                Vector3 p = points[members[k]];
                filled.Add(p);
                // Sums are kept in double so that many small coordinates add up without float
                // round-off.
                if (p.y >= highY) { sx += p.x; sz += p.z; sn++; }
            }
        }

        cloud.islandPoints = filled;
        cloud.highBandCount = sn;
        // The centroid's y is set to the lower edge of the top third; only x and z are used
        // afterwards.
        if (sn > 0) cloud.highBandCentroid = new Vector3((float)(sx / sn), highY, (float)(sz / sn));
    }

    private static float HighestY(List<Vector3> pts, float fallback) {
        float top = float.MinValue;
        if (pts != null) for (int i = 0; i < pts.Count; ++i) top = Mathf.Max(top, pts[i].y);
        // An empty or null list leaves top at float.MinValue, so the caller's fallback is returned
        // instead.
        return top > float.MinValue ? top : fallback;
    }

    /// <summary>
    /// Largeur de l'île 4-connexe la plus large d'une bande, en unités du mesh. Aucune île : 0.
    /// </summary>
    private static float LargestIslandWidth(List<Vector3> pts, List<int> band, float cell) {
        float width, unusedArea;
        LargestIsland(pts, band, cell, null, out width, out unusedArea);
        return width;
    }

    /// <summary>
    /// Indices des points de la bande appartenant à l'île la plus large.
    /// </summary>
    private static void LargestIslandMembers(List<Vector3> pts, List<int> band, float cell, List<int> outMembers) {
        float unusedWidth, unusedArea;
        LargestIsland(pts, band, cell, outMembers, out unusedWidth, out unusedArea);
    }

    private static void LargestIsland(List<Vector3> pts, List<int> band, float cell,
        List<int> outMembers, out float width, out float area) {
        width = 0f;
        area = 0f;
        if (band.Count == 0) return;

        // Cases de grille 2D occupées par au moins un point de la bande.
        var cellIndex = new Dictionary<long, int>(band.Count);
        var cellCx = new List<int>(band.Count);
        var cellCz = new List<int>(band.Count);
        for (int k = 0; k < band.Count; ++k) {
            Vector3 p = pts[band[k]];
            // Cells are anchored at the origin rather than at the band's minimum, so one cell size
            // lines up across bands.
            int cx = Mathf.FloorToInt(p.x / cell);
            int cz = Mathf.FloorToInt(p.z / cell);
            long key = CellKey(cx, cz);
            // Each occupied cell is stored once, whatever number of points fall into it; cellCx
            // and cellCz are indexed by the cell's insertion order.
            if (!cellIndex.ContainsKey(key)) {
                cellIndex.Add(key, cellCx.Count);
                cellCx.Add(cx);
                cellCz.Add(cz);
            }
        }

        int total = cellCx.Count;
        var seen = new bool[total];
        var comp = new int[total];
        for (int i = 0; i < total; ++i) comp[i] = -1;

        float best = 0f;
        int bestComp = -1;
        int compCount = 0;
        var queue = new Queue<int>();

        for (int start = 0; start < total; ++start) {
            if (seen[start]) continue;
            int id = compCount++;
            int minCx = int.MaxValue, maxCx = int.MinValue, minCz = int.MaxValue, maxCz = int.MinValue;
            int population = 0;

            queue.Clear();
            queue.Enqueue(start);
            seen[start] = true;
            while (queue.Count > 0) {
                int n = queue.Dequeue();
                comp[n] = id;
                population++;
                int cx = cellCx[n], cz = cellCz[n];
                minCx = Mathf.Min(minCx, cx); maxCx = Mathf.Max(maxCx, cx);
                minCz = Mathf.Min(minCz, cz); maxCz = Mathf.Max(maxCz, cz);

                // 4-connexité
                EnqueueNeighbour(cellIndex, seen, queue, cx + 1, cz);
                EnqueueNeighbour(cellIndex, seen, queue, cx - 1, cz);
                EnqueueNeighbour(cellIndex, seen, queue, cx, cz + 1);
                EnqueueNeighbour(cellIndex, seen, queue, cx, cz - 1);
            }

            // Width is the larger side of the island's bounding box in cells, times the cell size.
            // An island spanning x cells 3..7 and z cells 0..2 is 5 cells wide.
            float w = Mathf.Max(maxCx - minCx + 1, maxCz - minCz + 1) * cell;
            // Only a strictly wider island replaces the best, so on a tie the one found first
            // wins.
            if (w > best) { best = w; bestComp = id; }
            // Area is the largest island by occupied cells, which need not be the widest island.
            area = Mathf.Max(area, population * cell * cell);
        }

        width = best;
        if (outMembers == null || bestComp < 0) return;
        // A point belongs to the winning island when its own cell carries that island's id.
        for (int k = 0; k < band.Count; ++k) {
            Vector3 p = pts[band[k]];
            int cell2;
            if (cellIndex.TryGetValue(CellKey(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.z / cell)), out cell2)
                && comp[cell2] == bestComp) {
                outMembers.Add(band[k]);
            }
        }
    }

    private static void EnqueueNeighbour(Dictionary<long, int> index, bool[] seen, Queue<int> queue, int cx, int cz) {
        int cell;
        // seen is set when a cell is queued rather than when it is dequeued, so no cell enters the
        // queue twice.
        if (index.TryGetValue(CellKey(cx, cz), out cell) && !seen[cell]) {
            seen[cell] = true;
            queue.Enqueue(cell);
        }
    }

    private static long CellKey(int cx, int cz) {
        // cz is cast to uint so a negative value fills only the low 32 bits and cannot flip the
        // high bits that hold cx.
        return ((long)cx << 32) ^ (uint)cz;
    }

    // ── Ellipsoïde robuste ─────────────────────────────────────────────────

    /// <summary>Ellipsoïde médiane + 2×MAD×inflate.</summary>
    private static void FitBlobMedian(List<Vector3> pts, float inflate, out Vector3 center, out Vector3 radii) {
        int n = pts.Count;
        // Below eight points no statistics are taken; the fallback is a zero center with 0.01
        // radii.
        if (n < 8) { center = Vector3.zero; radii = Vector3.one * 0.01f; return; }
        float[] buf = new float[n];
        center = Vector3.zero;
        radii = Vector3.one;
        for (int axis = 0; axis < 3; axis++) {
            for (int i = 0; i < n; i++) buf[i] = pts[i][axis];
            float med = Median(buf, n);
            for (int i = 0; i < n; i++) buf[i] = Mathf.Abs(pts[i][axis] - med);
            float mad = Median(buf, n);
            // Radius is twice the median absolute deviation times the inflation. A MAD of 0.1 with
            // inflate 1.05 gives 0.21, and the 0.01 floor keeps later divisions by the radius
            // finite.
            float r = Mathf.Max(0.01f, 2f * mad * inflate);
            center[axis] = med;
            radii[axis] = r;
        }
    }

    private static float Median(float[] values, int count) {
        float[] tmp = new float[count];
        System.Array.Copy(values, tmp, count);
        System.Array.Sort(tmp);
        // For an even count the two middle values are averaged: for [1, 2, 3, 4] the result is
        // 2.5.
        return count % 2 == 1 ? tmp[count / 2] : 0.5f * (tmp[count / 2 - 1] + tmp[count / 2]);
    }

    // ── Distance ellipsoïdale ──────────────────────────────────────────────

    private static float Mahal(Vector3 p, Vector3 c, Vector3 r) {
        // Each axis is scaled by its radius, so the result is 1 on the ellipsoid surface, below 1
        // inside and above 1 outside.
        float nx = (p.x - c.x) / r.x, ny = (p.y - c.y) / r.y, nz = (p.z - c.z) / r.z;
        return Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
    }

    private static float RadialOutDistance(Vector3 p, Vector3 c, Vector3 r) {
        float m = Mahal(p, c, r);
        // Near the center the ratio is unstable, so the plain distance is returned, negated to
        // mark the point as inside.
        if (m <= 1e-4f) return -(p - c).magnitude;
        // The surface point on the ray from the center is c + (p − c)/m, so the distance beyond it
        // is |p − c|·(1 − 1/m). For example, |p − c| = 0.4 and m = 2 give 0.2; points inside give
        // negative values.
        return (p - c).magnitude * (1f - 1f / m);
    }

    // ── Composantes connexes ───────────────────────────────────────────────

    private static List<List<int>> ConnectedComponents(List<int>[] adj, float[] outDist, float thr, int[] comp) {
        int n = outDist.Length;
        // Every entry is reset first, so the caller's array ends up holding only this call's
        // labels.
        for (int i = 0; i < n; i++) comp[i] = -1;
        var result = new List<List<int>>();
        var queue = new Queue<int>();
        for (int s = 0; s < n; s++) {
            // A vertex seeds a component only if it is above the threshold and not yet labelled;
            // equal to the threshold counts as inside.
            if (comp[s] >= 0 || outDist[s] <= thr) continue;
            // Ids come from the number of kept components, so a dropped island's id is reused by
            // the next one and the kept ids stay contiguous.
            int id = result.Count;
            var members = new List<int>();
            comp[s] = id;
            queue.Enqueue(s);
            while (queue.Count > 0) {
                int v = queue.Dequeue();
                members.Add(v);
                List<int> nb = adj[v];
                for (int k = 0; k < nb.Count; k++) {
                    int w = nb[k];
                    if (comp[w] < 0 && outDist[w] > thr) { comp[w] = id; queue.Enqueue(w); }
                }
            }
            if (members.Count >= MinCompSize) result.Add(members);
            else for (int k = 0; k < members.Count; k++) comp[members[k]] = -1;
        }
        return result;
    }

    // ── Analyse d'une composante ───────────────────────────────────────────

    private static ProtrusionInfo AnalyzeComponent(List<int> members, int compId, Vector3[] weldPos, List<int>[] adj, int[] comp, float height, out string reject,
        ProtrusionKind? force = null) {
        reject = null;
        List<int> attach = new List<int>();
        for (int i = 0; i < members.Count; i++) {
            int v = members[i];
            List<int> nb = adj[v];
            // Attachment vertices are members with at least one neighbour outside this component;
            // they form the ring where the protrusion meets the rest of the mesh.
            for (int k = 0; k < nb.Count; k++) if (comp[nb[k]] != compId) { attach.Add(v); break; }
        }
        // A component with no outside neighbour is a separate mesh island and cannot be attached
        // to any bone.
        if (attach.Count == 0) { reject = "île sans anneau d'attache"; return null; }

        Vector3 root = Vector3.zero;
        for (int i = 0; i < attach.Count; i++) root += weldPos[attach[i]];
        root /= attach.Count;

        var bfs = new Dictionary<int, int>(members.Count);
        var queue = new Queue<int>();
        // The BFS starts from every attachment vertex at depth 0, so depth counts graph steps from
        // the base of the protrusion.
        for (int i = 0; i < attach.Count; i++) { bfs[attach[i]] = 0; queue.Enqueue(attach[i]); }
        int maxDepth = 0;
        int farthest = attach[0];
        while (queue.Count > 0) {
            int v = queue.Dequeue();
            int d = bfs[v];
            List<int> nb = adj[v];
            for (int k = 0; k < nb.Count; k++) {
                int w = nb[k];
                if (comp[w] == compId && !bfs.ContainsKey(w)) { bfs[w] = d + 1; if (d + 1 > maxDepth) { maxDepth = d + 1; farthest = w; } queue.Enqueue(w); }
            }
        }

        Vector3 tip = Vector3.zero;
        int tipCount = 0;
        // The tip is the mean of the deepest tenth of depths, with at least one level. maxDepth 20
        // gives tipThr 18; maxDepth 3 gives 2.
        int tipThr = Mathf.Max(1, maxDepth - Mathf.Max(1, maxDepth / 10));
        for (int i = 0; i < members.Count; i++) {
            int d;
            if (bfs.TryGetValue(members[i], out d) && d >= tipThr) { tip += weldPos[members[i]]; tipCount++; }
        }
        // If no vertex reached the tip depth (maxDepth 0), the tip falls back to the farthest
        // vertex, which is then the first attachment vertex.
        tip = tipCount > 0 ? tip / tipCount : weldPos[farthest];

        Vector3 diff = tip - root;
        float length = diff.magnitude;
        // Anything shorter than 2.5 % of the height is rejected, even when a kind is forced.
        if (length < 0.025f * height) { reject = "trop courte (L=" + length.ToString("F3") + ")"; return null; }
        Vector3 axis = diff / length;

        float baseR = 0f;
        // The base radius is the mean distance of the attachment ring from the root→tip line.
        for (int i = 0; i < attach.Count; i++) baseR += DistToAxis(weldPos[attach[i]], root, axis);
        baseR /= attach.Count;
        float tipR = 0f;
        int tc = 0;
        for (int i = 0; i < members.Count; i++) {
            int d;
            // The tip radius averages members at depth ≥ three quarters of maxDepth (integer
            // division: maxDepth 10 gives 7); with none, it is half the base radius.
            if (bfs.TryGetValue(members[i], out d) && maxDepth > 0 && d >= maxDepth * 3 / 4) { tipR += DistToAxis(weldPos[members[i]], root, axis); tc++; }
        }
        tipR = tc > 0 ? tipR / tc : baseR * 0.5f;

        var p = new ProtrusionInfo();
        p.weldIndices = members;
        p.compId = compId;
        p.root = root;
        p.tip = tip;
        p.axis = axis;
        p.length = length;
        p.baseRadius = baseR;
        p.tipRadius = tipR;
        p.bfsDepth = new int[members.Count];
        // bfsDepth is kept in the same order as weldIndices; ApplyLegWeights reads both with one
        // index.
        for (int i = 0; i < members.Count; i++) { int d; p.bfsDepth[i] = bfs.TryGetValue(members[i], out d) ? d : 0; }
        p.maxDepth = maxDepth;

        // A forced kind skips every rule below, including the slenderness check.
        if (force.HasValue) { p.kind = force.Value; return p; }   // type imposé par l'appelant

        // Jambe : insertion basse, axe descendant, pointe près du sol.
        if (root.y < 0.3f * height && axis.y < -0.25f && tip.y < 0.18f * height) {
            // A leg needs a root below 30 % of the height, an axis pointing down by more than 0.25
            // and a tip below 18 % of the height. One that matches but has a base radius over 12 %
            // of the height is rejected outright instead of trying the other kinds.
            if (baseR > 0.12f * height) { reject = "bas du corps, pas une jambe (rBase=" + baseR.ToString("F3") + ")"; return null; }
            p.kind = ProtrusionKind.Leg;
            return p;
        }
        // A protrusion shorter than 0.8 × its base radius is a bump, not a limb. For example, base
        // radius 0.05 requires length ≥ 0.04.
        if (length < 0.8f * baseR) { reject = "bosse non élancée (L=" + length.ToString("F3") + " < 0.8×rBase=" + baseR.ToString("F3") + ")"; return null; }
        // An ear is rooted above 55 % of the height with an axis pointing up by more than 0.25.
        // Root 0.7, axis.y 0.6, length 0.1 and base radius 0.05 at height 1 give Ear.
        if (root.y > 0.55f * height && axis.y > 0.25f) { p.kind = ProtrusionKind.Ear; return p; }
        // Tail means longer than 30 % of the height, or thick at the base (over 9 %) and longer
        // than 20 %. Everything else left is an Appendage.
        if (length > 0.3f * height || (baseR > 0.09f * height && length > 0.2f * height)) { p.kind = ProtrusionKind.Tail; return p; }
        p.kind = ProtrusionKind.Appendage;
        return p;
    }

    /// <summary>
    /// The axis is a unit vector, so the cross-product magnitude is the perpendicular distance to
    /// the line.
    /// </summary>
    private static float DistToAxis(Vector3 p, Vector3 origin, Vector3 axis) { return Vector3.Cross(p - origin, axis).magnitude; }

    // ── Détection des pics au-dessus du crâne (oreilles) ───────────────────

    private static void DetectEarPeaks(Vector3[] weldPos, List<int>[] adj, int[] comp, Vector3 headCenter, Vector3 headRadii, float height,
        List<ProtrusionInfo> prots, Report report) {
        // The scan runs from a quarter of the head's vertical radius above its center up to 97 %
        // of the height; if that range is empty there is nothing to scan.
        float yLo = headCenter.y + headRadii.y * 0.25f;
        float yHi = height * 0.97f;
        if (yHi <= yLo) return;

        const int levels = 15;
        int[] counts = new int[levels];
        int best = 0;
        for (int iLevel = 0; iLevel < levels; iLevel++) {
            // There are 15 evenly spaced cut heights. With yLo 0.8 and yHi 0.97, the step is about
            // 0.012.
            float y = Mathf.Lerp(yLo, yHi, iLevel / (float)(levels - 1));
            counts[iLevel] = CountPeaksAt(weldPos, adj, comp, y, height, null);
            if (counts[iLevel] > best) best = counts[iLevel];
        }
        float level = -1f;
        for (int iLevel = 0; iLevel < levels; iLevel++) {
            // The lowest cut with the highest peak count wins, so the peaks are taken as wide as
            // possible while still separate.
            if (counts[iLevel] == best) { level = Mathf.Lerp(yLo, yHi, iLevel / (float)(levels - 1)); break; }
        }
        if (best < 1 || level < 0f) { report.lines.Add("  pics de niveau : aucun pic exploitable au-dessus du crâne"); return; }

        var peaks = new List<List<int>>();
        CountPeaksAt(weldPos, adj, comp, level, height, peaks);

        // Élargissement vers le bas jusqu'au plancher.
        GrowPeaksDown(weldPos, adj, comp, peaks, Mathf.Max(yLo, level - 0.1f * height));

        int extra = 0;
        for (int p = 0; p < peaks.Count; p++) {
            // The tag marks the peak as its own component so AnalyzeComponent can find its
            // attachment ring against neighbouring body vertices.
            int tag = 1000 + prots.Count + p;
            List<int> vs = peaks[p];
            for (int i = 0; i < vs.Count; i++) comp[vs[i]] = tag;

            string reject;
            ProtrusionInfo info = AnalyzeComponent(vs, tag, weldPos, adj, comp, height, out reject, ProtrusionKind.Ear);
            // Ear is forced, which skips classification, so a separate check on the axis's upward
            // component (> 0.15) filters sideways peaks.
            if (info != null && info.axis.y > 0.15f) {
                prots.Add(info);
                extra++;
                report.lines.Add(string.Format("  pic oreille @y>{0:F2} : {1} verts, root=({2:F2},{3:F2},{4:F2}) L={5:F3} rBase={6:F3} → Ear",
                    level, vs.Count, info.root.x, info.root.y, info.root.z, info.length, info.baseRadius));
            } else {
                // Rejected peaks are returned to the body so later body-only passes still see
                // them.
                for (int i = 0; i < vs.Count; i++) comp[vs[i]] = -1;
                report.lines.Add("  pic @y>" + level.ToString("F2") + " : rejeté (" + (info == null ? reject : "axe non vertical") + ")");
            }
        }
        if (extra == 0) report.lines.Add("  pics de niveau : aucun pic n'a survécu à l'analyse");
    }

    /// <summary>
    /// Élargit les pics de proche en proche vers les sommets du corps situés au-dessus de
    /// <paramref name="yFloor"/>.
    /// </summary>
    private static void GrowPeaksDown(Vector3[] weldPos, List<int>[] adj, int[] comp, List<List<int>> peaks, float yFloor) {
        if (peaks.Count == 0) return;
        var ownerOf = new Dictionary<int, int>();
        var queue = new Queue<int>();
        // Every peak vertex seeds a shared BFS, so each grown vertex goes to whichever peak
        // reaches it first, and neighbouring peaks cannot merge.
        for (int p = 0; p < peaks.Count; p++)
            for (int i = 0; i < peaks[p].Count; i++) { ownerOf[peaks[p][i]] = p; queue.Enqueue(peaks[p][i]); }
        while (queue.Count > 0) {
            int v = queue.Dequeue();
            int owner = ownerOf[v];
            List<int> nb = adj[v];
            for (int k = 0; k < nb.Count; k++) {
                int w = nb[k];
                // Growth covers only body vertices (comp < 0) strictly above the floor that no
                // peak has claimed.
                if (ownerOf.ContainsKey(w) || comp[w] >= 0 || weldPos[w].y <= yFloor) continue;
                ownerOf[w] = owner;
                peaks[owner].Add(w);
                queue.Enqueue(w);
            }
        }
    }

    /// <summary>
    /// Nombre de pics distincts (d'au moins 3 % de la hauteur) parmi les sommets du corps
    /// situés au-dessus de <paramref name="yCut"/>.
    /// </summary>
    private static int CountPeaksAt(Vector3[] weldPos, List<int>[] adj, int[] comp, float yCut, float height,
        List<List<int>> outPeaks) {
        int n = weldPos.Length;
        var dist = new float[n];
        // Protrusion vertices get -1 and body vertices their height above the cut, so the
        // threshold of 0 keeps only body vertices strictly above yCut.
        for (int v = 0; v < n; v++) dist[v] = comp[v] >= 0 ? -1f : weldPos[v].y - yCut;
        var firstWeld = new int[n];
        // A scratch label array is used, so the shared comp labels are not touched; components
        // under eight vertices are dropped as usual.
        var comps = ConnectedComponents(adj, dist, 0f, firstWeld);
        int count = 0;
        for (int c = 0; c < comps.Count; c++) {
            float yMin = float.MaxValue, yMax = float.MinValue;
            for (int i = 0; i < comps[c].Count; i++) {
                float y = weldPos[comps[c][i]].y;
                yMin = Mathf.Min(yMin, y);
                yMax = Mathf.Max(yMax, y);
            }
            // A region must span at least 3 % of the height vertically to count as a peak; flat
            // caps just above the cut are ignored.
            if (yMax - yMin >= 0.03f * height) {
                count++;
                if (outPeaks != null) outPeaks.Add(comps[c]);
            }
        }
        return count;
    }

    // ── Helpers de construction ────────────────────────────────────────────

    private static int ChainBoneCount(ProtrusionInfo p, float height) {
        if (p.kind == ProtrusionKind.Tail) return 4;
        if (p.kind == ProtrusionKind.Ear) return 2;
        // Non-tail, non-ear chains get one bone per 15 % of the height of length plus one, limited
        // to 2..4. A length of 0.2 × height gives round(1.33) + 1 = 2; 0.4 × height gives
        // round(2.67) + 1 = 4.
        return Mathf.Clamp(Mathf.RoundToInt(p.length / (0.15f * height)) + 1, 2, 4);
    }

    private static int AddBone(List<RigBone> bones, string name, Vector3 pos, int parent) {
        RigBone b = new RigBone();
        b.name = name;
        b.pos = pos;
        b.parent = parent;
        bones.Add(b);
        // The returned index is the bone's position in the list; children pass it as their parent.
        return bones.Count - 1;
    }

    private static int NearestSpineBone(List<RigBone> bones, int[] spineIdx, Vector3 p) {
        // Starting at the pelvis means any point reaches a result; only a strictly nearer spine
        // bone replaces it.
        int best = spineIdx[0];
        float bestD = float.MaxValue;
        for (int s = 0; s < 5; s++) {
            float d = (bones[spineIdx[s]].pos - p).sqrMagnitude;
            if (d < bestD) { bestD = d; best = spineIdx[s]; }
        }
        return best;
    }

    private static Vector3 ComputeHeadCenter(Vector3[] weldPos, int[] comp, float height, Vector3 bc) {
        Vector3 sum = Vector3.zero;
        int n = 0;
        float thr = 0.62f * height;
        for (int i = 0; i < weldPos.Length; i++) {
            // Only body vertices above 62 % of the height are averaged, so ears and other
            // protrusions do not pull the head center.
            if (comp[i] < 0 && weldPos[i].y > thr) { sum += weldPos[i]; n++; }
        }
        // With fewer than 16 such vertices, the head center is placed at 80 % of the height above
        // the body center's x/z.
        if (n < 16) return new Vector3(bc.x, 0.8f * height, bc.z);
        return sum / n;
    }

    private static LegDef LegFromProtrusion(ProtrusionInfo p, float height) {
        LegDef d = new LegDef();
        Vector3 hip = p.root;
        // The foot is dropped to the ground directly below the tip.
        Vector3 foot = new Vector3(p.tip.x, 0f, p.tip.z);
        float thighHalf = Mathf.Max(0.02f, hip.y);
        float desiredLength = Mathf.Max(p.length, thighHalf * 1.02f) * 0.5f;
        // The knee is pushed forward so that each half-leg is about half the protrusion length.
        // Hip y 0.3 and length 0.35 give half length 0.175, and sqrt(0.175² − 0.15²) ≈ 0.090
        // forward.
        float forward = Mathf.Sqrt(Mathf.Max(0f, desiredLength * desiredLength - thighHalf * thighHalf * 0.25f));
        forward = Mathf.Max(forward, thighHalf * 0.06f);   // genou toujours légèrement fléchi vers l'avant.
        d.hip = hip;
        // The knee sits at half hip height, midway in x/z between hip and foot, plus the forward
        // push in +z.
        d.knee = new Vector3((hip.x + foot.x) * 0.5f, hip.y * 0.5f, (hip.z + foot.z) * 0.5f + forward);
        d.foot = foot;
        // Side comes from the hip's x sign, and a hip at exactly x = 0 counts as right (+1).
        d.side = hip.x < 0f ? -1 : 1;
        d.prot = p;
        return d;
    }

    private static void BuildStubLegs(Vector3[] weldPos, int[] comp, float height, Vector3 bodyRadii, List<LegDef> legs, Report report) {
        float floorCut = 0.035f * height;
        var leftPts = new List<Vector3>();
        var rightPts = new List<Vector3>();
        for (int i = 0; i < weldPos.Length; i++) {
            // The footprint is body vertices within 3.5 % of the height of the ground, split by x
            // sign; x = 0 goes to the right.
            if (comp[i] < 0 && weldPos[i].y <= floorCut) {
                if (weldPos[i].x < 0f) leftPts.Add(weldPos[i]); else rightPts.Add(weldPos[i]);
            }
        }
        // floorCut × 3 is 10.5 % of the height, so the hip is always placed at 18 % of the height.
        float footY = Mathf.Max(0.18f * height, floorCut * 3f);
        for (int side = 0; side < 2; side++) {
            List<Vector3> patch = side == 0 ? leftPts : rightPts;
            Vector3 footXZ;
            float weightR;
            if (patch.Count >= 4) {
                Vector3 mean = Vector3.zero;
                for (int i = 0; i < patch.Count; i++) mean += patch[i];
                mean /= patch.Count;
                footXZ = new Vector3(mean.x, 0f, mean.z);
                float spread = 0f;
                for (int i = 0; i < patch.Count; i++) spread += Vector2.Distance(new Vector2(patch[i].x, patch[i].z), new Vector2(footXZ.x, footXZ.z));
                // The weight radius is 1.8 × the mean horizontal spread of the footprint, clamped
                // to 3–12 % of the height.
                weightR = Mathf.Clamp(spread / patch.Count * 1.8f, 0.03f * height, 0.12f * height);
            } else {
                // Without at least four footprint vertices, the foot is placed at ±0.45 × body x
                // radius with z = 0.
                footXZ = new Vector3((side == 0 ? -1f : 1f) * bodyRadii.x * 0.45f, 0f, 0f);
                weightR = 0.05f * height;
            }
            LegDef leg = new LegDef();
            leg.foot = footXZ;
            leg.hip = new Vector3(footXZ.x, footY, footXZ.z);
            float forward = Mathf.Max(footY * 0.12f, 0.01f);
            // The knee is pushed forward by 12 % of the hip height (at least 0.01), matching the
            // slight forward bend given to protrusion legs.
            leg.knee = new Vector3(footXZ.x, footY * 0.5f, footXZ.z + forward);
            leg.side = side == 0 ? -1 : 1;
            leg.weightRadius = weightR;
            legs.Add(leg);
            report.lines.Add(string.Format("  jambe stub {0} : foot=({1:F2},0,{2:F2}) r={3:F3} patch={4} verts", side == 0 ? "G" : "D", footXZ.x, footXZ.z, weightR, patch.Count));
        }
    }

    private static void ApplyLegWeights(LegDef leg, Vector3[] weldPos, int[] comp, BoneWeight[] weights, int pelvisIdx) {
        // This ladder maps h = -0.35 to pelvis, 0 to hip, 0.5 to knee and 1 to foot, so h is 0 at
        // hip height and 1 at the ground.
        float[] ladder = { -0.35f, 0f, 0.5f, 1f };
        int[] idx = { pelvisIdx, leg.hipIdx, leg.kneeIdx, leg.footIdx };
        float hipY = Mathf.Max(0.0001f, leg.hip.y);
        if (leg.prot != null) {
            List<int> members = leg.prot.weldIndices;
            for (int i = 0; i < members.Count; i++) {
                int v = members[i];
                float h = Mathf.Clamp01((hipY - weldPos[v].y) / hipY);
                // Depth fraction rises over the first 0.3 × maxDepth + 1 levels; with maxDepth 20
                // the divisor is 7, so depth 7 and deeper count fully.
                float depthFrac = leg.prot.maxDepth > 0 ? Mathf.Clamp01(leg.prot.bfsDepth[i] / (leg.prot.maxDepth * 0.3f + 1f)) : 1f;
                // Vertices near the attachment ring are pulled toward -0.15 (between pelvis and
                // hip). At depth 0 the blend factor is floored at 0.25, so h becomes lerp(-0.15,
                // h, 0.25).
                h = Mathf.Lerp(-0.15f, h, Mathf.Max(depthFrac, 0.25f));
                weights[v] = CreatureSkinning.SpineWeight(h, ladder, idx);
            }
            return;
        }
        for (int i = 0; i < weldPos.Length; i++) {
            // Stub legs weight only body vertices below 85 % of hip height; protrusion vertices
            // keep their own weights.
            if (comp[i] >= 0 || weldPos[i].y > hipY * 0.85f) continue;
            float distXZ = Vector2.Distance(new Vector2(weldPos[i].x, weldPos[i].z), new Vector2(leg.foot.x, leg.foot.z));
            if (distXZ > leg.weightRadius) continue;
            float h = Mathf.Clamp01((hipY - weldPos[i].y) / hipY);
            float falloff = 1f - Mathf.Clamp01(distXZ / leg.weightRadius);
            // The radial falloff is sharpened by ×2.2 and smoothstep. Vertices within about 55 %
            // of the radius are fully leg-weighted, and those at the edge fall back toward the
            // pelvis (-0.35).
            h = Mathf.Lerp(-0.35f, h, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(falloff * 2.2f)));
            // Stub legs overwrite earlier weights, so where two footprints overlap the leg
            // processed later wins.
            weights[i] = CreatureSkinning.SpineWeight(h, ladder, idx);
        }
    }

    private static void ApplyChainWeights(ChainDef def, Vector3[] weldPos, BoneWeight[] weights) {
        ProtrusionInfo p = def.prot;
        int n = def.count;
        float[] ladder = new float[n + 1];
        int[] idx = new int[n + 1];
        // The attach bone takes the base range: parameter -0.15 maps to it, so vertices at or
        // below the root blend into the body.
        ladder[0] = -0.15f;
        idx[0] = def.attachBone;
        for (int k = 0; k < n; k++) {
            float t = n > 1 ? (float)k / (n - 1) : 0f;
            // Chain bones sit from 0.15 to 1 along the ladder. With four bones that is 0.15,
            // 0.433, 0.717 and 1.
            ladder[k + 1] = Mathf.Lerp(0.15f, 1f, t);
            idx[k + 1] = def.firstBone + k;
        }
        float invLen = 1f / Mathf.Max(0.0001f, p.length);
        List<int> mem = p.weldIndices;
        for (int i = 0; i < mem.Count; i++) {
            int v = mem[i];
            // Along is the projection onto the unit axis divided by the length, so 0 is at the
            // root and 1 at the tip.
            float along = Vector3.Dot(weldPos[v] - p.root, p.axis) * invLen;
            // Values are clamped to the ladder's range, so vertices past the tip bind fully to the
            // last bone.
            float limited = Mathf.Clamp(along, -0.15f, 1f);
            weights[v] = CreatureSkinning.SpineWeight(limited, ladder, idx);
        }
    }

    private static ulong ComputeSeed(string name) {
        // This is 64-bit FNV-1a over the name's UTF-16 code units.
        ulong h = 14695981039346656037UL;
        for (int i = 0; i < name.Length; i++) h = (h ^ name[i]) * 1099511628211UL;
        return h;
    }

    // ── Structures ─────────────────────────────────────────────────────────

    private class RigBone {
        public string name;
        /// <summary>
        /// Position relative to the creature root; Transform offsets and bindposes both derive from
        /// it.
        /// </summary>
        public Vector3 pos;
        /// <summary>
        /// Index into the bone list, or -1 for the root, which is parented to the creature object.
        /// </summary>
        public int parent;
    }

    private class LegDef {
        public Vector3 hip, knee, foot;
        /// <summary>
        /// -1 means left, +1 right.
        /// </summary>
        public int side;
        /// <summary>
        /// Bone list indices filled while the skeleton is built; they stay 0 until then.
        /// </summary>
        public int hipIdx, kneeIdx, footIdx;
        /// <summary>
        /// Null for stub legs; weighting and foot-anchor sizing switch on this.
        /// </summary>
        public ProtrusionInfo prot;
        /// <summary>
        /// Set only for stub legs: the horizontal radius around the foot within which body vertices
        /// are weighted.
        /// </summary>
        public float weightRadius;
    }

    private class ChainDef {
        public ProtrusionInfo prot;
        public int attachBone;
        public int firstBone;
        /// <summary>
        /// Number of consecutive bones starting at firstBone.
        /// </summary>
        public int count;
    }

    internal class ProtrusionInfo {
        public List<int> weldIndices;
        /// <summary>
        /// The component id written into comp for these vertices: a rawComps index, or a 1000-based
        /// tag for ear peaks.
        /// </summary>
        public int compId;
        public Vector3 root, tip, axis;
        public float length, baseRadius, tipRadius;
        public ProtrusionKind kind;
        /// <summary>
        /// Parallel to weldIndices: entry i is the BFS depth of weldIndices[i] from the attachment
        /// ring.
        /// </summary>
        public int[] bfsDepth;
        public int maxDepth;

        /// <summary>
        /// Used in chain bone names and copied into the avatar chain's role.
        /// </summary>
        public string RoleName {
            get {
                switch (kind) {
                    case ProtrusionKind.Ear: return "ear";
                    case ProtrusionKind.Tail: return "tail";
                    case ProtrusionKind.Leg: return "leg";
                    default: return "appendage";
                }
            }
        }

        /// <summary>
        /// Copied into the avatar chain; ears get the lowest value and tails the highest.
        /// </summary>
        public float Wobble {
            get {
                switch (kind) {
                    case ProtrusionKind.Ear: return 0.35f;
                    case ProtrusionKind.Tail: return 0.65f;
                    default: return 0.4f;
                }
            }
        }
    }

    internal enum ProtrusionKind { Leg, Ear, Tail, Appendage }

    /// <summary>
    /// Résultat du rognage des protubérances au-dessus du crâne et du placement du centre x/z.
    /// <see cref="Trimmed"/> est vrai si <see cref="excludedCount"/> est non nul.
    /// </summary>
    public struct SkullTrim {
        /// <summary>Sommet brut de la tête.</summary>
        public float rawTopCoordinate;

        /// <summary>Sommet du crâne après rognage.</summary>
        public float skullTopCoordinate;

        /// <summary>Part des points de la tête écartés.</summary>
        public float excludedFraction;

        /// <summary>Nombre de points écartés.</summary>
        public int excludedCount;

        /// <summary>Rayon horizontal moyen mesuré sur les points rognés.</summary>
        public float trimmedRadiusXZ;

        /// <summary>Rayon horizontal moyen retenu.</summary>
        public float fullRadiusXZ;

        /// <summary>
        /// Vrai si le centre x/z a été remplacé par le centroïde d'île.
        /// </summary>
        public bool centroidAccepted;

        /// <summary>Vrai si une partie du nuage a été excisée.</summary>
        public bool Trimmed { get { return excludedCount > 0; } }

        /// <summary>Texte du verdict sur le centroïde d'île.</summary>
        public string CentroidVerdict {
            // Appended to ToString in both the trimmed and untrimmed case.
            get {
                return centroidAccepted
                    ? " ; centre x/z = centroïde d'île (DANS l'empreinte)"
                    : " ; centroïde d'île REFUSÉ (hors empreinte du crâne) — centre médian conservé";
            }
        }

        /// <summary>
        /// The wording switches on whether any points were excluded; both forms report the top
        /// height(s) and the horizontal radius.
        /// </summary>
        public override string ToString() {
            if (!Trimmed) {
                return "aucune protrusion au-dessus du crâne (sommet " + rawTopCoordinate.ToString("F4")
                    + ", rayon (x+z)/2 " + fullRadiusXZ.ToString("F4") + ")" + CentroidVerdict;
            }
            return "sommet brut " + rawTopCoordinate.ToString("F4") + " → robuste "
                + skullTopCoordinate.ToString("F4") + " (" + excludedCount.ToString() + " pts, "
                + (100f * excludedFraction).ToString("F1") + " % de la tête écartés) ; rayon (x+z)/2 rogné "
                + trimmedRadiusXZ.ToString("F4") + " → complet " + fullRadiusXZ.ToString("F4") + CentroidVerdict;
        }
    }

    /// <summary>
    /// Profil de largeurs du crâne en 48 bandes, du cou vers le sommet.
    /// </summary>
    public struct SkullBandProfile {
        /// <summary>
        /// neckY is the bottom of band 0, top is the highest point and cell is the shared grid
        /// size.
        /// </summary>
        public float neckY, headHeight, top, cell;
        /// <summary>
        /// Indexed by band, from 0 at the neck to 47 at the top.
        /// </summary>
        public float[] islandWidth;     // largeur de la plus large île par bande
        public float[] islandArea;      // plus grande aire d'île par bande
        public int[] pointCount;     // nombre de points par bande
        /// <summary>
        /// The reference value against which TrimAboveSkull measures each band.
        /// </summary>
        public float widestIsland;         // largeur maximale sur toutes les bandes
        public float largestIslandArea;    // aire maximale sur toutes les bandes

        /// <summary>
        /// Hauteur du haut de la bande <paramref name="band"/>.
        /// </summary>
        public float BandTopY(int band) { return neckY + (band + 1) / (float)SkullBandCount * headHeight; }
    }

    /// <summary>
    /// Nuage de la tête mesuré en Y-haut : points de la tête, points du crâne rognés,
    /// points d'île, cou, sommet et centroïde d'île.
    /// </summary>
    public sealed class SkullCloud {
        /// <summary>Points au-dessus du cou.</summary>
        public List<Vector3> headPoints;
        /// <summary>Points de la tête après rognage au-dessus du crâne.</summary>
        public List<Vector3> skullPoints;
        /// <summary>Points appartenant à la plus large île de chaque bande.</summary>
        public List<Vector3> islandPoints;
        /// <summary>
        /// Grid cell size used by FillIsland; it keeps its default when the island pass exits
        /// early.
        /// </summary>
        public float cell;
        /// <summary>
        /// Both heights are in the caller's Y-up frame, already shifted back by the cloud's minimum
        /// y.
        /// </summary>
        public float neckY, skullTopY;
        /// <summary>
        /// Centroïde x/z des points d'île du tiers supérieur du crâne.
        /// </summary>
        public Vector3 highBandCentroid;
        /// <summary>
        /// Number of top-third island points averaged into the centroid; FitSkullEllipsoid requires
        /// at least 24.
        /// </summary>
        public int highBandCount;
        /// <summary>Vrai si le centroïde a été retenu comme centre x/z.</summary>
        public bool centroidAccepted;
        /// <summary>
        /// Updated again by FitSkullEllipsoid with radius and centroid results.
        /// </summary>
        public SkullTrim trim;
    }

    /// <summary>
    /// Rapport d'analyse produit par <see cref="Build"/>.
    /// </summary>
    public class Report {
        /// <summary>Ellipsoïde du corps, dans le repère du mesh soudé.</summary>
        public Vector3 ellipsoidCenter, ellipsoidRadii;
        /// <summary>
        /// Number of distinct welded positions; weldComp has this length.
        /// </summary>
        public int weldCount;
        /// <summary>
        /// The same array Build keeps writing into, so it shows the final labels: -1 for body,
        /// rawComps indices, and 1000-based ear-peak tags.
        /// </summary>
        public int[] weldComp;
        /// <summary>
        /// Maps every raw vertex index to its welded index; its length is the mesh vertex count.
        /// </summary>
        public int[] vertWeld;
        public List<string> lines = new List<string>();
        /// <summary>
        /// One analysis step per line, in the order Build wrote them.
        /// </summary>
        public override string ToString() { return string.Join("\n", lines.ToArray()); }
    }
}
