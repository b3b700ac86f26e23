using SOLVEDEX.UI2;
using Xunit;
using Verdict = SOLVEDEX.UI2.UI2FileCasual.VerdictDuConsentement;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2FileCasualTests
    {
        // A stale candidate or a too-fast poll is repolled in silence; any other served code is a
        // named refusal; unreadable failures are tolerated three times, the fourth is an unstable link.
        [Theory]
        [InlineData("queue_candidate_stale", 9, Verdict.RepollSilencieux)]
        [InlineData("queue_poll_too_fast", 0, Verdict.RepollSilencieux)]
        [InlineData("queue_abandon_cooldown", 0, Verdict.RefusNomme)]
        [InlineData("", 3, Verdict.RepollSilencieux)]
        [InlineData(null, 4, Verdict.ConnexionInstable)]
        public void UnEchecDeFileSeJuge(string code, int illisibles, Verdict attendu)
        {
            Assert.Equal(attendu, UI2FileCasual.JugerLEchecDuConsentement(code, illisibles));
        }

        [Theory]
        [InlineData("queue_abandon_cooldown", "queue_abandon_cooldown")]
        [InlineData("mode_closed", "mode_closed")]
        [InlineData("Queue_Abandon_Cooldown", UI2FileCasual.RaisonRefusInconnu)]
        [InlineData("queue_vendredi", UI2FileCasual.RaisonRefusInconnu)]
        [InlineData(null, UI2FileCasual.RaisonRefusInconnu)]
        public void UnRefusServiGardeSonNomSeulementSIlEstConnu(string code, string raison)
        {
            Assert.Equal(raison, UI2FileCasual.RaisonDuRefus(code));
        }
    }
}
