using TwinCAT.Ads;
using System;
using System.Collections.Generic;
using System.Collections;
using TwinCAT.Management;
using TwinCAT.Utilities;
using System.Windows.Forms;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Represents a collection of listview items.
    /// </summary>
    public class RouteTargetItemCollection : IList<RouteTargetItem>
    {
        
        
        /// <summary>
        /// Three structures are kept in step: the ordered item list, a lookup from target to its
        /// items, and the collection of routes. Every mutating method must update all three.
        /// </summary>
        private List<RouteTargetItem> _items = new List<RouteTargetItem>();
        /// <summary>
        /// One target can map to several items, so removal by target must remove all of them.
        /// </summary>
        private MultiDictionary<RouteTarget, RouteTargetItem> _hash = new MultiDictionary<RouteTarget, RouteTargetItem>();
        private RouteTargetCollection _routes = new RouteTargetCollection();

        #region IList<RouteTargetItem> Members

        /// <summary>
        /// Returns the index of the item
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int IndexOf(RouteTargetItem item)
        {
            return _items.IndexOf(item);
        }
        /// <summary>
        /// Inserts items into the list
        /// </summary>
        /// <param name="index"></param>
        /// <param name="item"></param>
        public void Insert(int index, RouteTargetItem item)
        {
            // Insert adds the route to the end of the routes collection while the item goes to the
            // given index, so route and item positions only line up when items are appended.
            _hash.Add(item.Target, item);
            _routes.Add(item.Target);
            _items.Insert(index, item);
        }
        /// <summary>
        /// Removes items at index
        /// </summary>
        /// <param name="index"></param>
        public void RemoveAt(int index)
        {
            RouteTargetItem item = _items[index];
            _hash.RemoveValue(item.Target, item);
            // Routes are removed by target, since their order can differ from the item order
            // after Insert.
            _routes.Remove(item.Target);
            _items.RemoveAt(index);
        }
        /// <summary>
        /// Gets item at index (setting is not supported)
        /// </summary>
        public RouteTargetItem this[int index]
        {
            get
            {
                return _items[index];
            }
            set
            {
                // Setting is refused because replacing an item would bypass the target lookup and
                // the routes collection.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets items corresponding to the key target
        /// </summary>
        public ICollection<RouteTargetItem> this[RouteTarget target]
        {
            // The lookup is keyed by route target, and all items registered for that target are
            // returned.
            get { return _hash[target]; }
        }


        #endregion

        #region ICollection<RouteTargetItem> Members

        /// <summary>
        /// Adds items to the collection
        /// </summary>
        /// <param name="item"></param>
        public void Add(RouteTargetItem item)
        {
            _hash.Add(item.Target, item);
            _routes.Add(item.Target);
            _items.Add(item);
        }
        /// <summary>
        /// Clears all elements from the collection
        /// </summary>
        public void Clear()
        {
            _hash.Clear();
            _routes.Clear();
            _items.Clear();
        }
       /// <summary>
       /// Returns true if item exists
       /// </summary>
       /// <param name="item"></param>
       /// <returns></returns>
        public bool Contains(RouteTargetItem item)
        {
            return _items.Contains(item);
        }

        /// <summary>
        /// Checks for presence of the route target in the collection
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool Contains(RouteTarget target)
        {
            // A null target throws instead of returning false.
            if (target == null)
                throw new ArgumentNullException("target");

            return _routes.Contains(target);
        }

        /// <summary>
        /// Checks for presence of the target in the collection
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool Contains(AmsNetId target)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            return _routes.Contains(target);
        }
        /// <summary>
        /// Copies the collection to an array
        /// </summary>
        /// <param name="array"></param>
        /// <param name="arrayIndex"></param>
        public void CopyTo(RouteTargetItem[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }
        /// <summary>
        /// Gets the count
        /// </summary>
        public int Count
        {
            get
            {
                return _items.Count;
            }
        }
        /// <summary>
        /// Gets Readonly property
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                // This always reports read-only, even though Add, Insert and Remove do modify the
                // collection.
                return true;
            }
        }
        /// <summary>
        /// Removes an item from the list
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(RouteTargetItem item)
        {
            // Removal goes through RemoveAt so that the lookup and the routes are updated as well.
            int index = _items.IndexOf(item);
            if (index >= 0)
            {
                this.RemoveAt(index);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Removes item with selected key
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool Remove(RouteTarget target)
        {
            // The count of the looked-up collection decides whether anything is removed. If no
            // items exist for the target, nothing changes and false is returned.
            ICollection<RouteTargetItem> items = _hash[target];
            if (items.Count > 0)
            {
                _hash.RemoveKey(target);
                _routes.Remove(target);
                foreach (RouteTargetItem item in items)
                {
                    _items.Remove(item);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region IEnumerable<RouteTargetItem> Members

        /// <summary>
        /// Typed enumerator
        /// </summary>
        /// <returns></returns>
        public IEnumerator<RouteTargetItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        /// <summary>
        /// Generic enumerator
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        /// <summary>
        /// Gets Route targets
        /// </summary>
        public RouteTargetCollection Routes
        {
            // A clone is returned, so callers can change it without affecting this collection.
            get { return _routes.Clone(); }
        }
        /// <summary>
        /// Gets the first registered value from the amsnetid
        /// </summary>
        /// <param name="amsNetId"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool TryGetFirstValue(AmsNetId amsNetId, out RouteTarget target)
        {
            // When several routes share the NetId, the first one held in the routes collection is
            // returned.
            return _routes.TryGetFirst(amsNetId, out target);
        }

        

        #endregion
    }
}
