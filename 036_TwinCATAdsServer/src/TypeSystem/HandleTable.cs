/*
 * Maps items to numeric handles with reference counting. Asking again for an item already in the
 * table returns the same handle and adds a reference; each ReleaseHandle removes one, and at zero
 * the entry leaves both dictionaries and ReferencedItemEntry disposes the item if it is
 * IDisposable. Two dictionaries, handle to entry and item to handle, are kept in step under one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.Ads.Server.TypeSystem
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class HandleTable<T> : IDisposable
    {
        private bool _disposed = false;
        /// <summary>
        /// Static, so the counter is shared by all HandleTable instances of the same T; it starts
        /// at 4096.
        /// </summary>
        private static uint _nextHandle = 4096;
        private Dictionary<uint, ReferencedItemEntry<T>> _itemTable = new Dictionary<uint, ReferencedItemEntry<T>>();
        /// <summary>
        /// Item lookup uses T's Equals and GetHashCode, so equal items share one handle.
        /// </summary>
        private Dictionary<T, uint> _handleTable = new Dictionary<T, uint>();
        private object _sync = new object();

        internal HandleTable(uint firstHandle)
        {
        }
        /// <summary>
        /// The finalizer passes false, so Clear does not run there and items are not released on
        /// the finalizer thread.
        /// </summary>
        ~HandleTable()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                Dispose(true);
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Clear();
            }
        }

        private bool Contains(T symbol)
        {
            lock (_sync)
            {
                return _handleTable.ContainsKey(symbol);
            }
        }

        public uint GetHandle(T referencedItem)
        {
            var handle = 0U;
            lock (_sync)
            {
                if (!_handleTable.TryGetValue(referencedItem, out handle))
                {
                    _handleTable.Add(referencedItem, _nextHandle);
                    _itemTable.Add(_nextHandle, new ReferencedItemEntry<T>(_nextHandle, referencedItem));
                    handle = _nextHandle;
                    _nextHandle++;
                }
                else
                {
                    // Known item: same handle and one more reference, so each GetHandle call needs
                    // its own ReleaseHandle.
                    _itemTable[handle].AddRef();
                }
            }
            return handle;
        }

        /// <summary>
        /// Returns false and default for an unknown handle; the reference count is left unchanged.
        /// </summary>
        public bool TryGetReferencedItem(uint handle, [NotNullWhen(true)] out T? referencedItem)
        {
            referencedItem = default(T);
            lock (_sync)
            {
                ReferencedItemEntry<T>? entry = null;
                if (_itemTable.TryGetValue(handle, out entry))
                {
                    referencedItem = entry.ReferencedItem;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever the handle is known, even if references remain; false for an
        /// unknown handle.
        /// </summary>
        public bool ReleaseHandle(uint handle)
        {
            var released = false;
            lock (_sync)
            {

                if (_itemTable.TryGetValue(handle, out var entry))
                {
                    var r = entry.Release();

                    //if we have reached the end of the references release object
                    if (r == 0)
                    {
                        _handleTable.Remove(entry.ReferencedItem);
                        _itemTable.Remove(handle);
                    }
                    released = true;
                }
            }
            return released;
        }

        /// <summary>
        /// Releases each entry down to zero whatever its count, so each item is disposed once, then
        /// empties both tables.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                // Free all references
                foreach (var item in _itemTable.Values)
                {
                    var r = 0;
                    do
                    {
                        r = item.Release();
                    } while (r > 0);
                }
                _handleTable.Clear();
                _itemTable.Clear();
            }
        }
    }
}
