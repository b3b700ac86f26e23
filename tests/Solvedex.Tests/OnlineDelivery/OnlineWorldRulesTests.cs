using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.OnlineDelivery
{
    public class OnlineWorldRulesTests
    {
        static PlayableOnlineDynamicStateWireV14 State(float x, float rotation = 0f)
        {
            return new PlayableOnlineDynamicStateWireV14
            {
                Flags = PlayableOnlineDynamicStateBits.KindObstacle | PlayableOnlineDynamicStateBits.ActiveAndEnabled,
                Position = new Vector3(x, 0f, 0f),
                RotationDegrees = rotation
            };
        }

        [Theory]
        [InlineData(1.4f, true, 0.1f)]    // overlapping the right edge of a 2x2 box by 0.1
        [InlineData(1.6f, false, 0f)]     // clear of it
        public void CirclePenetrationPushesOutOfABoxAtItsReplicatedPose(float circleX, bool hit, float depth)
        {
            var box = PlayableOnlineDynamicColliderGeometryV14.Polygon(new[]
            {
                new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) }
            });
            bool touched = PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(
                box, State(0f), new Vector2(circleX, 0f), 0.5f, out PlayableOnlineDynamicPenetrationV14 penetration);
            Assert.Equal(hit, touched);
            if (hit)
            {
                Assert.Equal(depth, penetration.Correction.x, 3);
                Assert.Equal(1f, penetration.Normal.x, 3);
            }
        }

        [Fact]
        public void HistoryInterpolatesBetweenStatesAndRefusesTicksBeforeTheOldest()
        {
            var history = new PlayableOnlineDynamicStateHistoryV14();
            history.Observe(10u, State(0f));
            history.Observe(20u, State(10f));
            Assert.True(history.TrySample(15u, false, out PlayableOnlineDynamicStateWireV14 middle));
            Assert.Equal(5f, middle.Position.x, 3);
            Assert.False(history.TrySample(9u, true, out _));
            Assert.True(history.TrySampleForPresentation(5d, out _, out bool clamped));
            Assert.True(clamped);
        }

        [Fact]
        public void RotationKeepsEligibleMapsInIdOrder()
        {
            var cartes = new List<CarteDuCatalogue>
            {
                new CarteDuCatalogue(3, "toit", "Assets/Scenes/LevelRoof.unity", true, "Roof", "Toit"),
                new CarteDuCatalogue(1, "radeau", "Assets/Scenes/LevelBigRaft.unity", true, "Raft", "Radeau"),
                new CarteDuCatalogue(2, "salle", "Assets/Scenes/LevelHall.unity", false, "Hall", "Salle")
            };
            string failure = null;
            Assert.True(OnlineRandomMapPolicy.TryValidateCatalogue(cartes, null, ref failure));
            List<CarteDuCatalogue> rotation = OnlineRandomMapPolicy.RotationSortedById(cartes);
            Assert.Equal(new[] { 1, 3 }, rotation.ConvertAll(c => c.Id).ToArray());
            Assert.Same(cartes[1], OnlineRandomMapPolicy.FindByKey(cartes, "RADEAU"));
            Assert.False(OnlineRandomMapPolicy.IsEligible(2, 4, true, true, false, 5));
            Assert.True(OnlineRandomMapPolicy.IsEligible(2, 4, true, true, false, 4));
        }

        [Theory]
        [InlineData(false, "")]
        [InlineData(true, "borne-atteinte")]
        public void LoadingWindowStaysOpenWhileABodyIsInFlightUntilItsBound(bool expired, string motive)
        {
            var etats = new[] { OnlineSeatChargementPolitique.Etat.Pret, OnlineSeatChargementPolitique.Etat.EnVol,
                OnlineSeatChargementPolitique.Etat.SansDonnee };
            OnlineSeatChargementPolitique.Bilan bilan = OnlineSeatChargementPolitique.Evaluer(etats, 3);
            Assert.Equal(2, bilan.attendus);
            Assert.Equal(1, bilan.enVol);
            Assert.Equal(motive, OnlineSeatChargementPolitique.Motif(bilan, expired));
        }

        [Fact]
        public void LogRingDropsTheOldestLinesPastItsCapacity()
        {
            var ring = new ServerMatchLogRing(10);
            ring.Append("aaaa\n");
            ring.Append("bbbb\n");
            ring.Append("cccc\n");
            ServerMatchLogSnapshot snapshot = ring.CaptureSnapshot();
            Assert.Equal("bbbb\ncccc\n", snapshot.Logs);
            Assert.Equal(1, snapshot.DroppedLines);
        }
    }
}
