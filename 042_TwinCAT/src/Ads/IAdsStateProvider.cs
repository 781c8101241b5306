using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS state change event provider.
/// </summary>
/// <seealso cref="IAdsStateControl" />
public interface IAdsStateProvider
{
    /// <summary>
    /// Read the current local ads state in the buffer.
    /// </summary>
    /// <returns>State info.</returns>
    StateInfo ReadState();

    /// <summary>
    /// Tries to read the current local ads state.
    /// </summary>
    /// <param name="stateInfo">State info.</param>
    /// <returns>AdsErrorCode.</returns>
    AdsErrorCode TryReadState(out StateInfo stateInfo);

    /// <summary>
    /// Reads the target ADS state.
    /// </summary>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultReadDeviceState> ReadStateAsync(CancellationToken cancel);

    /// <summary>
    /// Event that is fired on a new state (e.g. changed by TwinCAT system).
    /// <see cref="AdsErrorHandler"/>
    /// </summary>
    event EventHandler<AdsStateChangedEventArgs> AdsStateChanged;

    /// <summary>
    /// Registers the ads state changed.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAds> RegisterAdsStateChangedAsync(EventHandler<AdsStateChangedEventArgs> handler, CancellationToken cancel);

    /// <summary>
    /// Unregisters the ads state changed.
    /// </summary>
    /// <param name="handler">The handler.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAds> UnregisterAdsStateChangedAsync(EventHandler<AdsStateChangedEventArgs> handler, CancellationToken cancel);
}
