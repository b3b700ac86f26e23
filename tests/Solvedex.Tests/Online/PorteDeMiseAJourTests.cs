using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class PorteDeMiseAJourTests
    {
        [Theory]
        [InlineData(35, "1.0.0", "1.2.0", SolvedexVerdictDeMiseAJour.Disponible, SolvedexCauseDeMiseAJour.Disponible, false)]
        [InlineData(36, "1.0.0", "1.2.0", SolvedexVerdictDeMiseAJour.Obsolete, SolvedexCauseDeMiseAJour.Protocole, true)]
        [InlineData(35, "1.1.1", "1.2.0", SolvedexVerdictDeMiseAJour.Obsolete, SolvedexCauseDeMiseAJour.Coquille, true)]
        [InlineData(35, "1.0.0", "1.1.0", SolvedexVerdictDeMiseAJour.AJour, SolvedexCauseDeMiseAJour.Aucune, false)]
        public void LaPolitiqueServieDecideDuVerdict(int protocole, string minimale, string recente,
            SolvedexVerdictDeMiseAJour verdict, SolvedexCauseDeMiseAJour cause, bool bloque)
        {
            var politique = SolvedexPolitiqueDeCoquille.Servie(protocole, "https://exemple.invalid/telecharger", recente, minimale, null);
            SolvedexDecisionDeMiseAJour decision = SolvedexPorteDeMiseAJour.Evaluer(politique, 35, "1.1.0");
            Assert.Equal(verdict, decision.Verdict);
            Assert.Equal(cause, decision.Cause);
            Assert.Equal(bloque, decision.Bloque);
        }

        [Fact]
        public void SansPolitiqueRienNEstDecide()
        {
            SolvedexDecisionDeMiseAJour decision = SolvedexPorteDeMiseAJour.Evaluer(SolvedexPolitiqueDeCoquille.NonRecue(), 35, "1.1.0");
            Assert.Equal(SolvedexVerdictDeMiseAJour.AJour, decision.Verdict);
            Assert.False(decision.Bloque);
        }
    }
}
