// Stand-in for the Unity engine: ScriptableObject (CreateInstance runs Awake and OnEnable as the engine does) and TextAsset.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        private static readonly List<WeakReference<ScriptableObject>> s_Live = new List<WeakReference<ScriptableObject>>();

        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(string className)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(className, false))
                .FirstOrDefault(t => t != null && typeof(ScriptableObject).IsAssignableFrom(t));
            return type == null ? null : CreateInstance(type);
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Cloner.CreateLike(type);
            Cloner.FillSerializedDefaults(instance);
            instance.Register();
            instance.Call("Awake");
            instance.Call("OnEnable");
            return instance;
        }

        internal void Register()
        {
            lock (s_Live)
            {
                s_Live.Add(new WeakReference<ScriptableObject>(this));
            }
        }

        internal void Call(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null)
                {
                    continue;
                }

                try
                {
                    m.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }

                return;
            }
        }

        internal override void OnDestroyNow()
        {
            Call("OnDisable");
            Call("OnDestroy");
            base.OnDestroyNow();
        }

        public void SetDirty()
        {
        }

        internal static IEnumerable<ScriptableObject> LiveInstances()
        {
            lock (s_Live)
            {
                s_Live.RemoveAll(w => !w.TryGetTarget(out ScriptableObject o) || o.m_Destroyed);
                return s_Live.Select(w => w.TryGetTarget(out ScriptableObject o) ? o : null).Where(o => o != null).ToArray();
            }
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;
        private string m_Text;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Text = text ?? string.Empty;
            m_Bytes = Encoding.UTF8.GetBytes(m_Text);
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes ?? Array.Empty<byte>();
        }

        public string text
        {
            get
            {
                if (m_Text == null)
                {
                    using (var reader = new System.IO.StreamReader(new System.IO.MemoryStream(m_Bytes), Encoding.UTF8, true))
                    {
                        m_Text = reader.ReadToEnd();
                    }
                }

                return m_Text;
            }
        }

        public byte[] bytes => m_Bytes;

        public long dataSize => m_Bytes.Length;

        public override string ToString() => text;
    }
}
