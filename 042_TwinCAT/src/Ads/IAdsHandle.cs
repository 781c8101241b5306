using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// TwinCAT ADS (Automation Device Specification) functionality.
/// </summary>
public interface IAdsHandle
{
    /// <summary>
    /// Attempts to read into the buffer using the given variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="readBytes">The read bytes.</param>
    /// <returns>The <see cref="AdsErrorCode"/></returns>
    AdsErrorCode TryRead(uint variableHandle, Memory<byte> readBuffer, out int readBytes);

    /// <summary>
    /// Reads the asynchronous.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultRead> ReadAsync(uint variableHandle, Memory<byte> readBuffer, CancellationToken cancel);

    /// <summary>
    /// Tries to write the write buffer using the given variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <returns>The <see cref="AdsErrorCode"/></returns>
    AdsErrorCode TryWrite(uint variableHandle, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Writes the asynchronous.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="cancel">The cancel.</param>
    Task<ResultWrite> WriteAsync(uint variableHandle, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel);

    /// <summary>
    /// Tries to read from a variable handle and simultaneously write to a variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="readBytes">The read bytes.</param>
    /// <returns>The <see cref="AdsErrorCode"/></returns>
    AdsErrorCode TryReadWrite(uint variableHandle, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, out int readBytes);

    /// <summary>
    /// Reads the write.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultReadWrite> ReadWriteAsync(uint variableHandle, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer, CancellationToken cancel);

    /// <summary>
    /// Tries to create a variable handle for the given symbol path.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="variableHandle">The variable handle.</param>
    AdsErrorCode TryCreateVariableHandle(string symbolPath, out uint variableHandle);

    /// <summary>
    /// Tries to delete the variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    AdsErrorCode TryDeleteVariableHandle(uint variableHandle);

    /// <summary>
    /// Creates the variable handle.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultHandle> CreateVariableHandleAsync(string symbolPath, CancellationToken cancel);

    /// <summary>
    /// Deletes the variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAds> DeleteVariableHandleAsync(uint variableHandle, CancellationToken cancel);

    /// <summary>
    /// Reads the specified buffer from the target ADS symbol specified by its variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <returns></returns>
    /// <exception cref="AdsErrorException">A TwinCAT error code.</exception>
    int Read(uint variableHandle, Memory<byte> readBuffer);

    /// <summary>
    /// Reads the specified buffer from the target ADS symbol with name <paramref name="variableHandle"/> and simultaneously
    /// writes the bytes in the specified write buffer to the same symbol.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <returns></returns>
    /// <exception cref="AdsErrorException">A TwinCAT error code.</exception>
    int ReadWrite(uint variableHandle, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Writes the specified buffer to the target ADS symbol with name <paramref name="variableHandle"/>.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <exception cref="AdsErrorException">A TwinCAT error code.</exception>
    void Write(uint variableHandle, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Creates the variable handle.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <returns></returns>
    uint CreateVariableHandle(string symbolPath);

    /// <summary>
    /// Deletes the variable handle.
    /// </summary>
    /// <param name="variableHandle">The variable handle.</param>
    void DeleteVariableHandle(uint variableHandle);
}
