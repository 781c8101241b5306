/*
 * Turns a JSON measurement message into a tree of typed values, per-symbol metadata and a content
 * hash. The recursive ParseJson walks the token stream and reads the top-level Timestamp. Members
 * under Values become TcJsonValue nodes: objects and arrays become containers, and scalars get a
 * type name and byte size from CreateJsonValue. String members under MetaData go into
 * TcJsonMetaDataList. Exceptions never leave the constructors; they set Error instead. Hash folds
 * the Values and MetaData hashes into a Guid on first read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TwinCAT.IoT.Communication.Stream.Symbols;

namespace TwinCAT.IoT.Communication.PayLoad
{

    public class TcJson
    {
        /// <summary>
        /// Counter shared by all recursive calls that numbers each structure or array in the order
        /// met; the number later forms generated struct type names.
        /// </summary>
        private int globalStructIndex = 0;
        /// <summary>
        /// Guid.Empty marks the combined hash as not yet computed.
        /// </summary>
        private Guid hash = Guid.Empty;


        public TcJson(string json)
        {
            RawJson = json;
            Values = new TcJsonValues();
            MetaData = new TcJsonMetaDataList();
            // Any exception during parsing, including a null json string or a non-string metadata
            // value, is swallowed and reported through Error; values parsed before the failure
            // stay in Values and MetaData.
            try
            {
                ParseJson();
            }
            catch
            {
                Error = true;
            }
        }

        public TcJson(JsonTextReader reader)
        {
            RawJson = null;
            Values = new TcJsonValues();
            MetaData = new TcJsonMetaDataList();
            try
            {
                ParseJson(reader, "");
            }
            catch
            {
                Error = true;
            }
        }

        public string RawJson { get; }
        public bool Error { get; private set; }
        public DateTime dtTimestamp { get; private set; }
        public long nTimestamp
        {
            get
            {
                try
                {
                    // ToFileTime throws for times before the Windows file time epoch, so when no
                    // Timestamp was parsed and dtTimestamp is still DateTime.MinValue, this read
                    // sets Error and returns 0.
                    return dtTimestamp.ToFileTime();
                }
                catch
                {
                    Error = true;
                    return 0;
                }
            }
        }
        public TcJsonValues Values { get; }
        public TcJsonMetaDataList MetaData { get; }

        public Guid Hash
        {
            get
            {
                // Computed once; later changes to Values or MetaData do not alter a hash already
                // read.
                if (hash.Equals(Guid.Empty))
                {
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = new MemoryStream())
                        {
                            using (var writer = new BinaryWriter(stream))
                            {
                                writer.Write(Values.Hash);
                                writer.Write(MetaData.Hash);
                                // create hash
                                stream.Position = 0;
                                // The position is rewound first because ComputeHash reads from the
                                // current position, which after the writes is the end, and would
                                // otherwise hash no bytes; the 16-byte MD5 digest fills a Guid
                                // exactly.
                                byte[] hashData = md5.ComputeHash(stream);

                                //save hash
                                hash = new Guid(hashData);
                            }
                        }
                    }
                }
                return hash;
            }
        }


        private void ParseJson()
        {
            var json = RawJson.TrimStart();
            if(json.StartsWith("["))
            {
                // Only an outer array wrapper is stripped, so "[{...}]" becomes "{...}"; a string
                // starting with "[" but with no later "]" is parsed unchanged.
                var end = json.LastIndexOf(']');
                if(end > 0)
                {
                    json = json.Substring(1, end - 1).TrimStart();
                }
            } 

            // parse json string
            using (var sr = new StringReader(json))
            using (var reader = new JsonTextReader(sr))
            {
                // Before the first Read the reader has no value, so the top-level call gets a null
                // property name.
                ParseJson(reader, (string)reader.Value);
            }

        }

        /// <summary>
        /// Each call handles one JSON property or container and returns once its value is complete,
        /// recursing for nested property names and array elements; parent is the node new children
        /// attach to, or null for the Values root, and parentSymbolName carries the enclosing
        /// member name for metadata.
        /// </summary>
        private void ParseJson(JsonTextReader reader, string propertyName, TcJsonValue parent = null, string parentSymbolName = "")
        {
            // A call made for an array element that is itself an array starts inside that array.
            bool isArrItem = parent?.IsArray == true;
            int arrItemIdx = 0;
            string curSymbolName = string.Empty;
            TcJsonValue curParent = parent;
            while(reader.Read())
            {
                //is begin of object or array?
                if (reader.TokenType == JsonToken.StartArray || reader.TokenType == JsonToken.StartObject)
                {
                    bool isElement = isArrItem;
                    // isElement keeps whether this container sits inside an array before isArrItem
                    // is switched to describe the container itself.
                    isArrItem =  reader.TokenType == JsonToken.StartArray;
                    // The bare Values object (path "Values") is not itself a node; only its
                    // members and deeper containers are.
                    if (reader.Path.StartsWith("Values.") || reader.Path.StartsWith("Values["))
                    {
                        //new structured value or array
                        globalStructIndex++;
                        string valueName = propertyName;
                        TcJsonValue valueParent = parent;
                        if (isElement)
                        {
                            // Containers inside an array are named by position, so the second
                            // object in "arr" is named [1] and attached to the array node.
                            valueName = $"[{arrItemIdx}]";
                            arrItemIdx++;
                            valueParent = curParent;
                        }
                        TcJsonValue value = new TcJsonValue(valueName, globalStructIndex,"",valueParent?.Path,isArrItem);
                        if (valueParent != null)
                        {
                            valueParent.AddChildValue(value);
                        }
                        else
                        {
                            Values.Add(value);
                        }
                        
                        if (isElement)
                        {
                            // isArrItem was just set false for an object element; restoring it
                            // makes the next sibling in this array count as an element again,
                            // after the element itself is parsed in its own call.
                            isArrItem = true;
                            ParseJson(reader, valueName, value, curSymbolName);
                            continue;
                        }
                        curParent = value;
                    }
                    // Outside Values this records container names, for example "sym" in
                    // MetaData.sym, so nested properties receive it as parentSymbolName.
                    curSymbolName = propertyName;
                    continue;
                }
                // a null array element keeps its position but adds no value
                if (reader.TokenType == JsonToken.Null && isArrItem)
                {
                    // For [1, null, 3] the values become [0] and [2], with no [1].
                    arrItemIdx++;
                    continue;
                }
                //if our reader reaches the end of an object, an array or a null value return
                if (reader.TokenType == JsonToken.EndArray || reader.TokenType == JsonToken.EndObject || reader.TokenType == JsonToken.Null)
                {
                    // Outside arrays a null member such as "a": null ends its property call
                    // without adding anything.
                    return;
                }
                //Isaprops. the prooperty name becomes the parent name for childs 
                if(reader.TokenType == JsonToken.PropertyName)
                {
                    // curParent and curSymbolName are handed down so the nested call attaches to
                    // the current container and knows the enclosing symbol name.
                    ParseJson(reader,(string) reader.Value, curParent, curSymbolName);
                    continue;
                }

                if(reader.TokenType == JsonToken.Integer || reader.TokenType == JsonToken.Float || reader.TokenType == JsonToken.String
                    || reader.TokenType == JsonToken.Boolean || reader.TokenType == JsonToken.Date || reader.TokenType == JsonToken.Bytes)
                {
                    if (reader.Path == "Timestamp")
                    {
                        // JsonTextReader by default delivers ISO date strings as Date tokens
                        // holding a DateTime, so both shapes are accepted; anything else leaves
                        // dtTimestamp unchanged.
                        if (reader.Value is string strTimestamp && DateTime.TryParse(strTimestamp, out DateTime timestamp))
                        {
                            dtTimestamp = timestamp;
                        }
                        else if (reader.Value is DateTime)
                        {
                            dtTimestamp = (DateTime)reader.Value;
                        }
                        return;
                    }
                    //if path starts with Values it is a measurement
                    if (reader.Path.StartsWith("Values.") || reader.Path.StartsWith("Values["))
                    {
                        //for array items we have a parent 
                        if (isArrItem)
                        {
                            // Scalars in an array are named by position: "arr": [5, 7] gives
                            // children [0] and [1] under the array node, with paths arr[0] and
                            // arr[1].
                            propertyName = $"[{arrItemIdx}]";
                            arrItemIdx++;
                        }

                        if (curParent != null)
                        {
                            curParent.AddChildValue(CreateJsonValue(reader.TokenType, propertyName, reader.Value, curParent.Path,curParent.IsArray));
                        }
                        else
                        {
                            Values.Add(CreateJsonValue(reader.TokenType, propertyName, reader.Value));
                        }
                        //if is isn't an array item we leave
                        if (!isArrItem)
                        {
                            // A plain property has exactly one value, so its call ends here; array
                            // calls keep reading until EndArray.
                            break;
                        }
                        
                        continue;
                    }
                    //if path starts with MetaData it is then Meta data 
                    if (reader.Path.StartsWith("MetaData.") || reader.Path.StartsWith("MetaData["))
                    {
                        // For MetaData.sym.unit = "mm" this adds ("unit", "mm") under symbol
                        // "sym"; a non-string value makes the cast throw, which the constructors
                        // turn into Error.
                        MetaData.Add(parentSymbolName, propertyName, (string)reader.Value);
                    }
                    return;
                }
            }
        }

        private TcJsonValue CreateJsonValue(JsonToken type, string name, object value, string parent = "",bool arrItem = false)
        {
            int size = 0;
            string dataType = string.Empty;
            // Types follow the JSON token only: every integer becomes 8-byte LINT and every float
            // 8-byte LREAL, whatever its magnitude.
            if (type == JsonToken.Boolean)
            {
                dataType = "BOOL";
                size = 1;
            }
            else if (type == JsonToken.Date)
            {
                dataType = "DATE_AND_TIME";
                size = 4;
            }
            else if (type == JsonToken.Integer)
            {
                dataType = "LINT";
                size = 8;
            }
            else if (type == JsonToken.Float)
            {
                dataType = "LREAL";
                size = 8;
            }
            else if (type == JsonToken.String)
            {
                dataType = "STRING";
                size = ((string)value).Length;
                // Strings get a buffer size: "abc" gives 81, a 100-character string 256, and
                // anything longer than 255 keeps its exact length, such as 300.
                if (size <= 80)
                {
                    size = 81;
                }
                else if (size <= 255)
                {
                    size = 256;
                }
            }
            else if(type == JsonToken.Bytes)
            {
                dataType = "BYTE[]";
                size = ((byte[])value).Length;
            }

            return new TcJsonValue(name, dataType, size, value,parent,arrItem);
        }
    }

    /// <summary>
    /// One symbol's metadata as ordered key/value pairs; the same key may appear more than once.
    /// </summary>
    public class TcJsonMetaData
    {
        public TcJsonMetaData(string symbol)
        {
            SymbolName = symbol;
            MetaData = new List<KeyValuePair<string, string>>();
        }
        public string SymbolName { get; }
        public List<KeyValuePair<string, string>> MetaData { get; }
    }

    public class TcJsonMetaDataList : List<TcJsonMetaData>
    {
        /// <summary>
        /// Set by Add so the cached _hash is recomputed on the next read; entries added through the
        /// base List methods do not set it.
        /// </summary>
        private bool valuesChanged = false;
        private byte[] _hash;
        public void Add(string symbol, string attribute, string val)
        {
            // Linear search with ordinal string equality, so symbols "Sym" and "sym" get separate
            // entries.
            var data = this.FirstOrDefault(m => m.SymbolName == symbol);
            if(data==null)
            {
                data = new TcJsonMetaData(symbol);
                this.Add(data);
            }
            data.MetaData.Add(new KeyValuePair<string, string>(attribute, val));
            valuesChanged = true;
        }

        public TcJsonMetaData FindMetaData(string symbolName)
        {
            return this.FirstOrDefault(m => m.SymbolName == symbolName);
        }

        public byte[] Hash
        {
            get
            {
                //has only to be computed if values has been changed
                if (_hash == null || valuesChanged)
                {
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = new MemoryStream())
                        {
                            using (var writer = new BinaryWriter(stream))
                            {
                                foreach (var item in this)
                                {
                                    // Symbol names, keys and values are written in list order as
                                    // length-prefixed strings, so reordering entries changes the
                                    // hash.
                                    writer.Write(item.SymbolName);
                                    foreach (var md in   item.MetaData)
                                    {
                                        writer.Write(md.Key);
                                        writer.Write(md.Value);
                                    }
                                }
                                //create hash
                                stream.Position = 0;
                                _hash = md5.ComputeHash(stream);

                            }
                        }
                    }
                    //values hash is actual
                    valuesChanged = false;
                }

                return _hash;
            }
        }
    }
}
