using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2CollectionScreenVueTests
    {
        // The locker shows an empty slot for each accessory family the account has nothing in, and the
        // family pressed on the rail titles the screen.
        [Fact]
        public void LeCasierEstVideEtUneFamilleOuverteTitreLEcran()
        {
            using (var vue = new VueDUnEcran<UI2CollectionScreen>("UI2CollectionScreen"))
            {
                Assert.Equal("None", vue.Ecran.emplacementsDuCasier[0].nomDeLObjet.text);

                vue.Ecran.entreesDuRail[1].bouton.GetComponent<Button>().onClick.Invoke();

                Assert.Equal("Glasses", vue.Ecran.titreDuSousEcran.text);
            }
        }
    }
}
