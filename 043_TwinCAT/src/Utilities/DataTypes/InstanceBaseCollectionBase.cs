using System.Collections;
using System.Diagnostics.CodeAnalysis;

using TwinCAT;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Base class for symbol collections.
    /// </summary>
    public class InstanceBaseCollectionBase<T> : IList<T> where T : InstanceBase
    {
        #region List only
        /// <summary>
        /// Instance list
        /// </summary>
        protected List<T> symbolList = new List<T>(128);
        #endregion

        #region Hash tables
        /// <summary>
        /// Dictionary for instance paths
        /// </summary>
        protected Dictionary<string, T> pathHash = new Dictionary<string, T>(128,StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Dictionary for instance names
        /// </summary>
        protected MultiDictionary<string, T> nameHash = new MultiDictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Constructor/Destructor
        /// <summary>
        /// Constructor
        /// </summary>
        public InstanceBaseCollectionBase()
        {
        }

        /// <summary>
        /// Constructor that copies another collection.
        /// </summary>
        /// <param name="coll"></param>
        public InstanceBaseCollectionBase(InstanceBaseCollectionBase<T> coll)
        {
            // Copying goes through Add so that the path and name indexes are rebuilt along with
            // the list.
            foreach (T symbol in coll)
            {
                Add(symbol);
            }
        }
        /// <summary>
        /// Constructor that copies any enumerable collection.
        /// </summary>
        /// <param name="coll"></param>
        public InstanceBaseCollectionBase(IEnumerable<T> coll)
        {
            foreach (T symbol in coll)
            {
                Add(symbol);
            }
        }

        #endregion

        #region accessors
        /// <summary>
        /// Replacing an item by position is refused because it would bypass the path and name
        /// indexes.
        /// </summary>
        public T this[int n]
        {
            get
            {
                return symbolList[n];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Path lookup ignores case and throws KeyNotFoundException when the path is absent; use
        /// TryGetInstance or LookupFromPath to avoid the exception.
        /// </summary>
        public T this[string instancePath]
        {
            get
            {
                return pathHash[instancePath];
            }
        }
        #endregion

        #region Add Range
        /// <summary>
        /// Adds a range of instances.
        /// The instances must be castable to T.
        /// </summary>
        /// <param name="coll"></param>
        public void AddRange(IEnumerable<T> coll)
        {
            foreach (T symbol in coll)
            {
                Add(symbol);
            }
        }

        /// <summary>
        /// Adds a range of instances.
        /// The instances must be castable to T.
        /// </summary>
        /// <param name="enumerable"></param>
        public void AddRange(IEnumerable enumerable)
        {
            // Null entries are skipped; a non-null entry that is not a T throws
            // InvalidCastException, and items added before it stay in the collection.
            IEnumerator en = enumerable.GetEnumerator();
            while (en.MoveNext())
            {
                object data = en.Current;
                if (data != null)
                {
                    Add((T)data);
                }
            }
        }

        /// <summary>
        /// Checks if collection contains the specified instance path.
        /// </summary>
        /// <param name="instancePath"></param>
        public bool Contains(string instancePath)
        {
            return pathHash.ContainsKey(instancePath);
        }

        /// <summary>
        /// Tries to get an instance for the instance path.
        /// </summary>
        /// <param name="instancePath"></param>
        /// <param name="instance"></param>
        public bool TryGetInstance(string instancePath, [NotNullWhen(true)]out T? instance)
        {
            return pathHash.TryGetValue(instancePath, out instance);
        }

        /// <summary>
        /// Gets a first instance that matches the given instance name.
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="instance"></param>
        public bool TryGetFirstInstanceName(string instanceName, [NotNullWhen(true)] out T? instance)
        {
            // Only the first instance added under a name is indexed here, so this returns that one
            // even if several share the name.
            instance = nameHash.FirstOrDefault(instanceName);
            return instance != null;
        }

        /// <summary>
        /// Searches for the first item in the collection that matches the provided instance name.
        /// </summary>
        /// <param name="instanceName">Instance name.</param>
        /// <returns>Null if not found, others InstanceBase</returns>
        public T? LookupFromName(string instanceName)
        {
            if(TryGetFirstInstanceName(instanceName, out T? found))
            {
                return found;   
            }
            return null;
        }

        /// <summary>
        /// Searches for an item in the collection that matches the provided instance path.
        /// </summary>
        /// <param name="instancePath">Instance path</param>
        /// <returns>Null if not found, others InstanceBase</returns>
        public T? LookupFromPath(string instancePath)
        {
            if(TryGetInstance(instancePath, out T? instance))
            {
                return instance;
            }
            return null;
        }


        #endregion

        #region List methods
        public void Add(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            // A null path is not caught here; it fails in the dictionary Add below.
            if (item.InstancePath == String.Empty)
            {
                throw new ArgumentException("Instance path is empty");
            }
            // The path index is filled first, so a duplicate path (ignoring case) throws before
            // the list or name index changes and the three stay in step.
            pathHash.Add(item.InstancePath, item);
            symbolList.Add(item);
            // Later instances with an already-known name are reachable only by path or index,
            // never by name lookup.
            if (!nameHash.ContainsKey(item.InstanceName))
            {
                nameHash.Add(item.InstanceName, item);
            }
        }

        public void Clear()
        {
            pathHash.Clear();
            symbolList.Clear();
            nameHash.Clear();
        }

        public bool Contains(T item)
        {
            return pathHash.ContainsKey(item.InstancePath);
        }

        public bool Contains(InstanceBase instance)
        {
            return pathHash.ContainsKey(instance.InstancePath);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            symbolList.CopyTo(array, arrayIndex);
        }

        public int Count => symbolList.Count;

        public bool IsReadOnly => false;

        public bool Remove(T item)
        {
            // The path check uses the path, but the list removal uses equality of the item
            // itself, so the path entry is dropped only once the list has removed the item.
            if (pathHash.ContainsKey(item.InstancePath) && symbolList.Remove(item))
            {
                pathHash.Remove(item.InstancePath);
                nameHash.RemoveValue(item.InstanceName, item);
                return true;
            }
            return false;
        }


        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            return symbolList.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return symbolList.GetEnumerator();
        }

        public int IndexOf(T item)
        {
            return symbolList.IndexOf(item);
        }

        /// <summary>
        /// Inserting or removing by position is refused because it would bypass the path and name
        /// indexes.
        /// </summary>
        public void Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }



        #endregion

    }
}
