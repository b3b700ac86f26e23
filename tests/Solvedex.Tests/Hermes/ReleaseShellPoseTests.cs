using Refonte.Hermes;
using Solvedex.Tests.OnlineMatch;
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
            using (new ShippedContentStore())
            {
                var ferme = new GameObject("EcranFerme");
                try
                {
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
                }
            }
        }

        /// <summary>The stage poses another creature than Violo on its own shell from the release.</summary>
        [Fact]
        public void TheStagePosesAnotherCreatureOnItsOwnReleaseShell()
        {
            using (new ShippedContentStore())
            {
                var scene = new GameObject("Vitrine", typeof(RectTransform));
                try
                {
                    UI2CreatureStage stage = scene.AddComponent<UI2CreatureStage>();
                    Assert.True(stage.Poser("Noyo", UI2TailleCreature.Vedette));
                    Assert.Equal(CharacterType.Noyo, stage.ModelePose.characterType);
                }
                finally
                {
                    UnityEngine.Object.DestroyImmediate(scene);
                }
            }
        }
    }
}
