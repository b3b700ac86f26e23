// Stand-in for Unity Collections: DataStreamWriter writes little-endian values into a NativeArray<byte> and flags overflow.
using System;
using System.Buffers.Binary;

namespace Unity.Collections
{
    public struct DataStreamWriter
    {
        private NativeArray<byte> m_Buffer;
        private int m_Length;
        private bool m_FailedWrites;
        // Set by the transport driver on a writer it hands out through BeginSend.
        internal int m_SendHandle;
        internal object m_SendOwner;

        public DataStreamWriter(int length, Allocator allocator)
            : this(new NativeArray<byte>(length, allocator))
        {
        }

        public DataStreamWriter(NativeArray<byte> data)
        {
            m_Buffer = data;
            m_Length = 0;
            m_FailedWrites = false;
            m_SendHandle = 0;
            m_SendOwner = null;
        }

        public bool IsCreated => m_Buffer.IsCreated;

        public int Capacity => m_Buffer.Length;

        public int Length => m_Length;

        public bool HasFailedWrites => m_FailedWrites;

        public NativeArray<byte> AsNativeArray()
        {
            return m_Buffer.GetSubArray(0, m_Length);
        }

        public bool WriteByte(byte value)
        {
            Span<byte> span = Reserve(1);
            if (span.IsEmpty) return false;
            span[0] = value;
            return true;
        }

        public bool WriteBytes(NativeArray<byte> value)
        {
            return WriteBytes((ReadOnlySpan<byte>)value.AsSpan());
        }

        private bool WriteBytes(ReadOnlySpan<byte> value)
        {
            if (value.Length == 0) return !m_FailedWrites;
            Span<byte> span = Reserve(value.Length);
            if (span.IsEmpty) return false;
            value.CopyTo(span);
            return true;
        }

        public bool WriteUShort(ushort value)
        {
            Span<byte> span = Reserve(2);
            if (span.IsEmpty) return false;
            BinaryPrimitives.WriteUInt16LittleEndian(span, value);
            return true;
        }

        public bool WriteUInt(uint value)
        {
            Span<byte> span = Reserve(4);
            if (span.IsEmpty) return false;
            BinaryPrimitives.WriteUInt32LittleEndian(span, value);
            return true;
        }

        private Span<byte> Reserve(int count)
        {
            // A failed write leaves the stream as it was and marks it failed for good.
            if (m_FailedWrites || !m_Buffer.IsCreated || m_Length + count > m_Buffer.Length)
            {
                m_FailedWrites = true;
                return Span<byte>.Empty;
            }
            Span<byte> span = m_Buffer.AsSpan().Slice(m_Length, count);
            m_Length += count;
            return span;
        }
    }
}
