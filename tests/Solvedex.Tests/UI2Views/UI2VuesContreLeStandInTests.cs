using SOLVEDEX.UI2;
using Solvedex.Tests.Backend;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>The shop, top-up and gallery views with a guest signed in to the backend stand-in.</summary>
    [Collection("Environment")]
    public sealed class UI2VuesContreLeStandInTests : BancDuStandIn
    {
        // The served article opens in the purchase confirmation, which refuses it as the served
        // wallet cannot pay it; the top-up stays closed to real money; the gallery says it is closed.
        [Fact]
        public void LInviteVoitLeRefusDuStandIn()
        {
            var banc = new BancDesVues();
            try
            {
                LancerAvecUnChapeau();
                DemarrerEnInvite();
                UI2Boutique.Article article = Assert.Single(UI2Stubs.BackendSnapshot.ShopArticles);
                var confirmation = banc.Installer<UI2ConfirmationDAchat>(UI2ConfirmationDAchat.CatalogName);
                var recharge = banc.Installer<UI2Recharge>(UI2Recharge.CatalogName);
                var galerie = banc.Installer<UI2GalleryScreen>(UI2GalleryScreen.CatalogName);

                Assert.True(UI2ConfirmationDAchat.Demander(UI2ShopOffer.DArticle(article, null, null, null), null, recu => { }));
                banc.Tourner();
                Assert.Contains("Wizard hat", confirmation.titre.text);
                Assert.Equal(UI2ConfirmationDAchat.TexteDeLaRaison(UI2GardeDAchat.RaisonPasAssez), confirmation.raison.text);
                Assert.False(confirmation.boutonConfirmer.GetComponent<Button>().interactable);
                confirmation.boutonAnnuler.GetComponent<Button>().onClick.Invoke();
                banc.Tourner(() => !confirmation.IsOpen);

                Assert.True(UI2Recharge.Ouvrir());
                banc.Tourner();
                Assert.True(recharge.contenu.AchatsEstompes);
                recharge.boutonFermer.GetComponent<Button>().onClick.Invoke();
                banc.Tourner(() => !recharge.IsOpen);

                Assert.True(UI2Menus.Open(UI2GalleryScreen.CatalogName));
                banc.Tourner();
                Assert.Equal("The gallery is not open", galerie.etatTitre.text);
                Assert.Empty(banc.Erreurs);
            }
            finally
            {
                banc.Dispose();
                UI2Galerie.ResetForTests();
            }
        }
    }
}
