/*
 * Fixed-capacity circular buffer that overwrites the oldest item when full. Every member locks the
 * same gate, so Add, Clear, Count and Snapshot can be called from different threads.
 */
using System;

namespace BeldaLin.Core.Beta;

public sealed class TelemetryRingBuffer<T> where T : struct
{
    private readonly T[] _items;
    private int _head;
    private int _count;
    private readonly object _gate = new();

    public TelemetryRingBuffer(int capacity)
    {
        // A zero capacity would make the modulo in Add divide by zero.
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        _items = new T[capacity];
    }

    public int Capacity => _items.Length;
    public int Count { get { lock (_gate) return _count; } }

    public void Add(in T item)
    {
        lock (_gate)
        {
            _items[_head] = item;
            // _head always points at the next slot to write, which is also the oldest item once
            // the buffer is full.
            _head = (_head + 1) % _items.Length;
            // The count stops at capacity; after that, each Add replaces the oldest item.
            if (_count < _items.Length) _count++;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            Array.Clear(_items);
            _head = 0;
            _count = 0;
        }
    }

    /// <summary>Chronological copy of the current contents (oldest first).</summary>
    public T[] Snapshot()
    {
        lock (_gate)
        {
            var result = new T[_count];
            // While not yet full, the oldest item sits at index 0; once full, it sits at _head.
            // With capacity 3 after four adds, _head is 1 and the order is items[1], items[2],
            // items[0].
            int start = _count < _items.Length ? 0 : _head;
            for (int i = 0; i < _count; i++)
                result[i] = _items[(start + i) % _items.Length];
            return result;
        }
    }
}
