/*
 * Turns a chassis spec into skinning data: per-vertex bone weights (single bone, two-bone blend,
 * or interpolation along a spine), bind-pose bone positions and rotations found by walking parent
 * chains, a spine/front axis frame, and bindpose matrices for live transforms. ComputeChassisFrame
 * reads the positions produced by EvaluateBindPose, and ComputeBindposes takes the array returned
 * by ResolveBones. Bones are looked up by path first, then by name.
 */
using UnityEngine;

public static class CreatureSkinning
{
    public static BoneWeight Rigid(int boneIndex)
    {
        return new BoneWeight { boneIndex0 = boneIndex, weight0 = 1f };
    }

    /// <summary>
    /// Weights always sum to 1, and the heavier bone goes in slot 0. For example, weightB 0.7 gives
    /// boneB 0.7 and boneA 0.3. Values within 0.0001 of 0 or 1 snap to a single bone.
    /// </summary>
    public static BoneWeight Pair(int boneA, int boneB, float weightB)
    {
        weightB = Mathf.Clamp01(weightB);
        if (weightB <= 0.0001f)
        {
            return Rigid(boneA);
        }

        if (weightB >= 0.9999f)
        {
            return Rigid(boneB);
        }

        BoneWeight weight = new BoneWeight();
        if (weightB >= 0.5f)
        {
            weight.boneIndex0 = boneB;
            weight.weight0 = weightB;
            weight.boneIndex1 = boneA;
            weight.weight1 = 1f - weightB;
        }
        else
        {
            weight.boneIndex0 = boneA;
            weight.weight0 = 1f - weightB;
            weight.boneIndex1 = boneB;
            weight.weight1 = weightB;
        }

        return weight;
    }

    /// <summary>
    /// The loop treats boneTs as ascending, parallel to boneIndices. It picks the first segment
    /// whose upper t is at least t. A t outside the range clamps to the end bone, and an empty
    /// array maps everything to bone 0.
    /// </summary>
    public static BoneWeight SpineWeight(float t, float[] boneTs, int[] boneIndices)
    {
        int count = boneTs.Length;
        if (count == 0)
        {
            return Rigid(0);
        }

        if (t <= boneTs[0])
        {
            return Rigid(boneIndices[0]);
        }

        if (t >= boneTs[count - 1])
        {
            return Rigid(boneIndices[count - 1]);
        }

        for (int i = 0; i < count - 1; i++)
        {
            if (t <= boneTs[i + 1])
            {
                float span = boneTs[i + 1] - boneTs[i];
                // Two bones at the same t would divide by zero, so the upper bone takes the
                // vertex.
                if (span <= 0.000001f)
                {
                    return Rigid(boneIndices[i + 1]);
                }

                float x = (t - boneTs[i]) / span;
                // Smoothstep eases the handoff at each bone. x 0.5 gives 0.5, and x 0.25 gives
                // 0.15625.
                float blend = x * x * (3f - 2f * x);
                return Pair(boneIndices[i], boneIndices[i + 1], blend);
            }
        }

        return Rigid(boneIndices[count - 1]);
    }

    /// <summary>
    /// Each bone's position and rotation come out in spec root space. The done flags mean a parent
    /// already resolved through a child is not computed again.
    /// </summary>
    public static void EvaluateBindPose(ChassisSpec spec, out Vector3[] positions, out Quaternion[] rotations)
    {
        int count = spec.bones.Length;
        positions = new Vector3[count];
        rotations = new Quaternion[count];
        bool[] done = new bool[count];

        for (int i = 0; i < count; i++)
        {
            ResolveBindPose(spec, i, positions, rotations, done, 0);
        }
    }

    /// <summary>
    /// The spine runs from hips to head, falling back to neck, and defaults to up. Front is the
    /// faceplate offset from that anchor with its spine component removed.
    /// </summary>
    public static void ComputeChassisFrame(ChassisSpec spec, Vector3[] bindPos, out Vector3 spineAxis, out Vector3 frontAxis)
    {
        int hips = FindBoneIndex(spec, spec.hipsBone);
        int head = FindBoneIndex(spec, spec.headBone);
        if (head < 0)
        {
            head = FindBoneIndex(spec, spec.neckBone);
        }

        spineAxis = Vector3.up;
        if (hips >= 0 && head >= 0)
        {
            Vector3 axis = bindPos[head] - bindPos[hips];
            if (axis.sqrMagnitude > 0.000001f)
            {
                spineAxis = axis.normalized;
            }
        }

        frontAxis = Vector3.zero;
        int faceplate = FindBoneIndex(spec, spec.faceplateBone);
        int anchor = head >= 0 ? head : hips;
        if (faceplate >= 0 && anchor >= 0)
        {
            Vector3 front = bindPos[faceplate] - bindPos[anchor];
            front = front - spineAxis * Vector3.Dot(front, spineAxis);
            if (front.sqrMagnitude > 0.0001f)
            {
                frontAxis = front.normalized;
            }
        }

        // If there is no usable faceplate, world forward is projected off the spine. When the
        // spine is nearly parallel to forward (squared remainder under 0.08), -up is projected
        // instead.
        if (frontAxis == Vector3.zero)
        {
            Vector3 fallback = Vector3.forward - spineAxis * Vector3.Dot(Vector3.forward, spineAxis);
            if (fallback.sqrMagnitude < 0.08f)
            {
                fallback = -Vector3.up - spineAxis * Vector3.Dot(-Vector3.up, spineAxis);
            }
            frontAxis = fallback.sqrMagnitude > 0.000001f ? fallback.normalized : Vector3.forward;
        }
    }

