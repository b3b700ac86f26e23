using System;

/// <summary>
/// One reusable array per exact length up to maxLength: Get hands back the same array for the same
/// length each time, so what it held before is overwritten by the next user. A longer length gets
/// a fresh array.
/// </summary>
public sealed class PlayableOnlineExactArrayCache<T>
{
    private readonly T[][] arrays;

    public PlayableOnlineExactArrayCache(int maxLength)
    {
        if (maxLength < 0) throw new ArgumentOutOfRangeException(nameof(maxLength));
        arrays = new T[maxLength + 1][];
    }

    public T[] Get(int length)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        if (length == 0) return Array.Empty<T>();
        if (length >= arrays.Length) return new T[length];
        return arrays[length] ?? (arrays[length] = new T[length]);
    }
}
