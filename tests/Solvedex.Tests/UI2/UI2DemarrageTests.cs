using System;
using System.Collections.Generic;
using System.Diagnostics;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2DemarrageTests : IDisposable
    {
        public UI2DemarrageTests()
        {
            UI2Capabilities.ResetForTests();
            UI2Presence.ResetForTests();
        }

        public void Dispose()
        {
            UI2Presence.ResetForTests();
            UI2Capabilities.ResetForTests();
        }

        // The boot's JIT prewarm walks the UI2 types' IL a bounded step at a time until every queue
        // is drained, and compiles what it reached, home opening first.
        [Fact]
        public void LePrechauffageDuJitFinitEnPasBornesSansEchec()
        {
            var montre = Stopwatch.StartNew();
            int pas = 0;
            while (UI2PrechauffageDuJit.Etape() && montre.Elapsed < TimeSpan.FromSeconds(90)) pas++;

            Assert.True(UI2PrechauffageDuJit.Fini);
            Assert.True(pas > 10);
            Assert.InRange(UI2PrechauffageDuJit.MethodesCompilees, 1000, int.MaxValue);
            Assert.Equal(0, UI2PrechauffageDuJit.Echecs);
            Assert.True(UI2PrechauffageDuJit.AccueilFini);
            Assert.InRange(UI2PrechauffageDuJit.MethodesDeLAccueil, 1, UI2PrechauffageDuJit.MethodesCompilees - 1);
            Assert.True(UI2PrechauffageDuJit.AEteAtteinte(typeof(UI2Menus).GetMethod(nameof(UI2Menus.Open))));
            Assert.False(UI2PrechauffageDuJit.Etape());
        }

        // /me/presence beats at once on a change of state, otherwise at the served cadence; a refusal
        // backs off (doubling, or the server's Retry-After) before anything else goes out.
        [Fact]
        public void LaPresenceBatAuChangementEtReculeSurUnRefus()
        {
            Assert.False(UI2Presence.DoitBattreMaintenant(0, UI2Presence.EtatMenu, null));
            UI2Capabilities.SetSource(new Dictionary<string, bool> { { UI2Presence.Capabilite, true } });
            Assert.False(UI2Presence.DoitBattreMaintenant(0, "ailleurs", null));
            Assert.True(UI2Presence.DoitBattreMaintenant(0, UI2Presence.EtatMenu, null));

            UI2Presence.NoterLeBattement(UI2Presence.EtatMenu, "", true, 30f, 0);
            Assert.False(UI2Presence.DoitBattreMaintenant(29, UI2Presence.EtatMenu, ""));
            Assert.True(UI2Presence.DoitBattreMaintenant(30, UI2Presence.EtatMenu, ""));
            Assert.True(UI2Presence.DoitBattreMaintenant(1, UI2Presence.EtatSalon, ""));

            UI2Presence.NoterUnRefus(10, 0);
            UI2Presence.NoterUnRefus(10, 0);
            Assert.Equal(4f, UI2Presence.ReculCourant);
            Assert.False(UI2Presence.DoitBattreMaintenant(13.9, UI2Presence.EtatSalon, ""));
            Assert.True(UI2Presence.DoitBattreMaintenant(14, UI2Presence.EtatSalon, ""));
            UI2Presence.NoterUnRefus(20, 300);
            Assert.False(UI2Presence.DoitBattreMaintenant(319, UI2Presence.EtatEnPartie, ""));
        }

        // The matchmaking bench signs in with credentials from the environment: a player build stays
        // inert even when it is armed, and its refusal never logs the credentials.
        [Fact]
        public void LeBancDAppariementResteInerteHorsBuildDeDeveloppement()
        {
            string[] noms = { UI2MatchmadeBench.ArmementEnvironmentVariable, UI2MatchmadeBench.IdentifiantEnvironmentVariable, UI2MatchmadeBench.MotDePasseEnvironmentVariable };
            string[] avant = Array.ConvertAll(noms, Environment.GetEnvironmentVariable);
            var journal = new List<string>();
            Application.LogCallback ecoute = (texte, pile, genre) => journal.Add(texte);
            var hote = new GameObject("UI2BootstrapHost");
            Application.logMessageReceived += ecoute;
            try
            {
                Environment.SetEnvironmentVariable(noms[0], "1");
                Environment.SetEnvironmentVariable(noms[1], "banc@exemple.invalid");
                Environment.SetEnvironmentVariable(noms[2], "secret-du-banc");

                Assert.Null(UI2MatchmadeBench.Installer(hote));
                Assert.Null(hote.GetComponent<UI2MatchmadeBench>());
                Assert.Contains(journal, l => l.Contains("UI2_MATCHMADE_BENCH_REFUSE"));
                Assert.DoesNotContain(journal, l => l.Contains("secret-du-banc") || l.Contains("banc@exemple.invalid"));
                Assert.True(UI2MatchmadeBench.DoitSArmer("1", "banc", "secret", true));
            }
            finally
            {
                Application.logMessageReceived -= ecoute;
                UnityEngine.Object.DestroyImmediate(hote);
                for (int i = 0; i < noms.Length; i++) Environment.SetEnvironmentVariable(noms[i], avant[i]);
            }
        }

        // The boot veil covers the switch from the boot camera in opaque black without taking input,
        // then lifts on real time from 1 down to 0 and goes away.
        [Fact]
        public void LeVoileDeBootSeLeveEnFonduPuisSeRetire()
        {
            UI2VoileDeBoot.ResetForTests();
            UI2VoileDeBoot.DureeDeLaLevee = 0.5f;
            try
            {
                GameObject porteur = UI2VoileDeBoot.Poser();
                Assert.Equal(1f, UI2VoileDeBoot.Alpha);
                Assert.False(porteur.GetComponent<CanvasGroup>().blocksRaycasts);
                Assert.Same(porteur, UI2VoileDeBoot.Poser());

                // A frame just ran, as in the splash: the fade counts real frame time from here.
                PlayerLoopDriver.RunFrame();
                var alphas = new List<float>();
                var levee = UI2VoileDeBoot.Lever();
                var montre = Stopwatch.StartNew();
                while (levee.MoveNext() && montre.Elapsed < TimeSpan.FromSeconds(5))
                {
                    alphas.Add(UI2VoileDeBoot.Alpha);
                    System.Threading.Thread.Sleep(10);
                    PlayerLoopDriver.RunFrame();
                }
                Assert.False(UI2VoileDeBoot.EstPose);
                Assert.Equal(1f, alphas[0]);
                Assert.True(alphas.Count >= 3);
                for (int i = 1; i < alphas.Count; i++) Assert.True(alphas[i] <= alphas[i - 1]);
                Assert.True(alphas[alphas.Count - 1] < 1f);
                Assert.Equal(0f, UI2VoileDeBoot.AlphaAuTemps(0f, float.NaN));
            }
            finally
            {
                UI2VoileDeBoot.ResetForTests();
            }
        }
    }
}
