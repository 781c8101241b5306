/*
 * Wraps one notification sample as event arguments. Each INotification member reads through to the
 * wrapped sample, so the arguments and the sample always report the same handle, data, timestamp
 * and user data.
 */
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Arguments of the <see cref="IAdsNotifications.AdsNotification"/> event: one notification sample.
    /// </summary>
    public class AdsNotificationEventArgs : EventArgs, INotification
    {
        public AdsNotificationEventArgs(INotification notification)
        {
            // A null sample is refused here, so the pass-through members below never meet null.
            Notification = notification ?? throw new ArgumentNullException(nameof(notification));
        }

        public INotification Notification { get; }

        public uint Handle => Notification.Handle;

        public ReadOnlyMemory<byte> Data => Notification.Data;

        public DateTimeOffset TimeStamp => Notification.TimeStamp;

        public object UserData => Notification.UserData;
    }
}
