/*
 * Tells whether settings ask for immediate change notifications: OnChange mode with a cycle time
 * of zero or below.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;

namespace TwinCAT.Ads.Server
{
    internal static class NotificationSettingsExtensions
    {
        internal static bool ImmediateNotificationOnChange(this NotificationSettings settings)
        {
            return settings.NotificationMode == TwinCAT.Ads.AdsTransMode.OnChange && settings.CycleTime <= 0;
        }
    }
}
