/*
 * Keeps a set of ADS attributes both in insertion order and indexed by name, so callers get
 * positional list access plus case-insensitive lookup by name. Every mutator updates a list and a
 * dictionary together, and names must be unique ignoring case because the dictionary rejects
 * duplicates. A read-only wrapper offers the same name lookups by casting its wrapped items back
 * to the source collection, so it sees later changes to that source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace TwinCAT.TypeSystem
{
    public class AttributeCollection : System.Collections.Generic.IList<IAdsAttribute>
    {
        /// <summary>
        /// Holds the attributes in order and backs indexing, counting, copying and enumeration.
        /// </summary>
        protected List<IAdsAttribute> list = new List<IAdsAttribute>();
        /// <summary>
        /// Name index over the same objects; with OrdinalIgnoreCase, "Foo" and "FOO" collide, so
        /// adding both throws.
        /// </summary>
        protected Dictionary<string, IAdsAttribute> dict = new Dictionary<string, IAdsAttribute>(StringComparer.OrdinalIgnoreCase);
        public AttributeCollection() { }
        /// <summary>
        /// Copies each incoming attribute into a new AdsAttribute through Add, so a duplicate name
        /// in coll throws partway through the loop.
        /// </summary>
        public AttributeCollection(IEnumerable<IAdsAttribute> coll)
        {
            if (coll == null) { throw new ArgumentNullException("coll"); }
            foreach (IAdsAttribute att in coll)
            {
                Add(new AdsAttribute(att));    
            }
        }
        public int IndexOf(IAdsAttribute item)
        {
            return list.IndexOf(item);
        }

        public void Insert(int index, IAdsAttribute item)
        {
            // The dictionary is updated first so that a duplicate name throws before the list
            // changes, which keeps both stores in step.
            dict.Add(item.Name, item);
            list.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            var att = list[index];
            list.RemoveAt(index);
            dict.Remove(att.Name);
        }

        public IAdsAttribute this[int index]
        {
            get
            {
                return list[index];
            }
            set
            {
                var att = list[index];
                list[index] = value;
                // The old name is removed before the new one is added, so replacing an entry with
                // one of the same name succeeds.
                dict.Remove(att.Name);
                dict.Add(value.Name,value);
            }
        }

        public void Add(IAdsAttribute item)
        {
            dict.Add(item.Name, item);
            list.Add(item);
        }

        public void Clear()
        {
            dict.Clear();
            list.Clear();
        }

        /// <summary>
        /// Matches by name only, so a different attribute object whose name is equal ignoring case
        /// counts as contained.
        /// </summary>
        public bool Contains(IAdsAttribute item)
        {
            return dict.ContainsKey(item.Name);
        }

        public bool Contains(string name)
        {
            return dict.ContainsKey(name);
        }

        public void CopyTo(IAdsAttribute[] array, int arrayIndex)
        {
            list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return list.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(IAdsAttribute item)
        {
            return Remove(item.Name);
        }

        public bool Remove(string name)
        {
            IAdsAttribute att;
            // The lookup goes through the dictionary to fetch the stored instance, because the
            // list removal needs that object rather than the name.
            if (dict.TryGetValue(name, out att))
            {
                dict.Remove(name);
                list.Remove(att);
                return true;
            }
            return false;
        }

        public IEnumerator<IAdsAttribute> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        /// <summary>
        /// The wrapper holds this collection rather than a copy, so later additions and removals
        /// show through it.
        /// </summary>
        public ReadOnlyAttributeCollection AsReadOnly()
        {
            return new ReadOnlyAttributeCollection(this);
        }

        public bool TryGetAttribute(string name, out IAdsAttribute att)
        {
            return dict.TryGetValue(name, out att);
        }

        public bool TryGetValue(string name, out string value)
        {
            IAdsAttribute att;
            if (dict.TryGetValue(name, out att))
            {
                value = att.Value;
                return true;
            }
            // On a miss, value is set to null rather than an empty string.
            value = null;
            return false;
        }
    }

    public class ReadOnlyAttributeCollection : ReadOnlyCollection<IAdsAttribute>
    {
        internal ReadOnlyAttributeCollection(AttributeCollection coll)
            : base(coll)
        { }

        /// <summary>
        /// Items is the wrapped AttributeCollection, so the cast reaches its case-insensitive
        /// dictionary lookup.
        /// </summary>
        public bool Contains(string name)
        {
            return ((AttributeCollection)Items).Contains(name);
        }

        public bool TryGetAttribute(string name, out IAdsAttribute attribute)
        {
            return ((AttributeCollection)Items).TryGetAttribute(name, out attribute);
        }

        public bool TryGetValue(string name, out string value)
        {
            return ((AttributeCollection)Items).TryGetValue(name, out value);
        }
    }


}
