using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2ConfirmationDAchatVuesTests : System.IDisposable
    {
        private sealed class Portefeuille : IUI2PortefeuilleProvider
        {
            public bool TryLirePortefeuille(out UI2Portefeuille.Donnees donnees) { donnees = new UI2Portefeuille.Donnees { baps = 250 }; return true; }
        }

        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose()
        {
            banc.Dispose();
            UI2Portefeuille.Installer(null);
            UI2EtatsDeDomaine.Declarer("wallet", UI2EtatsDeDomaine.Etat.Inconnu, null);
        }

        // The purchase confirmation names the article and its price, and an article the wallet
        // cannot pay is refused there: the reason shows and Confirm cannot be pressed.
        [Fact]
        public void UnAchatQueLeSoldeNePaiePasEstRefuse()
        {
            UI2Portefeuille.Installer(new Portefeuille());
            UI2EtatsDeDomaine.DeclarerServi("wallet", "test");
            var ecran = banc.Installer<UI2ConfirmationDAchat>(UI2ConfirmationDAchat.CatalogName);
            UI2Boutique.Article article = UI2BoutiqueVuesTests.Article("hat_crown", "Crown", 300);

            Assert.True(UI2ConfirmationDAchat.Demander(UI2ShopOffer.DArticle(article, null, null, null), null, recu => { }));
            banc.Tourner();

            Assert.True(ecran.IsOpen);
            Assert.Contains("Crown", ecran.titre.text);
            Assert.Contains("300", ecran.prixMontant.text);
            Assert.Equal(UI2ConfirmationDAchat.TexteDeLaRaison(UI2GardeDAchat.RaisonPasAssez), ecran.raison.text);
            Assert.True(ecran.raison.gameObject.activeSelf);
            Assert.False(ecran.boutonConfirmer.GetComponent<Button>().interactable);
            Assert.Empty(banc.Erreurs);
        }
    }
}
