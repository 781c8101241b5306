// Stand-in for the maker's type-system library (not served): called members only, written from the callers.
namespace Privalix.TwinCAT.TypeSystem
{
    /// <summary>Target platform a type system lays out its types for; both spellings of a width share one value.</summary>
    public enum TcTarget
    {
        /// <summary>The platform of the running process.</summary>
        Local = 0,
        X86 = 1,
        Native32 = X86,
        X64 = 2,
        Native64 = X64,
        x86 = X86,
        x64 = X64,
        T64Bit = X64,
        StageAll32 = 3,
        StageAll64 = 4,
        NotSpecific = 5,
        Device = 6,
    }

    public enum TcTypeCategory
    {
        Unknown = 0,
        Primitive,
        Alias,
        Enum,
        Array,
        Struct,
        Pointer,
        Reference,
        alString,
        wString,
        SubRange,
        Union,
        FunctionBlock,
        MappingInfo,
        BaseType = Primitive,
        String = alString,
        WString = wString,
    }

    [Flags]
    public enum TcTypeFlags : uint
    {
        None = 0,
        Signed = 1,
        Float = 2,
        /// <summary>Bit and boolean types.</summary>
        OnOff = 4,
    }

    /// <summary>Version written into the header of a generated symbol info block.</summary>
    public enum TcSymbolHdrVer
    {
        V3 = 3,
        Ver3 = V3,
    }

    /// <summary>What a generated symbol info block holds besides the symbols.</summary>
    public enum TcSymbolInfoContent
    {
        /// <summary>The data types the symbols use, except the built-in elementary types every type system knows.</summary>
        AdsTypeInfosContentByDefault = 0,
    }

    [Flags]
    public enum TcConstFlags
    {
        None = 0,
    }

    /// <summary>Flags of a static data area of a module.</summary>
    [Flags]
    public enum TcStaticDataAreaFlags : uint
    {
        None = 0,
        DisableCodeGeneration = 0x01,
        DynamicDataArea = 0x02,
    }

    /// <summary>Flags of a symbol in a data area.</summary>
    [Flags]
    public enum TcDataAreaSymbolFlags : uint
    {
        None = 0,
        DynamicDataArea = 0x01,
    }

    /// <summary>Flags of a module parameter.</summary>
    [Flags]
    public enum ParameterFlags : uint
    {
        None = 0,
        ReadOnly = 0x01,
        DisabledCodeGen = 0x02,
    }

    /// <summary>Kind of a data area of a module (the AreaType of its AreaNo in the TMC file).</summary>
    public enum TcDataAreaType : uint
    {
        Standard = 0,
        InputSrc = 1,
        InputDst = 2,
        OutputSrc = 3,
        OutputDst = 4,
        Internal = 5,
        MArea = 6,
        RetainSrc = 7,
        RetainDst = 8,
    }
}
