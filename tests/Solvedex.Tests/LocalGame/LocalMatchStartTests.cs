using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using SOLVEDEX;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using Solvedex.Tests.OnlineMatch;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.LocalGame
{
    /// <summary>GameScene as the local start builds it, with the shipped content store, and a local match started from it.</summary>
    [Collection("Environment")]
    public sealed class LocalMatchStartTests : IDisposable
    {
        private readonly PropertyInfo decision = typeof(NetBootstrap).GetProperty(nameof(NetBootstrap.Decision));
        private readonly object savedDecision;
        private readonly ShippedContentStore store;
        private readonly Scene scene;
        private readonly GameManager game;
        private readonly UIManager ui;

        public LocalMatchStartTests()
        {
            savedDecision = decision.GetValue(null);
            store = new ShippedContentStore();
            decision.SetValue(null, NetBootstrap.Decide(new string[0], out ProcessRoleParseResult _, out bool _));
            LocalGameStartup.CreateBootManagers();
            Singleton<DataManager>.Instance.LoadPlatformData();
            Singleton<SettingsManager>.Instance.LoadOptions(options => { });
            scene = SceneManager.LoadScene(LocalGameStartup.GameSceneName, new LoadSceneParameters(LoadSceneMode.Additive));
            LocalGameStartup.FillGameScene(scene);
            game = Singleton<GameManager>.Instance;
            game.Setup();
            ui = Singleton<UIManager>.Instance;
            ui.Init();
        }

        public void Dispose()
        {
            TakeDownGameScene(scene);
            decision.SetValue(null, savedDecision);
            store.Dispose();
        }

        /// <summary>Takes down what FillGameScene and the boot managers made.</summary>
        internal static void TakeDownGameScene(Scene scene)
        {
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                Object.DestroyImmediate(root);
            }
            foreach (Type manager in new[] { typeof(SettingsManager), typeof(DataManager), typeof(AudioManager), typeof(SteamAchievementManager) })
            {
                foreach (Object found in Object.FindObjectsOfType(manager))
                {
                    Object.DestroyImmediate(((Component)found).gameObject);
                }
            }
        }

        /// <summary>
        /// GameScene holds its legacy menus, the cast goes into the lobby, and UIManager.Init opens the
        /// Splash and builds the network menu from Main's button.
        /// </summary>
        [Fact]
        public void TheLocalStartBuildsGameSceneWithItsMenusAndTheSplashOnTop()
        {
            Assert.Equal(31, game.characters.Length);
            Assert.Equal(14, ui.menus.Count);
            Assert.True(ui.HasMenu(UIMenuBase.MenuType.Network));
            Assert.Equal(UIMenuBase.MenuType.Splash, ui.GetCurrentMenu().MenuID);
            Assert.True(ui.GetCurrentMenu().gameObject.activeInHierarchy);
        }

        /// <summary>The network entry that the start puts below Main's Play sits between Play and Options, down and up.</summary>
        [Fact]
        public void TheMainMenusNetworkEntrySitsBetweenPlayAndOptions()
        {
            UIMenuMain main = (UIMenuMain)ui.GetMenu(UIMenuBase.MenuType.Main);
            ui.PushMenu(main);
            GameObject play = main.initialSelection;
            GameObject network = play.transform.parent.Find("BTN_Network").gameObject;
            GameObject options = play.transform.parent.Find("BTN_Options").gameObject;

            Assert.Same(network, Move(play, MoveDirection.Down));
            Assert.Same(options, Move(network, MoveDirection.Down));
            Assert.Same(network, Move(options, MoveDirection.Up));
            Assert.Same(play, Move(network, MoveDirection.Up));
        }

        private GameObject Move(GameObject from, MoveDirection direction)
        {
            ui.eventSystem.SetSelectedGameObject(from);
            ExecuteEvents.Execute(from, new AxisEventData(ui.eventSystem) { moveDir = direction }, ExecuteEvents.moveHandler);
            return ui.eventSystem.currentSelectedGameObject;
        }

        /// <summary>The lobby on top, its first seat's human readied and two bots added.</summary>
        private UIMenuLobby ReadyOneHumanAndTwoBots()
        {
            ui.PushMenu(ui.GetMenu(UIMenuBase.MenuType.Lobby));
            UIMenuLobby lobby = (UIMenuLobby)ui.GetMenu(UIMenuBase.MenuType.Lobby);
            lobby.uiPlayers[0].SetReadyState(UILobbyPlayer.ReadyState.Selecting);
            lobby.uiPlayers[0].SetReadyState(UILobbyPlayer.ReadyState.Ready);
            lobby.UIResponse_AddBot();
            lobby.UIResponse_AddBot();
            return lobby;
        }

        /// <summary>One human readied in the lobby and two bots: StartMatch spawns each with the index of its character in the roster.</summary>
        [Fact]
        public void TheLobbysSeatsReachStartMatchWithTheirCharacterIndex()
        {
            UIMenuLobby lobby = ReadyOneHumanAndTwoBots();

            IEnumerator start = game.StartMatch(false);
            start.MoveNext();

            Assert.Equal(3, game.players.Count);
            Assert.Equal(new[] { PlayerType.Human, PlayerType.Bot, PlayerType.Bot }, game.players.ConvertAll(p => p.playerType).ToArray());
            foreach (Player player in game.players)
            {
                UILobbyPlayer seat = Array.Find(lobby.uiPlayers, s => s.playerID == player.playerID);
                Assert.Equal(Array.IndexOf(game.characters, game.GetCharacterPrefab(seat.character.characterType)), player.characterID);
                Assert.InRange(player.characterID, 0, game.characters.Length - 1);
            }
        }

        /// <summary>Each mode the match settings offer builds its match playlist from the shipped maps.</summary>
        [Fact]
        public void EachModeOfTheMatchSettingsBuildsAPlaylistFromTheShippedMaps()
        {
            ReadyOneHumanAndTwoBots();
            UIMenuMatchSettings settings = (UIMenuMatchSettings)ui.GetMenu(UIMenuBase.MenuType.MatchSettings);
            ui.PushMenu(settings);
            FieldInfo playlist = typeof(LevelManager).GetField("matchPlaylist", BindingFlags.Instance | BindingFlags.NonPublic);

            foreach (Action mode in new Action[] { settings.UIResponse_TeamUp, settings.UIResponse_DeathMatch, settings.UIResponse_GoldenFrisbee, settings.UIResponse_HideAndSeek })
            {
                mode();
                game.StartMatch(false).MoveNext();
                Assert.NotEmpty((System.Collections.Generic.List<LevelAsset>)playlist.GetValue(Singleton<LevelManager>.Instance));
            }
        }

        /// <summary>Going back from Teams while the bots still take their teams: the navigation that their pass turned off is on again.</summary>
        [Fact]
        public void GoingBackFromTeamsWhileTheBotsMoveTurnsNavigationBackOn()
        {
            UIMenuLobby lobby = ReadyOneHumanAndTwoBots();
            UIMenuMatchSettings settings = (UIMenuMatchSettings)ui.GetMenu(UIMenuBase.MenuType.MatchSettings);
            ui.PushMenu(settings);
            settings.UIResponse_TeamUp();
            Assert.Equal(UIMatchSettingModule.MatchSetting.Teams, settings.GetCurrentMatchSettingModuleType());
            PlayerLoopDriver.RunFrame();

            lobby.uiPlayers[0].SetTeam(1);
            Assert.False(ui.eventSystem.sendNavigationEvents);
            typeof(UIMenuMatchSettings).GetMethod("GoToPreviousSetting", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(settings, null);

            Assert.Equal(UIMatchSettingModule.MatchSetting.GameMode, settings.GetCurrentMatchSettingModuleType());
            Assert.True(ui.eventSystem.sendNavigationEvents);
        }

        /// <summary>A map toggle the player selects plays the selection cue, not the refusal sound.</summary>
        [Fact]
        public void AMapToggleThePlayerSelectsPlaysTheSelectionCue()
        {
            UIMapToggle map = new GameObject("MapToggle", typeof(RectTransform)).AddComponent<UIMapToggle>();
            map.transform.SetParent(ui.transform, false);
            GameObject background = new GameObject("Background", typeof(UnityEngine.UI.Image));
            background.transform.SetParent(map.transform, false);
            foreach (string part in new[] { "Selection", "Graphic", "Lock" })
            {
                new GameObject(part, typeof(UnityEngine.UI.Image)).transform.SetParent(background.transform, false);
            }
            map.SetLevelAsset(null);

            Assert.Contains("event:/ui/select", EventsAskedFor(() => ui.eventSystem.SetSelectedGameObject(map.gameObject)));
        }

        /// <summary>The options' controls page opened for the first time shows its key labels.</summary>
        [Fact]
        public void TheOptionsControlsPageOpensTheFirstTime()
        {
            UIMenuOptions options = (UIMenuOptions)ui.GetMenu(UIMenuBase.MenuType.Options);
            ui.PushMenu(options);

            options.UIResponse_GoToOptionsModuleControls();

            Assert.True(options.GetComponentInChildren<UIOptionsModuleControls>().gameObject.activeInHierarchy);
        }

        /// <summary>
        /// The person's keyboard in the network menu that Main's button opens: Join, the address field
        /// edited, its address erased; typed letters are not taken and the empty address is refused with
        /// the menu's hint; then the typed address (its last digit erased) is the one the menu joins.
        /// </summary>
        [Fact]
        public void TheNetworkMenuJoinsTheAddressTypedInItsField()
        {
            UIMenuNetwork menu = (UIMenuNetwork)ui.GetMenu(UIMenuBase.MenuType.Network);
            // The menu's own join request, without the controller that would connect it.
            Object.DestroyImmediate(ui.GetComponent<NetworkMenuRuntimeController>());
            var joined = new System.Collections.Generic.List<string>();
            menu.JoinRequested += joined.Add;
            ui.PushMenu(menu);
            int frame = Time.frameCount;
            Rewired.PlayerKeyboard keyboard = Rewired.PlayerKeyboard.Connect(Rewired.PlayerInputFile.Parse(
                (frame + 5) + "f key DownArrow\n" + (frame + 10) + "f key Enter\n" + (frame + 40) + "f key Enter\n"
                + (frame + 50) + "f key Backspace x 24\n" + (frame + 100) + "f type \"abc\"\n" + (frame + 110) + "f key Enter\n").Keystrokes, "test");
            TextMeshProUGUI hint = Array.Find(menu.GetComponentsInChildren<TextMeshProUGUI>(true), t => t.name == "Hint" && t.transform.parent.name == "Join");
            try
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (Time.frameCount < frame + 120 && clock.Elapsed.TotalSeconds < 10) RunRealTimeFrame();
                Assert.Empty(joined);
                Assert.Equal("Saisissez une adresse IP, avec un port optionnel.", hint.text);
                keyboard.Disconnect();

                frame = Time.frameCount;
                keyboard = Rewired.PlayerKeyboard.Connect(Rewired.PlayerInputFile.Parse(
                    (frame + 5) + "f key Enter\n" + (frame + 30) + "f type \"127.0.0.12\"\n" + (frame + 60) + "f key Backspace\n"
                    + (frame + 70) + "f key Enter\n").Keystrokes, "test");
                while (joined.Count == 0 && clock.Elapsed.TotalSeconds < 20) RunRealTimeFrame();
                Assert.Equal(new[] { "127.0.0.1" }, joined);
            }
            finally
            {
                keyboard.Disconnect();
            }
        }

        /// <summary>A frame at about the player's pace, so the menus' timed steps (a button's click delay) pass.</summary>
        private static void RunRealTimeFrame()
        {
            PlayerLoopDriver.RunFrame();
            System.Threading.Thread.Sleep(15);
        }

        /// <summary>The round start plays Ready then Go: the round is Playing from Go on, and the titles menu then closes itself.</summary>
        [Fact]
        public void TheRoundStartShowsTheTitles()
        {
            Singleton<LevelManager>.Instance.level = new GameObject("Level").AddComponent<Level>();
            SceneManager.MoveGameObjectToScene(Singleton<LevelManager>.Instance.level.gameObject, scene);
            UIMenuRoundTitles titles = (UIMenuRoundTitles)ui.GetMenu(UIMenuBase.MenuType.RoundTitles);

            game.StartRound(false);
            Assert.Same(titles, ui.GetCurrentMenu());
            Assert.True(titles.titlesShowing);
            Assert.Equal(GameManager.GameState.TransitionIn, game.gameState);

            Stopwatch clock = Stopwatch.StartNew();
            while (game.gameState != GameManager.GameState.Playing && clock.Elapsed.TotalSeconds < 5)
            {
                Assert.True(titles.titlesShowing || game.gameState == GameManager.GameState.TransitionIn);
                PlayerLoopDriver.RunFrame();
            }
            Assert.Equal(GameManager.GameState.Playing, game.gameState);
            Assert.False(titles.titlesShowing);
            while (ui.GetCurrentMenu() == titles && clock.Elapsed.TotalSeconds < 5)
            {
                PlayerLoopDriver.RunFrame();
            }
            Assert.NotSame(titles, ui.GetCurrentMenu());
        }

        /// <summary>A kill zoom drops the scenery targets it queued once its delay has passed.</summary>
        [Fact]
        public void AKillZoomDropsTheSceneryTargetsItQueued()
        {
            Camera3D camera = Singleton<Camera3D>.Instance;
            Transform victim = new GameObject("Victim").transform, scenery = new GameObject("Scenery").transform;
            SceneManager.MoveGameObjectToScene(victim.gameObject, scene);
            SceneManager.MoveGameObjectToScene(scenery.gameObject, scene);
            camera.AddCameraTarget(victim, 1f, 0f);
            camera.AddCameraTarget(scenery, 0.5f, 0f);
            camera.currentZoom = camera.maximumZoom;

            camera.ZoomInOnKill(victim);
            Time.captureDeltaTime = 0.05f;
            try
            {
                for (int frame = 0; frame < 20; frame++) PlayerLoopDriver.RunFrame();
            }
            finally { Time.captureDeltaTime = 0f; }

            Assert.Null(camera.GetCameraTarget(scenery));
            Assert.NotNull(camera.GetCameraTarget(victim));
        }

        /// <summary>A Fuego's slice plays its hot sauce sound, not Moka's coffee sound as well.</summary>
        [Fact]
        public void AFuegosSliceDoesNotPlayTheCoffeeSound()
        {
            CharacterFuego fuego = new GameObject("Fuego").AddComponent<CharacterFuego>();
            SceneManager.MoveGameObjectToScene(fuego.gameObject, scene);
            fuego.sliceVectors = new[] { Vector2.right };
            fuego.milkPourPFX = new GameObject("MilkPour");
            fuego.milkPourPFX.transform.SetParent(fuego.transform, false);
            var played = EventsAskedFor(() => fuego.Slice(Vector3.right));

            Assert.Contains("event:/death/sliced_hotsauce", played);
            Assert.DoesNotContain("event:/death/sliced_coffee", played);
        }

        /// <summary>
        /// The events a step asks the audio for. No sound table ships, so a fresh FMOD shim names in a
        /// warning each event it is first asked for; the last word of each log line is kept.
        /// </summary>
        private static System.Collections.Generic.List<string> EventsAskedFor(Action step)
        {
            foreach (FMODShim.FmodShimCore shim in Resources.FindObjectsOfTypeAll<FMODShim.FmodShimCore>())
            {
                Object.DestroyImmediate(shim.gameObject);
            }
            var asked = new System.Collections.Generic.List<string>();
            Application.LogCallback note = (message, stack, type) => asked.Add(message.Substring(message.LastIndexOf(' ') + 1));
            Application.logMessageReceived += note;
            try
            {
                step();
            }
            finally
            {
                Application.logMessageReceived -= note;
            }
            return asked;
        }
    }
}