    /// <summary>
    /// A path match on any bone beats a name match. Among duplicates, the lowest index wins.
    /// </summary>
    public static int FindBoneIndex(ChassisSpec spec, string boneNameOrPath)
    {
        if (spec == null || spec.bones == null || string.IsNullOrEmpty(boneNameOrPath))
        {
            return -1;
        }

        for (int i = 0; i < spec.bones.Length; i++)
        {
            if (spec.bones[i] != null && spec.bones[i].path == boneNameOrPath)
            {
                return i;
            }
        }

        for (int i = 0; i < spec.bones.Length; i++)
        {
            if (spec.bones[i] != null && spec.bones[i].name == boneNameOrPath)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Bones that are unnamed or missing map to root with found false, so the returned array holds
    /// no nulls.
    /// </summary>
    public static Transform[] ResolveBones(Transform root, ChassisSpec spec, out bool[] found)
    {
        int count = spec.bones.Length;
        Transform[] bones = new Transform[count];
        found = new bool[count];
        for (int i = 0; i < count; i++)
        {
            Transform resolved = null;
            if (spec.bones[i] != null && !string.IsNullOrEmpty(spec.bones[i].path))
            {
                resolved = root.Find(spec.bones[i].path);
            }

            if (resolved != null)
            {
                bones[i] = resolved;
                found[i] = true;
            }
            else
            {
                bones[i] = root;
                found[i] = false;
            }
        }

        return bones;
    }

    /// <summary>
    /// Each matrix maps root-local space into the bone's local space, using the transforms' current
    /// placement.
    /// </summary>
    public static Matrix4x4[] ComputeBindposes(Transform[] bones, Transform root)
    {
        Matrix4x4[] bindPoses = new Matrix4x4[bones.Length];
        Matrix4x4 rootWorld = root.localToWorldMatrix;
        for (int i = 0; i < bones.Length; i++)
        {
            bindPoses[i] = bones[i].worldToLocalMatrix * rootWorld;
        }

        return bindPoses;
    }

    private static void ResolveBindPose(ChassisSpec spec, int index, Vector3[] positions, Quaternion[] rotations, bool[] done, int depth)
    {
        if (done[index])
        {
            return;
        }

        ChassisBone bone = spec.bones[index];
        Vector3 localPos = ReadVec3(bone.localPos);
        Quaternion localRot = ReadQuat(bone.localRot);
        int parent = bone.parentIndex;
        // A bone is treated as a root when it has an out-of-range parent, is its own parent, or is
        // more than 64 levels deep. A parent cycle ends there instead of recursing forever.
        if (parent < 0 || parent >= spec.bones.Length || parent == index || depth > 64)
        {
            positions[index] = localPos;
            rotations[index] = localRot;
        }
        else
        {
            ResolveBindPose(spec, parent, positions, rotations, done, depth + 1);
            // Parent rotation is applied first, so the local offset is rotated into the parent's
            // frame before it is added.
            rotations[index] = rotations[parent] * localRot;
            positions[index] = positions[parent] + rotations[parent] * localPos;
        }

        done[index] = true;
    }

    /// <summary>
    /// Arrays with fewer than 3 floats give zero.
    /// </summary>
    private static Vector3 ReadVec3(float[] values)
    {
        return values == null || values.Length < 3
            ? Vector3.zero
            : new Vector3(values[0], values[1], values[2]);
    }

    /// <summary>
    /// Values are read in x, y, z, w order, and arrays with fewer than 4 floats give identity.
    /// </summary>
    private static Quaternion ReadQuat(float[] values)
    {
        return values == null || values.Length < 4
            ? Quaternion.identity
            : new Quaternion(values[0], values[1], values[2], values[3]);
    }
}
