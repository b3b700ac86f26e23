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
        static PlayableOnlineCustomGameSnapshot TwoSeats(bool matchmade = false) => new PlayableOnlineCustomGameSnapshot(
            3u, 0, 5, new[] { 0, 1, -1, -1, -1, -1 }, new int[6], 0b11, 0b11, 0, 0, new int[6], 11, matchmade);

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

        // A matchmade server asked for a trace records it only into a rooted local folder when
        // it is not a hosted match.
        [Theory]
        [InlineData(true, "MATCH_TRACE_ON")]
        [InlineData(false, "MATCH_TRACE_OFF reason=recorder-no-destination")]
        public void A_server_match_trace_opens_only_with_a_rooted_sink(bool rooted, string expected)
        {
            string sink = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "solvedex-t3-" + Guid.NewGuid().ToString("N"));
            string savedTrace = Environment.GetEnvironmentVariable("SOLVEDEX_MATCH_TRACE");
            string savedSink = Environment.GetEnvironmentVariable("SOLVEDEX_MATCH_TRACE_SINK_DIR");
            FieldInfo opened = typeof(PlayableOnlineRuntime).GetField("matchTraceOpenedInProcess", BindingFlags.NonPublic | BindingFlags.Static);
            string heard = null;
            Application.LogCallback listener = (line, stack, type) =>
            {
                if (line.StartsWith("[SOLVEDEXNet] MATCH_TRACE_O", StringComparison.Ordinal)) heard = line;
            };
            Application.logMessageReceived += listener;
            try
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_MATCH_TRACE",
                    "{\"v\":1,\"trace_id\":\"trc_0123456789abcdef0123456789abcdef\",\"nature\":\"casual\",\"scope\":\"players\",\"demo_mask\":1}");
                Environment.SetEnvironmentVariable("SOLVEDEX_MATCH_TRACE_SINK_DIR", rooted ? sink : "traces");
                PlayableOnlineHandoff.Arm();
                PlayableOnlineHandoff.PublishServer(UtpDriverFactory.Create(), new NetworkConnection[2], TwoSeats(true),
                    PlayableOnlineParticipantRoster.Freeze(new[] { "solvedex_a", "solvedex_b" }, 2, true),
                    new DedicatedServerEmptyShutdownPolicy(() => 0d, 30d), 0);

                Assert.True(PlayableOnlineRuntime.StartFromPendingHandoff());
                UnityEngine.Object.DestroyImmediate(PlayableOnlineRuntime.Instance.gameObject);
                Assert.StartsWith("[SOLVEDEXNet] " + expected, heard);
            }
            finally
            {
                Application.logMessageReceived -= listener;
                opened.SetValue(null, false);
                Environment.SetEnvironmentVariable("SOLVEDEX_MATCH_TRACE", savedTrace);
                Environment.SetEnvironmentVariable("SOLVEDEX_MATCH_TRACE_SINK_DIR", savedSink);
                if (System.IO.Directory.Exists(sink)) System.IO.Directory.Delete(sink, true);
                Disarm();
            }
        }
    }
}
