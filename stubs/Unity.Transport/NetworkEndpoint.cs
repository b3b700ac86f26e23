// Stand-in for Unity Transport: NetworkEndpoint, an IPv4/IPv6 address and port with the parse and raw-byte helpers the game calls.
using System;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;

namespace Unity.Networking.Transport
{
    public enum NetworkFamily
    {
        Invalid = 0,
        Ipv4 = 1,
        Ipv6 = 2,
    }

    public struct NetworkEndpoint : IEquatable<NetworkEndpoint>
    {
        private IPAddress m_Address;
        private ushort m_Port;

        private NetworkEndpoint(IPAddress address, ushort port)
        {
            m_Address = address;
            m_Port = port;
        }

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint(IPAddress.Any, 0);
        public static NetworkEndpoint LoopbackIpv4 => new NetworkEndpoint(IPAddress.Loopback, 0);
        public static NetworkEndpoint AnyIpv6 => new NetworkEndpoint(IPAddress.IPv6Any, 0);
        public static NetworkEndpoint LoopbackIpv6 => new NetworkEndpoint(IPAddress.IPv6Loopback, 0);

        public NetworkFamily Family
        {
            get
            {
                if (m_Address == null) return NetworkFamily.Invalid;
                return m_Address.AddressFamily == AddressFamily.InterNetworkV6 ? NetworkFamily.Ipv6 : NetworkFamily.Ipv4;
            }
        }

        public ushort Port => m_Port;

        public bool IsValid => m_Address != null;

        public bool IsLoopback => m_Address != null && IPAddress.IsLoopback(m_Address);

        public NetworkEndpoint WithPort(ushort port)
        {
            return new NetworkEndpoint(m_Address, port);
        }

        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint, NetworkFamily family = NetworkFamily.Ipv4)
        {
            endpoint = default(NetworkEndpoint);
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out IPAddress parsed))
            {
                return false;
            }
            AddressFamily expected = family == NetworkFamily.Ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            if (family == NetworkFamily.Invalid || parsed.AddressFamily != expected)
            {
                return false;
            }
            endpoint = new NetworkEndpoint(parsed, port);
            return true;
        }

        /// <summary>The address bytes in network order (4 or 16), in a Temp array the caller disposes.</summary>
        public NativeArray<byte> GetRawAddressBytes()
        {
            byte[] bytes = m_Address == null ? Array.Empty<byte>() : m_Address.GetAddressBytes();
            return new NativeArray<byte>(bytes, Allocator.Temp);
        }

        internal IPEndPoint ToIPEndPoint()
        {
            return new IPEndPoint(m_Address, m_Port);
        }

        internal static NetworkEndpoint FromIPEndPoint(IPEndPoint endPoint)
        {
            IPAddress address = endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address;
            return new NetworkEndpoint(address, (ushort)endPoint.Port);
        }

        public bool Equals(NetworkEndpoint other)
        {
            return m_Port == other.m_Port && Equals(m_Address, other.m_Address);
        }

        public override bool Equals(object obj) => obj is NetworkEndpoint other && Equals(other);

        public override int GetHashCode() => (m_Address == null ? 0 : m_Address.GetHashCode()) * 31 + m_Port;

        public static bool operator ==(NetworkEndpoint left, NetworkEndpoint right) => left.Equals(right);

        public static bool operator !=(NetworkEndpoint left, NetworkEndpoint right) => !left.Equals(right);

        public override string ToString()
        {
            if (m_Address == null) return "invalid";
            return m_Address.AddressFamily == AddressFamily.InterNetworkV6
                ? "[" + m_Address + "]:" + m_Port
                : m_Address + ":" + m_Port;
        }
    }
}
