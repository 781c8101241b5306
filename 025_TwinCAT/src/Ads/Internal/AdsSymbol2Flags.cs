using System;
using System.ComponentModel;

namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// Bit flags; values combine with bitwise OR, and None means no bit is set.
    /// </summary>
    [Flags]
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public enum AdsSymbol2Flags : uint
    {
        None = 0,
        PlcPointerType = 0x00000001,	// The PlcPointerType-Flag is to signalize, that the symbol is a PLC pointer
        RedundancyIgnore = 0x00000002,
        RefactorInfo = 0x00000004,	// This value is used by the OnlineChange tool.
        OnlineChangePtrRefType = 0x00000008, // This value is used by the OnlineChange tool.
        VariantType = 0x00000010,
    }
}
