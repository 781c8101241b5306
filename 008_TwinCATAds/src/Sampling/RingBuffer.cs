using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// A fixed-size circular buffer that overwrites the oldest undeleted
    /// item when full. Thread-safe for single-producer, single-consumer
    /// access (common for ADS notification → polling flows).
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class RingBuffer<T>
    {
        private readonly object _lock = new object();
        private readonly T[] _buffer;
        private readonly int _capacity;
        private int _head;     // next write position
        private int _count;    // number of valid items in buffer
        private long _droppedCount;

        /// <summary>
        /// Every slot is allocated up front, so memory use depends on capacity and not on how many
        /// items are stored.
        /// </summary>
        public RingBuffer(int capacity)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be at least 1.");
            _capacity = capacity;
            _buffer = new T[capacity];
            _head = 0;
            _count = 0;
            _droppedCount = 0;
        }

        /// <summary>Maximum number of slots in the buffer.</summary>
        public int Capacity => _capacity;

        /// <summary>Current number of items in the buffer.</summary>
        public int Count { get { lock (_lock) { return _count; } } }

        /// <summary>Total number of items that were dropped due to buffer overflow.</summary>
        public long DroppedCount { get { lock (_lock) { return _droppedCount; } } }

        /// <summary>
        /// Adds an item to the buffer. If the buffer is full, the oldest
        /// item is overwritten and <see cref="DroppedCount"/> is incremented.
        /// </summary>
        public void Add(T item)
        {
            lock (_lock)
            {
                if (_count == _capacity)
                {
                    // Overwrite oldest - head already points to next write
                    // position which is the oldest slot when full, so just
                    // increment the drop counter; no shift needed.
                    _droppedCount++;
                }
                else
                {
                    // Buffer not full yet. Head already points to next write
                    // position (which equals the next empty slot), so just
                    // increment the valid-item count.
                    _count++;
                }

                _buffer[_head] = item;
                _head = (_head + 1) % _capacity;
            }
        }

        /// <summary>
        /// Removes up to <paramref name="maxCount"/> items from the oldest
        /// end of the buffer and returns them. The returned list has at most
        /// min(<paramref name="maxCount"/>, <see cref="Count"/>) items.
        /// </summary>
        public IList<T> Drain(int maxCount)
        {
            // A chunk size of zero or less is treated as 1.
            if (maxCount < 1) maxCount = 1;
            lock (_lock)
            {
                int available = Math.Min(maxCount, _count);
                var result = new List<T>(available);

                // The oldest item sits _count slots behind _head, wrapped around. For example,
                // with capacity 5, _head 2 and _count 4, reading starts at slot 3.
                int readPos = (_head - _count + _capacity) % _capacity;
                for (int i = 0; i < available; i++)
                {
                    int slot = (readPos + i) % _capacity;
                    result.Add(_buffer[slot]);
                    // Drained slots are reset to default, so the buffer no longer holds references
                    // to items the consumer has taken.
                    _buffer[slot] = default!;
                }

                _count -= available;
                return result;
            }
        }

        /// <summary>
        /// Clears all items from the buffer.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Clear resets the count and head but leaves _droppedCount as it is.
                Array.Clear(_buffer, 0, _capacity);
                _head = 0;
                _count = 0;
            }
        }
    }
}
