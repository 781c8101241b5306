using System.Collections.Generic;



namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Compare two NotificationSettings to prioritize the notifications.
    /// </summary>
    public class AdsNotificationSettingsPriorityComparer : IComparer<NotificationSettings>
    {
        public AdsNotificationSettingsPriorityComparer()
        {
        }

        /// <summary>
        /// Compares this instance with notificationSettings. The priority is higher i.e. 1 is returned if
        /// 1. the notification mode is cyclic instead of on change and
        /// 2. the cycle time is lower and therefore the notification more often
        /// 3. the maximum delay is shorter
        /// </summary>
        public int Compare(NotificationSettings x, NotificationSettings y)
        {
            // Notification mode outranks cycle time and delay, which are compared only when both
            // modes match.
            if (x.NotificationMode != y.NotificationMode)
            {
                if (x.NotificationMode == AdsTransMode.Cyclic)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (x.CycleTime != y.CycleTime)
                {
                    // A smaller cycle time notifies more often and ranks higher: 10 against 100
                    // returns 1.
                    if (x.CycleTime < y.CycleTime)
                    {
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    if (x.MaxDelay != y.MaxDelay)
                    {
                        // Shorter maximum delay decides the last tie.
                        if (x.MaxDelay < y.MaxDelay)
                        {
                            return 1;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

    }
}
