using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Device notifications of an ADS connection.
    /// </summary>
    public interface IAdsNotifications
    {
        /// <summary>Raised for every received device notification sample.</summary>
        event EventHandler<AdsNotificationEventArgs> AdsNotification;
    }
}
