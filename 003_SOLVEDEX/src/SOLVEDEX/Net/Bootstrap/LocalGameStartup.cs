using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// Starts the local game once NetBootstrap has decided it, before the first scene: it sets up
    /// what the Boot scene holds (the splash with its camera and the managers it uses), and fills
    /// "GameScene" with its managers when Startup loads it. Startup then runs the game's own
    /// start: options, GameManager.Setup, UIManager.Init and the menus.
    /// </summary>
    public static class LocalGameStartup
    {
        private const string GameSceneName = "GameScene";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void StartLocalGame()
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decision;
            if (decision == null || decision.Config == null || decision.Config.WalkingSkeleton
                || decision.Facade != ProcessBootstrapFacade.Local || !decision.LegacyGameplayAllowed)
            {
                return;
            }

            new GameObject("SettingsManager").AddComponent<SettingsManager>();
            new GameObject("DataManager").AddComponent<DataManager>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("AchievementManager").AddComponent<SteamAchievementManager>();

            SceneManager.sceneLoaded += OnSceneLoaded;

            GameObject bootCamera = new GameObject("BootCamera");
            bootCamera.AddComponent<Camera>();
            GameObject splash = new GameObject("Startup");
            splash.SetActive(false);
            Startup startup = splash.AddComponent<Startup>();
            startup.camera = bootCamera;
            startup.logos = new RectTransform[0];
            splash.SetActive(true);
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != GameSceneName)
            {
                return;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;

            Create<GameManager>(scene);
            Create<TimeKeeper>(scene);
            Create<LevelManager>(scene);
            Create<ParticleManager>(scene);
            Create<CellManager>(scene);
            Create<DecalManager>(scene);
            Create<ColorManager>(scene);
            Create<CameraFX>(scene);
            Camera3D camera3D = Create<Camera3D>(scene);
            camera3D.gameObject.AddComponent<Camera>();

            GameObject events = new GameObject("EventSystem");
            EventSystem eventSystem = events.AddComponent<EventSystem>();
            UIEventSystemPlayerSwapper swapper = events.AddComponent<UIEventSystemPlayerSwapper>();
            SceneManager.MoveGameObjectToScene(events, scene);

            GameObject canvas = new GameObject("UI", typeof(RectTransform));
            canvas.AddComponent<Canvas>();
            GameObject shakeRoot = new GameObject("ShakeRoot", typeof(RectTransform));
            shakeRoot.transform.SetParent(canvas.transform, false);
            SceneManager.MoveGameObjectToScene(canvas, scene);

            UIManager uiManager = Create<UIManager>(scene);
            uiManager.eventSystem = eventSystem;
            uiManager.eventSystemPlayerSwapper = swapper;
            uiManager.shakeRoot = (RectTransform)shakeRoot.transform;
        }

        private static T Create<T>(Scene scene) where T : MonoBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            SceneManager.MoveGameObjectToScene(go, scene);
            return go.AddComponent<T>();
        }
    }
}
