using System.Collections.Generic;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2CreationVuesTests : System.IDisposable
    {
        private const string Compte = "solvedex_000000000000000000000000018";
        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose()
        {
            banc.Dispose();
            UI2Creation.ResetForTests();
            UI2Galerie.ResetForTests();
            UI2Capabilities.ResetForTests();
            UI2CompteAppareil.DeclareBackendSession(null, false, null);
        }

        // Rights served closed for the signed-in account: the workshop's arrival page shows its
        // closed panel.
        [Fact]
        public void LAtelierMontreQueLaCreationEstFermee()
        {
            UI2CompteAppareil.DeclareBackendSession(Compte, true, null);
            UI2Creation.Atelier = new UI2Creation.ForgeLocale
            {
                CorpsDesDroits = "{\"capabilities\":{\"player_creation_v1\":{\"enabled\":false,\"reason_code\":\"feature_disabled\"}}}",
            };
            UI2Creation.RelireLesDroits();
            Assert.True(UI2Creation.DroitsServisPourLeCompte);
            var ecran = banc.Installer<UI2AtelierScreen>(UI2AtelierScreen.CatalogName);

            Assert.True(UI2AtelierScreen.OuvrirLArrivee(UI2AtelierPresentation.Origine.Accueil));
            banc.Tourner();

            Assert.True(ecran.IsOpen);
            Assert.True(ecran.arrivee.racine.gameObject.activeInHierarchy);
            Assert.True(ecran.arrivee.ferme.gameObject.activeSelf);
            Assert.Empty(banc.Erreurs);
        }

        // The backend closes the gallery: the gallery says so instead of showing cards.
        [Fact]
        public void LaGalerieMontreQuElleEstFermee()
        {
            UI2Capabilities.SetSource(new Dictionary<string, bool> { { "gallery", false } });
            var ecran = banc.Installer<UI2GalleryScreen>(UI2GalleryScreen.CatalogName);

            Assert.True(UI2Menus.Open(UI2GalleryScreen.CatalogName));
            banc.Tourner();

            Assert.Equal("The gallery is not open", ecran.etatTitre.text);
            Assert.True(ecran.etat.alpha > 0f);
            Assert.Empty(banc.Erreurs);
        }

        // A served board link with no candidate between the candidates prefix and /board is
        // refused, not thrown out of the snapshot read.
        [Fact]
        public void UneRouteDePlancheSansCandidatEstRefusee()
        {
            const string id = "cre_0123456789abcdef0123456789abcdef";
            string candidats = UI2CreationContrat.RouteDe(id) + "/candidates/";

            Assert.True(UI2CreationContrat.EstUneRouteDePlancheDe(id, candidats + "c7/board"));
            Assert.False(UI2CreationContrat.EstUneRouteDePlancheDe(id, candidats + "board"));
        }
    }
}
