using System;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2PageDesCreaturesVueTests : IDisposable
    {
        public UI2PageDesCreaturesVueTests() => UI2Stubs.ForcerLesCreaturesDeBase(new[] { "Alpha", "Beta" });

        public void Dispose() => UI2Stubs.ForcerLesCreaturesDeBase(null);

        // The page counts the roster by category and shows the player's creature; a creature chosen
        // becomes the player's and its sheet shows it.
        [Fact]
        public void LaPageCompteLeRosterEtLaCreatureChoisieDevientCelleDuJoueur()
        {
            using (var vue = new VueDUnEcran<UI2PageDesCreatures>(UI2PageDesCreatures.CatalogName))
            {
                Assert.Equal("2", vue.Ecran.comptesDesCategories[0].text);
                Assert.Equal("0", vue.Ecran.comptesDesCategories[3].text);
                Assert.Equal("Alpha", vue.Ecran.ficheNom.text);

                vue.Ecran.Choisir("Beta", null);

                Assert.Equal("Beta", UI2Cosmetiques.CreatureDuJoueur);
                Assert.Equal("Beta", vue.Ecran.ficheNom.text);
            }
        }
    }
}
