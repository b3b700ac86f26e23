// Stand-in for the Unity engine: the render-pipeline types (UnityEngine.Rendering, .Universal, Experimental.Rendering), RenderSettings and QualitySettings as holders; the pipeline callbacks never fire (no graphics device).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum TextureDimension
    {
        Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6,
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3,
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4,
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3,
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4,
    }

    public enum DefaultReflectionMode
    {
        Skybox = 0,
        Custom = 1,
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }

    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    public enum CompareFunction
    {
        Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8,
    }

    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7,
        OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2,
    }

    public enum StencilOp
    {
        Keep = 0, Zero = 1, Replace = 2, IncrementSaturate = 3, DecrementSaturate = 4, Invert = 5, IncrementWrap = 6, DecrementWrap = 7,
    }

    [Flags]
    public enum ColorWriteMask
    {
        Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15,
    }

    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }

    public enum CameraEvent
    {
        BeforeDepthTexture = 0, AfterDepthTexture = 1, BeforeDepthNormalsTexture = 2, AfterDepthNormalsTexture = 3, BeforeGBuffer = 4,
        AfterGBuffer = 5, BeforeLighting = 6, AfterLighting = 7, BeforeFinalPass = 8, AfterFinalPass = 9, BeforeForwardOpaque = 10,
        AfterForwardOpaque = 11, BeforeImageEffectsOpaque = 12, AfterImageEffectsOpaque = 13, BeforeSkybox = 14, AfterSkybox = 15,
        BeforeForwardAlpha = 16, AfterForwardAlpha = 17, BeforeImageEffects = 18, AfterImageEffects = 19, AfterEverything = 20,
    }

    public enum VertexAttribute
    {
        Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8,
        TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11, BlendWeight = 12, BlendIndices = 13,
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5, UInt8 = 6, SInt8 = 7, UInt16 = 8, SInt16 = 9, UInt32 = 10, SInt32 = 11,
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontResetBoneBounds = 2,
        DontNotifyMeshUsers = 4,
        DontRecalculateBounds = 8,
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }

        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            firstVertex = 0;
            vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    public struct LocalKeyword
    {
        public LocalKeyword(Shader shader, string name) { this.name = name; }

        public string name { get; }
        public bool isValid => !string.IsNullOrEmpty(name);
    }

    public readonly struct LocalKeywordSpace
    {
        private readonly Shader m_Shader;

        internal LocalKeywordSpace(Shader shader) { m_Shader = shader; }

        public LocalKeyword[] keywords => Array.Empty<LocalKeyword>();
        public string[] keywordNames => Array.Empty<string>();
        public uint keywordCount => 0;
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(m_Shader, name);
    }

    public readonly struct ShaderTagId : IEquatable<ShaderTagId>
    {
        private readonly string m_Name;

        public ShaderTagId(string name) { m_Name = name; }

        public static ShaderTagId none => default;
        public string name => m_Name;

        public bool Equals(ShaderTagId other) => m_Name == other.m_Name;
        public override bool Equals(object obj) => obj is ShaderTagId t && Equals(t);
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
        public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.Equals(b);
        public static bool operator !=(ShaderTagId a, ShaderTagId b) => !a.Equals(b);
        public static explicit operator ShaderTagId(string name) => new ShaderTagId(name);
        public static explicit operator string(ShaderTagId id) => id.m_Name;
    }

    public struct GlobalKeyword
    {
        public GlobalKeyword(string name) { this.name = name; }

        public string name { get; }

        public static GlobalKeyword Create(string name) => new GlobalKeyword(name);
    }

    public struct RenderTargetIdentifier
    {
        private readonly int m_NameID;
        private readonly Texture m_Texture;

        public RenderTargetIdentifier(int nameID) { m_NameID = nameID; m_Texture = null; }
        public RenderTargetIdentifier(string name) { m_NameID = Shader.PropertyToID(name); m_Texture = null; }
        public RenderTargetIdentifier(Texture tex) { m_NameID = 0; m_Texture = tex; }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    public struct ScriptableCullingParameters
    {
    }

    public struct ScriptableRenderContext
    {
        public void Submit() { }
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
        public void DrawSkybox(Camera camera) { }
        public void SetupCameraProperties(Camera camera) { }
    }

    public class CommandBuffer : IDisposable
    {
        public CommandBuffer() { }

        public string name { get; set; }
        public int sizeInBytes => 0;

        public void Clear() { }
        public void Release() { }
        public void Dispose() { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) { }
        public void Blit(Texture source, RenderTargetIdentifier dest) { }
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void GetTemporaryRT(int nameID, int width, int height) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, Experimental.Rendering.GraphicsFormat format) { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc) { }
        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void SetGlobalFloat(string name, float value) => Shader.SetGlobalFloat(name, value);
        public void SetGlobalFloat(int nameID, float value) => Shader.SetGlobalFloat(nameID, value);
        public void SetGlobalColor(int nameID, Color value) => Shader.SetGlobalColor(nameID, value);
        public void SetGlobalVector(int nameID, Vector4 value) => Shader.SetGlobalVector(nameID, value);
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => Shader.SetGlobalMatrix(nameID, value);
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetViewport(Rect pixelRect) { }
        public void EnableShaderKeyword(string keyword) { }
        public void DisableShaderKeyword(string keyword) { }
        public void GenerateMips(RenderTexture rt) { }
        public void GenerateMips(RenderTargetIdentifier rt) { }
        public void BeginSample(string name) { }
        public void EndSample(string name) { }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        public static event Action<ScriptableRenderContext, Camera[]> endFrameRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action activeRenderPipelineTypeChanged;

        public static RenderPipeline currentPipeline => null;
    }

    public abstract class RenderPipeline
    {
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset renderPipelineAsset { get; set; }
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
        public static bool lightsUseLinearIntensity { get; set; }
        public static bool useScriptableRenderPipelineBatching { get; set; }
        public static Shader GetCustomShader(BuiltinShaderType type) => null;
    }

    public enum BuiltinShaderType
    {
        DeferredShading = 0, DeferredReflections = 1, LegacyDeferredLighting = 2, ScreenSpaceShadows = 3, DepthNormals = 4, MotionVectors = 5,
        LightHalo = 6, LensFlare = 7,
    }

    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        private float[] m_Coefficients;

        private float[] C => m_Coefficients ?? (m_Coefficients = new float[27]);

        public float this[int rgb, int coefficient]
        {
            get => C[rgb * 9 + coefficient];
            set => C[rgb * 9 + coefficient] = value;
        }

        public void Clear() => Array.Clear(C, 0, 27);

        public void AddAmbientLight(Color color)
        {
            C[0] += color.r;
            C[9] += color.g;
            C[18] += color.b;
        }

        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            AddAmbientLight(color * (intensity * 0.2820948f));
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                results[i] = new Color(C[0], C[9], C[18], 1f);
            }
        }

        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if (C[i] != other.C[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 s && Equals(s);
        public override int GetHashCode() => C[0].GetHashCode();
        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 a, float b)
        {
            var r = new SphericalHarmonicsL2();
            for (int i = 0; i < 27; i++) r.C[i] = a.C[i] * b;
            return r;
        }

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
        {
            var r = new SphericalHarmonicsL2();
            for (int i = 0; i < 27; i++) r.C[i] = a.C[i] + b.C[i];
            return r;
        }
    }

    public class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }

        public string name { get; }
    }

    public struct ProfilingScope : IDisposable
    {
        public ProfilingScope(CommandBuffer cmd, ProfilingSampler sampler) { }

        public void Dispose() { }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;
        public float blendDistance;
        public VolumeProfile sharedProfile;
        private VolumeProfile m_Profile;

        public VolumeProfile profile
        {
            get => m_Profile ?? (m_Profile = sharedProfile != null ? Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>());
            set => m_Profile = value;
        }

        public bool HasInstantiatedProfile() => m_Profile != null;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
            {
                if (c is T t)
                {
                    component = t;
                    return true;
                }
            }

            component = null;
            return false;
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            T c = CreateInstance<T>();
            components.Add(c);
            return c;
        }

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeParameter<T>
    {
        public bool overrideState;
        protected T m_Value;

        public VolumeParameter() { }

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }

        public void Override(T x)
        {
            overrideState = true;
            m_Value = x;
        }

        public static implicit operator T(VolumeParameter<T> prop) => prop.m_Value;
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class ClampedFloatParameter : VolumeParameter<float> { public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { } }
    public class MinFloatParameter : VolumeParameter<float> { public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { } }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16A16_SFloat = 48,
        R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52,
        B8G8R8A8_UNorm = 64, B8G8R8A8_SRGB = 59,
        D24_UNorm_S8_UInt = 92, D32_SFloat = 93,
    }

    [Flags]
    public enum TextureCreationFlags
    {
        None = 0,
        MipChain = 1,
        Crunch = 64,
    }

    public enum FormatUsage
    {
        Sample = 0, Linear = 1, Sparse = 2, Render = 3, Blend = 4, GetPixels = 5, SetPixels = 6, SetPixels32 = 7, ReadPixels = 8, LoadStore = 9, MSAA2x = 10, MSAA4x = 11, MSAA8x = 12, StencilSampling = 16,
    }

    public static class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB) => isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, bool isSRGB) => isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
        public static bool IsSRGBFormat(GraphicsFormat format) => format.ToString().EndsWith("_SRGB", StringComparison.Ordinal);
        public static bool IsCompressedFormat(GraphicsFormat format) => false;
        public static uint GetBlockSize(GraphicsFormat format) => format == GraphicsFormat.R8_UNorm || format == GraphicsFormat.R8_SRGB ? 1u : format == GraphicsFormat.R8G8_UNorm || format == GraphicsFormat.R8G8_SRGB ? 2u : 4u;
        public static TextureFormat GetTextureFormat(GraphicsFormat format) => TextureFormat.RGBA32;
    }
}
