using System;
using System.Collections.Generic;
using TwinCAT.Core;
using System.Collections;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Contains all commands registered.
    /// </summary>
    public class UICommandCollection : IList<UICommand>
    {
        /// <summary>
        /// This is a thin wrapper over List&lt;UICommand&gt;. Duplicates and null entries are
        /// accepted, and indexes follow List semantics.
        /// </summary>
        private List<UICommand> _list = new List<UICommand>();

        /// <summary>
        /// Creates an empty collection
        /// </summary>
        public UICommandCollection()
        {
        }

        /// <summary>
        /// Creates a collection of commands from the given list of commands. 
        /// </summary>
        /// <param name="commands">Commands to create collection from.</param>
        public UICommandCollection(IEnumerable<UICommand> commands)
        {
            // A null commands argument makes List.AddRange throw ArgumentNullException.
            AddRange(commands);
        }

        /// <summary>
        /// Clones the command collection.
        /// </summary>
        /// <returns>The cloned command collection</returns>
        public UICommandCollection Clone()
        {
            // This is a shallow copy. The new collection holds the same command instances, but
            // adding or removing on one does not affect the other.
            return new UICommandCollection(this);
        }

        #region IList<UICommand> Members

        /// <summary>
        /// Searches for the specified command and returns
        /// the zero-based index of the first occurrence
        /// within the entire collection.
        /// </summary>
        /// <param name="item">The command to locate</param>
        /// <returns>The index of the 
        /// first location of the command</returns>
        public int IndexOf(UICommand item)
        {
            // Returns -1 when the command is not present, using the default equality of UICommand.
            return _list.IndexOf(item);
        }

        /// <summary>
        /// Adds the given command at the given index.
        /// </summary>
        /// <param name="index">The index to add the command.</param>
        /// <param name="item">The command to insert.</param>
        public void Insert(int index, UICommand item)
        {
            // The index must lie between 0 and Count inclusive, otherwise
            // ArgumentOutOfRangeException is thrown.
            _list.Insert(index, item);
        }


        /// <summary>
        /// Removes the command at the specified
        /// index within the collection.
        /// </summary>
        /// <param name="index">The index of
        /// the command to remove</param>
        public void RemoveAt(int index)
        {
            // Throws ArgumentOutOfRangeException when the index is outside 0..Count-1.
            _list.RemoveAt(index);
        }

        /// <summary>
        /// Gets the element at the specified
        /// index within the collection.
        /// </summary>
        /// <param name="index">The index of
        /// the command to get.</param>
        /// <returns>The command at the specified
        /// index within the collection.</returns>
        public UICommand this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                _list[index] = value;
            }
        }

        #endregion

        #region ICollection<UICommand> Members
        /// <summary>
        /// Adds a command to the collection.
        /// </summary>
        /// <param name="item">The command to add</param>
        public void Add(UICommand item)
        {
            _list.Add(item);
        }

        /// <summary>
        /// Adds a range of commands to the collection.
        /// </summary>
        /// <param name="commands">The commands to add.</param>
        public void AddRange(IEnumerable<UICommand> commands)
        {
            // Adding the collection to itself is handled by List.AddRange, which copies the items
            // before appending them.
            _list.AddRange(commands);
        }

        /// <summary>
        /// Clears all commands from the collection.
        /// </summary>
        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>
        /// Determines whether the given command is 
        /// contained in the collection.
        /// </summary>
        /// <param name="item">The command to find</param>
        /// <returns>True if command is in the 
        /// collection, otherwise false.</returns>
        public bool Contains(UICommand item)
        {
            return _list.Contains(item);
        }

        /// <summary>
        /// Copies commands from the collection to
        /// the given array starting at the given
        /// array index.
        /// </summary>
        /// <param name="array">The array to copy
        /// the commands to.</param>
        /// <param name="arrayIndex">The index of
        /// the element to copy.</param>
        public void CopyTo(UICommand[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of elements actually
        /// contained in the collection.
        /// </summary>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Gets whether the collection is read only
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the given command from the collection.
        /// </summary>
        /// <param name="item">The command to remove.</param>
        /// <returns>True if the command was removed, otherwise false.</returns>
        public bool Remove(UICommand item)
        {
            // Only the first occurrence is removed when the same command was added more than once.
            return _list.Remove(item);
        }

        #endregion

        #region IEnumerable<UICommand> Members

        /// <summary>
        /// Returns an enumerator over the commands.
        /// </summary>
        public IEnumerator<UICommand> GetEnumerator()
        {
            // The enumerator is invalidated by any modification to the collection. Changing the
            // list while iterating throws InvalidOperationException.
            return _list.GetEnumerator();
        }

        #endregion
        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion
    }
}
