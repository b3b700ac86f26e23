using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2CalendrierRetourTests
    {
        // The calendar reply is taken whole or not at all: a claimable day must be the next one,
        // the status must agree with the rest.
        [Theory]
        [InlineData(null, null, true)]
        [InlineData("\"next_reward_index\":1", "\"next_reward_index\":2", false)]
        [InlineData("\"claimed_rewards\":0", "\"claimed_rewards\":1", false)]
        [InlineData("\"status\":\"active\"", "\"status\":\"expired\"", false)]
        [InlineData("\"next_claim_at\":\"2026-12-13T10:00:00Z\"", "\"next_claim_at\":\"2026-12-13T11:00:00Z\"", false)]
        [InlineData("\"soft\":50", "\"soft\":-50", false)]
        public void LaReponseDuCalendrierSeLitSelonSonContrat(string avant, string apres, bool lue)
        {
            string json = avant == null ? BancDuBackend.CalendrierActif : BancDuBackend.CalendrierActif.Replace(avant, apres);
            Assert.Equal(lue, UI2CalendrierRetour.EssayerLire(json, out var donnees));
            if (lue) Assert.Equal(2, donnees.recompenses.Count);
        }
    }
}
