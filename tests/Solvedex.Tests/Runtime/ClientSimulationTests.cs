using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Runtime
{
    public class ClientSimulationTests
    {
        [Fact]
        public void A_predicted_dash_replays_from_the_acknowledged_state_without_correction()
        {
            var config = PlayerMotorConfig.CreateLegacyDefaults(1f / 60f, 0.5f, 1f);
            var actions = PlayableOnlineActionConfig.CreateLegacyDefaults();
            var simulation = new PlayableOnlineClientSimulation(ref config, ref actions, null);
            var seed = new PlayerMotorState
            {
                actorState = Actor.ActorState.Alive,
                rotation = Quaternion.identity,
                canWalk = true, canRotate = true, canDash = true,
                dashTimer = config.dashDuration,
                drag = config.defaultDrag, slideFactor = 1f, timeScaler = 1f
            };
            var action = new PlayableOnlineActionState { attacksLeft = 2 };
            Assert.True(simulation.ApplyAuthoritativeState(in seed, in action, 0U, 0U, 0U).accepted);

            var dash = new PlayableOnlineSimInput { tick = 1U, move = new Vector2(1f, 0f), dashEdge = true };
            PlayableOnlineSimTickResult first = simulation.RecordAndSimulate(ref dash);
            Assert.True(first.dashAccepted);
            Assert.Equal(new Vector2(1f, 0f), first.dashDirection);
            var again = new PlayableOnlineSimInput { tick = 2U, move = new Vector2(1f, 0f), dashEdge = true };
            Assert.False(simulation.RecordAndSimulate(ref again).dashAccepted);
            Assert.True(simulation.TryGetCurrentPose(1f, out Vector2 predicted, out _, out PlayerMotorState state));
            Assert.True(state.isDashing && predicted.x > 0f);

            // The server acknowledges tick 0 with the same seed: tick 1 and 2 replay to the same pose.
            PlayableOnlineSimSnapshotResult result = simulation.ApplyAuthoritativeState(in seed, in action, 0U, 2U, 2U);
            Assert.Equal(PlayableOnlineSimCorrectionBand.HistoryRebase, result.band);
            Assert.Equal(2, result.replayedTicks);
            Assert.True(result.dashStartedDuringReplay);
            Assert.True(simulation.TryGetCurrentPose(1f, out Vector2 replayed, out _, out _));
            Assert.Equal(predicted, replayed);
        }
    }
}
