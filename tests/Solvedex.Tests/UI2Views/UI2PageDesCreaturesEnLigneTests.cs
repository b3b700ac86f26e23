using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
                OublierLeContenu();
                ContentUpdateFlag.ForceForTests(true);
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
                Arreter();
                UI2Stubs.ResetForTests();
                UI2EtatsDeDomaine.ResetForTests();
                UI2Capabilities.ResetForTests();
                UI2CompteAppareil.DeclareBackendSession(null, false, null);
                Environment.SetEnvironmentVariable(ContentStore.EnvironmentVariable, magasinAvant);
                Environment.SetEnvironmentVariable("SOLVEDEX_PLAYER_DATA", donneesAvant);
                OublierLeContenu();
                UnityEngine.AddressableAssets.Addressables.ClearResourceLocators();
                if (Directory.Exists(donnees)) Directory.Delete(donnees, true);
            }
        }

        /// <summary>The content state and the store's base are per process: the test starts them again.</summary>
        private static void OublierLeContenu()
        {
            ContentUpdateFlag.ResetForTests();
            ContentUpdateServeur.ResetForTests();
            ContentUpdateService.ReinitialiserLEtat();
            SolvedexRegistreDeContenu.ResetForTests();
            UI2CreatureCatalog.ResetForTests();
            foreach (string nom in new[] { "s_base", "s_root", "s_rootRelease" })
            {
                typeof(ContentStore).GetField(nom, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            typeof(ContentStore).GetField("s_rootResolved", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }
}
