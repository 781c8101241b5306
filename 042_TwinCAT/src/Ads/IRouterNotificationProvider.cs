using System;

namespace TwinCAT.Ads;

/// <summary>
/// An ADS router state provider.
/// </summary>
public interface IRouterNotificationProvider
{
    /// <summary>
    /// Register a router notification.
    /// </summary>
    /// <remarks>
    /// Only the local router instance will allow an acknoledgement.
    /// </remarks>
    event EventHandler<AmsRouterNotificationEventArgs> RouterStateChanged;
}
