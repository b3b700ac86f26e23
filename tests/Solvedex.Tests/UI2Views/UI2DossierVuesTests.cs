using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2DossierVuesTests : System.IDisposable
    {
        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose()
        {
            banc.Dispose();
            UI2Creation.ResetForTests();
        }

        private static UI2Creation.Dossier Dossier(string nom) => new UI2Creation.Dossier
        {
            instantane = new UI2CreationContrat.Instantane { servi = true, creationId = "cre_0123456789abcdef0123456789abcdef" },
            nomPrive = nom,
        };

        // Renaming a creation starts from its current name, and Cancel closes without renaming.
        [Fact]
        public void LeRenommagePartDuNomActuel()
        {
            var ecran = banc.Installer<UI2RenommerCreationModal>(UI2RenommerCreationModal.CatalogName);
            var dossier = Dossier("Bob");

            Assert.True(UI2RenommerCreationModal.Montrer(dossier));
            banc.Tourner();
            Assert.Equal("Bob", ecran.nomActuel.text);
            Assert.Equal("Bob", ecran.champ.text);

            ecran.boutonAnnuler.GetComponent<Button>().onClick.Invoke();
            banc.Tourner(() => !ecran.IsOpen);
            Assert.False(ecran.IsOpen);
            Assert.Equal("Bob", dossier.nomPrive);
            Assert.Empty(banc.Erreurs);
        }

        // Publishing and the failure notice each open on their creation and close on their own button.
        [Fact]
        public void LaPublicationEtLaPanneSOuvrentEtSeFerment()
        {
            var publication = banc.Installer<UI2PublicationModal>(UI2PublicationModal.CatalogName);
            var panne = banc.Installer<UI2PanneDeCreationModal>(UI2PanneDeCreationModal.CatalogName);

            Assert.True(UI2PublicationModal.Montrer(Dossier("Bob"), true));
            banc.Tourner();
            Assert.True(publication.IsOpen);
            publication.boutonAnnuler.GetComponent<Button>().onClick.Invoke();
            banc.Tourner(() => !publication.IsOpen);
            Assert.False(publication.IsOpen);

            Assert.True(UI2PanneDeCreationModal.Montrer(Dossier("Bob")));
            banc.Tourner();
            Assert.True(panne.IsOpen);
            panne.boutonFermer.GetComponent<Button>().onClick.Invoke();
            banc.Tourner(() => !panne.IsOpen);
            Assert.False(panne.IsOpen);
            Assert.Empty(banc.Erreurs);
        }

        // The workshop preview with nothing in progress says so, and its button opens the workshop.
        [Fact]
        public void LApercuMeneALAtelier()
        {
            var apercu = banc.Installer<UI2ApercuAtelierScreen>(UI2ApercuAtelierScreen.CatalogName);
            var atelier = banc.Installer<UI2AtelierScreen>(UI2AtelierScreen.CatalogName);

            Assert.True(UI2ApercuAtelierScreen.Ouvrir(UI2AtelierPresentation.Origine.Accueil));
            banc.Tourner();
            Assert.True(apercu.IsOpen);
            Assert.True(apercu.vide.gameObject.activeSelf);

            apercu.ouvrirLAtelier.GetComponent<Button>().onClick.Invoke();
            banc.Tourner(() => atelier.IsOpen);
            Assert.True(atelier.IsOpen);
            Assert.Empty(banc.Erreurs);
        }
    }
}
