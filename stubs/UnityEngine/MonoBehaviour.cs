// Stand-in for the Unity engine: MonoBehaviour with its lifecycle messages (found by name, as the engine does), coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_EnableNotified;
        internal bool m_Started;
        internal int m_ExecutionOrder;
        internal Action m_Update;
        internal Action m_FixedUpdate;
        internal Action m_LateUpdate;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        public bool runInEditMode { get; set; }

        public static void print(object message) => Debug.Log(message);

        internal void OnAttached()
        {
            m_Update = Message.Bind(this, "Update");
            m_FixedUpdate = Message.Bind(this, "FixedUpdate");
            m_LateUpdate = Message.Bind(this, "LateUpdate");
            var order = (DefaultExecutionOrder)GetType().GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
            m_ExecutionOrder = order?.order ?? 0;
            PlayerLoopDriver.Register(this);
        }

        internal void ActivateFromHierarchy()
        {
            if (!m_Awoken)
            {
                m_Awoken = true;
                Message.Send(this, "Awake");
            }

            if (m_Enabled && !m_EnableNotified && IsAlive(this) && m_GameObject.m_NotifiedActive)
            {
                m_EnableNotified = true;
                Message.Send(this, "OnEnable");
            }
        }

        internal void DeactivateFromHierarchy()
        {
            if (m_EnableNotified)
            {
                m_EnableNotified = false;
                Message.Send(this, "OnDisable");
            }

            StopAllCoroutines();
        }

        internal override void OnEnabledChanged()
        {
            if (m_GameObject == null || !m_GameObject.m_NotifiedActive || !m_Awoken || m_Destroyed)
            {
                return;
            }

            if (m_Enabled && !m_EnableNotified)
            {
                m_EnableNotified = true;
                Message.Send(this, "OnEnable");
            }
            else if (!m_Enabled && m_EnableNotified)
            {
                m_EnableNotified = false;
                Message.Send(this, "OnDisable");
            }
        }

        internal override void DestroyComponentState()
        {
            if (m_EnableNotified)
            {
                m_EnableNotified = false;
                Message.Send(this, "OnDisable");
            }

            if (m_Awoken)
            {
                Message.Send(this, "OnDestroy");
            }

            StopAllCoroutines();
            CancelInvoke();
            m_Destroyed = true;
        }

        /// <summary>Start, once, before the first Update (or FixedUpdate) of an enabled script.</summary>
        internal void EnsureStarted()
        {
            if (!m_Started && m_EnableNotified && IsAlive(this))
            {
                m_Started = true;
                Message.Send(this, "Start");
            }
        }

        // Coroutines

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (!IsAlive(this) || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(this, routine);
            m_Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo method = FindMethod(methodName);
            if (method == null)
            {
                return null;
            }

            var routine = (IEnumerator)method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
            Coroutine c = StartCoroutine(routine);
            if (c != null)
            {
                c.m_MethodName = methodName;
            }

            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine?.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
            {
                if (ReferenceEquals(c.m_Routine, routine))
                {
                    c.Stop();
                }
            }
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
            {
                if (c.m_MethodName == methodName)
                {
                    c.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
            {
                c.Stop();
            }

            m_Coroutines.Clear();
        }

        // Invoke

        public void Invoke(string methodName, float time) => PlayerLoopDriver.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoopDriver.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => PlayerLoopDriver.CancelInvoke(this, null);

        public void CancelInvoke(string methodName) => PlayerLoopDriver.CancelInvoke(this, methodName);

        public bool IsInvoking() => PlayerLoopDriver.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => PlayerLoopDriver.IsInvoking(this, methodName);

        internal MethodInfo FindMethod(string methodName)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == methodName && x.GetParameters().Length <= 1);
                if (m != null)
                {
                    return m;
                }
            }

            return null;
        }
    }

    /// <summary>The engine's messages: methods found by name on the script's type and its bases.</summary>
    internal static class Message
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue((type, name), out MethodInfo found))
                {
                    return found;
                }

                MethodInfo result = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && result == null; t = t.BaseType)
                {
                    result = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0 && !m.ContainsGenericParameters);
                }

                Cache[(type, name)] = result;
                return result;
            }
        }

        internal static Action Bind(MonoBehaviour target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null || m.ReturnType != typeof(void))
            {
                return null;
            }

            return (Action)Delegate.CreateDelegate(typeof(Action), target, m);
        }

        internal static void Send(MonoBehaviour target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null)
            {
                return;
            }

            try
            {
                object result = m.Invoke(target, null);
                if (result is IEnumerator routine && Object.IsAlive(target) && target.gameObject.activeInHierarchy)
                {
                    target.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        internal static void SendWithArgument(MonoBehaviour target, string name, object argument)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 1);
                if (m == null)
                {
                    continue;
                }

                try
                {
                    m.Invoke(target, new[] { argument });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }

                return;
            }
        }
    }
}
