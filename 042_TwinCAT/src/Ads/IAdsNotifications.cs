using System;
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Device notifications of an ADS connection.
    /// </summary>
    public interface IAdsNotifications
    {
        /// <summary>Raised for every received device notification sample.</summary>
        event EventHandler<AdsNotificationEventArgs> AdsNotification;

        /// <summary>Adds a device notification on an index group / index offset.</summary>
        AdsErrorCode TryAddDeviceNotification(uint indexGroup, uint indexOffset, int dataSize, NotificationSettings settings, object? userData, out uint handle);

        /// <summary>Adds a device notification on the value of a symbol.</summary>
        AdsErrorCode TryAddDeviceNotification(string symbolPath, int dataSize, NotificationSettings settings, object? userData, out uint handle);

        Task<ResultHandle> AddDeviceNotificationAsync(uint indexGroup, uint indexOffset, int dataSize, NotificationSettings settings, object? userData, CancellationToken cancel);

        Task<ResultHandle> AddDeviceNotificationAsync(string symbolPath, int dataSize, NotificationSettings settings, object? userData, CancellationToken cancel);

        AdsErrorCode TryDeleteDeviceNotification(uint notificationHandle);

        Task<ResultAds> DeleteDeviceNotificationAsync(uint notificationHandle, CancellationToken cancel);
    }
}
