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
}
