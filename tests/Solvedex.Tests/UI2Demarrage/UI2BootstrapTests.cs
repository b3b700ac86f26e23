using SOLVEDEX.UI2;
using Xunit;
using Patience = SOLVEDEX.UI2.UI2Bootstrap.Patience;
using Issue = SOLVEDEX.UI2.UI2Bootstrap.IssueDeLaPanne;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2BootstrapTests
    {
        // A release player enters the title whatever legacy flag it is given; the capture harness
        // asks for no entry; a failed install then kills the harness, shows the fallback card or
        // gives the menus back to the Legacy.
        [Theory]
        [InlineData(new[] { "Solvedex", "-solvedex-legacy" }, false, null, UI2Bootstrap.DefaultEntryScreenName, Issue.EcranDeSecours)]
        [InlineData(new[] { "Solvedex" }, true, null, "", Issue.EchecDuHarnais)]
        [InlineData(new[] { "Solvedex" }, false, "  UI2EcrinScreen ", "UI2EcrinScreen", Issue.EcranDeSecours)]
        [InlineData(new[] { "Solvedex" }, false, "   ", "", Issue.RendreLaMainAuLegacy)]
        public void LEntreeDuDemarrageEtLIssueDUnePanne(string[] arguments, bool capture, string variable, string entree, Issue issue)
        {
            string resolue = UI2Bootstrap.ResolveBootEntryScreenNameFrom(arguments, capture, variable);
            Assert.Equal(entree, resolue);
            Assert.Equal(issue, UI2Bootstrap.IssueDUnePanne(capture, resolue));
        }

        // Waiting turns slow, then lost, only when both clocks pass; frames held by content never count.
        [Theory]
        [InlineData(25f, 1500, false, Patience.Lente)]
        [InlineData(250f, 5000, false, Patience.Lente)]
        [InlineData(250f, 900, false, Patience.Nominale)]
        [InlineData(200f, 12000, false, Patience.Perdue)]
        [InlineData(500f, 50000, true, Patience.Nominale)]
        public void LaPatienceSeJugeSurLesDeuxHorloges(float secondes, int images, bool retenu, Patience attendue)
        {
            Assert.Equal(attendue, UI2Bootstrap.JugerLaPatienceDuBoot(secondes, images, retenu));
        }
    }
}
