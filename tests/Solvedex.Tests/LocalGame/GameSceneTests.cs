using System;
using System.IO;
using System.Reflection;
using SOLVEDEX;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.LocalGame
{
    [Collection("Environment")]
    public class GameSceneTests
    {
        /// <summary>
        /// The local game's start with the shipped content store mounted: GameScene holds its
        /// legacy menus, the cast goes into the lobby, and UIManager.Init opens the Splash and
        /// builds the network menu from Main's button.
        /// </summary>
        [Fact]
        public void TheLocalStartBuildsGameSceneWithItsMenusAndTheSplashOnTop()
        {
            string temp = Path.Combine(Path.GetTempPath(), "solvedex-gamescene-" + Guid.NewGuid().ToString("N"));
            string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
            string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
            PropertyInfo decision = typeof(NetBootstrap).GetProperty(nameof(NetBootstrap.Decision));
            object savedDecision = decision.GetValue(null);
            Scene scene = default;
            try
            {
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore"));
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", temp);
                ResetContent();
                ContentUpdateFlag.ForceForTests(true);
                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));
                decision.SetValue(null, NetBootstrap.Decide(new string[0], out ProcessRoleParseResult _, out bool _));

                LocalGameStartup.CreateBootManagers();
                // As Startup does before it loads the scene.
                Singleton<DataManager>.Instance.LoadPlatformData();
                Singleton<SettingsManager>.Instance.LoadOptions(options => { });
                scene = SceneManager.LoadScene(LocalGameStartup.GameSceneName, new LoadSceneParameters(LoadSceneMode.Additive));
                LocalGameStartup.FillGameScene(scene);
                Singleton<GameManager>.Instance.Setup();
                UIManager ui = Singleton<UIManager>.Instance;
                ui.Init();

                Assert.Equal(31, Singleton<GameManager>.Instance.characters.Length);
                Assert.Equal(14, ui.menus.Count);
                Assert.True(ui.HasMenu(UIMenuBase.MenuType.Network));
                Assert.Equal(UIMenuBase.MenuType.Splash, ui.GetCurrentMenu().MenuID);
                Assert.True(ui.GetCurrentMenu().gameObject.activeInHierarchy);
            }
            finally
            {
                if (scene.IsValid())
                {
                    foreach (GameObject root in scene.GetRootGameObjects())
                    {
                        Object.DestroyImmediate(root);
                    }
                }
                foreach (Type manager in new[] { typeof(SettingsManager), typeof(DataManager), typeof(AudioManager), typeof(SteamAchievementManager) })
                {
                    foreach (Object found in Object.FindObjectsOfType(manager))
                    {
                        Object.DestroyImmediate(((Component)found).gameObject);
                    }
                }
                decision.SetValue(null, savedDecision);
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
                ResetContent();
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
                }
            }
        }

        /// <summary>The content state and the store's base are per process: the test starts them again.</summary>
        private static void ResetContent()
        {
            ContentUpdateFlag.ResetForTests();
            ContentUpdateServeur.ResetForTests();
            ContentUpdateService.ReinitialiserLEtat();
            SolvedexRegistreDeContenu.ResetForTests();
            foreach (string name in new[] { "s_base", "s_root", "s_rootRelease" })
            {
                typeof(ContentStore).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            typeof(ContentStore).GetField("s_rootResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }
}
