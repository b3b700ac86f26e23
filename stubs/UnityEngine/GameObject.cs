// Stand-in for the Unity engine: GameObject with its components, active state (Awake/OnEnable/OnDisable as it changes), tags, scene and SendMessage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_NotifiedActive;
        internal Scene m_Scene;
        internal bool m_IsAsset;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false, false)
        {
            UpdateActivation();
        }

        public GameObject(string name, params Type[] components) : this(name, components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t)), false)
        {
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (!typeof(Transform).IsAssignableFrom(type))
                    {
                        AddComponentSilently(type);
                    }
                }
            }

            UpdateActivation();
        }

        internal GameObject(string name, bool rect, bool cloning)
        {
            this.name = name;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            m_Scene = SceneManager.GetActiveScene();
            lock (s_All)
            {
                s_All.Add(this);
            }
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed)
                {
                    return false;
                }

                Transform parent = m_Transform.m_Parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        [Obsolete("use activeSelf")]
        public bool active
        {
            get => activeInHierarchy;
            set => SetActive(value);
        }

        public string tag
        {
            get => m_Tag;
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public int layer { get; set; }

        public bool isStatic { get; set; }

        public Scene scene
        {
            get
            {
                Transform root = m_Transform.root;
                return root.gameObject.m_Scene;
            }
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value)
            {
                return;
            }

            m_ActiveSelf = value;
            UpdateActivation();
        }

        /// <summary>Calls Awake/OnEnable or OnDisable on the tree from here whose active state in the hierarchy changed since it was last told.</summary>
        /// <summary>An asset (a loaded prefab) is outside every scene: no lifecycle, not found by the Find calls.</summary>
        internal void MakeAsset()
        {
            m_IsAsset = true;
            m_Scene = default;
            lock (s_All)
            {
                s_All.Remove(this);
            }
        }

        internal void UpdateActivation()
        {
            if (m_Destroyed || m_IsAsset)
            {
                return;
            }

            bool now = activeInHierarchy;
            if (now != m_NotifiedActive)
            {
                m_NotifiedActive = now;
                foreach (Component c in m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && IsAlive(mb) && mb.gameObject == this)
                    {
                        if (now)
                        {
                            mb.ActivateFromHierarchy();
                        }
                        else
                        {
                            mb.DeactivateFromHierarchy();
                        }
                    }

                    if (m_NotifiedActive != now || !IsAlive(this))
                    {
                        return;
                    }
                }
            }

            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.gameObject.UpdateActivation();
            }
        }

        // Components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                {
                    SwapToRectTransform();
                }

                return m_Transform;
            }

            Component component = AddComponentSilently(componentType);
            if (m_NotifiedActive && component is MonoBehaviour mb)
            {
                mb.ActivateFromHierarchy();
            }

            return component;
        }

        internal Component AddComponentSilently(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        AddComponent(needed);
                    }
                }
            }

            var component = (Component)Cloner.CreateLike(componentType);
            Cloner.FillSerializedDefaults(component);
            component.m_GameObject = this;
            m_Components.Add(component);
            component.OnAttachedToGameObject();
            if (component is MonoBehaviour mb)
            {
                mb.OnAttached();
            }

            return component;
        }

        private void SwapToRectTransform()
        {
            Transform old = m_Transform;
            var rect = new RectTransform { m_GameObject = this };
            rect.CopyLocalFrom(old);
            rect.m_Parent = old.m_Parent;
            rect.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rect.m_Children)
            {
                child.m_Parent = rect;
            }

            if (old.m_Parent != null)
            {
                int index = old.m_Parent.m_Children.IndexOf(old);
                old.m_Parent.m_Children[index] = rect;
            }

            m_Components[m_Components.IndexOf(old)] = rect;
            m_Transform = rect;
            old.m_Destroyed = true;
        }

        internal void RemoveComponent(Component component) => m_Components.Remove(component);

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && IsAlive(c))
                {
                    return t;
                }
            }

            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && IsAlive(c))
                {
                    return c;
                }
            }

            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
            {
                if (IsAlive(c) && (c.GetType().Name == type || c.GetType().FullName == type))
                {
                    return c;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && !IsAlive(o));
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => IsAlive(c)).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type) => m_Components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T c in EnumerateChildren<T>(this, includeInactive))
            {
                return c;
            }

            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
            => EnumerateChildren<Component>(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => EnumerateChildren<T>(this, includeInactive).ToArray();

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(EnumerateChildren<T>(this, includeInactive));
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
            => EnumerateChildren<Component>(this, includeInactive).Where(type.IsInstanceOfType).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (T c in EnumerateParents<T>(this, includeInactive))
            {
                return c;
            }

            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
            => EnumerateParents<Component>(this, includeInactive).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive) => EnumerateParents<T>(this, includeInactive).ToArray();

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(EnumerateParents<T>(this, includeInactive));
        }

        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);

        public Component[] GetComponentsInParent(Type type, bool includeInactive)
            => EnumerateParents<Component>(this, includeInactive).Where(type.IsInstanceOfType).ToArray();

        // As in Unity, the object the call is made on is always searched; inactive children are skipped unless asked.
        private static IEnumerable<T> EnumerateChildren<T>(GameObject go, bool includeInactive, bool root = true)
        {
            if (!root && !includeInactive && !go.activeInHierarchy)
            {
                yield break;
            }

            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is T t && IsAlive(c))
                {
                    yield return t;
                }
            }

            foreach (Transform child in go.m_Transform.m_Children.ToArray())
            {
                foreach (T t in EnumerateChildren<T>(child.gameObject, includeInactive, false))
                {
                    yield return t;
                }
            }
        }

        private static IEnumerable<T> EnumerateParents<T>(GameObject go, bool includeInactive)
        {
            for (Transform t = go.m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy)
                {
                    continue;
                }

                foreach (Component c in t.gameObject.m_Components.ToArray())
                {
                    if (c is T found && IsAlive(c))
                    {
                        yield return found;
                    }
                }
            }
        }

        // Messages

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = Deliver(this, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
            {
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
            }
        }

        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                Deliver(t.gameObject, methodName, value);
            }
        }

        public void SendMessageUpwards(string methodName, SendMessageOptions options) => SendMessageUpwards(methodName, null, options);

        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);

        public void BroadcastMessage(string methodName, SendMessageOptions options) => BroadcastMessage(methodName, null, options);

        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            if (!activeInHierarchy)
            {
                return;
            }

            Deliver(this, methodName, parameter);
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.gameObject.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            }
        }

        private static bool Deliver(GameObject go, string methodName, object value)
        {
            bool received = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour) || !IsAlive(c))
                {
                    continue;
                }

                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
                    if (method == null)
                    {
                        continue;
                    }

                    object[] args = method.GetParameters().Length == 0 ? null : new[] { value };
                    try
                    {
                        object result = method.Invoke(c, args);
                        if (result is System.Collections.IEnumerator routine)
                        {
                            ((MonoBehaviour)c).StartCoroutine(routine);
                        }
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }

                    received = true;
                    break;
                }
            }

            return received;
        }

        // Finding

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string trimmed = name.TrimStart('/');
            string[] parts = trimmed.Split('/');
            foreach (GameObject go in s_All.ToArray())
            {
                if (!IsAlive(go) || !go.activeInHierarchy || go.name != parts[parts.Length - 1])
                {
                    continue;
                }

                if (parts.Length == 1 && !name.StartsWith("/", StringComparison.Ordinal))
                {
                    return go;
                }

                Transform t = go.m_Transform;
                bool match = true;
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    t = t.m_Parent;
                    if (t == null || t.name != parts[i])
                    {
                        match = false;
                        break;
                    }
                }

                if (match && (!name.StartsWith("/", StringComparison.Ordinal) || t.m_Parent == null))
                {
                    return go;
                }
            }

            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        public static GameObject FindGameObjectWithTag(string tag)
            => s_All.ToArray().FirstOrDefault(g => IsAlive(g) && g.activeInHierarchy && g.CompareTag(tag));

        public static GameObject[] FindGameObjectsWithTag(string tag)
            => s_All.ToArray().Where(g => IsAlive(g) && g.activeInHierarchy && g.CompareTag(tag)).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal override void OnDestroyNow()
        {
            foreach (Transform child in m_Transform.m_Children.ToArray())
            {
                child.gameObject.OnDestroyNow();
            }

            if (m_NotifiedActive)
            {
                m_NotifiedActive = false;
                foreach (Component c in m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && IsAlive(mb))
                    {
                        mb.DeactivateFromHierarchy();
                    }
                }
            }

            foreach (Component c in m_Components.ToArray())
            {
                if (IsAlive(c))
                {
                    c.DestroyComponentState();
                }
            }

            m_Transform.DetachFromParent();
            m_Destroyed = true;
            lock (s_All)
            {
                s_All.Remove(this);
            }
        }
    }
}
