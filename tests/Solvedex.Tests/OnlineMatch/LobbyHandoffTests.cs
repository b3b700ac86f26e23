using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.OnlineMatch
{
    [Collection("Environment")]
    public class LobbyHandoffTests
    {
        const int MaximumCastIndex = 11;
        static readonly byte[] Fingerprint = OnlineCastCatalogFingerprint.Compute(new[] { "violo", "noyo", "ziggy" }, new string[0]);

        // The menu's lobby client joins a lobby server over loopback as seat 0, picks a free cast
        // and readies; at MatchStart it hands its connection to the gameplay runtime, which the
        // menu then starts (NetworkMenuRuntimeController.PollLobby).
        [Fact]
        public void A_lobby_client_joins_readies_and_hands_its_connection_to_one_runtime()
        {
            ushort port = FreePort();
            string savedSeats = Environment.GetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS");
            string savedVersion = Environment.GetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION");
            FieldInfo pump = typeof(WalkingSkeletonProcess).Assembly.GetType("SOLVEDEX.Net.Skeleton.TwoPlayerLobbyProcess")
                .GetField("runServerLoopPumpForTests", BindingFlags.NonPublic | BindingFlags.Static);
            bool stop = false;
            pump.SetValue(null, new Func<bool>(() => !Volatile.Read(ref stop)));
            var go = new GameObject("NetworkMenu");
            try
            {
                // The lobby server runs in this process without the playable handoff (one lease
                // at a time): it speaks the menu client's protocol through its version setting.
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS", "2");
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION", NetProtocol.ProtocolVersion.ToString());
                Task<int> server = Task.Run(() => Run("server", port));
                Thread.Sleep(300);
                InteractiveLobbyClient lobby = go.AddComponent<InteractiveLobbyClient>();
                Assert.True(lobby.Begin("127.0.0.1", port, TransportKind.Udp, null, null, null, MaximumCastIndex, Fingerprint));
                Task<int> guest = null;
                bool selected = false, readied = false;
                var clock = Stopwatch.StartNew();
                while (!lobby.IsMatchReady && lobby.FailureReason == null && clock.Elapsed.TotalSeconds < 30)
                {
                    PlayerLoopDriver.RunFrame();
                    Thread.Sleep(5);
                    if (lobby.State != InteractiveLobbyClientState.Joined && lobby.State != InteractiveLobbyClientState.ConfigurationFrozen) continue;
                    if (guest == null) guest = Task.Run(() => Run("client", port));
                    PlayableOnlineCustomGameSnapshot game = lobby.CustomGame;
                    if (game.ActorCount < 2) continue;
                    // The guest readies on its own; the host's Ready then completes the roster and
                    // the server launches at once (a launch order sent after it is refused).
                    if (!selected) selected = lobby.UpdateSelection(FreeCast(game), 0);
                    else if (!readied && game.HasSelection(0) && game.IsReady(1)) readied = lobby.SetReady(true);
                }
                Assert.Null(lobby.FailureReason);
                Assert.True(lobby.IsMatchReady);
                Assert.Equal(0, lobby.LocalSlot);

                Assert.True(PlayableOnlineRuntime.StartFromPendingHandoff());
                Assert.Equal(0, PlayableOnlineRuntime.Instance.LocalSlot);
                Assert.Equal(2, PlayableOnlineRuntime.Instance.SessionActorCount);
                Assert.False(PlayableOnlineRuntime.StartFromPendingHandoff());
                UnityEngine.Object.DestroyImmediate(PlayableOnlineRuntime.Instance.gameObject);
                Volatile.Write(ref stop, true);
                Assert.True(Task.WaitAll(new Task[] { server, guest }, 20000));
            }
            finally
            {
                Volatile.Write(ref stop, true);
                UnityEngine.Object.DestroyImmediate(go);
                pump.SetValue(null, null);
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS", savedSeats);
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION", savedVersion);
                PlayableOnlineHandoff.TryTake(out _);
                typeof(PlayableOnlineHandoff).GetField("armed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
        }

        static int FreeCast(PlayableOnlineCustomGameSnapshot game)
        {
            for (int cast = 0; ; cast++)
            {
                bool taken = false;
                for (int seat = 1; seat < PlayableOnlineCustomGameSnapshot.SeatCount; seat++)
                    taken |= game.IsOccupied(seat) && game.GetCastIndex(seat) == cast;
                if (!taken) return cast;
            }
        }

        static int Run(string role, ushort port)
        {
            ProcessBootstrapDecision decision = NetBootstrap.Decide(new[]
            {
                "Solvedex", "-batchmode", "-nographics", "-solvedex-net-role", role, "-solvedex-net-environment", "development",
                "-solvedex-net-address", "127.0.0.1", "-solvedex-net-port", port.ToString(), "-solvedex-net-skeleton",
            }, out _, out _);
            return WalkingSkeletonProcess.Run(decision, MaximumCastIndex, Fingerprint);
        }

        static ushort FreePort()
        {
            using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)udp.LocalEndPoint).Port;
        }
    }
}
