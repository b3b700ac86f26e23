using System.Text;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class MatchTraceFormatTests
    {
        [Fact]
        public void Crc32IsTheIeeeChecksumAndContinues()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0xCBF43926u, MatchTraceFormat.Crc32(data, 0, data.Length));
            uint head = MatchTraceFormat.Crc32(data, 0, 4);
            Assert.Equal(0xCBF43926u, MatchTraceFormat.Crc32Update(head, data, 4, 5));
        }

        [Fact]
        public void TransposeGroupsBytesByPositionAndDetransposeUndoesIt()
        {
            byte[] records = { 1, 2, 3, 4, 5, 6 };
            byte[] grouped = new byte[6];
            MatchTraceFormat.Transpose(records, 0, 3, 2, grouped, 0);
            Assert.Equal(new byte[] { 1, 3, 5, 2, 4, 6 }, grouped);
            byte[] back = new byte[6];
            MatchTraceFormat.Detranspose(grouped, 0, 3, 2, back, 0);
            Assert.Equal(records, back);
        }

        [Fact]
        public void StreamIdsAndIndicesMapBothWays()
        {
            for (int index = 0; index < MatchTraceFormat.StreamCount; index++)
            {
                Assert.Equal(index, MatchTraceFormat.StreamIndex(MatchTraceFormat.StreamId(index)));
                Assert.True(MatchTraceFormat.RecordSize(index) > 0);
            }
        }
    }
}
