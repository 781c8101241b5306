using System;
using System.Collections.Generic;
using TwinCAT.ValueAccess;

namespace TwinCAT.TypeSystem;

/// <summary>
/// Represents an array value.
/// </summary>
public class DynamicArrayValue : DynamicValue
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DynamicArrayValue"/> class.
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="data">The data.</param>
    /// <param name="subStaticData">The sub-static data.</param>
    /// <param name="timeStamp">The time stamp.</param>
    /// <param name="parent">The parent.</param>
    /// <param name="factory">The value factory.</param>
    internal DynamicArrayValue(ISymbol symbol, ReadOnlyMemory<byte> data, IDictionary<ISymbol, ReadOnlyMemory<byte>> subStaticData, DateTimeOffset timeStamp, IDynamicValue parent, IAccessorValueFactory factory)
        : base(symbol, data, subStaticData, timeStamp, parent, factory)
    {
        DataTypeExtension.HasExternalDataReferences(symbol);
    }

    /// <summary>
    /// Used for element or member values built under an existing parent value. This overload passes
    /// no time stamp or factory of its own, so the base constructor receives only the parent value
    /// alongside the element bytes and sub-static data.
    /// </summary>
    internal DynamicArrayValue(ISymbol symbol, ReadOnlyMemory<byte> subData, IDictionary<ISymbol, ReadOnlyMemory<byte>> subStaticData, IDynamicValue parentValue)
        : base(symbol, subData, subStaticData, parentValue)
    {
    }
}
