using System;
using System.Collections.Generic;
using GLTFast.Materials;
using UnityEngine;

/// <summary>
/// Les briques de la pipeline d'import cosmétique : bornes, fusion en repère de
/// la racine, matériau de repli, rendu verre, découpe, charnière mesurée,
/// montage.
/// </summary>
public static class CosmeticPieceGeometry
{
    /// <summary>File de rendu donnée aux matériaux transparents.</summary>
    public const int VerreRenderQueue = 3050;

    public const int HingeDepthBins = 48;
    public const int HingeXBins = 32;

    /// <summary>
    /// Fraction de la largeur maximale au-delà de laquelle une rangée de
    /// profondeur compte comme « branche » ; la plus profonde de ces rangées
    /// est la charnière.
    /// </summary>
    public const float HingeDropRatio = 0.7f;

    /// <summary>Bornes d'un MeshFilter, sommets passés par son transform.</summary>
    public static Bounds LocalBounds(MeshFilter mf)
    {
        // Needs at least one vertex; TransformPoint makes these bounds in world space.
        Vector3[] verts = mf.sharedMesh.vertices;
        Bounds bounds = new Bounds(mf.transform.TransformPoint(verts[0]), Vector3.zero);
        for (int i = 1; i < verts.Length; i++)
            bounds.Encapsulate(mf.transform.TransformPoint(verts[i]));
        return bounds;
    }

    /// <summary>Bornes réunies de plusieurs MeshFilter.</summary>
    public static Bounds CombinedLocalBounds(MeshFilter[] parts)
    {
        // parts must contain at least one element.
        Bounds bounds = LocalBounds(parts[0]);
        for (int i = 1; i < parts.Length; i++)
            bounds.Encapsulate(LocalBounds(parts[i]));
        return bounds;
    }

    /// <summary>Matériau de repli : une copie du matériau par défaut du
    /// générateur glTFast.</summary>
    public static Material MateriauDeRepli()
    {
        Material defautParDefaut =
            MaterialGenerator.GetDefaultMaterialGenerator().GetDefaultMaterial(false);
        if (defautParDefaut == null)
            throw new InvalidOperationException(
                "matériau de repli d'une pièce : le générateur glTFast n'a pas de matériau par défaut (shader du contrat absent)");
        return new Material(defautParDefaut);
    }

    /// <summary>
    /// Fusion en repère de la racine : chaque sub-mesh est combiné à part et
    /// transformé dans le repère du pivot. Un sub-mesh sans matériau reçoit le
    /// matériau de repli.
    /// </summary>
    public static Mesh CombineToRootSpace(
        MeshFilter[] parts, Vector3 pivot, string meshName, out Material[] materials)
    {
        List<CombineInstance> combines = new List<CombineInstance>();
        List<Material> mats = new List<Material>();

        for (int i = 0; i < parts.Length; i++)
        {
            Mesh srcMesh = parts[i].sharedMesh;
            // A missing mesh or one reporting zero sub-meshes still takes one slot, keeping
            // materials aligned with combine entries.
            int subCount = srcMesh != null ? Mathf.Max(1, srcMesh.subMeshCount) : 1;
            MeshRenderer mr = parts[i].GetComponent<MeshRenderer>();
            Material[] srcMats = mr != null ? mr.sharedMaterials : null;

            // Puts each part in world space, then moves the pivot to the origin.
            Matrix4x4 matrix = Matrix4x4.Translate(-pivot) * parts[i].transform.localToWorldMatrix;

            for (int s = 0; s < subCount; s++)
            {
                CombineInstance ci = new CombineInstance
                {
                    mesh = srcMesh,
                    subMeshIndex = s,
                    transform = matrix
                };
                combines.Add(ci);

                Material m = (srcMats != null && s < srcMats.Length) ? srcMats[s] : null;
                // Each material is copied, so later renaming and render-queue changes do not touch
                // the source materials.
                mats.Add(m != null ? new Material(m) : MateriauDeRepli());
            }
        }

        Mesh combined = new Mesh { name = meshName };
        // mergeSubMeshes false keeps one sub-mesh per combine entry, in the same order as the
        // materials list.
        combined.CombineMeshes(combines.ToArray(), false, true);
        combined.RecalculateBounds();
        materials = mats.ToArray();
        return combined;
    }

