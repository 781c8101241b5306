using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// Defines a TwinCAT ADS read and write interface.
/// </summary>
public interface IAdsReadWrite
{
    /// <summary>
    /// Tries to read into the buffer using the specified index group and offset.
    /// </summary>
    AdsErrorCode TryRead(uint indexGroup, uint indexOffset, Memory<byte> buffer, out int readBytes);

    /// <summary>
    /// reads asynchronous.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="cancel">Cancellation token <see cref="CancellationToken"/>.</param>
    Task<ResultRead> ReadAsync(uint indexGroup, uint indexOffset, Memory<byte> buffer, CancellationToken cancel);

    /// <summary>
    /// Tries to read data and simultaneously write data using the specified index group and offset.
    /// </summary>
    /// <returns>The <see cref="AdsErrorCode"> error code </see> error codes</returns>
    AdsErrorCode TryReadWrite(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes);

    /// <summary>
    /// Reads the write asynchronous.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultReadWrite> ReadWriteAsync(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel);

    /// <summary>
    /// Writes the specified buffer to the target ADS symbol with the specified index group and offset pair.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="cancel">The cancel.</param>
    Task<ResultWrite> WriteAsync(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel);

    /// <summary>
    /// Writes the specified write buffer.
    /// </summary>
    /// <returns>The <see cref="AdsErrorCode"/>.</returns>
    AdsErrorCode TryWrite(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer);
}
