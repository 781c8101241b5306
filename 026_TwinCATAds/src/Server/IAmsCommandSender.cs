/*
 * Receivers register with a sender to be handed AMS command frames through OnReceivedAsync, answer
 * each with an ADS error code, and also implement IRouterNotificationReceiver.
 */
using System.Threading.Tasks;

namespace TwinCAT.Ads.Server
{
    public interface IAmsCommandReceiver : TwinCAT.Router.IRouterNotificationReceiver
    {
        Task<AdsErrorCode> OnReceivedAsync(TwinCAT.Ams.AmsCommand frame, System.Threading.CancellationToken cancel);
    }


    public interface IAmsCommandSender
    {
        void RegisterReceiver(IAmsCommandReceiver receiver);
        void UnregisterReceiver(IAmsCommandReceiver receiver);
    }
}
