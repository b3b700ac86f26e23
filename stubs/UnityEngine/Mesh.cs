// Stand-in for the Unity engine: Mesh (its arrays kept, bounds and normals recomputed for real), BoneWeight and the mesh enums.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }

    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }

        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0 ^ (boneIndex1 << 8) ^ weight0.GetHashCode();
        public static bool operator ==(BoneWeight a, BoneWeight b) => a.Equals(b);
        public static bool operator !=(BoneWeight a, BoneWeight b) => !a.Equals(b);
    }

    public struct BoneWeight1 : IEquatable<BoneWeight1>
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }

        public bool Equals(BoneWeight1 other) => weight == other.weight && boneIndex == other.boneIndex;
        public override bool Equals(object other) => other is BoneWeight1 b && Equals(b);
        public override int GetHashCode() => boneIndex ^ weight.GetHashCode();
    }

    /// <summary>Its arrays, submeshes, UV channels and blend shapes are all fields, so Instantiate copies them.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color32[] m_Colors = Array.Empty<Color32>();
        private List<Vector4>[] m_Uvs = new List<Vector4>[8];
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private List<MeshTopology> m_Topologies = new List<MeshTopology> { MeshTopology.Triangles };
        private BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        private Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        private List<(string Name, List<(float Weight, Vector3[] Deltas, Vector3[] Normals, Vector3[] Tangents)> Frames)> m_BlendShapes = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();
        private int[] m_IndexBuffer = Array.Empty<int>();

        public Mesh()
        {
        }

        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        public int vertexBufferCount => 1;
        public int blendShapeCount => m_BlendShapes.Count;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(Array.Empty<int>()); m_Topologies.Add(MeshTopology.Triangles); }
                while (m_SubMeshes.Count > value && m_SubMeshes.Count > 0) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topologies.RemoveAt(m_Topologies.Count - 1); }
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set => m_Vertices = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_Tangents.Clone();
            set => m_Tangents = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone();
        }

        public Color32[] colors32
        {
            get => (Color32[])m_Colors.Clone();
            set => m_Colors = value == null ? Array.Empty<Color32>() : (Color32[])value.Clone();
        }

        public Color[] colors
        {
            get => m_Colors.Select(c => (Color)c).ToArray();
            set => m_Colors = value == null ? Array.Empty<Color32>() : value.Select(c => (Color32)c).ToArray();
        }

        public Vector2[] uv { get => GetUv2(0); set => SetUv2(0, value); }
        public Vector2[] uv2 { get => GetUv2(1); set => SetUv2(1, value); }
        public Vector2[] uv3 { get => GetUv2(2); set => SetUv2(2, value); }

        private Vector2[] GetUv2(int channel) => m_Uvs[channel] == null ? Array.Empty<Vector2>() : m_Uvs[channel].Select(v => (Vector2)v).ToArray();

        private void SetUv2(int channel, Vector2[] value) => m_Uvs[channel] = value?.Select(v => (Vector4)v).ToList();

        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set => SetTriangles(value, 0);
        }

        public BoneWeight[] boneWeights
        {
            get => (BoneWeight[])m_BoneWeights.Clone();
            set => m_BoneWeights = value == null ? Array.Empty<BoneWeight>() : (BoneWeight[])value.Clone();
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_Bindposes.Clone();
            set => m_Bindposes = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone();
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color32>();
            Array.Clear(m_Uvs, 0, m_Uvs.Length);
            m_SubMeshes.Clear();
            m_SubMeshes.Add(Array.Empty<int>());
            m_Topologies.Clear();
            m_Topologies.Add(MeshTopology.Triangles);
            m_BoneWeights = Array.Empty<BoneWeight>();
            bounds = default;
        }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void SetVertices(List<Vector3> inVertices) => m_Vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => m_Vertices = (Vector3[])inVertices.Clone();
        public void SetVertices(Vector3[] inVertices, int start, int length) => m_Vertices = inVertices.Skip(start).Take(length).ToArray();
        public void SetVertices(List<Vector3> inVertices, int start, int length) => m_Vertices = inVertices.Skip(start).Take(length).ToArray();
        public void SetVertices<T>(Unity.Collections.NativeArray<T> inVertices) where T : struct => m_Vertices = Cast<T, Vector3>(inVertices);
        public void SetNormals<T>(Unity.Collections.NativeArray<T> inNormals) where T : struct => m_Normals = Cast<T, Vector3>(inNormals);
        public void SetTangents<T>(Unity.Collections.NativeArray<T> inTangents) where T : struct => m_Tangents = Cast<T, Vector4>(inTangents);
        public void SetColors<T>(Unity.Collections.NativeArray<T> inColors) where T : struct
        {
            if (typeof(T) == typeof(Color32)) m_Colors = Cast<T, Color32>(inColors);
            else colors = Cast<T, Color>(inColors);
        }

        public void SetUVs<T>(int channel, Unity.Collections.NativeArray<T> uvs) where T : struct
        {
            if (typeof(T) == typeof(Vector2)) SetUVs(channel, Cast<T, Vector2>(uvs));
            else if (typeof(T) == typeof(Vector3)) SetUVs(channel, Cast<T, Vector3>(uvs));
            else if (typeof(T) == typeof(Vector4)) SetUVs(channel, Cast<T, Vector4>(uvs));
            else if (typeof(T) == typeof(float)) SetUVs(channel, Cast<T, float>(uvs).Select(f => new Vector2(f, 0f)).ToArray());
        }

        private static TOut[] Cast<TIn, TOut>(Unity.Collections.NativeArray<TIn> data) where TIn : struct where TOut : struct
            => System.Runtime.InteropServices.MemoryMarshal.Cast<TIn, TOut>(data.ToArray()).ToArray();

        public bool HasVertexAttribute(VertexAttribute attr)
        {
            switch (attr)
            {
                case VertexAttribute.Position: return m_Vertices.Length > 0;
                case VertexAttribute.Normal: return m_Normals.Length > 0;
                case VertexAttribute.Tangent: return m_Tangents.Length > 0;
                case VertexAttribute.Color: return m_Colors.Length > 0;
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return m_BoneWeights.Length > 0;
                default:
                    int channel = attr - VertexAttribute.TexCoord0;
                    return channel >= 0 && channel < 8 && m_Uvs[channel] != null && m_Uvs[channel].Count > 0;
            }
        }

        public int GetVertexAttributeDimension(VertexAttribute attr)
        {
            if (!HasVertexAttribute(attr)) return 0;
            switch (attr)
            {
                case VertexAttribute.Position:
                case VertexAttribute.Normal: return 3;
                case VertexAttribute.Tangent:
                case VertexAttribute.Color:
                case VertexAttribute.BlendWeight:
                case VertexAttribute.BlendIndices: return 4;
                default: return 2;
            }
        }

        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr)
            => attr == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : attr == VertexAttribute.BlendIndices ? VertexAttributeFormat.UInt32 : VertexAttributeFormat.Float32;

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0) return 0;
            int stride = 0;
            foreach (VertexAttribute a in Enum.GetValues(typeof(VertexAttribute)))
            {
                int dim = GetVertexAttributeDimension(a);
                stride += dim * (GetVertexAttributeFormat(a) == VertexAttributeFormat.UNorm8 ? 1 : 4);
            }

            return stride;
        }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => m_Normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => m_Normals = (Vector3[])inNormals.Clone();
        public void SetTangents(List<Vector4> inTangents) => m_Tangents = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => m_Tangents = (Vector4[])inTangents.Clone();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => m_Colors = inColors.ToArray();
        public void SetColors(Color32[] inColors) => m_Colors = (Color32[])inColors.Clone();
        public void GetColors(List<Color32> colors) { colors.Clear(); colors.AddRange(m_Colors); }
        public void GetColors(List<Color> colors) { colors.Clear(); colors.AddRange(m_Colors.Select(c => (Color)c)); }
        public void SetUVs(int channel, List<Vector2> uvs) => m_Uvs[channel] = uvs.Select(v => (Vector4)v).ToList();
        public void SetUVs(int channel, Vector2[] uvs) => m_Uvs[channel] = uvs.Select(v => (Vector4)v).ToList();
        public void SetUVs(int channel, List<Vector3> uvs) => m_Uvs[channel] = uvs.Select(v => (Vector4)v).ToList();
        public void SetUVs(int channel, Vector3[] uvs) => m_Uvs[channel] = uvs.Select(v => (Vector4)v).ToList();
        public void SetUVs(int channel, List<Vector4> uvs) => m_Uvs[channel] = uvs.ToList();
        public void SetUVs(int channel, Vector4[] uvs) => m_Uvs[channel] = uvs.ToList();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); if (m_Uvs[channel] != null) uvs.AddRange(m_Uvs[channel].Select(v => (Vector2)v)); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); if (m_Uvs[channel] != null) uvs.AddRange(m_Uvs[channel].Select(v => (Vector3)v)); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); if (m_Uvs[channel] != null) uvs.AddRange(m_Uvs[channel]); }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_SubMeshes[submesh] = triangles == null ? Array.Empty<int>() : triangles.Select(i => i + baseVertex).ToArray();
            m_Topologies[submesh] = MeshTopology.Triangles;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, 0);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(m_SubMeshes[submesh]); }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            SetTriangles(indices, submesh, calculateBounds, baseVertex);
            m_Topologies[submesh] = topology;
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public int[] GetIndices(int submesh, bool applyBaseVertex) => GetTriangles(submesh);
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => GetTriangles(submesh);
        public void GetIndices(List<int> indices, int submesh) => GetTriangles(indices, submesh);
        public uint GetIndexCount(int submesh) => (uint)m_SubMeshes[submesh].Length;
        public uint GetIndexStart(int submesh) => (uint)m_SubMeshes.Take(submesh).Sum(s => s.Length);

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
            Array.Resize(ref m_IndexBuffer, indexCount);
        }

        public void SetIndexBufferData(int[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => Array.Copy(data, dataStart, m_IndexBuffer, meshBufferStart, count);

        public void SetIndexBufferData(List<int> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            => SetIndexBufferData(data.ToArray(), dataStart, meshBufferStart, count, flags);

        public void SetIndexBufferData<T>(Unity.Collections.NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            T[] values = data.ToArray();
            for (int i = 0; i < count; i++) m_IndexBuffer[meshBufferStart + i] = Convert.ToInt32(values[dataStart + i]);
        }

        public void SetIndexBufferData(ushort[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            for (int i = 0; i < count; i++) m_IndexBuffer[meshBufferStart + i] = data[dataStart + i];
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            subMeshCount = Math.Max(subMeshCount, index + 1);
            int[] source = m_IndexBuffer.Length > 0 ? m_IndexBuffer : m_SubMeshes.SelectMany(s => s).ToArray();
            m_SubMeshes[index] = source.Skip(desc.indexStart).Take(desc.indexCount).Select(i => i + desc.baseVertex).ToArray();
            m_Topologies[index] = desc.topology;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public SubMeshDescriptor GetSubMesh(int index)
            => new SubMeshDescriptor((int)GetIndexStart(index), m_SubMeshes[index].Length, m_Topologies[index]) { vertexCount = m_Vertices.Length, bounds = bounds };

        public void SetBoneWeights(Unity.Collections.NativeArray<byte> bonesPerVertex, Unity.Collections.NativeArray<BoneWeight1> weights)
        {
            var result = new BoneWeight[bonesPerVertex.Length];
            int k = 0;
            for (int v = 0; v < bonesPerVertex.Length; v++)
            {
                var bw = new BoneWeight();
                for (int j = 0; j < bonesPerVertex[v]; j++, k++)
                {
                    BoneWeight1 w = weights[k];
                    switch (j)
                    {
                        case 0: bw.boneIndex0 = w.boneIndex; bw.weight0 = w.weight; break;
                        case 1: bw.boneIndex1 = w.boneIndex; bw.weight1 = w.weight; break;
                        case 2: bw.boneIndex2 = w.boneIndex; bw.weight2 = w.weight; break;
                        case 3: bw.boneIndex3 = w.boneIndex; bw.weight3 = w.weight; break;
                    }
                }

                result[v] = bw;
            }

            m_BoneWeights = result;
        }

        public Unity.Collections.NativeArray<byte> GetBonesPerVertex()
        {
            var counts = m_BoneWeights.Select(b => (byte)((b.weight0 > 0 ? 1 : 0) + (b.weight1 > 0 ? 1 : 0) + (b.weight2 > 0 ? 1 : 0) + (b.weight3 > 0 ? 1 : 0))).ToArray();
            return new Unity.Collections.NativeArray<byte>(counts, Unity.Collections.Allocator.Temp);
        }

        public Unity.Collections.NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var list = new List<BoneWeight1>();
            foreach (BoneWeight b in m_BoneWeights)
            {
                if (b.weight0 > 0) list.Add(new BoneWeight1 { boneIndex = b.boneIndex0, weight = b.weight0 });
                if (b.weight1 > 0) list.Add(new BoneWeight1 { boneIndex = b.boneIndex1, weight = b.weight1 });
                if (b.weight2 > 0) list.Add(new BoneWeight1 { boneIndex = b.boneIndex2, weight = b.weight2 });
                if (b.weight3 > 0) list.Add(new BoneWeight1 { boneIndex = b.boneIndex3, weight = b.weight3 });
            }

            return new Unity.Collections.NativeArray<BoneWeight1>(list.ToArray(), Unity.Collections.Allocator.Temp);
        }

        public string GetBlendShapeName(int shapeIndex) => m_BlendShapes[shapeIndex].Name;
        public int GetBlendShapeFrameCount(int shapeIndex) => m_BlendShapes[shapeIndex].Frames.Count;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => m_BlendShapes[shapeIndex].Frames[frameIndex].Weight;

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var f = m_BlendShapes[shapeIndex].Frames[frameIndex];
            f.Deltas?.CopyTo(deltaVertices, 0);
            if (deltaNormals != null) f.Normals?.CopyTo(deltaNormals, 0);
            if (deltaTangents != null) f.Tangents?.CopyTo(deltaTangents, 0);
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        public void RecalculateBounds(MeshUpdateFlags flags) => RecalculateBounds();

        public void RecalculateNormals()
        {
            var normals = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topologies[s] != MeshTopology.Triangles) continue;
                int[] t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    if (t[i] >= normals.Length || t[i + 1] >= normals.Length || t[i + 2] >= normals.Length) continue;
                    Vector3 n = Vector3.Cross(m_Vertices[t[i + 1]] - m_Vertices[t[i]], m_Vertices[t[i + 2]] - m_Vertices[t[i]]);
                    normals[t[i]] += n;
                    normals[t[i + 1]] += n;
                    normals[t[i + 2]] += n;
                }
            }

            for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            m_Normals = normals;
        }

        public void RecalculateNormals(MeshUpdateFlags flags) => RecalculateNormals();

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            foreach (CombineInstance c in combine)
            {
                if (c.mesh == null) continue;
                int offset = verts.Count;
                verts.AddRange(c.mesh.m_Vertices.Select(v => useMatrices ? c.transform.MultiplyPoint3x4(v) : v));
                tris.AddRange(c.mesh.GetTriangles(Math.Min(c.subMeshIndex, c.mesh.subMeshCount - 1)).Select(i => i + offset));
            }

            Clear();
            m_Vertices = verts.ToArray();
            SetTriangles(tris.ToArray(), 0);
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }
}
