using System;
using System.Reflection;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Net.Transport;
using Unity.Networking.Transport;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.OnlineMatch
{
    [Collection("Environment")]
    public class HandoffStartTests
    {
        static PlayableOnlineCustomGameSnapshot TwoSeats() => new PlayableOnlineCustomGameSnapshot(
            3u, 0, 5, new[] { 0, 1, -1, -1, -1, -1 }, new int[6], 0b11, 0b11, 0, 0, new int[6], 11, false);

        static void Disarm()
        {
            PlayableOnlineHandoff.TryTake(out _);
            typeof(PlayableOnlineHandoff).GetField("armed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        // A server lease borrows only the human seats that hold a connection; a roster that does
        // not match the seats stops the start and leaves no runtime behind.
        [Theory]
        [InlineData(2, true)]
        [InlineData(3, false)]
        public void A_server_lease_starts_the_runtime_only_with_one_roster_entry_per_seat(int rosterSeats, bool started)
        {
            UtpDriverOwner owner = UtpDriverFactory.Create();
            NetworkEndpoint.TryParse("127.0.0.1", 9, out NetworkEndpoint endpoint, NetworkFamily.Ipv4);
            var connections = new[] { owner.Connect(endpoint), default(NetworkConnection) };
            var roster = PlayableOnlineParticipantRoster.Freeze(new string[rosterSeats], rosterSeats, false);
            try
            {
                PlayableOnlineHandoff.Arm();
                Assert.Equal(1, PlayableOnlineHandoff.PublishServer(owner, connections, TwoSeats(), roster,
                    new DedicatedServerEmptyShutdownPolicy(() => 0d, 30d), 0b10));
                Assert.Throws<InvalidOperationException>(() =>
                    PlayableOnlineHandoff.PublishClient(owner, connections[0], 0, TwoSeats(), null));

                Assert.Equal(started, PlayableOnlineRuntime.StartFromPendingHandoff());
                PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
                if (runtime != null) UnityEngine.Object.DestroyImmediate(runtime.gameObject);
                Assert.False(PlayableOnlineHandoff.IsPublished);
            }
            finally
            {
                Disarm();
            }
        }
    }
}
