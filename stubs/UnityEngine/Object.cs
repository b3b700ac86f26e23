// Stand-in for the Unity engine: Object with its null semantics (a destroyed object == null), Instantiate (clones the tree and the serialized fields), Destroy and the Find calls.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }

    public class Object
    {
        private static int s_NextInstanceId;
        private readonly int m_InstanceId = Interlocked.Increment(ref s_NextInstanceId);
        private string m_Name = string.Empty;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public virtual string name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        public override int GetHashCode() => m_InstanceId;

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }

            return other == null && m_Destroyed;
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x);
            bool yNull = !IsAlive(y);
            if (xNull || yNull)
            {
                return xNull && yNull;
            }

            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        // Instantiate

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original) where T : Object
            => new AsyncInstantiateOperation<T>(new[] { Instantiate(original) });

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent) where T : Object
            => new AsyncInstantiateOperation<T>(new[] { Instantiate(original, parent) });

        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, int count, Transform parent) where T : Object
        {
            var result = new T[count];
            for (int i = 0; i < count; i++) result[i] = Instantiate(original, parent);
            return new AsyncInstantiateOperation<T>(result);
        }

        // Destroy

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.m_DestroyPending)
            {
                return;
            }

            if (t > 0f)
            {
                PlayerLoopDriver.DestroyLater(obj, Time.time + t);
                return;
            }

            obj.m_DestroyPending = true;
            PlayerLoopDriver.DestroyAtEndOfFrame(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        public static void DestroyObject(Object obj) => Destroy(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj))
            {
                return;
            }

            obj.OnDestroyNow();
        }

        internal virtual void OnDestroyNow()
        {
            m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsAlive(go))
            {
                go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
            }
        }

        // Find

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
            => (T)FindAll(typeof(T), includeInactive).FirstOrDefault();

        public static Object FindObjectOfType(Type type) => FindAll(type, false).FirstOrDefault();

        public static Object FindObjectOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static Object FindFirstObjectByType(Type type) => FindAll(type, false).FirstOrDefault();

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindAll(type, findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        public static Object FindAnyObjectByType(Type type) => FindAll(type, false).FirstOrDefault();

        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindAll(type, findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll(type, false).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => FindAll(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }

                if (type.IsInstanceOfType(go))
                {
                    yield return go;
                }

                foreach (Component c in go.m_Components.ToArray())
                {
                    if (IsAlive(c) && type.IsInstanceOfType(c))
                    {
                        yield return c;
                    }
                }
            }

            foreach (Object asset in ScriptableObject.LiveInstances())
            {
                if (type.IsInstanceOfType(asset))
                {
                    yield return asset;
                }
            }
        }
    }

    /// <summary>Copies an object: for a GameObject its whole tree with its components' serialized fields, references inside the tree pointing at the copies.</summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                Object copy = (Object)CreateLike(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map, true);
                FillSerializedDefaults(copy);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so)
                {
                    so.Register();
                    so.Call("Awake");
                    so.Call("OnEnable");
                }

                return copy;
            }

            var mapping = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject cloneRoot = CloneTree(sourceGo, mapping);
            cloneRoot.name = sourceGo.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in mapping.ToArray())
            {
                if (pair.Key is Component sourceComponent && !(pair.Key is Transform))
                {
                    CopyFields(sourceComponent, pair.Value, mapping, true);
                    FillSerializedDefaults(pair.Value);
                }
            }

            Transform t = cloneRoot.transform;
            Transform src = sourceGo.transform;
            if (parent != null)
            {
                t.SetParentSilently(parent);
            }

            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null && worldPositionStays)
            {
                t.position = src.position;
                t.rotation = src.rotation;
            }
            else
            {
                // A RectTransform keeps its anchored position under its new parent.
                if (!(t is RectTransform))
                {
                    t.localPosition = src.localPosition;
                }

                t.localRotation = src.localRotation;
            }

            t.localScale = src.localScale;
            cloneRoot.m_Scene = parent != null ? default : SceneManagement.SceneManager.GetActiveScene();
            cloneRoot.UpdateActivation();
            if (original is Component c)
            {
                return (Object)mapping[c];
            }

            return cloneRoot;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> mapping)
        {
            var go = new GameObject(source.name, source.transform is RectTransform, true);
            mapping[source] = go;
            go.tag = source.tag;
            go.layer = source.layer;
            go.m_ActiveSelf = source.m_ActiveSelf;
            Transform st = source.transform;
            Transform ct = go.transform;
            mapping[st] = ct;
            ct.CopyLocalFrom(st);
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || !Object.IsAlive(component))
                {
                    continue;
                }

                Component copy = go.AddComponentSilently(component.GetType());
                if (copy is Behaviour b && component is Behaviour sb)
                {
                    b.m_Enabled = sb.m_Enabled;
                }

                mapping[component] = copy;
            }

            foreach (Transform child in st.m_Children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, mapping);
                childCopy.transform.SetParentSilently(ct);
                childCopy.transform.CopyLocalFrom(child);
            }

            if (ct is RectTransform rt && st is RectTransform srt)
            {
                rt.CopyRectFrom(srt);
            }

            return go;
        }

        internal static object CreateLike(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out FieldInfo[] cached))
                {
                    return cached;
                }

                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject))
                    {
                        break;
                    }

                    bool standIn = t.Assembly == typeof(Object).Assembly;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral || !IsSerializableType(f.FieldType))
                        {
                            continue;
                        }

                        if (standIn || f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true))
                        {
                            list.Add(f);
                        }
                    }
                }

                FieldInfo[] result = list.ToArray();
                FieldCache[type] = result;
                return result;
            }
        }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal))
            {
                return true;
            }

            if (typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }

            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t == typeof(object))
            {
                return false;
            }

            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            }

            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }

            if (t.IsGenericType && !t.IsValueType && t.Assembly != typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                return false;
            }

            return t.IsSerializable || (t.IsValueType && t.Assembly == typeof(Object).Assembly);
        }

        /// <summary>
        /// As the engine's serializer does: a serialized array, list or [Serializable] class field of the game's own
        /// types is never null once the object is loaded, instantiated or added (an empty array or list, a new instance).
        /// </summary>
        internal static void FillSerializedDefaults(object target, int depth = 0)
        {
            if (target == null || depth > 7)
            {
                return;
            }

            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (f.DeclaringType.Assembly == typeof(Object).Assembly || f.IsDefined(typeof(SerializeReference), true))
                {
                    continue;
                }

                Type t = f.FieldType;
                object value = f.GetValue(target);
                if (value == null)
                {
                    if (t.IsArray)
                    {
                        value = Array.CreateInstance(t.GetElementType(), 0);
                    }
                    else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        value = Activator.CreateInstance(t);
                    }
                    else if (t.IsClass && !t.IsAbstract && t != typeof(string) && !typeof(Object).IsAssignableFrom(t))
                    {
                        value = CreateLike(t);
                    }
                    else
                    {
                        continue;
                    }

                    f.SetValue(target, value);
                }

                if (value is IList items)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        object item = items[i];
                        if (item != null && !(item is Object) && !(item is string) && !item.GetType().IsPrimitive && !item.GetType().IsEnum)
                        {
                            FillSerializedDefaults(item, depth + 1);
                            if (item.GetType().IsValueType)
                            {
                                items[i] = item;
                            }
                        }
                    }
                }
                else if (!(value is Object) && !(value is string) && !t.IsPrimitive && !t.IsEnum)
                {
                    FillSerializedDefaults(value, depth + 1);
                    if (t.IsValueType)
                    {
                        f.SetValue(target, value);
                    }
                }
            }
        }

        internal static void CopyFields(object source, object target, Dictionary<object, object> map, bool topLevel)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), map));
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
            {
                return null;
            }

            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal)
            {
                return value;
            }

            if (value is Object o)
            {
                return map.TryGetValue(o, out object mapped) ? mapped : o;
            }

            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                }

                return copy;
            }

            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map));
                }

                return copy;
            }

            if (t.IsValueType)
            {
                // The object references a struct holds (a Navigation's targets) point at the copies too.
                foreach (FieldInfo f in SerializedFields(t))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        f.SetValue(value, CopyValue(f.GetValue(value), map));
                    }
                }

                return value;
            }

            if (!IsSerializableType(t))
            {
                return value;
            }

            object clone = CreateLike(t);
            foreach (FieldInfo f in SerializedFields(t))
            {
                f.SetValue(clone, CopyValue(f.GetValue(value), map));
            }

            return clone;
        }
    }
}
