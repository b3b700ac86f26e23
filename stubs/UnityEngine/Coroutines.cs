// Stand-in for the Unity engine: coroutines and the yield instructions, resumed by the player loop at the engine's points of the frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal string m_MethodName;
        internal object m_Waiting;
        internal double m_ResumeTime;
        internal int m_YieldFrame;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        internal void Stop()
        {
            if (m_Done)
            {
                return;
            }

            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
            if (m_Waiting is Coroutine nested && nested.m_Owner == m_Owner)
            {
                nested.Stop();
            }
        }

        /// <summary>Runs the routine to its next yield and records what it waits for.</summary>
        internal void Step()
        {
            if (m_Done)
            {
                return;
            }

            bool more;
            try
            {
                more = m_Routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                more = false;
            }

            if (!more || m_Done)
            {
                m_Done = true;
                m_Owner.m_Coroutines.Remove(this);
                return;
            }

            object current = m_Routine.Current;
            m_YieldFrame = Time.frameCount;
            switch (current)
            {
                case WaitForSeconds wait:
                    m_ResumeTime = Time.timeAsDouble + wait.m_Seconds;
                    m_Waiting = wait;
                    break;
                case IEnumerator nested:
                    m_Waiting = Object.IsAlive(m_Owner) && m_Owner.gameObject.activeInHierarchy ? m_Owner.StartCoroutine(nested) : null;
                    break;
                default:
                    m_Waiting = current;
                    break;
            }

            PlayerLoopDriver.Track(this);
        }

        /// <summary>True when what it waits for is over at this point of the frame.</summary>
        internal bool Ready(PlayerLoopDriver.Point point)
        {
            // What yields during a frame's Update resumes at the next frame at the earliest.
            if (point == PlayerLoopDriver.Point.Update && Time.frameCount <= m_YieldFrame && !(m_Waiting is Coroutine))
            {
                return false;
            }

            switch (m_Waiting)
            {
                case null:
                    return point == PlayerLoopDriver.Point.Update;
                case WaitForEndOfFrame _:
                    return point == PlayerLoopDriver.Point.EndOfFrame;
                case WaitForFixedUpdate _:
                    return point == PlayerLoopDriver.Point.FixedUpdate;
                case WaitForSeconds _:
                    return point == PlayerLoopDriver.Point.Update && Time.timeAsDouble >= m_ResumeTime;
                case Coroutine other:
                    return point == PlayerLoopDriver.Point.Update && other.m_Done;
                case CustomYieldInstruction custom:
                    return point == PlayerLoopDriver.Point.Update && !custom.keepWaiting;
                case AsyncOperation operation:
                    return point == PlayerLoopDriver.Point.Update && operation.isDone;
                case System.Threading.Tasks.Task task:
                    return point == PlayerLoopDriver.Point.Update && task.IsCompleted;
                default:
                    return point == PlayerLoopDriver.Point.Update;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f)
                {
                    m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                }

                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait)
                {
                    m_WaitUntilTime = -1f;
                }

                return wait;
            }
        }

        public override void Reset()
        {
            m_WaitUntilTime = -1f;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        private bool m_IsDone;

        public bool isDone => m_IsDone || DoneOutsideTheFrame;

        /// <summary>Work that ends on another thread (a web request) counts as done at once, its completed event waiting for the frame.</summary>
        internal virtual bool DoneOutsideTheFrame => false;

        public virtual float progress => isDone ? 1f : m_Progress;

        internal float m_Progress;

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone)
                {
                    value(this);
                }
                else
                {
                    m_Completed += value;
                }
            }
            remove => m_Completed -= value;
        }

        internal void Complete()
        {
            if (m_IsDone)
            {
                return;
            }

            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> callback = m_Completed;
            m_Completed = null;
            try
            {
                callback?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public Object asset => m_Asset;
    }

    public class AsyncInstantiateOperation<T> : AsyncOperation where T : Object
    {
        public AsyncInstantiateOperation(T[] result)
        {
            Result = result;
            Complete();
        }

        public T[] Result { get; }

        public void WaitForCompletion()
        {
        }

        // The clones exist from the start (the operation completes at once): nothing left to cancel.
        public void Cancel()
        {
        }
    }
}
