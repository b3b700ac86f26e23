using System;
using System.IO;
using Refonte.Hermes;
using SOLVEDEX;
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
    }
}
