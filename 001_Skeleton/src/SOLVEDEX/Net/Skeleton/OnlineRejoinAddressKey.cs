using System;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Adresse distante (sans port) reduite a deux mots, pour compter les tentatives par
    /// adresse. (0, 0) est l'adresse inconnue.
    /// </summary>
    public readonly struct OnlineRejoinAddressKey : IEquatable<OnlineRejoinAddressKey>
    {
        public OnlineRejoinAddressKey(ulong high, ulong low)
        {
            High = high;
            Low = low;
        }

        public ulong High { get; }
        public ulong Low { get; }

        /// <summary>
        /// IPv4 occupe le mot bas, marque de la famille dans le mot haut ; IPv6 remplit les deux
        /// mots. Toute autre forme donne l'adresse inconnue.
        /// </summary>
        public static OnlineRejoinAddressKey FromRawAddress(NetworkFamily family, byte[] address)
        {
            if (address == null)
            {
                return new OnlineRejoinAddressKey(0, 0);
            }
            if (family == NetworkFamily.Ipv4 && address.Length == 4)
            {
                ulong low = ((ulong)address[0] << 24) | ((ulong)address[1] << 16) | ((ulong)address[2] << 8) | address[3];
                return new OnlineRejoinAddressKey(4UL << 56, low);
            }
            if (family == NetworkFamily.Ipv6 && address.Length == 16)
            {
                ulong high = 0;
                ulong low = 0;
                for (int i = 0; i < 8; i++)
                {
                    high = (high << 8) | address[i];
                    low = (low << 8) | address[8 + i];
                }
                return new OnlineRejoinAddressKey(high, low);
            }
            return new OnlineRejoinAddressKey(0, 0);
        }

        public bool Equals(OnlineRejoinAddressKey other)
        {
            return High == other.High && Low == other.Low;
        }

        public override bool Equals(object obj)
        {
            return obj is OnlineRejoinAddressKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (High ^ (Low * 31UL)).GetHashCode();
        }
    }
}
