using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class BotScheduleTests
    {
        static List<float> Draw(uint seed, ulong stream, int count)
        {
            var random = new BotPrivateRandom(seed, stream);
            var values = new List<float>();
            for (int i = 0; i < count; i++) values.Add(random.Value());
            return values;
        }

        [Fact]
        public void PrivateStreamsRepeatPerSeedAndStreamAndStayApart()
        {
            Assert.Equal(Draw(42u, 6ul, 16), Draw(42u, 6ul, 16));
            Assert.NotEqual(Draw(42u, 6ul, 16), Draw(42u, 7ul, 16));
            Assert.NotEqual(Draw(42u, 6ul, 16), Draw(43u, 6ul, 16));

            var random = new BotPrivateRandom(7u, 10ul);
            var seen = new HashSet<int>();
            for (int i = 0; i < 400; i++)
            {
                float value = random.Value();
                Assert.InRange(value, 0f, 0.99999994f);
                int pick = random.Range(0, 3);
                Assert.InRange(pick, 0, 2);
                seen.Add(pick);
            }
            Assert.Equal(3, seen.Count);
            Assert.Equal(800, random.Draws);
            // An empty range answers its minimum and spends no draw.
            Assert.Equal(5, random.Range(5, 5));
            Assert.Equal(800, random.Draws);
        }

        [Theory]
        [InlineData(10u, 10u, true)]
        [InlineData(11u, 10u, true)]
        [InlineData(9u, 10u, false)]
        [InlineData(3u, 0xFFFFFFFEu, true)]   // the tick wrapped past the due tick
        [InlineData(0xFFFFFFFEu, 3u, false)]  // the due tick wrapped, the tick has not
        public void DueTicksCompareAcrossTheWrap(uint tick, uint due, bool expected)
        {
            Assert.Equal(expected, BotTickSchedule.IsDue(tick, due));
        }

        [Theory]
        [InlineData(0.1, 0.02f, 5u)]          // 5.0000001 steps with a float step counts as 5
        [InlineData(0.45f, 1.0 / 60, 27u)]
        [InlineData(0.5, 0.3, 2u)]            // a partial step rounds up
        [InlineData(0.0, 0.02f, 0u)]
        [InlineData(-1.0, 0.02f, 0u)]
        public void WaitsBecomeWholeTicks(double seconds, double step, uint expected)
        {
            Assert.Equal(expected, BotTickSchedule.StepsFor(seconds, step));
        }

        [Fact]
        public void CoroutineWaitsResumeOnTheTicksUnityWould()
        {
            // yield null in the brain resumes next tick; a WaitForSeconds begun in the brain is
            // seen one tick after it ends; one begun at a resume ends its own length later.
            Assert.Equal(101u, BotTickSchedule.FirstYieldResume(100u));
            Assert.Equal(151u, BotTickSchedule.WaitForSecondsFromBrain(100u, 1.0, 0.02f));
            Assert.Equal(150u, BotTickSchedule.WaitForSecondsFromResume(100u, 1.0, 0.02f));
        }

        [Theory]
        [InlineData(20, 0.5, 10.0)]
        [InlineData(20, 0.95, 19.0)]
        [InlineData(20, 0.99, 20.0)]
        [InlineData(1, 0.5, 1.0)]
        public void CostPercentilesTakeTheNearestRank(int count, double percentile, double expected)
        {
            var sorted = new double[count];
            for (int i = 0; i < count; i++) sorted[i] = i + 1;
            Assert.Equal(expected, BotBrainTickCostWindow.NearestRank(sorted, count, percentile));
        }

        [Fact]
        public void CostWindowAsksForAFlushWhenFullAndStartsAgainEmpty()
        {
            var window = new BotBrainTickCostWindow(3);
            Assert.False(window.Record(100, 0));
            Assert.False(window.Record(-5, 0));
            Assert.True(window.Record(300, 64));
            Assert.True(window.TryFlush("minute", 2, out string line));
            Assert.Contains("seats=2 ticks=3", line);
            Assert.Contains("p50Us=100.0", line);
            Assert.Contains("maxUs=300.0", line);
            Assert.False(window.TryFlush("end", 2, out line));
            Assert.Null(line);
        }
    }
}
