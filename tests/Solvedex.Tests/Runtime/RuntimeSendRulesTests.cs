using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Runtime
{
    public class RuntimeSendRulesTests
    {
        // A full send queue (-5) drops on the best-effort lanes and is retried on the reliable
        // ones; a closed or unknown connection fails that peer, except on the client's single
        // command stream; any other negative status is fatal.
        [Theory]
        [InlineData(PlayableOnlineSendLane.ControlHeartbeat, 0, PlayableOnlineSendDisposition.Proceed)]
        [InlineData(PlayableOnlineSendLane.ControlHeartbeat, -5, PlayableOnlineSendDisposition.Drop)]
        [InlineData(PlayableOnlineSendLane.BestEffort, -5, PlayableOnlineSendDisposition.DropBestEffort)]
        [InlineData(PlayableOnlineSendLane.CriticalEvent, -5, PlayableOnlineSendDisposition.DeferredFlowControl)]
        [InlineData(PlayableOnlineSendLane.ServerNoticeReliable, -5, PlayableOnlineSendDisposition.NeedsSessionCycle)]
        [InlineData(PlayableOnlineSendLane.CriticalEvent, -3, PlayableOnlineSendDisposition.SendStateRejected)]
        [InlineData(PlayableOnlineSendLane.InputCommand, -3, PlayableOnlineSendDisposition.Fatal)]
        [InlineData(PlayableOnlineSendLane.ServerNoticeReliable, -4, PlayableOnlineSendDisposition.LocalSendContractDefect)]
        public void A_transport_status_resolves_per_lane(
            PlayableOnlineSendLane lane, int status, PlayableOnlineSendDisposition expected)
        {
            Assert.Equal(expected, PlayableOnlineBackpressurePolicy.ResolveBegin(lane, status));
            Assert.Equal(expected, PlayableOnlineBackpressurePolicy.ResolveEnd(lane, status));
        }

        [Fact]
        public void A_transition_pair_stays_pending_until_its_end_send_is_accepted()
        {
            var outbox = new PlayableOnlineReliableTransitionOutbox();
            outbox.Arm(0b101u);
            Assert.Equal(PlayableOnlineSendDisposition.RetryLater, outbox.ObserveEnd(0, -5));
            Assert.True(outbox.IsPending(0));
            Assert.Equal(PlayableOnlineSendDisposition.Accepted, outbox.ObserveEnd(0, 12));
            Assert.False(outbox.IsPending(0));
            Assert.Equal(0b100u, outbox.PendingPairMask);
        }

        [Fact]
        public void A_reset_anchor_drops_the_events_past_it_and_keeps_the_order()
        {
            var queue = new PlayableOnlineCriticalEventQueue(4, "test");
            for (uint id = 1; id <= 4; id++)
            {
                Assert.True(queue.TryEnqueue(new PlayableOnlineEventFrame { EventId = id }));
            }
            Assert.False(queue.TryEnqueue(new PlayableOnlineEventFrame { EventId = 5 }));
            Assert.True(queue.TryDequeue(out PlayableOnlineEventFrame first));
            Assert.Equal(1u, first.EventId);

            Assert.Equal(1, queue.ResetAnchor(3));
            Assert.Equal(3u, queue.LastEnqueuedEventId);
            Assert.True(queue.IsCausallyValidAtSnapshot(10, 3));
            Assert.False(queue.IsCausallyValidAtSnapshot(10, 4));
            Assert.True(queue.TryDequeue(out PlayableOnlineEventFrame next));
            Assert.Equal(2u, next.EventId);
            Assert.Equal(1, queue.Count);
        }

        // Emissions past the per-step cap are dropped with their time, so the remainder carried
        // to the next step stays below one interval.
        [Theory]
        [InlineData(0.0, 0.6, 0.25, 1, 1, 1, 0.1)]
        [InlineData(0.2, 0.06, 0.25, 1, 1, 0, 0.01)]
        [InlineData(0.0, 0.1, 0.25, 1, 0, 0, 0.1)]
        public void The_cadence_fires_due_emissions_up_to_its_cap(
            double carried, double elapsed, double interval, int cap,
            int emissions, int dropped, double remaining)
        {
            PlayableOnlineElapsedCadenceStep step =
                PlayableOnlineElapsedCadenceScheduler.Schedule(carried, elapsed, interval, cap);
            Assert.Equal(emissions, step.EmissionCount);
            Assert.Equal(dropped, step.DroppedEmissionCount);
            Assert.Equal(remaining, step.RemainingSeconds, 6);
        }
    }
}
