using System;
using System.IO;
using Refonte.Hermes;
using SOLVEDEX;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Hermes
{
    [Collection("Environment")]
    public class ReleaseShellPoseTests
    {
        /// <summary>
        /// A closed screen's stage poses the shipped release's shell: instantiated under an inactive
        /// box, the shell's InitCharacter still finds its Animator.
        /// </summary>
        [Fact]
        public void TheReleaseShellInitsUnderAClosedScreen()
        {
            string temp = Path.Combine(Path.GetTempPath(), "solvedex-shell-" + Guid.NewGuid().ToString("N"));
            string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
            string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
            var ferme = new GameObject("EcranFerme");
            try
            {
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore"));
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", temp);
                Solvedex.Tests.OnlineMatch.HostServerTests.ResetContent(true);
                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));

                Character shell = HermesCastShells.LoadShellFromAddress("Refonte/HermesCastRoster/HermesCast_0001");
                Assert.NotNull(shell);
                ferme.SetActive(false);
                Character corps = UnityEngine.Object.Instantiate(shell, ferme.transform, false);
                corps.InitCharacter(Character.CharacterMode.UI);
                Assert.NotNull(corps.anim);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(ferme);
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
                Solvedex.Tests.OnlineMatch.HostServerTests.ResetContent(false);
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }

        /// <summary>The stage poses another creature than Violo on its own shell from the release.</summary>
        [Fact]
        public void TheStagePosesAnotherCreatureOnItsOwnReleaseShell()
        {
            string temp = Path.Combine(Path.GetTempPath(), "solvedex-shell-" + Guid.NewGuid().ToString("N"));
            string savedStore = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
            string savedData = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");
            var scene = new GameObject("Vitrine", typeof(RectTransform));
            try
            {
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore"));
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", temp);
                Solvedex.Tests.OnlineMatch.HostServerTests.ResetContent(true);
                UI2CreatureCatalog.ResetForTests();
                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));

                UI2CreatureStage stage = scene.AddComponent<UI2CreatureStage>();
                Assert.True(stage.Poser("Noyo", UI2TailleCreature.Vedette));
                Assert.Equal(CharacterType.Noyo, stage.ModelePose.characterType);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(scene);
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, savedStore);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", savedData);
                Solvedex.Tests.OnlineMatch.HostServerTests.ResetContent(false);
                UI2CreatureCatalog.ResetForTests();
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
            }
        }
    }
}
