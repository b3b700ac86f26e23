using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.Gameplay
{
    [Collection("Environment")]
    public sealed class LevelPlaylistTests : IDisposable
    {
        private readonly List<GameObject> managers = new List<GameObject>();
        private readonly List<string> scenes = new List<string>();
        private readonly SettingsManager settings;
        private readonly GameManager game;
        private readonly LevelManager levels;

        public LevelPlaylistTests()
        {
            settings = Add<SettingsManager>();
            game = Add<GameManager>();
            levels = Add<LevelManager>();
        }

        private T Add<T>() where T : MonoBehaviour
        {
            GameObject go = new GameObject(typeof(T).Name);
            managers.Add(go);
            return go.AddComponent<T>();
        }

        public void Dispose()
        {
            managers.ForEach(Object.DestroyImmediate);
            scenes.ForEach(s => SceneManager.BuildScenes.Remove(s));
        }

        private LevelAsset Level(string name, LevelAsset.Complexity complexity, int minPlayers = 0,
            DownloadableContentID dlc = DownloadableContentID.None, SettingsManager.MatchType mode = SettingsManager.MatchType.DeathMatch)
        {
            string scene = "T4" + name;
            SceneManager.BuildScenes.Add(scene);
            scenes.Add(scene);
            LevelAsset level = ScriptableObject.CreateInstance<LevelAsset>();
            level.name = name;
            level.path = "Assets/Scenes/" + scene + ".unity";
            level.complexity = complexity;
            level.minPlayers = minPlayers;
            level.requiredDLC = dlc;
            level.supportedMatchTypes.Add(mode);
            return level;
        }

        private List<LevelAsset> Playlist()
            => (List<LevelAsset>)typeof(LevelManager).GetField("matchPlaylist", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(levels);

        [Fact]
        public void AFirstMatchOpensWithTheTutorialThenSimpleLevelsAndKeepsOnlyPlayableOnes()
        {
            LevelAsset tutorial = Level("Tutorial", LevelAsset.Complexity.Tutorial);
            LevelAsset simpleA = Level("SimpleA", LevelAsset.Complexity.Simple);
            LevelAsset simpleB = Level("SimpleB", LevelAsset.Complexity.Simple);
            LevelAsset complex = Level("Complex", LevelAsset.Complexity.Advanced);
            levels.levelAssets.AddRange(new[]
            {
                complex, simpleA, tutorial, simpleB,
                Level("Dlc", LevelAsset.Complexity.Simple, dlc: DownloadableContentID.FreshFlavorsPack),
                Level("Crowd", LevelAsset.Complexity.Simple, minPlayers: 5),
                Level("GoldenOnly", LevelAsset.Complexity.Simple, mode: SettingsManager.MatchType.GoldenDisc),
                Level("NoScene", LevelAsset.Complexity.Simple),
            });
            SceneManager.BuildScenes.Remove("T4NoScene");
            game.players.Add(new GameObject("P1").AddComponent<Player>());
            game.players.Add(new GameObject("P2").AddComponent<Player>());
            game.players.ForEach(p => managers.Add(p.gameObject));

            levels.BuildMatchPlaylist();
            List<LevelAsset> playlist = Playlist();
            Assert.Equal(4, playlist.Count);
            Assert.Same(tutorial, playlist[0]);
            Assert.Equal(new[] { simpleA, simpleB }.OrderBy(l => l.name), playlist.Skip(1).Take(2).OrderBy(l => l.name));
            Assert.Same(complex, playlist[3]);

            levels.BuildMatchPlaylist(rematch: true);
            Assert.DoesNotContain(tutorial, Playlist());
            Assert.Equal(3, Playlist().Count);
        }
    }
}
