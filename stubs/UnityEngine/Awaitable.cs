// Stand-in for the Unity engine: Awaitable, resumed by the player loop on the main thread (next frame, seconds, end of frame), usable as an async method's return type.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        private readonly object m_Gate = new object();
        private Action m_Continuation;
        private Exception m_Exception;
        private bool m_Completed;

        internal Awaitable()
        {
        }

        public bool IsCompleted
        {
            get { lock (m_Gate) return m_Completed; }
        }

        public void Cancel() => SetException(new OperationCanceledException());

        internal void SetResult()
        {
            Action continuation;
            lock (m_Gate)
            {
                if (m_Completed) return;
                m_Completed = true;
                continuation = m_Continuation;
                m_Continuation = null;
            }

            continuation?.Invoke();
        }

        internal void SetException(Exception e)
        {
            lock (m_Gate)
            {
                if (m_Completed) return;
                m_Exception = e;
            }

            SetResult();
        }

        internal void OnCompleted(Action continuation)
        {
            bool now;
            lock (m_Gate)
            {
                now = m_Completed;
                if (!now) m_Continuation += continuation;
            }

            if (now) continuation();
        }

        internal void ThrowIfFailed()
        {
            if (m_Exception != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(m_Exception).Throw();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable m_Awaitable;

            internal Awaiter(Awaitable awaitable) { m_Awaitable = awaitable; }

            public bool IsCompleted => m_Awaitable.IsCompleted;

            public void OnCompleted(Action continuation) => m_Awaitable.OnCompleted(continuation);

            public void GetResult() => m_Awaitable.ThrowIfFailed();
        }

        /// <summary>Completes at the next frame, on the main thread; without a player (tests), after a frame's time.</summary>
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            int frame = Time.frameCount;
            Schedule(a, () => Time.frameCount > frame, cancellationToken);
            return a;
        }

        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            double until = Time.timeAsDouble + seconds;
            Schedule(a, () => Time.timeAsDouble >= until, cancellationToken, seconds);
            return a;
        }

        public static Awaitable EndOfFrameAsync(CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            if (PlayerLoopDriver.IsSetUp)
            {
                PlayerLoopDriver.RunAtEndOfFrame(a.SetResult);
            }
            else
            {
                a.SetResult();
            }

            return a;
        }

        public static Awaitable FixedUpdateAsync(CancellationToken cancellationToken = default) => NextFrameAsync(cancellationToken);

        public static Awaitable MainThreadAsync()
        {
            var a = new Awaitable();
            PlayerLoopDriver.Post(a.SetResult);
            return a;
        }

        public static Awaitable BackgroundThreadAsync()
        {
            var a = new Awaitable();
            ThreadPool.QueueUserWorkItem(_ => a.SetResult());
            return a;
        }

        public static Awaitable FromAsyncOperation(AsyncOperation op, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            op.completed += _ => a.SetResult();
            return a;
        }

        private static void Schedule(Awaitable a, Func<bool> ready, CancellationToken token, float seconds = 0.016f)
        {
            if (PlayerLoopDriver.IsSetUp)
            {
                PlayerLoopDriver.WhenReady(ready, a.SetResult, token, a.Cancel);
            }
            else
            {
                Task.Delay(TimeSpan.FromSeconds(Math.Max(0.001f, seconds)), token).ContinueWith(t =>
                {
                    if (t.IsCanceled) a.Cancel(); else a.SetResult();
                }, TaskScheduler.Default);
            }
        }
    }

    public struct AwaitableAsyncMethodBuilder
    {
        private Awaitable m_Task;

        public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { m_Task = new Awaitable() };

        public Awaitable Task => m_Task;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult() => m_Task.SetResult();

        public void SetException(Exception exception)
        {
            Debug.LogException(exception);
            m_Task.SetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine machine = stateMachine;
            awaiter.OnCompleted(machine.MoveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            IAsyncStateMachine machine = stateMachine;
            awaiter.UnsafeOnCompleted(machine.MoveNext);
        }
    }
}
