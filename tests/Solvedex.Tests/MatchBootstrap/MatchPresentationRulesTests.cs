using System.Collections.Generic;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.MatchBootstrap
{
    public class MatchPresentationRulesTests
    {
        [Theory]
        [InlineData(7, 1, 2)]
        [InlineData(-3, 4, 0)]
        [InlineData(0, 255, 255)]
        public void PackedScoreUnpacksToItsParts(int net, int suicides, int teamKills)
        {
            int packed = OnlineScorePenaltyWireV21.Pack(net, suicides, teamKills);
            Assert.Equal(net, OnlineScorePenaltyWireV21.UnpackNetScore(packed));
            Assert.Equal(suicides, OnlineScorePenaltyWireV21.UnpackSuicides(packed));
            Assert.Equal(teamKills, OnlineScorePenaltyWireV21.UnpackTeamKills(packed));
        }

        [Fact]
        public void TiedWinnerKeepsFirstRankAndOthersDrop()
        {
            int[] ranks = OnlineMatchRankPolicy.RanksFromNetScores(new[] { 7, 7, 3 });
            Assert.Equal(new[] { 1, 1, 3 }, ranks);
            Assert.True(OnlineMatchEndPresentationGuard.TryEnsureAuthoritativeWinnerHasFirstRank(ranks, 1));
            Assert.Equal(new[] { 2, 1, 3 }, ranks);
            Assert.False(OnlineMatchEndPresentationGuard.TryEnsureAuthoritativeWinnerHasFirstRank(ranks, 2));
        }

        [Fact]
        public void LedgerConfirmsNearThenDeduplicatesAtServerTick()
        {
            var ledger = new PlayableOnlinePredictedActionLedger();
            Assert.True(ledger.TryRegister(PlayableOnlinePredictedActionKind.Throw, 100u, 2, 2));
            var entry = default(PlayableOnlinePredictedActionEntry);
            Assert.False(ledger.TryConfirm(PlayableOnlinePredictedActionKind.Throw, 104u, 9u, 2, ref entry));
            Assert.True(ledger.TryConfirmNear(PlayableOnlinePredictedActionKind.Throw, 104u, 21u, 9u, 2, ref entry));
            Assert.Equal(104u, entry.inputTick);
            Assert.True(ledger.TryConsumeDeduplication(PlayableOnlinePredictedActionKind.Throw, 104u, ref entry));
            Assert.Equal(0, ledger.Count);
        }

        [Fact]
        public void AcknowledgedUnconfirmedActionIsRejected()
        {
            var ledger = new PlayableOnlinePredictedActionLedger();
            ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 50u, 1, 1);
            ledger.TryRegister(PlayableOnlinePredictedActionKind.Attack, 60u, 1, 1);
            var rejected = new List<PlayableOnlinePredictedActionEntry>();
            ledger.CollectRejected(55u, 1, rejected);
            Assert.Single(rejected);
            Assert.Equal(50u, rejected[0].inputTick);
            Assert.Equal(1, ledger.Count);
        }

        [Fact]
        public void DiscRingCurvesBetweenSnapshotsAndEndsAtPickup()
        {
            var ring = new PlayableOnlineDiscSampleRing(8);
            ring.InsertSnapshot(100u, Vector2.zero, new Vector2(60f, 0f));
            ring.InsertSnapshot(110u, new Vector2(10f, 0f), new Vector2(60f, 0f));
            Assert.True(ring.TryEvaluate(105d, out PlayableOnlineDiscSampledPose pose));
            Assert.True(pose.UsedHermite);
            Assert.Equal(5f, pose.Position.x, 3);
            ring.InsertTransition(112u, 7u, PlayableOnlineDiscSampleKind.Pickup, new Vector2(11f, 0f), Vector2.zero, Vector2.zero);
            Assert.True(ring.TryEvaluate(113d, out pose));
            Assert.True(pose.Terminal);
            Assert.Equal(PlayableOnlineDiscSampleKind.CatchBoundary, pose.BoundaryKind);
            ring.InsertTransition(120u, 9u, PlayableOnlineDiscSampleKind.FlightVelocity, new Vector2(11f, 0f), new Vector2(60f, 0f), Vector2.zero);
            Assert.True(ring.TryEvaluate(121d, out pose));
            Assert.False(pose.Terminal);
        }

        [Fact]
        public void DashWhileAimingBlocksTheNextRelease()
        {
            var state = new PlayableOnlineChargeThrowState();
            var hold = new PlayableOnlineChargeThrowInput { tick = 1, held = true, discAvailable = true, throwBudgetAvailable = true };
            Assert.True(state.Step(ref hold).aimStarted);
            var dash = hold;
            dash.tick = 2;
            dash.dashAccepted = true;
            Assert.True(state.Step(ref dash).aimClosedByDash);
            var release = new PlayableOnlineChargeThrowInput { tick = 3, releaseEdge = true, discAvailable = true, throwBudgetAvailable = true };
            var swallowed = state.Step(ref release);
            Assert.True(swallowed.throwUnblocked);
            Assert.False(swallowed.throwPredicted);
            hold.tick = 4;
            state.Step(ref hold);
            release.tick = 5;
            Assert.True(state.Step(ref release).throwPredicted);
        }

        [Theory]
        [InlineData(30, 192)]
        [InlineData(60, 192)]
        [InlineData(90, 288)]
        [InlineData(500, 384)]
        public void PresentationCapacityGrowsOnlyAboveSixtyHertz(int rateHz, int expected)
        {
            Assert.Equal(expected, PlayableOnlineSnapshotRate.ScaleSnapshotCountFromDefault(192, rateHz));
        }

        [Fact]
        public void SteadyArrivalsKeepTheCushionAtItsFloor()
        {
            var clock = new PlayableOnlineAdaptivePresentationClock(0d, 60, false);
            clock.ConfigureEstimator(PlayableOnlineCushionEstimator.Historique,
                PlayableOnlineCushionEstimatorPolicy.MarginMilliseconds(PlayableOnlineCushionEstimator.Historique),
                PlayableOnlineCushionEstimatorPolicy.FloorSnapshotIntervals(PlayableOnlineCushionEstimator.Historique), 0d);
            for (uint tick = 1; tick <= 120; tick++)
            {
                Assert.False(clock.ObserveReadySnapshot(tick, 1000u + tick, 10d + tick / 60d, 10d + tick / 60d));
            }
            var step = clock.Advance(1001u, 1120u, 12d, 1f / 60f);
            Assert.True(clock.CushionAtFloor);
            Assert.Equal(60d, clock.ObservedSnapshotRateHz, 3);
            Assert.Equal(1120d - step.TargetDelayTicks, step.RenderTick, 3);
            Assert.True(clock.ObserveReadySnapshot(121u, 5000u, 13d, 13d));
        }
    }
}
