// Stand-in for the Unity engine: Scene and SceneManager (UnityEngine.SceneManagement). No scene files exist: loading a scene by name creates an empty scene (its build index from BuildScenes) and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public enum UnloadSceneOptions
    {
        None = 0,
        UnloadAllEmbeddedSceneObjects = 1,
    }

    public enum LocalPhysicsMode
    {
        None = 0,
        Physics2D = 1,
        Physics3D = 2,
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;

        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;

        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;

        internal SceneManager.SceneData Data => SceneManager.Lookup(m_Handle);

        public bool IsValid() => Data != null;

        public string name
        {
            get => Data?.Name;
            set { if (Data != null) Data.Name = value; }
        }

        public string path => Data?.Path;

        public int buildIndex => Data?.BuildIndex ?? -1;

        public bool isLoaded => Data != null && Data.Loaded;

        public bool isDirty => false;

        public bool isSubScene => false;

        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            int h = m_Handle;
            return GameObject.s_All.ToArray().Where(g => Object.IsAlive(g) && g.transform.parent == null && g.m_Scene.m_Handle == h).ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            rootGameObjects.AddRange(GetRootGameObjects());
        }

        public PhysicsScene2D GetPhysicsScene2D() => default;

        public PhysicsScene GetPhysicsScene() => default;

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public string Path;
            public int BuildIndex;
            public bool Loaded;
        }

        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<int> s_LoadedOrder = new List<int>();
        private static int s_NextHandle;
        private static int s_Active;

        /// <summary>The scenes of the build, by name (index 0 is the first scene the player opens). The game's start sets its list.</summary>
        public static List<string> BuildScenes { get; } = new List<string> { "Boot", "GameScene" };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static Scene DontDestroyOnLoadScene { get; } = new Scene(Create("DontDestroyOnLoad", -1, false).Handle);

        public static int sceneCount => s_LoadedOrder.Count;

        public static int loadedSceneCount => s_LoadedOrder.Count(h => s_Scenes[h].Loaded);

        public static int sceneCountInBuildSettings => BuildScenes.Count;

        internal static SceneData Lookup(int handle) => s_Scenes.TryGetValue(handle, out SceneData d) ? d : null;

        private static SceneData Create(string name, int buildIndex, bool listed)
        {
            var data = new SceneData
            {
                Handle = ++s_NextHandle,
                Name = name,
                Path = buildIndex >= 0 ? "Assets/Scenes/" + name + ".unity" : string.Empty,
                BuildIndex = buildIndex,
                Loaded = true,
            };
            s_Scenes[data.Handle] = data;
            if (listed)
            {
                s_LoadedOrder.Add(data.Handle);
            }

            return data;
        }

        public static Scene GetActiveScene()
        {
            if (s_Active == 0)
            {
                // Before the first scene opens, objects go to a scene that stands for it.
                SceneData first = Create(BuildScenes.Count > 0 ? BuildScenes[0] : "Untitled", BuildScenes.Count > 0 ? 0 : -1, true);
                s_Active = first.Handle;
            }

            return new Scene(s_Active);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return false;
            }

            Scene previous = GetActiveScene();
            s_Active = scene.handle;
            activeSceneChanged?.Invoke(previous, scene);
            return true;
        }

        public static Scene GetSceneAt(int index) => new Scene(s_LoadedOrder[index]);

        public static Scene GetSceneByName(string name)
        {
            foreach (int h in s_LoadedOrder)
            {
                if (s_Scenes[h].Name == name || s_Scenes[h].Path == name)
                {
                    return new Scene(h);
                }
            }

            return default;
        }

        public static Scene GetSceneByPath(string scenePath) => GetSceneByName(scenePath);

        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (int h in s_LoadedOrder)
            {
                if (s_Scenes[h].BuildIndex == buildIndex)
                {
                    return new Scene(h);
                }
            }

            return default;
        }

        public static Scene CreateScene(string sceneName) => new Scene(Create(sceneName, -1, true).Handle);

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters) => CreateScene(sceneName);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go != null && go.transform.parent == null)
            {
                go.m_Scene = scene;
            }
        }

        private static string NameOf(string sceneName)
        {
            string n = sceneName.Replace('\\', '/');
            int slash = n.LastIndexOf('/');
            if (slash >= 0)
            {
                n = n.Substring(slash + 1);
            }

            return n.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? n.Substring(0, n.Length - 6) : n;
        }

        private static int IndexOf(string name) => BuildScenes.FindIndex(s => NameOf(s) == name);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(BuildScenes[sceneBuildIndex], LoadSceneMode.Single);

        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) => LoadSceneAt(sceneName, parameters.loadSceneMode);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(BuildScenes[sceneBuildIndex], mode);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneAt(sceneName, mode);

        /// <summary>The scene is listed at once (not loaded yet) and opens at the next frame, as the engine does; at once without a player (tests).</summary>
        private static Scene LoadSceneAt(string sceneName, LoadSceneMode mode)
        {
            string name = NameOf(sceneName);
            SceneData data = Create(name, IndexOf(name), true);
            data.Loaded = false;
            if (!PlayerLoopDriver.IsSetUp)
            {
                Open(data, mode);
                return new Scene(data.Handle);
            }

            void Tick()
            {
                PlayerLoopDriver.BeforeUpdate -= Tick;
                Open(data, mode);
            }

            PlayerLoopDriver.BeforeUpdate += Tick;
            return new Scene(data.Handle);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(BuildScenes[sceneBuildIndex], LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(BuildScenes[sceneBuildIndex], mode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            string name = NameOf(sceneName);
            var operation = new AsyncOperation();
            SceneData data = Create(name, IndexOf(name), true);
            data.Loaded = false;
            void Tick()
            {
                if (!operation.allowSceneActivation)
                {
                    operation.m_Progress = 0.9f;
                    return;
                }

                PlayerLoopDriver.BeforeUpdate -= Tick;
                Open(data, mode);
                operation.Complete();
            }

            PlayerLoopDriver.BeforeUpdate += Tick;
            return operation;
        }

        /// <summary>The player's first scene: build index 0, then sceneLoaded.</summary>
        internal static void OpenFirstScene()
        {
            Scene first = GetActiveScene();
            Time.s_LevelLoadTime = Time.s_Time;
            sceneLoaded?.Invoke(first, LoadSceneMode.Single);
        }

        private static void Open(SceneData data, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (int h in s_LoadedOrder.ToArray())
                {
                    if (h != data.Handle && s_Scenes[h].Loaded)
                    {
                        Unload(h);
                    }
                }
            }

            data.Loaded = true;
            var scene = new Scene(data.Handle);
            if (mode == LoadSceneMode.Single)
            {
                Scene previous = new Scene(s_Active);
                s_Active = data.Handle;
                Time.s_LevelLoadTime = Time.s_Time;
                activeSceneChanged?.Invoke(previous, scene);
            }

            sceneLoaded?.Invoke(scene, mode);
        }

        private static void Unload(int handle)
        {
            var scene = new Scene(handle);
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Object.DestroyNow(root);
            }

            s_Scenes[handle].Loaded = false;
            s_LoadedOrder.Remove(handle);
            sceneUnloaded?.Invoke(scene);
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(NameOf(sceneName)));

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));

        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded)
            {
                return null;
            }

            var operation = new AsyncOperation();
            int handle = scene.handle;
            void Tick()
            {
                PlayerLoopDriver.BeforeUpdate -= Tick;
                if (s_LoadedOrder.Contains(handle))
                {
                    Unload(handle);
                    if (s_Active == handle)
                    {
                        s_Active = s_LoadedOrder.Count > 0 ? s_LoadedOrder[0] : 0;
                    }
                }

                operation.Complete();
            }

            PlayerLoopDriver.BeforeUpdate += Tick;
            return operation;
        }

        [Obsolete("Use UnloadSceneAsync")]
        public static bool UnloadScene(string sceneName)
        {
            Scene scene = GetSceneByName(NameOf(sceneName));
            if (!scene.IsValid())
            {
                return false;
            }

            Unload(scene.handle);
            return true;
        }
    }

    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
            => buildIndex >= 0 && buildIndex < SceneManager.BuildScenes.Count ? "Assets/Scenes/" + SceneManager.BuildScenes[buildIndex] + ".unity" : string.Empty;

        public static int GetBuildIndexByScenePath(string scenePath)
        {
            string n = System.IO.Path.GetFileNameWithoutExtension(scenePath ?? string.Empty);
            return SceneManager.BuildScenes.IndexOf(n);
        }
    }
}
