using System;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2PaiementPorteTests : IDisposable
    {
        private const string Renonciation = "\"withdrawal_waiver\":{\"version\":\"w1\",\"text\":\"I waive\"}";

        public UI2PaiementPorteTests() => UI2Paiement.OublierPourLesTests();

        public void Dispose() => UI2Paiement.OublierPourLesTests();

        // The top-up gate opens only on a readable 2xx offers reply carrying the withdrawal waiver
        // and a pack list; every other reply keeps it closed with its reason.
        [Theory]
        [InlineData(200L, "{" + Renonciation + ",\"purchase\":{\"allowed\":true},\"credit_packs\":[]}", false, true, "")]
        [InlineData(200L, "{\"purchase\":{\"allowed\":true},\"credit_packs\":[]}", false, false, "paiement_reponse_illisible")]
        [InlineData(200L, "{\"withdrawal_waiver\":{\"version\":\"w1\"},\"credit_packs\":[]}", false, false, "paiement_reponse_illisible")]
        [InlineData(200L, "{" + Renonciation + ",\"credit_packs\":{}}", false, false, "paiement_reponse_illisible")]
        [InlineData(401L, "{\"detail\":{\"reason_code\":\"account_banned\"}}", false, false, "paiement_session")]
        [InlineData(403L, "{\"detail\":{\"reason_code\":\"account_banned\"}}", false, false, "account_banned")]
        [InlineData(503L, "<html>", false, false, "payments_disabled")]
        [InlineData(200L, "{" + Renonciation + ",\"credit_packs\":[]}", true, false, "paiement_reseau")]
        public void LaPorteNeSOuvreQueSurDesOffresLisiblesAvecLaRenonciation(long statut, string corps, bool transportPerdu, bool ouverte, string raison)
        {
            var reponse = new UI2PaiementContrat.Reponse { statut = statut, corps = corps, transportPerdu = transportPerdu, envoyee = true };
            UI2Paiement.Appliquer(reponse, UI2Stubs.GenerationDeSession);

            Assert.Equal(ouverte, UI2Paiement.Ouvert);
            Assert.Equal(raison, UI2Paiement.RaisonDeFermeture ?? string.Empty);
            Assert.Equal(!ouverte, UI2Paiement.DoitRelireLaPorte(0));
        }

        // The payment page opens only on https, or on http at the loopback; never another scheme.
        [Theory]
        [InlineData("https://pay.example/checkout/1", true)]
        [InlineData("http://127.0.0.1:8080/checkout", true)]
        [InlineData("http://pay.example/checkout/1", false)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("/checkout/1", false)]
        public void LaPageDePaiementNeSOuvreQuEnHttps(string adresse, bool ouverte)
        {
            string ouverture = null;
            UI2Paiement.OuvreurForce = a => { ouverture = a; return true; };

            Assert.Equal(ouverte, UI2Paiement.OuvrirDansLeNavigateur(adresse));
            Assert.Equal(ouverte ? adresse : null, ouverture);
        }
    }
}
