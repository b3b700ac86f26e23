// Stand-in for Unity Transport: the network interface contract and the UDP socket a driver sends its datagrams through.
using System;
using System.Net;
using System.Net.Sockets;

namespace Unity.Networking.Transport
{
    public interface INetworkInterface : IDisposable
    {
    }

    /// <summary>Datagram service under a driver: bind, listen, send to an endpoint, poll for what arrived.</summary>
    internal interface IDatagramSocket : IDisposable
    {
        bool IsBound { get; }

        int Bind(NetworkEndpoint endpoint);

        int Listen();

        void Send(NetworkEndpoint to, byte[] datagram, int length);

        bool TryReceive(byte[] buffer, out int length, out NetworkEndpoint from);
    }

    internal sealed class UdpDatagramSocket : IDatagramSocket
    {
        private Socket socket;

        public bool IsBound => socket != null;

        public int Bind(NetworkEndpoint endpoint)
        {
            Socket candidate = new Socket(endpoint.Family == NetworkFamily.Ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork,
                SocketType.Dgram, ProtocolType.Udp);
            try
            {
                candidate.Blocking = false;
                candidate.Bind(endpoint.ToIPEndPoint());
            }
            catch (SocketException)
            {
                candidate.Dispose();
                return (int)Error.StatusCode.NetworkSocketError;
            }
            socket = candidate;
            return 0;
        }

        public int Listen()
        {
            return 0;
        }

        public void Send(NetworkEndpoint to, byte[] datagram, int length)
        {
            if (socket == null) return;
            try
            {
                socket.SendTo(datagram, 0, length, SocketFlags.None, to.ToIPEndPoint());
            }
            catch (SocketException)
            {
                // A datagram that cannot leave is lost, as on the wire.
            }
        }

        public bool TryReceive(byte[] buffer, out int length, out NetworkEndpoint from)
        {
            length = 0;
            from = default(NetworkEndpoint);
            while (socket != null && socket.Available > 0)
            {
                EndPoint remote = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                try
                {
                    length = socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException)
                {
                    // An ICMP error reported on the socket: skip it and read on.
                    continue;
                }
                from = NetworkEndpoint.FromIPEndPoint((IPEndPoint)remote);
                return true;
            }
            return false;
        }

        public void Dispose()
        {
            socket?.Dispose();
            socket = null;
        }
    }
}
