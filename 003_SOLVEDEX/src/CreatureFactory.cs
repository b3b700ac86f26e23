/*
 * Builds a skinned creature GameObject from a genome. It maps the chassis id to a chassis name,
 * loads that chassis's JSON spec and prefab from Resources, and asks CreatureMeshBuilder for body
 * and extremity mesh parts. It then instantiates the prefab and resolves bones under its Animator,
 * or under the instance root if there is no Animator. The creature is rejected if any weighted
 * bone index is out of range or unresolved. Each non-empty part becomes a child
 * SkinnedMeshRenderer sharing one lazily created toon material, and the body's vertex positions
 * are hashed with 64-bit FNV-1a before its mesh data is made non-readable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// La créature prend corps (IA_N3 §2.8) :
///   CreatureFactory.CreateCreature(genome)
///     → shader             : UU/Refonte/CreatureToon
///     → chassis            : Resources/Refonte/Chassis/Chassis_<nom>.prefab (C2)
///     → 2 SkinnedMeshRenderer CreatureBody + CreatureExtrem (donnés par CreatureMeshBuilder)
///
/// Un os pondéré introuvable est signalé et fait échouer la fabrique.
/// </summary>
public static class CreatureFactory
{
    /// <summary>Folder des chassis dans Resources (chassis id → "Chassis_Avocado", "Chassis_Banana", "Chassis_Grapes").</summary>
    private const string ChassisResourceFolder = "Refonte/Chassis/";

    /// <summary>Noms des chassis par id.</summary>
    private static readonly string[] ChassisNames = new[] { "Avocado", "Banana", "Grapes" };

    /// <summary>Cache du material partagé créature (posé sur les 2 SkinnedMeshRenderer).</summary>
    private static Material sharedCreatureMaterial;

    /// <summary>
    /// Same as the full overload, but the body mesh hash is discarded.
    /// </summary>
    public static GameObject CreateCreature(CreatureGenome genome, Vector3 localPosition, Transform parent)
        => CreateCreature(genome, localPosition, parent, out _);

    public static GameObject CreateCreature(CreatureGenome genome, Vector3 localPosition, Transform parent, out ulong bodyMeshHash)
    {
        // Stays 0 on every early return, and also when the body part has no vertices.
        bodyMeshHash = 0UL;

        // 1. Spec du chassis
        ChassisSpec spec = LoadChassisSpec(genome.chassisId, out string chassisName);
        // LoadChassisSpec has already logged the reason, so this returns silently.
        if (spec == null) return null;

        // 2. Prefab chassis partagé (jamais modifié ici — on instancie)
        GameObject chassisPrefab = Resources.Load<GameObject>(ChassisResourceFolder + "Chassis_" + chassisName);
        if (chassisPrefab == null)
        {
            Debug.LogError($"[CreatureFactory] Prefab chassis introuvable : Resources/{ChassisResourceFolder}Chassis_{chassisName}.prefab (étape C2 non faite ?)");
            return null;
        }

        // 3. Mesh CreatureBody + CreatureExtrem
        CreatureBuildResult build = CreatureMeshBuilder.Build(genome, spec);
        // Returning here, before instantiation, leaves no instance to clean up.
        if (build == null) return null;

        // 4. Instanciation
        GameObject instance = UnityEngine.Object.Instantiate(chassisPrefab);
        // X16 pads the seed to 16 hex digits: chassis Banana with seed 0x1F gives
        // "Creature_Banana_000000000000001F".
        instance.name = "Creature_" + chassisName + "_" + genome.seed.ToString("X16");
        if (parent != null) instance.transform.SetParent(parent, false);
        instance.transform.localPosition = localPosition;

        // 5. Résolution des os
        Animator animator = instance.GetComponentInChildren<Animator>(true);
        Transform rootHint = animator != null ? animator.transform : instance.transform;
        // found is indexed like spec.bones, which is the same index space the bone weights use.
        Transform[] bones = CreatureSkinning.ResolveBones(rootHint, spec, out bool[] found);

        // Both parts are checked before any renderer is created, and the second check is skipped
        // once the first fails.
        if (!ValidateWeightBones(build.body, found, spec, chassisName) || !ValidateWeightBones(build.extremities, found, spec, chassisName))
        {
            UnityEngine.Object.Destroy(instance);   // la créature n'existe pas.
            return null;
        }

        // Both parts share one bones array, so the bindposes are computed once and reused for each
        // part.
        Matrix4x4[] bindposes = CreatureSkinning.ComputeBindposes(bones, rootHint);
        Material mat = GetCreatureMaterial();

        CreateSkinnedPart(rootHint, build.body, bones, bindposes, mat, genome, out bodyMeshHash);
        // The extremities hash is not reported to the caller.
        CreateSkinnedPart(rootHint, build.extremities, bones, bindposes, mat, genome, out _);

        return instance;
    }

    /// <summary>Charge le ChassisSpec du chassis (TextAsset JSON). null + Debug.LogError si introuvable.</summary>
    public static ChassisSpec LoadChassisSpec(byte chassisId, out string chassisName)
    {
        // The modulo maps any byte to one of the three names, so id 4 gives 4 % 3 = 1, which is
        // "Banana". The JSON is loaded as "Refonte/Chassis/Banana", while the prefab is loaded as
        // "Refonte/Chassis/Chassis_Banana".
        chassisName = ChassisNames[chassisId % ChassisNames.Length];
        TextAsset json = Resources.Load<TextAsset>(ChassisResourceFolder + chassisName);
        if (json == null)
        {
            Debug.LogError($"[CreatureFactory] ChassisSpec introuvable : Resources/{ChassisResourceFolder}{chassisName}.json (étape C1 non faite ?)");
            return null;
        }

        ChassisSpec spec = null;
        // A parse exception is logged and turned into a null result, so callers only have to check
        // for null.
        try { spec = JsonUtility.FromJson<ChassisSpec>(json.text); }
        catch (Exception e) { Debug.LogError($"[CreatureFactory] JSON chassis illisible ({chassisName}) : {e.Message}"); return null; }

        // A spec that parses but has no bones is rejected, because bone resolution and validation
        // index into spec.bones.
        if (spec == null || spec.bones == null || spec.bones.Length == 0)
        {
            Debug.LogError($"[CreatureFactory] ChassisSpec vide ou sans os : {chassisName}");
            return null;
        }
        return spec;
    }

    /// <summary>
    /// Hash du mesh — FNV-1a sur les bits des 3 coords de chaque sommet.
    /// Le mesh doit être encore readable (avant UploadMeshData(true)).
    /// </summary>
    public static ulong ComputeMeshHash(Mesh mesh)
    {
        if (mesh == null) return 0UL;
        // A non-readable mesh returns 0, the same value as a null mesh, so 0 alone does not tell
        // the two cases apart.
        if (!mesh.isReadable)
        {
            Debug.LogWarning($"[CreatureFactory] ComputeMeshHash : mesh non-readable ({mesh.name}) — hash impossible, appeler avant UploadMeshData(true)");
            return 0UL;
        }
        Vector3[] verts = mesh.vertices;
        ulong hash = FnvOffset;
        // The hash depends on vertex order, so the same positions in a different order give a
        // different value.
        for (int i = 0; i < verts.Length; i++)
        {
            hash = HashFloat(hash, verts[i].x);
            hash = HashFloat(hash, verts[i].y);
            hash = HashFloat(hash, verts[i].z);
        }
        return hash;
    }

    /// <summary>Hash FNV-1a d'une liste de positions (sur les bits des 3 floats dans l'ordre) — même résultat que ComputeMeshHash.</summary>
    public static ulong ComputePositionsHash(List<Vector3> positions)
    {
        // This feeds the same byte sequence as ComputeMeshHash, so it can be used once the mesh is
        // no longer readable. An empty list returns the offset basis unchanged.
        ulong hash = FnvOffset;
        for (int i = 0; i < positions.Count; i++)
        {
            Vector3 v = positions[i];
            hash = HashFloat(hash, v.x);
            hash = HashFloat(hash, v.y);
            hash = HashFloat(hash, v.z);
        }
        return hash;
    }

    private static ulong HashFloat(ulong hash, float value)
    {
        // The union reinterprets the float's raw bits without any numeric conversion, so 0f and
        // -0f hash differently.
        FloatIntUnion u = new FloatIntUnion { f = value };
        uint bits = u.u;
        // The four bytes are fed from low to high, each one XORed in and then multiplied by the
        // prime, which is the FNV-1a step.
        hash = (hash ^ (bits         & 0xFFu)) * FnvPrime;
        hash = (hash ^ ((bits >>  8) & 0xFFu)) * FnvPrime;
        hash = (hash ^ ((bits >> 16) & 0xFFu)) * FnvPrime;
        hash = (hash ^ ((bits >> 24) & 0xFFu)) * FnvPrime;
        return hash;
    }

    /// <summary>
    /// Both fields share offset 0, so writing f and reading u yields the same 32 bits.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    private struct FloatIntUnion
    {
        [System.Runtime.InteropServices.FieldOffset(0)] public float f;
        [System.Runtime.InteropServices.FieldOffset(0)] public uint u;
    }

    private const ulong FnvOffset = 14695981039346656037UL; // FNV-1a 64-bit offset basis
    private const ulong FnvPrime = 1099511628211UL;

    private static SkinnedMeshRenderer CreateSkinnedPart(Transform root, CreatureMeshPart part, Transform[] bones, Matrix4x4[] bindposes, Material material, CreatureGenome genome, out ulong hash)
    {
        hash = 0UL;
        // An empty part creates no renderer and leaves the hash at 0.
        if (part == null || part.vertices.Count == 0) return null;

        Mesh mesh = new Mesh { name = "Creature" + part.name + "_" + genome.seed.ToString("X16") };
        mesh.SetVertices(part.vertices);
        mesh.SetNormals(part.normals);
        mesh.SetColors(part.colors);
        mesh.SetTriangles(part.triangles, 0);
        mesh.boneWeights = part.boneWeights.ToArray();
        mesh.bindposes = bindposes;
        // The bounds come from the unposed vertices.
        mesh.RecalculateBounds();
        Bounds bounds = mesh.bounds;

        // Poser le hash maintenant (avant UploadMeshData, on a la donnée à ce moment-là)
        hash = ComputePositionsHash(part.vertices);
        mesh.UploadMeshData(true);   // mesh désormais non-readable

        // The child copies the root's layer, so it is rendered and culled with the rest of the
        // chassis.
        GameObject go = new GameObject("Creature" + part.name) { layer = root.gameObject.layer };
        go.transform.SetParent(root, false);

        SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = mesh;
        smr.bones = bones;
        smr.rootBone = root;
        // Expand grows each axis of the size by the given amount. A size of (1,2,2) has magnitude
        // 3, so it grows by 1.2 to (2.2,3.2,3.2). The bounds are fixed and updateWhenOffscreen is
        // false, so this margin keeps animated poses from leaving the culling box.
        bounds.Expand(bounds.size.magnitude * 0.4f);
        smr.localBounds = bounds;
        smr.updateWhenOffscreen = false;

        // If the shader was missing, the renderer keeps its default material.
        if (material != null) smr.sharedMaterial = material;

        return smr;
    }

    /// <summary>Signale tout os pondéré absent du squelette instancié.</summary>
    private static bool ValidateWeightBones(CreatureMeshPart part, bool[] found, ChassisSpec spec, string chassisName)
    {
        if (part == null) return true;
        // Only influences 0 and 1 are checked, and each one only when its weight is positive.
        for (int v = 0; v < part.boneWeights.Count; v++)
        {
            BoneWeight bw = part.boneWeights[v];
            if (bw.weight0 > 0f && !CheckBone(bw.boneIndex0, found, spec, chassisName)) return false;
            if (bw.weight1 > 0f && !CheckBone(bw.boneIndex1, found, spec, chassisName)) return false;
        }
        return true;
    }

    private static bool CheckBone(int index, bool[] found, ChassisSpec spec, string chassisName)
    {
        // This range check comes before any access to found or spec.bones.
        if (index < 0 || index >= found.Length)
        {
            Debug.LogError($"[CreatureFactory] Index d'os pondéré hors bornes ({index}) sur {chassisName}");
            return false;
        }
        if (!found[index])
        {
            Debug.LogError($"[CreatureFactory] Os pondéré introuvable dans le chassis instancié : {spec.bones[index].path} ({chassisName}) — prefab C2 désynchronisé du JSON C1 ?");
            return false;
        }
        return true;
    }

    /// <summary>Material CreatureToon — UU/Refonte/CreatureToon (IA_N3 §2.8).</summary>
    private static Material GetCreatureMaterial()
    {
        // Unity's == also treats a destroyed material as null, so in that case a new material is
        // created.
        if (sharedCreatureMaterial == null)
        {
            Shader shader = Shader.Find("UU/Refonte/CreatureToon");
            // A missing shader is not cached, so the next call tries Shader.Find again.
            if (shader == null) { Debug.LogError("[CreatureFactory] Shader UU/Refonte/CreatureToon introuvable (Shader.Find)"); return null; }
            sharedCreatureMaterial = new Material(shader) { name = "CreatureToon_Shared" };
        }
        return sharedCreatureMaterial;
    }
}
