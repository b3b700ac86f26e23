using System.Threading.Tasks;
using SOLVEDEX.Replays;
using Xunit;

namespace Solvedex.Tests.Replays
{
    public sealed class ReplayCaptureSinkTests
    {
        static void EmptyFrame(PlayableOnlineRuntime.ReplayCaptureSink sink)
        {
            if (!sink.WantsFrame) return;
            PlayableOnlineRuntime.ReplayCaptureFrame frame = sink.BeginFrame(1, 12.5f);
            for (int i = 0; i < 6; i++) frame.Put(0);
            sink.EndZone(frame);
            sink.BeginGroup();
            for (int seat = 0; seat < sink.Seats; seat++)
            {
                frame.Put(seat);
                frame.Put(255);
                for (int i = 2; i < 20; i++) frame.Put(i == 13 ? -1 : 0);
                sink.EndRow(frame);
            }
            sink.EndGroup();
            for (int group = 0; group < 3; group++) { sink.BeginGroup(); sink.EndGroup(); }
            sink.EndFrame();
        }

        [Fact]
        public async Task TwoCapturedRoundsReadBackThroughThePackageReader()
        {
            var sink = new PlayableOnlineRuntime.ReplayCaptureSink(35, "release-1", 2);
            var match = new PlayableOnlineMatchFrame { WinnerSlot = -1 };
            uint tick = 7;
            for (int round = 0; round < 2; round++)
            {
                sink.BeginRound((byte)(round + 1), "Arena" + round, 99u + (uint)round);
                // 130 ticks: two blocks in each round, the first of 120 ticks.
                for (int i = 0; i < 130; i++, tick++)
                {
                    sink.BeginTick(tick);
                    if (i == 3)
                    {
                        match.SetScore(1, round + 1);
                        sink.AppendEvent(new PlayableOnlineEventFrame { Type = PlayableOnlineEventType.DiscThrown, SubjectSlot = 1, OtherSlot = -1, EntityId = 4 }, in match);
                        sink.AppendEmote(tick, 0, "emote_gg");
                    }
                    // Two even ticks left without a frame repeat the previous one, the last at the
                    // round's close.
                    if (i != 41 && i != 129) EmptyFrame(sink);
                }
                if (round == 0) sink.EndRound();
            }
            sink.Finish();
            byte[] bytes = await sink.Completion;

            var admission = new ReplayAdmission(35, "release-1", new[] { new[] { "emote_gg" }, new[] { "emote_gg" } });
            using (ReplayPacket packet = ReplayPacketReader.Read(bytes, admission))
            {
                Assert.Equal(2, packet.Rounds.Length);
                Assert.Equal(7u, packet.Rounds[0].FirstTick);
                Assert.Equal(137u, packet.Rounds[1].FirstTick);
                Assert.Equal("Arena1", packet.Rounds[1].MapKey);
                Assert.Equal(130, packet.Frames.Length);
                Assert.Equal(2, packet.Events.Length);
                Assert.Equal(new[] { 0, 2 }, packet.Scores[1].Points);
                Assert.Equal(2, packet.Emotes.Length);
            }
        }

        [Fact]
        public void AnEvenTickLeftWithoutAFrameBreaksTheCapture()
        {
            var sink = new PlayableOnlineRuntime.ReplayCaptureSink(35, "release-1", 2);
            sink.BeginRound(1, "Arena", 1u);
            sink.BeginTick(10);
            Assert.Throws<System.InvalidOperationException>(() => sink.BeginTick(11));
        }
    }
}
