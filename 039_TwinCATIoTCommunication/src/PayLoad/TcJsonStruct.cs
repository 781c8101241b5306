/*
 * Models the value tree built from JSON: a TcJsonValue is either a container (object or array,
 * made with the first constructor and filled through AddChildValue) or a leaf with type, size and
 * value. Containers derive their type name, size and path from their children and parent name, and
 * expose the tree through IStructuredTypeInfo. TcJsonValues is the root list. Each level caches an
 * MD5 hash of names and types, not values, so equal layouts hash equal.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.IoT.Communication.Stream.Symbols;

namespace TwinCAT.IoT.Communication.PayLoad
{
    public class TcJsonValue : IStructuredTypeInfo
    {
        private List<TcJsonValue> _ChildValues = new List<TcJsonValue>();
        /// <summary>
        /// Number used only to name an untyped structure, as ST_JsonStruct followed by this number.
        /// </summary>
        private int _GlobalStructIndex = 0;
        private string _DataType = string.Empty;
        private int _Size = 0;
        /// <summary>
        /// Set only by the leaf constructor; decides whether Path joins with a dot or directly.
        /// </summary>
        private bool _IsArrayItem = false;
        private byte[] _hash;

        /// <summary>
        /// only overhere to read values for Structures we dont have the information about DataType 
        /// </summary>
        public TcJsonValue(string name, int index = 0, string dataType = "", string parent = "", bool array = false)
        {
            Name = name;
            this._DataType = dataType;
            _GlobalStructIndex = index;
            IsArray = array;
            Value = null;
            ParentName = parent;
        }

        public TcJsonValue(string name, string datatype, int size, object val, string parent = "", bool arrayItem = false)
        {
            Name = name;
            _DataType = datatype;
            _Size = size;
            Value = val;
            ParentName = parent;
            _IsArrayItem = arrayItem;
        }

        public string ParentName { get; }
        public string Name { get; }

        public string Path
        {
            get
            {
                if (string.IsNullOrEmpty(ParentName))
                {
                    return Name;
                }
                else if (_IsArrayItem)
                {
                    // Array items join without a dot: parent "arr" and name "[0]" give "arr[0]",
                    // while parent "s" and name "x" give "s.x".
                    return string.Format("{0}{1}", ParentName, Name);
                }
                else
                {
                    return string.Format("{0}.{1}", ParentName, Name);
                }
            }
        }

        public string DataType
        {
            get
            {
                if(string.IsNullOrEmpty(_DataType))
                {
                    // A typed value keeps its own type; an untyped object with members, numbered
                    // 3, reports ST_JsonStruct3.
                    if(IsStructured)
                    {
                        return $"ST_JsonStruct" + _GlobalStructIndex.ToString();
                    }
                    if (IsArray)
                    {
                        if (_ChildValues.Count > 0)
                        {
                            // Only the first element decides the element type: two LINT items give
                            // "ARRAY [0..1] OF LINT"; an empty array reports "ARRAY", and an empty
                            // object falls through to an empty string.
                            return $"ARRAY [0..{_ChildValues.Count - 1}] OF {_ChildValues[0].DataType}";
                        }
                        else
                        {
                            return "ARRAY";
                        }
                    }
                }

                return _DataType;
            }
        }

        public int Size
        {
            get
            {
                //structured instances from Json contain no size information
                //so it is calculated from the childs
                if (IsStructured)
                {
                    // Recomputed from the children on every read, so a structure holding a LINT
                    // and a BOOL reports 9.
                    _Size = 0;
                    foreach (TcJsonValue item in _ChildValues)
                    {
                        _Size += item.Size;
                    }
                }
                return _Size;
            }
        }

        public object Value { get; }


        public bool IsStructured
        {
            // Arrays are never structured, and an empty object counts as neither structured nor
            // array.
            get => _ChildValues.Count > 0 && IsArray==false;
        }

        public bool IsArray { get; }

        public IEnumerable<TcJsonValue> ChildValues
        {
            // Yields lazily from the live list, so adding children while enumerating throws
            // InvalidOperationException.
            get
            {
                foreach (var item in _ChildValues)
                {
                    yield return item;
                }
            }
        }

        int IStructuredTypeInfo.ArrayLowerBounds => 0;

        /// <summary>
        /// Non-arrays report zero elements, and the lower bound is always 0.
        /// </summary>
        uint IStructuredTypeInfo.ArrayElements => IsArray ? (uint)(_ChildValues.Count) : 0;

        IEnumerable<IStructuredTypeInfo> IStructuredTypeInfo.SubInfos
        {
            get
            {
                foreach (var item in ChildValues)
                {
                    yield return item;
                }
            }
        }

        public int StructuredChildValueCount
        {
            get
            {
                // Counts only direct children that are structures; arrays, leaves and deeper
                // levels are not counted.
                int cnt = 0;
                foreach (var item in _ChildValues)
                {
                    if (item.IsStructured)
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }

        public byte[] Hash
        {
            get
            {
                //hash only needs to be computed once
                if (_hash == null)
                {
                    // Cached at first read and not reset by AddChildValue, so it should be read
                    // only after the tree is complete.
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        using (var stream = new System.IO.MemoryStream())
                        {
                            using (var writer = new System.IO.BinaryWriter(stream))
                            {
                                //write sorted values without timestamps
                                writer.Write(Name);
                                writer.Write(DataType);
                                //sort childs
                                foreach (var item in _ChildValues.OrderBy(c => c.Name))
                                {
                                    // Children are sorted by name so member order in the JSON does
                                    // not change a structure's hash; values never enter it.
                                    writer.Write(item.Hash);
                                }
                                //create hash
                                stream.Position = 0;
                                _hash = md5.ComputeHash(stream);

                            }
                        }
                    }
                }
                return _hash;
            }
        }

        public void AddChildValue(TcJsonValue jsonValue)
        {
            _ChildValues.Add(jsonValue);
        }
    }

    /// <summary>
    /// represents the root element for our JSON Value 
    /// </summary>
    public class TcJsonValues : List<TcJsonValue>
    {
        /// <summary>
        /// Null until Hash is read; Add resets it so a changed root list is hashed again.
        /// </summary>
        private byte[] _Hash = null;
        public TcJsonValues() : base()
        {
            Name = "Values";
        }
        public string Name { get;}

        public int StructuredChildValueCount
        {
            get
            {
                int cnt = 0;

                foreach (TcJsonValue item in this)
                {
                    if(item.IsStructured)
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }

        /// <summary>
        /// Hides List.Add, so nulls are skipped and the hash reset only when called through a
        /// TcJsonValues reference; calls through a List&lt;TcJsonValue&gt; reference bypass both.
        /// </summary>
        public new void Add(TcJsonValue jsonValue)
        {
            if (jsonValue != null)
            {
                base.Add(jsonValue);
                _Hash = null;
            }  
        }

        public byte[] Hash
        {
            get
            {
                if (_Hash == null) //hash must be computed only one time
                {
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        using (var stream = new System.IO.MemoryStream())
                        {
                            using (var writer = new System.IO.BinaryWriter(stream))
                            {
                                //TcJsonValues might be we reverted and do not corelate with our actual symbol description so we don't sort
                                foreach (var item in this)
                                {
                                    // Child hashes are concatenated in list order without sorting,
                                    // so top-level order counts, unlike inside a structure.
                                    writer.Write(item.Hash);
                                }
                                //create hash
                                stream.Position = 0;
                                _Hash = md5.ComputeHash(stream);
                            }
                        }
                    }
                }
                return _Hash;
            }
        }
    }



}