    /// <summary>
    /// Vrai si le matériau est en Surface Type Transparent : _Surface == 1, ou
    /// le mot-clé _SURFACE_TYPE_TRANSPARENT actif. Un matériau nul est
    /// opaque.
    /// </summary>
    public static bool IsTransparentSurface(Material m)
    {
        if (m == null)
            return false;
        // _Surface is a float property, so it is rounded before comparing with 1.
        if (m.HasProperty("_Surface") && Mathf.RoundToInt(m.GetFloat("_Surface")) == 1)
            return true;
        return m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT");
    }

    /// <summary>
    /// Donne VerreRenderQueue à un matériau transparent ; un opaque reste
    /// inchangé.
    /// </summary>
    public static void ApplyTransparentRenderQueue(Material m)
    {
        if (IsTransparentSurface(m))
            m.renderQueue = VerreRenderQueue;
    }

    /// <summary>
    /// Découpe un mesh en deux moitiés selon le signe x du centroïde de chaque
    /// triangle. Les sommets sont d'abord passés en repère monde par
    /// <c>t</c>. La découpe se fait sous-mesh par sous-mesh : les deux moitiés
    /// gardent la découpe de matériaux de la source.
    /// </summary>
    public static void SplitMeshByX(Mesh src, Transform t, out Mesh left, out Mesh right)
    {
        Vector3[] localVerts = src.vertices;
        Vector3[] worldVerts = new Vector3[localVerts.Length];
        for (int i = 0; i < localVerts.Length; i++)
            worldVerts[i] = t.TransformPoint(localVerts[i]);
        SplitVerticesByX(src, worldVerts, out left, out right);
        // Source normals are carried over as-is, so they are moved to world space like the vertices.
        Vector3[] srcNormals = src.normals;
        if (srcNormals != null && srcNormals.Length == localVerts.Length && srcNormals.Length > 0)
        {
            Matrix4x4 normalMatrix = t.localToWorldMatrix.inverse.transpose;
            NormalsToWorld(left, normalMatrix);
            NormalsToWorld(right, normalMatrix);
        }
    }

    private static void NormalsToWorld(Mesh half, Matrix4x4 normalMatrix)
    {
        Vector3[] n = half.normals;
        for (int i = 0; i < n.Length; i++)
            n[i] = normalMatrix.MultiplyVector(n[i]).normalized;
        half.normals = n;
    }

    /// <summary>
    /// Même découpe, sur les sommets du mesh tels quels, sans transformation de
    /// repère.
    /// </summary>
    public static void SplitByX(Mesh src, out Mesh left, out Mesh right)
    {
        SplitVerticesByX(src, src.vertices, out left, out right);
    }

    private static void SplitVerticesByX(
        Mesh src, Vector3[] positions,
        out Mesh left, out Mesh right)
    {
        // Normals and UVs are kept only if they match the vertex count one for one; otherwise they
        // are dropped.
        Vector3[] normals = (src.normals != null && src.normals.Length == positions.Length)
            ? src.normals : null;
        Vector2[] uvs = (src.uv != null && src.uv.Length == positions.Length)
            ? src.uv : null;

        int subCount = Mathf.Max(1, src.subMeshCount);
        int[][] subTris = new int[subCount][];
        for (int s = 0; s < subCount; s++)
            subTris[s] = src.GetTriangles(s);

        left = BuildHalfMesh(positions, normals, uvs, subTris, true);
        right = BuildHalfMesh(positions, normals, uvs, subTris, false);
    }

    private static Mesh BuildHalfMesh(
        Vector3[] worldVerts, Vector3[] normals, Vector2[] uvs,
        int[][] subTris, bool negativeSide)
    {
        Dictionary<int, int> remap = new Dictionary<int, int>();
        List<Vector3> newVerts = new List<Vector3>();
        List<Vector3> newNormals = normals != null ? new List<Vector3>() : null;
        List<Vector2> newUvs = uvs != null ? new List<Vector2>() : null;
        List<int>[] newSubTris = new List<int>[subTris.Length];

        for (int s = 0; s < subTris.Length; s++)
        {
            int[] tris = subTris[s];
            List<int> keptTris = new List<int>();
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                int i0 = tris[i];
                int i1 = tris[i + 1];
                int i2 = tris[i + 2];
                float centroidX =
                    (worldVerts[i0].x + worldVerts[i1].x + worldVerts[i2].x) / 3f;
                // A centroid exactly at x = 0 counts as positive and goes to the right half.
                if ((centroidX < 0f) != negativeSide)
                    continue;
                // A vertex shared across the cut is copied into both halves; remap keeps one copy
                // per half.
                keptTris.Add(Remap(i0, remap, worldVerts, normals, uvs, newVerts, newNormals, newUvs));
                keptTris.Add(Remap(i1, remap, worldVerts, normals, uvs, newVerts, newNormals, newUvs));
                keptTris.Add(Remap(i2, remap, worldVerts, normals, uvs, newVerts, newNormals, newUvs));
            }
            newSubTris[s] = keptTris;
        }

