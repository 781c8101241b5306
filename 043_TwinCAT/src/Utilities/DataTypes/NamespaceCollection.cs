/*
 * Stores namespaces in an ordered list plus a dictionary keyed by RootNamespaceName, compared
 * ignoring case, so entries can be reached by position or by name. Every mutating member changes
 * both structures, and a root name already present, even in another letter case, makes
 * Dictionary.Add throw. Contains(INamespace) matches by name, while IndexOf and Remove use list
 * equality. The name lookups come as a throwing indexer, TryGetNameSpace and a null-returning
 * LookupNameSpace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
namespace TwinCAT.Utilities.DataTypes
{
#pragma warning disable CA1710 // Identifiers should have correct suffix
    public class NamespaceCollection : IList<INamespace>
#pragma warning restore CA1710 // Identifiers should have correct suffix
    {
        /// <summary>
        /// Keeps insertion and position order; enumeration, IndexOf, CopyTo and Count read only
        /// this list.
        /// </summary>
        List<INamespace> _list = new List<INamespace>();
        /// <summary>
        /// Keys ignore case, so "Plc" and "PLC" count as one name.
        /// </summary>
        Dictionary<string, INamespace> _dict = new Dictionary<string, INamespace>(StringComparer.OrdinalIgnoreCase);

        public int IndexOf(INamespace item)
        {
            return _list.IndexOf(item);
        }

        public void Insert(int index, INamespace item)
        {
            // The dictionary is updated first, so a duplicate name throws before the list changes.
            _dict.Add(item.RootNamespaceName, item);
            _list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            var ns = _list[index];
            // Goes through Remove so the name entry is dropped too; an index out of range throws
            // from the list indexer.
            Remove(ns);
        }

        public INamespace this[int index]
        {
            get
            {
                return _list[index];
            }
            set 
            {
                var oldns = this[index];
                // Assigning an item that compares equal to the current one changes nothing.
                // Otherwise the old key is removed before the new one is added, so a replacement
                // with the same root name succeeds.
                if (oldns != value)
                {
                    _list[index] = value;
                    _dict.Remove(oldns.RootNamespaceName);
                    _dict.Add(value.RootNamespaceName, value);
                }
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name; LookupNameSpace returns null instead.
        /// </summary>
        public INamespace this[string nameSpace] => _dict[nameSpace];

        public void Add(INamespace item)
        {
            _list.Add(item);
            _dict.Add(item.RootNamespaceName, item);
        }

        public void AddRange(IEnumerable<INamespace> coll)
        {
            // Each element is cast to Namespace, so any other INamespace implementation throws
            // InvalidCastException.
            foreach (Namespace item in coll)
            {
                Add(item);
            }
        }

        public void Clear()
        {
            _list.Clear();
            _dict.Clear();
        }

        public bool Contains(INamespace item)
        {
            // Matches by name only, so a different object with an equal root name counts as
            // contained.
            return _dict.ContainsKey(item.RootNamespaceName);
        }

        public bool Contains(string nameSpace)
        {
            return _dict.ContainsKey(nameSpace);
        }

        public void CopyTo(INamespace[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public int Count => _list.Count;

        public bool IsReadOnly => false;

        public bool Remove(INamespace item)
        {
            // Presence is checked by name, but list removal is by equality, so the dictionary
            // entry is dropped only once the list has actually removed the item.
            if(_dict.ContainsKey(item.RootNamespaceName) && _list.Remove(item))
            {
                _dict.Remove(item.RootNamespaceName);
                return true;
            }
            return false;
        }

        public IEnumerator<INamespace> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        public bool TryGetNameSpace(string nameSpace,
            [NotNullWhen(true)] out INamespace? container)
        {
            // Matching ignores case; container is null when the result is false.
            return _dict.TryGetValue(nameSpace, out container);
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public INamespace? LookupNameSpace(string nameSpace)
        {
            INamespace? result = null;
            TryGetNameSpace(nameSpace, out result);
            return result;
        }
    }

}
