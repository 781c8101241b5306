using System;
using System.Threading;
using TwinCAT.Ads.Internal;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS symbol cache provider.
/// </summary>
public interface IAdsSymbolCacheProvider
{
    /// <summary>
    /// Tries to get the symbol cache.
    /// </summary>
    AdsErrorCode TryGetSymbolCache(out ISymbolCache table);

    /// <summary>
    /// Gets the symbol cache.
    /// </summary>
    System.Threading.Tasks.Task<ResultValue<ISymbolCache>> GetSymbolCacheAsync(CancellationToken cancel);

    /// <summary>
    /// Sets the encodings.
    /// </summary>
    /// <param name="symbolNameEncoding">The symbol name encoding.</param>
    /// <param name="valueEncoding">The symbol value encoding.</param>
    void SetEncodings(System.Text.Encoding symbolNameEncoding, System.Text.Encoding valueEncoding, int platformPointerSize);

    /// <summary>
    /// Defines the platform pointer size used for pointer symbols in bytes.
    /// Example: 8 forces 64-bit pointers.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    int PlatformPointerSize { get; set; }
}
