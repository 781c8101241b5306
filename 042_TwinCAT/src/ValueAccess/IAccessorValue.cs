namespace TwinCAT.ValueAccess;

using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.TypeSystem;

/// <summary>
/// The value accessor base interface
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public interface IAccessorValue : IAccessorRawValue
{
    /// <summary>
    /// Tries to read a value
    /// </summary>
    /// <param name="symbol">Symbol instance representing the value to be read</param>
    /// <param name="value">Symbol value</param>
    /// <param name="utcReadTime">Time when the value was read</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryReadValue(ISymbol symbol, out object? value, out DateTimeOffset? utcReadTime);

    /// <summary>
    /// Reads a value
    /// </summary>
    /// <param name="symbol">Symbol representing the value</param>
    /// <param name="utcReadTime">Time when the value was read</param>
    /// <returns>Symbol value</returns>
    object? ReadValue(ISymbol symbol, out DateTimeOffset? utcReadTime);

    /// <summary>
    /// Tries to write a value
    /// </summary>
    /// <param name="symbol">Symbol representing the value to be written</param>
    /// <param name="value">Value to be written</param>
    /// <param name="utcWriteTime">Time when the value was written</param>
    /// <returns>Result code (non-zero indicates an error)</returns>
    int TryWriteValue(ISymbol symbol, object? value, out DateTimeOffset? utcWriteTime);

    /// <summary>
    /// Write a value
    /// </summary>
    /// <param name="symbol">Symbol representing the value to be written</param>
    /// <param name="value">Value to be written</param>
    /// <param name="utcWriteTime">Time when the value was written</param>
    void WriteValue(ISymbol symbol, object? value, out DateTimeOffset? utcWriteTime);

    /// <summary>
    /// Reads a value (async method)
    /// </summary>
    /// <param name="symbol">Symbol representing the value to be read</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultReadValueAccess> ReadValueAsync(ISymbol symbol, CancellationToken cancel);

    /// <summary>
    /// Write a value (async method)
    /// </summary>
    /// <param name="symbol">Symbol representing the value to be written</param>
    /// <param name="value">Value to be written</param>
    /// <param name="cancel">Cancellation token</param>
    Task<ResultWriteAccess> WriteValueAsync(ISymbol symbol, object? value, CancellationToken cancel);
}
