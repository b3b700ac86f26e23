// Stand-in for Addressables: content catalogs read from local JSON files, assets loaded from the files they name (text, bytes, images, engine JSON assets, scenes by name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.AddressableAssets.Initialization;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    /// <summary>
    /// A catalog: keys (addresses) to locations. The stand-in's catalog file is JSON:
    /// {"m_LocatorId": "...", "entries": [{"key": "...", "keys": [...], "internalId": "...", "type": "GameObject",
    /// "dependencies": [{"key": "...", "internalId": "...", "bundleName": "...", "crc": 0, "bundleSize": 0}]}]}.
    /// </summary>
    public class ResourceLocationMap : IResourceLocator
    {
        private readonly Dictionary<object, IList<IResourceLocation>> locations = new Dictionary<object, IList<IResourceLocation>>();

        public ResourceLocationMap(string id)
        {
            LocatorId = id;
        }

        public string LocatorId { get; }
        public IEnumerable<object> Keys => locations.Keys;
        public Dictionary<object, IList<IResourceLocation>> Locations => locations;

        public void Add(object key, IResourceLocation location)
        {
            if (!locations.TryGetValue(key, out IList<IResourceLocation> list))
            {
                locations[key] = list = new List<IResourceLocation>();
            }
            list.Add(location);
        }

        public bool Locate(object key, Type type, out IList<IResourceLocation> result)
        {
            result = null;
            if (key == null || !locations.TryGetValue(key, out IList<IResourceLocation> all)) return false;
            result = type == null || type == typeof(object)
                ? all
                : all.Where(l => l.ResourceType == null || type.IsAssignableFrom(l.ResourceType) || l.ResourceType.IsAssignableFrom(type)).ToList();
            return result.Count > 0;
        }

        internal static ResourceLocationMap Read(string path)
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            var map = new ResourceLocationMap((string)root["m_LocatorId"] ?? path);
            foreach (JObject entry in root["entries"] as JArray ?? new JArray())
            {
                var deps = new List<IResourceLocation>();
                foreach (JObject dep in entry["dependencies"] as JArray ?? new JArray())
                {
                    var bundle = new ResourceLocationBase((string)dep["key"] ?? (string)dep["bundleName"], (string)dep["internalId"], "AssetBundleProvider", typeof(object));
                    bundle.Data = new AssetBundleRequestOptions
                    {
                        BundleName = (string)dep["bundleName"],
                        Crc = (uint?)dep["crc"] ?? 0,
                        BundleSize = (long?)dep["bundleSize"] ?? 0,
                        Hash = (string)dep["hash"],
                    };
                    deps.Add(bundle);
                }
                string key = (string)entry["key"];
                var location = new ResourceLocationBase(key, (string)entry["internalId"], "", Addressables.TypeNamed((string)entry["type"]), deps.ToArray());
                var keys = new List<string>();
                if (key != null) keys.Add(key);
                foreach (JToken k in entry["keys"] as JArray ?? new JArray()) keys.Add((string)k);
                foreach (string k in keys.Distinct()) map.Add(k, location);
            }
            return map;
        }
    }
}

namespace UnityEngine.AddressableAssets.Initialization
{
    public static class AddressablesRuntimeProperties
    {
        /// <summary>Replaces each {Namespace.Class.Member} by the value of that static field or property.</summary>
        public static string EvaluateString(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var sb = new System.Text.StringBuilder();
            int i = 0;
            while (i < input.Length)
            {
                int open = input.IndexOf('{', i);
                int close = open < 0 ? -1 : input.IndexOf('}', open + 1);
                if (open < 0 || close < 0)
                {
                    sb.Append(input, i, input.Length - i);
                    break;
                }
                sb.Append(input, i, open - i);
                string name = input.Substring(open + 1, close - open - 1);
                string value = EvaluateProperty(name);
                sb.Append(value ?? input.Substring(open, close - open + 1));
                i = close + 1;
            }
            return sb.ToString();
        }

        private static string EvaluateProperty(string name)
        {
            int dot = name.LastIndexOf('.');
            if (dot <= 0) return null;
            string typeName = name.Substring(0, dot);
            string member = name.Substring(dot + 1);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName, false);
                if (type == null) continue;
                const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
                PropertyInfo p = type.GetProperty(member, flags);
                if (p != null) return p.GetValue(null)?.ToString();
                FieldInfo f = type.GetField(member, flags);
                if (f != null) return f.GetValue(null)?.ToString();
            }
            return null;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly List<IResourceLocator> locators = new List<IResourceLocator>();
        private static readonly ResourceManager resourceManager = new ResourceManager();
        private static bool initialized;

        public static ResourceManager ResourceManager => resourceManager;
        public static IEnumerable<IResourceLocator> ResourceLocators => locators.ToArray();

        public static Action<UnityWebRequest> WebRequestOverride
        {
            get { return resourceManager.WebRequestOverride; }
            set { resourceManager.WebRequestOverride = value; }
        }

