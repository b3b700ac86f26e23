using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2PageDuProfilVueTests
    {
        // The profile shows the account's free-for-all counts (none yet) and the tab pressed opens
        // and takes the upper-case word.
        [Fact]
        public void LeProfilMontreSesComptesEtLOngletChoisi()
        {
            using (var vue = new VueDUnEcran<UI2PageDuProfil>("UI2PageDuProfil"))
            {
                Assert.Equal("0", vue.Ecran.nombresFfa[0].text);
                Assert.Equal("Matches", vue.Ecran.libellesFfa[0].text);
                Assert.Equal("PROFILE", vue.Ecran.motsDesOnglets[0].text);

                vue.Ecran.onglets[1].GetComponent<Button>().onClick.Invoke();

                Assert.Equal(UI2PageDuProfil.Onglet.Succes, vue.Ecran.OngletActif);
                Assert.Equal("ACHIEVEMENTS", vue.Ecran.motsDesOnglets[1].text);
                Assert.Equal("Profile", vue.Ecran.motsDesOnglets[0].text);
            }
        }
    }
}
