using System;
using System.IO;
using System.Linq;
using SOLVEDEX;
using SOLVEDEX.UI2;
using Solvedex.Tests.Backend;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>The creatures page with a guest signed in to the backend stand-in and the shipped cast mounted.</summary>
    [Collection("Environment")]
    public sealed class UI2PageDesCreaturesEnLigneTests : BancDuStandIn
    {
        private readonly string donnees = Path.Combine(Path.GetTempPath(), "t17-creatures-" + Guid.NewGuid().ToString("N"));
        private readonly string magasinAvant = Environment.GetEnvironmentVariable(ContentStore.EnvironmentVariable);
        private readonly string donneesAvant = Environment.GetEnvironmentVariable("SOLVEDEX_PLAYER_DATA");

        // The page lists the cast; the creature chosen there is put to the backend, which keeps it for
        // the account, and the page takes the backend's answer as the player's creature.
        [Fact]
        public void LaCreatureChoisieEstGardeeParLeBackendDuCompte()
        {
            var banc = new BancDesVues();
            try
            {
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, Path.Combine(AppContext.BaseDirectory, "003_SOLVEDEX", "ContentStore"));
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", donnees);
                Solvedex.Tests.OnlineMatch.HostServerTests.ResetContent(true);
                UI2CreatureCatalog.ResetForTests();
                Assert.True(ContentUpdateServeur.MonterAvantLeTransport(true));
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
            finally
            {
                banc.Dispose();
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, magasinAvant);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", donneesAvant);
                Solvedex.Tests.OnlineMatch.HostServerTests.ResetContent(false);
                UI2CreatureCatalog.ResetForTests();
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                if (Directory.Exists(donnees)) Directory.Delete(donnees, true);
            }
        }
    }
}
