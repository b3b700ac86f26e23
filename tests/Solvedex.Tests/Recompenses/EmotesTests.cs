using SOLVEDEX.Recompenses;
using Xunit;

namespace Solvedex.Tests.Recompenses
{
    public sealed class EmotesTests
    {
        [Fact]
        public void LaCadenceDonneTroisChargesParDixSecondesEtTroisSecondesEntreDeuxEnvois()
        {
            var cadence = new CadenceVisibleDesEmotes();
            Assert.Equal((3, 0d, 1f), (cadence.ChargesDisponibles(0d), cadence.SecondesAvantProchain(0d), cadence.ProgressionDeLAttente(0d)));

            cadence.Enregistrer(0d);
            Assert.Equal((2, 3d), (cadence.ChargesDisponibles(1d), cadence.ProchainPermis));
            cadence.Enregistrer(4d);
            cadence.Enregistrer(8d);

            Assert.Equal(0, cadence.ChargesDisponibles(9.5d));
            Assert.Equal(11d, cadence.ProchainPermis);
            Assert.Equal(0.5f, cadence.ProgressionDeLAttente(9.5d), 4);
            Assert.Equal(1, cadence.ChargesDisponibles(12d));
            cadence.Enregistrer(12d);
            Assert.Equal(15d, cadence.ProchainPermis);
        }

        // Sa propre emote passe toujours ; la sourdine passe avant le filtre d'équipe ; une valeur inconnue montre tout.
        [Theory]
        [InlineData(true, true, 2, false, true)]
        [InlineData(false, true, 0, true, false)]
        [InlineData(false, false, 2, true, false)]
        [InlineData(false, false, 1, false, false)]
        [InlineData(false, false, 1, true, true)]
        [InlineData(false, false, 7, false, true)]
        [InlineData(false, false, -1, false, true)]
        public void UneEmoteSeMontreSelonLaSourdineEtLeFiltre(bool locale, bool coupe, int reglage, bool allie, bool montree)
        {
            Assert.Equal(montree, EmotesEnPartie.DoitMontrer(locale, coupe, EmotesEnPartie.FiltreDeLaValeur(reglage), allie));
        }
    }
}
