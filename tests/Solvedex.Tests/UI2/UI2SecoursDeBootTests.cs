using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2SecoursDeBootTests : System.IDisposable
    {
        public UI2SecoursDeBootTests() => UI2SecoursDeBoot.ReinitialiserPourLesBancs();

        public void Dispose() => UI2SecoursDeBoot.ReinitialiserPourLesBancs();

        // The boot fallback card builds itself in code; Retry calls the latest callback the boot gave,
        // a second Montrer reuses the card, and only Retirer takes it away.
        [Fact]
        public void LaCarteDeSecoursRelanceLeBootParSonDernierRappel()
        {
            int premier = 0, second = 0;
            UI2SecoursDeBoot carte = UI2SecoursDeBoot.Montrer("menu-absent", () => premier++);
            Assert.NotNull(carte);
            Assert.False(UI2SecoursDeBoot.MontageImpossible);
            Assert.Same(carte, UI2SecoursDeBoot.Montrer("menu-absent-encore", () => second++));

            carte.BoutonReessayer.onClick.Invoke();
            Assert.Equal(0, premier);
            Assert.Equal(1, second);
            Assert.Equal("menu-absent-encore", carte.Cause);
            Assert.True(UI2SecoursDeBoot.EstPose);

            UI2SecoursDeBoot.Retirer("reessayer");
            Assert.False(UI2SecoursDeBoot.EstPose);
            Assert.NotSame(carte, UI2SecoursDeBoot.Montrer("menu-absent", null));
        }
    }
}
