using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2CarteDeJoueurScreenVueTests
    {
        // The card opens on its own title; a family opened from it titles the screen, and without a
        // session its rewards say so.
        [Fact]
        public void UneFamilleDeLaCarteTitreLEcranEtDitLAbsenceDeSession()
        {
            using (var vue = new VueDUnEcran<UI2CarteDeJoueurScreen>("UI2CarteDeJoueurScreen"))
            {
                Assert.Equal("My card", vue.Ecran.titreDuSousEcran.text);

                vue.Ecran.OuvrirLaFamille(1, false);

                Assert.Equal("Frames", vue.Ecran.titreDuSousEcran.text);
                Assert.Equal("Not logged in", vue.Ecran.etatRecompensesTitre.text);
            }
        }
    }
}
