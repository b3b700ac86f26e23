using System;
using System.Threading.Tasks;
using SOLVEDEX.Replays;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.OnlineMatch
{
    public class ReplayPlayerTests
    {
        // A replay opens only under a lease that ends within 30 s and with one name per seat; a
        // refused lease wipes the packet it was handed.
        [Theory]
        [InlineData(-1d, 2)]
        [InlineData(31d, 2)]
        [InlineData(10d, 3)]
        public async Task A_replay_lease_is_refused_and_its_packet_wiped(double secondsLeft, int names)
        {
            var go = new GameObject("Replay");
            try
            {
                ReplayPlayer player = go.AddComponent<ReplayPlayer>();
                ReplaySnapshotView view = go.AddComponent<ReplaySnapshotView>();
                var admission = new ReplayAdmission(35, "r1", new[] { new[] { "wave" }, new[] { "wave" } });
                byte[] packet = { 1, 2, 3, 4 };
                double deadline = Time.realtimeSinceStartupAsDouble + secondsLeft;

                var refusal = await Assert.ThrowsAsync<ArgumentException>(() =>
                    player.OpenOwnedAsync(packet, admission, new string[names], deadline, "g1", view));
                Assert.Equal("replay_lease_invalid", refusal.Message);
                Assert.All(packet, b => Assert.Equal(0, b));
                Assert.Null(player.Packet);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}
