// Stand-in for Unity Transport: NetworkConnection handles, NetworkEvent types and the Error status and disconnect-reason codes.
using System;

namespace Unity.Networking.Transport
{
    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        public enum State
        {
            Disconnected = 0,
            Connecting = 1,
            Connected = 2,
        }

        // The driver that made the handle, the slot and the slot's generation (0 = no connection).
        internal int m_DriverId;
        internal int m_Index;
        internal int m_Version;

        internal NetworkConnection(int driverId, int index, int version)
        {
            m_DriverId = driverId;
            m_Index = index;
            m_Version = version;
        }

        public bool IsCreated => m_Version != 0;

        public int InternalId => m_Index;

        public int Version => m_Version;

        public bool Equals(NetworkConnection other)
        {
            return m_DriverId == other.m_DriverId && m_Index == other.m_Index && m_Version == other.m_Version;
        }

        public override bool Equals(object obj) => obj is NetworkConnection other && Equals(other);

        public override int GetHashCode() => (m_DriverId * 397 ^ m_Index) * 397 ^ m_Version;

        public static bool operator ==(NetworkConnection left, NetworkConnection right) => left.Equals(right);

        public static bool operator !=(NetworkConnection left, NetworkConnection right) => !left.Equals(right);

        public override string ToString() => "NetworkConnection[id" + m_Index + ",v" + m_Version + "]";
    }

    public struct NetworkEvent
    {
        public enum Type : short
        {
            Empty = 0,
            Data = 1,
            Connect = 2,
            Disconnect = 3,
        }
    }

    public static class Error
    {
        public enum StatusCode
        {
            Success = 0,
            NetworkStateMismatch = -1,
            NetworkPacketOverflow = -2,
            NetworkSendQueueFull = -3,
            NetworkSendHandleInvalid = -4,
            NetworkSocketError = -5,
            NetworkArgumentMismatch = -6,
        }

        /// <summary>The byte carried by a Disconnect event.</summary>
        public enum DisconnectReason : byte
        {
            Default = 0,
            Timeout = 1,
            MaxConnectionAttempts = 2,
            ClosedByRemote = 3,
            AuthenticationFailure = 6,
            ProtocolError = 7,
        }
    }
}
