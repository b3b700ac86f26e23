/// <summary>
/// A fixed-capacity list of the latest items: adding to a full buffer drops the oldest. Index 0
/// is the oldest item kept.
/// </summary>
public class CircularBuffer<T>
{
	readonly T[] items;
	int start;
	int count;

	public CircularBuffer(int capacity)
	{
		items = new T[capacity];
	}

	public int Count
	{
		get { return count; }
	}

	public T this[int index]
	{
		get
		{
			if (index < 0 || index >= count)
			{
				throw new System.ArgumentOutOfRangeException("index");
			}
			return items[(start + index) % items.Length];
		}
		set
		{
			if (index < 0 || index >= count)
			{
				throw new System.ArgumentOutOfRangeException("index");
			}
			items[(start + index) % items.Length] = value;
		}
	}

	public void Add(T item)
	{
		if (items.Length == 0)
		{
			return;
		}
		if (count < items.Length)
		{
			items[(start + count) % items.Length] = item;
			count++;
			return;
		}
		items[start] = item;
		start = (start + 1) % items.Length;
	}

	public void RemoveAt(int index)
	{
		if (index < 0 || index >= count)
		{
			throw new System.ArgumentOutOfRangeException("index");
		}
		for (int i = index; i < count - 1; i++)
		{
			items[(start + i) % items.Length] = items[(start + i + 1) % items.Length];
		}
		items[(start + count - 1) % items.Length] = default(T);
		count--;
	}

	public void Clear()
	{
		for (int i = 0; i < items.Length; i++)
		{
			items[i] = default(T);
		}
		start = 0;
		count = 0;
	}
}
