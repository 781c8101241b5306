// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using TwinCAT.Ads;

namespace TwinCAT.Router
{
    /// <summary>
    /// Receives the state changes of the AMS router.
    /// </summary>
    public interface IRouterNotificationReceiver
    {
        void OnRouterNotification(AmsRouterState state, nint hUser);

        void OnSystemServiceRemoved();
    }
}
