using UnityEngine;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.Net.Bootstrap
{
    /// <summary>
    /// Hands a skeleton process (dedicated server or scripted client) to the gameplay runtime once
    /// its lobby has published the handoff: it sets up what the Boot scene and "GameScene" hold for
    /// a match, as LocalGameStartup does for the local game, then takes the lease and starts the
    /// match bootstrap, as the network menu does. The runtime and the bootstrap quit the process
    /// when the match is over.
    /// </summary>
    public static class PlayableOnlineHandoffStartup
    {
        /// <summary>Exit code when the runtime or the bootstrap refuses to start (EX_SOFTWARE).</summary>
        public const int StartFailedExitCode = 70;

        internal static void Start()
        {
            LocalGameStartup.CreateBootManagers();
            // The scene's managers are there before its load is announced, as a scene's objects are.
            Scene gameScene = SceneManager.LoadScene(LocalGameStartup.GameSceneName, new LoadSceneParameters(LoadSceneMode.Additive));
            LocalGameStartup.FillGameScene(gameScene);
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != LocalGameStartup.GameSceneName)
            {
                return;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.SetActiveScene(scene);
            Singleton<GameManager>.Instance.Setup();
            // A hosted dedicated server reports the match it hosts; elsewhere these stay off. They
            // are there before the runtime starts, which reports the frozen roster as it starts.
            GameObject host = new GameObject("HostedMatchEmitters");
            Object.DontDestroyOnLoad(host);
            HostedMatchResultEmitter.EnsureOn(host);
            HostedMatchLogEmitter.EnsureOn(host);
            HostedMatchNetworkEmitter.EnsureOn(host);
            HostedMatchSeatEventEmitter.EnsureOn(host);
            // StartForActiveSession looks only at the managers already found.
            if (Singleton<LevelManager>.Instance == null || Singleton<SettingsManager>.Instance == null
                || !PlayableOnlineRuntime.StartFromPendingHandoff()
                || !PlayableOnlineMatchBootstrap.StartForActiveSession())
            {
                PlayableOnlineDedicatedServerExit.Quit(StartFailedExitCode, "playable-handoff-start-failed");
            }
        }
    }
}
