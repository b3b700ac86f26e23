// Stand-in for the Unity engine: Resources, loading from the Resources/ folders shipped beside the code (text assets as files; images; ScriptableObjects and prefabs as JSON).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Looks up assets by path (without extension) under the Resources roots: the folders named by the setting
    /// SOLVEDEX_RESOURCES (separated by the path separator), then &lt;player&gt;/Resources and &lt;player&gt;/*/Resources
    /// (the build copies each part's Resources/ folder there).
    /// A file holds: a text asset (any extension; its bytes), an image (.png/.jpg, for Texture2D and Sprite),
    /// a ScriptableObject (.asset.json or .json: its serialized fields, as JsonUtility writes them), or a prefab
    /// (.prefab.json: {"name", "active", "tag", "layer", "rect", "position", "rotation", "scale", and for a rect
    /// "anchorMin", "anchorMax", "pivot", "sizeDelta", "anchoredPosition"; "components": [{"type": "Namespace.Type",
    /// "enabled": true, "fields": {…}}], "children": [ … ]}; an object field is {"$ref": "Child/Path"},
    /// {"$resource": "path"} or, for a shader, {"$shader": "Full/Name"}), or another engine asset (.json: its
    /// fields and the properties that hold its state, e.g. a Mesh's "vertices", "triangles", "bindposes", a controller's
    /// "animationClips" as $resource references).
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> Cache = new Dictionary<(string, Type), Object>();

        internal static IEnumerable<string> Roots()
        {
            string setting = Environment.GetEnvironmentVariable("SOLVEDEX_RESOURCES");
            if (!string.IsNullOrEmpty(setting))
            {
                foreach (string root in setting.Split(Path.PathSeparator))
                {
                    if (Directory.Exists(root))
                    {
                        yield return root;
                    }
                }
            }

            string base1 = Path.Combine(AppContext.BaseDirectory, "Resources");
            if (Directory.Exists(base1))
            {
                yield return base1;
            }

            foreach (string dir in Directory.GetDirectories(AppContext.BaseDirectory))
            {
                string candidate = Path.Combine(dir, "Resources");
                if (Directory.Exists(candidate))
                {
                    yield return candidate;
                }
            }
        }

        private static string Stem(string file)
        {
            string name = Path.GetFileName(file);
            foreach (string ext in new[] { ".prefab.json", ".asset.json" })
            {
                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                {
                    return name.Substring(0, name.Length - ext.Length);
                }
            }

            return Path.GetFileNameWithoutExtension(name);
        }

        private static IEnumerable<string> Candidates(string path)
        {
            string normalized = path.Replace('\\', '/').Trim('/');
            string dir = Path.GetDirectoryName(normalized) ?? string.Empty;
            string stem = Path.GetFileName(normalized);
            foreach (string root in Roots())
            {
                string folder = Folder(root, dir);
                if (folder == null)
                {
                    continue;
                }

                // The engine's resource paths ignore case; an exact match comes first.
                foreach (string file in Directory.GetFiles(folder).OrderBy(f => Stem(f) == stem ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal))
                {
                    if (!file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase) && string.Equals(Stem(file), stem, StringComparison.OrdinalIgnoreCase))
                    {
                        yield return file;
                    }
                }
            }
        }

        /// <summary>The folder under the root for a relative path, its names matched without regard to case.</summary>
        private static string Folder(string root, string relative)
        {
            string current = root;
            foreach (string part in relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string exact = Path.Combine(current, part);
                if (Directory.Exists(exact))
                {
                    current = exact;
                    continue;
                }

                current = Directory.GetDirectories(current).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
                if (current == null)
                {
                    return null;
                }
            }

            return current;
        }

        public static Object Load(string path) => Load(path, typeof(Object));

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            lock (Cache)
            {
                if (Cache.TryGetValue((path, systemTypeInstance), out Object cached) && Object.IsAlive(cached))
                {
                    return cached;
                }
            }

            foreach (string file in Candidates(path))
            {
                Object asset = FromFile(file, systemTypeInstance);
                if (asset != null)
                {
                    asset.name = Stem(file);
                    lock (Cache)
                    {
                        Cache[(path, systemTypeInstance)] = asset;
                    }

                    return asset;
                }
            }

            return null;
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest { m_Asset = Load(path, type) };
            request.Complete();
            return request;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var result = new List<Object>();
            string normalized = (path ?? string.Empty).Replace('\\', '/').Trim('/');
            foreach (string root in Roots())
            {
                string folder = Folder(root, normalized);
                if (folder == null)
                {
                    continue;
                }

                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                    string assetPath = Path.Combine(Path.GetDirectoryName(relative) ?? string.Empty, Stem(file)).Replace('\\', '/');
                    Object asset = Load(assetPath, systemTypeInstance);
                    if (asset != null && !result.Contains(asset))
                    {
                        result.Add(asset);
                    }
                }
            }

            return result.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var all = Object.FindAll(type, true).ToList();
            lock (Cache)
            {
                foreach (Object asset in Cache.Values)
                {
                    if (Object.IsAlive(asset) && type.IsInstanceOfType(asset) && !all.Contains(asset))
                    {
                        all.Add(asset);
                    }
                }
            }

            return all.ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);

        public static Object GetBuiltinResource(Type type, string path)
        {
            Object o = (Object)Cloner.CreateLike(type);
            o.name = Path.GetFileNameWithoutExtension(path);
            return o;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }

        private static Object FromFile(string file, Type type)
        {
            string lower = file.ToLowerInvariant();
            bool image = lower.EndsWith(".png") || lower.EndsWith(".jpg") || lower.EndsWith(".jpeg") || lower.EndsWith(".tga");
            bool json = lower.EndsWith(".json");
            bool standsForObject = lower.EndsWith(".prefab.json") || lower.EndsWith(".asset.json");
            if ((type == typeof(TextAsset) && !standsForObject) || (type == typeof(Object) && !image && !json))
            {
                return new TextAsset(File.ReadAllBytes(file));
            }

            if (image && (type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Object)))
            {
                var texture = new Texture2D(2, 2);
                texture.LoadImage(File.ReadAllBytes(file));
                return texture;
            }

            if (image && type == typeof(Sprite))
            {
                var texture = new Texture2D(2, 2);
                texture.LoadImage(File.ReadAllBytes(file));
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }

            if (type == typeof(Shader))
            {
                return Shader.Find(Stem(file));
            }

            if (!json)
            {
                return null;
            }

            string text = File.ReadAllText(file);
            if (lower.EndsWith(".prefab.json") && (type == typeof(GameObject) || type == typeof(Object) || typeof(Component).IsAssignableFrom(type)))
            {
                var references = new List<(Component, JObject)>();
                GameObject prefab = BuildPrefab(JObject.Parse(text), null, references);
                ResolveReferences(prefab, references);
                foreach ((Component component, JObject _) in references)
                {
                    Cloner.FillSerializedDefaults(component);
                }

                return typeof(Component).IsAssignableFrom(type) ? prefab.GetComponent(type) : prefab;
            }

            if (typeof(ScriptableObject).IsAssignableFrom(type) || (type == typeof(Object) && lower.EndsWith(".asset.json")))
            {
                Type concrete = type;
                JObject data = JObject.Parse(text);
                if (data.TryGetValue("$type", out JToken typeName))
                {
                    concrete = FindType(typeName.ToString()) ?? type;
                    data.Remove("$type");
                }

                if (concrete.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(concrete))
                {
                    return null;
                }

                var instance = (ScriptableObject)Cloner.CreateLike(concrete);
                instance.Register();
                JsonUtility.FromJsonOverwrite(data.ToString(), instance);
                ResolveFields(null, instance, data);
                Cloner.FillSerializedDefaults(instance);
                instance.Call("Awake");
                instance.Call("OnEnable");
                return instance;
            }

            if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract && type != typeof(Object) && type != typeof(TextAsset) && type != typeof(GameObject) && !typeof(Component).IsAssignableFrom(type))
            {
                var asset = (Object)Cloner.CreateLike(type);
                JObject data = JObject.Parse(text);
                JsonUtility.FromJsonOverwrite(text, asset);
                foreach (JProperty property in data.Properties())
                {
                    System.Reflection.PropertyInfo setter = type.GetProperty(property.Name);
                    Type element = setter == null ? null : setter.PropertyType.IsArray ? setter.PropertyType.GetElementType() : setter.PropertyType;
                    if (setter != null && setter.CanWrite && setter.DeclaringType.Assembly == typeof(Object).Assembly && !typeof(Object).IsAssignableFrom(element))
                    {
                        setter.SetValue(asset, JsonUtility.FromJson(property.Value.ToString(), setter.PropertyType));
                    }
                }

                ResolveFields(null, asset, data);
                return asset;
            }

            return null;
        }

        internal static Type FindType(string name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = assembly.GetType(name, false);
                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }

        private static Vector2 V2(JToken t) => new Vector2((float)t["x"], (float)t["y"]);

        private static GameObject BuildPrefab(JObject node, Transform parent, List<(Component, JObject)> references)
        {
            var go = new GameObject((string)node["name"] ?? "Prefab", (bool?)node["rect"] ?? false, true);
            go.MakeAsset();
            go.m_ActiveSelf = (bool?)node["active"] ?? true;
            go.tag = (string)node["tag"] ?? "Untagged";
            go.layer = (int?)node["layer"] ?? 0;
            if (parent != null)
            {
                go.transform.SetParentSilently(parent);
            }

            if (node["position"] is JObject p)
            {
                go.transform.localPosition = new Vector3((float)p["x"], (float)p["y"], (float)p["z"]);
            }

            if (node["rotation"] is JObject r)
            {
                go.transform.localRotation = new Quaternion((float)r["x"], (float)r["y"], (float)r["z"], (float)r["w"]);
            }

            if (node["scale"] is JObject s)
            {
                go.transform.localScale = new Vector3((float)s["x"], (float)s["y"], (float)s["z"]);
            }

            if (go.transform is RectTransform rect)
            {
                if (node["anchorMin"] is JObject amin) rect.anchorMin = V2(amin);
                if (node["anchorMax"] is JObject amax) rect.anchorMax = V2(amax);
                if (node["pivot"] is JObject pivot) rect.pivot = V2(pivot);
                if (node["sizeDelta"] is JObject size) rect.sizeDelta = V2(size);
                if (node["anchoredPosition"] is JObject ap) rect.anchoredPosition = V2(ap);
            }

            if (node["components"] is JArray components)
            {
                foreach (JObject c in components.OfType<JObject>())
                {
                    Type type = FindType((string)c["type"] ?? string.Empty);
                    if (type == null || !typeof(Component).IsAssignableFrom(type))
                    {
                        Debug.LogWarning("The referenced script on this Behaviour (Game Object '" + go.name + "') is missing!");
                        continue;
                    }

                    Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponentSilently(type);
                    if (component is Behaviour b)
                    {
                        b.m_Enabled = (bool?)c["enabled"] ?? true;
                    }

                    if (c["fields"] is JObject fields)
                    {
                        JsonUtility.FromJsonOverwrite(fields.ToString(), component);
                        references.Add((component, fields));
                    }
                }
            }

            if (node["children"] is JArray children)
            {
                foreach (JObject child in children.OfType<JObject>())
                {
                    BuildPrefab(child, go.transform, references);
                }
            }

            return go;
        }

        /// <summary>
        /// Object fields of a prefab's components: {"$ref": "Child/Grandchild"} names an object of the prefab's tree
        /// ("" for its root; the field's type picks the GameObject, its Transform or a component), and
        /// {"$resource": "path"} an asset loaded from Resources; a list of either fills an array or a list.
        /// </summary>
        private static void ResolveReferences(GameObject root, List<(Component Component, JObject Fields)> references)
        {
            foreach ((Component component, JObject fields) in references)
            {
                ResolveFields(root, component, fields);
            }
        }

        private static void ResolveFields(GameObject root, object component, JObject fields)
        {
            {
                foreach (System.Reflection.FieldInfo field in Cloner.SerializedFields(component.GetType()))
                {
                    // A stand-in component's property (sharedMesh, bones…) is named by the property's name.
                    if (!fields.TryGetValue(JsonUtility.SerializedName(field.Name), out JToken token))
                    {
                        continue;
                    }

                    Type type = field.FieldType;
                    object current = field.GetValue(component);
                    if (!typeof(Object).IsAssignableFrom(type) && token is JObject nested && !IsReference(nested) && current != null)
                    {
                        // A struct (a selectable's Navigation) is filled in its box, then stored back.
                        ResolveFields(root, current, nested);
                        if (type.IsValueType)
                        {
                            field.SetValue(component, current);
                        }

                        continue;
                    }

                    if (current is System.Collections.IList items && token is JArray entries && !entries.Any(t => t is JObject o && IsReference(o)))
                    {
                        for (int i = 0; i < items.Count && i < entries.Count; i++)
                        {
                            if (items[i] != null && !items[i].GetType().IsValueType && !(items[i] is Object) && entries[i] is JObject entry)
                            {
                                ResolveFields(root, items[i], entry);
                            }
                        }

                        continue;
                    }

                    if (typeof(Object).IsAssignableFrom(type) && token is JObject single && IsReference(single))
                    {
                        field.SetValue(component, Reference(root, single, type));
                    }
                    else if (token is JArray list && list.Count > 0 && list.All(t => t is JObject o && IsReference(o)))
                    {
                        Type element = type.IsArray ? type.GetElementType() : type.IsGenericType ? type.GetGenericArguments()[0] : null;
                        if (element == null || !typeof(Object).IsAssignableFrom(element))
                        {
                            continue;
                        }

                        Array values = Array.CreateInstance(element, list.Count);
                        for (int i = 0; i < list.Count; i++)
                        {
                            values.SetValue(Reference(root, (JObject)list[i], element), i);
                        }

                        if (type.IsArray)
                        {
                            field.SetValue(component, values);
                        }
                        else
                        {
                            var collection = (System.Collections.IList)Activator.CreateInstance(type);
                            foreach (object v in values) collection.Add(v);
                            field.SetValue(component, collection);
                        }
                    }
                }
            }
        }

        private static bool IsReference(JObject o) => o.ContainsKey("$ref") || o.ContainsKey("$resource") || o.ContainsKey("$shader");

        private static Object Reference(GameObject root, JObject o, Type type)
        {
            if (o.TryGetValue("$shader", out JToken shader))
            {
                return Shader.Find((string)shader);
            }

            if (o.TryGetValue("$resource", out JToken resource))
            {
                return Load((string)resource, type);
            }

            string path = ((string)o["$ref"] ?? string.Empty).Trim('/');
            if (root == null)
            {
                return null;
            }

            Transform t = path.Length == 0 ? root.transform : root.transform.Find(path);
            if (t == null)
            {
                return null;
            }

            if (type == typeof(GameObject))
            {
                return t.gameObject;
            }

            return typeof(Transform).IsAssignableFrom(type) ? t : t.GetComponent(type);
        }
    }
}
