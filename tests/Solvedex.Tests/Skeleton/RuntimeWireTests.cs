using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class RuntimeWireTests
    {
        static DataStreamReader AfterType(DataStreamWriter writer)
        {
            var bytes = new NativeArray<byte>(writer.Length, Allocator.Temp);
            NativeArray<byte>.Copy(writer.AsNativeArray(), 0, bytes, 0, writer.Length);
            var reader = new DataStreamReader(bytes);
            reader.ReadByte();
            return reader;
        }

        [Fact]
        public void A_rejoin_invite_reads_back_and_a_winner_outside_the_roster_is_refused()
        {
            var invite = new RejoinInviteV28
            {
                RoundNumber = 3, Epoch = 7, RematchEpoch = 1, BotMask = 0b10, WinnerSlot = -1,
                PackedScores = new[] { 5, -2, 0 }
            };
            var writer = new DataStreamWriter(RejoinInviteWireV28.MessageBytes(3), Allocator.Temp);
            Assert.True(RejoinInviteWireV28.TryWrite(ref writer, ref invite, 3));
            var reader = AfterType(writer);
            var read = default(RejoinInviteV28);
            string refusal = null;
            Assert.True(RejoinInviteWireV28.TryRead(ref reader, 3, ref read, ref refusal));
            Assert.Equal(new[] { 5, -2, 0 }, read.PackedScores);
            Assert.Equal(-1, read.WinnerSlot);
            Assert.Equal(3, read.RoundNumber);

            invite.WinnerSlot = 3;
            Assert.NotNull(RejoinInviteWireV28.DescribeViolation(ref invite, 3));
        }

        [Theory]
        [InlineData(new byte[] { 1, 2, 0, 0, 0, 0 }, true)]
        [InlineData(new byte[] { 1, 0, 2, 0, 0, 0 }, false)]
        [InlineData(new byte[] { 64, 0, 0, 0, 0, 0 }, false)]
        public void Match_awards_keep_each_actor_list_closed_by_its_first_zero(byte[] ids, bool valid)
        {
            Assert.Equal(valid, PlayableOnlineMatchAwardWireV19.TryCreate(9u, 2, ids, out _));
        }
    }
}
