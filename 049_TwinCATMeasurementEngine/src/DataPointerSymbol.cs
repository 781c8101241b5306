using System;
using Privalix.TwinCAT.TypeSystem;

namespace TwinCAT.Measurement.Engine;

/// <summary>
/// Encapsulates a symbol that represents a data pointer and its associated type,
/// providing access to symbol properties, type information, and related metadata.
/// </summary>
/// <remarks>This class implements both the ITcAdsSymbol and ITcDataPointer interfaces, enabling consistent
/// access to symbol and type metadata as well as disposal of underlying resources. Most properties and methods are
/// forwarded to the wrapped symbol; the type and bit size come from the wrapped type, the symbol is always reported
/// as read-only, and the ADS address properties (NetId, NetIdStr, Port) are not supported.</remarks>
internal class DataPointerSymbol : ITcAdsSymbol, ITcDataPointer
{
    /// <summary>
    /// Held as ITcDataPointer; most members cast it to ITcAdsSymbol, ITcSymbol or IDynamicCastable,
    /// so the wrapped object must implement all of them or those members throw
    /// InvalidCastException.
    /// </summary>
    private ITcDataPointer _symbol;
    /// <summary>
    /// Supplies Type and BitSize in place of the wrapped symbol's own type, and is disposed
    /// together with the symbol.
    /// </summary>
    private ITcType _type;

    /// <summary>
    /// Neither argument is checked for null; a null here surfaces later as a NullReferenceException
    /// from the first member that uses it.
    /// </summary>
    internal DataPointerSymbol(ITcDataPointer symbol, ITcType type)
    {
        // The wrapper takes ownership: Dispose releases this symbol, so callers must not dispose
        // it separately or keep using it afterwards.
        _symbol = symbol;
        // BitSize is computed from this type with a default TcTarget, not from the target the
        // wrapped symbol reports.
        _type = type;
    }

    /// <inheritdoc />
    public byte[] NetId => throw new NotSupportedException();

    /// <inheritdoc />
    public string NetIdStr => throw new NotSupportedException();

    /// <inheritdoc />
    public ushort Port => throw new NotSupportedException();

    /// <inheritdoc />
    public uint IndexGroup => ((ITcAdsSymbol)_symbol).IndexGroup;

    /// <inheritdoc />
    public uint IndexOffset => ((ITcAdsSymbol)_symbol).IndexOffset;

    /// <inheritdoc />
    public string AdsSymbolName => ((ITcAdsSymbol)_symbol).AdsSymbolName;

    /// <inheritdoc />
    public bool IsReadOnly => true;

    /// <inheritdoc />
    public bool IsX64 => _symbol.IsX64;

    /// <inheritdoc />
    public TcTarget Target => _symbol.Target;

    /// <inheritdoc />
    public TcTypeCategory Category => _symbol.Category;

    /// <inheritdoc />
    public string TypeName => _symbol.TypeName;

    /// <inheritdoc />
    public string Name => _symbol.Name;

    /// <inheritdoc />
    public string ShortName => _symbol.ShortName;

    /// <inheritdoc />
    public ITcLangTxt DisplayName => _symbol.DisplayName;

    /// <inheritdoc />
    public ITcLangTxt Comment => _symbol.Comment;

    /// <inheritdoc />
    public ITcType Type => _type;

    /// <inheritdoc />
    public long BitSize => _type.GetBitSize(default(TcTarget));

    /// <inheritdoc />
    public long BitOffset => _symbol.BitOffset;

    /// <inheritdoc />
    public ITcPropertyCollection Properties => _symbol.Properties;

    /// <inheritdoc />
    public ITcNvpCollection AddressInfos => _symbol.AddressInfos;

    /// <inheritdoc />
    public int NumSubSymbols => _symbol.NumSubSymbols;

    /// <inheritdoc />
    public ITcSymbolCollection SubSymbols => _symbol.SubSymbols;

    /// <inheritdoc />
    public ITcSymbol ParentSymbol => _symbol.ParentSymbol;

    /// <inheritdoc />
    public ITcSymbol RootSymbol => _symbol.RootSymbol;

    /// <inheritdoc />
    public bool IsRoot => _symbol.IsRoot;

    /// <inheritdoc />
    public bool IsVirtual => _symbol.IsVirtual;

