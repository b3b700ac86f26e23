using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Transport;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Utilities;
using Xunit;

namespace Solvedex.Tests.Transport
{
    [Collection("Environment")]
    public class UtpTransportTests
    {
        private const int DeadlineMs = 5000;

        [Fact]
        public void ControlReliableDeliversEveryMessageInOrderThroughSimulatedLoss()
        {
            UtpDriverOwner server;
            UtpDriverOwner client;
            string[] names = { "SOLVEDEX_NET_SIMULATE_LOSS_PCT", "SOLVEDEX_NET_SIMULATE_LATENCY_MS", "SOLVEDEX_NET_SIMULATE_JITTER_MS" };
            string[] saved = Array.ConvertAll(names, Environment.GetEnvironmentVariable);
            try
            {
                Environment.SetEnvironmentVariable(names[0], "30");
                Environment.SetEnvironmentVariable(names[1], "2");
                Environment.SetEnvironmentVariable(names[2], "2");
                server = UtpDriverFactory.CreateServer(false);
                client = UtpDriverFactory.Create(TransportKind.Udp);
            }
            finally
            {
                for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]);
            }
            using (server)
            using (client)
            {
                NetworkConnection toServer, toClient;
                Connect(server, client, FreePort(), out toServer, out toClient);

                const int count = 150;
                List<uint> atServer = new List<uint>();
                List<uint> atClient = new List<uint>();
                uint sentByClient = 0, sentByServer = 0;
                Pump(new[] { server, client }, () =>
                {
                    sentByClient = SendUpTo(client, toServer, sentByClient, count);
                    sentByServer = SendUpTo(server, toClient, sentByServer, count);
                    Drain(server, toClient, atServer);
                    Drain(client, toServer, atClient);
                    return atServer.Count == count && atClient.Count == count;
                });

                Assert.Equal(Sequence(count), atServer);
                Assert.Equal(Sequence(count), atClient);
                Assert.True(client.TryReadControlReliableStatistics(toServer, out ReliableUtility.Statistics statistics, out int min, out int max));
                Assert.True(statistics.PacketsResent > 0, "the simulator dropped nothing");
                Assert.Equal(UtpDriverProfile.Canonical.ReliableMinimumResendTimeMs, min);

                Assert.Equal(0, client.Disconnect(toServer));
                byte reason = 255;
                Pump(new[] { server, client }, () =>
                {
                    NetworkEvent.Type type;
                    while ((type = server.PopEventForConnection(toClient, out DataStreamReader reader, out NetworkPipeline pipe)) != NetworkEvent.Type.Empty)
                    {
                        if (type == NetworkEvent.Type.Disconnect) reason = reader.ReadByte();
                    }
                    return reason != 255;
                });
                Assert.Equal((byte)Error.DisconnectReason.ClosedByRemote, reason);
                Assert.Equal(NetworkConnection.State.Disconnected, server.GetConnectionState(toClient));
            }
        }

        [Fact]
        public void DualListenerServesUdpAndWebSocketClients()
        {
            ushort port = FreeUdpAndTcpPort();
            using (UtpDriverOwner server = UtpDriverFactory.CreateServer(true))
            using (UtpDriverOwner udp = UtpDriverFactory.Create(TransportKind.Udp))
            using (UtpDriverOwner webSocket = UtpDriverFactory.Create(TransportKind.WebSocket))
            {
                Assert.Equal(2, server.DriverCount);
                Connect(server, udp, port, out NetworkConnection udpToServer, out NetworkConnection serverToUdp);
                Connect(server, webSocket, port, out NetworkConnection wsToServer, out NetworkConnection serverToWs);
                Assert.True(server.IsMultiplexed && server.Listening);

                Assert.Equal(1u, SendUpTo(webSocket, wsToServer, 0, 1));
                List<uint> received = new List<uint>();
                Pump(new[] { server, udp, webSocket }, () =>
                {
                    Drain(server, serverToWs, received);
                    return received.Count == 1;
                });
                Assert.Equal(new uint[] { 0 }, received);
            }
        }

        [Fact]
        public void CommandStreamDropsADatagramOlderThanOneDelivered()
        {
            ushort serverPort = FreePort();
            using (UtpDriverOwner server = UtpDriverFactory.CreateServer(false))
            using (UtpDriverOwner client = UtpDriverFactory.Create(TransportKind.Udp))
            using (ReorderingRelay relay = new ReorderingRelay(serverPort))
            {
                Assert.Equal(0, server.Bind(NetworkEndpoint.LoopbackIpv4.WithPort(serverPort)));
                Assert.Equal(0, server.Listen());
                NetworkConnection toServer = client.Connect(NetworkEndpoint.LoopbackIpv4.WithPort(relay.Port));
                NetworkConnection toClient = default;
                Pump(new[] { server, client }, () =>
                {
                    relay.Pump();
                    if (!toClient.IsCreated) toClient = server.Accept();
                    return toClient.IsCreated && client.GetConnectionState(toServer) == NetworkConnection.State.Connected;
                });

                relay.Holding = true;
                foreach (uint value in new uint[] { 1, 2 })
                {
                    Assert.Equal(0, client.BeginSendCommandStream(toServer, out DataStreamWriter writer));
                    writer.WriteUInt(value);
                    Assert.True(client.EndSend(writer) > 0);
                    client.FlushSend();
                }
                Pump(new[] { client }, () => { relay.Pump(); return relay.Held >= 2; });
                relay.ReleaseReversed();

                List<uint> received = new List<uint>();
                Stopwatch quiet = Stopwatch.StartNew();
                while (quiet.ElapsedMilliseconds < 300)
                {
                    relay.Pump();
                    server.Pump();
                    Drain(server, toClient, received);
                    Thread.Sleep(1);
                }
                Assert.Equal(new uint[] { 2 }, received);
            }
        }

        [Theory]
        [InlineData("101", null, null, null)]
        [InlineData("100", "50", null, null)]
        [InlineData(null, "-5", null, null)]
        [InlineData(null, " 5", null, null)]
        [InlineData(null, "", null, null)]
        [InlineData(null, null, "1073741824", null)]
        [InlineData(null, "2147483647", "1", null)]
        [InlineData(null, null, null, "101")]
        public void SimulatorEnvironmentRefusesBadValues(string roundTrip, string latency, string jitter, string loss)
        {
            Assert.Throws<InvalidOperationException>(() => UtpSimulatorConfiguration.Parse(roundTrip, latency, jitter, loss));
        }

        [Fact]
        public void SimulatorEnvironmentHalvesTheRoundTripAndStaysOffWhenUnset()
        {
            UtpSimulatorConfiguration config = UtpSimulatorConfiguration.Parse("120", null, null, "100");
            Assert.True(config.Enabled);
            Assert.Equal(60, config.OneWayLatencyMs);
            Assert.Equal(100, config.LossPercent);
            Assert.False(UtpSimulatorConfiguration.Parse(null, null, null, null).Enabled);
        }

        private static void Connect(UtpDriverOwner server, UtpDriverOwner client, ushort port,
            out NetworkConnection clientToServer, out NetworkConnection serverToClient)
        {
            NetworkEndpoint endpoint = NetworkEndpoint.LoopbackIpv4.WithPort(port);
            if (!server.Listening)
            {
                Assert.Equal(0, server.Bind(endpoint));
                Assert.Equal(0, server.Listen());
            }
            NetworkConnection toServer = client.Connect(endpoint);
            NetworkConnection toClient = default;
            bool connected = false;
            Pump(new[] { server, client }, () =>
            {
                if (!toClient.IsCreated) toClient = server.Accept();
                while (true)
                {
                    NetworkEvent.Type type = client.PopEventForConnection(toServer, out DataStreamReader reader, out NetworkPipeline pipe);
                    if (type == NetworkEvent.Type.Empty) break;
                    if (type == NetworkEvent.Type.Connect) connected = true;
                }
                return connected && toClient.IsCreated;
            });
            clientToServer = toServer;
            serverToClient = toClient;
        }

        private static uint SendUpTo(UtpDriverOwner owner, NetworkConnection connection, uint next, int count)
        {
            while (next < count)
            {
                if (owner.BeginSendControlReliable(connection, out DataStreamWriter writer) != 0) break;
                writer.WriteUInt(next);
                // A full reliable window refuses the message; it is sent again on a later pump.
                if (owner.EndSend(writer) < 0) break;
                next++;
            }
            return next;
        }

        private static void Drain(UtpDriverOwner owner, NetworkConnection connection, List<uint> into)
        {
            NetworkEvent.Type type;
            while ((type = owner.PopEventForConnection(connection, out DataStreamReader reader, out NetworkPipeline pipe)) != NetworkEvent.Type.Empty)
            {
                Assert.NotEqual(NetworkEvent.Type.Disconnect, type);
                if (type == NetworkEvent.Type.Data) into.Add(reader.ReadUInt());
            }
        }

        private static void Pump(UtpDriverOwner[] owners, Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                foreach (UtpDriverOwner owner in owners) owner.Pump();
                if (done()) return;
                Assert.True(clock.ElapsedMilliseconds < DeadlineMs, "timed out");
                Thread.Sleep(1);
            }
        }

        private static List<uint> Sequence(int count)
        {
            List<uint> values = new List<uint>();
            for (uint i = 0; i < count; i++) values.Add(i);
            return values;
        }

        private static ushort FreePort()
        {
            using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                udp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return (ushort)((IPEndPoint)udp.LocalEndPoint).Port;
            }
        }

        /// <summary>A port free for UDP and for TCP alike, as the dual listener binds both.</summary>
        private static ushort FreeUdpAndTcpPort()
        {
            while (true)
            {
                ushort port = FreePort();
                using (Socket tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    try { tcp.Bind(new IPEndPoint(IPAddress.Loopback, port)); return port; }
                    catch (SocketException) { }
                }
            }
        }

        /// <summary>Loopback relay that can hold the client's datagrams and let them go in reverse order.</summary>
        private sealed class ReorderingRelay : IDisposable
        {
            private readonly Socket front = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            private readonly Socket back = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            private readonly IPEndPoint server;
            private readonly List<byte[]> held = new List<byte[]>();
            private EndPoint client;

            public bool Holding;

            public ReorderingRelay(ushort serverPort)
            {
                server = new IPEndPoint(IPAddress.Loopback, serverPort);
                front.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                back.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            }

            public ushort Port => (ushort)((IPEndPoint)front.LocalEndPoint).Port;

            public int Held => held.Count;

            public void Pump()
            {
                byte[] buffer = new byte[2048];
                while (front.Available > 0)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = front.ReceiveFrom(buffer, ref from);
                    client = from;
                    byte[] datagram = buffer.AsSpan(0, length).ToArray();
                    if (Holding) held.Add(datagram); else back.SendTo(datagram, server);
                }
                while (back.Available > 0)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = back.ReceiveFrom(buffer, ref from);
                    front.SendTo(buffer, 0, length, SocketFlags.None, client);
                }
            }

            public void ReleaseReversed()
            {
                for (int i = held.Count - 1; i >= 0; i--) back.SendTo(held[i], server);
                held.Clear();
                Holding = false;
            }

            public void Dispose()
            {
                front.Dispose();
                back.Dispose();
            }
        }
    }
}
