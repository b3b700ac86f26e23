// Stand-in for glTFast: the interfaces and settings its callers plug in (defer agents, download providers, material generators, loggers, add-ons).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Logging;
using GLTFast.Schema;
using UnityEngine;

namespace GLTFast
{
    /// <summary>Tells the importer when to yield to the frame loop.</summary>
    public interface IDeferAgent
    {
        bool ShouldDefer();
        bool ShouldDefer(float duration);
        Task BreakPoint();
        Task BreakPoint(float duration);
    }

    /// <summary>Never defers: the whole import runs in one go.</summary>
    public class UninterruptedDeferAgent : IDeferAgent
    {
        public bool ShouldDefer() { return false; }
        public bool ShouldDefer(float duration) { return false; }
        public Task BreakPoint() { return Task.CompletedTask; }
        public Task BreakPoint(float duration) { return Task.CompletedTask; }
    }

    public enum AnimationMethod
    {
        None,
        Legacy,
        Mecanim,
        Playables,
    }

    public enum NameImportMethod
    {
        Original,
        OriginalUnique,
    }

    public class ImportSettings
    {
        public NameImportMethod NodeNameMethod { get; set; } = NameImportMethod.Original;
        public AnimationMethod AnimationMethod { get; set; } = AnimationMethod.Legacy;
        public bool GenerateMipMaps { get; set; }
        public bool TexturesReadable { get; set; }
        public int AnisotropicFilterLevel { get; set; } = 3;
    }

    public class InstantiationSettings
    {
        public int Layer { get; set; }
        public bool SkinUpdateWhenOffscreen { get; set; } = true;
    }

    /// <summary>What an importer reads back while building: its textures, materials and source data.</summary>
    public interface IGltfReadable
    {
        int MaterialCount { get; }
        int TextureCount { get; }
        int ImageCount { get; }
        Texture2D GetTexture(int index = 0);
        Texture2D GetImage(int index = 0);
        UnityEngine.Material GetMaterial(int index = 0);
        UnityEngine.Material GetDefaultMaterial();
        MaterialBase GetSourceMaterial(int index = 0);
        Root GetSourceRoot();
        bool IsTextureYFlipped(int index = 0);
    }

    /// <summary>Builds scene objects for an import; the stand-in's importer builds GameObjects itself.</summary>
    public interface IInstantiator
    {
    }

    /// <summary>The result of an image loader: the texture, and whether the importer owns it.</summary>
    public readonly struct ImageResult
    {
        public ImageResult(Texture2D texture, bool disposeTexture)
        {
            Texture = texture;
            DisposeTexture = disposeTexture;
        }

        public Texture2D Texture { get; }
        public bool DisposeTexture { get; }
    }
}

namespace GLTFast.Logging
{
    public enum LogCode
    {
        None,
        Download,
        EmbedSlow,
        ExtensionUnsupported,
        MaterialTransmissionApprox,
        MissingImageURL,
        UnsupportedImageFormat,
        TextureLoadFailed,
        TextureNotFound,
    }

    public interface ICodeLogger
    {
        void Error(LogCode code, params string[] messages);
        void Warning(LogCode code, params string[] messages);
        void Info(LogCode code, params string[] messages);
        void Error(string message);
        void Warning(string message);
        void Info(string message);
    }

    public class ConsoleLogger : ICodeLogger
    {
        public void Error(LogCode code, params string[] messages) { Debug.LogError(code + ": " + string.Join(" ", messages)); }
        public void Warning(LogCode code, params string[] messages) { Debug.LogWarning(code + ": " + string.Join(" ", messages)); }
        public void Info(LogCode code, params string[] messages) { Debug.Log(code + ": " + string.Join(" ", messages)); }
        public void Error(string message) { Debug.LogError(message); }
        public void Warning(string message) { Debug.LogWarning(message); }
        public void Info(string message) { Debug.Log(message); }
    }

    public class CollectingLogger : ICodeLogger
    {
        public readonly List<string> Items = new List<string>();

        public void Error(LogCode code, params string[] messages) { Items.Add("Error " + code + ": " + string.Join(" ", messages)); }
        public void Warning(LogCode code, params string[] messages) { Items.Add("Warning " + code + ": " + string.Join(" ", messages)); }
        public void Info(LogCode code, params string[] messages) { Items.Add("Info " + code + ": " + string.Join(" ", messages)); }
        public void Error(string message) { Items.Add("Error: " + message); }
        public void Warning(string message) { Items.Add("Warning: " + message); }
        public void Info(string message) { Items.Add("Info: " + message); }
    }
}

namespace GLTFast.Loading
{
    public interface IDownload : IDisposable
    {
        bool Success { get; }
        string Error { get; }
        byte[] Data { get; }
        string Text { get; }
        bool? IsBinary { get; }
    }

