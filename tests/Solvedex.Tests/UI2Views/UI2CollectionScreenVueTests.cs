using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2CollectionScreenVueTests
    {
        // The locker shows an empty slot for each accessory family the account has nothing in, and
        // opening a family titles the screen with it.
        [Fact]
        public void LeCasierEstVideEtUneFamilleOuverteTitreLEcran()
        {
            using (var vue = new VueDUnEcran<UI2CollectionScreen>("UI2CollectionScreen"))
            {
                Assert.Equal("None", vue.Ecran.emplacementsDuCasier[0].nomDeLObjet.text);

                vue.Ecran.OuvrirLaFamille(1, false);

                Assert.Equal("Glasses", vue.Ecran.titreDuSousEcran.text);
            }
        }
    }
}
