/*
 * Extends a Dictionary so one key maps to a list of values, with helpers to add, look up and
 * remove single values. Add creates the list on a key's first value and appends afterwards;
 * RemoveValue deletes the key once its list is empty, so for entries made through these helpers a
 * present key has at least one value. Lookups hand out read-only wrappers over the stored lists,
 * or null for unknown keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT
{
    public class MultiDictionary<K, L> : Dictionary<K, List<L>> where L : class
    {
        public MultiDictionary()
        { }
        public MultiDictionary(IEqualityComparer<K> cmp)
            : base(cmp)
        { }

        public ICollection<L> Lookup(K key)
        {
            List<L> matches = null;

            if (this.TryGetValue(key, out matches))
            {
                // AsReadOnly wraps the live list, so callers see later adds and removes but cannot
                // change it.
                return matches.AsReadOnly();
            }
            return null;
        }

        public L FirstOrDefault(K key)
        {
            IEnumerable<L> matches = Lookup(key);

            if (matches != null)
            {
                return matches.FirstOrDefault();
            }
            // For an unknown key this is null, since L is a reference type.
            return default(L);
        }

        public void Add(K key, L value)
        {
            List<L> values;

            if (TryGetValue(key, out values))
            {
                // Duplicates are kept: adding the same value twice under one key stores it twice.
                values.Add(value);
            }
            else
            {
                base.Add(key, new List<L>(new L[] { value }));

            }
        }

        public IEnumerable<L> AllValues
        {
            get
            {
                // Flattens every key's list; a value stored under several keys is yielded once per
                // occurrence.
                return Values.SelectMany(l => l);
            }
        }

        public bool RemoveKey(K key)
        {
            return base.Remove(key);
        }

        public bool ContainsValue(K key, L value)
        {
            bool ret = false;
            List<L> values;
            if (TryGetValue(key, out values))
            {
                ret = values.Contains(value);
            }
            return ret;
        }

        public bool ContainsValue(L value)
        {
            // Scans all lists, so cost grows with the total number of stored values.
            return this.Values.SelectMany(l => l).Contains(value);
        }

        public bool RemoveValue(K key, L value)
        {
            bool ret = false;
            List<L> values;
            if (TryGetValue(key, out values))
            {
                // List.Remove drops only the first occurrence, using the value type's default
                // equality.
                ret = values.Remove(value);

                if (values.Count == 0)
                {
                    // Dropping the emptied key keeps ContainsKey meaning that at least one value
                    // remains.
                    this.RemoveKey(key);
                }
            }
            return ret;
        }
    }
}
