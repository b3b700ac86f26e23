using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.Gameplay
{
    [Collection("Environment")]
    public sealed class SavedSettingsTests : IDisposable
    {
        private const string Variable = "SOLVEDEX_PLAYER_DATA";
        private readonly string before = Environment.GetEnvironmentVariable(Variable);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "t4-saves-" + Guid.NewGuid().ToString("N"));
        private readonly DataManager data;
        private readonly SettingsManager settings;
        private readonly AudioManager audio;

        public SavedSettingsTests()
        {
            Environment.SetEnvironmentVariable(Variable, folder);
            // Startup's order: the managers of the Boot scene, then the platform's save files.
            settings = new GameObject("SettingsManager").AddComponent<SettingsManager>();
            data = new GameObject("DataManager").AddComponent<DataManager>();
            audio = new GameObject("AudioManager").AddComponent<AudioManager>();
            data.LoadPlatformData();
        }

        public void Dispose()
        {
            Object.DestroyImmediate(settings.gameObject);
            Object.DestroyImmediate(data.gameObject);
            Object.DestroyImmediate(audio.gameObject);
            Environment.SetEnvironmentVariable(Variable, before);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SavedOptionsComeBackNormalised()
        {
            settings.GameOptions.mouseAimSensitivity = 3f;
            settings.GameOptions.secondKeyboardAllowed = true;
            settings.GameOptions.graphicsFullscreen = FullScreenMode.ExclusiveFullScreen;
            bool saved = false;
            settings.SaveOptions(ok => saved = ok);
            Assert.True(saved);
            Assert.True(File.Exists(Path.Combine(folder, "options.json")));

            settings.RestoreDefaultOptions();
            GameOptions loaded = null;
            settings.LoadOptions(options => loaded = options);

            Assert.Same(settings.GameOptions, loaded);
            Assert.Equal(3f, loaded.mouseAimSensitivity);
            Assert.False(loaded.secondKeyboardAllowed);
            Assert.Equal(FullScreenMode.FullScreenWindow, loaded.graphicsFullscreen);
        }

        [Fact]
        public void MatchRulesAndUnlocksComeBackFromDisk()
        {
            // Without a file the rules are a fresh table, which is the one that gets saved.
            MatchSettings none = new MatchSettings();
            settings.LoadModifiedMatchSettings(loaded => none = loaded);
            Assert.Null(none);
            settings.MatchSettings.matchLength = MatchLength.Long;
            settings.SaveModifiedMatchSettings(null);
            settings.UnlockedItems.totalMatchesPlayed = 7;
            settings.SaveUnlockedItems(null);

            settings.MatchSettings = new MatchSettings();
            settings.UnlockedItems = new UnlockedItems();
            settings.LoadModifiedMatchSettings(null);
            settings.LoadUnlockedItems(null);

            Assert.Equal(MatchLength.Long, settings.MatchSettings.matchLength);
            Assert.True(settings.IsLocallySaveableMatchSettings(settings.MatchSettings));
            Assert.Equal(7, settings.UnlockedItems.totalMatchesPlayed);
        }
    }
}
