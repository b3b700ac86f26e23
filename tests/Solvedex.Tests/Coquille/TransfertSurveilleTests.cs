using SOLVEDEX;
using UnityEngine.Networking;
using Xunit;
using Etat = SOLVEDEX.SolvedexTransfertSurveille.Etat;

namespace Solvedex.Tests.Coquille
{
    public sealed class TransfertSurveilleTests
    {
        [Fact]
        public void LaSurveillanceSuitLaTailleAnnonceeEtCoupeLeSilenceAvantLaLenteur()
        {
            // Budget de 10 Mo à 2 Mbit/s et 10 s de silence permis : 10 + 40 = 50 s avant l'en-tête.
            var surveillance = new SolvedexTransfertSurveille.Surveillance(0d, -1, 10_000_000, 10d, 2_000_000d);
            Assert.Equal(50d, surveillance.Plafond, 6);
            Assert.False(surveillance.ReponseCommencee);

            // Un Content-Length de 1 Mo ramène le plafond à 10 + 4 s.
            Assert.Equal(Etat.EnCours, surveillance.Observer(5d, 0, 200, 1_000_000));
            Assert.Equal(14d, surveillance.Plafond, 6);
            Assert.True(surveillance.ReponseCommencee);
            Assert.Equal(Etat.EnCours, surveillance.Observer(13d, 500_000, 200, 1_000_000));
            Assert.Equal(Etat.Lent, surveillance.Observer(14d, 600_000, 200, 1_000_000));
            Assert.Equal(Etat.Interrompu, surveillance.Observer(24d, 600_000, 200, 1_000_000));
        }

        [Theory]
        [InlineData(50_000_000, 0, 10_000_000, 10_000_000)]
        [InlineData(-1, 3_000, 10_000_000, 3_000)]
        [InlineData(-1, -1, 10_000_000, 10_000_000)]
        [InlineData(2_000, 3_000, 0, 2_000)]
        [InlineData(-1, -1, 0, 0)]
        public void LePlafondDeTailleSuitLAnnonceSousLeBudget(long contentLength, long connue, long budget, long retenue)
        {
            Assert.Equal(retenue, SolvedexTransfertSurveille.TailleDuPlafond(contentLength, connue, budget));
        }

        [Theory]
        [InlineData(Etat.Lent, false, 0, UnityWebRequest.Result.Success, "telechargement_lent")]
        [InlineData(Etat.Interrompu, true, 10, UnityWebRequest.Result.InProgress, "telechargement_interrompu")]
        [InlineData(Etat.Interrompu, false, 0, UnityWebRequest.Result.InProgress, null)]
        [InlineData(Etat.Termine, true, 10, UnityWebRequest.Result.ConnectionError, "telechargement_interrompu")]
        [InlineData(Etat.Termine, true, 0, UnityWebRequest.Result.ConnectionError, null)]
        [InlineData(Etat.Termine, true, 10, UnityWebRequest.Result.ProtocolError, null)]
        [InlineData(Etat.Abandonne, true, 10, UnityWebRequest.Result.ConnectionError, null)]
        public void SeulUnFluxCommenceQuiCesseEstDitInterrompu(Etat etat, bool commencee, long octets, UnityWebRequest.Result resultat, string motif)
        {
            var issue = new SolvedexTransfertSurveille.Issue { Etat = etat, ReponseCommencee = commencee, Octets = octets, Resultat = resultat };

            Assert.Equal(motif, SolvedexTransfertSurveille.Motif(issue));
        }
    }
}