    public interface ITextureDownload : IDownload
    {
        Texture2D Texture { get; }
    }

    /// <summary>Where the importer gets the files a glTF names (buffers, images).</summary>
    public interface IDownloadProvider
    {
        Task<IDownload> Request(Uri url);
        Task<ITextureDownload> RequestTexture(Uri url, bool nonReadable);
    }

    /// <summary>Reads local files (file URIs and paths); other addresses fail.</summary>
    public class DefaultDownloadProvider : IDownloadProvider
    {
        public Task<IDownload> Request(Uri url)
        {
            return Task.FromResult<IDownload>(FileDownload.Read(url));
        }

        public Task<ITextureDownload> RequestTexture(Uri url, bool nonReadable)
        {
            return Task.FromResult<ITextureDownload>(FileDownload.Read(url));
        }
    }

    internal sealed class FileDownload : ITextureDownload
    {
        public bool Success { get; private set; }
        public string Error { get; private set; }
        public byte[] Data { get; private set; }
        public string Text => Data != null ? System.Text.Encoding.UTF8.GetString(Data) : null;
        public bool? IsBinary => Data == null ? (bool?)null : Data.Length >= 4 && Data[0] == (byte)'g' && Data[1] == (byte)'l' && Data[2] == (byte)'T' && Data[3] == (byte)'F';

        public Texture2D Texture
        {
            get
            {
                if (Data == null) return null;
                var texture = new Texture2D(2, 2);
                return texture.LoadImage(Data) ? texture : null;
            }
        }

        public void Dispose() { Data = null; }

        internal static FileDownload Read(Uri url)
        {
            string path = url.IsAbsoluteUri ? (url.IsFile ? url.LocalPath : null) : url.OriginalString;
            if (path == null) return new FileDownload { Error = "Only local files can be read: " + url };
            try
            {
                return new FileDownload { Success = true, Data = System.IO.File.ReadAllBytes(path) };
            }
            catch (Exception e)
            {
                return new FileDownload { Error = e.Message };
            }
        }
    }
}

namespace GLTFast.Materials
{
    public interface IMaterialGenerator
    {
        UnityEngine.Material GetDefaultMaterial(bool pointsSupport = false);
        UnityEngine.Material GenerateMaterial(MaterialBase gltfMaterial, IGltfReadable gltf, bool pointsSupport = false);
        void SetLogger(ICodeLogger logger);
    }

    /// <summary>The default generator: a material with the glTF base colour and base colour texture.</summary>
    public class MaterialGenerator : IMaterialGenerator
    {
        private static MaterialGenerator defaultGenerator;
        private UnityEngine.Material defaultMaterial;

        public static IMaterialGenerator GetDefaultMaterialGenerator()
        {
            return defaultGenerator ?? (defaultGenerator = new MaterialGenerator());
        }

        private static UnityEngine.Material Create(string name)
        {
            Shader shader = Shader.Find("glTF/PbrMetallicRoughness") ?? Shader.Find("Standard");
            return new UnityEngine.Material(shader) { name = name };
        }

        public UnityEngine.Material GetDefaultMaterial(bool pointsSupport = false)
        {
            return defaultMaterial ?? (defaultMaterial = Create("glTF-Default-Material"));
        }

        public UnityEngine.Material GenerateMaterial(MaterialBase gltfMaterial, IGltfReadable gltf, bool pointsSupport = false)
        {
            UnityEngine.Material material = Create(gltfMaterial.name);
            PbrMetallicRoughness pbr = gltfMaterial.PbrMetallicRoughness;
            if (pbr != null)
            {
                material.color = pbr.BaseColor;
                if (pbr.BaseColorTexture != null && pbr.BaseColorTexture.index >= 0)
                {
                    material.mainTexture = gltf.GetTexture(pbr.BaseColorTexture.index);
                }
            }
            return material;
        }

        public void SetLogger(ICodeLogger logger) { }
    }
}

namespace GLTFast.Addons
{
    /// <summary>An add-on attached to one import.</summary>
    public abstract class ImportAddonInstance : IDisposable
    {
        public abstract void Inject(GltfImportBase import);
        public abstract void Inject(IInstantiator instantiator);
        public abstract bool SupportsGltfExtension(string extensionName);
        public abstract void Dispose();
    }

    /// <summary>Decodes image bytes into textures in place of the importer.</summary>
    public interface ITextureImageLoader
    {
        bool IsAbleToLoad(TextureBase texture, out int imageIndex);
        bool IsAbleToLoad(ReadOnlySpan<byte> data);
        Task<ImageResult> LoadImage(Unity.Collections.NativeArray<byte>.ReadOnly data, bool linear, bool readable, bool generateMipMaps, CancellationToken cancellationToken);
    }
}

namespace glTFast.Export
{
    /// <summary>Export is not stood in for: nothing is written.</summary>
    public class GameObjectExport
    {
    }
}
