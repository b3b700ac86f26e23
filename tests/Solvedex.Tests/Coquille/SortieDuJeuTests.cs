using SOLVEDEX;
using Xunit;
using Phase = NetworkMenuSessionRuntime.SessionPhase;

namespace Solvedex.Tests.Coquille
{
    public sealed class SortieDuJeuTests
    {
        // Le moindre signe de partie garde le Quitter ordinaire, même avec un salon ouvert ; le salon seul se ferme avant la sortie rapide.
        [Theory]
        [InlineData(Phase.Reconnecting, "salon", SolvedexSortieDuJeu.Voie.Unity, "en-partie")]
        [InlineData(Phase.Lobby, "amorce", SolvedexSortieDuJeu.Voie.Unity, "en-partie")]
        [InlineData(Phase.Lobby, "passage", SolvedexSortieDuJeu.Voie.Unity, "passage-en-partie")]
        [InlineData(Phase.Inactive, "retour", SolvedexSortieDuJeu.Voie.Unity, "retour-en-partie")]
        [InlineData(Phase.Inactive, "matchmade", SolvedexSortieDuJeu.Voie.Unity, "file-d-attente")]
        [InlineData(Phase.Lobby, "heberge", SolvedexSortieDuJeu.Voie.Unity, "salon-heberge")]
        [InlineData(Phase.Inactive, "operation", SolvedexSortieDuJeu.Voie.Unity, "operation-en-ligne")]
        [InlineData(Phase.Lobby, "", SolvedexSortieDuJeu.Voie.RapideApresLeDepartDuSalon, "salon-sans-partie")]
        [InlineData(Phase.Failed, "salon", SolvedexSortieDuJeu.Voie.RapideApresLeDepartDuSalon, "salon-sans-partie")]
        [InlineData(Phase.Failed, "", SolvedexSortieDuJeu.Voie.Rapide, "menus")]
        public void LaVoieDeSortieSuitLePremierSigneRencontre(Phase phase, string signe, SolvedexSortieDuJeu.Voie voie, string raison)
        {
            var etat = new SolvedexSortieDuJeu.Etat
            {
                Phase = phase,
                AmorceDePartie = signe == "amorce",
                PassageEnPartie = signe == "passage",
                Retour = signe == "retour",
                RouteMatchmade = signe == "matchmade",
                Heberge = signe == "heberge",
                OperationEnLigne = signe == "operation",
                Salon = signe == "salon",
            };

            Assert.Equal(voie, SolvedexSortieDuJeu.Decider(etat, out string lue));
            Assert.Equal(raison, lue);
        }
    }
}
