using System.Collections.Generic;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2BoutiqueVuesTests : System.IDisposable
    {
        private sealed class Vitrine : IUI2BoutiqueProvider
        {
            public List<UI2Boutique.Article> Rotation = new List<UI2Boutique.Article>();
            public bool TryLireArticles(out IList<UI2Boutique.Article> articles) { articles = Rotation; return true; }
            public bool TryLireRotation(out IList<UI2Boutique.Article> rotation) { rotation = Rotation; return true; }
            public bool TryLireOffres(out IList<UI2Boutique.Offre> offres) { offres = new List<UI2Boutique.Offre>(); return true; }
            public bool TryLireProduitsDeJeton(out IList<UI2Boutique.ProduitDeJeton> produits) { produits = new List<UI2Boutique.ProduitDeJeton>(); return true; }
        }

        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose()
        {
            banc.Dispose();
            UI2Boutique.ResetForTests();
        }

        internal static UI2Boutique.Article Article(string id, string titre, int prix) => new UI2Boutique.Article
        {
            clef = id, identifiantServeur = id, repli = titre, reference = id, prix = prix, autoritaire = true,
            monnaie = UI2Boutique.Monnaie.Or, nature = UI2Boutique.NatureDArticle.Cosmetique,
            support = UI2Boutique.SupportDArticle.Cosmetique3D, origine = UI2Boutique.OrigineDArticle.RotationDouce,
        };

        // The shop lays out what is served: the first article of the rotation as the featured
        // card, the next ones on the daily shelf, each with its name and price; pressing a card
        // puts it on the offer's sheet.
        [Fact]
        public void LaBoutiqueMontreLaRotationServie()
        {
            var vitrine = new Vitrine();
            vitrine.Rotation.Add(Article("hat_cap", "Cap", 300));
            vitrine.Rotation.Add(Article("glasses_snorkel", "Snorkel", 450));
            UI2Boutique.Installer(vitrine);
            var ecran = banc.Installer<UI2BoutiqueScreen>(UI2BoutiqueScreen.CatalogName);

            Assert.True(UI2Menus.Open(UI2BoutiqueScreen.CatalogName));
            banc.Tourner();

            Assert.Equal("Cap", ecran.vedette.nom.text);
            Assert.Equal("Snorkel", ecran.cartes[0].nom.text);
            Assert.Contains("450", ecran.cartes[0].prix.text);
            Assert.False(ecran.cartes[1].gameObject.activeSelf);

            ecran.cartes[0].bouton.onClick.Invoke();
            banc.Tourner();
            Assert.Equal("Snorkel", ecran.fiche.nom.text);
            ecran.vedette.bouton.onClick.Invoke();
            banc.Tourner();
            Assert.Equal("Cap", ecran.fiche.nom.text);
            Assert.Empty(banc.Erreurs);
        }
    }
}
