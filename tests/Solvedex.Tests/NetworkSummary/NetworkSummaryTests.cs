using System;
using System.Text;
using Xunit;

namespace Solvedex.Tests.NetworkSummary
{
    public sealed class NetworkSummaryTests
    {
        [Fact]
        public void LeResumeServeurNePorteQueLesSiegesEnregistresEtLesChiffresDeSaPartie()
        {
            double clock = 100d;
            var recorder = new PlayableOnlineServerNetworkRecorder(3, () => clock);
            recorder.Begin(10d, 0b101, new[] { 60, 60, 40 }, 7, 2, 0b100);
            Assert.Null(recorder.Peer(1));
            recorder.Peer(0).ObserveMotorInputDropped(5, 1);
            recorder.Peer(0).ObserveMotorInputDropped(6, 2);
            for (int i = 1; i <= 20; i++)
            {
                clock += i == 20 ? 0.1 : 0.016;
                recorder.ObserveFrame(0.016f, 0d, true);
            }
            recorder.ObserveStall();
            var seats = new PlayableOnlinePeerTelemetrySnapshot[3];
            seats[2].RttSamples = 4;
            seats[2].RttMilliseconds.P95 = 80d;

            MatchNetworkSummaryData data = recorder.Capture(70d, DateTimeOffset.UnixEpoch, "completed", 10, 2, seats);
            Assert.Equal(60d, data.DurationSeconds);
            Assert.Equal(2, data.Humans);
            Assert.Equal(1, data.Bots);
            Assert.Equal(20, data.Frames);
            Assert.Equal(16000, data.FrameUsP95);
            Assert.Equal(100000, data.FrameUsMax);
            Assert.Equal(1, data.Stalls);
            Assert.Equal(3, data.SnapshotSamplesDropped);
            Assert.Equal(0, data.ReliableTransitionSendDeferrals);
            Assert.Equal(new[] { 0, 2 }, data.Peers.ConvertAll(p => p.Seat).ToArray());
            Assert.Equal(80d, data.Peers[1].RttMsP95);
            Assert.Equal(" inputDrops=0:2,2:0", SOLVEDEX.Net.Skeleton.PlayableOnlineInputDropLog.Segment(
                data.Peers, seat => recorder.Peer(seat).RepetitionDrops));

            data.MatchId = "mth_0123456789abcdef0123456789abcdef";
            string body = Encoding.UTF8.GetString(MatchNetworkSummaryCanonicalizer
                .CreateEnvelope(data, Encoding.UTF8.GetBytes("secret")).CopyHttpBodyUtf8());
            Assert.Contains("\"peers\":[{\"seat\":0,", body);
            Assert.Contains("\"rtt_ms_p95\":80,", body);

            recorder.End();
            Assert.Null(recorder.Peer(0));
        }

        [Theory]
        [InlineData(0L, 0d, 0d, 8d)]
        [InlineData(3L, 20d, 5d, 3d)]
        [InlineData(3L, 200d, 50d, 4d)]
        [InlineData(3L, 2000d, 500d, 30d)]
        public void LeDelaiDeSilenceSuitLAllerRetourEntreSesBornes(long samples, double srtt, double rttvar, double expected)
        {
            Assert.Equal(expected, PlayableOnlinePeerLivenessPolicy.ResolveTimeoutSeconds(samples, srtt, rttvar), 6);
        }
    }
}
