// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
// The interfaces the measurement engine (049) uses: the extended type system, values, ADS symbols and the
// module classes of TMC files (parameters, data areas, data pointers, methods, interfaces).
namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>The type system with the loaders, the symbol info generation and the module classes.</summary>
    public interface ITcTypeSystemEx : ITcTypeSystem, IDisposable
    {
        ITcTypeCollection Types { get; }
        bool ContainsTypeName(string name);
        int LoadTypesFromXmlString(string xml, string path);
        int LoadTypesFromAdsSymbolInfo(byte[] symbolInfo, TcSymbolHdrVer headerVersion);
        /// <summary>A symbol info block that holds the given types (and what they refer to), no symbols.</summary>
        byte[] GenerateAdsSymbolInfo(ITcGuidCollection types, TcSymbolHdrVer headerVersion);
        ITcModuleClassManager CreateModuleClassManager();
    }

    /// <summary>A block of bytes of a type.</summary>
    public interface ITcTypedBuffer : IDisposable
    {
        ITcType Type { get; }
        byte[] Data { get; set; }
        long ByteSize { get; }
    }

    /// <summary>A value of a type, with its sub values (members, elements).</summary>
    public interface ITcValue : ITcTypedBuffer
    {
        /// <summary>The CLR value (see <see cref="ITcType.ConvertToAtomic"/>).</summary>
        object GetValueData();
        byte[] ConvertFromText(string text);
        void SetValueString(string text);
        /// <summary>Writes raw into the value from bit offset on, bitSize bits.</summary>
        void SetDataAt(long bitOffset, long bitSize, byte[] raw);
        IReadOnlyList<ITcValue> SubValues { get; }
        ITcValue LookupSubValueByIndex(ITcIndex index);
    }

    /// <summary>Values of the buffer slots of a symbol.</summary>
    public interface ITcValueSet : IEnumerable<ITcValue>
    {
        int Size { get; }
    }

    /// <summary>An index into an array (one entry per dimension level).</summary>
    public interface ITcIndex : IDisposable
    {
        int Dimension { get; }
        long[] Indices { get; set; }
    }

    /// <summary>Bounds of an array range.</summary>
    public interface ITcIndexRange : IDisposable
    {
        ITcIndex Lower { get; }
        ITcIndex Upper { get; }
    }

    /// <summary>A symbol with an ADS address.</summary>
    public interface ITcAdsSymbol : ITcSymbol
    {
        byte[] NetId { get; }
        string NetIdStr { get; }
        ushort Port { get; }
        uint IndexGroup { get; }
        uint IndexOffset { get; }
        string AdsSymbolName { get; }
        bool IsReadOnly { get; }
    }

    /// <summary>Default value of a data pointer.</summary>
    public struct TcDataPtrData
    {
        public uint ContextId;
        public byte[] Data;
    }

    /// <summary>A data pointer (input pointer) of a module: points to the output of another object.</summary>
    public interface ITcDataPointer : ITcSymbol
    {
        uint IndexOffset { get; }
        bool DisableCodeGen { get; set; }
        uint Ptcid { get; set; }
        ITcTypeRef TypeRef { get; set; }
        ITcArrayInfoCollection ArrayInfos { get; set; }
        uint[] ContextIds { get; set; }
        uint NumDefaults { get; }
        string Xml { get; set; }
        bool IsLocked { get; }
        TcDataPtrData GetDefault(uint index);
        void AddDefault(TcDataPtrData value);
        void SetDefault(uint index, TcDataPtrData value);
        void RemoveDefault(uint index);
        void ClearDefaults();
        void SetShortName(string name);
    }

    /// <summary>A data pointer to an array whose size follows a parameter.</summary>
    public interface ITcArrayDataPointer : ITcDataPointer
    {
    }

    /// <summary>The symbols of a data area.</summary>
    public interface ITcDataAreaSymbolCollection : ITcSymbolCollection
    {
        ITcSymbol CreateItem(string name, ITcTypeRef typeRef, uint indexOffset, TcDataAreaSymbolFlags flags, uint bitOffset, uint bitSize, ITcPropertyCollection properties);
        void RemoveAll();
    }

    /// <summary>A data area (output area) of a module.</summary>
    public interface ITcDataArea : ITcSymbol
    {
        TcDataAreaType AreaType { get; }
        TcStaticDataAreaFlags Flags { get; }
        uint IndexOffset { get; }
        string Xml { get; }
        ITcDataAreaSymbolCollection Symbols { get; }
        /// <summary>Rebuilds the area's type from its symbols.</summary>
        void UpdateDataType();
    }

    /// <summary>Properties of a module parameter.</summary>
    public interface ITcModulePropertyCollection : ITcPropertyCollection
    {
    }

    /// <summary>A parameter of a module.</summary>
    public interface ITcParameter : ITcSymbol
    {
        ParameterFlags Flags { get; }
        bool IsReadOnly { get; }
        uint Ptcid { get; }
        ITcModulePropertyCollection ParameterProperties { get; }
    }

    /// <summary>An array parameter whose dimensions can be changed.</summary>
    public interface ITcArrayParameter : ITcParameter
    {
        TcDimData GetDim(int dimension);
        void SetDim(int dimension, TcDimData info);
    }

    /// <summary>Bounds of one dimension of an array parameter.</summary>
    public struct TcDimData
    {
        public int lBound;
        public int Elements;
    }

    /// <summary>A default value given as text.</summary>
    public sealed class TcDefault
    {
        public TcDefault(string data) { Data = data ?? string.Empty; }
        public string Data { get; }
    }

    /// <summary>A symbol of a data area, with the properties the area gives it.</summary>
    public interface ITcDataAreaSymbol : ITcSymbol
    {
        ITcModulePropertyCollection DataAreaSymbolProperties { get; }
    }

    public static class ISymbolExtension
    {
        /// <summary>True if the symbol is also a T.</summary>
        public static bool TryDynamicCast<T>(ref ITcSymbol symbol, out T result) => symbol.Is(out result);

        /// <summary>The index offset in the symbol's address.</summary>
        public static uint GetIndexOffset(ref ITcSymbol symbol) => Convert.ToUInt32(symbol.AddressInfos.LookupValueByName("IndexOffset") ?? 0u);
    }

    public interface ITcMethodParam
    {
        string Name { get; }
        ITcLangTxt Comment { get; }
        ITcPropertyCollection Properties { get; }
        ITcTypeRef TypeRef { get; }
        TcDefault Default { get; }
    }

    public interface ITcMethodParamCollection : IEnumerable<ITcMethodParam>
    {
        int Size { get; }
    }

    /// <summary>A method of an interface type.</summary>
    public interface ITcMethod
    {
        string Name { get; }
        ITcLangTxt Comment { get; }
        ITcPropertyCollection Properties { get; }
        ITcTypeRef RetTypeRef { get; }
        ITcMethodParamCollection Parameters { get; }
    }

    /// <summary>A group of module classes.</summary>
    public interface ITcGroupInfo
    {
        string Name { get; }
        string DisplayName { get; }
    }

    /// <summary>An interface a module class implements.</summary>
    public interface ITcModuleInterface
    {
        Guid Iid { get; }
        ITcTypeRef TypeRef { get; }
    }

    /// <summary>A class a module class depends on, by its library id.</summary>
    public interface ITcClassDependency
    {
        string LibId { get; }
    }

    public interface ITcStringCollection : IEnumerable<string>
    {
        string[] ToStringArray();
    }

    /// <summary>A module class read from a TMC file.</summary>
    public interface ITcModuleInfo
    {
        Guid Guid { get; }
        Guid Clsid { get; }
        Guid ConfigId { get; }
        string Name { get; }
        ITcLangTxt DisplayName { get; }
        string ClassFactory { get; }
        string ClassFactoryVersion { get; }
        string TcSmClass { get; }
        string Path { get; }
        bool IsHidden { get; }
        ITcGroupInfo GroupInfo { get; }
        ITcPropertyCollection Properties { get; }
    }

    /// <summary>An instance of a module class.</summary>
    public interface ITcModuleInst : IDisposable
    {
        string InstanceName { get; }
        uint ObjectId { get; }
        string ClassFactory { get; }
        IEnumerable<ITcParameter> Parameters { get; }
        IEnumerable<ITcDataPointer> DataPointers { get; }
        IEnumerable<ITcDataArea> DataAreas { get; }
        IEnumerable<ITcModuleInterface> Interfaces { get; }
        IEnumerable<ITcClassDependency> ClassDependencies { get; }
        ITcStringCollection LicenseIds { get; }
        /// <summary>The init stream of the instance: a 180-byte header, then the init data (parameter defaults).</summary>
        byte[] CreateInitStream();
    }

    /// <summary>The module classes known from TMC files.</summary>
    public interface ITcModuleClassManager : IDisposable
    {
        IEnumerable<ITcModuleInfo> ModuleInfos { get; }
        void ImportModuleClassFromTmcFile(string path);
        /// <summary>Reads the TMC files of a folder (and its sub folders) anew.</summary>
        void ReLoadTmcDescs(string folder, string installDir);
        ITcModuleInst LoadModuleInstance(ITcModuleInfo moduleInfo, uint objectId, string instanceName, bool withDefaults);
    }
}
