// Stand-in for the Unity engine: UnityEvent and UnityAction (UnityEngine.Events): the calls a view serializes (a target object, a method name and its argument), then the listeners added at run time, invoked in order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode
    {
        EventDefined = 0,
        Void = 1,
        Object = 2,
        Int = 3,
        Float = 4,
        String = 5,
        Bool = 6,
    }

    public enum UnityEventCallState
    {
        Off = 0,
        EditorAndRuntime = 1,
        RuntimeOnly = 2,
    }

    /// <summary>The argument a serialized call passes, by its mode.</summary>
    [Serializable]
    public class ArgumentCache
    {
        public Object m_ObjectArgument;
        public int m_IntArgument;
        public float m_FloatArgument;
        public string m_StringArgument;
        public bool m_BoolArgument;
    }

    /// <summary>
    /// A call a view serializes: the method named on the target object (for a GameObject or one of its
    /// components, the first component of the object that has it, of m_TargetAssemblyTypeName when named).
    /// </summary>
    [Serializable]
    public class PersistentCall
    {
        public Object m_Target;
        public string m_TargetAssemblyTypeName;
        public string m_MethodName;
        public PersistentListenerMode m_Mode = PersistentListenerMode.Void;
        public ArgumentCache m_Arguments = new ArgumentCache();
        public UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;

        internal void Invoke(object[] eventArguments)
        {
            if (m_CallState == UnityEventCallState.Off || !Object.IsAlive(m_Target) || string.IsNullOrEmpty(m_MethodName))
            {
                return;
            }

            object[] arguments = m_Mode switch
            {
                PersistentListenerMode.Void => new object[0],
                PersistentListenerMode.Object => new object[] { m_Arguments.m_ObjectArgument },
                PersistentListenerMode.Int => new object[] { m_Arguments.m_IntArgument },
                PersistentListenerMode.Float => new object[] { m_Arguments.m_FloatArgument },
                PersistentListenerMode.String => new object[] { m_Arguments.m_StringArgument },
                PersistentListenerMode.Bool => new object[] { m_Arguments.m_BoolArgument },
                _ => eventArguments,
            };
            IEnumerable<object> targets = m_Target is GameObject go ? go.GetComponents<Component>()
                : m_Target is Component component ? (IEnumerable<object>)new object[] { component }.Concat(component.GetComponents<Component>())
                : new object[] { m_Target };
            foreach (object target in targets)
            {
                Type type = target.GetType();
                if (!string.IsNullOrEmpty(m_TargetAssemblyTypeName) && type.FullName != m_TargetAssemblyTypeName.Split(',')[0].Trim())
                {
                    continue;
                }

                MethodInfo method = Find(type, arguments);
                if (method != null)
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    object[] values = new object[parameters.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = i < arguments.Length ? arguments[i] : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
                    }

                    method.Invoke(target, values);
                    return;
                }
            }

            Debug.LogError("Invalid method " + m_MethodName + " on " + m_Target.name + " for a serialized event call");
        }

        private MethodInfo Find(Type type, object[] arguments)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name == m_MethodName && parameters.Length >= arguments.Length
                    && parameters.Skip(arguments.Length).All(p => p.HasDefaultValue))
                {
                    return method;
                }
            }

            return null;
        }
    }

    [Serializable]
    public class PersistentCallGroup
    {
        public List<PersistentCall> m_Calls = new List<PersistentCall>();
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized]
        internal readonly List<Delegate> m_Calls = new List<Delegate>();

        [SerializeField]
        private PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();

        public void RemoveAllListeners() => m_Calls.Clear();

        public int GetPersistentEventCount() => m_PersistentCalls.m_Calls.Count;

        public string GetPersistentMethodName(int index) => m_PersistentCalls.m_Calls[index].m_MethodName;

        public Object GetPersistentTarget(int index) => m_PersistentCalls.m_Calls[index].m_Target;

        public void SetPersistentListenerState(int index, UnityEventCallState state)
        {
            m_PersistentCalls.m_Calls[index].m_CallState = state;
        }

        internal void AddCall(Delegate call)
        {
            if (call != null)
            {
                m_Calls.Add(call);
            }
        }

        internal void RemoveCall(Delegate call)
        {
            int index = m_Calls.FindIndex(c => c.Equals(call));
            if (index >= 0)
            {
                m_Calls.RemoveAt(index);
            }
        }

        internal void InvokeCalls(Action<Delegate> invoke, params object[] arguments)
        {
            foreach (PersistentCall call in m_PersistentCalls.m_Calls.ToArray())
            {
                try
                {
                    call.Invoke(arguments);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            foreach (Delegate call in m_Calls.ToArray())
            {
                try
                {
                    invoke(call);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() => InvokeCalls(c => ((UnityAction)c)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => InvokeCalls(c => ((UnityAction<T0>)c)(arg0), arg0);
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeCalls(c => ((UnityAction<T0, T1>)c)(arg0, arg1), arg0, arg1);
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeCalls(c => ((UnityAction<T0, T1, T2>)c)(arg0, arg1, arg2), arg0, arg1, arg2);
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => InvokeCalls(c => ((UnityAction<T0, T1, T2, T3>)c)(arg0, arg1, arg2, arg3), arg0, arg1, arg2, arg3);
    }
}