    /// <inheritdoc />
    public bool DisableCodeGen { get => _symbol.DisableCodeGen; set => _symbol.DisableCodeGen = value; }
    
    /// <inheritdoc />
    public uint Ptcid { get => _symbol.Ptcid; set => _symbol.Ptcid = value; }
    
    /// <inheritdoc />
    public ITcTypeRef TypeRef { get => _symbol.TypeRef; set => _symbol.TypeRef = value; }
    
    /// <inheritdoc />
    public ITcArrayInfoCollection ArrayInfos { get => _symbol.ArrayInfos; set => _symbol.ArrayInfos = value; }
    
    /// <inheritdoc />
    public uint[] ContextIds { get => _symbol.ContextIds; set => _symbol.ContextIds = value; }
    
    /// <inheritdoc />
    public uint NumDefaults => _symbol.NumDefaults;
    
    /// <inheritdoc />
    public string Xml { get => _symbol.Xml; set => _symbol.Xml = value; }
    
    /// <inheritdoc />
    public bool IsLocked => _symbol.IsLocked;


    /// <summary>
    /// Retrieves the wrapped symbol as the specified type.
    /// </summary>
    /// <typeparam name="T">The type to which the symbol will be cast.</typeparam>
    /// <returns>The wrapped symbol as <typeparamref name="T"/>, as provided by the wrapped symbol.</returns>
    public T As<T>() => _symbol.As<T>();

    /// <inheritdoc/>
    public void AttachBuffer(int Id, ITcTypedBuffer pBuffer) => _symbol.AttachBuffer(Id, pBuffer);

    /// <inheritdoc/>
    public ITcSymbol Clone(TcTarget target) => _symbol.Clone(target);

    /// <inheritdoc/>
    public void CopyValues(int SrcId, int DstId) => _symbol.CopyValues(SrcId, DstId);

    /// <inheritdoc/>
    public ITcTypedBuffer DetachBuffer(int Id) => _symbol.DetachBuffer(Id);

    /// <inheritdoc/>
    public void Dispose()
    {
        _symbol.Dispose();
        _type.Dispose();
    }

    /// <inheritdoc/>
    public ITcValueSet Get1dValueSet(int Id) => _symbol.Get1dValueSet(Id);

    /// <inheritdoc/>
    public ITcTypedBuffer GetBuffer(int Id) => _symbol.GetBuffer(Id);

    /// <inheritdoc/>
    public ITcValueSet GetNdValueSet(int Id, ITcIndexRange pBounds) => _symbol.GetNdValueSet(Id, pBounds);

    /// <inheritdoc/>
    public ITcValue GetValue(int Id) => _symbol.GetValue(Id);

    /// <inheritdoc/>
    public long GetValueCount(int Id) => _symbol.GetValueCount(Id);

    /// <inheritdoc/>
    public ITcValueSet GetValueSet(int Id) => _symbol.GetValueSet(Id);

    /// <inheritdoc/>
    public bool HasBuffer(int Id) => _symbol.HasBuffer(Id);

    /// <inheritdoc/>
    public bool Is<T>(out T result) => _symbol.Is<T>(out result);

    /// <inheritdoc/>
    public ITcSymbol LookupSubSymbolByIndex(ITcIndex pIdx) => _symbol.LookupSubSymbolByIndex(pIdx);

    /// <inheritdoc/>
    public ITcSymbol LookupSubSymbolByName(string Name) => _symbol.LookupSubSymbolByName(Name);

    /// <inheritdoc/>
    public TcDataPtrData GetDefault(uint Idx) => _symbol.GetDefault(Idx);

    /// <inheritdoc/>
    public void AddDefault(TcDataPtrData Def) => _symbol.AddDefault(Def);

    /// <inheritdoc/>
    public void SetDefault(uint Idx, TcDataPtrData Def) => _symbol.SetDefault(Idx, Def);

    /// <inheritdoc/>
    public void RemoveDefault(uint Idx) => _symbol.RemoveDefault(Idx);

    /// <inheritdoc/>
    public void ClearDefaults() => _symbol.ClearDefaults();

    /// <inheritdoc/>
    public void SetShortName(string Name) => _symbol.SetShortName(Name);

}
