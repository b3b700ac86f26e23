using System;

/// <summary>
/// A first-in first-out ring of fixed capacity, indexed from the oldest entry. It never grows and
/// never allocates after construction; adding to a full ring or taking from an empty one throws.
/// </summary>
public sealed class PlayableOnlineFixedRing<T>
{
    private readonly T[] items;
    private int head;

    public PlayableOnlineFixedRing(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
        items = new T[capacity];
    }

    public int Capacity => items.Length;

    public int Count { get; private set; }

    /// <summary>Index 0 is the oldest entry, Count - 1 the newest.</summary>
    public T this[int index]
    {
        get
        {
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            return items[(head + index) % items.Length];
        }
        set
        {
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            items[(head + index) % items.Length] = value;
        }
    }

    public void Add(T item)
    {
        if (Count == items.Length) throw new InvalidOperationException("fixed-ring-full");
        items[(head + Count) % items.Length] = item;
        Count++;
    }

    public T RemoveFirst()
    {
        if (Count == 0) throw new InvalidOperationException("fixed-ring-empty");
        T item = items[head];
        items[head] = default(T);
        head = (head + 1) % items.Length;
        Count--;
        return item;
    }

    public void Clear()
    {
        Array.Clear(items, 0, items.Length);
        head = 0;
        Count = 0;
    }
}
