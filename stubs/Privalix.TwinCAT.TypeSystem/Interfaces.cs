// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>A data type held by a type system.</summary>
    public interface ITcType : IDisposable
    {
        string Name { get; }
        Guid Guid { get; }
        TcTypeCategory TypeCategory { get; }
        TcTypeFlags TypeFlags { get; }
        /// <summary>Element type of an array, target of an alias, pointer or reference, base of an enum; else null.</summary>
        ITcTypeRef BaseTypeRef { get; }
        /// <summary>The dimensions of an array type; empty for any other type.</summary>
        ITcArrayInfoCollection ArrayInfos { get; }
        /// <summary>The type system that owns this type and resolves its references.</summary>
        ITcTypeSystem TypeSystem { get; }
        /// <summary>Byte size for the owning type system's target.</summary>
        long GetByteSize();
        long GetByteSize(TcTarget target);
        /// <summary>Guids of the types this type refers to, dependencies first; with recursive also theirs.</summary>
        ITcGuidCollection ReferencedTypes(bool recursive);
        long GetBitSize(TcTarget target);
        ITcSubItemCollection SubItems { get; }
        ITcEnumInfoCollection EnumInfos { get; }
        ITcPropertyCollection Properties { get; }
        /// <summary>The type an alias ends in (the type itself if it is none).</summary>
        ITcType ResolveAliasType();
        ITcTypeRef CreateTypeRef(bool isContextMarker = false, int pointerLevel = 0, TcConstFlags maybeConstFlagsIn = TcConstFlags.None);
        /// <summary>A value of this type over the given bytes (zeros if null).</summary>
        ITcValue CreateValue(TcTarget target, byte[] data);
        ITcSymbol CreateSymbol(string name);
        ITcSymbol CreateSymbol(string name, TcTarget target, ITcLangTxt comment, ITcPropertyCollection properties);
        /// <summary>The bytes of a value given as text (a number, TRUE/FALSE, an enum name, a string).</summary>
        byte[] ConvertFromText(string text);
        bool TryConvertFromText(string text, out byte[] data);
        /// <summary>The CLR value of the bytes (number, bool, string, enum name; the bytes themselves for other types).</summary>
        object ConvertToAtomic(object value);
        /// <summary>The methods of an interface type.</summary>
        IEnumerable<ITcMethod> Methods { get; }
    }

    /// <summary>A member of a structure type.</summary>
    public interface ITcSubItem
    {
        string Name { get; }
        ITcTypeRef TypeRef { get; }
        long BitOffset { get; }
    }

    public interface ITcSubItemCollection : IEnumerable<ITcSubItem>
    {
        int Size { get; }
        ITcSubItem this[int index] { get; }
    }

    /// <summary>A value of an enumeration.</summary>
    public interface ITcEnumInfo
    {
        ITcLangTxt Text { get; }
        ITcLangTxt Comment { get; }
        long SignedValue { get; }
        ulong UnsignedValue { get; }
        bool IsSigned { get; }
        bool IsDefaultValue { get; }
        int HexDigitCount { get; }
    }

    public interface ITcEnumInfoCollection : IEnumerable<ITcEnumInfo>
    {
        int Size { get; }
    }

    /// <summary>A reference to a type by guid and name, resolved in a type system.</summary>
    public interface ITcTypeRef : IDisposable
    {
        ITcType ResolveType(ITcTypeSystem typeSystem);
        ITcType ResolveType(ITcTypeSystem typeSystem, bool throwIfMissing, bool resolveAlias);
        Guid TypeGuid { get; }
        string TypeName { get; }
        /// <summary>The namespace part of a qualified type name ("Ns.Type" gives "Ns"), else empty.</summary>
        string TypeNameSpace { get; }
    }

    public interface ITcTypeSystem
    {
        TcTarget Target { get; }
        /// <summary>Null when no type has that guid.</summary>
        ITcType LookupTypeByGuid(Guid guid);
        /// <summary>A new collection of all types of that name (case-insensitive), empty when none.</summary>
        ITcTypeCollection LookupTypesByName(string name);
        /// <summary>Adds a type, together with the types it refers to, unless its guid is known already.</summary>
        void AddType(ITcType type);
        /// <summary>Loads the DataType elements of an XML type file; returns the number of types added.</summary>
        int LoadTypesFromXmlFile(string path);
        ITcTypeFactory TypeFactory { get; }
        ITcAdsSymbolInfoGen CreateAdsSymbolInfoGen();
        /// <summary>Reads a symbol info block: adds its data types and returns its symbols.</summary>
        TcSymbolCollection GenerateSymbols(byte[] symbolInfo);
    }

    /// <summary>Creates types in a type system; a type equal to a known one is returned instead of a copy, and each is added to the system.</summary>
    public interface ITcTypeFactory
    {
        /// <summary>STRING(length) for charSize 1, WSTRING(length) for charSize 2.</summary>
        ITcType CreateStringType(long length, long charSize);
        /// <summary>An array with the given dimensions (one level); named ARRAY [lb..ub,...] OF base unless a name is given.</summary>
        ITcType CreateArrayType(ITcType baseType, ITcArrayInfoCollection arrayInfos, string name = null, ITcPropertyCollection properties = null);
        ITcType CreateArrayType(ITcTypeRef baseTypeRef, ITcArrayInfoCollection arrayInfos);
        /// <summary>A structure whose members follow each other without gaps.</summary>
        ITcType CreateStructType(string name, IEnumerable<KeyValuePair<string, ITcType>> members, ITcPropertyCollection properties = null);
        /// <summary>A structure laid out like the CLR value type <typeparamref name="T"/> in memory.</summary>
        ITcType CreateStructType<T>() where T : unmanaged;
        ITcType CreateEnumType(string name, ITcType baseType, IDictionary<string, long> values, ITcPropertyCollection properties = null);
        ITcType CreateAliasType(string name, ITcType baseType, ITcPropertyCollection properties = null);
        ITcType CreatePointerType(ITcType baseType, int level, TcConstFlags flags);
        ITcType CreateReferenceType(ITcType baseType, TcConstFlags flags);
        /// <summary>A block of bytes without inner structure.</summary>
        ITcType CreateOpaqueType(string name, long byteSize);
    }

    public interface ITcTypeCollection : IEnumerable<ITcType>
    {
        int Size { get; }
        ITcType this[int index] { get; }
        void InsertItem(Guid guid, ITcType type);
    }

    public interface ITcGuidCollection
    {
        int Size { get; }
        Guid this[int index] { get; }
        void AddItem(Guid guid);
    }

    public interface ITcArrayInfo
    {
        int LowerBound { get; }
        uint Elements { get; }
        /// <summary>Nesting level of the dimension (0 for the outermost array).</summary>
        uint Level { get; }
    }

    public interface ITcArrayInfoCollection : IDisposable
    {
        int Size { get; }
        ITcArrayInfo this[int index] { get; }
        ITcArrayInfo CreateItem(int lowerBound, uint elements, uint level);
        void AddItem(ITcArrayInfo item);
        void SetItem(int index, ITcArrayInfo item);
        long TotalElementCount { get; }
        long[] ToLengthArray();
    }

    /// <summary>A symbol: a named instance of a type at an address.</summary>
    /// <summary>An object that can be asked for the other interfaces it implements.</summary>
    public interface IDynamicCastable
    {
        T As<T>();
        bool Is<T>(out T result);
    }

    public interface ITcSymbol : IDynamicCastable, IDisposable
    {
        string Name { get; }
        ITcType Type { get; }
        TcTarget Target { get; }
        ITcLangTxt Comment { get; }
        ITcPropertyCollection Properties { get; }
        /// <summary>Address entries, IndexGroup and IndexOffset (uint values).</summary>
        ITcNvpCollection AddressInfos { get; }
        /// <summary>Bit position of the symbol: IndexOffset * 8 plus the bit within that byte.</summary>
        long BitOffset { get; }
        long BitSize { get; }
        /// <summary>Members of a structure, elements of an array (through aliases); 0 for other types.</summary>
        int NumSubSymbols { get; }
        ITcSymbolCollection SubSymbols { get; }
        string TypeName { get; }
        string ShortName { get; }
        ITcLangTxt DisplayName { get; }
        TcTypeCategory Category { get; }
        bool IsX64 { get; }
        bool IsRoot { get; }
        bool IsVirtual { get; }
        ITcSymbol ParentSymbol { get; }
        ITcSymbol RootSymbol { get; }
        ITcSymbol Clone(TcTarget target);
        ITcSymbol LookupSubSymbolByIndex(ITcIndex index);
        ITcSymbol LookupSubSymbolByName(string name);
        /// <summary>The value in buffer slot id (created on first use).</summary>
        ITcValue GetValue(int id);
        void AttachBuffer(int id, ITcTypedBuffer buffer);
        ITcTypedBuffer DetachBuffer(int id);
        ITcTypedBuffer GetBuffer(int id);
        bool HasBuffer(int id);
        void CopyValues(int sourceId, int targetId);
        long GetValueCount(int id);
        ITcValueSet GetValueSet(int id);
        ITcValueSet Get1dValueSet(int id);
        ITcValueSet GetNdValueSet(int id, ITcIndexRange bounds);
    }

    public interface ITcSymbolCollection : IEnumerable<ITcSymbol>
    {
        int Size { get; }
        ITcSymbol this[int index] { get; }
    }

    public interface ITcProperty
    {
        string Name { get; }
        string Value { get; }
    }

    public interface ITcPropertyCollection : IEnumerable<ITcProperty>, IDisposable
    {
        ITcProperty CreateItem(string name, string value);
        ITcProperty CreateItem(string name, string value, string description);
        int Size { get; }
        ITcProperty this[int index] { get; }
        ITcProperty LookupItemByName(string name, bool ignoreCase);
    }

    /// <summary>A name-value pair.</summary>
    public interface ITcNvp
    {
        string Name { get; }
        object Value { get; }
    }

    public interface ITcNvpCollection : IEnumerable<ITcNvp>
    {
        int Size { get; }
        ITcNvp CreateItem(string name, object value);
        void RemoveItem(ITcNvp item);
        object LookupValueByName(string name);
    }

    /// <summary>A text, such as a comment.</summary>
    public interface ITcLangTxt : IDisposable
    {
        string Text { get; }
    }

    /// <summary>Collects symbols by port and generates the symbol info block of one port.</summary>
    public interface ITcAdsSymbolInfoGen
    {
        void AddNewSymbol(string name, Guid typeGuid, int port, uint indexGroup, uint indexOffset, ITcPropertyCollection properties, string comment = null);
        byte[] GenerateSymbolInfoOfPort(int port, TcSymbolHdrVer symbolHdrVersion, TcSymbolInfoContent symbolInfoContent);
        void Reset();
    }
}
