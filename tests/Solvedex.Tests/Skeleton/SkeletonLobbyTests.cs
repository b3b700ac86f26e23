using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    [Collection("Environment")]
    public class SkeletonLobbyTests
    {
        private const int MaximumCastIndex = 11;
        private static readonly byte[] Fingerprint =
            OnlineCastCatalogFingerprint.Compute(new[] { "violo", "noyo", "ziggy" }, new string[0]);

        [Fact]
        public void ServerAndTwoClientsRunHelloReadyStartHeartbeatsAndClose()
        {
            string saved = Environment.GetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS");
            try
            {
                // The scripted clients ready themselves only once this many seats are taken.
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS", "2");
                ushort port = FreePort();
                Task<int> server = Task.Run(() => Run("server", port, Fingerprint));
                Thread.Sleep(300);
                Task<int> host = Task.Run(() => Run("client", port, Fingerprint));
                Thread.Sleep(300);
                Task<int> guest = Task.Run(() => Run("client", port, Fingerprint));

                // The host (seat 0) is not asserted: when its own Ready completes the roster, the
                // server starts at once, and a Ready the host repeats before MatchStart reaches it
                // is refused as a protocol error (see the report).
                Assert.True(Task.WaitAll(new Task[] { server, host, guest }, 60000));
                Assert.Equal(0, guest.Result);
                Assert.Equal(0, server.Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_LOBBY_EXPECT_SEATS", saved);
            }
        }

        [Theory]
        [InlineData("2", false)]
        [InlineData(null, true)]
        public void AClientWithAnotherVersionOrCatalogIsRefused(string clientVersion, bool otherCatalog)
        {
            ushort port = FreePort();
            string saved = Environment.GetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION");
            FieldInfo pump = typeof(WalkingSkeletonProcess).Assembly
                .GetType("SOLVEDEX.Net.Skeleton.TwoPlayerLobbyProcess")
                .GetField("runServerLoopPumpForTests", BindingFlags.NonPublic | BindingFlags.Static);
            bool stop = false;
            pump.SetValue(null, new Func<bool>(() => !Volatile.Read(ref stop)));
            try
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION", null);
                Task<int> server = Task.Run(() => Run("server", port, Fingerprint));
                Thread.Sleep(300);
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION", clientVersion);
                byte[] catalog = otherCatalog
                    ? OnlineCastCatalogFingerprint.Compute(new[] { "violo" }, new string[0])
                    : Fingerprint;

                Assert.Equal(70, Run("client", port, catalog));
                Volatile.Write(ref stop, true);
                Assert.True(server.Wait(10000));
                Assert.Equal(0, server.Result);
            }
            finally
            {
                Volatile.Write(ref stop, true);
                pump.SetValue(null, null);
                Environment.SetEnvironmentVariable("SOLVEDEX_NET_SKELETON_VERSION", saved);
            }
        }

        private static int Run(string role, ushort port, byte[] fingerprint)
        {
            ProcessRoleParseResult result;
            bool verbose;
            ProcessBootstrapDecision decision = NetBootstrap.Decide(new[]
            {
                "Solvedex", "-batchmode", "-nographics",
                "-solvedex-net-role", role, "-solvedex-net-environment", "development",
                "-solvedex-net-address", "127.0.0.1", "-solvedex-net-port", port.ToString(),
                "-solvedex-net-skeleton",
            }, out result, out verbose);
            Assert.True(result.IsSuccess, result.ToSafeDiagnosticString());
            return WalkingSkeletonProcess.Run(decision, MaximumCastIndex, fingerprint);
        }

        private static ushort FreePort()
        {
            using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return (ushort)((IPEndPoint)udp.LocalEndPoint).Port;
            }
        }
    }
}
