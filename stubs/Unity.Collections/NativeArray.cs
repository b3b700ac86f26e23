// Stand-in for Unity Collections: NativeArray<T> over a managed byte buffer that copies share, with sub-arrays and Reinterpret.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEquatable<NativeArray<T>> where T : struct
    {
        internal byte[] m_Bytes;
        internal int m_ByteOffset;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Bytes = new byte[length * Unsafe.SizeOf<T>()];
            m_ByteOffset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
            : this(array == null ? throw new ArgumentNullException(nameof(array)) : array.Length, allocator)
        {
            CopyFrom(array);
        }

        internal NativeArray(byte[] bytes, int byteOffset, int length)
        {
            m_Bytes = bytes;
            m_ByteOffset = byteOffset;
            m_Length = length;
        }

        public int Length => m_Length;

        public bool IsCreated => m_Bytes != null;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return AsSpan()[index];
            }
            set
            {
                CheckIndex(index);
                AsSpan()[index] = value;
            }
        }

        internal Span<T> AsSpan()
        {
            if (m_Bytes == null) return Span<T>.Empty;
            return MemoryMarshal.Cast<byte, T>(new Span<byte>(m_Bytes, m_ByteOffset, m_Length * Unsafe.SizeOf<T>()));
        }

        public void Dispose()
        {
            m_Bytes = null;
            m_Length = 0;
        }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T>(m_Bytes, m_ByteOffset + start * Unsafe.SizeOf<T>(), length);
        }

        /// <summary>Views the same bytes as another element type; expectedTypeSize is the size of T.</summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            if (expectedTypeSize != Unsafe.SizeOf<T>()) throw new InvalidOperationException("Type size mismatch.");
            long bytes = (long)m_Length * Unsafe.SizeOf<T>();
            if (bytes % Unsafe.SizeOf<U>() != 0) throw new InvalidOperationException("Length is not a multiple of the new type size.");
            return new NativeArray<U>(m_Bytes, m_ByteOffset, (int)(bytes / Unsafe.SizeOf<U>()));
        }

        public T[] ToArray()
        {
            return AsSpan().ToArray();
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("Length mismatch.", nameof(array));
            array.AsSpan().CopyTo(AsSpan());
        }

        public void CopyTo(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("Length mismatch.", nameof(array));
            AsSpan().CopyTo(array);
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            src.AsSpan(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            src.AsSpan().Slice(srcIndex, length).CopyTo(dst.AsSpan(dstIndex, length));
        }

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            src.AsSpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        }

        public bool Equals(NativeArray<T> other) => m_Bytes == other.m_Bytes && m_ByteOffset == other.m_ByteOffset && m_Length == other.m_Length;

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => m_Bytes == null ? 0 : RuntimeHelpers.GetHashCode(m_Bytes) ^ m_ByteOffset ^ m_Length;

        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);

        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);

        private void CheckIndex(int index)
        {
            if (m_Bytes == null) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
        }

        public struct ReadOnly
        {
            private readonly NativeArray<T> array;

            internal ReadOnly(NativeArray<T> array)
            {
                this.array = array;
            }

            public int Length => array.Length;

            public bool IsCreated => array.IsCreated;

            public T this[int index] => array[index];

            public T[] ToArray() => array.ToArray();
        }
    }
}
