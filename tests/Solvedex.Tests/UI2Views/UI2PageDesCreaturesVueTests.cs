using System;
using System.Linq;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2PageDesCreaturesVueTests : IDisposable
    {
        public void Dispose() => UI2Stubs.ForcerLesCreaturesDeBase(null);

        // The page counts the roster by category, lays its creatures out as cards in the grid and shows
        // the player's creature; a creature chosen becomes the player's and its sheet shows it.
        [Fact]
        public void LaPageCompteLeRosterEtLaCreatureChoisieDevientCelleDuJoueur()
        {
            using (var vue = new VueDUnEcran<UI2PageDesCreatures>(UI2PageDesCreatures.CatalogName,
                () => UI2Stubs.ForcerLesCreaturesDeBase(new[] { "Alpha", "Beta" })))
            {
                Assert.Equal("2", vue.Ecran.comptesDesCategories[0].text);
                Assert.Equal("0", vue.Ecran.comptesDesCategories[3].text);
                Assert.Equal("Alpha", vue.Ecran.ficheNom.text);
                UI2CarteDeCreature[] cartes = vue.Ecran.grille.contenu.GetComponentsInChildren<UI2CarteDeCreature>(true);
                Assert.Equal(new[] { "Alpha", "Beta" }, cartes.Select(c => c.nom.text).OrderBy(n => n));

                vue.Ecran.Choisir("Beta", null);

                Assert.Equal("Beta", UI2Cosmetiques.CreatureDuJoueur);
                Assert.Equal("Beta", vue.Ecran.ficheNom.text);
            }
        }
    }
}
