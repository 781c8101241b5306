using System;
using System.Diagnostics;

namespace TwinCAT.Ads
{
    /// <summary>
    /// The settings of a device notification.
    /// </summary>
    public interface INotificationSettings
    {
        AdsTransMode NotificationMode { get; }

        /// <summary>Cycle time in ms.</summary>
        int CycleTime { get; }

        /// <summary>Maximal delay in ms.</summary>
        int MaxDelay { get; }
    }
}
