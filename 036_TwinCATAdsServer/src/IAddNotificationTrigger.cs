/*
 * Declares a chainable contract for adding notification triggers and an internal one that fires
 * notifications for a tick, returning error codes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads.Server
{
    public interface IAddNotificationTrigger
    {
        IAddNotificationTrigger Add(INotificationTrigger observable);
    }

    internal interface IInternalNotificationProvider
    {
        AdsErrorCode[] FireNotifications(long tick);
        Task<AdsErrorCode[]> FireNotificationsAsync(long tick, CancellationToken cancel);
    }
}
