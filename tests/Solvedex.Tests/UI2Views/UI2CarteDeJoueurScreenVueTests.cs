using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2CarteDeJoueurScreenVueTests
    {
        // The card opens on its own title; the slot pressed in its locker titles the screen with
        // its family, and without a session its rewards say so.
        [Fact]
        public void UneFamilleDeLaCarteTitreLEcranEtDitLAbsenceDeSession()
        {
            using (var vue = new VueDUnEcran<UI2CarteDeJoueurScreen>("UI2CarteDeJoueurScreen"))
            {
                Assert.Equal("My card", vue.Ecran.titreDuSousEcran.text);

                vue.Ecran.emplacementsDuCasier[1].bouton.GetComponent<Button>().onClick.Invoke();

                Assert.Equal("Frames", vue.Ecran.titreDuSousEcran.text);
                Assert.Equal("Not logged in", vue.Ecran.etatRecompensesTitre.text);
            }
        }
    }
}
