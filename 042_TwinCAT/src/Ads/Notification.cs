/*
 * Holds one device notification sample: the handle it belongs to, its timestamp, the user data
 * supplied with it and the raw sample bytes. The copy constructor takes these values from any
 * INotification.
 */
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// One received device notification sample.
    /// </summary>
    public class Notification : INotification
    {
        public Notification(uint handle, DateTimeOffset timeStamp, object userData, ReadOnlyMemory<byte> data)
        {
            Handle = handle;
            TimeStamp = timeStamp;
            UserData = userData;
            Data = data;
        }

        /// <summary>
        /// Data is a ReadOnlyMemory, so the copy shares the source's bytes rather than duplicating
        /// them.
        /// </summary>
        public Notification(INotification notification)
            : this(notification.Handle, notification.TimeStamp, notification.UserData, notification.Data)
        {
        }

        public uint Handle { get; }

        public ReadOnlyMemory<byte> Data { get; }

        public DateTimeOffset TimeStamp { get; }

        public object UserData { get; }
    }
}
