using System;

namespace TwinCAT.Ads.Server.TypeSystem
{
    /// <summary>
    /// Table entry for referenced symbols and it's handle
    /// </summary>
    internal class ReferencedItemEntry<T>
    {
        #region members
        private uint _handle;
        /// <summary>
        /// Starts at 1 for the creating reference and is only changed through Interlocked.
        /// </summary>
        private int _referenceCount;
        private T _referencedItem;
        #endregion

        #region public methods
        /// <summary>
        /// Get's the symbol of this entry
        /// </summary>
        public T ReferencedItem
        {
            get { return _referencedItem; }
        }

        /// <summary>
        /// Gets the UI32 handle for this symbol
        /// </summary>
        public uint Handle
        {
            get { return _handle; }
        }

        /// <summary>
        /// Gets the number of active references to this entry
        /// </summary>
        public int ReferenceCount
        {
            get { return _referenceCount; }
        }

        /// <summary>
        /// Creates a new Entry for that symbol and it's assigned handle.
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="symbol"></param>
        internal ReferencedItemEntry(uint handle, T symbol)
        {
            _handle = handle;
            _referencedItem = symbol;
            // The request that creates the entry counts as its first reference.
            _referenceCount = 1;
        }

        /// <summary>
        /// Increments reference count if symbol is referenced once more
        /// </summary>
        /// <returns></returns>
        public int AddRef()
        {
            return System.Threading.Interlocked.Increment(ref _referenceCount);
        }

        /// <summary>
        /// decrements reference count if symbol is unreferenced
        /// </summary>
        /// <returns></returns>
        public int Release()
        {
            var referenceCount = System.Threading.Interlocked.Decrement(ref _referenceCount);
            // The item is disposed only on the step to exactly zero. Further releases go negative
            // and do not dispose it again.
            if (referenceCount == 0)
            {
                //free referenced symbol
                var disposable = _referencedItem as IDisposable;
                // Items that are not IDisposable are simply dropped.
                disposable?.Dispose();
            }
            return referenceCount;
        }
        #endregion
    }
}