        internal static Type TypeNamed(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = assembly.GetType(name, false) ?? assembly.GetType("UnityEngine." + name, false);
                if (t != null) return t;
            }
            return null;
        }

        private static AsyncOperationHandle<T> Done<T>(T result, string name)
        {
            return new AsyncOperationHandle<T>(Operation.Done(result, name));
        }

        private static AsyncOperationHandle<T> Failed<T>(Exception e, string name)
        {
            Debug.LogError(e.Message);
            return new AsyncOperationHandle<T>(Operation.Failed(e, name));
        }

        /// <summary>No catalog is built into the player, so initializing adds no locator.</summary>
        public static AsyncOperationHandle<IResourceLocator> InitializeAsync(bool autoReleaseHandle = true)
        {
            initialized = true;
            return Done<IResourceLocator>(null, "InitializationOperation");
        }

        public static AsyncOperationHandle<IResourceLocator> InitializeAsync()
        {
            return InitializeAsync(true);
        }

        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, string providerSuffix = null)
        {
            return LoadContentCatalogAsync(catalogPath, false, providerSuffix);
        }

        /// <summary>Reads a catalog file from disk and adds its locator.</summary>
        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle, string providerSuffix = null)
        {
            initialized = true;
            string path = AddressablesRuntimeProperties.EvaluateString(catalogPath);
            if (path != null && path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) path = new Uri(path).LocalPath;
            if (ResourceManagement.Util.ResourceManagerConfig.ShouldPathUseWebRequest(path))
            {
                WebRequestOverride?.Invoke(new UnityWebRequest(path));
                return Failed<IResourceLocator>(new InvalidOperationException("Remote catalog not available: " + path), "ContentCatalogProvider");
            }
            try
            {
                ResourceLocationMap map = ResourceLocationMap.Read(path);
                locators.Add(map);
                return Done<IResourceLocator>(map, "ContentCatalogProvider");
            }
            catch (Exception e)
            {
                return Failed<IResourceLocator>(new InvalidOperationException("Unable to load content catalog " + path + ": " + e.Message, e), "ContentCatalogProvider");
            }
        }

        public static void ClearResourceLocators()
        {
            locators.Clear();
        }

        public static void AddResourceLocator(IResourceLocator locator)
        {
            if (locator != null) locators.Add(locator);
        }

        public static void RemoveResourceLocator(IResourceLocator locator)
        {
            locators.Remove(locator);
        }

        private static IList<IResourceLocation> Locate(object key, Type type)
        {
            var found = new List<IResourceLocation>();
            if (key is IResourceLocation location)
            {
                found.Add(location);
                return found;
            }
            foreach (IResourceLocator locator in locators)
            {
                if (locator.Locate(key, type, out IList<IResourceLocation> locations)) found.AddRange(locations);
            }
            return found;
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            return Done<IList<IResourceLocation>>(Locate(key, type), "LoadResourceLocations");
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            IList<IResourceLocation> locations = Locate(key, typeof(TObject));
            if (locations.Count == 0)
            {
                return Failed<TObject>(new InvalidKeyException(key, typeof(TObject)), "LoadAsset");
            }
            string path = resourceManager.TransformInternalId(locations[0]);
            try
            {
                object asset = LoadFile(path, typeof(TObject));
                if (asset == null) throw new InvalidOperationException("Unable to load asset of type " + typeof(TObject) + " from " + path);
                return Done((TObject)asset, "LoadAsset");
            }
            catch (Exception e)
            {
                return Failed<TObject>(e, "LoadAsset");
            }
        }

        /// <summary>Text and bytes as text assets, images as textures, the rest through the engine's JSON asset reader.</summary>
        private static object LoadFile(string path, Type type)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Missing content file", path);
            if (type == typeof(TextAsset))
            {
                var asset = new TextAsset(File.ReadAllText(path));
                asset.name = Path.GetFileNameWithoutExtension(path);
                return asset;
            }
            if (type == typeof(byte[])) return File.ReadAllBytes(path);
            if (type == typeof(string)) return File.ReadAllText(path);
            if (type == typeof(Texture2D) || type == typeof(Texture))
            {
                var texture = new Texture2D(2, 2);
                texture.LoadImage(File.ReadAllBytes(path));
                texture.name = Path.GetFileNameWithoutExtension(path);
                return texture;
            }
            MethodInfo fromFile = typeof(Resources).GetMethod("FromFile", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return fromFile?.Invoke(null, new object[] { path, type });
        }

        public static void Release<TObject>(TObject obj) { }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.op != null) handle.op.Released = true;
        }

        public static void Release(AsyncOperationHandle handle)
        {
            if (handle.op != null) handle.op.Released = true;
        }

        /// <summary>The address names a scene of the game's scene list (its location's id, or the address itself).</summary>
        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100, SceneReleaseMode releaseMode = SceneReleaseMode.ReleaseSceneWhenSceneUnloaded)
        {
            IList<IResourceLocation> locations = Locate(key, typeof(SceneInstance));
            string scene = locations.Count > 0 ? Path.GetFileNameWithoutExtension(resourceManager.TransformInternalId(locations[0])) : null;
            if (scene == null)
            {
                return Failed<SceneInstance>(new InvalidKeyException(key, typeof(SceneInstance)), "LoadScene");
            }
            try
            {
                if (!PlayerLoopDriver.IsSetUp)
                {
                    SceneManager.LoadScene(scene, loadMode);
                    return Done(new SceneInstance { Scene = SceneManager.GetSceneByName(scene) }, "LoadScene");
                }

                // The scene opens at a later frame; the handle is done once it has.
                var op = new Operation { Pending = true, DebugName = "LoadScene" };
                SceneManager.LoadSceneAsync(scene, loadMode).completed += _ => op.Complete(new SceneInstance { Scene = SceneManager.GetSceneByName(scene) });
                return new AsyncOperationHandle<SceneInstance>(op);
            }
            catch (Exception e)
            {
                return Failed<SceneInstance>(e, "LoadScene");
            }
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            SceneInstance instance = handle.Result;
            if (instance.Scene.IsValid()) SceneManager.UnloadSceneAsync(instance.Scene);
            if (autoReleaseHandle) Release(handle);
            return Done(instance, "UnloadScene");
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            if (scene.Scene.IsValid()) SceneManager.UnloadSceneAsync(scene.Scene);
            return Done(scene, "UnloadScene");
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base("No location for key '" + key + "' of type " + type)
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }
}
