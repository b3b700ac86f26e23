using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class FinDeMatchTests
    {
        [Fact]
        public void AClaimedMatchYieldsOneEndRequestOnItsOwnRoute()
        {
            var etat = new SolvedexOnlineOwnedMatchState();

            Assert.True(etat.TryClaim("  mth_0123456789abcdef0123456789abcdef "));
            Assert.False(etat.TryClaim("mth_ffffffffffffffffffffffffffffffff"));
            Assert.True(etat.TryTakeEndRequest(out var requete));

            Assert.Equal("POST", requete.Method);
            Assert.Equal("mth_0123456789abcdef0123456789abcdef", requete.MatchId);
            Assert.Equal("/matches/mth_0123456789abcdef0123456789abcdef/end", requete.Path);
            Assert.False(etat.HasOwnedMatch);
            Assert.False(etat.TryTakeEndRequest(out _));
        }

        [Fact]
        public void TheMatchIdCannotAddPathSegments()
        {
            Assert.True(SolvedexOnlineMatchEndRequest.TryCreate("a/b c", out var requete));
            Assert.Equal("/matches/a%2Fb%20c/end", requete.Path);
            Assert.False(SolvedexOnlineMatchEndRequest.TryCreate("   ", out _));
        }

        [Theory]
        [InlineData(502L, "match_start_failed", 1, true)]
        [InlineData(502L, "match_start_failed", 2, false)]
        [InlineData(502L, "match_start_failed", 0, false)]
        [InlineData(502L, "MATCH_START_FAILED", 1, false)]
        [InlineData(500L, "match_start_failed", 1, false)]
        [InlineData(502L, null, 1, false)]
        public void OnlyAFirstFailedStartIsRetried(long statut, string code, int essais, bool attendu)
        {
            Assert.Equal(attendu, SolvedexRelanceDeCreation.DoitRelancer(statut, code, essais));
        }
    }
}
