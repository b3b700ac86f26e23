// Stand-in for the Unity engine: the smaller modules the code names, as holders: Sprites.DataUtility (real UV math), U2D.SpriteAtlas, Video.VideoPlayer, AssetBundle, Device (the same values as Screen/Application/SystemInfo), TestTools, Rendering.ShaderPropertyType.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.Sprites
{
    public sealed class DataUtility
    {

        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null || sprite.texture.width == 0 || sprite.texture.height == 0)
            {
                return new Vector4(0f, 0f, 1f, 1f);
            }

            Rect r = sprite.textureRect;
            float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }

        public static Vector4 GetPadding(Sprite sprite) => Vector4.zero;

        public static Vector2 GetMinSize(Sprite sprite) => sprite == null ? Vector2.zero : new Vector2(sprite.border.x + sprite.border.z, sprite.border.y + sprite.border.w);
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        private readonly List<Sprite> m_Sprites = new List<Sprite>();
        public string tag => name;

        public int GetSprites(Sprite[] sprites)
        {
            int n = Math.Min(sprites.Length, m_Sprites.Count);
            m_Sprites.CopyTo(0, sprites, 0, n);
            return n;
        }

        public int GetSprites(Sprite[] sprites, string name)
        {
            Sprite[] found = m_Sprites.Where(s => s != null && s.name == name).ToArray();
            int n = Math.Min(sprites.Length, found.Length);
            Array.Copy(found, sprites, n);
            return n;
        }

        public Sprite GetSprite(string name) => m_Sprites.FirstOrDefault(s => s != null && s.name == name);
    }
}

namespace UnityEngine.Video
{
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public sealed class VideoClip : Object
    {
        public double length => 0;
        public ulong frameCount => 0;
        public double frameRate => 0;
        public uint width => 0;
        public uint height => 0;
    }

    /// <summary>No video decoder here: Prepare reports an error, so the game takes its path for a video that cannot play.</summary>
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Texture texture => null;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public long frame { get; set; } = -1;
        public ulong frameCount => 0;
        public double time { get; set; }
        public double length => 0;
        public uint width => 0;
        public uint height => 0;

        public void Prepare()
        {
            isPrepared = false;
            errorReceived?.Invoke(this, "VideoPlayer cannot play: no video decoder.");
        }

        public void Play()
        {
            if (!isPrepared)
            {
                Prepare();
            }
        }

        public void Pause() => isPaused = true;

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            frame = -1;
        }
    }
}

namespace UnityEngine
{
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : ResourceRequest
    {
    }

    /// <summary>A bundle file opens (its name kept); it holds no loadable assets here.</summary>
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }

            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            s_Loaded.Add(bundle);
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            request.Complete();
            return request;
        }

        public bool Contains(string name) => false;
        public Object LoadAsset(string name) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public Object LoadAsset(string name, Type type) => null;
        public T[] LoadAllAssets<T>() where T : Object => Array.Empty<T>();
        public Object[] LoadAllAssets() => Array.Empty<Object>();

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var request = new AssetBundleRequest();
            request.Complete();
            return request;
        }

        public void Unload(bool unloadAllLoadedObjects) => s_Loaded.Remove(this);
    }
}

namespace UnityEngine.Device
{
    public static class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static float dpi => UnityEngine.Screen.dpi;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
        public static Rect[] cutouts => UnityEngine.Screen.cutouts;
        public static ScreenOrientation orientation { get => UnityEngine.Screen.orientation; set => UnityEngine.Screen.orientation = value; }
        public static bool fullScreen { get => UnityEngine.Screen.fullScreen; set => UnityEngine.Screen.fullScreen = value; }
        public static Resolution currentResolution => UnityEngine.Screen.currentResolution;
    }

    public static class Application
    {
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
        public static bool isConsolePlatform => UnityEngine.Application.isConsolePlatform;
        public static bool isEditor => UnityEngine.Application.isEditor;
        public static RuntimePlatform platform => UnityEngine.Application.platform;
        public static SystemLanguage systemLanguage => UnityEngine.Application.systemLanguage;
    }

    public static class SystemInfo
    {
        public static DeviceType deviceType => UnityEngine.SystemInfo.deviceType;
        public static string deviceModel => UnityEngine.SystemInfo.deviceModel;
        public static string operatingSystem => UnityEngine.SystemInfo.operatingSystem;
        public static int systemMemorySize => UnityEngine.SystemInfo.systemMemorySize;
        public static int processorCount => UnityEngine.SystemInfo.processorCount;
        public static string graphicsDeviceName => UnityEngine.SystemInfo.graphicsDeviceName;
    }
}

namespace UnityEngine.TestTools
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Struct)]
    public class ExcludeFromCoverageAttribute : Attribute
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
        Int = 5,
    }
}
