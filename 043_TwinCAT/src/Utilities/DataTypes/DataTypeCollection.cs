namespace TwinCAT.Utilities.DataTypes
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Linq.Expressions;
    using TwinCAT.TypeSystem;
    using TwinCAT.TypeSystem.Generic;
    using TwinCAT.Utilities.Properties;

    /// <summary>
    /// Encapsulates a collection of <see cref="DataType"/> objects and provides some special functionality thereof.
    /// </summary>
	public class DataTypeCollection : DataTypeCollection<DataType>
	{
        //Structures used for efficient search
        private Dictionary<string, DataType> _fullNameDict = new Dictionary<string, DataType>(256, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Full names are unique ignoring case. _idDict holds only the first type added for each id
        /// above zero; later types with that id go to _aliasTypes, and ids of zero or less go to
        /// _dataTypesWithoutID.
        /// </summary>
        private Dictionary<int, DataType> _idDict = new Dictionary<int, DataType>(256);
        private List<DataType> _dataTypesWithoutID = new List<DataType>();
        private List<DataType> _aliasTypes = new List<DataType>();
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DataTypeCollection"/> class that is empty and has the
        /// default initial capacity.
        /// </summary>
        public DataTypeCollection()
            : base()
		{
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="DataTypeCollection"/> class with <see cref="DataType"/>
        /// objects from the supplied collection.
        /// </summary>
        /// <param name="dataTypes">The <see cref="DataType"/> objects to encapsulate in this collection</param>
        public DataTypeCollection(IEnumerable<DataType> dataTypes)
            : base(dataTypes)
		{
            this.AddRange(dataTypes);
        }

        /// <summary>
        /// Generates a read-only wrapper for this collection
        /// </summary>
        /// <value>A <see cref="ReadOnlyDataTypeCollection"/> that wraps this collection</value>
        public ReadOnlyDataTypeCollection AsReadOnly
        {
            get
            {
                // A new wrapper on every read, so callers wanting one instance should keep it.
                return new ReadOnlyDataTypeCollection(this);
            }
        }

        /// <summary>
        /// Returns a value that indicates if the supplied full name already exists in this collection
        /// </summary>
        /// <param name="fullName">The full name of an <see cref="DataType"/> object</param>
        /// <returns>True: <see cref="DataType.FullName"/> equals the supplied value.<br />
        /// False: A corresponding <see cref="DataType"/> object was not found in the collection</returns>
        public bool ContainsFullName(string fullName)
        {
            DataType dt;
            // Ignores case, because the full-name dictionary uses OrdinalIgnoreCase.
            return this.TryGetFullNameType(fullName, out dt);
        }

        /// <summary>
        /// Returns a value that indicates if the supplied short name already exists in this collection
        /// </summary>
        /// <param name="shortName">The short name of an <see cref="DataType"/> object</param>
        /// <returns>True: <see cref="DataType.Name"/> equals the supplied value.<br />
        /// False: A corresponding <see cref="DataType"/> object was not found in the collection</returns>
        public bool ContainsShortName(string shortName)
        {
            DataType dt;
            return this.TryGetShortNameType(shortName, out dt);
        }

        /// <summary>
        /// Returns a value that indicates if the supplied ADS id already exists in this collection
        /// </summary>
        /// <param name="id">The id of an <see cref="DataType"/> object</param>
        /// <returns>The return value indicates if an <see cref="DataType"/> object in this collection with 
        /// <see cref="DataType.Id"/> equals supplied value has been found.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Supplied id is less than or equal to 0</exception>
        public bool Contains(int id)
        {
            // Ids of zero or less are never put in _idDict, so they are rejected here, while
            // TryGetType just returns false for them.
            if (id <= 0)
            {
                throw new ArgumentOutOfRangeException("id");
            }
            return this._idDict.ContainsKey(id);
        }

        /// <summary>
        /// Returns the <see cref="DataType"/> object identified by the supplied full name
        /// </summary>
        /// <param name="fullName">The full type name of the <see cref="DataType"/></param>
        /// <returns>The type identified by the supplied value</returns>
        /// <exception cref="KeyNotFoundException">A <see cref="DataType"/> object was not found in this collection.</exception>
        public DataType this[string fullName]
        {
            get
            {
                // An unknown name throws KeyNotFoundException and a null name throws
                // ArgumentNullException, as Dictionary does.
                return this._fullNameDict[fullName];
            }
        }

        /// <summary>
        /// Returns the <see cref="DataType"/> object identified by the supplied full type name
        /// </summary>
        /// <param name="fullName">The full type name of the <see cref="DataType"/></param>
        /// <param name="dt">The type identified by the supplied value or null</param>
        /// <returns>True: An <see cref="DataType"/> object for the supplied name has been found.<br />
        /// False: An <see cref="DataType"/> object for the supplied name has not been found.</returns>
        public bool TryGetFullNameType(string fullName, out DataType dt)
        {
            return this._fullNameDict.TryGetValue(fullName, out dt);
        }

        /// <summary>
        /// Returns the <see cref="DataType"/> object identified by the supplied short type name
        /// </summary>
        /// <param name="shortName">The short type name of the <see cref="DataType"/></param>
        /// <param name="type">The type identified by the supplied value or null</param>
        /// <returns>True: An <see cref="DataType"/> object for the supplied name has been found.<br />
        /// False: An <see cref="DataType"/> object for the supplied name has not been found.</returns>
        public bool TryGetShortNameType(string shortName, out DataType type)
        {
            type = null;
            // Linear scan in list order. Short names need not be unique, so with two types named
            // MyType the one added first is returned.
            foreach (DataType dt in base.list)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(shortName, dt.Name) == 0)
                {
                    type = dt;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the <see cref="DataType"/> object identified by the supplied id.
        /// </summary>
        /// <param name="id">The id of the <see cref="DataType"/></param>
        /// <param name="dt">The type identified by the supplied value.</param>
        /// <returns>The return value indicates if an <see cref="DataType"/> object in this collection with 
        /// <see cref="DataType.Id"/> equals supplied value has been found.</returns>
        public bool TryGetType(int id, out DataType dt)
        {
            // Finds only the first type added with this id; aliases sharing it are not returned.
            return this._idDict.TryGetValue(id, out dt);
        }

        /// <summary>
        /// Returns the <see cref="DataType"/> object identified by the supplied ADS id
        /// </summary>
        /// <param name="id">An ADS id</param>
        /// <returns>The <see cref="DataType"/> identified by the ADS id</returns>
        /// <exception cref="KeyNotFoundException">The supplied ID could not be found.</exception>
        public DataType GetTypeFromId(int id)
        {
            return this._idDict[id];
        }

        #region DLinkedList overrides

        /// <summary>
        /// Removes all items from the collection
        /// </summary>
        public void Clear()
        {
            // Every lookup structure is cleared along with the base list so none keeps types the
            // list no longer holds.
            this._fullNameDict.Clear();
            this._idDict.Clear();
            this._dataTypesWithoutID.Clear();
            this._aliasTypes.Clear();
            base.Clear();
        }

        /// <summary>
        /// Appends an <see cref="DataType"/> object to the end of this collection
        /// </summary>
        /// <param name="dataType">The element to attach to the <see cref="DataTypeCollection"/></param>
        /// <exception cref="ArgumentNullException">Supplied value is null</exception>
        /// <exception cref="ArgumentException">A <see cref="DataType"/> object with the same full name is
        /// already contained in this collection.</exception>
        public void Add(DataType dataType)
        {
            if (dataType == null)
            {
                throw new ArgumentNullException("dataType");
            }
            // Compared ignoring case: adding Lib.MyType after LIB.MYTYPE throws.
            if (this._fullNameDict.ContainsKey(dataType.FullName))
            {
                throw new ArgumentException("Datatype already contained!", "dataType");
            }
            this._fullNameDict.Add(dataType.FullName, dataType);
            base.Add(dataType);

            // Each added type lands in exactly one of _idDict, _aliasTypes or _dataTypesWithoutID,
            // chosen by its id; Remove relies on this to find it again.
            if (dataType.Id > 0)
            {
                // The first type with an id owns the id lookup, so later ones are kept as aliases
                // and lookups by id keep returning the first.
                if (!this._idDict.ContainsKey(dataType.Id))
                {
                    this._idDict.Add(dataType.Id, dataType);
                }
                else
                {
                    this._aliasTypes.Add(dataType);
                }
            }
            else
            {
                this._dataTypesWithoutID.Add(dataType);
            }
        }

        /// <summary>
        /// Removes an item from the collection
        /// </summary>
        /// <param name="item">The element to remove</param>
        /// <returns>True: The item has been found and removed.<br />
        /// False: The item has not been found.</returns>
        /// <exception cref="ArgumentNullException">Supplied value is null</exception>
        public bool Remove(DataType item)
        {
            bool result = false;
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            // Membership is decided by the base list, not by the full-name lookup.
            if (base.Contains(item))
            {
                base.Remove(item);
                _fullNameDict.Remove(item.FullName);
                if (item.Id > 0)
                {
                    if (this._idDict.ContainsKey(item.Id))
                    {
                        // Only the owner of the id entry is taken out of _idDict; any other type
                        // with that id must be in _aliasTypes.
                        if (item.Equals(this._idDict[item.Id]))
                        {
                            this._idDict.Remove(item.Id);
                        }
                        else
                        {
                            bool removed = this._aliasTypes.Remove(item);
#pragma warning disable 219
                            Debug.Assert(removed);
#pragma warning restore 219
                        }
                    }
                }
                else
                {
                    this._dataTypesWithoutID.Remove(item);
                }
                result = true;
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Returns a copy of the current object instance.
        /// </summary>
        /// <returns>The newly created object instance.</returns>
        public DataTypeCollection Clone()
        {
            return new DataTypeCollection(this);
        }

        /// <summary>
        /// Returns a value that indicates if the supplied data type already exists in this collection
        /// </summary>
        /// <param name="dataType">A data type object</param>
        /// <returns>The return value indicates if an <see cref="DataType"/> object in this collection with 
        /// <see cref="DataType.FullName"/> equals supplied value has been found.</returns>
        /// <exception cref="ArgumentNullException">Supplied value is null.</exception>
        public bool Contains(DataType dataType)
        {
            if (dataType == null)
            {
                throw new ArgumentNullException("dataType");
            }
            // Matches by full name ignoring case, not by reference: a different object with the
            // same full name counts as contained.
            return ContainsFullName(dataType.FullName);
        }

        /// <summary>
        /// Returns a value that indicates if a type defined by the supplied nSpace and simpleName
        /// already exists in this collection
        /// </summary>
        /// <param name="nSpace">Type namespace.</param>
        /// <param name="simpleName">Type simple name.</param>
        /// <returns>The return value indicates if an <see cref="DataType"/> object in this collection with 
        /// <see cref="DataType.FullName"/> equals supplied value has been found.</returns>
        public bool Contains(string nSpace, string simpleName)
        {
            // The parts must combine into the same form that Add stores as FullName, or the lookup
            // misses.
            string fullname = DataType.GetFullName(nSpace, simpleName);
            return this.ContainsFullName(fullname);
        }

        /// <summary>
        /// Updates the internal collection.
        /// </summary>
        public void Update()
        {
            // Rebuilds only the full-name lookup; the id and alias structures stay as they are. If
            // two listed types now share a full name ignoring case, Add throws ArgumentException
            // and the lookup is left partly filled.
            this._fullNameDict.Clear();
            foreach (DataType dt in base.list)
            {
                this._fullNameDict.Add(dt.FullName, dt);
            }
        }
    }
}
