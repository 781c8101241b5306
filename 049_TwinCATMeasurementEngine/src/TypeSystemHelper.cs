/*
 * Wraps one shared type system instance for a 32- or 64-bit target. It loads type definitions from
 * a base file, XML strings and ADS symbol info, and maps type names and GUIDs to EAlyDataType
 * values, array lengths, string types and symbols. The constructor creates the provider and type
 * system and loads the base types file, so every lookup sees those types. Most members that touch
 * the type system, the provider or the cached index take the same lock. Array and primitive
 * resolution is mutually recursive across LookupPrimitiveType, LookupArrayType and
 * LookupArrayAsStruct.
 */
using Privalix.TwinCAT.TypeSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using TwinCAT.Measurement.Engine.Extensions;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Implements IDataTypeResolver and owns the provider, the type system and a reusable index,
    /// all released by Dispose.
    /// </summary>
    internal class TypeSystemHelper : IDataTypeResolver, IDisposable
    {
        // Since arry types do not resolve with primitive types,
        // I've decided to use here a type loader.
        private static readonly Regex ArrayTypeMatch
            = new Regex(@"ARRAY \[(\d+)..(\d+)\] OF (.*)",
                        RegexOptions.IgnoreCase);

        /// <summary>
        /// Single lock object shared by the public entry points, so loading, trimming, type
        /// creation and index reuse do not interleave between threads.
        /// </summary>
        private object _Locker = new object();

        private TcTypeSystemProvider _Provider;
        private ITcTypeSystemEx _Typesystem;
        /// <summary>
        /// Index object reused by LookupSubSymbolByIndex and LookupSubValueByIndex; it is replaced
        /// only when the number of dimensions changes.
        /// </summary>
        private ITcIndex _TcIndex;

        /// <summary>
        /// Cache for DefaultAlyTypeRef, filled on first access.
        /// </summary>
        private ITcTypeRef _defaultAlyTypeRef;
        protected bool disposed = false;

        // Ctor
        internal TypeSystemHelper(TcTarget target)
        {
            Target = target;
            // The provider must exist before the type system, because it also creates the GUID
            // collections and index objects used later.
            _Provider = Factory.CreateTcTypeSystemProvider();
            // The client name only reflects the target width, for example "Type System Client 64
            // bit" when target is T64Bit.
            _Typesystem = _Provider.CreateTypeSystem(target, $"Type System Client {(Target == TcTarget.T64Bit ? "64 bit" : "32 bit")}");
            // Loading the base types here means a missing or unreadable base file makes
            // construction throw.
            LoadTypesFromTmc(DirectoryManager.TcBaseTypes.FullName);
        }

        internal TcTarget Target { get; private set; }

        public ITcTypeCollection Types => _Typesystem.Types;

        /// <summary>
        /// Returns an empty string for an unknown GUID and the type's own name for anything that is
        /// not an array, enum or struct.
        /// </summary>
        public string GetBaseTypeName(Guid guid)
        {
            var symbol = LookupTypeByGuid(guid);
            if (symbol is null)
            {
                return string.Empty;
            }

            if ((symbol.IsArray() || symbol.IsEnum() || symbol.IsStruct()) is false)
            {
                return symbol.Name;
            }

            // A type without a base reference may still be an array written by name, so the name
            // is tried as an array type before falling back.
            if (symbol.BaseTypeRef is null)
            {
                var array = LookupArrayType(symbol.Name);
                if (array.BaseType != EAlyDataType.NotInitialized)
                {
                    // The result here is the enum member name of the mapped base type, not a type
                    // system type name.
                    return array.BaseType.ToString();
                }
            }

            // Otherwise the base type name is preferred, for example an enum's underlying type,
            // and the type's own name is the last resort.
            return symbol.BaseTypeRef is null ? symbol.Name : symbol.BaseTypeRef.TypeName;
        }

        /// <summary>
        /// Unknown GUIDs count as not an enum rather than failing.
        /// </summary>
        public bool IsEnum(Guid guid)
        {
            var symbol = LookupTypeByGuid(guid);
            if (symbol is null)
            {
                return false;
            }
            return symbol.IsEnum();
        }

        /// <summary>
        /// Returns null when the GUID resolves to no type.
        /// </summary>
        public ITcEnumInfoCollection GetEnumInfos(Guid enumTypeGuid)
        {
            var ITcType = LookupTypeByGuid(enumTypeGuid);
            return ITcType?.EnumInfos;
        }

        /// <summary>
        /// Requires an existing file; the check comes first so a missing path gets its own message
        /// instead of a loader error.
        /// </summary>
        internal void LoadTypesFromTmc(string tmcPath)
        {
            if (System.IO.File.Exists(tmcPath) is false)
            {
                throw new InvalidOperationException($"Could not load types from '{tmcPath}' because the file does not exists!");
            }
            try
            {
                //bulk type loading
                _Typesystem.LoadTypesFromXmlFile(tmcPath);
            }
            catch (Exception ex)
            {
                // The rethrown exception carries only the original message, with no inner
                // exception attached.
                throw new Exception($"Failed to load types from '{tmcPath}': '{ex.Message}'");
            }
        }

        /// <summary>
        /// Public, locked entry to the trimming step; the second out value receives the total
        /// number of DataType nodes seen, not the number loaded.
        /// </summary>
        public string TrimExistingTypes(string xmlString, out int trimmed, out int loaded)
        {
            lock(_Locker)
            {
                return DueTrimExistingTypes(xmlString, out trimmed, out loaded);
            }
        }

        /// <summary>
        /// Removes every DataType element whose Name is already known to the type system, so a
        /// later load only receives new types. For example, with three DataType nodes of which one
        /// is known, trimmed is 1, total is 3 and the reduced XML is returned. Callers must hold
        /// _Locker.
        /// </summary>
        private string DueTrimExistingTypes(string xmlString, out int trimmed, out int total)
        {
            trimmed = 0;
            total = 0;
            //I do not trust this type system very much. 
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);

            // The XPath "//DataType" matches DataType elements at any depth of the document.
            XmlNodeList dataTypes = xmlDoc.SelectNodes("//DataType");
            if (dataTypes != null)
            {
                foreach (XmlNode dataType in dataTypes)
                {
                    total++;
                    // A DataType without a Name child yields a null name, which is passed on as
                    // is.
                    string name = dataType.SelectSingleNode("Name")?.InnerText;
                    if(_Typesystem.ContainsTypeName(name))
                    {
                        trimmed++;
                        dataType.ParentNode.RemoveChild(dataType);
                    }
                }
            }
            // When nothing was removed the input string is returned unchanged, avoiding a
            // re-serialization of the document.
            return trimmed > 0 ? xmlDoc.OuterXml : xmlString;
        }

        /// <summary>
        /// Trims known types and loads the rest under one lock, so no other thread can add a type
        /// between the check and the load. Returns the count reported by the type system's load
        /// call.
        /// </summary>
        internal int LoadTypesFromXmlString(string xmlString)
        {
            int length = 0;
            string xmlStr;
            int loaded = 0;
            lock(_Locker)
            {
                xmlStr = DueTrimExistingTypes(xmlString, out length, out loaded);
                loaded = _Typesystem.LoadTypesFromXmlString(xmlStr, null);
            }
            return loaded;
        }

        /// <summary>
        /// Loads types from a binary ADS symbol info stream whose layout is given by headerVersion.
        /// </summary>
        internal int LoadTypesFromAdsSymbolInfo(byte[] pStream, TcSymbolHdrVer headerVersion)
        {
            return _Typesystem.LoadTypesFromAdsSymbolInfo(pStream, headerVersion);
        }

        internal ITcType LookupTypeByGuid(Guid typeId)
        {
            lock (_Locker)
            {
                return _Typesystem.LookupTypeByGuid(typeId);
            }
        }

        /// <summary>
        /// Serializes every currently known type into one ADS symbol info buffer, collecting all
        /// type GUIDs first.
        /// </summary>
        internal byte[] GetTypesPayload()
        {
            lock (_Locker)
            {
                // Get all types
                ITcGuidCollection guidColl = _Provider.CreateGuidCollection();
                foreach (ITcType type in _Typesystem.Types)
                {
                    guidColl.AddItem(type.Guid);
                }
                // Generate ADS symbol info from types
                //  sollavel.1 -> HeaderVersion=TcSymbolHdrVer.Ver3  
                //  tc2   -> HeaderVersion=TcSymbolHdrVer.Ver1
                return _Typesystem.GenerateAdsSymbolInfo(guidColl, TcSymbolHdrVer.Ver3);
            }

        }

        /// <summary>
        /// Returns the first type with the name, or null when none matches.
        /// </summary>
        internal ITcType LookupTypeByName(string typeName)
        {
            lock(_Locker)
            {
                return _Typesystem.LookupTypesByName(typeName).FirstOrDefault();
            }
        }
        /// <summary>
        /// Returns a STRING(byteLength) type, creating one on demand. A found type is returned as
        /// is; otherwise a string type is created with byteLength - 1 as its length argument and
        /// added to the type system.
        /// </summary>
        internal ITcType LookupStringType(int byteLength)
        {
            lock(_Locker)
            {
                var typeName = $"STRING({byteLength})";
                var stringType = _Typesystem.LookupTypesByName(typeName).FirstOrDefault();
                if (stringType != null)
                {
                    return stringType;
                }

                stringType = _Typesystem.TypeFactory.CreateStringType(byteLength - 1L, 1L);
                _Typesystem.AddType(stringType);
                return stringType;
            }
        }
        /// <summary>
        /// Returns the full collection of types sharing a name; names can match more than one type.
        /// </summary>
        internal ITcTypeCollection LookupTypesByName(string typeName)
        {
            lock (_Locker)
            {
                return _Typesystem.LookupTypesByName(typeName);
            }
        }

        internal ITcModuleClassManager CreateModuleClassManager()
        {
            lock(_Locker)
            {
                return _Typesystem.CreateModuleClassManager();
            }
        }

        /// <summary>
        /// Resolves a name to a base EAlyDataType and element count, in three steps: a real array
        /// type of that name, the text pattern "ARRAY [a..b] OF T", then a struct that behaves like
        /// an array. An empty name or no match gives NotInitialized with length 0.
        /// </summary>
        internal ArrayType LookupArrayType(string typeName, bool addToTypesystem = false)
        {
            EAlyDataType type = EAlyDataType.NotInitialized;
            if (string.IsNullOrEmpty(typeName))
            {
                return new ArrayType(type, 0);
            }

            // see if the provided type is an existing array type
            foreach (var t in LookupTypesByName(typeName))
            {
                if (TryLookUpArrayType(t, out ArrayType arrayType))
                {
                    return arrayType;
                }
            }

            // try to see if the provided name is a pseudo-array type
            // match name against ARRAY [0..99] OF ..., where .. is any other type
            Match arrayMatch = TypeSystemHelper.ArrayTypeMatch.Match(typeName);
            int length = 0;
            if (arrayMatch.Success && arrayMatch.Groups.Count == 4)
            {
                // get the length from the match
                int lower, upper;
                if (int.TryParse(arrayMatch.Groups[1].Value, out lower) &&
                    int.TryParse(arrayMatch.Groups[2].Value, out upper))
                {
                    // If either bound fails to parse, for example on int overflow, length stays 0
                    // while the base type is still resolved.
                    length = upper - lower + 1;
                }

                // lookup for the array base type
                string itemTypeName = arrayMatch.Groups[3].Value;
                type = this.LookupPrimitiveType(itemTypeName);
                if (type != EAlyDataType.NotInitialized && addToTypesystem)
                {
                    // Only attempted when the item type resolved and the caller asked for it; the
                    // returned type is not used here.
                    this.CreateArrayType(itemTypeName, lower, (uint)length);
                }
            }
            else
            {
                // Names that do not follow the ARRAY pattern may be structs whose members all
                // share one type.
                LookupArrayAsStruct(typeName, out type, out length);
            }

            return new ArrayType(type, length);
        }

        /// <summary>
        /// Succeeds only for a type that, after alias resolution, has at least one array info with
        /// a non-zero total element count and a base type that maps to an EAlyDataType. The length
        /// is the total element count of the array infos.
        /// </summary>
        private bool TryLookUpArrayType(ITcType tcType, out ArrayType arrayType)
        {
            arrayType = default(ArrayType);
            tcType = tcType.ResolveAliasType();
            if (tcType.ArrayInfos is not null &&
                tcType.ArrayInfos.Size > 0 &&
                tcType.ArrayInfos.TotalElementCount > 0)
            {
                // get the info about the base type and retrieve the mapped EAlyDataType..
                // (note mapping.. eg "BOOL" -> "BOOL", but "POUS.FB_DeesID" -> ???
                ITcTypeRef baseTypeRef = tcType.BaseTypeRef;
                if (baseTypeRef != null)
                {
                    // the following only works for primitive .NET types, not e.g. "POUS.FB_DeesID
                    EAlyDataType baseTypeStructId = EAlyDataTypeConverter.FromTcTypeName(baseTypeRef.TypeName);
                    if (baseTypeStructId == EAlyDataType.NotInitialized)
                    {
                        // Falls back to the recursive primitive lookup for base types that are
                        // aliases or named wrappers of a primitive.
                        baseTypeStructId = LookupPrimitiveType(baseTypeRef.TypeName);
                    }

                    if (baseTypeStructId != EAlyDataType.NotInitialized)
                    {
                        arrayType = new ArrayType(baseTypeStructId, (int)tcType.ArrayInfos.TotalElementCount);
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Always returns a one-element array: the element count for a resolvable array name,
        /// otherwise 1. For example, "ARRAY [1..5] OF DINT" gives [5] and "INT" gives [1].
        /// </summary>
        public virtual uint[] LookupDimSizes(string typeName)
        {
            uint[] dimSizes = new uint[1];

            // check whether the name is an array type and if yes, get the total number of array elements
            var arrayType = this.LookupArrayType(typeName);
            dimSizes[0] = arrayType.BaseType == EAlyDataType.NotInitialized ? 1 : (uint)arrayType.ArrayLength;

            return dimSizes;
        }

        /// <summary>
        /// Maps a type name to an EAlyDataType, trying in order: the TwinCAT name, the .NET name,
        /// the base types of named types, and finally an array or struct with exactly one element.
        /// An empty name gives NotInitialized.
        /// </summary>
        internal EAlyDataType LookupPrimitiveType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return EAlyDataType.NotInitialized;
            }

            var alyDataType = EAlyDataTypeConverter.FromTcTypeName(typeName);
            if (alyDataType == EAlyDataType.NotInitialized)
            {
                alyDataType = EAlyDataTypeConverter.FromDotNetTypeName(typeName);
            }

            if (alyDataType == EAlyDataType.NotInitialized)
            {
                foreach (var iter in LookupTypesByName(typeName))
                {
                    // Arrays with more than one element are not primitives, so they are skipped
                    // here and left to the array lookups.
                    if (iter.ArrayInfos is not null && iter.ArrayInfos.TotalElementCount > 1)
                    {
                        continue;
                    }

                    var iterBaseTypeRef = iter.BaseTypeRef;
                    if (iterBaseTypeRef is null)
                    {
                        continue;
                    }

                    alyDataType = EAlyDataTypeConverter.FromTcTypeName(iterBaseTypeRef.TypeName);
                    if (alyDataType == EAlyDataType.NotInitialized)
                    {
                        // Recursion follows alias chains, for example an alias of an alias of DINT
                        // resolves to DINT.
                        alyDataType = LookupPrimitiveType(iterBaseTypeRef.TypeName);
                    }

                    if (alyDataType != EAlyDataType.NotInitialized)
                    {
                        break;
                    }
                }
            }

            if (alyDataType == EAlyDataType.NotInitialized)
            {
                // A one-element array such as "ARRAY [0..0] OF BOOL", or a struct with a single
                // primitive member, is treated as that element's primitive type. This call can
                // recurse back into this method through LookupArrayType.
                var arrayType = this.LookupArrayType(typeName, addToTypesystem: false);
                if (arrayType.ArrayLength == 1)
                {
                    alyDataType = arrayType.BaseType;
                }
            }

            return alyDataType;
        }

        /// <summary>
        /// Treats a named struct as an array when it wraps one primitive or repeats one member
        /// type. A name that maps directly to a TwinCAT primitive returns false at once. On success
        /// baseType is set, and arrayLength is the member count, or 0 when the match came through a
        /// base type reference.
        /// </summary>
        internal bool LookupArrayAsStruct(string typeName, out EAlyDataType baseType, out int arrayLength)
        {
            baseType = EAlyDataType.NotInitialized;
            arrayLength = 0;
            if (string.IsNullOrEmpty(typeName))
            {
                return false;
            }

            EAlyDataType tmpBaseType = EAlyDataTypeConverter.FromTcTypeName(typeName);
            if (tmpBaseType != EAlyDataType.NotInitialized)
            {
                return false;
            }

            foreach (var iter in LookupTypesByName(typeName))
            {
                if (iter.ArrayInfos is not null && iter.ArrayInfos.TotalElementCount > 1)
                {
                    continue;
                }

                var iterBaseTypeRef = iter.BaseTypeRef;
                // A type with a base reference succeeds with the first base that resolves;
                // unresolved ones move on to the next type of the same name.
                if (iterBaseTypeRef is not null)
                {
                    tmpBaseType = EAlyDataTypeConverter.FromTcTypeName(iterBaseTypeRef.TypeName);
                    if (tmpBaseType == EAlyDataType.NotInitialized)
                    {
                        tmpBaseType = LookupPrimitiveType(iterBaseTypeRef.TypeName);
                    }
                    if (tmpBaseType == EAlyDataType.NotInitialized)
                    {
                        continue;
                    }

                    baseType = tmpBaseType;
                    return true;
                }

                // A struct with one member is length 1 if that member is primitive; otherwise the
                // search descends into the member's type and returns that result.
                if (iter.SubItems.Size == 1)
                {
                    var subItem = iter.SubItems[0];
                    if (subItem is null)
                    {
                        continue;
                    }

                    tmpBaseType = LookupPrimitiveType(subItem.TypeRef.TypeName);
                    if (tmpBaseType != EAlyDataType.NotInitialized)
                    {
                        arrayLength = iter.SubItems.Size;
                        baseType = tmpBaseType;
                        return true;
                    }

                    return LookupArrayAsStruct(subItem.TypeRef.TypeName, out baseType, out arrayLength);
                }

                // Several members count as an array only if every member has exactly the same type
                // name. For example, three REAL members give REAL with length 3.
                if (iter.SubItems.Size > 1)
                {
                    // skripte you can have identical elements with name like: "Test", "Test"
                    var firstItem = iter.SubItems[0];
                    if (firstItem is not null)
                    {
                        bool allItemsSame = false;
                        foreach (var item in iter.SubItems)
                        {
                            allItemsSame = item.TypeRef.TypeName.Equals(firstItem.TypeRef.TypeName);
                            if (!allItemsSame)
                            {
                                break;
                            }
                        }
                        if (allItemsSame)
                        {
                            // The length is set and true is returned even when the member type
                            // does not map to a primitive, leaving baseType as NotInitialized.
                            baseType = LookupPrimitiveType(firstItem.TypeRef.TypeName);
                            arrayLength = iter.SubItems.Size;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether a name denotes a STRING or WSTRING, following aliases to their base
        /// type. An unknown name in the form "string(n)", in any letter case, first causes a string
        /// type of length n to be created and added, so later lookups find it.
        /// </summary>
        internal bool IsStringType(string typeName)
        {
            ITcTypeCollection types = LookupTypesByName(typeName);
            if (types.Size == 0)
            {
                // The pattern is not anchored, so it also matches names that merely contain
                // "string(n)".
                Match matchSize = Regex.Match(typeName, @"string[(](\d{1,})[)]", RegexOptions.IgnoreCase);
                if (matchSize.Success & matchSize.Groups.Count == 2)
                {
                    int length = int.Parse(matchSize.Groups[1].Value);
                    lock (_Locker)
                    {
                        var stringType = _Typesystem.TypeFactory.CreateStringType(length, 1L);
                        _Typesystem.AddType(stringType);
                    }
                    types = LookupTypesByName(typeName);
                }
            }

            foreach (var type in types)
            {
                if (type.TypeCategory == TcTypeCategory.String ||
                    type.TypeCategory == TcTypeCategory.WString)
                {
                    return true;
                }

                if (type.TypeCategory == TcTypeCategory.Alias)
                {
                    if (type.BaseTypeRef is not null)
                    {
                        // Only the first alias with a base reference is followed; its answer is
                        // returned without checking the remaining types of the same name.
                        return IsStringType(type.BaseTypeRef.TypeName);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the data pointer's type against this type system and pairs the two in a
        /// DataPointerSymbol.
        /// </summary>
        internal DataPointerSymbol CreateDPSymbol(ITcDataPointer dPointer)
        {
            lock(_Locker)
            {
                var type = dPointer.TypeRef.ResolveType(_Typesystem, false, false);
                return new DataPointerSymbol(dPointer, type);
            }
        }
        /// <summary>
        /// Builds a symbol for a method's return value, named after the method and carrying its
        /// comment and properties, with no specific target.
        /// </summary>
        internal ITcSymbol CreateMethodRetSymbol(ITcMethod method)
        {
            lock (_Locker)
            {
                return method.RetTypeRef
                    .ResolveType(_Typesystem, false, false)
                    .CreateSymbol(method.Name, TcTarget.NotSpecific, method.Comment, method.Properties);
            }
        }
        /// <summary>
        /// Builds a symbol for a method parameter from its resolved type, name, comment and
        /// properties.
        /// </summary>
        internal ITcSymbol CreateMethodParamSymbol(ITcMethodParam param)
        {
            lock (_Locker)
            {
                return param.TypeRef
                    .ResolveType(_Typesystem, false, false)
                    .CreateSymbol(param.Name, TcTarget.NotSpecific, param.Comment, param.Properties);
            }
        }
        
        /// <summary>
        /// Builds a one-dimensional array type from a base type name, a lower bound and an element
        /// count. For example, ("INT", 0, 10) describes an ARRAY [0..9] OF INT.
        /// </summary>
        internal ITcType CreateArrayType(string baseTypeName, int lower, uint numElements)
        {
            // The base type must already exist by name. If it does not, null is returned.
            var baseType = LookupTypeByName(baseTypeName);
            if (baseType is null)
            {
                return null;
            }
            var baseTypeRef = CreateTypeRef(baseType);
            var arrayInfo = new TcArrayInfoCollection();
            arrayInfo.AddItem(CreateArrayInfo(lower, numElements));
            return this.CreateArrayType(baseTypeRef, arrayInfo);
        }
        /// <summary>
        /// Creates the array type through the type factory under the lock.
        /// </summary>
        internal ITcType CreateArrayType(ITcTypeRef baseTypeRef, ITcArrayInfoCollection arrayInfo)
        {
            lock (_Locker)
            {
                return _Typesystem.TypeFactory.CreateArrayType(baseTypeRef, arrayInfo);
            }
        }
        /// <summary>
        /// Returns the array's element type looked up by GUID, or the type itself when it has no
        /// base reference; the lookup result can be null for an unknown GUID.
        /// </summary>
        internal ITcType ResolveArrayBaseType(ITcType arrayType)
        {
            lock ( _Locker)
            {
                if (arrayType.BaseTypeRef is null)
                {
                    return arrayType;
                }
                return _Typesystem.LookupTypeByGuid(arrayType.BaseTypeRef.TypeGuid);
            }
        }

        /// <summary>
        /// Creates a single array dimension item through a new, otherwise unused collection.
        /// </summary>
        internal ITcArrayInfo CreateArrayInfo(int lower, uint length)
        {
            lock(_Locker)
            {
                return new TcArrayInfoCollection().CreateItem(lower, length, 0, 0, false);
            }
        }

        /// <summary>
        /// Creates a string type of the given length through the factory.
        /// </summary>
        internal ITcType CreateStringType(int length)
        {
            lock(_Locker)
            {
                return _Typesystem.TypeFactory.CreateStringType(length, 1L);
            }
        }
        /// <summary>
        /// Creates a plain reference to the type: no context marker, no pointer level and no const
        /// flags.
        /// </summary>
        internal ITcTypeRef CreateTypeRef(ITcType type)
        {
            lock(_Locker)
            {
                return type.CreateTypeRef(isContextMarker: false, pointerLevel: 0, maybeConstFlagsIn: TcConstFlags.None);
            }
        }

        /// <summary>
        /// Converts the caller's index to the type system's layout and then looks up the sub symbol
        /// through the shared index object. The lock covers the reuse of _TcIndex and the lookup
        /// itself.
        /// </summary>
        internal ITcSymbol LookupSubSymbolByIndex(ITcSymbol symbol, params long[] originIdx)
        {
            lock(_Locker)
            {
                var idx = ToLinearIndex(symbol.Type, originIdx);
                // An index object has a fixed dimension count, so a different count needs a new
                // object and the old one is disposed.
                if (_TcIndex is not null && _TcIndex.Dimension != idx.Length)
                {
                    _TcIndex.Dispose();
                    _TcIndex = null;
                }
                if (_TcIndex is null)
                {
                    _TcIndex = _Provider.CreateIndex(idx.Length, idx);
                }
                else
                {
                    _TcIndex.Indices = idx;
                }
                return symbol.LookupSubSymbolByIndex(_TcIndex);
            }
        }

        // Because the names of array types are "eliminated" by Twincat, this index is not directly usable
        private long[] ToLinearIndex(ITcType type, long[] index)
        {
            // Zero or one index needs no conversion and is returned as the same array.
            if (index.Length <= 1)
            {
                return index;
            }

            ITcArrayInfoCollection info = type.ArrayInfos;
            List<long> retVal = new List<long>();

            long factor = 1;
            long lidx = 0;
            long level = 0;
            for (int i = index.Length - 1; i >= 0; i--)
            {
                var aitem = info[i];
                // A level change means the indices collected so far form one complete level; the
                // first visited item only switches the level, since nothing has been collected
                // yet.
                if (aitem.Level != level)
                {
                    // The index is complete. Add it to the list. 
                    if (i != index.Length - 1)
                    {
                        retVal.Insert(0, lidx);
                    }
                    level = aitem.Level;
                    factor = 1;
                    lidx = 0;
                }
                // Walking from the last index backwards, each index is weighted by the product of
                // the element counts to its right within the same level.
                lidx += factor * index[i];
                factor *= aitem.Elements;
            }
            // The final level is added after the loop, since no later level change triggers it.
            retVal.Insert(0, lidx);
            return retVal.ToArray();
        }

        /// <summary>
        /// Loads subvalue with array index according to the path.
        /// </summary>
        /// <example>var subValue = LookupSubValueByIndex(value, 1, 0);</example>
        internal ITcValue LookupSubValueByIndex(ITcValue value, params long[] idx)
        {
            // Same index reuse as LookupSubSymbolByIndex, but without the linear conversion, so
            // idx must already be in the type system's layout.
            lock (_Locker)
            {
                if (_TcIndex != null && _TcIndex.Dimension != idx.Length)
                {
                    _TcIndex.Dispose();
                    _TcIndex = null;
                }
                if (_TcIndex == null)
                {
                    _TcIndex = _Provider.CreateIndex(idx.Length, idx);
                }
                else
                {
                    _TcIndex.Indices = idx;
                }
                return value.LookupSubValueByIndex(_TcIndex);
            }

        }

        /// <summary>
        /// Reference to the type with a fixed GUID, created on first use and cached afterwards.
        /// </summary>
        internal ITcTypeRef DefaultAlyTypeRef
        {
            get
            {
                if (_defaultAlyTypeRef == null)
                {
                    _defaultAlyTypeRef = LookupTypeByGuid(new Guid("18071995-0000-0000-0000-00000000000a")).CreateTypeRef(false, 0, TcConstFlags.None);
                }
                return _defaultAlyTypeRef;
            }
        }
        /// <summary>
        /// Creates an ADS symbol info generator bound to this type system.
        /// </summary>
        internal ITcAdsSymbolInfoGen CreateAdsSymbolInfoGen()
        {
            lock(_Locker)
            {
                return _Typesystem.CreateAdsSymbolInfoGen();
            }
        }


        /// <summary>
		/// Gets a value indicating whether this instance is disposed.
		/// </summary>
		/// <value><c>true</c> if this instance is disposed; otherwise, <c>false</c>.</value>
		protected bool IsDisposed { get { return this.disposed; } }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing, so Dispose and the finalizer can both run safely.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // The index and the provider are disposed before the type system; the finalizer
                // path skips all of them and only marks the instance disposed.
                if (_TcIndex is not null)
                {
                    _TcIndex.Dispose();
                    _TcIndex = null;
                }

                // get rid of managed resources
                if (_Provider != null)
                {
                    _Provider.Dispose();
                    _Provider = null;
                }
                if (_Typesystem != null)
                {
                    _Typesystem.Dispose();
                    _Typesystem = null;
                }
            }

            // get rid of unmanaged resources
            this.disposed = true;
        }

        /// <summary>
        /// Releases unmanaged resources and performs other cleanup operations before the
        /// <see cref="TypeSystemHelper"/> is reclaimed by garbage collection.
        /// </summary>
        ~TypeSystemHelper()
        {
            // Do not re-create Dispose clean-up code here.
            // Simply call Dispose(false).
            Dispose(false);
        }

        /// <summary>
        /// See <see cref="IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // As this instance is already disposed, there is no need to let the GC
            // call the above finalizer.
            GC.SuppressFinalize(this);
        }
    }
}
