using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS symbol version changed event provider.
/// </summary>
public interface IAdsSymbolChangedProvider
{
    /// <summary>
    /// Event that is fired, when the symbol version changes.
    /// <see cref="AdsErrorHandler" />
    /// </summary>
    event EventHandler<AdsSymbolVersionChangedEventArgs> AdsSymbolVersionChanged;

    /// <summary>
    /// Registers this instance.
    /// </summary>
    /// <param name="handler">The handler.</param>
    AdsErrorCode RegisterSymbolVersionChanged(EventHandler<AdsSymbolVersionChangedEventArgs> handler);

    /// <summary>
    /// Unregisters this instance.
    /// </summary>
    /// <param name="handler">The handler.</param>
    AdsErrorCode UnregisterSymbolVersionChanged(EventHandler<AdsSymbolVersionChangedEventArgs> handler);

    /// <summary>
    /// Registers the symbol version changed asynchronous.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAds> RegisterSymbolVersionChangedAsync(EventHandler<AdsSymbolVersionChangedEventArgs> handler, CancellationToken cancel);

    /// <summary>
    /// Unregisters the symbol version changed asynchronous.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAds> UnregisterSymbolVersionChangedAsync(EventHandler<AdsSymbolVersionChangedEventArgs> handler, CancellationToken cancel);
}
