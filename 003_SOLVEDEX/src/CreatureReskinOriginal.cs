/*
 * Ports a source skinned mesh onto a donor skeleton. Vertices and normals are remapped through
 * AxisRemap, and three tail spring bones are created along the source tail's direction. Every
 * vertex is then re-weighted to its two nearest bones. Vertices whose dominant source bone belongs
 * to the first wobble chain with role "tail" are weighted between the tail attach bone and the
 * springs, and all other vertices between the donor joints. Build returns a new mesh together with
 * the bone array that the bone indices in that mesh follow.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Reporte un maillage source sur un squelette donneur : le mapping +
/// poids (<see cref="Result.mesh"/>) suffisent au renderer.
/// </summary>
public static class CreatureReskinOriginal
{
    /// <summary>Remap repère renard→runtime (échelle + miroir X éventuel).</summary>
    public struct AxisRemap
    {
        public float scale;   // échelle renard → runtime
        public float signX;   // miroir X éventuel

        public Vector3 MapPoint(Vector3 foxLocal)
        {
            // Swaps axes so runtime x is fox -z, y is signX times fox x, and z is fox -y, then
            // scales; e.g. scale 2, signX -1 and (1,2,3) give (-6,-2,-4).
            return scale * new Vector3(-foxLocal.z, signX * foxLocal.x, -foxLocal.y);
        }

        public Vector3 MapDir(Vector3 foxDir)
        {
            // Applies the same axis swap as MapPoint but without the scale, and renormalises so
            // directions stay unit length.
            return new Vector3(-foxDir.z, signX * foxDir.x, -foxDir.y).normalized;
        }
    }

    public class Result
    {
        public Mesh mesh;
        /// <summary>Os du renderer bananaRig : os donneur + 3 ressorts.</summary>
        public Transform[] bones;
        public Transform tailAttach;
        /// <summary>3 ressorts de queue (enfants de tailBonesParentHost).</summary>
        public Transform[] tailChainBones;
    }

    public static Result Build(SkinnedMeshRenderer sourceRig, CreatureAvatar sourceAvatar,
        List<Transform> donorJointBones, Transform donorRoot,
        Transform tailAttachBone, AxisRemap remap, Transform tailBonesParentHost)
    {
        Mesh src = sourceRig.sharedMesh;
        Vector3[] verts = src.vertices;
        BoneWeight[] w = src.boneWeights;
        Transform[] srcBones = sourceRig.bones;

        // —— sommets portés par la chaîne queue source (wobbleChains role="tail")
        HashSet<int> srcTailBoneIdx = new HashSet<int>();
        CreatureAvatar.AvatarChain tailChain = null;
        foreach (var ch in sourceAvatar.wobbleChains)
        {
            if (ch.role != "tail") continue;
            tailChain = ch;
            foreach (var b in ch.bones)
            {
                // Chain bones missing from the renderer's bone array are skipped, so only indices
                // that the vertex weights can reference are collected.
                int idx = System.Array.IndexOf(srcBones, b);
                if (idx >= 0) srcTailBoneIdx.Add(idx);
            }
            // Only the first chain with role "tail" is used.
            break;
        }

        bool[] isTailVert = new bool[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            // A vertex counts as tail when its heaviest-weighted bone is a tail-chain bone; a
            // vertex whose weights are all zero gets -1 and is never tail.
            int dom = DominantBone(w[i]);
            isTailVert[i] = dom >= 0 && srcTailBoneIdx.Contains(dom);
        }

        // —— positions renard brutes → runtime
        Vector3[] posRuntime = new Vector3[verts.Length];
        for (int i = 0; i < verts.Length; i++)
            posRuntime[i] = remap.MapPoint(verts[i]);

        // —— positions os donneur (runtime)
        Vector3[] donorPositions = new Vector3[donorJointBones.Count];
        for (int j = 0; j < donorJointBones.Count; j++)
            donorPositions[j] = donorRoot.InverseTransformPoint(donorJointBones[j].position);

        // —— 3 os ressort queue (enfants de tailBonesParentHost)
        int springCount = 3;
        Transform[] tailChainBones = new Transform[springCount];
        Vector3 attachLocal = donorRoot.InverseTransformPoint(tailAttachBone.position);

        // Without a tail chain the three spring slots stay null; no vertex is then tail, so the
        // null slots are skipped below.
        if (tailChain != null && tailChain.bones.Length > 0)
        {
            Vector3 p0 = tailChain.bones[0].position;
            Vector3 p1 = tailChain.bones[tailChain.bones.Length - 1].position;
            float len = 0f;
            for (int i = 1; i < tailChain.bones.Length; i++)
                len += Vector3.Distance(tailChain.bones[i - 1].position, tailChain.bones[i].position);
            // The tail direction is the straight line from the first chain bone to the last,
            // remapped; if the two ends coincide, it falls back to the remapped negative forward
            // axis.
            Vector3 dirRuntime = remap.MapDir(p1 - p0);
            if (dirRuntime.sqrMagnitude < 1e-6f)
                dirRuntime = -remap.MapDir(Vector3.forward);
            // Sums the bone-to-bone chain length, scales it to runtime units and keeps a floor of
            // 0.15; e.g. a length of 0.4 at scale 0.5 gives 0.2.
            float segLen = Mathf.Max(0.15f, len * remap.scale);
            for (int i = 0; i < springCount; i++)
            {
                GameObject go = new GameObject("Tail_Spring_" + i);
                go.transform.SetParent(tailBonesParentHost, false);
                // Springs are spaced evenly outward from the attach point; with segLen 0.3 they
                // sit at 0.1, 0.2 and 0.3 from it.
                Vector3 localPos = attachLocal + dirRuntime * (segLen * (i + 1) / springCount);
                go.transform.position = donorRoot.TransformPoint(localPos);
                go.transform.rotation = donorRoot.rotation;
                tailChainBones[i] = go.transform;
            }
        }

        // Os de la queue : attache + ressorts
        List<Transform> bonesList = new List<Transform>();
        bonesList.Add(tailAttachBone);
        bonesList.Add(tailChainBones[0]);
        bonesList.Add(tailChainBones[1]);
        bonesList.Add(tailChainBones[2]);

        // These are the candidate positions for tail vertices: index 0 is the attach bone and
        // indices 1 to 3 are the springs, when none of them is null.
        Vector3[] bindTailPositions = (from t in bonesList
                                 where t != null
                                 select donorRoot.InverseTransformPoint(t.position)).ToArray();

        // —— tous les os (donneur + 3 ressorts)
        List<Transform> finalBones = new List<Transform>(donorJointBones);
        int offsetSprings = finalBones.Count;
        // Spring i lands at bone index offsetSprings + i, directly after the donor joints.
        finalBones.AddRange(tailChainBones);

        // —— Poids : sommets queue → paire d’os ressort voisine ; reste → paire donneur existante
        BoneWeight[] newW = new BoneWeight[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            if (isTailVert[i])
            {
                NearestTwo(posRuntime[i], bindTailPositions, out int ia, out int ib, out float wb);
                int tailAttachIdx = finalBones.IndexOf(tailAttachBone);
                // Maps a local candidate index into the final bone array: 0 becomes the attach
                // bone's index there, and k ≥ 1 becomes spring k-1.
                int g0 = ia == 0 ? tailAttachIdx : offsetSprings + ia - 1;
                int g1 = ib == 0 ? tailAttachIdx : offsetSprings + ib - 1;
                newW[i] = CreatureSkinning.Pair(g0, g1, wb);
            }
            else
            {
                NearestTwo(posRuntime[i], donorPositions, out int ia, out int ib, out float wb);
                // Donor candidate indices are already final bone indices, because the donor joints
                // come first in finalBones.
                newW[i] = CreatureSkinning.Pair(ia, ib, wb);
            }
        }

        // —— Normales : remap simple directionnel.
        Vector3[] srcNormals = src.normals;
        Vector3[] normals = new Vector3[srcNormals.Length];
        for (int i = 0; i < srcNormals.Length; i++)
            normals[i] = remap.MapDir(srcNormals[i]);

        Mesh mesh = new Mesh();
        mesh.name = src.name + "_bananaRig";
        mesh.vertices = posRuntime;
        mesh.normals = normals;
        mesh.uv = src.uv;
        // Colours are copied only when there is exactly one per vertex.
        if (src.colors != null && src.colors.Length == verts.Length)
            mesh.colors = src.colors;
        mesh.subMeshCount = src.subMeshCount;
        for (int s = 0; s < src.subMeshCount; s++)
            mesh.SetTriangles(src.GetTriangles(s), s);
        mesh.boneWeights = newW;
        // Bounds are recomputed because the remap moved every position.
        mesh.RecalculateBounds();

        return new Result
        {
            mesh = mesh,
            bones = finalBones.ToArray(),
            tailAttach = tailAttachBone,
            tailChainBones = tailChainBones
        };
    }

    static int DominantBone(BoneWeight w)
    {
        int idx = w.boneIndex0;
        float best = w.weight0;
        if (w.weight1 > best) { best = w.weight1; idx = w.boneIndex1; }
        if (w.weight2 > best) { best = w.weight2; idx = w.boneIndex2; }
        if (w.weight3 > best) { best = w.weight3; idx = w.boneIndex3; }
        // Returns the bone with the largest weight, with the earlier slot winning ties, or -1 when
        // no weight is positive.
        return best > 0f ? idx : -1;
    }

    /// <summary>2 plus proches parmi positions ; wb = poids donné à b (convention CreatureSkinning.Pair).</summary>
    static void NearestTwo(Vector3 p, Vector3[] positions, out int a, out int b, out float wb)
    {
        a = -1; b = -1;
        float ra = float.MaxValue, rb = float.MaxValue;
        for (int i = 0; i < positions.Length; i++)
        {
            float d = Vector3.SqrMagnitude(positions[i] - p);
            // A new nearest candidate pushes the previous nearest down to second place.
            if (d < ra)
            {
                rb = ra; b = a;
                ra = d; a = i;
            }
            else if (d < rb)
            {
                rb = d; b = i;
            }
        }
        // With a single position, b repeats a and gets zero weight; with no positions, both stay
        // -1.
        if (b < 0) { b = a; wb = 0f; return; }

        float da = Mathf.Sqrt(ra);
        float db = Mathf.Sqrt(rb);
        float sum = da + db;
        // The weight on b grows with the distance to a; a at distance 1 and b at distance 3 give
        // wb = 0.25, so the nearer bone dominates.
        wb = sum > 1e-6f ? da / sum : 0f;
    }
}
