using System;
using System.Collections;
using System.Collections.Generic;
using TwinCAT.Core;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT
{
    /// <summary>
    /// ID-Collection of objects supporting both, looking up by number and by name.
    /// </summary>
    public class IdentityCollection<I, T>
        : IList<I> where I : class, IIdentity<T>
    {
        /// <summary>
        /// Three indexes over the same items; every add, insert, remove and clear must keep the
        /// list and both dictionaries in step.
        /// </summary>
        List<I> _list = new List<I>();

        Dictionary<T, I> _uniqueIdDict = new Dictionary<T, I>();

        Dictionary<int, I> _idDict = new Dictionary<int, I>();

        /// <summary>
        /// Creates the object.
        /// </summary>
        public IdentityCollection() : base()
        {

        }

        /// <summary>
        /// Creates the object from an existing collection.
        /// </summary>
        /// <param name="coll"></param>
        public IdentityCollection(IEnumerable<I> coll)
            : base()
        {
            if (coll == null)
            {
                throw new ArgumentNullException(nameof(coll));
            }
            AddRange(coll);
        }

        /// <summary>
        /// Adds a collection of objects to the current instance.
        /// </summary>
        /// <param name="coll">The collection.</param>
        public void AddRange(IEnumerable<I> coll)
        {
            if (coll == null)
            {
                throw new ArgumentNullException(nameof(coll));
            }
            foreach (I item in coll)
            {
                this.Add(item);
            }
        }

        /// <summary>
        /// Gets the index for a specific item.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int IndexOf(I item)
        {
            return _list.IndexOf(item);
        }

        /// <summary>
        /// Inserts an element to a position in list.
        /// </summary>
        /// <param name="index">The list position to insert the object to.</param>
        /// <param name="item">The object to insert.</param>
        /// <exception cref="ArgumentException">
        /// Will throw an exception when either the unqiue ID (user ID) or the runtime-ID
        /// is not unique.
        /// </exception>
        public void Insert(int index, I item)
        {
            // Both checks run before OnInsert, so a duplicate leaves the collection unchanged. A
            // null unique ID makes ContainsKey throw.
            if (_idDict.ContainsKey(item.RuntimeID))
            {
                throw new ArgumentException("RuntimeId already contained!", nameof(item));
            }
            if (_uniqueIdDict.ContainsKey(item.UniqueID))
            {
                throw new ArgumentException("UniqueId already contained!", nameof(item));
            }

            this.OnInsert(index, item);
        }

        /// <summary>
        /// Called when a new node is inserted to the list.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        protected virtual void OnInsert(int index, I item)
        {
            // Dictionaries are filled before the list; a bad index makes _list.Insert throw after
            // both dictionaries already hold the item, leaving them out of step.
            _idDict.Add(item.RuntimeID, item);
            _uniqueIdDict.Add(item.UniqueID, item);
            _list.Insert(index, item);
        }

        /// <summary>
        /// Removes an element from the list.
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            // Throws ArgumentOutOfRangeException for a bad index before anything is removed.
            I item = this._list[index];

            this.OnRemoveAt(index, item);
        }

        /// <summary>
        /// Removes an element, identified by a [0 .. Count()-1] index.
        /// </summary>
        /// <param name="index">And index from 0 to Count()-1.</param>
        /// <returns>TRUE on success - otherwise FALSE.</returns>
        protected virtual bool OnRemoveAt(int index, I oldItem)
        {
            // The result reflects only the runtime-ID dictionary.
            bool result = _idDict.Remove(oldItem.RuntimeID);
            _uniqueIdDict.Remove(oldItem.UniqueID);
            _list.RemoveAt(index);

            return result;
        }

        /// <summary>
        /// Gets an item by index.
        /// </summary>
        /// <param name="index">And index from 0 to Count()-1.</param>
        /// <returns>Instance of the object.</returns>
        public I this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                // Replacing by index is refused because it would bypass the ID and name indexes.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets an object by it's identifier.
        /// </summary>
        /// <param name="uniqueId"></param>
        /// <returns></returns>
        public I this[T uniqueId]
        {
            get
            {
                // Throws KeyNotFoundException when absent; use TryGet for a non-throwing lookup.
                return _uniqueIdDict[uniqueId];
            }
        }

        /// <summary>
        /// Gets an object by its lifetime-id.
        /// </summary>
        /// <param name="lifetimeID"></param>
        /// <returns></returns>
        public bool TryGet(int lifetimeID, [NotNullWhen(true)] out I? item)
        {
            return _idDict.TryGetValue(lifetimeID, out item);
        }

        /// <summary>
        /// Gets an object by its uniqueID.
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool TryGet(T uniqueID, [NotNullWhen(true)] out I? item)
        {
            return _uniqueIdDict.TryGetValue(uniqueID, out item);
        }

        /// <summary>
        /// Adds an object to the collection.
        /// </summary>
        /// <param name="item">The object to add.</param>
        /// <exception cref="ArgumentException">
        /// Will throw an exception when either the unqiue ID (user ID) or the runtime-ID
        /// is not unique.
        /// </exception>
        public void Add(I item)
        {
            // Same duplicate checks as Insert; a subclass OnAdd may still throw, e.g. on a
            // duplicate name.
            if (_idDict.ContainsKey(item.RuntimeID))
            {
                throw new ArgumentException("RuntimeId already contained!", nameof(item));
            }
            if (_uniqueIdDict.ContainsKey(item.UniqueID))
            {
                throw new ArgumentException("UniqueID already contained!", nameof(item));
            }

            this.OnAdd(item);
        }

        /// <summary>
        /// Called when a new element is added.
        /// </summary>
        /// <param name="item"></param>
        protected virtual void OnAdd(I item)
        {
            _list.Add(item);
            _idDict.Add(item.RuntimeID, item);
            _uniqueIdDict.Add(item.UniqueID, item);
        }

        /// <summary>
        /// Clears the list.
        /// </summary>
        public void Clear()
        {
            this.OnClear();
        }

        protected virtual void OnClear()
        {
            _list.Clear();
            _idDict.Clear();
            _uniqueIdDict.Clear();
        }

        /// <summary>
        /// Checks whether the list contains a given object.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Contains(I item)
        {
            // Membership is by runtime ID, not by reference or list equality.
            return _idDict.ContainsKey(item.RuntimeID);
        }


        /// <summary>
        /// Checks whether the list contains a given object.
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <returns></returns>
        public bool Contains(T uniqueID)
        {
            return _uniqueIdDict.ContainsKey(uniqueID);
        }

        /// <summary>
        /// Checks if a given runtime-id exists within the list.
        /// </summary>
        /// <param name="lifetimeID"></param>
        /// <returns></returns>
        public bool Contains(int lifetimeID)
        {
            return _idDict.ContainsKey(lifetimeID);
        }

        /// <summary>
        /// Copys the array into another <see cref="Array"/>.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(I[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Number of items in the list.
        /// </summary>
        public int Count
        {
            get
            {
                return _list.Count;
            }
        }

        /// <summary>
        /// Checks whether the list is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Removes an object from the list.
        /// </summary>
        /// <param name="item">The object to remove.</param>
        /// <returns>
        /// Returns a value indicating success (True) or failure (False).
        /// </returns>
        public bool Remove(I item)
        {
            return this.OnRemove(item);
        }

        /// <summary>
        /// Removes a range of items.
        /// </summary>
        /// <param name="items">The list containing the items to remove.</param>
        public bool RemoveRange(IEnumerable<I> items)
        {
            bool dirty = false;

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
            foreach (var item in items)
            {
                // Items not present return false and are skipped; the result is true when at least
                // one was removed.
                dirty |= this.Remove(item);
            }
            return dirty;
        }

        /// <summary>
        /// Called when an element is removed.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected virtual bool OnRemove(I item)
        {
            // Dictionary entries are removed by key even when the list does not hold this
            // instance, so another item sharing those keys can be dropped from the indexes.
            _idDict.Remove(item.RuntimeID);
            _uniqueIdDict.Remove(item.UniqueID);
            return _list.Remove(item);
        }

        /// <summary>
        /// Gets an object enumerator of all items.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<I> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Gets an object enumerator of all items.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Gets a read-only representation of the current object.
        /// </summary>
        /// <returns></returns>
        public virtual ReadOnlyCollection<I> AsReadOnly()
        {
            // A live wrapper: later changes to this collection show through it.
            return new ReadOnlyCollection<I>(this);
        }

    } // class


    /// <summary>
    /// Named list of objects which are indexable by names or by IDs respectively.
    /// </summary>
    public class NamedIdentityCollection<T, M> : IdentityCollection<T, M>
        where T : class, INamedIdentity<M>
        where M : class
    {
        /// <summary>
        /// Defines the mode of name uniqueness
        /// </summary>
        protected bool _uniqueNames;

        /// <summary>
        /// Creates an instance that allows unique names.
        /// </summary>
        public NamedIdentityCollection()
            : this(true)
        {

        }

        /// <summary>
        /// Name dictionary that maps any value to any value.
        /// </summary>
        MultiDictionary<string, T> _nameDict = new MultiDictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the instance.
        /// </summary>
        /// <param name="uniqueNames">if set to <c>true</c> (uniqueNames=True)
        /// the collection does not allow multiple objects of one name i.e. sensors with one name.
        /// </param>
        public NamedIdentityCollection(bool uniqueNames)
        {
            // The base constructor has already run; with the copy constructor, base(coll)
            // adds items through the overridden OnAdd before _uniqueNames is set, so those items
            // are checked as if it were false.
            this._uniqueNames = uniqueNames;
        }

        /// <summary>
        /// Creates the object from an existing collection.
        /// </summary>
        /// <param name="coll"></param>
        public NamedIdentityCollection(IEnumerable<T> coll, bool uniqueNames)
            : base()
        {
            // Uniqueness is set before the items from coll are added, so it applies to them.
            this._uniqueNames = uniqueNames;
            AddRange(coll);
        }

		/// <summary>
		/// Creates the object from an existing collection.
		/// </summary>
		/// <param name="coll"></param>
		public NamedIdentityCollection(NamedIdentityCollection<T, M> coll)
			: base(coll)
		{
			this._uniqueNames = coll._uniqueNames;
		}

        /// <summary>
        /// Called when a new element is added.
        /// </summary>
        /// <param name="item"></param>
        protected override void OnAdd(T item)
        {
            if (_uniqueNames)
            {
                if (_nameDict.ContainsKey(item.Name))
                {
                    throw new ErrorException("Identity Name already contained!");
                }
            }
            // The name is registered before the base duplicate-ID checks run in OnAdd; when the
            // base throws, the name entry stays behind.
            _nameDict.Add(item.Name, item);
            base.OnAdd(item);
        }


        /// <summary>
        /// Clears all nodes of the collection.
        /// </summary>
        protected override void OnClear()
        {
            _nameDict.Clear();
            base.OnClear();
        }

        /// <summary>
        /// Called when a new node is inserted to the list.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        protected override void OnInsert(int index, T item)
        {
            if (_uniqueNames)
            {
                if (_nameDict.ContainsKey(item.Name))
                {
                    throw new ErrorException("Identity Name already contained!");
                }
            }
            // The name is indexed before the base insert; a bad index leaves the name behind.
            _nameDict.Add(item.Name, item);
            base.OnInsert(index, item);
        }

        /// <summary>
        /// Removes a particular value.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected override bool OnRemove(T item)
        {
            // The name entry is removed even when the base finds no such item.
            _nameDict.RemoveValue(item.Name, item);
            return base.OnRemove(item);
        }

        /// <summary>
        /// Removes at index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        protected override bool OnRemoveAt(int index, T item)
        {
            bool result = base.OnRemoveAt(index, item);
            _nameDict.RemoveValue(item.Name, item);

            return result;
        }


        /// <summary>
        /// Checks for an existing object by a given name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Contains(string name)
        {
            return _nameDict.ContainsKey(name);
        }

        /// <summary>
        /// Gets all items by name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ICollection<T> GetNamedItems(string name)
        {
            return _nameDict.Lookup(name);
        }

        /// <summary>
        /// Tries to get a first of the specified name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="found"></param>
        /// <returns></returns>
        public bool TryGetFirst(string name, out T found)
        {
            // Null when no item has that name.
            found = _nameDict.FirstOrDefault(name);
            return found != null;
        }
    }

}
