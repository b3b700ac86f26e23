using System;
using System.Collections.Generic;
using System.Linq;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.UI2Views
{
    // The UI2 layer installs each screen of its catalogue from its view (Resources/UI2/Prefabs), under the
    // GameScene that the local game's start fills.
    [Collection("Environment")]
    public sealed class UI2VuesDuCatalogueTests : IDisposable
    {
        private readonly List<string> erreurs = new List<string>();
        private readonly Scene scene;
        private readonly UIManager manager;

        public UI2VuesDuCatalogueTests()
        {
            Application.logMessageReceived += Noter;
            LocalGameStartup.CreateBootManagers();
            scene = SceneManager.CreateScene("GameScene");
            LocalGameStartup.FillGameScene(scene);
            manager = Singleton<UIManager>.Instance;
            UI2Catalog.OverrideCurrent(null);
            UI2Bootstrap.ResetForTests();
            UI2Menus.Clear();
        }

        public void Dispose()
        {
            Application.logMessageReceived -= Noter;
            UI2Menus.Clear();
            UI2Bootstrap.ResetForTests();
            foreach (GameObject racine in scene.GetRootGameObjects()) Object.DestroyImmediate(racine);
            foreach (MonoBehaviour m in new MonoBehaviour[] { Object.FindObjectOfType<SettingsManager>(), Object.FindObjectOfType<DataManager>(), Object.FindObjectOfType<AudioManager>(), Object.FindObjectOfType<SteamAchievementManager>() })
                if (m != null) Object.DestroyImmediate(m.gameObject);
        }

        private void Noter(string texte, string pile, LogType genre)
        {
            if (texte.Contains(UI2Bootstrap.ScreenSetupFailedTag)) erreurs.Add(texte);
        }

        // Every screen the catalogue lists installs from its view: none is lost (each has its
        // prefab, a root RectTransform and its screen component), and each is registered under its name.
        // The three lobby entries share one class; the content preparation modal exists only under its flag.
        [Fact]
        public void LeCatalogueInstalleChaqueEcranDepuisSaVue()
        {
            UI2Catalog.Entry[] entrees = UI2Catalog.Current.ValidEntries().ToArray();
            Assert.Equal(62, entrees.Length);

            Assert.True(UI2Bootstrap.Install(manager));

            Assert.Empty(erreurs);
            Assert.Equal(0, UI2Bootstrap.FailedScreenCount);
            string[] absents = entrees.Where(e => (e.name != "UI2PreparationContenuModal" || SOLVEDEX.ContentUpdateFlag.Enabled) && !UI2Menus.Has(e.name)).Select(e => e.name).ToArray();
            Assert.Empty(absents);
            Assert.Equal("trios", ((UI2LobbyScreen)UI2Menus.Get("UI2LobbyTriosScreen")).disposition);
        }

        // The title leads to the home: its view names the Ecrin as the next screen, and entering (what
        // a sign-in or a key press does) replaces the title by the home.
        [Fact]
        public void LeTitreMeneALAccueil()
        {
            Assert.True(UI2Bootstrap.Install(manager));
            Assert.True(UI2Menus.Open("UI2TitleScreen"));
            PlayerLoopDriver.RunFrame();
            var titre = (UI2TitleScreen)UI2Menus.SommetOuvert();
            Assert.Equal("UI2EcrinScreen", titre.nextScreenName);

            titre.Entrer();
            for (int i = 0; i < 5; i++) PlayerLoopDriver.RunFrame();

            Assert.IsType<UI2EcrinScreen>(UI2Menus.SommetOuvert());
            Assert.False(UI2Menus.IsScreenOpen(titre));
        }
    }
}
