using System;

namespace TwinCAT.Ads;

/// <summary>
/// Defines a TwinCAT ADS client interface.
/// The interface provides methods to read and write data,
/// query symbol information, subscribe ADS notifications,
/// and more.
/// </summary>
public interface IAdsDisposableConnection : IAdsConnectAddress, IRouterNotificationProvider, IDisposable
{
    /// <summary>
    /// Is connection disposed.
    /// </summary>
    bool IsDisposed { get; }
}