        Mesh half = new Mesh();
        if (newVerts.Count > 65535)
            half.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        half.SetVertices(newVerts);
        if (newNormals != null)
            half.SetNormals(newNormals);
        if (newUvs != null)
            half.SetUVs(0, newUvs);
        // Every source sub-mesh is kept, even when empty, so material indices stay valid.
        half.subMeshCount = subTris.Length;
        for (int s = 0; s < subTris.Length; s++)
            half.SetTriangles(newSubTris[s], s);
        // Normals are rebuilt only when the source gave none usable.
        if (newNormals == null)
            half.RecalculateNormals();
        half.RecalculateBounds();
        return half;
    }

    private static int Remap(
        int orig, Dictionary<int, int> remap,
        Vector3[] worldVerts, Vector3[] normals, Vector2[] uvs,
        List<Vector3> newVerts, List<Vector3> newNormals, List<Vector2> newUvs)
    {
        int newIndex;
        if (!remap.TryGetValue(orig, out newIndex))
        {
            newIndex = newVerts.Count;
            remap[orig] = newIndex;
            newVerts.Add(worldVerts[orig]);
            if (newNormals != null)
                newNormals.Add(normals[orig]);
            if (newUvs != null)
                newUvs.Add(uvs[orig]);
        }
        return newIndex;
    }

    /// <summary>Charnière mesurée, en repère local au mesh. MeasureHinge lève
    /// une exception sur un mesh nul ou vide.</summary>
    public struct HingeMeasure
    {
        public float hingeZ;
        public float armLength;
        public float maxWidth;
        public float hingeWidth;
    }

    public static HingeMeasure MeasureHinge(Mesh mesh)
    {
        HingeMeasure r = new HingeMeasure();
        Vector3[] verts = mesh != null ? mesh.vertices : null;
        if (verts == null || verts.Length == 0)
            throw new InvalidOperationException("MeasureHinge : mesh vide.");

        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        for (int i = 0; i < verts.Length; i++)
        {
            // Depth is -z, so larger depth means further toward -z.
            float d = -verts[i].z;
            if (d < minZ) minZ = d;
            if (d > maxZ) maxZ = d;
            if (verts[i].x < minX) minX = verts[i].x;
            if (verts[i].x > maxX) maxX = verts[i].x;
        }

        float depth = maxZ - minZ;
        float axisWidth = maxX - minX;
        // Default for a flat mesh: hinge at the deepest point with no arm.
        r.hingeZ = -maxZ;
        r.armLength = 0f;

        // Mesh dégénéré (à plat sur un axe) : retour sans fausse mesure.
        if (depth <= 1e-9f || axisWidth <= 1e-9f)
            return r;

        bool[,] occupied = new bool[HingeDepthBins, HingeXBins];
        for (int i = 0; i < verts.Length; i++)
        {
            float d = -verts[i].z;
            // A vertex at maxZ would land in bin 48, so it is clamped to the last row.
            int iz = (int)((d - minZ) / depth * HingeDepthBins);
            if (iz >= HingeDepthBins) iz = HingeDepthBins - 1;
            if (iz < 0) iz = 0;
            int ix = (int)((verts[i].x - minX) / axisWidth * HingeXBins);
            if (ix >= HingeXBins) ix = HingeXBins - 1;
            if (ix < 0) ix = 0;
            occupied[iz, ix] = true;
        }

        // Width counts occupied cells, not the true extent, so gaps inside a row reduce it.
        float cellW = axisWidth / HingeXBins;
        float[] width = new float[HingeDepthBins];
        float maxWidth = 0f;
        for (int z = 0; z < HingeDepthBins; z++)
        {
            int cells = 0;
            for (int x = 0; x < HingeXBins; x++)
                if (occupied[z, x]) cells++;
            width[z] = cells * cellW;
            if (width[z] > maxWidth) maxWidth = width[z];
        }

        // Charnière = la rangée de profondeur la plus profonde qui atteint
        // HingeDropRatio de la largeur maximale.
        if (maxWidth <= 1e-9f)
            return r;

        float threshold = HingeDropRatio * maxWidth;
        int hinge = HingeDepthBins - 1;
        for (int z = 0; z < HingeDepthBins; z++)
            if (width[z] >= threshold)
                hinge = z;

        // The hinge is placed at the far edge of its row: minZ 0, depth 0.12, row 35 give 0.12 ×
        // 36 / 48 = 0.09 and an arm of 0.03.
        float hingeDepthLocal = minZ + depth * (hinge + 1) / HingeDepthBins;
        if (hingeDepthLocal > maxZ)
            hingeDepthLocal = maxZ;
        r.hingeZ = -hingeDepthLocal;
        r.armLength = maxZ - hingeDepthLocal;
        r.maxWidth = maxWidth;
        r.hingeWidth = width[hinge];
        return r;
    }

    /// <summary>
    /// Le résultat du montage : la racine créée, son mesh, ses matériaux et son
    /// CosmeticPieceInfo. MonterLaPiece décale les sommets de -pivot, nomme le
    /// mesh et les matériaux, règle la file de rendu des transparents, puis
    /// remplit le CosmeticPieceInfo.
    /// </summary>
    public struct PieceMontee
    {
        public GameObject racine;
        public Mesh mesh;
        public Material[] materiaux;
        public CosmeticPieceInfo info;
    }

    public static PieceMontee MonterLaPiece(
        Mesh mesh, Vector3 pivot, Material[] materials, float naturalRadius,
        string pieceName,
        bool hasHinge, float hingeZ, float armLength,
        FormeInfo formeInfo)
    {
        // Les sommets sont décalés de -pivot, et les bornes recalculées.
        if (pivot != Vector3.zero)
        {
            // The mesh is changed in place, so the caller's mesh is shifted too.
            Vector3[] verts = mesh.vertices;
            for (int i = 0; i < verts.Length; i++)
                verts[i] -= pivot;
            mesh.vertices = verts;
            mesh.RecalculateBounds();
        }

        mesh.name = pieceName + "_mesh";

        // The caller's array is used and filled in directly; only an empty or null one is replaced
        // by a single fallback.
        Material[] mats = (materials != null && materials.Length > 0)
            ? materials : new[] { MateriauDeRepli() };
        // La file de rendu est réglée sur CHAQUE matériau ; un opaque reste
        // inchangé.
        for (int i = 0; i < mats.Length; i++)
        {
            if (mats[i] == null)
                mats[i] = MateriauDeRepli();
            // The index suffix is only added when there are several materials.
            mats[i].name = pieceName + "_mat" + (mats.Length == 1 ? "" : i.ToString());
            ApplyTransparentRenderQueue(mats[i]);
        }

        GameObject racine = new GameObject(pieceName);
        MeshFilter mf = racine.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        MeshRenderer mr = racine.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats;

        CosmeticPieceInfo info = racine.AddComponent<CosmeticPieceInfo>();
        // Floored at 0.01 so later scaling by this radius never divides by zero.
        info.naturalRadius = Mathf.Max(0.01f, naturalRadius);
        info.hasHinge = hasHinge;
        info.hingeDepth = hingeZ;
        info.armLength = Mathf.Max(0f, armLength);
        // Forme de surface dite par la source ; à défaut, la forme standard.
        FormeInfo formeFallback = formeInfo ?? new FormeInfo();
        info.forme = formeFallback.forme;
        info.lensSide = formeFallback.lensSide;
        info.lensCenterX = formeFallback.lensCenterX;
        info.monocleLensRadius = formeFallback.monocleLensRadius;

        return new PieceMontee { racine = racine, mesh = mesh, materiaux = mats, info = info };
    }

    /// <summary>
    /// La forme de surface telle que la source la dit. Les valeurs par défaut
    /// sont celles de la forme standard, centrée.
    /// </summary>
    public sealed class FormeInfo
    {
        public float lensCenterX;
        public float monocleLensRadius;
        public string forme = CosmeticPieceInfo.FormeStandard;
        public string lensSide = CosmeticPieceInfo.LensSideCentre;
    }
}
