/*
 * Keeps route targets in a list in insertion order and mirrors each entry in two multi-keyed
 * dictionaries, one by NetId and one by name ignoring case, so lookups by those keys avoid
 * scanning the list. Changes to membership (Add, Insert, the indexer's setter, Remove, Clear) go
 * through OnAddedRoute, OnRemoveRoute or OnClear, which keep the dictionaries in step with the
 * list; an override of these hooks must keep that pairing. IndexOf, Contains(T) and Remove instead
 * match with the exchangeable comparer, and each lookup returns a new C that takes over that
 * comparer. The non-generic IList members forward to the typed ones.
 */
namespace TwinCAT
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    /// <summary>
    /// Ordered list of route targets with lookups by NetId and by route name; equality (for
    /// <see cref="Contains"/> and <see cref="Remove"/>) is decided by the collection's comparer.
    /// </summary>
    /// <typeparam name="T">Route type</typeparam>
    /// <typeparam name="C">Concrete collection type (returned by the lookups)</typeparam>
    public abstract class RouteTargetCollectionBase<T, C> : IList<T>, IList
        where T : RouteTarget
        where C : RouteTargetCollectionBase<T, C>, new()
    {
        protected List<T> list = new List<T>();
        protected MultiDictionary<AmsNetId, T> netIdDictionary = new MultiDictionary<AmsNetId, T>();
        protected MultiDictionary<string, T> routeNameDictionary = new MultiDictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used only by IndexOf and the members built on it; the dictionaries match by their own
        /// keys, so Contains(AmsNetId), TryGet and TryGetFirst ignore it.
        /// </summary>
        private IEqualityComparer<T> _comparer;

        protected RouteTargetCollectionBase(IEqualityComparer<T> comparer)
        {
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        protected RouteTargetCollectionBase(IEnumerable<T> coll, IEqualityComparer<T> comparer)
            : this(comparer)
        {
            // Each item goes through Add, so the dictionaries are filled too; a null sequence or a
            // null item throws ArgumentNullException.
            AddRange(coll);
        }

        public IEqualityComparer<T> Comparer => _comparer;

        /// <summary>
        /// The routes already held are neither reordered nor checked again; only later IndexOf,
        /// Contains and Remove calls match differently.
        /// </summary>
        public void SetComparer(IEqualityComparer<T> comparer)
        {
            _comparer = comparer ?? throw new ArgumentNullException(nameof(comparer));
        }

        /// <summary>
        /// Called once the item is in the list, and only indexes it; a second route with the same
        /// NetId or name is kept under the same key beside the first.
        /// </summary>
        protected virtual void OnAddedRoute(T item)
        {
            netIdDictionary.Add(item.NetId, item);
            routeNameDictionary.Add(item.Name, item);
        }

        protected virtual bool OnRemoveRoute(T item)
        {
            // The first entry the comparer finds equal is removed, not necessarily item itself.
            // For example, with a comparer matching only by NetId, a new object with a stored
            // route's NetId removes that stored route.
            int index = IndexOf(item);
            if (index < 0) return false;
            T found = list[index];
            list.RemoveAt(index);
            // The dictionaries are cleaned with the stored instance found, the one they were given
            // when it was added, not with the item passed in.
            netIdDictionary.RemoveValue(found.NetId, found);
            routeNameDictionary.RemoveValue(found.Name, found);
            return true;
        }

        protected virtual void OnClear()
        {
            list.Clear();
            netIdDictionary.Clear();
            routeNameDictionary.Clear();
        }

        public void Add(T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            // There is no duplicate check, so an item equal to one already held is added again.
            list.Add(item);
            OnAddedRoute(item);
        }

        public void AddRange(IEnumerable<T> coll)
        {
            if (coll == null) throw new ArgumentNullException(nameof(coll));
            foreach (T item in coll)
                Add(item);
        }

        public void RemoveRange(IEnumerable<T> coll)
        {
            if (coll == null) throw new ArgumentNullException(nameof(coll));
            foreach (T item in coll)
                Remove(item);
        }

        public void Insert(int index, T item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            // List.Insert checks the index and throws before the dictionaries are touched.
            list.Insert(index, item);
            OnAddedRoute(item);
        }

        public bool Remove(T item) => OnRemoveRoute(item);

        public void RemoveAt(int index) => OnRemoveRoute(list[index]);

        public void Clear() => OnClear();

        public bool Contains(T item) => IndexOf(item) >= 0;

        /// <summary>
        /// Answered by the NetId dictionary alone, without the comparer.
        /// </summary>
        public bool Contains(AmsNetId netId) => netIdDictionary.ContainsKey(netId);

        public int IndexOf(T item)
        {
            // Linear scan in list order that returns the first index the comparer matches, and -1
            // when none matches, including on an empty list.
            for (int i = 0; i < list.Count; i++)
            {
                if (_comparer.Equals(list[i], item))
                    return i;
            }
            return -1;
        }

        public T this[int index]
        {
            get => list[index];
            set
            {
                T old = list[index];
                // The old route is taken out of both dictionaries before the new one is indexed,
                // so name and NetId lookups stop finding the replaced route.
                netIdDictionary.RemoveValue(old.NetId, old);
                routeNameDictionary.RemoveValue(old.Name, old);
                list[index] = value;
                OnAddedRoute(value);
            }
        }

        public int Count => list.Count;

        public bool IsReadOnly => false;

        public void CopyTo(T[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);

        public T[] ToArray() => list.ToArray();

        /// <summary>
        /// Reorders the list only; the dictionaries are keyed, so they need no update.
        /// </summary>
        public void Sort(IComparer<T> comparer) => list.Sort(comparer);

        public ReadOnlyCollection<T> AsReadOnly() => list.AsReadOnly();

        /// <summary>
        /// Enumerates the live list, so changing the collection during enumeration makes the List
        /// enumerator throw.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        /// <summary>All routes with the NetId.</summary>
        public bool TryGet(AmsNetId netId, [NotNullWhen(true)] out C? routes)
            => tryCreate(netIdDictionary.Lookup(netId), out routes);

        /// <summary>All routes with the name (ignoring case).</summary>
        public bool TryGet(string name, [NotNullWhen(true)] out C? routes)
            => tryCreate(routeNameDictionary.Lookup(name), out routes);

        /// <summary>All routes reached at the IP address.</summary>
        public bool TryGet(IPAddress ip, [NotNullWhen(true)] out C? routes)
            => tryCreate(list.FindAll(route => Array.IndexOf(route.IPAddresses, ip) >= 0), out routes);

        public bool TryGetFirst(AmsNetId netId, [NotNullWhen(true)] out T? route)
        {
            // False when no route has the NetId, including on an empty collection.
            route = netIdDictionary.FirstOrDefault(netId);
            return route != null;
        }

        public bool TryGetFirst(string name, [NotNullWhen(true)] out T? route)
        {
            route = routeNameDictionary.FirstOrDefault(name);
            return route != null;
        }

        /// <summary>All routes with the NetId (the multi-dictionary's answer for an unknown NetId).</summary>
        public ICollection<T> this[AmsNetId netId] => netIdDictionary[netId];

        /// <summary>The first route with the name (ignoring case), or null.</summary>
        public T? LookupFirst(string name) => TryGetFirst(name, out T? route) ? route : null;

        /// <summary>The context system, if all routes share the same one.</summary>
        public bool TryGetContext([NotNullWhen(true)] out AmsNetId? context)
        {
            // Takes the first route's context and gives false at the first route whose context
            // differs. For contexts A, A, B the loop sets A, matches A, and returns false at B. An
            // empty collection also gives false, because context stays null.
            context = null;
            foreach (T route in list)
            {
                if (context == null)
                    context = route.Context;
                else if (!context.Equals(route.Context))
                {
                    context = null;
                    return false;
                }
            }
            return context != null;
        }

        public C Clone()
        {
            // A C from its parameterless constructor gets this collection's comparer before the
            // routes are added. The routes themselves are the same instances.
            var ret = new C();
            ret.SetComparer(_comparer);
            ret.AddRange(list);
            return ret;
        }

        private bool tryCreate(ICollection<T>? found, [NotNullWhen(true)] out C? routes)
        {
            // A null or empty result gives false and a null collection, so callers never receive
            // an empty C; otherwise the found routes are wrapped with this comparer.
            if (found != null && found.Count > 0)
            {
                routes = new C();
                routes.SetComparer(_comparer);
                routes.AddRange(found);
                return true;
            }
            routes = null;
            return false;
        }

        private List<NICInfo> GetAdapters()
        {
            // Gathers every route's network interfaces in list order, duplicates included.
            List<NICInfo> ar = new List<NICInfo>();
            foreach (T route in this.list)
            {
                ar.AddRange(route.NetworkInterfaces);
            }
            return ar;
        }

        public IList<IPAddress> GetNetworks()
        {
            // Keeps each distinct network address once, in order of first appearance. Interfaces
            // with network addresses N1, N2, N1 give [N1, N2], and routes without interfaces give
            // an empty list.
            List<IPAddress> ar = new List<IPAddress>();
            foreach (NICInfo ai in GetAdapters())
            {
                bool exists = false;
                foreach (IPAddress ip in ar)
                {
                    exists = ip.Equals(ai.NetworkIP);
                    if (exists) break;
                }
                if (!exists)
                {
                    ar.Add(ai.NetworkIP);
                }
            }
            return ar;
        }

        #region IList
        bool IList.IsFixedSize => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => ((ICollection)list).SyncRoot;
        object? IList.this[int index] { get => this[index]; set => this[index] = (T)value!; }
        /// <summary>
        /// Add always appends, so the new index is Count - 1.
        /// </summary>
        int IList.Add(object? value) { Add((T)value!); return Count - 1; }
        /// <summary>
        /// Values of another type count as absent: Contains gives false, IndexOf -1, and Remove
        /// does nothing.
        /// </summary>
        bool IList.Contains(object? value) => value is T t && Contains(t);
        int IList.IndexOf(object? value) => value is T t ? IndexOf(t) : -1;
        void IList.Insert(int index, object? value) => Insert(index, (T)value!);
        void IList.Remove(object? value) { if (value is T t) Remove(t); }
        void ICollection.CopyTo(Array array, int index) => ((ICollection)list).CopyTo(array, index);
        #endregion
    }
}
