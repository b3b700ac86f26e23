using Pathfinding;
using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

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
        internal const string GameSceneName = "GameScene";

        private static bool IsLocalGame()
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decision;
            return decision != null && decision.Config != null && !decision.Config.WalkingSkeleton
                && decision.Facade == ProcessBootstrapFacade.Local && decision.LegacyGameplayAllowed;
        }

        /// <summary>
        /// GameScene's objects are there before its load is announced, as a scene's are: this handler
        /// goes before the scene hooks subscribed at BeforeSceneLoad (the cast's install reads the lobby).
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void FillGameSceneFirst()
        {
            if (IsLocalGame())
            {
                SceneManager.sceneLoaded += OnSceneLoaded;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void StartLocalGame()
        {
            if (!IsLocalGame())
            {
                return;
            }

            CreateBootManagers();

            GameObject bootCamera = new GameObject("BootCamera");
            bootCamera.AddComponent<Camera>();
            GameObject splash = new GameObject("Startup");
            splash.SetActive(false);
            Startup startup = splash.AddComponent<Startup>();
            startup.camera = bootCamera;
            startup.logos = new RectTransform[0];
            splash.SetActive(true);
        }

        /// <summary>The managers the Boot scene holds.</summary>
        internal static void CreateBootManagers()
        {
            new GameObject("SettingsManager").AddComponent<SettingsManager>();
            new GameObject("DataManager").AddComponent<DataManager>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("AchievementManager").AddComponent<SteamAchievementManager>();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != GameSceneName)
            {
                return;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            FillGameScene(scene);
        }

        /// <summary>The legacy menus GameScene holds, as views under Resources/Menus (the network menu is built from Main's).</summary>
        internal static readonly string[] Menus =
        {
            "UIMenuSplash", "UIMenuMain", "UIMenuOptions", "UIMenuLobby", "UIMenuMatchSettings", "UIMenuPause",
            "UIMenuRoundTitles", "UIMenuRoundEnd", "UIMenuMatchEnd", "UIMenuInstructions", "UIMenuCredits",
            "UIMenuAlert", "UIMenuUnlocked"
        };

        /// <summary>What "GameScene" holds: its managers, cameras, event system, UI and menus.</summary>
        internal static void FillGameScene(Scene scene)
        {
            GameManager gameManager = Create<GameManager>(scene);
            // The cast is installed into it once the lobby is there (below).
            gameManager.characters = new Character[0];
            gameManager.playerPrefab = Resources.Load<Player>("Prefabs/Player");
            gameManager.discPrefab = Resources.Load<Disc>("Prefabs/Disc");
            gameManager.decoyPrefab = Resources.Load<Decoy>("Prefabs/Decoy");
            gameManager.powerupPrefab = Resources.Load<GameObject>("Prefabs/Powerup");
            gameManager.VFXRico = Resources.Load<VFXRico>("Prefabs/VFXRico");
            gameManager.impactLine = Resources.Load<GameObject>("Prefabs/ImpactLine");
            gameManager.impactLineMini = Resources.Load<GameObject>("Prefabs/ImpactLineMini");
            gameManager.explosionPrefab = Resources.Load<Explosion>("Prefabs/Explosion");
            gameManager.explosionFirePrefab = Resources.Load<Explosion>("Prefabs/ExplosionFire");
            gameManager.explosionFreezePrefab = Resources.Load<Explosion>("Prefabs/ExplosionFreeze");
            // Every hat wears the one blank placeholder; the glasses family sits on the face plate.
            GameObject hatPrefab = Resources.Load<GameObject>("Prefabs/Hat");
            foreach (HatType hatType in System.Enum.GetValues(typeof(HatType)))
            {
                if (hatType == HatType.None)
                {
                    continue;
                }
                gameManager.hats.Add(new Hat { hatType = hatType, hatPrefab = hatPrefab, hatAttachment = SOLVEDEX.UI2.UI2Stubs.CategorieDeLaPiece(hatType) == SOLVEDEX.UI2.UI2Stubs.CategorieLunettes ? Hat.HatAttachment.Faceplate : Hat.HatAttachment.HatJoint });
            }
            Create<TimeKeeper>(scene);
            LevelManager levelManager = Create<LevelManager>(scene);
            levelManager.pathfinder = Create<AstarPath>(scene);
            levelManager.levelBoundary = new GameObject("LevelBoundary").AddComponent<BoxCollider2D>();
            levelManager.levelBoundary.isTrigger = true;
            levelManager.levelBoundary.transform.SetParent(levelManager.transform, false);
            levelManager.floorLayers = LayerMask.GetMask("Floor", "WetFloor", "MovingFloor");
            levelManager.extinguishingLayers = LayerMask.GetMask("Water", "WetFloor");
            levelManager.powerupSpawnAvoidLayersClose = LayerMask.GetMask("Obstacle", "Destructables", "Hazard", "Collectables");
            levelManager.powerupSpawnAvoidLayersFar = LayerMask.GetMask("Player");
            levelManager.shrinkCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            levelManager.powerupPrefab = gameManager.powerupPrefab;
            // A match bootstrap starts only with the managers already found, as the scene's own lookups leave them.
            _ = Singleton<LevelManager>.Instance;
            Create<ParticleManager>(scene);
            Create<CellManager>(scene);
            DecalManager decals = Create<DecalManager>(scene);
            decals.splatDecal = Resources.Load<SplatDecal>("Prefabs/SplatDecal");
            decals.iceDecal = Resources.Load<IceDecal>("Prefabs/IceDecal");
            Create<ColorManager>(scene);

            Camera3D camera3D = Create<Camera3D>(scene);
            camera3D.gameObject.AddComponent<Camera>();
            camera3D.focusPoint = new GameObject("FocusPoint").transform;
            SceneManager.MoveGameObjectToScene(camera3D.focusPoint.gameObject, scene);
            camera3D.rainPFX = new GameObject("RainPFX");
            camera3D.rainPFX.AddComponent<ParticleSystem>();
            camera3D.rainPFX.transform.SetParent(camera3D.transform, false);
            camera3D.gameObject.AddComponent<CameraFX>();
            camera3D.uiCamera = new GameObject("UICamera").AddComponent<Camera>();
            SceneManager.MoveGameObjectToScene(camera3D.uiCamera.gameObject, scene);

            GameObject events = new GameObject("EventSystem");
            EventSystem eventSystem = events.AddComponent<EventSystem>();
            events.AddComponent<Rewired.Integration.UnityUI.RewiredStandaloneInputModule>();
            UIEventSystemPlayerSwapper swapper = events.AddComponent<UIEventSystemPlayerSwapper>();
            SceneManager.MoveGameObjectToScene(events, scene);

            GameObject canvas = new GameObject("UI", typeof(RectTransform));
            Canvas uiCanvas = canvas.AddComponent<Canvas>();
            uiCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            uiCanvas.worldCamera = camera3D.uiCamera;
            CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvas.AddComponent<GraphicRaycaster>();
            GameObject shakeRoot = new GameObject("ShakeRoot", typeof(RectTransform));
            shakeRoot.transform.SetParent(canvas.transform, false);
            SceneManager.MoveGameObjectToScene(canvas, scene);

            UIManager uiManager = Create<UIManager>(scene);
            uiManager.eventSystem = eventSystem;
            uiManager.eventSystemPlayerSwapper = swapper;
            uiManager.shakeRoot = (RectTransform)shakeRoot.transform;
            uiManager.mainMenuBGCamera = new GameObject("MainMenuBGCamera").AddComponent<Camera>();
            SceneManager.MoveGameObjectToScene(uiManager.mainMenuBGCamera.gameObject, scene);
            // Active when made, as in the scene; UIManager.Init sets each up and hides it.
            foreach (string name in Menus)
            {
                GameObject view = Resources.Load<GameObject>("Menus/" + name);
                if (view == null)
                {
                    Debug.LogError("[LocalGame] menu view missing: Menus/" + name);
                    continue;
                }
                GameObject menu = Object.Instantiate(view, shakeRoot.transform, false);
                menu.name = name;
                uiManager.menus.Add(menu.GetComponent<UIMenuBase>());
            }

            // Where the scene was announced before it was filled (a scene loaded at once), the cast goes in now.
            Refonte.Hermes.HermesCastRuntime.ReinstallerApresMontage(scene);
        }

        private static T Create<T>(Scene scene) where T : MonoBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            SceneManager.MoveGameObjectToScene(go, scene);
            return go.AddComponent<T>();
        }
    }
}
