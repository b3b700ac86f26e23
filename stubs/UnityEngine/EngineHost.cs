// Stand-in for the Unity engine: the player's side of the engine, which calls the start hooks in the engine's order, opens the first scene and runs the frame loop (PlayerLoopDriver).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly RuntimeInitializeLoadType[] BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        /// <summary>The engine's Development Build: the player published in the Debug configuration says so (Debug.isDebugBuild).</summary>
        public static bool DevelopmentBuild { get; set; }

        /// <summary>Runs the game held by <paramref name="game"/> until Application.Quit, and returns its exit code.</summary>
        public static int Run(Assembly game, string[] args)
        {
            Application.isBatchMode = args.Any(a => a == "-batchmode" || a == "-nographics");
            PlayerLoopDriver.InstallContext();
            List<(MethodInfo Method, RuntimeInitializeLoadType When)> hooks = FindHooks(game);
            foreach (RuntimeInitializeLoadType when in BeforeScene)
            {
                if (RunHooks(hooks, when))
                {
                    PlayerLoopDriver.Shutdown();
                    return Application.ExitCode;
                }
            }

            SceneManagement.SceneManager.OpenFirstScene();
            if (RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad))
            {
                PlayerLoopDriver.Shutdown();
                return Application.ExitCode;
            }

            PlayerLoopDriver.RunUntilQuit();
            return Application.ExitCode;
        }

        private static List<(MethodInfo, RuntimeInitializeLoadType)> FindHooks(Assembly game)
        {
            var hooks = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            Type[] types;
            try
            {
                types = game.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }

            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && method.GetParameters().Length == 0 && !method.ContainsGenericParameters)
                    {
                        hooks.Add((method, attribute.loadType));
                    }
                }
            }

            return hooks;
        }

        /// <summary>Calls the hooks of one stage; true once the game has asked to quit.</summary>
        private static bool RunHooks(List<(MethodInfo Method, RuntimeInitializeLoadType When)> hooks, RuntimeInitializeLoadType when)
        {
            foreach (var hook in hooks.Where(h => h.When == when))
            {
                try
                {
                    hook.Method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }

                if (Application.QuitRequested)
                {
                    return true;
                }
            }

            return Application.QuitRequested;
        }
    }
}
