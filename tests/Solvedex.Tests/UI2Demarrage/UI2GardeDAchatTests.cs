using SOLVEDEX.UI2;
using Xunit;
using Garde = SOLVEDEX.UI2.UI2GardeDAchat;
using Monnaie = SOLVEDEX.UI2.UI2Boutique.Monnaie;
using Origine = SOLVEDEX.UI2.UI2Boutique.OrigineDArticle;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2GardeDAchatTests
    {
        private static readonly UI2TauxDAffichage Taux = new UI2TauxDAffichage(1000, 100);

        private static Garde.Recapitulatif Recap(int prix, int solde, Monnaie monnaie = Monnaie.Or) =>
            Garde.De(UI2ShopOffer.Genre.Article, Origine.BoutiquePremium, "chapeau_01", monnaie, prix, solde, Taux);

        // The screen's confirmation is only good for the article, price and balance it showed.
        [Fact]
        public void LAutorisationNeVautQueDevantCeQueLEcranMontrait()
        {
            var montre = Recap(300, 1000);
            var autorisation = Garde.Autoriser(montre, Recap(300, 1000), 12d, "confirmer", out string raison);
            Assert.Null(raison);
            var article = new UI2Boutique.Article { clef = "CHAPEAU_01", monnaie = Monnaie.Or, prix = 300, origine = Origine.BoutiquePremium };
            Assert.Null(Garde.RefusPour(autorisation, article));
            article.prix = 250;
            Assert.Equal("boutique_article_expire", Garde.RefusPour(autorisation, article));
            Assert.Equal(Garde.RaisonSansAutorisation, Garde.RefusPour(null, article));

            Assert.Null(Garde.Autoriser(montre, Recap(300, 1200), 12d, "confirmer", out raison));
            Assert.Equal(Garde.RaisonSoldeChange, raison);
            Assert.Null(Garde.Autoriser(montre, Recap(350, 1000), 12d, "confirmer", out raison));
            Assert.Equal("boutique_prix_change", raison);
        }

        [Theory]
        [InlineData(0, 1000, false, Monnaie.Or, Garde.RaisonSansPrix)]
        [InlineData(300, 1000, true, Monnaie.Or, Garde.RaisonSoldeNonLu)]
        [InlineData(300, 200, false, Monnaie.Or, Garde.RaisonPasAssez)]
        [InlineData(300, 300, false, Monnaie.Or, null)]
        [InlineData(300, 1000, false, Monnaie.CristalViolet, null)]
        public void LaGardeJugeLeRecapitulatif(int prix, int solde, bool nonLu, Monnaie monnaie, string raison)
        {
            var r = Recap(prix, solde, monnaie);
            r.soldeNonLu = nonLu;
            Assert.Equal(raison, Garde.Juger(r));
        }

        [Fact]
        public void UnAchatEnCreditsSansTauxEstRefuse()
        {
            var r = Garde.De("pack", Monnaie.CristalViolet, 300, 1000, default);
            Assert.Equal(Garde.RaisonSansEuros, Garde.Juger(r));
            Assert.Equal(30, Garde.De("pack", Monnaie.CristalViolet, 300, 1000, Taux).centimesDuPrix);
        }
    }
}
