// Stand-in for the Unity engine: the frame loop that runs the PlayerLoop's phases (Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, end-of-frame destruction).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class PlayerLoopDriver
    {
        internal enum Point
        {
            FixedUpdate,
            Update,
            EndOfFrame,
        }

        private struct PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public double Time;
            public float Repeat;
        }

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<(Object Target, double Time)> s_DelayedDestroy = new List<(Object, double)>();
        private static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        private static readonly List<Action> s_EndOfFrameActions = new List<Action>();
        private static readonly MainThreadContext s_Context = new MainThreadContext();
        private static readonly Stopwatch s_FrameClock = new Stopwatch();
        private static bool s_Started;
        private static double s_LastRealTime;

        /// <summary>Work the stand-ins queue for the main thread between frames (scene loads, web requests finishing).</summary>
        internal static event Action BeforeUpdate;

        internal static void Register(MonoBehaviour behaviour)
        {
            int index = s_Behaviours.Count;
            while (index > 0 && s_Behaviours[index - 1].m_ExecutionOrder > behaviour.m_ExecutionOrder)
            {
                index--;
            }

            s_Behaviours.Insert(index, behaviour);
        }

        internal static void Track(Coroutine coroutine)
        {
            if (!s_Coroutines.Contains(coroutine))
            {
                s_Coroutines.Add(coroutine);
            }
        }

        internal static void DestroyAtEndOfFrame(Object target) => s_DestroyQueue.Add(target);

        internal static void DestroyLater(Object target, double time) => s_DelayedDestroy.Add((target, time));

        internal static void RunAtEndOfFrame(Action action) => s_EndOfFrameActions.Add(action);

        private static readonly List<(Func<bool> Ready, Action Then, System.Threading.CancellationToken Token, Action Cancelled)> s_Waits = new List<(Func<bool>, Action, System.Threading.CancellationToken, Action)>();

        /// <summary>Runs <paramref name="then"/> on the main thread, after Update, once <paramref name="ready"/> holds.</summary>
        internal static void WhenReady(Func<bool> ready, Action then, System.Threading.CancellationToken token, Action cancelled)
        {
            lock (s_Waits)
            {
                s_Waits.Add((ready, then, token, cancelled));
            }
        }

        private static void RunWaits()
        {
            (Func<bool> Ready, Action Then, System.Threading.CancellationToken Token, Action Cancelled)[] waits;
            lock (s_Waits)
            {
                waits = s_Waits.ToArray();
            }

            foreach (var w in waits)
            {
                bool cancelled = w.Token.IsCancellationRequested;
                if (!cancelled && !w.Ready())
                {
                    continue;
                }

                lock (s_Waits)
                {
                    s_Waits.Remove(w);
                }

                Call(cancelled ? w.Cancelled : w.Then);
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
            => s_Invokes.Add(new PendingInvoke { Target = target, Method = method, Time = Time.timeAsDouble + Math.Max(0f, delay), Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour target, string method)
            => s_Invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method)
            => s_Invokes.Exists(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        /// <summary>The main thread's synchronization context: continuations posted to it run during the frame.</summary>
        private static int s_MainThreadId = -1;

        /// <summary>True on the thread that runs the frames (any thread while no frame loop was set up).</summary>
        /// <summary>True once the player set up its main thread (the frames will run).</summary>
        internal static bool IsSetUp => s_MainThreadId >= 0;

        internal static bool IsMainThread => s_MainThreadId < 0 || System.Threading.Thread.CurrentThread.ManagedThreadId == s_MainThreadId;

        internal static void InstallContext()
        {
            s_MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        /// <summary>True while the player runs frames.</summary>
        internal static bool IsRunning { get; private set; }

        /// <summary>Runs the action on the main thread during the next frame; at once when no player was set up (tests).</summary>
        internal static void Post(Action action)
        {
            if (s_MainThreadId >= 0)
            {
                s_Context.Post(_ => action(), null);
            }
            else
            {
                action();
            }
        }

        /// <summary>Runs frames until Application.Quit.</summary>
        public static void RunUntilQuit()
        {
            InstallContext();
            IsRunning = true;
            while (!Application.QuitRequested)
            {
                RunFrame();
                Pace();
            }

            Shutdown();
        }

        /// <summary>The engine's quitting: OnApplicationQuit, Application.quitting, then every object torn down (OnDisable, OnDestroy).</summary>
        internal static void Shutdown()
        {
            if (s_ShutDown)
            {
                return;
            }

            s_ShutDown = true;
            IsRunning = false;
            SendToAll("OnApplicationQuit");
            Application.RaiseQuitting();

            // The engine tears the scenes down on quitting: OnDisable and OnDestroy for every object.
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (Object.IsAlive(go) && go.transform.parent == null)
                {
                    try
                    {
                        Object.DestroyNow(go);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            PlayerPrefs.SaveIfLoaded();
        }

        private static bool s_ShutDown;

        private static void Pace()
        {
            int target = Application.targetFrameRate;
            if (target <= 0)
            {
                target = 60;
            }

            double budget = 1000.0 / target;
            double spent = s_FrameClock.Elapsed.TotalMilliseconds;
            if (spent < budget)
            {
                Thread.Sleep((int)(budget - spent));
            }
        }

        /// <summary>One frame: every phase of the current PlayerLoop in order.</summary>
        public static void RunFrame()
        {
            s_FrameClock.Restart();
            PlayerLoopSystem root = UnityEngine.LowLevel.PlayerLoop.Current;
            if (root.subSystemList == null)
            {
                return;
            }

            foreach (PlayerLoopSystem phase in root.subSystemList)
            {
                RunSystem(phase);
            }

            Unity.Profiling.ProfilerRecorder.EndFrame();
        }

        private static void RunSystem(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try
                {
                    system.updateDelegate();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            else if (system.type != null)
            {
                RunStep(system.type);
            }

            if (system.subSystemList != null)
            {
                if (system.type == typeof(UnityEngine.PlayerLoop.FixedUpdate))
                {
                    RunFixedSteps(system.subSystemList);
                    return;
                }

                foreach (PlayerLoopSystem sub in system.subSystemList)
                {
                    RunSystem(sub);
                }
            }
        }

        private static void RunFixedSteps(PlayerLoopSystem[] steps)
        {
            double limit = Time.s_Time;
            int guard = 0;
            while (Time.s_FixedTime + Time.fixedDeltaTime <= limit + 1e-9 && guard++ < 50)
            {
                Time.s_FixedTime += Time.fixedDeltaTime;
                Time.s_FixedUnscaledTime += Time.fixedUnscaledDeltaTime;
                Time.s_InFixedTimeStep = true;
                try
                {
                    foreach (PlayerLoopSystem sub in steps)
                    {
                        RunSystem(sub);
                    }
                }
                finally
                {
                    Time.s_InFixedTimeStep = false;
                }
            }

            if (guard >= 50)
            {
                Time.s_FixedTime = limit;
            }
        }

        private static void RunStep(Type step)
        {
            if (step == typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime))
            {
                UpdateTime();
            }
            else if (step == typeof(UnityEngine.PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame))
            {
                RunStarts();
            }
            else if (step == typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate))
            {
                RunStarts();
                foreach (MonoBehaviour b in Snapshot())
                {
                    if (b.m_FixedUpdate != null && Runs(b))
                    {
                        Call(b.m_FixedUpdate);
                    }
                }

                ResumeCoroutines(Point.FixedUpdate);
            }
            else if (step == typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate))
            {
                RunStarts();
                foreach (MonoBehaviour b in Snapshot())
                {
                    if (b.m_Update != null && Runs(b))
                    {
                        Call(b.m_Update);
                    }
                }

                RunInvokes();
                ResumeCoroutines(Point.Update);
                RunWaits();
            }
            else if (step == typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate))
            {
                s_Context.RunPending();
                try
                {
                    BeforeUpdate?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            else if (step == typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate))
            {
                foreach (MonoBehaviour b in Snapshot())
                {
                    if (b.m_LateUpdate != null && Runs(b))
                    {
                        Call(b.m_LateUpdate);
                    }
                }
            }
            else if (step == typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases))
            {
                Canvas.RaiseWillRenderCanvases();
            }
            else if (step == typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering))
            {
                ResumeCoroutines(Point.EndOfFrame);
                Action[] actions = s_EndOfFrameActions.ToArray();
                s_EndOfFrameActions.Clear();
                foreach (Action action in actions)
                {
                    Call(action);
                }

                FlushDestroys();
            }
        }

        private static void UpdateTime()
        {
            // The frame count goes up as a frame begins: the first frame is frame 1.
            Time.frameCount++;
            double now = Time.realtimeSinceStartupAsDouble;
            float real;
            if (!s_Started)
            {
                // The first frame counts one fixed step, as the engine's does.
                s_Started = true;
                real = Time.fixedDeltaTime;
            }
            else
            {
                real = (float)(now - s_LastRealTime);
            }

            s_LastRealTime = now;
            float unscaled = Math.Min(real, Time.maximumDeltaTime);
            if (Time.captureDeltaTime > 0f)
            {
                unscaled = Time.captureDeltaTime;
            }

            Time.s_UnscaledDeltaTime = unscaled;
            Time.s_UnscaledTime += unscaled;
            Time.s_DeltaTime = unscaled * Time.timeScale;
            Time.s_Time += Time.s_DeltaTime;
            Time.s_SmoothDeltaTime = Time.s_SmoothDeltaTime <= 0f ? Time.s_DeltaTime : Time.s_SmoothDeltaTime * 0.8f + Time.s_DeltaTime * 0.2f;
        }

        private static MonoBehaviour[] Snapshot()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            return s_Behaviours.ToArray();
        }

        private static bool Runs(MonoBehaviour b) => !b.m_Destroyed && b.m_EnableNotified && b.m_Started;

        private static void RunStarts()
        {
            foreach (MonoBehaviour b in Snapshot())
            {
                if (!b.m_Started && b.m_EnableNotified && !b.m_Destroyed)
                {
                    b.EnsureStarted();
                }
            }
        }

        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        private static void RunInvokes()
        {
            double now = Time.timeAsDouble;
            for (int guard = 0; guard < 10000; guard++)
            {
                int index = s_Invokes.FindIndex(i => i.Time <= now);
                if (index < 0)
                {
                    return;
                }

                PendingInvoke due = s_Invokes[index];
                s_Invokes.RemoveAt(index);
                if (!Object.IsAlive(due.Target))
                {
                    continue;
                }

                if (due.Repeat > 0f)
                {
                    due.Time += due.Repeat;
                    s_Invokes.Add(due);
                }

                if (!due.Target.gameObject.activeInHierarchy && due.Repeat > 0f)
                {
                    continue;
                }

                var method = due.Target.FindMethod(due.Method);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + due.Target.GetType().Name + "." + due.Method + " couldn't be called.");
                    continue;
                }

                try
                {
                    method.Invoke(due.Target, method.GetParameters().Length == 0 ? null : new object[] { null });
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        private static void ResumeCoroutines(Point point)
        {
            Coroutine[] snapshot = s_Coroutines.ToArray();
            foreach (Coroutine c in snapshot)
            {
                if (c.m_Done)
                {
                    s_Coroutines.Remove(c);
                    continue;
                }

                if (c.Ready(point))
                {
                    s_Coroutines.Remove(c);
                    c.Step();
                }
            }
        }

        private static void FlushDestroys()
        {
            double now = Time.timeAsDouble;
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
            {
                if (s_DelayedDestroy[i].Time <= now)
                {
                    s_DestroyQueue.Add(s_DelayedDestroy[i].Target);
                    s_DelayedDestroy.RemoveAt(i);
                }
            }

            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch)
                {
                    try
                    {
                        Object.DestroyNow(o);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        internal static void SendToAll(string message)
        {
            foreach (MonoBehaviour b in Snapshot())
            {
                if (Object.IsAlive(b) && b.m_Awoken)
                {
                    Message.Send(b, message);
                }
            }
        }

        internal static void SendToAll(string message, object argument)
        {
            foreach (MonoBehaviour b in Snapshot())
            {
                if (Object.IsAlive(b) && b.m_Awoken)
                {
                    Message.SendWithArgument(b, message, argument);
                }
            }
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state) => d(state);

            public override SynchronizationContext CreateCopy() => this;

            internal void RunPending()
            {
                int count = m_Queue.Count;
                while (count-- > 0 && m_Queue.TryDequeue(out var item))
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
