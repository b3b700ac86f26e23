/*
 * Holds the mutable state shared by the creature interpreter's stages. Inputs include the script,
 * the seed and one random stream per aspect. It also keeps intermediate data such as SDF prims,
 * bones, head placement and the face frame, plus the output mesh lists. The face stage reads head,
 * prim, palette and bone data from it, writes the face frame, eye placements and mouth pose, and
 * then appends geometry.
 */
using System.Collections.Generic;
using UnityEngine;

internal class CreatureInterpreterContext
{
    public CreatureScript source;

    public ulong seed;

    public SplitMix64 shapeRng;

    public SplitMix64 paletteRng;

    public SplitMix64 faceRng;

    public SplitMix64 patternRng;

    public float heightClass;

    public List<InterpPart> parts;

    public List<InterpLimbInstance> legs;

    public List<InterpLimbInstance> arms;

    public InterpFace face;

    public List<InterpPattern> patterns;

    public CreaturePalette palette;

    public Color32 accent2;

    public CreatureSkinDetail skinDetail;

    public float skinDetailStrength;

    public float[] ao;

    public Color32[] shadowColors;

    public float[] outlineWidth;

    public float[] faceMask;

    public List<Vector2> primSpec;

    public List<CreaturePieceInstance> pieces;

    public List<InterpBone> bones;

    public Vector3 spineOrigin;

    public List<InterpLimbBones> limbBones;

    public List<InterpChainDef> chains;

    public List<CreatureSdf.Prim> prims;

    public List<CreaturePrimSkin> primSkins;

    public float blendK;

    public float bodyRadius;

    public float headRadius;

    public Vector3 headCenter;

    public CreatureInterpreterResolution res;

    public Vector3 faceCenter;

    public Vector3 mouthPos;

    public float bodyYMin;

    public float bodyYMax;

    public List<float> curvature = new List<float>(4096);

    public List<Vector2> specGloss = new List<Vector2>(4096);

    public List<int> vertexPrim = new List<int>(4096);

    public List<Vector3> outlineNormals = new List<Vector3>(4096);

    public List<CreatureEarPaint> earPaints = new List<CreatureEarPaint>(4);

    /// <summary>
    /// Bone indices along the spine; the face stage parents eye and brow bones to element 4 and
    /// skins the mouth rigidly to it.
    /// </summary>
    public int[] spineIdx = new int[5];

    public float[] spineTs = new float[5];

    public Vector3 spineDir = Vector3.up;

    public float spineLen = 1f;

    public int headPrimIndex = -1;

    /// <summary>
    /// verts, normals, colors, tris and weights are parallel mesh buffers passed together to each
    /// primitive emitter. PaintBlush indexes normals and colors by vertex index, so every append
    /// must keep the per-vertex lists the same length.
    /// </summary>
    public List<Vector3> verts = new List<Vector3>(4096);

    public List<Vector3> normals = new List<Vector3>(4096);

    public List<Color32> colors = new List<Color32>(4096);

    public List<int> tris = new List<int>(16384);

    public List<BoneWeight> weights = new List<BoneWeight>(4096);

    public List<InterpEyePlacement> eyePlacements = new List<InterpEyePlacement>(4);

    /// <summary>
    /// These are defaults until CreatureInterpreterFace.Place overwrites the face frame, which Emit
    /// then reads.
    /// </summary>
    public Vector3 faceNormal = Vector3.forward;

    public Vector3 faceUp = Vector3.up;

    public Vector3 faceRight = Vector3.right;

    public Vector3 mouthNormal = Vector3.forward;

    public List<Vector4> sockTargets = new List<Vector4>(8);
}
