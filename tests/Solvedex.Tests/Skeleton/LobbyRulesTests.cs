using System;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class LobbyRulesTests
    {
        private static PlayableOnlineCustomGameSnapshot Snapshot(
            byte occupied, byte ready, int[] casts, int teamCount = 0, int[] teams = null)
        {
            int[] hats = new int[6];
            return new PlayableOnlineCustomGameSnapshot(
                7u, 0, 5, casts, hats, ready, occupied, 0, teamCount, teams ?? new int[6], 11, false);
        }

        [Theory]
        [InlineData((byte)0b11, (byte)0b11, new[] { 0, 1, -1, -1, -1, -1 }, 0, null, true)]
        [InlineData((byte)0b01, (byte)0b01, new[] { 0, -1, -1, -1, -1, -1 }, 0, null, false)]   // one seat
        [InlineData((byte)0b11, (byte)0b01, new[] { 0, 1, -1, -1, -1, -1 }, 0, null, false)]   // seat 1 not ready
        [InlineData((byte)0b11, (byte)0b11, new[] { 3, 3, -1, -1, -1, -1 }, 0, null, false)]   // same cast twice
        [InlineData((byte)0b11, (byte)0b11, new[] { 0, -1, -1, -1, -1, -1 }, 0, null, false)]  // ready without a cast
        [InlineData((byte)0b101, (byte)0b101, new[] { 0, -1, 2, -1, -1, -1 }, 0, null, false)] // seats not packed
        [InlineData((byte)0b11, (byte)0b11, new[] { 0, 1, -1, -1, -1, -1 }, 2, new[] { 1, 1, 0, 0, 0, 0 }, false)] // empty team
        [InlineData((byte)0b11, (byte)0b11, new[] { 0, 1, -1, -1, -1, -1 }, 2, new[] { 1, 2, 0, 0, 0, 0 }, true)]
        public void LaunchNeedsAFrozenPackedRosterWithEveryTeamPopulated(
            byte occupied, byte ready, int[] casts, int teamCount, int[] teams, bool launchable)
        {
            PlayableOnlineCustomGameSnapshot snapshot = Snapshot(occupied, ready, casts, teamCount, teams);

            Assert.Equal(launchable, OnlineLobbyLaunchPolicy.IsLaunchable(snapshot));
            Assert.Equal(launchable, OnlineLobbyLaunchPolicy.ShouldStartMatch(0, true, snapshot));
            Assert.False(OnlineLobbyLaunchPolicy.ShouldStartMatch(1, true, snapshot));
        }

        [Theory]
        [InlineData(0, 0, false, 2, null)]
        [InlineData(0, 0, false, 3, null)]
        [InlineData(0, 0, false, 0, null)]
        [InlineData(1, 1, false, 2, "compte-equipes-reserve-au-siege-0")]
        [InlineData(0, 1, false, 2, "emetteur-non-proprietaire")]
        [InlineData(0, 0, false, 4, "compte-equipes-hors-plage")]
        [InlineData(0, 0, true, 2, "match-deja-lance")]
        public void OnlySeatZeroSetsTheTeamCountBeforeLaunch(int peerSlot, int source, bool started, int count, string rejection)
        {
            Assert.Equal(rejection, OnlineTeamConfigurationPolicy.ValidateTeamCount(peerSlot, source, started, count));
        }

        [Fact]
        public void SnapshotKeepsItsSeatsWhenTheLobbyStateChangesAfterwards()
        {
            int[] casts = { 0, 1, -1, -1, -1, -1 };
            PlayableOnlineCustomGameSnapshot snapshot = Snapshot(0b11, 0b11, casts);
            casts[1] = 0;

            Assert.Equal(1, snapshot.GetCastIndex(1));
            Assert.True(snapshot.HasSameContent(Snapshot(0b11, 0b11, new[] { 0, 1, -1, -1, -1, -1 })));
            Assert.False(snapshot.HasSameContent(Snapshot(0b11, 0b01, new[] { 0, 1, -1, -1, -1, -1 })));
        }

        [Fact]
        public void HeartbeatsAndHelloRepliesAreBudgeted()
        {
            Assert.Equal(LobbyProducerDisposition.Serve, OnlineLobbyProducerBudget.ClassifyHeartbeat(1.0, double.NegativeInfinity));
            Assert.Equal(LobbyProducerDisposition.Ignore, OnlineLobbyProducerBudget.ClassifyHeartbeat(1.0005, 1.0));
            Assert.Equal(LobbyProducerDisposition.Refuse,
                OnlineLobbyProducerBudget.ClassifySeatedHelloReplay(OnlineLobbyProducerBudget.MaximumSeatedHelloReplies, 9.0, 0.0));
        }

        [Fact]
        public void CatalogFingerprintIsEightBytesOfTheOrderedCatalog()
        {
            byte[] a = OnlineCastCatalogFingerprint.Compute(new[] { "violo", "noyo" }, new[] { "hat:0=None" });
            byte[] b = OnlineCastCatalogFingerprint.Compute(new[] { "noyo", "violo" }, new[] { "hat:0=None" });

            Assert.Equal(8, a.Length);
            Assert.True(OnlineCastCatalogFingerprint.Matches(a, OnlineCastCatalogFingerprint.CopyValidated(a)));
            Assert.False(OnlineCastCatalogFingerprint.Matches(a, b));
            Assert.Throws<ArgumentException>(() => OnlineCastCatalogFingerprint.CopyValidated(new byte[7]));
        }
    }
}
