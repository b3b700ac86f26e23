// Stand-in for Unity Transport: the reliable-sequenced stage (resend until acknowledged, delivery in order) and its statistics.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Unity.Networking.Transport.Utilities
{
    public static class ReliableUtility
    {
        public struct Parameters
        {
            public int WindowSize;
            public int MinimumResendTime;
            public int MaximumResendTime;
        }

        public struct Statistics
        {
            public int PacketsReceived;
            public int PacketsSent;
            public int PacketsDropped;
            public int PacketsOutOfOrder;
            public int PacketsDuplicated;
            public int PacketsStale;
            public int PacketsResent;
        }

        /// <summary>What the stage shares for one connection, at the start of its shared buffer.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SharedContext
        {
            public int WindowSize;
            public int MinimumResendTime;
            public int MaximumResendTime;
            public int ResendTimeout;
            public int SmoothedRtt;
            public Statistics stats;
        }

        public static void SetMinimumResendTime(int value, NetworkDriver driver, NetworkPipeline pipeline, NetworkConnection con)
        {
            driver.GetReliableChannel(pipeline, con).MinimumResendTime = value;
        }

        public static void SetMaximumResendTime(int value, NetworkDriver driver, NetworkPipeline pipeline, NetworkConnection con)
        {
            driver.GetReliableChannel(pipeline, con).MaximumResendTime = value;
        }
    }

    /// <summary>
    /// One direction pair of a reliable pipeline on one connection. Header: flags (1 = carries data),
    /// sequence, last sequence received in order, and a 64-bit mask of the sequences received beyond it.
    /// </summary>
    internal sealed class ReliableChannel
    {
        internal const int HeaderSize = 13;
        private const int MaxWindow = 64;

        private sealed class Pending
        {
            public byte[] Payload;
            public long LastSentMs;
            public int Sends;
            public long FirstSentMs;
        }

        private readonly int windowSize;
        private readonly Dictionary<ushort, Pending> pending = new Dictionary<ushort, Pending>();
        private readonly Dictionary<ushort, byte[]> buffered = new Dictionary<ushort, byte[]>();
        private ushort nextSendSeq;
        private ushort oldestUnacked;
        private ushort nextExpected;
        private bool ackPending;
        private double smoothedRtt = -1;
        private double rttVariance;
        private ReliableUtility.Statistics stats;

        internal int MinimumResendTime;
        internal int MaximumResendTime;

        internal ReliableChannel(ReliableUtility.Parameters parameters)
        {
            windowSize = Math.Max(1, Math.Min(MaxWindow, parameters.WindowSize));
            MinimumResendTime = parameters.MinimumResendTime;
            MaximumResendTime = parameters.MaximumResendTime;
        }

        internal int ResendTimeout
        {
            get
            {
                double value = smoothedRtt < 0 ? MaximumResendTime : smoothedRtt + 4 * rttVariance;
                return (int)Math.Max(MinimumResendTime, Math.Min(MaximumResendTime, value));
            }
        }

        internal ReliableUtility.SharedContext Context => new ReliableUtility.SharedContext
        {
            WindowSize = windowSize,
            MinimumResendTime = MinimumResendTime,
            MaximumResendTime = MaximumResendTime,
            ResendTimeout = ResendTimeout,
            SmoothedRtt = smoothedRtt < 0 ? 0 : (int)smoothedRtt,
            stats = stats,
        };

        internal bool WindowFull => (ushort)(nextSendSeq - oldestUnacked) >= windowSize;

        /// <summary>Stores the payload until acknowledged and returns the packet to send.</summary>
        internal byte[] Send(byte[] payload, long nowMs)
        {
            ushort seq = nextSendSeq++;
            pending[seq] = new Pending { Payload = payload, FirstSentMs = nowMs, LastSentMs = nowMs, Sends = 1 };
            stats.PacketsSent++;
            return Build(seq, payload);
        }

        /// <summary>Reads one packet and returns the payloads it releases, in sequence order.</summary>
        internal List<byte[]> Receive(byte[] packet, int offset, int length, long nowMs)
        {
            List<byte[]> delivered = new List<byte[]>();
            if (length < HeaderSize)
            {
                stats.PacketsDropped++;
                return delivered;
            }
            ReadOnlySpan<byte> header = new ReadOnlySpan<byte>(packet, offset, HeaderSize);
            bool hasData = (header[0] & 1) != 0;
            ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(1));
            ushort ack = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(3));
            ulong mask = BinaryPrimitives.ReadUInt64LittleEndian(header.Slice(5));
            Acknowledge(ack, mask, nowMs);
            if (!hasData)
            {
                return delivered;
            }
            ackPending = true;
            byte[] payload = new byte[length - HeaderSize];
            Buffer.BlockCopy(packet, offset + HeaderSize, payload, 0, payload.Length);
            int distance = (short)(ushort)(seq - nextExpected);
            if (distance < 0)
            {
                stats.PacketsDuplicated++;
            }
            else if (distance == 0)
            {
                stats.PacketsReceived++;
                delivered.Add(payload);
                nextExpected++;
                while (buffered.TryGetValue(nextExpected, out byte[] next))
                {
                    buffered.Remove(nextExpected);
                    delivered.Add(next);
                    nextExpected++;
                }
            }
            else if (distance < windowSize)
            {
                if (buffered.ContainsKey(seq))
                {
                    stats.PacketsDuplicated++;
                }
                else
                {
                    stats.PacketsReceived++;
                    stats.PacketsOutOfOrder++;
                    buffered[seq] = payload;
                }
            }
            else
            {
                stats.PacketsDropped++;
            }
            return delivered;
        }

        /// <summary>Packets due now: every unacknowledged payload past its resend timeout, else an ack alone if one is owed.</summary>
        internal List<byte[]> Update(long nowMs)
        {
            List<byte[]> packets = new List<byte[]>();
            int timeout = ResendTimeout;
            for (ushort seq = oldestUnacked; seq != nextSendSeq; seq++)
            {
                if (pending.TryGetValue(seq, out Pending entry) && nowMs - entry.LastSentMs >= timeout)
                {
                    entry.LastSentMs = nowMs;
                    entry.Sends++;
                    stats.PacketsResent++;
                    packets.Add(Build(seq, entry.Payload));
                }
            }
            if (ackPending)
            {
                packets.Add(Build(0, null));
            }
            return packets;
        }

        private void Acknowledge(ushort ack, ulong mask, long nowMs)
        {
            for (ushort seq = oldestUnacked; seq != nextSendSeq; seq++)
            {
                if (!pending.TryGetValue(seq, out Pending entry))
                {
                    continue;
                }
                int distance = (short)(ushort)(seq - ack);
                bool acked = distance <= 0 || (distance >= 2 && distance - 2 < 64 && (mask & (1UL << (distance - 2))) != 0);
                if (!acked)
                {
                    continue;
                }
                pending.Remove(seq);
                if (entry.Sends == 1)
                {
                    double sample = nowMs - entry.FirstSentMs;
                    if (smoothedRtt < 0)
                    {
                        smoothedRtt = sample;
                        rttVariance = sample / 2;
                    }
                    else
                    {
                        rttVariance = 0.75 * rttVariance + 0.25 * Math.Abs(smoothedRtt - sample);
                        smoothedRtt = 0.875 * smoothedRtt + 0.125 * sample;
                    }
                }
            }
            while (oldestUnacked != nextSendSeq && !pending.ContainsKey(oldestUnacked))
            {
                oldestUnacked++;
            }
        }

        private byte[] Build(ushort seq, byte[] payload)
        {
            int payloadLength = payload == null ? 0 : payload.Length;
            byte[] packet = new byte[HeaderSize + payloadLength];
            Span<byte> header = packet.AsSpan(0, HeaderSize);
            header[0] = payload == null ? (byte)0 : (byte)1;
            BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(1), seq);
            BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(3), (ushort)(nextExpected - 1));
            ulong mask = 0;
            for (int i = 0; i < 64; i++)
            {
                if (buffered.ContainsKey((ushort)(nextExpected + 1 + i))) mask |= 1UL << i;
            }
            BinaryPrimitives.WriteUInt64LittleEndian(header.Slice(5), mask);
            if (payloadLength > 0) Buffer.BlockCopy(payload, 0, packet, HeaderSize, payloadLength);
            ackPending = false;
            return packet;
        }
    }

    /// <summary>The unreliable-sequenced stage: a sequence number per packet; anything not newer than the last delivered is dropped.</summary>
    internal sealed class UnreliableSequencedChannel
    {
        internal const int HeaderSize = 2;

        private ushort nextSendSeq;
        private ushort lastReceived;
        private bool anyReceived;

        internal byte[] Send(byte[] payload)
        {
            byte[] packet = new byte[HeaderSize + payload.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(packet, nextSendSeq++);
            Buffer.BlockCopy(payload, 0, packet, HeaderSize, payload.Length);
            return packet;
        }

        internal byte[] Receive(byte[] packet, int offset, int length)
        {
            if (length < HeaderSize) return null;
            ushort seq = BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(packet, offset, HeaderSize));
            if (anyReceived && (short)(ushort)(seq - lastReceived) <= 0)
            {
                return null;
            }
            anyReceived = true;
            lastReceived = seq;
            byte[] payload = new byte[length - HeaderSize];
            Buffer.BlockCopy(packet, offset + HeaderSize, payload, 0, payload.Length);
            return payload;
        }
    }
}
