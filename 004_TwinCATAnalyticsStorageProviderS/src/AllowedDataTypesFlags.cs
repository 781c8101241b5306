/*
 * Bit flags for data types. Each value has its own bit, so several can be OR-combined into one
 * UInt32 mask; Empty means none is set.
 */
using System;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    [Flags]
    public enum AllowedDataTypesFlags : UInt32
    {
        Empty = 0b00000000000000000,
        ByteArray = 0b00000000000000001,
        DateTime = 0b00000000000000010,
        Time = 0b00000000000000100,
        TimeOfDay = 0b00000000000001000,
        Array = 0b00000000000010000,
        Wstring = 0b00000000000100000,
    }

}
