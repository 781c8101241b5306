/*
 * Keeps CouplerInfo objects in an untyped ArrayList and passes the ICollection members straight
 * through to it. The indexer casts each stored item back to CouplerInfo, and Clone copies the list
 * so that the two collections can then grow apart.
 */
namespace TwinCAT.SystemService
{
    using System;
    using System.Collections;

    public class CouplerInfoCollection : ICollection, IEnumerable
    {
        private ArrayList targets = new ArrayList();

        public CouplerInfoCollection()
        {
        }

        public void Add(CouplerInfo target)
        {
            this.targets.Add(target);
        }

        internal CouplerInfoCollection(CouplerInfoCollection coll)
        {
            // ArrayList.Clone is shallow: the copies share the same CouplerInfo objects, but
            // adding to one collection does not change the other.
            this.targets = (ArrayList)coll.targets.Clone();
        }

        public CouplerInfoCollection Clone()
        {
            return new CouplerInfoCollection(this);
        }

        public bool IsSynchronized
        {
            get
            {
                return this.targets.IsSynchronized;
            }
        }

        public int Count
        {
            get
            {
                return this.targets.Count;
            }
        }

        public void CopyTo(Array array, int index)
        {
            this.targets.CopyTo(array, index);
        }

        public object SyncRoot
        {
            get
            {
                return this.targets.SyncRoot;
            }
        }

        public CouplerInfo this[int index]
        {
            get
            {
                // An index outside 0 to Count - 1 throws ArgumentOutOfRangeException from the
                // list.
                return (CouplerInfo)this.targets[index];
            }
        }

        public IEnumerator GetEnumerator()
        {
            // Items come back as object, and changing the collection while enumerating makes the
            // enumerator throw InvalidOperationException.
            return this.targets.GetEnumerator();
        }
    }}
