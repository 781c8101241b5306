/*
 * A bounded last-in-first-out collection on a linked list whose head is the top. Push adds at the
 * head and, once Count has reached Capacity, first drops the tail, which is the oldest item, so
 * Count never exceeds Capacity. Enumeration runs from newest to oldest.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace TwinCAT.Ads.Server
{
    internal class LimitedStack<T> : IEnumerable<T>
    {
        public int Capacity { get; }
        public int Count => _items.Count;

        private readonly LinkedList<T> _items = new LinkedList<T>();

        public LimitedStack(int capacity)
        {
            // A capacity of zero would make Push call RemoveLast on an empty list, which throws,
            // so it is rejected here.
            if (capacity <= 0)
            {
                throw new ArgumentException("Capacity must be greater than zero.", nameof(capacity));
            }

            Capacity = capacity;
        }

        public void Push(T item)
        {
            // Example: with Capacity 3 holding C, B, A (top first), Push(D) drops A and leaves D,
            // C, B.
            if (_items.Count >= Capacity)
            {
                _items.RemoveLast(); // Remove the oldest item if the stack is full
            }
            _items.AddFirst(item); // Add the new item at the top
        }

        public T Pop()
        {
            if (_items.Count == 0)
            {
                throw new InvalidOperationException("Stack is empty.");
            }
            T value = _items.First.Value;
            _items.RemoveFirst();
            return value;
        }

        public T Peek()
        {
            if (_items.Count == 0)
            {
                throw new InvalidOperationException("Stack is empty.");
            }
            return _items.First.Value;
        }

        public bool IsEmpty()
        {
            return _items.Count == 0;
        }

        public bool IsFull()
        {
            return _items.Count >= Capacity;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
