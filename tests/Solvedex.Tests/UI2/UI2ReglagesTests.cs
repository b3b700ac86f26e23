using System;
using System.IO;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2ReglagesTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t8-reglages-" + Guid.NewGuid().ToString("N"));
        private readonly string donneesAvant = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
        private readonly GameObject hote = new GameObject("Managers");
        private readonly SettingsManager reglages;

        public UI2ReglagesTests()
        {
            Directory.CreateDirectory(dossier);
            Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", dossier);
            UI2Reglages.ResetForTests();
            hote.AddComponent<DataManager>().LoadPlatformData();
            hote.AddComponent<AudioManager>();
            reglages = hote.AddComponent<SettingsManager>();
            // As Startup does: the managers are found in the scene, then the options are loaded.
            Singleton<SettingsManager>.Instance.LoadOptions(null);
        }

        public void Dispose()
        {
            UI2Reglages.ResetForTests();
            UnityEngine.Object.DestroyImmediate(hote);
            Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", donneesAvant);
            Directory.Delete(dossier, true);
        }

        private string Fichier() => File.ReadAllText(Path.Combine(dossier, "options.json"));

        // The settings screen stages its changes until Apply, which writes them into the game's
        // GameOptions and saves options.json; live keys (volumes) write at once and save after a calm.
        [Fact]
        public void LesReglagesSAppliquentAuJeuEtSeSauvent()
        {
            Assert.True(reglages.GameOptions.showButtonHints);
            Assert.True(UI2Reglages.Poser("showButtonHints", 0));
            Assert.Equal(0, UI2Reglages.Valeur("showButtonHints"));
            Assert.True(reglages.GameOptions.showButtonHints);
            Assert.False(UI2Reglages.Poser("graphicsFullscreen", UI2Reglages.ModesDeFenetre.Length));

            Assert.True(UI2Reglages.Appliquer(out string raison));
            Assert.Equal(string.Empty, raison);
            Assert.False(reglages.GameOptions.showButtonHints);
            Assert.Contains("\"showButtonHints\": false", Fichier());

            Assert.True(UI2Reglages.Poser("musicVolume", 3));
            Assert.Equal(3, reglages.GameOptions.musicVolume);
            Assert.True(UI2Reglages.SauvegardeEnDirectEnAttente);
            Assert.DoesNotContain("\"musicVolume\": 3", Fichier());
            UI2Reglages.SauverLesReglagesEnDirect();
            Assert.False(UI2Reglages.SauvegardeEnDirectEnAttente);
            Assert.Contains("\"musicVolume\": 3", Fichier());
        }
    }
}
