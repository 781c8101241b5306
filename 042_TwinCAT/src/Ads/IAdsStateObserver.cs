using System;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS state change event catcher.
/// </summary>
/// <seealso cref="TwinCAT.Ads.IAdsStateProvider" />
public interface IAdsStateObserver
{
    /// <summary>
    /// The current state info.
    /// </summary>
    /// <value>State info.</value>
    StateInfo StateInfo { get; }

    /// <summary>
    /// Event that is fired on a new state (e.g. changed by TwinCAT system).
    /// <see cref="AdsErrorHandler"/>
    /// </summary>
    event EventHandler<AdsStateChangedEventArgs2> AdsStateChanged;
}
