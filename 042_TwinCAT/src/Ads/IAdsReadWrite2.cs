using System;

namespace TwinCAT.Ads;

/// <summary>
/// Defines a TwinCAT ADS client interface.
/// The interface provides methods to read and write data,
/// query symbol information, subscribe ADS notifications,
/// and more.
/// </summary>
public interface IAdsReadWrite2 : IAdsReadWrite
{
    /// <summary>
    /// Reads the specified buffer from the target ADS symbol specified by its index group and offset pair.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <returns></returns>
    /// <exception cref="AdsErrorException">A TwinCAT error code.</exception>
    int Read(uint indexGroup, uint indexOffset, Memory<byte> readBuffer);

    /// <summary>
    /// Reads the specified buffer from the target ADS symbol with index group-/offset pair and simultaneously
    /// writes the bytes in the specified write buffer to the same symbol.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    /// <param name="readBuffer">The read buffer.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <returns></returns>
    /// <exception cref="AdsErrorException">A TwinCAT error code.</exception>
    int ReadWrite(uint indexGroup, uint indexOffset, Memory<byte> readBuffer, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Writes the specified buffer to the target ADS symbol with the specified index group and offset pair.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    /// <param name="writeBuffer">The write buffer.</param>
    /// <exception cref="AdsErrorException">A TwinCAT error code.</exception>
    void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer);

    /// <summary>
    /// Writes the specified buffer to the target ADS symbol with the specified index group and offset pair.
    /// </summary>
    /// <param name="indexGroup">The index group.</param>
    /// <param name="indexOffset">The index offset.</param>
    void Write(uint indexGroup, uint indexOffset);
}
