using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// A byte-array-based ring buffer that pre-allocates a contiguous
    /// block of memory of <c>capacity * slotSize</c> bytes. Each slot
    /// holds a fixed-size copy of raw ADS notification data plus a
    /// timestamp. This avoids per-sample heap allocations when storing
    /// samples whose size is known at config time.
    /// <para>
    /// Thread-safe: all mutating operations are locked.
    /// </para>
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal sealed class FixedSizeRingBuffer
    {
        private readonly object _lock = new object();
        private readonly byte[] _data;
        private readonly DateTimeOffset[] _timestamps;
        private readonly int _capacity;
        private readonly int _slotSize;
        private int _head;     // next write position
        private int _count;    // number of valid items in buffer
        private long _droppedCount;

        /// <summary>
        /// The backing array holds capacity * slotSize bytes. For example, 1000 slots of 8 bytes
        /// reserve 8000 bytes at once. The product is not checked for int overflow.
        /// </summary>
        public FixedSizeRingBuffer(int capacity, int slotSize)
        {
            if (capacity < 1)
                throw new ArgumentOutOfRangeException(nameof(capacity), "Capacity must be at least 1.");
            if (slotSize < 1)
                throw new ArgumentOutOfRangeException(nameof(slotSize), "Slot size must be at least 1 byte.");

            _capacity = capacity;
            _slotSize = slotSize;
            _data = new byte[capacity * slotSize];
            _timestamps = new DateTimeOffset[capacity];
            _head = 0;
            _count = 0;
            _droppedCount = 0;
        }

        /// <summary>Maximum number of slots in the buffer.</summary>
        public int Capacity => _capacity;

        /// <summary>The fixed size of each data slot in bytes.</summary>
        public int SlotSize => _slotSize;

        /// <summary>Current number of items in the buffer.</summary>
        public int Count { get { lock (_lock) { return _count; } } }

        /// <summary>Total number of items that were dropped due to buffer overflow.</summary>
        public long DroppedCount { get { lock (_lock) { return _droppedCount; } } }

        /// <summary>
        /// Copies <paramref name="source"/> into the next slot along with
        /// the supplied <paramref name="timestamp"/>. The source length
        /// must equal <see cref="SlotSize"/>. If the buffer is full, the
        /// oldest slot is overwritten and <see cref="DroppedCount"/> is
        /// incremented.
        /// </summary>
        public void Add(ReadOnlySpan<byte> source, DateTimeOffset timestamp)
        {
            // Every slot has exactly one length, so a shorter or longer source is rejected before
            // taking the lock and nothing is written.
            if (source.Length != _slotSize)
                throw new ArgumentException($"Source length ({source.Length}) must equal slot size ({_slotSize}).", nameof(source));

            lock (_lock)
            {
                // When full, _head already points at the oldest slot, so writing there overwrites
                // it and only the drop counter moves. The count stays at capacity.
                if (_count == _capacity)
                {
                    _droppedCount++;
                }
                else
                {
                    _count++;
                }

                int offset = _head * _slotSize;
                source.CopyTo(_data.AsSpan(offset, _slotSize));
                _timestamps[_head] = timestamp;

                // For example, with capacity 4 and _head 3, the next write goes to slot 0.
                _head = (_head + 1) % _capacity;
            }
        }

        /// <summary>
        /// Removes up to <paramref name="maxCount"/> items from the
        /// oldest end of the buffer, copying each into a
        /// <see cref="RawSampleInfo"/>. The returned list is safe to
        /// hold: each sample owns a freshly copied byte array, so
        /// later writes into the buffer do not affect it.
        /// </summary>
        public IList<RawSampleInfo> Drain(int maxCount)
        {
            // A chunk size of zero or less is treated as 1, so a call on a non-empty buffer always
            // returns at least one sample.
            if (maxCount < 1) maxCount = 1;

            lock (_lock)
            {
                int available = Math.Min(maxCount, _count);
                var result = new List<RawSampleInfo>(available);

                // The oldest item sits _count slots behind _head. Adding _capacity keeps the left
                // operand non-negative before the modulo. For example, with capacity 4, _head 1
                // and _count 3, reading starts at slot 2.
                int readPos = (_head - _count + _capacity) % _capacity;
                for (int i = 0; i < available; i++)
                {
                    int slot = (readPos + i) % _capacity;
                    int offset = slot * _slotSize;

                    // Allocate a per-sample array and copy bytes so the
                    // consumer owns an independent buffer that this buffer
                    // can safely overwrite on wraparound.
                    var data = new byte[_slotSize];
                    Buffer.BlockCopy(_data, offset, data, 0, _slotSize);

                    result.Add(new RawSampleInfo(data, _timestamps[slot]));
                }

                // Only _count shrinks. _head is unchanged, so the drained slots become free and
                // are reused on later writes.
                _count -= available;
                return result;
            }
        }

        /// <summary>
        /// Clears all items from the buffer and zeroes the backing array.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                // Clear resets the count and head but leaves _droppedCount as it is, so the drop
                // total survives a clear.
                Array.Clear(_data, 0, _data.Length);
                Array.Clear(_timestamps, 0, _capacity);
                _head = 0;
                _count = 0;
            }
        }
    }
}
