using Xunit;

namespace Solvedex.Tests.Runtime
{
    public class SimulationClockTrackerTests
    {
        [Fact]
        public void A_frame_past_the_maximum_delta_is_ledgered_as_clamped_drift()
        {
            var tracker = new PlayableOnlineSimulationClockTracker();
            tracker.SetActive(true);

            // 0.1 s asks for 5 steps of 0.02 s; the 0.04 s maximum lets 2 run.
            var stall = tracker.ObserveFrame(0.1f, 0.02f, 0.04f, 2, 0);
            Assert.Equal(5, stall.ExpectedUnscaledSteps);
            Assert.Equal(2, stall.ExpectedExecutableSteps);
            Assert.Equal(3, stall.ClampedSteps);
            Assert.Equal(3L, stall.DriftTicks);
            Assert.Equal(0L, stall.ResidualExecutionDriftTicks);
            Assert.True(stall.HasDiscontinuity);

            var steady = tracker.ObserveFrame(0.02f, 0.02f, 0.04f, 1, 0);
            Assert.False(steady.HasDiscontinuity);
            Assert.Equal(3L, tracker.CurrentDriftTicks);
            Assert.Equal(1L, tracker.ClampEventCount);
            Assert.Equal(3L, tracker.MaximumAbsoluteDriftTicks);

            // A dropped snapshot sample alone breaks the timeline too.
            Assert.True(tracker.ObserveFrame(0.02f, 0.02f, 0.04f, 1, 1).HasDiscontinuity);
        }
    }
}
