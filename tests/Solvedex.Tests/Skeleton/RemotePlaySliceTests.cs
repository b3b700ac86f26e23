using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    // Real sockets with the game's 3-second peer timeout: run alone, away from the parallel suite's load.
    [Collection("Environment")]
    public class RemotePlaySliceTests
    {
        [Fact]
        public void TwoClientsRunTheirHeartbeatsAndCloseThroughTheServer()
        {
            using (UtpDriverOwner server = UtpDriverFactory.CreateServer(false))
            using (UtpDriverOwner first = UtpDriverFactory.Create(TransportKind.Udp))
            using (UtpDriverOwner second = UtpDriverFactory.Create(TransportKind.Udp))
            {
                NetworkEndpoint endpoint = NetworkEndpoint.LoopbackIpv4.WithPort(FreePort());
                Assert.Equal(0, server.Bind(endpoint));
                Assert.Equal(0, server.Listen());
                NetworkConnection firstToServer = first.Connect(endpoint);
                NetworkConnection secondToServer = second.Connect(endpoint);
                NetworkConnection[] accepted = new NetworkConnection[2];
                int count = 0;
                Stopwatch watch = Stopwatch.StartNew();
                while (count < 2 && watch.ElapsedMilliseconds < 5000)
                {
                    server.Pump();
                    first.Pump();
                    second.Pump();
                    NetworkConnection connection = server.Accept();
                    if (connection.IsCreated)
                    {
                        accepted[count++] = connection;
                    }
                    Thread.Sleep(1);
                }
                Assert.Equal(2, count);

                Task<int> serverRun = Task.Run(() => RemotePlaySliceProcess.RunServer(server, accepted[0], accepted[1]));
                Task<int> firstRun = Task.Run(() => RemotePlaySliceProcess.RunClient(first, firstToServer, 0));
                Task<int> secondRun = Task.Run(() => RemotePlaySliceProcess.RunClient(second, secondToServer, 1));

                Assert.True(Task.WaitAll(new Task[] { serverRun, firstRun, secondRun }, 30000));
                Assert.Equal(0, firstRun.Result);
                Assert.Equal(0, secondRun.Result);
                Assert.Equal(0, serverRun.Result);
            }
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
