using System;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Puts one snapshot tick's disc pages back together on the client. Pages come in order: the
/// first starts at 0, each next one where the last ended, all under the same snapshot tick. A gap,
/// another tick or a total beyond the capacity discards what was gathered.
/// </summary>
public sealed class OnlineDiscPageAssembly<T>
{
    private readonly T[] items;
    private bool assembling;
    private uint tick;
    private int total;

    public OnlineDiscPageAssembly(int capacity)
    {
        if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        items = new T[capacity];
    }

    public T[] Items => items;
    public int Count { get; private set; }

    public OnlineDiscPageAssemblyDisposition Observe(uint snapshotTick, int totalCount, int pageStart,
        T[] page, int pageCount)
    {
        if (pageStart == 0)
        {
            assembling = true;
            tick = snapshotTick;
            total = totalCount;
            Count = 0;
        }
        if (!assembling || snapshotTick != tick || totalCount != total || pageStart != Count ||
            totalCount < 0 || totalCount > items.Length || pageCount < 0 || pageStart + pageCount > totalCount)
        {
            Reset();
            return OnlineDiscPageAssemblyDisposition.Discarded;
        }
        if (pageCount > 0) Array.Copy(page, 0, items, pageStart, pageCount);
        Count = pageStart + pageCount;
        if (Count < total) return OnlineDiscPageAssemblyDisposition.Incomplete;
        assembling = false;
        return OnlineDiscPageAssemblyDisposition.Complete;
    }

    public void Reset()
    {
        assembling = false;
        tick = 0u;
        total = 0;
        Count = 0;
    }
}
