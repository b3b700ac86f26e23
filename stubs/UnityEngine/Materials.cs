// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock as holders (property values kept and read back; no drawing).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3,
    }

    /// <summary>The property values a material or a property block holds, by property id.</summary>
    internal sealed class PropertyStore
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Matrix4x4> Matrices = new Dictionary<int, Matrix4x4>();
        public readonly Dictionary<int, float[]> FloatArrays = new Dictionary<int, float[]>();
        public readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();
        public readonly Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
        public readonly Dictionary<int, Vector2> Scales = new Dictionary<int, Vector2>();

        public void CopyFrom(PropertyStore o)
        {
            foreach (var p in o.Floats) Floats[p.Key] = p.Value;
            foreach (var p in o.Ints) Ints[p.Key] = p.Value;
            foreach (var p in o.Colors) Colors[p.Key] = p.Value;
            foreach (var p in o.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in o.Textures) Textures[p.Key] = p.Value;
            foreach (var p in o.Matrices) Matrices[p.Key] = p.Value;
            foreach (var p in o.FloatArrays) FloatArrays[p.Key] = (float[])p.Value.Clone();
            foreach (var p in o.VectorArrays) VectorArrays[p.Key] = (Vector4[])p.Value.Clone();
            foreach (var p in o.Offsets) Offsets[p.Key] = p.Value;
            foreach (var p in o.Scales) Scales[p.Key] = p.Value;
        }

        public bool Has(int id) => Floats.ContainsKey(id) || Ints.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id) || Textures.ContainsKey(id) || Matrices.ContainsKey(id);

        public void Clear()
        {
            Floats.Clear(); Ints.Clear(); Colors.Clear(); Vectors.Clear(); Textures.Clear(); Matrices.Clear(); FloatArrays.Clear(); VectorArrays.Clear();
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        internal static readonly PropertyStore Globals = new PropertyStore();
        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>();

        private Shader()
        {
        }
        public bool isSupported => true;
        public int renderQueue => 2000;
        public int passCount => 1;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            lock (Known)
            {
                if (!Known.TryGetValue(name, out Shader shader))
                {
                    shader = new Shader { name = name };
                    Known[name] = shader;
                }

                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name ?? string.Empty, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name ?? string.Empty] = id;
                }

                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (Ids)
            {
                return Ids.FirstOrDefault(p => p.Value == id).Key;
            }
        }

        public int GetPropertyCount() => 0;
        public Rendering.LocalKeywordSpace keywordSpace => new Rendering.LocalKeywordSpace(this);
        public Rendering.ShaderTagId FindPassTagValue(int passIndex, Rendering.ShaderTagId tagName) => Rendering.ShaderTagId.none;
        public Rendering.ShaderTagId FindSubshaderTagValue(int subshaderIndex, Rendering.ShaderTagId tagName) => Rendering.ShaderTagId.none;
        public string GetPropertyName(int propertyIndex) => string.Empty;
        public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => Rendering.ShaderPropertyType.Float;

        public static void SetGlobalFloat(string name, float value) => Globals.Floats[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals.Floats[nameID] = value;
        public static void SetGlobalInt(string name, int value) => Globals.Ints[PropertyToID(name)] = value;
        public static void SetGlobalInt(int nameID, int value) => Globals.Ints[nameID] = value;
        public static void SetGlobalInteger(string name, int value) => Globals.Ints[PropertyToID(name)] = value;
        public static void SetGlobalInteger(int nameID, int value) => Globals.Ints[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => Globals.Colors[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => Globals.Colors[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals.Vectors[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.Vectors[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals.Textures[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Textures[nameID] = value;
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => Globals.Matrices[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals.Matrices[nameID] = value;
        public static void SetGlobalFloatArray(string name, float[] values) => Globals.FloatArrays[PropertyToID(name)] = values;
        public static void SetGlobalFloatArray(int nameID, float[] values) => Globals.FloatArrays[nameID] = values;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => Globals.VectorArrays[PropertyToID(name)] = values;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.VectorArrays[nameID] = values;
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => Globals.VectorArrays[nameID] = values.ToArray();
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => Globals.Floats.TryGetValue(nameID, out float v) ? v : 0f;
        public static int GetGlobalInt(string name) => GetGlobalInt(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => Globals.Ints.TryGetValue(nameID, out int v) ? v : 0;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => Globals.Colors.TryGetValue(nameID, out Color v) ? v : Color.clear;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => Globals.Vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => Globals.Textures.TryGetValue(nameID, out Texture v) ? v : null;

        public static void EnableKeyword(string keyword) { lock (GlobalKeywords) GlobalKeywords.Add(keyword); }
        public static void DisableKeyword(string keyword) { lock (GlobalKeywords) GlobalKeywords.Remove(keyword); }
        public static bool IsKeywordEnabled(string keyword) { lock (GlobalKeywords) return GlobalKeywords.Contains(keyword); }
    }

    public class Material : Object
    {
        internal readonly PropertyStore m_Props = new PropertyStore();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        private readonly Dictionary<string, bool> m_Passes = new Dictionary<string, bool>();
        private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            CopyPropertiesFromMaterial(source);
            name = source.name;
        }

        private Material()
        {
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureOffset
        {
            get => GetTextureOffset("_MainTex");
            set => SetTextureOffset("_MainTex", value);
        }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : shader != null ? shader.renderQueue : 2000;
            set => m_RenderQueue = value;
        }

        public Rendering.LocalKeyword[] enabledKeywords
        {
            get => m_Keywords.Select(k => new Rendering.LocalKeyword(shader, k)).ToArray();
            set { m_Keywords.Clear(); foreach (Rendering.LocalKeyword k in value ?? Array.Empty<Rendering.LocalKeyword>()) m_Keywords.Add(k.name); }
        }

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                foreach (string k in value ?? Array.Empty<string>()) m_Keywords.Add(k);
            }
        }

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public int passCount => 1;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            shader = mat.shader;
            m_Props.CopyFrom(mat.m_Props);
            foreach (string k in mat.m_Keywords) m_Keywords.Add(k);
            m_RenderQueue = mat.m_RenderQueue;
        }

        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;
        public bool HasFloat(string name) => m_Props.Floats.ContainsKey(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_Props.Floats.ContainsKey(nameID);
        public bool HasInteger(string name) => m_Props.Ints.ContainsKey(Shader.PropertyToID(name));
        public bool HasInteger(int nameID) => m_Props.Ints.ContainsKey(nameID);
        public bool HasColor(string name) => m_Props.Colors.ContainsKey(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => m_Props.Colors.ContainsKey(nameID);
        public bool HasVector(string name) => m_Props.Vectors.ContainsKey(Shader.PropertyToID(name));
        public bool HasVector(int nameID) => m_Props.Vectors.ContainsKey(nameID);
        public bool HasTexture(string name) => m_Props.Textures.ContainsKey(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => m_Props.Textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => m_Props.Floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Props.Floats[nameID] = value;
        public void SetInt(string name, int value) => m_Props.Ints[Shader.PropertyToID(name)] = value;
        public void SetInt(int nameID, int value) => m_Props.Ints[nameID] = value;
        public void SetInteger(string name, int value) => m_Props.Ints[Shader.PropertyToID(name)] = value;
        public void SetInteger(int nameID, int value) => m_Props.Ints[nameID] = value;
        public void SetColor(string name, Color value) => m_Props.Colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Props.Colors[nameID] = value;
        public void SetVector(string name, Vector4 value) => m_Props.Vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_Props.Vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => m_Props.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Props.Textures[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => m_Props.Matrices[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Matrices[nameID] = value;
        public void SetFloatArray(string name, float[] values) => m_Props.FloatArrays[Shader.PropertyToID(name)] = values;
        public void SetFloatArray(int nameID, float[] values) => m_Props.FloatArrays[nameID] = values;
        public void SetFloatArray(string name, List<float> values) => m_Props.FloatArrays[Shader.PropertyToID(name)] = values.ToArray();
        public void SetVectorArray(string name, Vector4[] values) => m_Props.VectorArrays[Shader.PropertyToID(name)] = values;
        public void SetVectorArray(int nameID, Vector4[] values) => m_Props.VectorArrays[nameID] = values;
        public void SetVectorArray(string name, List<Vector4> values) => m_Props.VectorArrays[Shader.PropertyToID(name)] = values.ToArray();
        public void SetVectorArray(int nameID, List<Vector4> values) => m_Props.VectorArrays[nameID] = values.ToArray();
        public void SetBuffer(string name, ComputeBuffer value) { }
        public void SetBuffer(int nameID, ComputeBuffer value) { }
        public void SetTextureOffset(string name, Vector2 value) => m_Props.Offsets[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => m_Props.Offsets[nameID] = value;
        public void SetTextureScale(string name, Vector2 value) => m_Props.Scales[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(int nameID, Vector2 value) => m_Props.Scales[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Props.Floats.TryGetValue(nameID, out float v) ? v : m_Props.Ints.TryGetValue(nameID, out int i) ? i : 0f;
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public int GetInt(int nameID) => m_Props.Ints.TryGetValue(nameID, out int v) ? v : (int)GetFloatOnly(nameID);
        public int GetInteger(string name) => GetInt(name);
        public int GetInteger(int nameID) => GetInt(nameID);
        private float GetFloatOnly(int nameID) => m_Props.Floats.TryGetValue(nameID, out float v) ? v : 0f;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Props.Colors.TryGetValue(nameID, out Color v) ? v : m_Props.Vectors.TryGetValue(nameID, out Vector4 w) ? (Color)w : Color.white;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Props.Vectors.TryGetValue(nameID, out Vector4 v) ? v : m_Props.Colors.TryGetValue(nameID, out Color c) ? (Vector4)c : Vector4.zero;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Props.Textures.TryGetValue(nameID, out Texture v) ? v : null;
        public Matrix4x4 GetMatrix(string name) => m_Props.Matrices.TryGetValue(Shader.PropertyToID(name), out Matrix4x4 v) ? v : Matrix4x4.identity;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => m_Props.Offsets.TryGetValue(nameID, out Vector2 v) ? v : Vector2.zero;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => m_Props.Scales.TryGetValue(nameID, out Vector2 v) ? v : Vector2.one;

        public string[] GetTexturePropertyNames() => m_Props.Textures.Keys.Select(Shader.NameOf).ToArray();
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }
        public int[] GetTexturePropertyNameIDs() => m_Props.Textures.Keys.ToArray();

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void EnableKeyword(in Rendering.LocalKeyword keyword) => m_Keywords.Add(keyword.name);
        public void DisableKeyword(in Rendering.LocalKeyword keyword) => m_Keywords.Remove(keyword.name);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public bool IsKeywordEnabled(in Rendering.LocalKeyword keyword) => m_Keywords.Contains(keyword.name);

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => m_Tags.TryGetValue(tag, out string v) ? v : string.Empty;
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => m_Tags.TryGetValue(tag, out string v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) => m_Passes[passName] = enabled;
        public bool GetShaderPassEnabled(string passName) => !m_Passes.TryGetValue(passName, out bool v) || v;
        public void Lerp(Material start, Material end, float t)
        {
            foreach (var p in start.m_Props.Floats) m_Props.Floats[p.Key] = Mathf.Lerp(p.Value, end.GetFloat(p.Key), t);
            foreach (var p in start.m_Props.Colors) m_Props.Colors[p.Key] = Color.Lerp(p.Value, end.GetColor(p.Key), t);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore m_Props = new PropertyStore();

        public bool isEmpty => !(m_Props.Floats.Count > 0 || m_Props.Ints.Count > 0 || m_Props.Colors.Count > 0 || m_Props.Vectors.Count > 0 || m_Props.Textures.Count > 0 || m_Props.Matrices.Count > 0);

        public void Clear() => m_Props.Clear();
        public void CopyFrom(MaterialPropertyBlock other) { m_Props.Clear(); m_Props.CopyFrom(other.m_Props); }

        public bool HasProperty(string name) => m_Props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Props.Has(nameID);
        public bool HasFloat(int nameID) => m_Props.Floats.ContainsKey(nameID);
        public bool HasColor(int nameID) => m_Props.Colors.ContainsKey(nameID);
        public bool HasVector(int nameID) => m_Props.Vectors.ContainsKey(nameID);
        public bool HasTexture(int nameID) => m_Props.Textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => m_Props.Floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => m_Props.Floats[nameID] = value;
        public void SetInt(string name, int value) => m_Props.Ints[Shader.PropertyToID(name)] = value;
        public void SetInt(int nameID, int value) => m_Props.Ints[nameID] = value;
        public void SetInteger(int nameID, int value) => m_Props.Ints[nameID] = value;
        public void SetColor(string name, Color value) => m_Props.Colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => m_Props.Colors[nameID] = value;
        public void SetVector(string name, Vector4 value) => m_Props.Vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => m_Props.Vectors[nameID] = value;
        public void SetTexture(string name, Texture value) => m_Props.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => m_Props.Textures[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => m_Props.Matrices[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Matrices[nameID] = value;
        public void SetFloatArray(string name, float[] values) => m_Props.FloatArrays[Shader.PropertyToID(name)] = values;
        public void SetFloatArray(int nameID, float[] values) => m_Props.FloatArrays[nameID] = values;
        public void SetVectorArray(string name, Vector4[] values) => m_Props.VectorArrays[Shader.PropertyToID(name)] = values;
        public void SetVectorArray(int nameID, Vector4[] values) => m_Props.VectorArrays[nameID] = values;
        public void SetBuffer(int nameID, ComputeBuffer value) { }
        public void CopySHCoefficientArraysFrom(Rendering.SphericalHarmonicsL2[] lightProbes) { }
        public void CopySHCoefficientArraysFrom(System.Collections.Generic.List<Rendering.SphericalHarmonicsL2> lightProbes) { }

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => m_Props.Floats.TryGetValue(nameID, out float v) ? v : 0f;
        public int GetInt(int nameID) => m_Props.Ints.TryGetValue(nameID, out int v) ? v : 0;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Props.Colors.TryGetValue(nameID, out Color v) ? v : Color.clear;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => m_Props.Vectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_Props.Textures.TryGetValue(nameID, out Texture v) ? v : null;
        public Matrix4x4 GetMatrix(int nameID) => m_Props.Matrices.TryGetValue(nameID, out Matrix4x4 v) ? v : Matrix4x4.identity;
    }

    public sealed class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => true;
        public void SetData(Array data) { }
        public void GetData(Array data) { }
        public void Release() { }
        public void Dispose() { }
    }
}
