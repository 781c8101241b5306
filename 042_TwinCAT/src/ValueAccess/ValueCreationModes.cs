namespace TwinCAT.ValueAccess;

using System;

/// <summary>
/// Flags that choose how raw bytes become values; they combine, e.g. Primitives | Enums gives 0x03.
/// </summary>
[Flags]
public enum ValueCreationModes
{
    /// <summary>
    /// None = Plain mapping by size
    /// </summary>
    None = 0x00,

    /// <summary>
    /// Create with primitive types (e.g. iOf4 instead of uint32)
    /// </summary>
    Primitives = 0x01,

    /// <summary>
    /// Create with enum types (e.g. PlcEnum instead of iOf4)
    /// </summary>
    Enums = 0x02,

    /// <summary>
    /// Create with all valid dynamic types (PlcObject for structs, iBD for bitfields etc.)
    /// </summary>
    FullDynamics = 0x04,

    /// <summary>
    /// Create with PLC primitive types (b, dt, tod, syso,u8,u16,u32,u64) instead of dotnet types (bool,datetime, dateonly, TimeOnly, sbyte, ushort, uint, ulong)
    /// </summary>
    PlcOpenTypes = 0x08,

    /// <summary>
    /// Only primitives, with enums, dynamics and PLC types off unless added.
    /// </summary>
    Default = Primitives
}
