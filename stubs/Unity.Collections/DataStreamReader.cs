// Stand-in for Unity Collections: DataStreamReader reads little-endian values from a NativeArray<byte> and flags overruns.
using System;
using System.Buffers.Binary;

namespace Unity.Collections
{
    public struct DataStreamReader
    {
        private NativeArray<byte> m_Buffer;
        private int m_ReadIndex;
        private bool m_FailedReads;

        public DataStreamReader(NativeArray<byte> array)
        {
            m_Buffer = array;
            m_ReadIndex = 0;
            m_FailedReads = false;
        }

        public bool IsCreated => m_Buffer.IsCreated;

        public int Length => m_Buffer.Length;

        public bool HasFailedReads => m_FailedReads;

        public int GetBytesRead() => m_ReadIndex;

        public byte ReadByte()
        {
            ReadOnlySpan<byte> span = Take(1);
            return span.IsEmpty ? (byte)0 : span[0];
        }

        public ushort ReadUShort()
        {
            ReadOnlySpan<byte> span = Take(2);
            return span.IsEmpty ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(span);
        }

        public uint ReadUInt()
        {
            ReadOnlySpan<byte> span = Take(4);
            return span.IsEmpty ? 0u : BinaryPrimitives.ReadUInt32LittleEndian(span);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            // An overrun reads zeros, leaves the position where it was and marks the stream failed.
            if (count == 0) return ReadOnlySpan<byte>.Empty;
            if (!m_Buffer.IsCreated || m_ReadIndex + count > m_Buffer.Length)
            {
                m_FailedReads = true;
                return ReadOnlySpan<byte>.Empty;
            }
            ReadOnlySpan<byte> span = m_Buffer.AsSpan().Slice(m_ReadIndex, count);
            m_ReadIndex += count;
            return span;
        }
    }
}
