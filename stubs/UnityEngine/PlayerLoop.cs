// Stand-in for the Unity engine: the PlayerLoop (UnityEngine.LowLevel) whose phases the player loop runs, custom systems included.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;

        public delegate void UpdateFunction();

        public override string ToString() => type?.Name ?? "(root)";
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem s_Current = CreateDefault();

        public static PlayerLoopSystem GetDefaultPlayerLoop() => CreateDefault();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current);

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            s_Current = Copy(loop);
        }

        internal static PlayerLoopSystem Current => s_Current;

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            PlayerLoopSystem copy = system;
            if (system.subSystemList != null)
            {
                copy.subSystemList = new PlayerLoopSystem[system.subSystemList.Length];
                for (int i = 0; i < system.subSystemList.Length; i++)
                {
                    copy.subSystemList[i] = Copy(system.subSystemList[i]);
                }
            }

            return copy;
        }

        private static PlayerLoopSystem Phase(Type type, params Type[] steps)
        {
            var list = new PlayerLoopSystem[steps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                list[i] = new PlayerLoopSystem { type = steps[i] };
            }

            return new PlayerLoopSystem { type = type, subSystemList = list };
        }

        private static PlayerLoopSystem CreateDefault()
        {
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(UnityEngine.PlayerLoop.TimeUpdate), typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                    Phase(typeof(UnityEngine.PlayerLoop.Initialization)),
                    Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame)),
                    Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering)),
                },
            };
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
        public struct WaitForLastPresentationAndUpdateTime { }
    }

    public struct Initialization
    {
    }

    public struct EarlyUpdate
    {
        public struct ScriptRunDelayedStartupFrame { }
    }

    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
    }

    public struct PreUpdate
    {
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }

        public struct ScriptRunDelayedDynamicFrameRate { }
    }

    public struct PreLateUpdate
    {
        public struct ScriptRunBehaviourLateUpdate { }
    }

    public struct PostLateUpdate
    {
        public struct PlayerUpdateCanvases { }

        public struct FinishFrameRendering { }
    }
}
