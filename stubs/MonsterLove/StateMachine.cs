// Stand-in for MonsterLove StateMachine: a state machine over an enum that calls the component's methods named State_Enter, State_Exit, State_Update, State_LateUpdate, State_FixedUpdate and State_Finally.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MonsterLove.StateMachine
{
    public enum StateTransition
    {
        Overwrite,
        Safe,
    }

    public interface IStateMachine
    {
        MonoBehaviour Component { get; }
        StateMapping CurrentStateMap { get; }
        bool IsInTransition { get; }
    }

    /// <summary>The methods of one state; a missing method does nothing.</summary>
    public class StateMapping
    {
        public object state;
        public bool hasEnterRoutine;
        public Action EnterCall = () => { };
        public Func<IEnumerator> EnterRoutine = () => null;
        public bool hasExitRoutine;
        public Action ExitCall = () => { };
        public Func<IEnumerator> ExitRoutine = () => null;
        public Action Finally = () => { };
        public Action Update = () => { };
        public Action LateUpdate = () => { };
        public Action FixedUpdate = () => { };

        public StateMapping(object state)
        {
            this.state = state;
        }
    }

    public class StateMachine<T> : IStateMachine where T : struct, IConvertible, IComparable
    {
        private readonly MonoBehaviour component;
        private readonly Dictionary<T, StateMapping> stateLookup = new Dictionary<T, StateMapping>();
        private StateMapping lastState;
        private StateMapping currentState;
        private bool isInTransition;
        private IEnumerator currentTransition;
        private IEnumerator queuedChange;

        public event Action<T> Changed;

        public StateMachine(StateMachineRunner engine, MonoBehaviour component)
        {
            this.component = component;
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                stateLookup[value] = Map(component, value);
            }
        }

        /// <summary>Finds the state's methods by name on the component's type and its bases.</summary>
        private static StateMapping Map(MonoBehaviour component, T state)
        {
            var mapping = new StateMapping(state);
            string prefix = state.ToString() + "_";
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var seen = new HashSet<string>();
            for (Type t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(flags))
                {
                    if (!method.Name.StartsWith(prefix, StringComparison.Ordinal) || method.GetParameters().Length != 0) continue;
                    string part = method.Name.Substring(prefix.Length);
                    if (!seen.Add(part)) continue;
                    bool routine = method.ReturnType == typeof(IEnumerator);
                    switch (part)
                    {
                        case "Enter":
                            if (routine)
                            {
                                mapping.hasEnterRoutine = true;
                                mapping.EnterRoutine = () => (IEnumerator)method.Invoke(component, null);
                            }
                            else
                            {
                                mapping.EnterCall = Bind(component, method);
                            }
                            break;
                        case "Exit":
                            if (routine)
                            {
                                mapping.hasExitRoutine = true;
                                mapping.ExitRoutine = () => (IEnumerator)method.Invoke(component, null);
                            }
                            else
                            {
                                mapping.ExitCall = Bind(component, method);
                            }
                            break;
                        case "Finally": mapping.Finally = Bind(component, method); break;
                        case "Update": mapping.Update = Bind(component, method); break;
                        case "LateUpdate": mapping.LateUpdate = Bind(component, method); break;
                        case "FixedUpdate": mapping.FixedUpdate = Bind(component, method); break;
                    }
                }
            }
            return mapping;
        }

        private static Action Bind(MonoBehaviour component, MethodInfo method)
        {
            return (Action)Delegate.CreateDelegate(typeof(Action), component, method);
        }

        public MonoBehaviour Component => component;
        public StateMapping CurrentStateMap => currentState;
        public bool IsInTransition => isInTransition;
        public T State => currentState != null ? (T)currentState.state : default(T);
        public T LastState => lastState != null ? (T)lastState.state : default(T);

        public void ChangeState(T newState)
        {
            ChangeState(newState, StateTransition.Safe);
        }

        /// <summary>Leaves the current state (Exit, Finally) and enters the new one; a state is not re-entered.</summary>
        public void ChangeState(T newState, StateTransition transition)
        {
            if (!stateLookup.TryGetValue(newState, out StateMapping next))
            {
                throw new ArgumentException("No state with the name " + newState + " can be found.");
            }
            if (currentState == next)
            {
                return;
            }
            if (isInTransition)
            {
                if (transition == StateTransition.Safe)
                {
                    queuedChange = WaitForPreviousTransition(next);
                    component.StartCoroutine(queuedChange);
                    return;
                }
                if (currentTransition != null) component.StopCoroutine(currentTransition);
                if (queuedChange != null) component.StopCoroutine(queuedChange);
                isInTransition = false;
                currentTransition = null;
                queuedChange = null;
            }

            if (currentState != null && currentState.hasExitRoutine || next.hasEnterRoutine)
            {
                isInTransition = true;
                currentTransition = ChangeToNewStateRoutine(next);
                component.StartCoroutine(currentTransition);
                return;
            }

            if (currentState != null)
            {
                currentState.ExitCall();
                currentState.Finally();
            }
            lastState = currentState;
            currentState = next;
            currentState.EnterCall();
            Changed?.Invoke((T)currentState.state);
        }

        private IEnumerator ChangeToNewStateRoutine(StateMapping next)
        {
            if (currentState != null)
            {
                if (currentState.hasExitRoutine)
                {
                    IEnumerator exit = currentState.ExitRoutine();
                    if (exit != null) yield return component.StartCoroutine(exit);
                }
                else
                {
                    currentState.ExitCall();
                }
                currentState.Finally();
            }
            lastState = currentState;
            currentState = next;
            if (currentState.hasEnterRoutine)
            {
                IEnumerator enter = currentState.EnterRoutine();
                if (enter != null) yield return component.StartCoroutine(enter);
            }
            else
            {
                currentState.EnterCall();
            }
            Changed?.Invoke((T)currentState.state);
            isInTransition = false;
            currentTransition = null;
        }

        private IEnumerator WaitForPreviousTransition(StateMapping next)
        {
            while (isInTransition) yield return null;
            queuedChange = null;
            ChangeState((T)next.state);
        }

        public static StateMachine<T> Initialize(MonoBehaviour component)
        {
            StateMachineRunner engine = component.GetComponent<StateMachineRunner>();
            if (engine == null) engine = component.gameObject.AddComponent<StateMachineRunner>();
            return engine.Initialize<T>(component);
        }

        public static StateMachine<T> Initialize(MonoBehaviour component, T startState)
        {
            StateMachineRunner engine = component.GetComponent<StateMachineRunner>();
            if (engine == null) engine = component.gameObject.AddComponent<StateMachineRunner>();
            return engine.Initialize<T>(component, startState);
        }
    }

    /// <summary>Runs the state machines of its object: each frame it calls the current state's Update, LateUpdate and FixedUpdate.</summary>
    public class StateMachineRunner : MonoBehaviour
    {
        private readonly List<IStateMachine> stateMachineList = new List<IStateMachine>();

        public StateMachine<T> Initialize<T>(MonoBehaviour component) where T : struct, IConvertible, IComparable
        {
            var fsm = new StateMachine<T>(this, component);
            stateMachineList.Add(fsm);
            return fsm;
        }

        public StateMachine<T> Initialize<T>(MonoBehaviour component, T startState) where T : struct, IConvertible, IComparable
        {
            StateMachine<T> fsm = Initialize<T>(component);
            fsm.ChangeState(startState);
            return fsm;
        }

        private void FixedUpdate()
        {
            foreach (IStateMachine fsm in stateMachineList.ToArray())
            {
                if (fsm.CurrentStateMap != null && !fsm.IsInTransition && fsm.Component.enabled) fsm.CurrentStateMap.FixedUpdate();
            }
        }

        private void Update()
        {
            foreach (IStateMachine fsm in stateMachineList.ToArray())
            {
                if (fsm.CurrentStateMap != null && !fsm.IsInTransition && fsm.Component.enabled) fsm.CurrentStateMap.Update();
            }
        }

        private void LateUpdate()
        {
            foreach (IStateMachine fsm in stateMachineList.ToArray())
            {
                if (fsm.CurrentStateMap != null && !fsm.IsInTransition && fsm.Component.enabled) fsm.CurrentStateMap.LateUpdate();
            }
        }
    }
}
