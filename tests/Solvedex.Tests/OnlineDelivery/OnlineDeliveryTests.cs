using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Simulation.Motor;
using Unity.Collections;
using Xunit;

namespace Solvedex.Tests.OnlineDelivery
{
    public class OnlineDeliveryTests
    {
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        const string AccountId = "solvedex_fedcba9876543210fedcba9876543210";

        sealed class Clock : IMatchResultDeliveryClock
        {
            public double RealtimeSeconds { get; set; }
            public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UnixEpoch.AddYears(56);
        }

        sealed class Attempt : IMatchResultTransportAttempt
        {
            public bool IsCompleted => true;
            public bool TransportFailure { get; set; }
            public long StatusCode { get; set; }
            public void Dispose() { }
        }

        sealed class Transport : IMatchResultAttemptTransport
        {
            public readonly Queue<Attempt> Replies = new Queue<Attempt>();
            public int Posts;
            public IMatchResultTransportAttempt Begin(byte[] bodyUtf8) { Posts++; return Replies.Dequeue(); }
        }

        static MatchResultDeliveryEvent TickUntilEvent(MatchResultDeliveryCoordinator coordinator, Clock clock)
        {
            for (int i = 0; i < 100; i++)
            {
                MatchResultDeliveryEvent e = coordinator.Tick();
                if (e != null) return e;
                clock.RealtimeSeconds += 0.5;
            }
            return null;
        }

        [Fact]
        public void ResultIsRetriedOnServerErrorThenAcknowledgedAndTheDrainEnds()
        {
            var clock = new Clock();
            var transport = new Transport();
            transport.Replies.Enqueue(new Attempt { StatusCode = 503 });
            transport.Replies.Enqueue(new Attempt { StatusCode = 201 });
            var coordinator = new MatchResultDeliveryCoordinator(new MatchResultDeliveryState(), transport, clock);
            Assert.True(coordinator.TryEnqueue(new AttestedMatchEnvelope(MatchId, "sig", new byte[] { 1 }), out _));
            coordinator.BeginDrain();
            Assert.True(coordinator.ShouldDelayQuit());

            Assert.Equal(MatchResultDeliveryEventKind.RetryScheduled, TickUntilEvent(coordinator, clock).Kind);
            Assert.Equal(MatchResultDeliveryEventKind.Acknowledged, TickUntilEvent(coordinator, clock).Kind);
            Assert.Equal(2, transport.Posts);
            Assert.False(coordinator.HasPending);
            Assert.False(coordinator.ShouldDelayQuit());
            Assert.False(coordinator.DrainTimedOut);
        }

        [Fact]
        public void DrainGivesUpOnAPendingResultAfterItsCeiling()
        {
            var clock = new Clock();
            var transport = new Transport();
            var coordinator = new MatchResultDeliveryCoordinator(new MatchResultDeliveryState(), transport, clock);
            coordinator.TryEnqueue(new AttestedMatchEnvelope(MatchId, "sig", new byte[] { 1 }), out _);
            coordinator.BeginDrain();
            clock.RealtimeSeconds = MatchResultDeliveryCoordinator.PendingDrainMaximumSeconds + 1;
            Assert.False(coordinator.ShouldDelayQuit());
            Assert.True(coordinator.DrainTimedOut);
        }

        [Theory]
        [InlineData(100u, 98u, 99u, true)]
        [InlineData(100u, 99u, 98u, false)]   // out of order
        [InlineData(100u, 101u, 0u, false)]   // after the command
        public void CausalEdgeTailRoundTripsOnlyOrderedEdges(uint clientTick, uint first, uint second, bool valid)
        {
            var edges = new[]
            {
                new PlayableOnlineCausalEdgeRecord { Tick = first, MoveX = 5, AimY = -3, Buttons = 1 },
                new PlayableOnlineCausalEdgeRecord { Tick = second, Buttons = 2 }
            };
            int count = second == 0u ? 1 : 2;
            bool writable = PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(in edges[0], clientTick, 0u)
                && (count == 1 || PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(in edges[1], clientTick, edges[0].Tick));
            Assert.Equal(valid, writable);
            if (!valid) return;

            var writer = new DataStreamWriter(64, Allocator.Temp);
            PlayableOnlineCausalEdgeProtocol.Write(ref writer, edges, count, clientTick);
            var reader = new DataStreamReader(writer.AsNativeArray());
            var scratch = new PlayableOnlineCausalEdgeRecord[4];
            Assert.True(PlayableOnlineCausalEdgeProtocol.TryRead(ref reader, clientTick, scratch, out int read));
            Assert.Equal(count, read);
            Assert.Equal(first, scratch[0].Tick);
            Assert.Equal((sbyte)5, scratch[0].MoveX);
            Assert.Equal((sbyte)-3, scratch[0].AimY);
        }

