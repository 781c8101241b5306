using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AmsNetId = TwinCAT.Ads.AmsNetId;

namespace TwinCAT.Ads.Configuration
{
    /// <summary>
    /// Represents an index based route collection
    /// </summary>
    public class RouteCollection : IList<Route>
    {
        #region Constructor

        /// <summary>
        /// Creates a new index based route collection
        /// </summary>
        public RouteCollection() { }

        /// <summary>
        /// A new empty collection.
        /// </summary>
        public static RouteCollection Empty => new RouteCollection();

        /// <summary>
        /// Creates a new index based route collection
        /// </summary>
        public RouteCollection(IEnumerable<Route> routes)
        {
            AddRange(routes);
        }

        /// <summary>
        /// Adds a group of routes
        /// </summary>
        public void AddRange(IEnumerable<Route> routes)
        {
            lock (_sync)
            {
                // Bulk adding skips the duplicate check: a repeated name or NetId is added to the
                // list twice while the maps keep only the last route. The sequence is enumerated
                // twice, so it must yield the same routes both times.
                _list.AddRange(routes);
                foreach (var r in routes)
                {
                    _namesDict[r.Name] = r;
                    _netIdDict[r.NetId] = r;
                }
            }
        }
        #endregion

        #region Clone

        /// <summary>
        /// Returns a new route collection instance holding the same routes.
        /// </summary>
        public RouteCollection Clone()
        {
            // A shallow copy: the new collection holds the same Route instances.
            return new RouteCollection(this);
        }

        #endregion

        #region List impl

        private object _sync = new object();

        private List<Route> _list = new List<Route>();
        private Dictionary<AmsNetId, Route> _netIdDict = new Dictionary<AmsNetId, Route>();
        private Dictionary<string, Route> _namesDict = new Dictionary<string, Route>();

        /// <summary>
        /// Index operator
        /// </summary>
        public Route this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                throw new NotSupportedException("Setting a route by index is not supported.");
            }
        }

        /// <summary>
        /// Gets the number of items in the list
        /// </summary>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Gets whether the list is read-only
        /// </summary>
        /// <remarks>Currently returns always <c>false</c>.</remarks>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Adds an item to the list
        /// </summary>
        public void Add(Route item)
        {
            // check whether the item can be added
            // if it dupes an existing one, the exception is thrown
            bool added = TryAdd(item);
            if (!added)
            {
                // Thrown when either the name or the NetId is already present.
                throw new ArgumentException("Cannot add item");
            }
        }

        /// <summary>
        /// Adds an item into the collection. If unable to, then returns <c>false</c>.
        /// </summary>
        public bool TryAdd(Route route)
        {
            lock (_sync)
            {
                // The check and the three inserts run under one lock, so no other add can slip in
                // between.
                if (CanAdd(route))
                {
                    _list.Add(route);
                    _namesDict.Add(route.Name, route);
                    _netIdDict.Add(route.NetId, route);
                    return true;
                }
                return false;
            }
        }

        internal bool CanAdd(Route route)
        {
            // The lock is re-entrant, so calling this from inside TryAdd or Insert does not
            // deadlock.
            lock (_sync)
            {
                if (!_netIdDict.ContainsKey(route.NetId) && !_namesDict.ContainsKey(route.Name))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Clears the list
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _namesDict.Clear();
                _netIdDict.Clear();
                _list.Clear();
            }
        }

        /// <summary>
        /// Returns <c>true</c> if item is found. <c>false</c> overwise.
        /// </summary>
        public bool Contains(Route item)
        {
            // Matches by NetId only, so a different route object that shares the NetId counts as
            // contained.
            return _netIdDict.ContainsKey(item.NetId);
        }

        /// <summary>
        /// Copies content of the collection to external array
        /// </summary>
        public void CopyTo(Route[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Creates a new iterator over the collection
        /// </summary>
        public IEnumerator<Route> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Returns index of a given item. If item is not in the list, then -1 is returned.
        /// </summary>
        public int IndexOf(Route item)
        {
            return _list.IndexOf(item);
        }

        /// <summary>
        /// Inserts an item to the collection.
        /// </summary>
        public void Insert(int index, Route item)
        {
            lock (_sync)
            {
                if (CanAdd(item))
                {
                    _list.Insert(index, item);
                    _netIdDict.Add(item.NetId, item);
                    _namesDict.Add(item.Name, item);
                }
                else
                {
                    throw new ArgumentException("Cannot add item");
                }
            }
        }

        /// <summary>
        /// Removes item from the collection. If item is not part of the collection, the return value is <c>false</c>.
        /// </summary>
        public bool Remove(Route item)
        {
            lock (_sync)
            {
                if (Contains(item))
                {
                    // List.Remove uses Equals, which compares NetIds, so it removes the first
                    // route in the list with that NetId.
                    _list.Remove(item);
                    _netIdDict.Remove(item.NetId);
                    // Removes by the name of the route passed in; if that route shares a NetId
                    // with a stored route of a different name, the stored name stays in the map.
                    _namesDict.Remove(item.Name);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes an item by its AMS NetId.
        /// If the NetId is not in the collection, the return value is <c>false</c>.
        /// </summary>
        public bool Remove(AmsNetId netId)
        {
            bool itemRemoved = false;
            if (_netIdDict.TryGetValue(netId, out Route route))
            {
                itemRemoved = Remove(route);
            }
            return itemRemoved;
        }

        /// <summary>
        /// Removes an item by its name. A case-sensitive and exact match is performed against the route name.
        /// If the a route name is not in the collection, the return value is <c>false</c>.
        /// </summary>
        public bool Remove(string routeName)
        {
            bool itemRemoved = false;
            if (_namesDict.TryGetValue(routeName, out Route route))
            {
                itemRemoved = Remove(route);
            }
            return itemRemoved;
        }

        /// <summary>
        /// Removes an item at a given index. Throws <see cref="ArgumentOutOfRangeException"/> when the index is out of bounds.
        /// </summary>
        public void RemoveAt(int index)
        {
            // Looks the item up by position, then removes it through its NetId, which removes the
            // first entry with that NetId.
            Route item = _list[index];
            Remove(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Returns a read-only iterator.
        /// </summary>
        public IReadOnlyList<Route> AsReadOnly() => _list.AsReadOnly();

        #endregion
    }
}
