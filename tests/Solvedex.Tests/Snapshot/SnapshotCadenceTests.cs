using Xunit;

namespace Solvedex.Tests.Snapshot
{
    public class SnapshotCadenceTests
    {
        // Over one second of 60 server ticks, a peer gets exactly its rate in snapshots.
        [Theory]
        [InlineData(60)]
        [InlineData(40)]
        [InlineData(30)]
        [InlineData(20)]
        public void A_peer_gets_its_rate_in_snapshots_per_second_of_server_ticks(int rateHz)
        {
            int emitted = 0;
            for (uint tick = 1; tick <= 60; tick++)
                if (PlayableOnlineTickEmissionScheduler.ShouldEmitSnapshotAtTick(rateHz, tick)) emitted++;
            Assert.Equal(rateHz, emitted);
        }
    }
}
