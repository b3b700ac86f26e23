using System;
using System.Collections.Generic;

/// <summary>
/// Arrays of an exact length, handed out and taken back. Lengths up to maxLength are pooled, at
/// most perLength arrays each; a longer array is allocated and dropped on return. Length 0 gives
/// the shared empty array.
/// </summary>
public sealed class PlayableOnlineExactArrayPool<T>
{
    private readonly Stack<T[]>[] buckets;
    private readonly int perLength;

    public PlayableOnlineExactArrayPool(int maxLength, int perLength)
    {
        if (maxLength < 0) throw new ArgumentOutOfRangeException(nameof(maxLength));
        if (perLength < 0) throw new ArgumentOutOfRangeException(nameof(perLength));
        buckets = new Stack<T[]>[maxLength + 1];
        this.perLength = perLength;
    }

    public T[] Rent(int length)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        if (length == 0) return Array.Empty<T>();
        if (length < buckets.Length && buckets[length] != null && buckets[length].Count > 0)
            return buckets[length].Pop();
        return new T[length];
    }

    public void Return(T[] array)
    {
        if (array == null || array.Length == 0 || array.Length >= buckets.Length) return;
        Stack<T[]> bucket = buckets[array.Length];
        if (bucket == null)
        {
            bucket = new Stack<T[]>();
            buckets[array.Length] = bucket;
        }
        if (bucket.Count >= perLength) return;
        Array.Clear(array, 0, array.Length);
        bucket.Push(array);
    }
}
