using System.Collections.Generic;
using Xunit;

namespace Solvedex.Tests.OnlineDelivery
{
    public class FloorTimelineTests
    {
        [Fact]
        public void FloorDeathFallsWithItsFloorThenDiesAtItsTick()
        {
            uint floor = PlayableOnlineFloorRegistryV15.Encode(PlayableOnlineFloorFamilyV15.FallingFloor, 2);
            Assert.True(PlayableOnlineFloorRegistryV15.TryDecode(floor, out var family, out int ordinal));
            Assert.Equal(PlayableOnlineFloorFamilyV15.FallingFloor, family);
            Assert.Equal(2, ordinal);

            var timeline = new PlayableOnlineFloorTimelineV15();
            timeline.ObserveFloor(new PlayableOnlineFloorTransitionV15
            {
                EventId = 5, EntityId = floor, Family = family, Phase = PlayableOnlineFloorPhaseV15.Falling, ServerTick = 100
            });
            timeline.ObservePlayerDied(6, 1, 130, floor, 5);
            var actions = new List<PlayableOnlineFloorPresentationActionV15>();

            timeline.Advance(99, actions);
            Assert.Empty(actions);
            timeline.Advance(110, actions);
            Assert.Equal(new[] { PlayableOnlineFloorPresentationActionKindV15.StartTransition, PlayableOnlineFloorPresentationActionKindV15.ActorFalling },
                actions.ConvertAll(a => a.Kind).ToArray());
            Assert.True(timeline.TrySample(floor, 122.5, out var sample));
            Assert.Equal(0.5f, sample.NormalizedProgress, 3);   // 22.5 ticks of a 0.75 s fall

            actions.Clear();
            timeline.Advance(130, actions);
            Assert.Single(actions);
            Assert.Equal(PlayableOnlineFloorPresentationActionKindV15.PlayerDied, actions[0].Kind);
            Assert.Equal(1, actions[0].ActorSlot);
        }
    }
}