        [Fact]
        public void RosterFrozenIsSignedOnceAndCoalescedWhileQueued()
        {
            byte[] secret = Encoding.UTF8.GetBytes("a-test-secret-of-at-least-thirty-two-chars");
            var coordinator = new MatchSeatEventDeliveryCoordinator(MatchId, () => (byte[])secret.Clone(),
                new NoSeatTransport(), () => 0d, () => DateTimeOffset.UnixEpoch);
            var seats = new[] { new MatchSeatEventSeat(0, AccountId) };
            Assert.True(coordinator.TryEnqueue(MatchSeatEventKind.RosterFrozen, seats, out MatchSeatEventItem item, out _));
            Assert.False(coordinator.TryEnqueue(MatchSeatEventKind.RosterFrozen, seats, out MatchSeatEventItem again, out string failure));
            Assert.Equal("roster-deja-en-file", failure);
            Assert.Same(item, again);
            Assert.False(coordinator.TryEnqueue(MatchSeatEventKind.SeatLeft, new[] { new MatchSeatEventSeat(9, AccountId) }, out _, out _));
        }

        sealed class NoSeatTransport : IMatchSeatEventTransport
        {
            public IMatchSeatEventAttempt Begin(byte[] bodyUtf8) => throw new InvalidOperationException();
        }

        [Fact]
        public void RoundRandomStreamsRepeatForTheSameSeedAndStayInRange()
        {
            var a = new PlayableOnlineRoundRandomV15(42u);
            var b = new PlayableOnlineRoundRandomV15(42u);
            for (int i = 0; i < 200; i++)
            {
                int value = a.Range(3, 7);
                Assert.Equal(value, b.Range(3, 7));
                Assert.InRange(value, 3, 6);
            }
            Assert.NotEqual(new PlayableOnlineRoundRandomV15(1u).NextUInt(), new PlayableOnlineRoundRandomV15(2u).NextUInt());
        }

        [Theory]
        [InlineData(0.5f, 1f, true)]
        [InlineData(0f, 1f, false)]
        [InlineData(0.5f, 0f, false)]
        public void MotorConfigValidatesTheCapturedColliderRadius(float localRadius, float scale, bool valid)
        {
            PlayerMotorConfig config = PlayerMotorConfig.CreateLegacyDefaults(0.02f, localRadius, scale);
            Assert.Equal(valid, config.TryValidate(out PlayerMotorConfigValidationError error));
            Assert.Equal(valid, error == PlayerMotorConfigValidationError.None);
        }

        [Fact]
        public void PredictedGuessIsRejectedOnceItsInputIsAcknowledgedWithoutPendingReliablePrefix()
        {
            var ledger = new PlayableOnlinePredictedWorldActionLedger();
            Assert.True(ledger.TryRegister(PlayableOnlinePredictedWorldActionKind.Destroyed, 7, 10u, 0d, 2d));
            var rejected = new List<PlayableOnlinePredictedWorldActionEntry>();
            Assert.Equal(0, ledger.CollectRejected(9u, 0.1d, false, rejected));
            Assert.Equal(0, ledger.CollectRejected(10u, 0.1d, true, rejected));
            Assert.Equal(1, ledger.CollectRejected(10u, 0.1d, false, rejected));
            Assert.False(ledger.Contains(PlayableOnlinePredictedWorldActionKind.Destroyed, 7));
        }
    }
}
