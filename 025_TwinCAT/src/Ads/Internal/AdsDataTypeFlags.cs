using System;

namespace TwinCAT.Ads.Internal
{
    /// <summary>
    /// Flags of an uploaded data type entry.
    /// </summary>
    [Flags]
    public enum AdsDataTypeFlags : uint
    {
        None = 0,
        DataType = 0x0001,
        DataItem = 0x0002,
        ReferenceTo = 0x0004,
        BitValues = 0x0020,
        Persistent = 0x0100,
        Attributes = 0x1000,
        EnumInfos = 0x2000,
    }
}
