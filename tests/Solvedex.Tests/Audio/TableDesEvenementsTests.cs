using System;
using System.IO;
using FMODShim;
using SOLVEDEX;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Audio
{
    [Collection("Environment")]
    public sealed class TableDesEvenementsTests
    {
        private const string Table = @"{
  ""events"": {
    ""event:/sfx/boomerang_throw"": { ""clips"": [""Throw.WAV""], ""bus"": ""SFX/Diegetic"" },
    ""event:/sfx/muet"": null,
    ""event:/sfx/casse"": { ""clips"": ""pas-une-liste"" },
    ""event:/music/theme"": { ""clips"": [""theme.ogg""], ""layers"": 5 },
    ""event:/fin"": { ""clips"": [""fin""] },
    ""event:/trop-loin"": { ""clips"": [""loin""] }
  },
  ""aliases"": {
    ""event:/sfx/lancer"": ""event:/sfx/boomerang_throw"",
    ""a1"": ""a2"", ""a2"": ""a3"", ""a3"": ""a4"", ""a4"": ""event:/fin"",
    ""b0"": ""b1"", ""b1"": ""b2"", ""b2"": ""b3"", ""b3"": ""b4"", ""b4"": ""event:/trop-loin""
  }
}";

        [Theory]
        [InlineData("event:/sfx/boomerang_throw", "Throw")]
        [InlineData("EVENT:/SFX/LANCER", "Throw")]
        [InlineData("event:/sfx/frisbee_throw", "Throw")]
        [InlineData("event:/sfx/muet", null)]
        [InlineData("event:/sfx/casse", null)]
        [InlineData("event:/music/theme", "theme")]
        [InlineData("a1", "fin")]
        [InlineData("b0", null)]
        public void LaTableResoutAliasEtRepliFrisbeeEtEcarteLesFautes(string chemin, string clip)
        {
            string dossier = Path.Combine(Path.GetTempPath(), "solvedex-fmod-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "fmod_event_map.json"), Table);
            string avant = Environment.GetEnvironmentVariable("SOLVEDEX_RESOURCES");
            Environment.SetEnvironmentVariable("SOLVEDEX_RESOURCES", dossier);
            ContentUpdateFlag.ForceForTests(false);
            try
            {
                var registre = new ShimEventRegistry();
                registre.Load();
                UnityEngine.Object.DestroyImmediate(Resources.Load<TextAsset>("fmod_event_map"));

                ShimEventDef def = registre.Resolve(chemin);

                Assert.Equal(clip, def?.clips[0]);
                if (chemin == "event:/music/theme") Assert.Null(def.layers);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_RESOURCES", avant);
                ContentUpdateFlag.ResetForTests();
                Directory.Delete(dossier, true);
            }
        }
    }
}
