using System.Linq;
using SOLVEDEX.UI2;
using Solvedex.Tests.Backend;
using Solvedex.Tests.OnlineMatch;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>The creatures page with a guest signed in to the backend stand-in and the shipped cast mounted.</summary>
    [Collection("Environment")]
    public sealed class UI2PageDesCreaturesEnLigneTests : BancDuStandIn
    {
        // The page lists the cast; the creature chosen there is put to the backend, which keeps it for
        // the account, and the page takes the backend's answer as the player's creature.
        [Fact]
        public void LaCreatureChoisieEstGardeeParLeBackendDuCompte()
        {
            using (new ShippedContentStore())
            using (var banc = new BancDesVues())
            {
                Lancer();
                DemarrerEnInvite();
                var page = banc.Installer<UI2PageDesCreatures>(UI2PageDesCreatures.CatalogName);
                Assert.True(UI2Menus.Open(UI2PageDesCreatures.CatalogName));
                banc.Tourner();
                string avant = UI2Cosmetiques.CreatureDuJoueur;
                string autre = UI2Stubs.CreaturesDeBase.First(c => c != avant);
                Assert.Equal(UI2Stubs.CreaturesDeBase.Count.ToString(), page.comptesDesCategories[0].text);

                page.Choisir(autre, null);
                banc.Tourner(() => UI2Cosmetiques.CreatureDuJoueur == autre);

                Assert.Equal(autre, UI2Cosmetiques.CreatureDuJoueur);
                Assert.Equal(UI2CreatureCatalog.IdentifiantStable(autre), backend.Accounts.Values.Single().SelectedCreature);
                Assert.Equal(autre, page.ficheNom.text);
                Assert.Empty(banc.Erreurs);
            }
        }
    }
}
