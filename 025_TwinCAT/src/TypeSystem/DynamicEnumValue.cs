/*
 * Wraps an enum symbol's raw bytes as a dynamic value, and neither constructor passes static
 * sub-member data to the base.
 */
using System;
using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem;

/// <summary>
/// Represents an enum value.
/// </summary>
public class DynamicEnumValue : DynamicValue
{
    /// <summary>
    /// This form takes its own timestamp and value factory along with the bytes.
    /// </summary>
    internal DynamicEnumValue(ISymbol symbol, ReadOnlyMemory<byte> value, DateTimeOffset timeStamp, IDynamicValue parent, IAccessorValueFactory factory)
        : base(symbol, value, subStaticData: null, timeStamp, parent, factory)
    {

    }

    /// <summary>
    /// This form ties the bytes to a parent value, with no timestamp or factory given here.
    /// </summary>
    internal DynamicEnumValue(ISymbol symbol, ReadOnlyMemory<byte> subData, IDynamicValue parentValue) 
        : base(symbol, subData, subStaticData: null, parentValue)
    {

    }

}
