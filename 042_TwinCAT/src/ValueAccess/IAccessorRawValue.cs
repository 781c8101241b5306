namespace TwinCAT.ValueAccess;

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

/// <summary>
/// Accessor interface for value dealing with raw process data
/// </summary>
public interface IAccessorRawValue
{
    /// <summary>
    /// Tries to read a raw value (either symbol itself or an instance defined by path)
    /// </summary>
    /// <param name="symbolInstance">Symbol instance of the desired value</param>
    /// <param name="readBuffer">Receive buffer for read value</param>
    /// <param name="timeStamp">Symbol read time</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryReadRaw(ISymbol symbolInstance, Memory<byte> readBuffer, out DateTimeOffset? timeStamp);

    /// <summary>
    /// Reads a raw value(either symbol itself or an instance defined by path)
    /// </summary>
    /// <param name="symbolInstance">Symbol instance of the desired value</param>
    /// <param name="readBuffer">Receive buffer for read value</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultReadRawAccess> ReadRawAsync(ISymbol symbolInstance, Memory<byte> readBuffer, CancellationToken cancel);

    /// <summary>
    /// Tries to read a raw value of an element inside an array
    /// </summary>
    /// <param name="arrayInstance">Array instance containing the desired value</param>
    /// <param name="indices">Array index</param>
    /// <param name="readBuffer">Receive buffer for read value</param>
    /// <param name="timeStamp">Action timestamp</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryReadArrayElementRaw(IArrayInstance arrayInstance, int[] indices, Memory<byte> readBuffer, out DateTimeOffset? timeStamp);

    /// <summary>
    /// Reads a raw value of an element inside an array
    /// </summary>
    /// <param name="arrayInstance">Array instance containing the desired value</param>
    /// <param name="indices">Array index</param>
    /// <param name="readBuffer">Receive buffer for read value</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultReadRawAccess> ReadArrayElementRawAsync(IArrayInstance arrayInstance, int[] indices, Memory<byte> readBuffer, CancellationToken cancel);

    /// <summary>
    /// Try to write a raw value (either symbol itself or an instance defined by path)
    /// </summary>
    /// <param name="symbolInstance">Symbol instance of the desired value to be written</param>
    /// <param name="writeBuffer">Buffer containing write values</param>
    /// <param name="timeStamp">Action timestamp</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryWriteRaw(ISymbol symbolInstance, ReadOnlyMemory<byte> writeBuffer, out DateTimeOffset? timeStamp);

    /// <summary>
    /// Try to write a raw value (either symbol itself or an instance defined by path)
    /// </summary>
    /// <param name="symbolInstance">Symbol instance of the desired value to be written</param>
    /// <param name="writeBuffer">Buffer containing write values</param>
    /// <param name="staticData">Value for static symbol (e.g.for rpc method symbols)</param>
    /// <param name="timeStamp">Action timestamp</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryWriteRaw(ISymbol symbolInstance, ReadOnlyMemory<byte> writeBuffer, IDictionary<ISymbol, ReadOnlyMemory<byte>> staticData, out DateTimeOffset? timeStamp);

    /// <summary>
    /// Writes a raw value (either symbol itself or an instance defined by path)
    /// </summary>
    /// <param name="symbolInstance">Symbol instance of the desired value to be written</param>
    /// <param name="value">Buffer containing write values</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultWriteAccess> WriteRawAsync(ISymbol symbolInstance, ReadOnlyMemory<byte> value, CancellationToken cancel);

    /// <summary>
    /// Writes a raw value (either symbol itself or an instance defined by path)
    /// </summary>
    /// <param name="symbolInstance">Symbol instance of the desired value to be written</param>
    /// <param name="value">Buffer containing write values</param>
    /// <param name="staticValue">Value for static symbol (e.g.for rpc method symbols)</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultWriteAccess> WriteRawAsync(ISymbol symbolInstance, ReadOnlyMemory<byte> value, IDictionary<ISymbol, ReadOnlyMemory<byte>> staticValue, CancellationToken cancel);

    /// <summary>
    /// Tries to write a raw value of an element inside an array
    /// </summary>
    /// <param name="arrayInstance">Array instance containing the desired value to be written</param>
    /// <param name="indices">Array index</param>
    /// <param name="writeBuffer">Buffer containing values to be written</param>
    /// <param name="timeStamp">Action timestamp</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryWriteArrayElementRaw(IArrayInstance arrayInstance, int[] indices, ReadOnlyMemory<byte> writeBuffer, out DateTimeOffset? timeStamp);

    /// <summary>
    /// Writes a raw value of an element inside an array
    /// </summary>
    /// <param name="arrayInstance">Array instance containing the desired value to be written</param>
    /// <param name="indices">Array index</param>
    /// <param name="writeBuffer">Buffer containing values to be written</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultWriteAccess> WriteArrayElementRawAsync(IArrayInstance arrayInstance, int[] indices, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel);

    /// <summary>
    /// Value Factory
    /// </summary>
    IAccessorValueFactory ValueFactory { get; }

    /// <summary>
    /// Encoding for string content inside values handled by this accessor; IAccessorValueFactory
    /// carries a property of the same name. The read and write methods above move only raw bytes,
    /// so any text in those buffers is decoded or encoded apart from those calls. Their timeStamp
    /// outputs are nullable, so callers must allow for no time being reported. The Try methods
    /// signal failure only through a non-zero return code.
    /// </summary>
    public Encoding DefaultValueEncoding { get; }

    /// <summary>
    /// Encoding for symbol names and instance paths. It is kept apart from DefaultValueEncoding so
    /// that names and values may use different character sets.
    /// </summary>
    public Encoding SymbolEncoding { get; }
}
