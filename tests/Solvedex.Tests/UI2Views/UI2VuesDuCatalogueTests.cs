using System;
using System.Collections.Generic;
using System.Linq;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.UI2;
using Solvedex.Tests.Backend;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>The GameScene that the local game's start fills, with the UI2 screens installed from their views.</summary>
    internal sealed class SceneDesVues : IDisposable
    {
        private readonly Scene scene;
        public readonly UIManager Manager;

        public SceneDesVues()
        {
            LocalGameStartup.CreateBootManagers();
            scene = SceneManager.CreateScene("GameScene");
            LocalGameStartup.FillGameScene(scene);
            Manager = Singleton<UIManager>.Instance;
            UI2Catalog.OverrideCurrent(null);
            UI2Bootstrap.ResetForTests();
            UI2Menus.Clear();
        }

        public void Dispose()
        {
            UI2Menus.Clear();
            UI2Bootstrap.ResetForTests();
            Solvedex.Tests.LocalGame.LocalMatchStartTests.TakeDownGameScene(scene);
        }
    }

    [Collection("Environment")]
    public sealed class UI2VuesDuCatalogueTests : IDisposable
    {
        private readonly List<string> pertes = new List<string>();
        private readonly SceneDesVues scene = new SceneDesVues();

        public UI2VuesDuCatalogueTests() => Application.logMessageReceived += Noter;

        public void Dispose()
        {
            Application.logMessageReceived -= Noter;
            scene.Dispose();
        }

        private void Noter(string texte, string pile, LogType genre)
        {
            if (texte.Contains(UI2Bootstrap.ScreenSetupFailedTag)) pertes.Add(texte);
        }

        // Every screen the catalogue lists installs from its view (a prefab with a root RectTransform and
        // its screen component) and is registered under its name; none is lost. The three lobby entries share
        // one class, each view setting its disposition; the content preparation modal exists only under its flag.
        [Fact]
        public void LeCatalogueInstalleChaqueEcranDepuisSaVue()
        {
            UI2Catalog.Entry[] entrees = UI2Catalog.Current.ValidEntries().ToArray();
            Assert.Equal(62, entrees.Length);

            Assert.True(UI2Bootstrap.Install(scene.Manager));

            Assert.Empty(entrees.Where(e => (e.name != "UI2PreparationContenuModal" || SOLVEDEX.ContentUpdateFlag.Enabled) && !UI2Menus.Has(e.name)).Select(e => e.name));
            Assert.Empty(pertes);
            Assert.Equal(0, UI2Bootstrap.FailedScreenCount);
            Assert.Equal("trios", ((UI2LobbyScreen)UI2Menus.Get("UI2LobbyTriosScreen")).disposition);
        }
    }

    // The title leads to the home: its guest sign-in, against the backend stand-in on 127.0.0.1, replaces the
    // title by the screen its view names next (UI2EcrinScreen).
    [Collection("Environment")]
    public sealed class UI2TitreVersLAccueilTests : BancDuStandIn
    {
        private readonly SceneDesVues scene = new SceneDesVues();

        public override void Dispose()
        {
            scene.Dispose();
            base.Dispose();
        }

        [Fact]
        public void LInviteDuTitreMeneALAccueil()
        {
            Lancer();
            Demarrer();
            Assert.True(UI2Bootstrap.Install(scene.Manager));
            Assert.True(UI2Menus.Open("UI2TitleScreen"));
            PlayerLoopDriver.RunFrame();
            var titre = (UI2TitleScreen)UI2Menus.SommetOuvert();

            titre.lienJouerEnInvite.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            TournerJusqua(() => UI2Menus.SommetOuvert() is UI2EcrinScreen);

            Assert.Contains(backend.Served, r => r.StartsWith("POST /auth/guest ", StringComparison.Ordinal));
            Assert.IsType<UI2EcrinScreen>(UI2Menus.SommetOuvert());
            Assert.False(UI2Menus.IsScreenOpen(titre));
        }
    }
}
