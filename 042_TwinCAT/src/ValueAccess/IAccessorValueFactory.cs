namespace TwinCAT.ValueAccess;

using System;
using System.Collections.Generic;
using System.Text;
using global::TwinCAT.TypeSystem;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// Special interface defining members to be used by a accessor to get the factory instance passed for value creation
/// </summary>
public interface IAccessorValueFactory2 : IAccessorValueFactory
{
    /// <summary>
    /// Binds the raw accessor this factory works with. The accessor also exposes the factory
    /// through ValueFactory, so the two refer to each other and this link is set after both exist.
    /// </summary>
    void SetValueAccessor(IAccessorRawValue accessor);

    /// <summary>
    /// Accessor last passed to SetValueAccessor.
    /// </summary>
    IAccessorRawValue ValueAccessor { get; }
}

/// <summary>
/// Builds value objects from raw bytes. sourceStaticData and parent may be null; parent stays null
/// for a top-level value.
/// </summary>
public interface IAccessorValueFactory
{
    /// <summary>
    /// Creates a plain value (either primitive or complex value type) from raw data
    /// </summary>
    /// <param name="symbol">Symbol instance which defines type and other relevant meta informations</param>
    /// <param name="sourceData">Raw bytes to be mapped into the target value object</param>
    /// <param name="sourceStaticData">Raw bytes of required definitions (for RPC)</param>
    /// <param name="parent">Parent value object</param>
    /// <param name="timeStamp">Source timestamp</param>
    object CreateValue(ISymbol symbol, ReadOnlyMemory<byte> sourceData, IDictionary<ISymbol, ReadOnlyMemory<byte>>? sourceStaticData, IValue? parent, DateTimeOffset timeStamp);

    /// <summary>
    /// Creates a primitive value object from raw data
    /// </summary>
    /// <param name="symbol">Symbol instance which defines type and other relevant meta informations</param>
    /// <param name="sourceData">Raw bytes to be mapped into the target value object</param>
    /// <param name="parent">Parent value object</param>
    /// <param name="timeStamp">Source timestamp</param>
    object CreatePrimitiveValue(ISymbol symbol, ReadOnlyMemory<byte> sourceData, IValue? parent, DateTimeOffset timeStamp);

    /// <summary>
    /// Encoding for parsing of plain value data
    /// </summary>
    Encoding DefaultValueEncoding { get; }

    /// <summary>
    /// Backreference to value marshaler
    /// </summary>
    IValueMarshaler ValueMarshaler { get; }

    /// <summary>
    /// Gets the configuration
    /// </summary>
    IConfiguration Configuration { get; }

    /// <summary>
    /// Gets the logger factory
    /// </summary>
    ILoggerFactory LoggerFactory { get; }
}
